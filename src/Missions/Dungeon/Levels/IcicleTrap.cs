using AlienGame.Boss.Mower;
using AlienGame.Missions.Planets;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// A hanging icicle driven by its <see cref="HazardZone"/>'s clock. It grows
    /// while it hangs; during the warning a shadow grows on the floor and the
    /// icicle wobbles, then it falls and smashes (a crack of ice and a rumble)
    /// while the zone is on.
    /// </summary>
    public class IcicleTrap : MonoBehaviour
    {
        /// <summary>Runtime pieces, built by the layout: the hazard <see cref="zone"/> whose clock drives it,
        /// the <see cref="icicle"/> mesh and the <see cref="shadow"/> disc.</summary>
        public HazardZone zone;
        public Transform icicle;
        /// <summary>The telegraph disc on the floor</summary>
        [Tooltip("The telegraph disc on the floor")]
        public Transform shadow;
        public float hangY = 8f;
        /// <summary>World height of the floor it smashes on.</summary>
        public float groundY;
        public float fallSeconds = 0.3f;

        private Vector3 shadowScale;
        private Vector3 iceScale;
        /// <summary>
        /// Starts below any warning start, so a trap first seen mid-warning still creaks.
        /// </summary>
        private float lastC = -1f;
        private bool smashed;

        private void Awake()
        {
            if (shadow) { shadowScale = shadow.localScale; }
            if (icicle) { iceScale = icicle.localScale; }
        }

        private void Update()
        {
            if (!zone || !icicle) { return; }
            // One cycle: hidden for on, hanging for the rest, with the last warn seconds as
            // warning and the last fallSeconds of that as the fall. For example on 1, off 5, warn
            // 1.5, fall 0.3 gives a cycle of 6, hidden 0-1, warning from 4.5 and falling from 5.7.
            float on = zone.onSeconds, off = zone.offSeconds, warn = zone.warnSeconds, cycle = on + off;
            if (cycle <= 0f) { return; }
            float c = Mathf.Repeat(Time.timeSinceLevelLoad + zone.phase, cycle);
            var at = icicle.position;
            // The fall ends when c wraps to 0, so the smash lands on the first frame of the zone's
            // on time.
            if (c < on) // smashed
            {
                if (!smashed)
                {
                    smashed = true;
                    var g = new Vector3(at.x, groundY + 0.3f, at.z);
                    for (int i = 0; i < 4; i++) { MowerAttacks.Puff(g + Random.insideUnitSphere * 0.8f, 0.6f, new Color(0.8f, 0.95f, 1f), 0.6f); }
                    AlienGame.Audio.AudioManager.PlayLocal("impact_ceramic", g, 0.9f, 35f);
                    AlienGame.Core.Rumble.Pulse(0.25f, 0.35f, 0.15f);
                }
                icicle.gameObject.SetActive(false);
                if (shadow) { shadow.gameObject.SetActive(false); }
                lastC = c;
                return;
            }
            smashed = false;
            icicle.gameObject.SetActive(true);
            float h = c - on; // time since it reappeared
            float up = cycle - warn;
            float grow = Mathf.Clamp01(h / 1.2f); // grows back over a moment
            icicle.localScale = iceScale * Mathf.Lerp(0.2f, 1f, grow);
            float y = hangY;
            var wob = Vector3.zero;
            if (c >= up) // warning
            {
                // The 0.01 floor stops a division by zero when warn is 0.
                float n = (c - up) / Mathf.Max(0.01f, warn);
                if (shadow)
                {
                    shadow.gameObject.SetActive(true);
                    shadow.localScale = new Vector3(shadowScale.x * Mathf.Lerp(0.35f, 1f, n), shadowScale.y, shadowScale.z * Mathf.Lerp(0.35f, 1f, n));
                }
                float drop = cycle - fallSeconds;
                // t squared eases in. It stops 2 m above the floor, and the smash follows at the
                // wrap.
                if (c >= drop) { var t = (c - drop) / fallSeconds; y = Mathf.Lerp(hangY, groundY + 2f, t * t); } // picks up speed
                else { wob = new Vector3(Mathf.Sin(Time.time * 47f), 0, Mathf.Cos(Time.time * 39f)) * 0.06f * n; }
                // Fires only on the frame c crosses into the warning.
                if (lastC < up) { AlienGame.Audio.AudioManager.PlayLocal("impact_soft", new Vector3(at.x, hangY, at.z), 0.5f, 25f); }
            }
            else if (shadow) { shadow.gameObject.SetActive(false); }
            // Built from the trap's own position, so the wobble never accumulates.
            icicle.position = new Vector3(transform.position.x, y, transform.position.z) + wob;
            lastC = c;
        }
    }
}
