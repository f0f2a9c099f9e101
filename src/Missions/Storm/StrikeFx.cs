/*
 * Drives bolts, flash, warning ring, sparks and sounds from a HazardZone state read each frame,
 * where a disabled zone counts as Off. While the zone is On, the bolts are re-jagged every 0.05 s
 * from a per-object xorshift generator and the flash flickers. The frame the state turns On plays
 * the strike sounds, and last keeps the previous state for that edge test.
 */
using AlienGame.Missions.Planets;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Storm
{
    /// <summary>
    /// Lightning strike / electric arc visuals driven by a HazardZone: jagged LineRenderer bolts
    /// (from overhead down to this object for Lightning, between arcEnds pairs for Arcs) while the
    /// zone is On, with a flickering flash light, a crack or hum sound and sparks. During Warning a
    /// ring pulses faster and faster and a player inside the zone gets a HUD warning.
    /// </summary>
    public class StrikeFx : MonoBehaviour
    {
        public enum Kind { Lightning, Arcs }

        public Kind kind;
        [Tooltip("Bolt start height above this object (lightning)")]
        public float boltHeight = 34f;
        public HazardZone zone;
        public LineRenderer[] bolts;
        [Tooltip("Arcs: each bolt runs between these pairs of local points (a0,b0,a1,b1...)")]
        public Vector3[] arcEnds;
        public Light flash;
        public Transform warnRing;
        public Renderer warnRenderer;
        public ParticleSystem sparks;
        public float soundRange = 60f;

        private HazardZone.State last;
        /// <summary>
        /// rejag starts at 0, so the bolts are shaped on the first On frame; flashBase is replaced
        /// by the light's own intensity in Start.
        /// </summary>
        private float flashBase = 8f, rejag;
        private Vector3 ringScale = Vector3.one;
        private uint seed = 1;
        private AudioSource humSrc;

        private void Start()
        {
            if (!zone) zone = GetComponent<HazardZone>();
            if (flash) { flashBase = flash.intensity; flash.enabled = false; }
            if (warnRing) ringScale = warnRing.localScale;
            // Seeding from the position makes each striker differ; the +7 keeps the xorshift state
            // off zero, where every Rand would return 0.
            seed = (uint)(Mathf.Abs(transform.position.GetHashCode()) + 7);
            foreach (var b in bolts) if (b) b.enabled = false;
        }

        private float Rand()
        {
            seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
            // Returns a value in [0, 1) in steps of 0.0001.
            return (seed % 10000) / 10000f;
        }

        private bool PlayerNear(float r)
        {
            var p = PlayerController.Instance;
            return p && (p.transform.position - transform.position).sqrMagnitude < r * r;
        }

        private void Jag(LineRenderer lr, Vector3 a, Vector3 b, float wiggle)
        {
            // The end points stay exactly on a and b. Inner points shift by up to ±wiggle sideways
            // and ±0.3·wiggle vertically, so a wiggle of 1.6 gives ±1.6 and ±0.48.
            int pts = lr.positionCount;
            for (int i = 0; i < pts; i++)
            {
                float t = i / (float)(pts - 1);
                var p = Vector3.Lerp(a, b, t);
                if (i > 0 && i < pts - 1)
                    p += new Vector3(Rand() - 0.5f, (Rand() - 0.5f) * 0.3f, Rand() - 0.5f) * wiggle * 2f;
                lr.SetPosition(i, p);
            }
        }

        private void Update()
        {
            if (!zone) return;
            var s = zone.isActiveAndEnabled ? zone.Current : HazardZone.State.Off;
            bool on = s == HazardZone.State.On;

            // warning progress (0..1) speeds up the ring's pulse; a player inside gets a HUD call
            float cycle = zone.onSeconds + zone.offSeconds;
            // elapsed is the position inside the zone's on+off cycle, and k is how far it lies
            // into the cycle's last warnSeconds. With on 2, off 6 and warn 2, an elapsed of 7
            // gives k = 0.5 and a ring pulse of 10 + 15 = 25 rad/s.
            float elapsed = cycle > 0f ? Mathf.Repeat(Time.timeSinceLevelLoad + zone.phase, cycle) : 0f;
            float k = s == HazardZone.State.Warning && zone.warnSeconds > 0f
                ? Mathf.Clamp01((elapsed - (cycle - zone.warnSeconds)) / zone.warnSeconds) : 0f;
            if (s == HazardZone.State.Warning)
            {
                var p = PlayerController.Instance;
                if (p && zone.Contains(p.transform.position + Vector3.up * 0.3f))
                    HealthHUD.Warn(kind == Kind.Lightning ? "LIGHTNING INCOMING - MOVE!" : "CURRENT INCOMING - GET OFF THE WALKWAY!");
            }
            if (warnRing)
            {
                float grow = s == HazardZone.State.Warning ? 1f + 0.12f * Mathf.Sin(Time.time * (10f + k * 30f)) : 1f;
                // Only x and z swell, by up to 12%, from the scale saved in Start.
                warnRing.localScale = new Vector3(ringScale.x * grow, ringScale.y, ringScale.z * grow);
            }

            rejag -= Time.deltaTime;
            // Each bolt is toggled only when its state differs.
            foreach (var lr in bolts) if (lr && lr.enabled != on) lr.enabled = on;
            if (on && rejag <= 0f)
            {
                rejag = 0.05f; // re-jag the bolts every 0.05 s while on
                // Arc bolt i runs from arcEnds[2i] to arcEnds[2i+1]; a bolt without a full pair
                // keeps its old shape.
                for (int i = 0; i < bolts.Length; i++)
                {
                    var lr = bolts[i];
                    if (!lr) continue;
                    if (kind == Kind.Lightning)
                    {
                        // A lightning bolt starts within ±3 of the centre at boltHeight and ends
                        // 0.1 above the origin.
                        var start = new Vector3((Rand() - 0.5f) * 6f, boltHeight, (Rand() - 0.5f) * 6f);
                        Jag(lr, start, new Vector3(0f, 0.1f, 0f), 1.6f);
                    }
                    else if (arcEnds != null && arcEnds.Length >= (i + 1) * 2)
                        Jag(lr, arcEnds[i * 2], arcEnds[i * 2 + 1], 0.18f);
                }
            }
            if (flash)
            {
                flash.enabled = on;
                // About 70% of On frames light at full strength; the rest light at 30%.
                if (on) flash.intensity = flashBase * (Rand() > 0.3f ? 1f : 0.3f);
            }
            // Runs once per strike, on the frame the state turns On; arc sounds also need the
            // player within 30 m.
            if (on && last != HazardZone.State.On)
            {
                if (kind == Kind.Lightning)
                {
                    if (PlayerNear(soundRange))
                        StormSynth.PlayAt(StormSynth.Crack(), transform.position + Vector3.up * 3f, 1f, soundRange);
                    if (sparks) sparks.Emit(40);
                }
                else if (PlayerNear(30f))
                {
                    // The looping hum is parented to this object and kept in humSrc until the zone
                    // leaves On.
                    humSrc = StormSynth.PlayAt(StormSynth.Hum(), transform.position, 0.45f, 22f, true, transform);
                    StormSynth.PlayAt(StormSynth.Zap(), transform.position, 0.6f, 25f);
                }
            }
            if (!on && humSrc) { Destroy(humSrc.gameObject); humSrc = null; }
            // During an arc warning, about 15% of frames emit 3 sparks.
            if (s == HazardZone.State.Warning && sparks && kind == Kind.Arcs && Rand() < 0.15f) sparks.Emit(3);
            last = s;
        }
    }
}
