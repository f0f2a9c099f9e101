/*
 * Animates a ring and its gondolas purely through transforms. Awake records each gondola's angle
 * around the hub, and every frame Pose rotates the ring by angle and places each gondola on one
 * shared radius without tilting it. While running, angle grows at degreesPerSecond, and a 0.2 s
 * poll checks for an EMP near the motor or a completed linked objective. BeginStop then eases
 * angle to a target that puts the occupied gondola straight up, after which OnStopped fires once
 * and the speech bubble cycles through the yells.
 */
using System;
using System.Collections.Generic;
using AlienGame.Audio;
using UnityEngine;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// VISUAL-ONLY Ferris wheel: the ring spins and the gondolas hang upright off it.
    /// An EMP blast near the motor (or the linked objective completing) eases it to a
    /// stop with the occupied gondola at the top, where the riders start yelling.
    /// </summary>
    public class FerrisWheel : MonoBehaviour
    {
        public Transform ring;
        public List<Transform> gondolas = new List<Transform>();
        [Tooltip("Index of the gondola with the riders (ends up at the top)")]
        public int occupied;
        public float degreesPerSecond = 7f;
        public Transform motor;
        public float empRadius = 11f;
        public Objective objective;          // completing this also stops the wheel
        public GameObject stuckSpeech;       // riders' speech bubble, shown once stopped
        public Light[] motorLights;
        public GameObject[] hideOnStop;      // hidden when the wheel stops
        static readonly string[] Yells = {"HEEELP! WE'RE STUCK!", "Is this... romantic?", "I can see Dallas from here!", "Hello? HELLO?!"};
        public event Action OnStopped;

        public bool Stopping { get; private set; }
        public bool Stopped { get; private set; }

        float[] baseAngles;
        float radius, angle, stopStart, stopTarget, stopTime, stopDur, scan, speechTimer;

        void Awake()
        {
            baseAngles = new float[gondolas.Count];
            for (int i = 0; i < gondolas.Count; i++)
            {
                // Offsets are taken from the ring's local position, so gondolas and ring are read
                // in the same parent space; every gondola is later placed at the largest radius
                // found here.
                Vector3 v = gondolas[i].localPosition - Hub;
                baseAngles[i] = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
                radius = Mathf.Max(radius, new Vector2(v.x, v.y).magnitude);
            }
            if (stuckSpeech) stuckSpeech.SetActive(false);
            angle = 23f;
        }

        void Update()
        {
            if (!Stopping)
            {
                angle += degreesPerSecond * Time.deltaTime;
                scan -= Time.deltaTime;
                if (scan <= 0f)
                {
                    scan = 0.2f;
                    if ((motor != null && RodeoEmp.BlastNear(motor.position, empRadius))
                        || (objective != null && objective.Completed))
                        BeginStop();
                }
            }
            else if (!Stopped)
            {
                stopTime += Time.deltaTime;
                float x = Mathf.Clamp01(stopTime / stopDur);
                // 1 - (1 - x)^2 starts at twice the average rate and slows to zero, which is why
                // BeginStop sets the duration to 2 * distance / degreesPerSecond: the wheel leaves
                // at its running speed with no jolt.
                angle = Mathf.Lerp(stopStart, stopTarget, 1f - (1f - x) * (1f - x));   // ease out
                // Stopped is only set here and this branch is skipped afterwards, so OnStopped
                // fires once.
                if (x >= 1f) { Stopped = true; if (stuckSpeech) stuckSpeech.SetActive(true); OnStopped?.Invoke(); }
            }
            Pose();

            if (Stopped && stuckSpeech)
            {
                speechTimer -= Time.deltaTime;
                if (speechTimer <= 0f)
                {
                    speechTimer = 3.2f;
                    var t = stuckSpeech.GetComponentInChildren<TextMesh>();
                    // The line is chosen from the clock rather than a counter: at Time.time 10,
                    // floor(10 / 3.2) = 3 picks the fourth yell.
                    if (t) t.text = Yells[Mathf.Abs(Mathf.FloorToInt(Time.time / 3.2f)) % Yells.Length];
                }
            }
        }

        void Pose()
        {
            if (ring) ring.localRotation = Quaternion.Euler(0f, 0f, angle);
            for (int i = 0; i < gondolas.Count; i++)
            {
                if (!gondolas[i]) continue;
                float a = (baseAngles[i] + angle) * Mathf.Deg2Rad;
                gondolas[i].localPosition = new Vector3(Hub.x + Mathf.Cos(a) * radius, Hub.y + Mathf.Sin(a) * radius, gondolas[i].localPosition.z);
                gondolas[i].localRotation = Quaternion.identity;   // hung gondolas stay plumb
            }
        }

        Vector3 Hub => ring ? ring.localPosition : Vector3.zero;

        public void BeginStop()
        {
            if (Stopping) return;
            Stopping = true;
            if (motorLights != null) foreach (var l in motorLights) if (l) l.color = new Color(1f, 0.15f, 0.1f);
            if (hideOnStop != null) foreach (var o in hideOnStop) if (o) o.SetActive(false);
            // settle with the riders at the top: add whole turns until past the current angle
            float target = 90f - (occupied < baseAngles.Length ? baseAngles[occupied] : 0f);
            while (target < angle + 25f) target += 360f;
            stopStart = angle;
            // Gondola i sits at baseAngles[i] + angle, so the target brings the occupied one to 90
            // degrees, straight up from the hub, with at least 25 degrees still to travel; from
            // angle 23 with base 0 the target stays 90.
            stopTarget = target;
            // With the defaults that trace gives 2 * 67 / 7, about 19 s, which the next line caps
            // at 14 s.
            stopDur = 2f * (target - angle) / Mathf.Max(1f, degreesPerSecond);
            stopDur = Mathf.Min(stopDur, 14f);
            stopTime = 0f;
            AudioManager.PlayLocal("power_on", motor ? motor.position : transform.position, 0.8f, 40f);
        }
    }
}
