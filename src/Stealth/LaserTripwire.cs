using UnityEngine;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Stealth
{
    /// <summary>
    /// A laser between two posts: break the beam and it raises an ALARM - a siren plus a big
    /// noise emit that calls the guards. Visual: a thin flickering line.
    /// </summary>
    public class LaserTripwire : MonoBehaviour
    {
        public float alarmRadius = 26f;
        public Vector3 a, b;        // local offsets from the post position
        public LineRenderer line;

        float cooldown;

        void Update()
        {
            if (line)
            {
                // Width wobbles between 0.019 and 0.031.
                float glow = 0.025f + Mathf.Sin(Time.time * 20f) * 0.006f;
                line.startWidth = line.endWidth = glow;
            }

            // The cooldown counts down on every peer, but only the server runs the check.
            cooldown -= Time.deltaTime;
            if (!Net.Net.IsServer || cooldown > 0f) return;

            Vector3 pa = transform.TransformPoint(a), pb = transform.TransformPoint(b);
            foreach (var p in StealthTarget.All)
            {
                if (!p || !p.isActiveAndEnabled) continue;
                Vector3 body = p.transform.position;
                // The body is treated as a segment from the feet to 0.15 m above the head point,
                // so crouching shortens it.
                Vector3 head = p.HeadPoint + Vector3.up * 0.15f;
                // Anyone crossing the beam (touching its line) trips it.
                if (SegmentDistance(pa, pb, body, head) < 0.3f)
                {
                    // A 6 s cooldown makes one crossing raise one alarm instead of one alarm per
                    // frame.
                    cooldown = 6f;
                    AudioManager.Play("siren_far", pa, 1f, 0.06f, 30f);
                    NoiseSystem.Emit(p.transform.position, alarmRadius, NoiseKind.Alarm, gameObject, true);
                    Toasts.All("You tripped a laser! Guards are on their way.");
                    // Only the first target found in a pass trips the alarm.
                    return;
                }
            }
        }

        // Closest distance between segment p1-q1 and p2-q2
        static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, tt;
            float c = Vector3.Dot(d1, r), b = Vector3.Dot(d1, d2);
            float denom = a * e - b * b;
            // Near-parallel segments (denom about 0) start from s = 0. The clamps keep both
            // closest points on their segments.
            s = denom > 1e-6f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
            tt = (b * s + f) / e;
            if (tt < 0) { tt = 0; s = Mathf.Clamp01(-c / a); }
            else if (tt > 1) { tt = 1; s = Mathf.Clamp01((b - c) / a); }
            return Vector3.Distance(p1 + d1 * s, p2 + d2 * tt);
        }
    }
}
