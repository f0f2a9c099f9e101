using AlienGame.Boss.Mower;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// Thin ice on its own clock: the slab holds, CRACKS (visible cracks that
    /// flicker faster and a creak for the warning), BREAKS when it goes (its
    /// collider is switched off), and is there again after the break time.
    /// </summary>
    public class ThinIce : MonoBehaviour
    {
        public enum State { Solid, Cracking, Broken }
        public float solidSeconds = 7f;
        public float crackSeconds = 2.2f;
        public float brokenSeconds = 3.5f;
        public float phase;
        /// <summary>The walkable slab (its collider is switched off while broken)</summary>
        [Tooltip("The walkable slab (its collider is switched off while broken)")]
        public Collider slab;
        public Renderer slabRenderer;
        /// <summary>Crack lines shown while it's about to go</summary>
        [Tooltip("Crack lines shown while it's about to go")]
        public GameObject cracks;
        /// <summary>Floating ice chunks shown while it's broken</summary>
        [Tooltip("Floating ice chunks shown while it's broken")]
        public GameObject chunks;

        /// <summary>
        /// With the defaults, 7 + 2.2 + 3.5 = 12.7 s per cycle.
        /// </summary>
        public float Period => solidSeconds + crackSeconds + brokenSeconds;

        public State Current
        {
            get
            {
                // phase offsets slabs so they don't all break together.
                float c = Mathf.Repeat(Time.timeSinceLevelLoad + phase, Period);
                if (c < solidSeconds) { return State.Solid; }
                c -= solidSeconds;
                return c < crackSeconds ? State.Cracking : State.Broken;
            }
        }

        private State last;

        /// <summary>
        /// Applied silently, so a slab loading mid-crack or broken makes no sound.
        /// </summary>
        private void Start() { Apply(Current, true); }

        private void Update()
        {
            var s = Current;
            // Only the state now is applied. A state skipped within one long frame is not
            // replayed.
            if (s != last) { Apply(s, false); }
            // The cracks flicker faster across the warning.
            if (s == State.Cracking && cracks)
            {
                // Flicker rises from 2 Hz to 6 Hz across the crack, visible 65% of each flicker.
                cracks.SetActive(Mathf.Repeat(Time.time * (2f + 4f * CrackProgress), 1f) < 0.65f);
            }
        }

        private float CrackProgress => Mathf.Clamp01((Mathf.Repeat(Time.timeSinceLevelLoad + phase, Period) - solidSeconds) / crackSeconds);

        private void Apply(State s, bool silent)
        {
            // Kept before last is overwritten, for the re-form check below.
            var was = last;
            last = s;
            bool broken = s == State.Broken;
            // Read while the collider is still on: a switched-off collider has empty bounds.
            var at = slab ? slab.bounds.center : transform.position;
            if (slab) { slab.enabled = !broken; }
            if (slabRenderer) { slabRenderer.enabled = !broken; }
            if (cracks) { cracks.SetActive(s == State.Cracking); }
            if (chunks) { chunks.SetActive(s == State.Broken); }
            if (silent) { return; }
            if (s == State.Cracking) { AlienGame.Audio.AudioManager.PlayLocal("impact_ceramic_1", at, 0.5f, 30f); }
            if (s == State.Broken)
            {
                AlienGame.Audio.AudioManager.PlayLocal("impact_ceramic", at, 0.8f, 35f);
                for (int i = 0; i < 3; i++) { MowerAttacks.Puff(at + new Vector3(Random.Range(-1.5f, 1.5f), 0.2f, Random.Range(-1.5f, 1.5f)), 0.7f, new Color(0.75f, 0.9f, 1f), 0.4f); }
            }
            // If the slab re-forms around you, you're lifted onto its top.
            if (s == State.Solid && was == State.Broken && slab)
            {
                var pc = PlayerController.Instance;
                if (pc)
                {
                    var b = slab.bounds;
                    var fp = pc.transform.position;
                    // Inside the slab's XZ footprint, below its top and no more than 3 m under its
                    // bottom. Only the local player is checked.
                    if (fp.x > b.min.x && fp.x < b.max.x && fp.z > b.min.z && fp.z < b.max.z && fp.y < b.max.y && fp.y > b.min.y - 3f)
                    {
                        // Lands 0.05 m above the top.
                        pc.Warp(new Vector3(fp.x, b.max.y + 0.05f, fp.z)); // onto the re-formed slab
                    }
                }
            }
        }
    }
}
