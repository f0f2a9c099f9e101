/*
 * Runs two floor hazards, a tipping crucible and a slamming press, whose poses are recomputed
 * every frame from ForgeClock.At rather than from stored motion, so every peer shows the same
 * thing. Each one only checks and hurts the local player, through DungeonAttacks.Hurt, and only
 * after ForgeClock.LocalPlayerAlive passes. The little state kept is per instance: a damage
 * countdown, a cooldown time, and the previous frame's step or stream state so sounds play once
 * per cycle. ForgePress needs Awake to run before Update, since Awake captures the ram's rest
 * position and builds the lamp materials.
 */
using System.Linq;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Tilting crucible over a floor spot. It tips part-way during the warning, then pours a stream
    /// onto a puddle of the given radius; anyone standing in it takes damagePerSecond in 0.25s ticks. The
    /// warning ring pulses during the warning; no damage while dead or without focus.</summary>
    public class CruciblePour : MonoBehaviour
    {
        [Tooltip("Tilts about its local X axis")]
        public Transform crucible;
        /// <summary>
        /// pourAngle is the full tilt in degrees. radius is both the horizontal reach of the damage
        /// disc around pourPoint and half the warning ring's width.
        /// </summary>
        public float pourAngle = 65f, radius = 2.6f;
        [Tooltip("World point on the floor the stream lands on")]
        public Vector3 pourPoint;
        /// <summary>
        /// With the defaults, onStart = 11 - 3.4 = 7.6 and warnStart = 7.6 - 2.2 = 5.4, so each 11s
        /// loop idles 5.4s, warns 2.2s, then pours 3.4s. phase shifts this crucible against others
        /// on the same period.
        /// </summary>
        public float period = 11f, warn = 2.2f, pour = 3.4f, phase;
        public float damagePerSecond = 45f;
        public GameObject stream, splash, warnRing;

        /// <summary>
        /// Starts at zero, so the first frame in the puddle hurts at once. It only counts down
        /// while the player is inside, so leftover time carries into the next visit.
        /// </summary>
        float tick;
        /// <summary>
        /// Previous frame's stream state, so the whoosh fires only on the frame the stream turns
        /// on.
        /// </summary>
        bool wasOn;

        void Update()
        {
            var step = ForgeClock.At(period, warn, pour, phase, out float k);
            // During warning the crucible eases up to 55% of pourAngle. While pouring, the first
            // 12% of the phase lifts it to full tilt and the last 15% brings it back to 0. With
            // pour 3.4s that is a 0.41s lift and a 0.51s return.
            float target = step == ForgeClock.Step.On
                ? (k < 0.12f ? Mathf.Lerp(pourAngle * 0.55f, pourAngle, k / 0.12f) : k > 0.85f ? Mathf.Lerp(pourAngle, 0f, (k - 0.85f) / 0.15f) : pourAngle)
                : step == ForgeClock.Step.Warn ? Mathf.Lerp(0f, pourAngle * 0.55f, Mathf.SmoothStep(0f, 1f, k)) : 0f;

            if (crucible) crucible.localRotation = Quaternion.Euler(target, 0f, 0f);
            // The live window, k between 0.1 and 0.86, is 0.34s to about 2.92s into a 3.4s pour.
            // Both the stream visuals and the damage use it.
            bool on = step == ForgeClock.Step.On && k > 0.1f && k < 0.86f;
            // Comparing activeSelf first avoids calling SetActive every frame.
            if (stream && stream.activeSelf != on) stream.SetActive(on);
            if (splash && splash.activeSelf != on) splash.SetActive(on);
            bool warnNow = step == ForgeClock.Step.Warn || on;
            if (warnRing && warnRing.activeSelf != warnNow) warnRing.SetActive(warnNow);
            // The ring's diameter matches the damage disc. It breathes between 0.77 and 0.93 of
            // that size while warning, then holds at full size while pouring.
            if (warnRing && warnNow)
                warnRing.transform.localScale = new Vector3(radius * 2f, 0.01f, radius * 2f)
                    * (on ? 1f : 0.85f + Mathf.Sin(Time.time * 12f) * 0.08f);

            if (on && !wasOn) AudioManager.PlayLocal("title_whoosh", pourPoint + Vector3.up, 0.8f, 40f);
            wasOn = on;

            if (!on || !ForgeClock.LocalPlayerAlive(out var pc)) return;
            var d = pc.transform.position - pourPoint;
            // Only a band from 1 below to 3 above the pour point counts, so players on other floor
            // levels are not hit.
            if (d.y > 3f || d.y < -1f) return;
            d.y = 0f;
            if (d.magnitude > radius) return;
            tick -= Time.deltaTime;
            if (tick > 0f) return;
            // Each tick deals a quarter of damagePerSecond, so 45 gives 11.25 every 0.25s.
            tick = 0.25f;
            DungeonAttacks.Hurt(damagePerSecond * 0.25f, "MOLTEN IRON!");
        }
    }

    /// <summary>Hydraulic press: its lamps flash through the warning, then the ram slams down onto its
    /// footprint, dealing damage and shoving the player sideways, and rises back to resting height.
    /// Every peer computes the same position and hit window from the shared clock.</summary>
    public class ForgePress : MonoBehaviour
    {
        [Tooltip("The ram (moves down along -Y)")]
        public Transform head;
        /// <summary>
        /// Height() returns this value at rest and 0 when the ram is down, so it measures distance
        /// above the footprint.
        /// </summary>
        public float upHeight = 5.5f;
        [Tooltip("Footprint under the ram (local XZ size)")]
        public Vector2 footprint = new Vector2(4.2f, 3.2f);
        /// <summary>
        /// With the defaults, onStart = 4.2 - 0.9 = 3.3 and warnStart = 2.2, so the loop idles
        /// 2.2s, warns 1.1s, then slams for 0.9s.
        /// </summary>
        public float period = 4.2f, warn = 1.1f, slam = 0.9f, phase;
        public float damage = 30f;

        /// <summary>
        /// The head's authored local position is taken as its raised pose. Update offsets it by h -
        /// upHeight, so h = 0 lowers it by upHeight.
        /// </summary>
        Vector3 head0;
        /// <summary>
        /// Time before which no new hit can land. Its 1.2s gap is longer than the 0.9s slam, so
        /// with the defaults a player is hit at most once per slam.
        /// </summary>
        float hurtAt;

        void Awake()
        {
            if (head) head0 = head.localPosition;
            // Built once here and shared by every lamp through sharedMaterial.
            lampOn = MaterialLibrary.Toon(new Color(1f, 0.3f, 0.1f), 0f, new Color(3f, 0.8f, 0.2f));
            lampOff = MaterialLibrary.Toon(new Color(0.25f, 0.12f, 0.08f), 0f, new Color(0.1f, 0.03f, 0.01f));
        }

        /// <summary>Optional warning lamps.</summary>
        public Renderer[] warnLamps;
        Material lampOn, lampOff;
        [Tooltip("Optional glow on the floor die while it's coming down")]
        public GameObject dieGlow;
        /// <summary>
        /// Previous frame's step, so the impact sound fires only on entering On.
        /// </summary>
        ForgeClock.Step last;

        /// <summary>Current head height + phase.</summary>
        public float Height(out ForgeClock.Step step)
        {
            var s = ForgeClock.At(period, warn, slam, phase, out float k);
            step = s;
            switch (s)
            {
                case ForgeClock.Step.Warn:
                    // Sinks 0.25 across the warning while jittering 0.04 at a high frequency.
                    return upHeight - 0.25f * k + Mathf.Sin(Time.time * 60f) * 0.04f;
                case ForgeClock.Step.On:
                    // The ram drops from upHeight - 0.25 to 0 over the first 18% of k,
                    // accelerating with the square. It stays down until 45%, then smoothsteps back
                    // up to upHeight, which matches Idle. With slam 0.9s it falls in 0.16s and
                    // stays down until 0.41s.
                    return k < 0.18f ? Mathf.Lerp(upHeight - 0.25f, 0f, (k / 0.18f) * (k / 0.18f))
                        : k < 0.45f ? 0f
                        : Mathf.Lerp(0f, upHeight, Mathf.SmoothStep(0f, 1f, (k - 0.45f) / 0.55f));
                default:
                    return upHeight;
            }
        }

        void Update()
        {
            float h = Height(out var s);
            if (head) head.localPosition = head0 + Vector3.up * (h - upHeight);

            // Warning lamps flash through the warning phase, then stay lit through the slam
            bool lit = s == ForgeClock.Step.Warn && Mathf.Repeat(Time.time * 6f, 1f) < 0.5f
                 || s == ForgeClock.Step.On && h < 0.5f;
            if (warnLamps != null) foreach (var lamp in warnLamps) if (lamp) lamp.sharedMaterial = lit ? lampOn : lampOff;
            // The floor glow is on for both Warn and On.
            if (dieGlow && dieGlow.activeSelf != (s != ForgeClock.Step.Idle)) dieGlow.SetActive(s != ForgeClock.Step.Idle);
            // The sound fires as the drop starts, which is the first frame of On.
            if (s == ForgeClock.Step.On && last != ForgeClock.Step.On)
                AudioManager.PlayLocal("impact_ceramic", transform.position + Vector3.up, 1f, 45f);
            last = s;

            // Damage is only checked while the ram is within 1.6 of the floor and the cooldown has
            // passed.
            if (h > 1.6f || Time.time < hurtAt || !ForgeClock.LocalPlayerAlive(out var pc)) return;
            // Working in local space makes the footprint test follow the press's rotation.
            // footprint.x maps to local X and footprint.y to local Z, each with 0.3 of slack.
            var l = transform.InverseTransformPoint(pc.transform.position);
            if (Mathf.Abs(l.x) < footprint.x / 2f + 0.3f && Mathf.Abs(l.z) < footprint.y / 2f + 0.3f && l.y < h + 0.5f && l.y > -1f)
            {
                hurtAt = Time.time + 1.2f;
                DungeonAttacks.Hurt(damage, "CRUSHED!");
                // The shove goes along the press's right axis toward whichever side the player
                // stands on; exactly centred counts as the positive side.
                var away = transform.right * (l.x >= 0f ? 1f : -1f);
                pc.Shove(away * 9f + Vector3.up * 4f);
            }
        }
    }
}
