/*
 * Each frame this flickers the beam's line width and, on the server only, tests each active
 * stealth target against the beam. The first target whose body comes near the beam sets off a
 * siren, an alarm noise at that target and a toast to everyone. A six-second cooldown then blocks
 * further trips.
 */
using UnityEngine;
using AlienGame.Audio;

namespace AlienGame.Stealth
{
    /// <summary>A laser beam: a player crossing it trips a loud alarm that draws
    /// the guards. Points a/b are in this object's local space.</summary>
    public class LaserTripwire : MonoBehaviour
    {
        public Vector3 a, b;
        public UnityEngine.LineRenderer line;
        public float alarmRadius = 26f;
        float cooldown;

        void Update()
        {
            if (line)
            {
                // Width swings between 0.019 and 0.031, about 3.2 times per second.
                float w = 0.025f + Mathf.Sin(Time.time * 20f) * 0.006f; // humming flicker
                line.startWidth = line.endWidth = w;
            }
            // The cooldown counts down on every peer, but only the server acts on it.
            cooldown -= Time.deltaTime;
            if (!AlienGame.Net.Net.IsServer || cooldown > 0) return;

            var pa = transform.TransformPoint(a);
            var pb = transform.TransformPoint(b);
            foreach (var pl in StealthTarget.All)
            {
                if (!pl || !pl.isActiveAndEnabled) continue;
                var head = pl.HeadPoint;
                var org = pl.transform.position;
                // The body is treated as a segment from the feet to 0.15 above the head, and
                // coming within 0.30 of the beam counts as crossing it.
                if (SegmentDistance(pa, pb, org, head + Vector3.up * 0.15f) < 0.30f)
                {
                    cooldown = 6f;
                    AudioManager.Play("siren_far", pa, 1f, 0.06f, 30f);
                    NoiseSystem.Emit(pl.transform.position, alarmRadius, NoiseKind.Alarm, gameObject, true);
                    AlienGame.Net.Toasts.All("You tripped a laser! Guards are on their way.");
                    break;
                }
            }
        }

        static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            float c = Vector3.Dot(d1, r), bmat = Vector3.Dot(d1, d2);
            float denom = a * e - bmat * bmat;
            // s and t are the closest-point positions on the beam and on the body. Near-parallel
            // segments fall back to s = 0, and a t outside 0..1 is clamped, with s worked out
            // again for that end.
            s = denom > 1e-6f ? Mathf.Clamp01((bmat * f - c * e) / denom) : 0f;
            t = (bmat * s + f) / e;
            if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
            else if (t > 1f) { t = 1f; s = Mathf.Clamp01((bmat - c) / a); }
            return Vector3.Distance(p1 + d1 * s, p2 + d2 * t);
        }
    }
}
