using System;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Weapons;

namespace AlienGame.Stealth
{
    /// <summary>
    /// A motion camera on a slow pan. It doesn't "hear": it SEES you if you're in its cone, in line
    /// of sight, AND visible enough (cloaked you can slip past). It fills an alert meter while you're
    /// seen; when that hits 100% it blares an alarm and a big noise (calling guards; the second time
    /// it calls the cops), then cools down. Stunning it knocks it out for a while. Detection runs on
    /// the host.
    /// </summary>
    public class SecurityCamera : MonoBehaviour, IStunnable
    {
        /// <summary>
        /// Filled and emptied in OnEnable/OnDisable, so it only holds enabled cameras.
        /// </summary>
        public static readonly List<SecurityCamera> All = new List<SecurityCamera>();

        public Transform head;        // the part that sweeps; sweeps around Y
        public Transform eye;         // where the lens is (sight origin); falls back to head
        public Light lamp;            // indicator - turns red on alert, off when disabled
        public Renderer led;          // blinking light - goes dark when disabled

        public float sweepAngle = 70f;
        public float sweepSpeed = 0.35f;       // a slow, leisurely pan
        public float viewDistance = 13f;
        public float fov = 42f;
        public float fillSeconds = 1.4f;       // watched for this long in the open -> 100%
        public string label = "Camera";
        public bool searchlight;

        public bool IsOff => looped || Time.time < disabledUntil;
        public float Meter => meter;
        float meter;
        float disabledUntil;
        float alarmCooldown;
        int alarms;            // how many times THIS one has been tripped
        bool looped;            // disabled externally via SetLooped
        public void SetLooped(bool off) { looped = off; }
        Quaternion baseRot;
        Color lampBase;

        void Awake()
        {
            if (!head) head = transform;
            // The sweep is applied relative to this rest rotation, captured once.
            baseRot = head.localRotation;
            if (lamp) lampBase = lamp.color;
        }

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        public void Stun(float seconds, Vector3 hitPoint, Vector3 direction)
        {
            // A stun always lasts at least 10 s. For example, a 4 s stun gives 10 s and a 10 s
            // stun gives 15 s.
            disabledUntil = Time.time + Mathf.Max(10f, seconds * 1.5f);
            meter = 0f;
            AudioManager.Play("emp", transform.position, 0.5f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            bool off = IsOff;

            // Sweep, and turn red as the meter fills.
            if (!off)
            {
                // One full pan takes 2 / sweepSpeed seconds, about 5.7 s at 0.35. A sweepAngle of
                // 70 swings ±35°.
                float ang = Mathf.Sin(Time.timeSinceLevelLoad * sweepSpeed * Mathf.PI) * sweepAngle * 0.5f;
                head.localRotation = baseRot * Quaternion.Euler(0, ang, 0);
            }
            if (lamp)
            {
                lamp.enabled = !off;
                lamp.color = Color.Lerp(lampBase, new Color(1f, 0.15f, 0.1f), meter);  // goes red as it sights you
            }
            // The LED blinks at 1 Hz with half the time lit. It stays lit while the meter is above
            // 0.05.
            if (led) led.enabled = !off && (Mathf.Repeat(Time.time, 1f) < 0.5f || meter > 0.05f);

            // The detection logic below is the host's (it raises the alarm for everyone).
            if (!Net.Net.IsServer || DevSettings.FreezeNPCs) return;

            // This ticks before the off check, so the alarm cooldown keeps running while the
            // camera is stunned or looped.
            alarmCooldown -= dt;
            // The meter resets while off, so a camera coming back online starts from zero.
            if (off) { meter = 0f; return; }

            StealthTarget spotted = null;
            foreach (var t in StealthTarget.All)
            {
                if (!t || !t.isActiveAndEnabled) continue;
                if (Sees(t)) { spotted = t; break; }
            }
            // Fill rate scales from 0.35× to 1.2× by visibility. At visibility 1 the meter fills
            // in about 1.17 s, and at 0.13 in about 3 s. With no one seen it drains at 0.5/s, 2 s
            // from full.
            meter = spotted
                ? Mathf.Min(1f, meter + dt / fillSeconds * Mathf.Lerp(0.35f, 1.2f, spotted.Visibility))
                : Mathf.Max(0f, meter - dt * 0.5f);

            if (meter >= 1f && alarmCooldown <= 0f)
            {
                alarmCooldown = 10f;
                // Dropping to 0.4 rather than 0 means a target still in view refills it in about
                // 0.8 s. Meanwhile the 10 s cooldown holds off the next alarm.
                meter = 0.4f;
                alarms++;
                Vector3 focus = spotted ? spotted.transform.position : transform.position;
                AudioManager.Play("siren_far", transform.position, 0.9f);
                NoiseSystem.Emit(focus, 30f, NoiseKind.Alarm, gameObject, true);
                // The 2nd time it blares, it calls the cops too.
                if (alarms >= 2 && AlertManager.Instance)
                {
                    Net.Toasts.All("The " + label.ToLower() + " triggered the alarm - police called!");
                    AlertManager.Instance.CallPolice(null);
                }
                else
                    Net.Toasts.All("A " + label.ToLower() + " spotted you! Guards are coming. (Next time it calls the police)");
            }
        }

        bool Sees(StealthTarget t)
        {
            Transform o = eye ? eye : head;
            Vector3 from = o.position + o.forward * 0.5f;
            Vector3 to = t.ChestPoint - from;
            if (to.magnitude > viewDistance) return false;
            if (Vector3.Angle(o.forward, to) > fov * 0.5f) return false;
            // Cloaked targets read at most 0.1 locally and 0.12 when remote, so both stay under
            // this 0.13 cutoff.
            if (t.Visibility < 0.13f) return false;   // a barely visible target passes unseen
            return !Physics.Linecast(from, t.ChestPoint, Layers.SightBlockers, QueryTriggerInteraction.Ignore);
        }

        void OnDrawGizmosSelected()
        {
            if (!head) return;
            Gizmos.color = Color.red;
            Gizmos.DrawRay(head.position, head.forward * viewDistance);
        }
    }
}
