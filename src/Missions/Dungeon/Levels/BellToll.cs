using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // The Bell Toll: every `period` seconds the great bell rings and a
    // shockwave ring grows from it; touching the ring hurts. A 1.4 s swing-back
    // tell warns that the next toll is coming.
    public class BellToll : MonoBehaviour
    {
        public float period = 8f;
        public float waveSpeed = 8f;
        public float maxRadius = 13f;
        public float damage = 16f;
        public Transform bell;
        public float phase;
        const float Tell = 1.4f;

        [Tooltip("Ring segments (children laid out round the centre)")]
        public Transform[] segments;
        [Tooltip("Glows during the swing-back tell")]
        public GameObject warn;

        Quaternion bell0;
        float lastT = -1f;
        bool hitThisWave;

        void Awake() { if (bell) bell0 = bell.localRotation; }

        /// <summary>
        /// Wraps into [0, period). Phase shifts this bell's cycle: with period 8, 19 s since load
        /// and phase 0, the cycle time is 3.
        /// </summary>
        public float CycleTime => Mathf.Repeat(Time.timeSinceLevelLoad + phase, period);
        public float Radius
        {
            get
            {
                float t = CycleTime;
                // -1 means no wave. With the defaults the ring reaches 13 at 1.625 s, so it shows
                // for about 1.6 s of each 8 s cycle.
                return t * waveSpeed <= maxRadius ? t * waveSpeed : -1f;
            }
        }

        void Update()
        {
            float t = CycleTime;
            // A toll is the frame where cycle time wraps below last frame's. lastT starts at -1,
            // so the first frame never tolls. Clearing hitThisWave here limits each wave to one
            // hit.
            if (lastT >= 0f && t < lastT)
            {
                hitThisWave = false;
                Audio.AudioManager.PlayLocal("impact_metal", transform.position + Vector3.up * 8f, 1f, 70f);
                Audio.AudioManager.PlayLocal("tone_1", transform.position + Vector3.up * 8f, 0.9f, 70f);
                Core.Rumble.Pulse(0.3f, 0.5f, 0.3f);
            }
            lastT = t;

            // The bell: a damped sway after each toll, pulled back during the tell.
            float sway;
            // The last Tell seconds of the cycle pull the bell back; period has to exceed Tell for
            // the after-toll sway to show.
            if (t > period - Tell)
                sway = -16f * Mathf.SmoothStep(0f, 1f, (t - (period - Tell)) / Tell);
            else
                sway = 16f * Mathf.Exp(-t * 0.9f) * Mathf.Cos(t * 4.2f);
            if (bell) bell.localRotation = bell0 * Quaternion.Euler(sway, 0f, 0f);
            if (warn) warn.SetActive(t > period - Tell);

            // The expanding ring: segments laid out round the centre at the
            // current radius, hidden while there is no wave.
            float rad = Radius;
            if (segments != null)
            {
                for (int i = 0; i < segments.Length; i++)
                {
                    var s = segments[i];
                    if (!s) continue;
                    bool on = rad > 0.3f;
                    if (s.gameObject.activeSelf != on) s.gameObject.SetActive(on);
                    if (!on) continue;
                    float a = i * Mathf.PI * 2f / segments.Length;
                    s.localPosition = new Vector3(Mathf.Cos(a) * rad, 0.35f, Mathf.Sin(a) * rad);
                    s.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
                    // Each segment spans its share of the circumference plus 5% overlap, never
                    // shorter than 0.3. With 12 segments at radius 6, that is about 3.3.
                    s.localScale = new Vector3(0.35f, 0.7f, Mathf.Max(0.3f, rad * 2f * Mathf.PI / segments.Length * 1.05f));
                }
            }

            // Shockwave: a standing horizontal ring of danger.
            if (rad < 0f || hitThisWave) return;
            var p = PlayerController.Instance;
            if (!p) return;
            Vector3 d = p.transform.position - transform.position;
            float dy = d.y;
            d.y = 0f;
            // The danger band is within 0.55 of the ring horizontally, and from 1 below to 0.75
            // above the bell's origin. Being higher than that clears it.
            if (dy < 0.75f && dy > -1f && Mathf.Abs(d.magnitude - rad) < 0.55f)
            {
                hitThisWave = true;
                DungeonAttacks.Hurt(damage, "BELL SHOCKWAVE - JUMP IT!");
                p.Shove(d.normalized * 8f + Vector3.up * 5f);
            }
        }
    }
}
