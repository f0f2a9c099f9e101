/*
 * Scales the local player's gravity and jump inside box volumes. Every enabled zone registers in a
 * static list, and only the first in that list applies the effect each frame. It multiplies the
 * factors of every zone containing the player's chest point and writes them onto PlayerController
 * from base values captured on first entry. When the player is in no zone, or the last zone is
 * disabled, Restore writes those base values back. Each zone still runs Look itself for its own
 * flip warnings, sounds, tint and light colour.
 */
using UnityEngine;
using AlienGame.Core;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon.Levels
{
    // A volume that scales the local player's gravity and jump while inside.
    // Leave it and gravity goes back to normal. It can also pulse between light
    // and heavy on the level clock, warning just before each flip, or be driven
    // by a script.
    public class GravityZone : MonoBehaviour
    {
        [Tooltip("World-size box, centred on this transform")]
        public Vector3 size = new Vector3(10, 10, 10);
        [Tooltip("Gravity multiplier (0.35 = floaty)")]
        public float gravityScale = 0.4f;
        [Tooltip("Jump strength multiplier")]
        public float jumpScale = 1.1f;
        [Tooltip("Shown when you step in")]
        public string enterToast = "LOW GRAVITY - jumps go further";

        [Header("Pulse (light / heavy on the level clock)")]
        public bool pulse;
        public float lightSeconds = 6f, heavySeconds = 5f, warnSeconds = 1.5f;
        public float heavyScale = 2.4f, heavyJump = 1f;
        public float phase;                                         // offsets this zone's pulse clock

        [Header("Boss-driven")]
        [Tooltip("A script sets drivenGravity / drivenJump (e.g. the boss flipping the arena)")]
        public bool driven;
        /// <summary>
        /// Not serialized, so these start at 1 (normal) until a script writes them.
        /// </summary>
        [System.NonSerialized] public float drivenGravity = 1f, drivenJump = 1f;

        [Header("Look")]
        [Tooltip("Tinted light/heavy (blue/red)")]
        public Renderer[] tint;
        public Light[] lights;
        public Color lightColor = new Color(0.35f, 0.75f, 1f), heavyColor = new Color(1, 0.3f, 0.25f);

        public bool Heavy
        {
            get
            {
                // A driven zone counts as heavy only above 1.01.
                if (driven) return drivenGravity > 1.01f;
                if (!pulse) return false;
                // Example: light 6, heavy 5, phase 0. At 13s, Repeat(13, 11) = 2, which is light
                // with 4s until the flip. At 8s it is heavy with 3s left.
                float t = Mathf.Repeat(Time.timeSinceLevelLoad + phase, lightSeconds + heavySeconds);
                return t >= lightSeconds;
            }
        }
        public float UntilFlip
        {
            get
            {
                // Non-pulsing zones report a flip that is effectively never due.
                if (!pulse) return 999;
                float t = Mathf.Repeat(Time.timeSinceLevelLoad + phase, lightSeconds + heavySeconds);
                return (t < lightSeconds) ? lightSeconds - t : (lightSeconds + heavySeconds - t);
            }
        }
        public float CurrentGravity { get { return driven ? drivenGravity : (pulse ? (Heavy ? heavyScale : gravityScale) : gravityScale); } }
        public float CurrentJump { get { return driven ? drivenJump : (pulse ? (Heavy ? heavyJump : jumpScale) : jumpScale); } }

        public bool Contains(Vector3 p)
        {
            Vector3 d = p - transform.position;
            return Mathf.Abs(d.x) <= size.x / 2f && Mathf.Abs(d.y) <= size.y / 2f && Mathf.Abs(d.z) <= size.z / 2f;
        }

        /// <summary>
        /// Enable order decides which zone drives the stack.
        /// </summary>
        static readonly System.Collections.Generic.List<GravityZone> all = new System.Collections.Generic.List<GravityZone>();
        static bool applied;
        /// <summary>
        /// These defaults are replaced by the player's real values on first entry.
        /// </summary>
        static float baseGravity = -20f, baseJump = 5.6f;
        /// <summary>
        /// The zone whose toast was last shown, so a toast appears only when the zone found
        /// changes.
        /// </summary>
        static GravityZone toasted;
        public static float LocalScale { get; private set; } = 1f;   // the local client's current gravity factor
        bool lastHeavy = false, warned;
        MaterialPropertyBlock mpb;

        void OnEnable() { all.Add(this); mpb = new MaterialPropertyBlock(); }
        /// <summary>
        /// No driver remains to restore the player once the list is empty, so it is done here.
        /// </summary>
        void OnDisable() { all.Remove(this); if (all.Count == 0) Restore(); }

        static void Restore()
        {
            // Skipping when nothing was applied avoids overwriting the player's values with stale
            // bases.
            if (!applied) return;
            applied = false; LocalScale = 1f;
            PlayerController p = PlayerController.Instance;
            if (p) { p.gravity = baseGravity; p.jumpVelocity = baseJump; }
        }

        void Update()
        {
            Look();
            if (all.Count == 0 || all[0] != this) return;      // one driver applies the stack of zones
            PlayerController p = PlayerController.Instance;
            if (!p) return;
            // Chest height, so a zone's floor edge does not flicker on and off at the feet.
            Vector3 pos = p.transform.position + Vector3.up * 0.9f;
            float g = 1f, j = 1f; GravityZone hit = null;
            foreach (GravityZone z in all)
                if (z && z.Contains(pos)) { g *= z.CurrentGravity; j *= z.CurrentJump; hit = z; }
            if (hit == null) { Restore(); toasted = null; return; }
            // Bases are captured only on the transition into a zone; capturing again would
            // compound the already scaled values.
            if (!applied) { applied = true; baseGravity = p.gravity; baseJump = p.jumpVelocity; }
            p.gravity = baseGravity * g;
            p.jumpVelocity = baseJump * j;
            LocalScale = g;
            if (toasted != hit) { toasted = hit; if (!string.IsNullOrEmpty(hit.enterToast)) UI.PlayerHUD.Instance?.ShowToast(hit.enterToast); }
        }

        void Look()
        {
            bool heavy = Heavy;
            if (pulse && Contains(PlayerPos()))
            {
                float until = UntilFlip;
                if (until < warnSeconds && !warned) { warned = true; Missions.Planets.HealthHUD.Warn(heavy ? "GRAVITY GOING LIGHT..." : "HEAVY GRAVITY INCOMING!"); Audio.AudioManager.PlayLocal("alarm_beep", PlayerPos(), 0.5f, 40f); }
                if (until >= warnSeconds) warned = false;                     // re-arm for the next flip
            }
            // lastHeavy updates even when the player is outside, so re-entering does not replay an
            // old flip sound.
            if (heavy != lastHeavy) { lastHeavy = heavy; if ((pulse || driven) && Contains(PlayerPos())) Audio.AudioManager.PlayLocal("gravity_loop", PlayerPos(), 0.6f, 40f); }
            if (!pulse && !driven) return;                            // permanent zones keep their own look
            if (driven && Mathf.Abs(drivenGravity - 1f) < 0.01f)      // back to normal gravity - clear the tint
            {
                if (tint != null) foreach (Renderer r in tint) if (r) r.SetPropertyBlock(null);
                return;
            }
            Color c = heavy ? heavyColor : lightColor;
            // Repeat(time*5, 1) < 0.5 blinks the upcoming colour every 0.2s during the warning
            // window.
            if (pulse && UntilFlip < warnSeconds && Mathf.Repeat(Time.time * 5f, 1f) < 0.5f) c = heavy ? lightColor : heavyColor;
            if (tint != null) foreach (Renderer r in tint)
            {
                if (!r) continue;
                mpb.Clear(); mpb.SetColor("_BaseColor", c); mpb.SetColor("_EmissionColor", c * 2f); r.SetPropertyBlock(mpb);
            }
            // Lights ease towards the colour rather than snapping.
            if (lights != null) foreach (Light l in lights) if (l) l.color = Color.Lerp(l.color, c, Time.deltaTime * 6f);
        }

        static Vector3 PlayerPos()
        {
            PlayerController p = PlayerController.Instance;
            // Without a player, the position sits far below the level, so containment checks
            // normally fail.
            return p ? p.transform.position + Vector3.up * 0.9f : new Vector3(0, -999, 0);
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 0.7f, 1, 0.6f);
            Gizmos.DrawWireCube(transform.position, size);
        }
    }
}
