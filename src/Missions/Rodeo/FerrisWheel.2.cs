using System;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Audio;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// The Ferris wheel. The ring turns and the gondolas orbit its hub,
    /// hanging upright. An EMP near the motor or a completed objective
    /// brings the wheel to a slow stop - with the occupied gondola ending
    /// up exactly at the top, where nobody can reach them.
    /// </summary>
    public class FerrisWheel : MonoBehaviour
    {
        public Transform ring;                       // the visual wheel - also the rotation hub
        public List<Transform> gondolas = new List<Transform>();
        [Tooltip("Index of the gondola with the riders (ends up at the top)")]
        public int occupied;
        public float empRadius = 11f;
        public float degreesPerSecond = 7f;
        public Transform motor;                      // EMP target
        public Objective objective;                  // completing it stops the wheel too
        public GameObject stuckSpeech;               // the 'help!' nameplate above the top seat
        public Light[] motorLights;                  // turn red when it stops
        public GameObject[] hideOnStop;
        public bool Stopping { get; private set; }
        public bool Stopped { get; private set; }
        public event Action OnStopped;

        float angle;                        // current wheel angle (degrees)
        float[] baseAngles;                 // initial offsets, fixed at Awake
        float radius;
        float stopStart, stopTarget, stopTime, stopDur;
        float scan, speechTimer;

        void Awake()
        {
            // Angles are taken from the scene layout, so gondolas must already be placed around
            // the hub.
            baseAngles = new float[gondolas.Count];
            for (int i = 0; i < gondolas.Count; i++)
            {
                Vector3 off = gondolas[i].localPosition - Hub;
                baseAngles[i] = Mathf.Atan2(off.y, off.x) * Mathf.Rad2Deg;
                // All gondolas are posed on the largest radius found, which squares up any placed
                // slightly off.
                radius = Mathf.Max(radius, new Vector2(off.x, off.y).magnitude);
            }
            if (stuckSpeech) stuckSpeech.SetActive(false);
            // Starting offset for the turn, applied after baseAngles so the layout angles stay
            // unchanged.
            angle = 23f;
        }

        Vector3 Hub => ring ? ring.localPosition : Vector3.zero;

        void Update()
        {
            if (!Stopping)
            {
                angle += degreesPerSecond * Time.deltaTime;
                scan -= Time.deltaTime;
                if (scan <= 0f)
                {
                    scan = 0.2f;
                    if ((motor && RodeoEmp.BlastNear(motor.position, empRadius)) ||
                        (objective && objective.Completed))
                        BeginStop();
                }
            }
            else if (!Stopped)
            {
                stopTime += Time.deltaTime;
                float f = Mathf.Clamp01(stopTime / stopDur);
                // Ease-out: speed starts at 2*(target-start)/stopDur, matching the normal speed,
                // and falls to zero at f = 1.
                angle = stopStart + (stopTarget - stopStart) * (1f - (1f - f) * (1f - f));  // cosmetic ease-out
                if (f >= 1f)
                {
                    Stopped = true;
                    if (stuckSpeech) stuckSpeech.SetActive(true);
                    OnStopped?.Invoke();
                }
            }
            Pose();

            if (Stopped && stuckSpeech)
            {
                speechTimer -= Time.deltaTime;
                if (speechTimer <= 0f)
                {
                    speechTimer = 3.2f;
                    TextMesh tm = stuckSpeech.GetComponentInChildren<TextMesh>();
                    // Line picked from the clock, so every peer shows the same yell at the same
                    // time.
                    if (tm) tm.text = Yells[Mathf.Abs(Mathf.FloorToInt(Time.time / 3.2f)) % Yells.Length];
                }
            }
        }

        void Pose()
        {
            // hub at the wheel's centre; gondolas orbit it, hanging plumb bobs
            if (ring) ring.localRotation = Quaternion.Euler(0, 0, angle);
            for (int i = 0; i < gondolas.Count; i++)
            {
                if (!gondolas[i]) continue;
                float a = (baseAngles[i] + angle) * Mathf.Deg2Rad;
                gondolas[i].localPosition = new Vector3(Hub.x + Mathf.Cos(a) * radius,
                                                        Hub.y + Mathf.Sin(a) * radius,
                                                        gondolas[i].localPosition.z);
                // Rotation reset each frame keeps gondolas hanging upright while the ring turns.
                gondolas[i].localRotation = Quaternion.identity;
            }
        }

        public void BeginStop()
        {
            if (Stopping) return;
            Stopping = true;
            if (motorLights != null) foreach (Light l in motorLights) if (l) l.color = new Color(1f, 0.15f, 0.1f);
            if (hideOnStop != null) foreach (GameObject g in hideOnStop) if (g) g.SetActive(false);
            // land the occupied gondola at the top, at least 25 degrees further on
            float target = 90f - (occupied < baseAngles.Length ? baseAngles[occupied] : 0f);
            while (target < angle + 25f) target += 360f;
            stopStart = angle;
            stopTarget = target;
            // Twice the distance over the speed, so the eased stop starts at the running speed;
            // 320 degrees at 7/s gives 91 s, clamped below.
            stopDur = 2f * (target - angle) / Mathf.Max(1, degreesPerSecond);
            // Capped at 14 s; the start speed then exceeds degreesPerSecond, a jump in speed.
            stopDur = Mathf.Min(stopDur, 14f);
            stopTime = 0f;
            AudioManager.PlayLocal("power_on", motor ? motor.position : transform.position, 0.8f, 40f);
        }

        private static readonly string[] Yells = { "HEEELP! WE'RE STUCK!", "Is this... romantic?",
                                                   "I can see Dallas from here!", "Hello? HELLO?!" };
    }
}
