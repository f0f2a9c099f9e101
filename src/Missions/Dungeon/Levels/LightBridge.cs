/*
 * Holds two arena behaviours. LightBridge polls its room each frame and switches through Apply
 * whenever the room's cleared state changes. It then grows its renderers along local Z from near
 * zero to their authored depth. MagnetPull runs a repeating level-time cycle on its enemy: it
 * glows a warning, then moves the local player's CharacterController towards the enemy while the
 * pull lasts.
 */
using UnityEngine;
using UnityEngine.AI;
using AlienGame.Audio;
using AlienGame.UI;

namespace AlienGame.Missions.Dungeon.Levels
{
    // A hard-light bridge that comes on once its room is cleared. Off: its deck
    // colliders and renderers are disabled and a nav blocker closes the gap.
    // On: the deck comes back, the blocker lifts and the bridge grows in.
    public class LightBridge : MonoBehaviour
    {
        public DungeonRoom room;
        [Tooltip("The deck colliders (disabled while off)")]
        public Collider[] deck;
        [Tooltip("Renderers that fade in")]
        public Renderer[] look;
        public NavMeshObstacle blocker;

        bool on;
        /// <summary>
        /// Grow progress from 0 to 1. It is left at 1 whenever the bridge is off or was set without
        /// the grow-in.
        /// </summary>
        float grow;

        /// <summary>
        /// Passing first=true sets the starting state silently, with no grow, sound or toast.
        /// </summary>
        void Start() { Apply(false, true); }

        void Update()
        {
            // A missing room counts as not cleared, so the bridge stays off.
            bool shouldBeOn = room && room.Cleared;
            if (shouldBeOn != on) Apply(shouldBeOn, false);
            if (on && grow < 1f)
            {
                grow = Mathf.MoveTowards(grow, 1f, Time.deltaTime * 1.5f);
                // At 1.5 per second the grow takes about 0.67s. The 0.01 floor keeps the scale
                // from reaching zero.
                foreach (Renderer r in look) if (r) r.transform.localScale = new Vector3(r.transform.localScale.x, r.transform.localScale.y, Mathf.Max(0.01f, grow) * baseZ(r));
            }
        }

        /// <summary>
        /// Caches each renderer's depth the first time it is seen. Apply calls this before any
        /// scaling, so the cached value is the full authored length.
        /// </summary>
        float baseZ(Renderer r) { if (!zs.TryGetValue(r, out float z)) zs[r] = z = r.transform.localScale.z; return z; }
        readonly System.Collections.Generic.Dictionary<Renderer, float> zs = new System.Collections.Generic.Dictionary<Renderer, float>();

        void Apply(bool state, bool first)
        {
            on = state;
            foreach (Collider c in deck) if (c) c.enabled = state;
            foreach (Renderer r in look) if (r) { baseZ(r); r.enabled = state; }
            if (blocker) blocker.enabled = !state;
            // Toast and sound play only for a live switch-on; every other case snaps grow to full.
            if (state && !first) { grow = 0f; AudioManager.PlayLocal("power_on", transform.position, 0.8f, 60f); PlayerHUD.Instance?.ShowToast("Hard-light bridge online!"); }
            else grow = 1f;
        }
    }

    // Sits on an enemy: on a timer it pulls the local player towards it for a
    // few seconds. The coil glows as a warning beforehand, and walking against
    // the pull beats it.
    public class MagnetPull : MonoBehaviour
    {
        public DungeonEnemy enemy;
        public float period = 7f;
        public float pullSeconds = 2.2f;
        public float warnSeconds = 1f;
        [Tooltip("Metres per second towards the magnet")]
        public float strength = 3.4f;
        public float range = 14f;
        public float phase;
        [Tooltip("Glows during the warning and the pull")]
        public Renderer coil;
        public Color idle = new Color(0.4f, 0.25f, 0.7f), hot = new Color(0.8f, 0.45f, 1f);

        MaterialPropertyBlock mpb;
        bool wasOn;

        void Awake() { mpb = new MaterialPropertyBlock(); if (!enemy) enemy = GetComponent<DungeonEnemy>(); }

        void Update()
        {
            // Resetting wasOn lets the next pull after waking or recovering announce itself again.
            if (!enemy || enemy.Dead || !enemy.IsAwake || enemy.Stunned) { Glow(0); wasOn = false; return; }
            // Example: period 7, pull 2.2, warn 1. The pull runs for t in [0, 2.2) and the warning
            // for [6, 7), just before the next cycle starts.
            float t = Mathf.Repeat(Time.timeSinceLevelLoad + phase, period);
            bool warn = t >= period - warnSeconds;
            bool on = t < pullSeconds;
            // During the warning, the glow ramps from 0.5 to 1 six times a second.
            Glow(on ? 1 : (warn ? 0.5f + Mathf.Repeat(Time.time * 6f, 1f) * 0.5f : 0));
            var player = Player.PlayerController.Instance;
            if (!player) return;
            // Only the horizontal offset is used, so the pull never lifts or drops the player.
            Vector3 d = transform.position - player.transform.position; d.y = 0;
            float dist = d.magnitude;
            // The start of a pull is announced once, and only if the player is in range.
            if (on && !wasOn && dist < range) { Audio.AudioManager.PlayLocal("gravity_loop", transform.position, 0.6f, 30f); Planets.HealthHUD.Warn("MAGNET! Walk against the pull!"); }
            wasOn = on;
            // Within 1.8m the pull stops, so the player is not dragged into the enemy.
            if (!on || dist > range || dist < 1.8f) return;
            var cc = player.GetComponent<CharacterController>();
            // A fixed step of strength metres per second, which the player's own movement can
            // outweigh. It applies only while the player has input focus.
            if (cc && cc.enabled && Core.InputFocus.PlayerHasFocus) cc.Move(d.normalized * strength * Time.deltaTime);
        }

        void Glow(float k)
        {
            if (!coil) return;
            Color c = Color.Lerp(idle, hot, k);
            mpb.Clear(); mpb.SetColor("_BaseColor", c); mpb.SetColor("_EmissionColor", c * (0.6f + k * 2.5f));
            coil.SetPropertyBlock(mpb);
        }
    }
}
