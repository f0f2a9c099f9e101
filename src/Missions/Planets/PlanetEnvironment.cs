/*
 * Applies per-scene physics and health settings. Awake swaps global physics gravity. Start is a
 * coroutine that waits up to 15 s for the player controller and up to 3 s for UpgradesApplied,
 * then overrides the player's gravity and jump, sets up PlayerHealth and creates the HealthHUD.
 * Update returns players who drop below fallY to the nearest checkpoint with damage. OnDied either
 * fails a solo mission with no lives left or runs Respawn, which holds input focus, waits,
 * teleports and revives. OnDestroy restores the saved global gravity and the player's own gravity
 * and jump.
 */
using System.Collections;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Missions.Planets
{
    /// <summary>
    /// Physics knobs for a planet/dungeon scene (attach once): gravity, jump, health, falling, checkpoints and
    /// -- in multiplayer -- "re-materializing" the player back at the last checkpoint instead of failing the
    /// mission. Solo, a knock-out with no lives left fails the mission.
    /// </summary>
    public class PlanetEnvironment : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared only by this instance's OnDestroy. The cold exposure check
        /// reads it to find Health.
        /// </summary>
        public static PlanetEnvironment Instance { get; private set; }

        [Tooltip("Player gravity (Earth is -20 in this game's units)")] public float gravity = -20f;
        [Tooltip("Jump strength multiplier (applied on top of upgrades)")] public float jumpScale = 1f;
        [Tooltip("Gravity for physics props, m/s² (Earth -9.81)")] public float physicsGravity = -9.81f;
        public float maxHealth = 100f;
        public float regenPerSecond = 2f;
        public float regenDelay = 5f;
        [Tooltip("Below this height you've fallen off the world: damage and back to a checkpoint")] public float fallY = -30f;
        public float fallDamage = 25f;
        [Tooltip("Where players re-materialize (nearest one wins); the mission start is used if empty")]
        public Transform[] checkpoints;
        public float respawnSeconds = 6f;
        [Tooltip("Shown on the fail screen offline")] public string deathMessage = "The planet was too much for you! The mothership pulled you out.";
        [Tooltip("Shown once on arrival, e.g. LOW GRAVITY - jumps go further")] public string arrivalToast;
        [Tooltip("Solo: lives before the mission fails (0 = the first knock-out fails it, as on the planets). Dungeons use 3.")]
        public int soloLives;
        /// <summary>
        /// When set, this replaces the checkpoint search entirely.
        /// </summary>
        [System.NonSerialized] public Transform forcedCheckpoint;

        public int LivesLeft { get; private set; }

        public PlayerHealth Health { get; private set; }

        /// <summary>
        /// These defaults are restored if the object is destroyed after pc is found but before
        /// Start saves the real values.
        /// </summary>
        float origGravity = -20f, origJump = 5.6f;
        Vector3 origPhysics;
        PlayerController pc;
        bool respawning;

        void Awake()
        {
            Instance = this;
            origPhysics = Physics.gravity;
            // Physics.gravity is global, which is why OnDestroy puts back the value saved here.
            Physics.gravity = new Vector3(0f, physicsGravity, 0f);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Physics.gravity = origPhysics;
            if (Health) Health.Died -= OnDied;
            if (pc) { pc.gravity = origGravity; pc.jumpVelocity = origJump; }
        }

        IEnumerator Start()
        {
            float wait = 0f;
            while (!(pc = PlayerController.Instance) && wait < 15f) { wait += Time.deltaTime; yield return null; }
            if (!pc) yield break;
            wait = 0f;
            // Waiting for UpgradesApplied lets origJump include upgrades, so jumpScale multiplies
            // the upgraded jump.
            while (!pc.GetComponent<UpgradesApplied>() && wait < 3f) { wait += Time.deltaTime; yield return null; }

            origGravity = pc.gravity;
            origJump = pc.jumpVelocity;
            pc.gravity = gravity;
            pc.jumpVelocity = origJump * jumpScale;

            Health = pc.GetComponent<PlayerHealth>();
            if (!Health) Health = pc.gameObject.AddComponent<PlayerHealth>();
            Health.max = maxHealth;
            Health.regenPerSecond = regenPerSecond;
            Health.regenDelay = regenDelay;
            Health.Revive();
            Health.Died += OnDied;
            // With 0 lives, the first solo knock-out fails the mission.
            LivesLeft = soloLives;
            HealthHUD.Create(Health);
            while (!InputFocus.PlayerHasFocus) yield return null;
            // The arrival toast waits until the player has input focus.
            if (!string.IsNullOrEmpty(arrivalToast)) PlayerHUD.Instance?.ShowToast(arrivalToast);
        }

        void Update()
        {
            // Skipped during the respawn wait, so falling can't deal more damage while the player
            // is knocked out.
            if (!pc || !Health || respawning) return;
            var m = MissionController.Instance;
            if (m && m.Ended) return;
            if (pc.transform.position.y < fallY)
            {
                Health.Damage(fallDamage);
                HealthHUD.Warn("YOU FELL!");
                // A player killed by the fall is not moved here; Respawn moves them after the
                // wait.
                if (!Health.Dead) pc.Teleport(NearestCheckpoint(pc.transform.position), pc.Yaw);
            }
        }

        public Vector3 NearestCheckpoint(Vector3 from)
        {
            // The forced checkpoint wins regardless of distance.
            if (forcedCheckpoint) return forcedCheckpoint.position + Vector3.up * 0.1f;
            Vector3 best = MissionController.Instance && MissionController.Instance.playerStart
                ? MissionController.Instance.playerStart.position : Vector3.up;
            float bestD = float.MaxValue;
            bool any = false;
            if (checkpoints != null)
                foreach (var c in checkpoints)
                {
                    if (!c) continue;
                    // Height counts at a fifth, e.g. a checkpoint 10 up and 5 across scores
                    // 2²+5²=29, which beats one 6 across on the same level (36).
                    var d = c.position - from; d.y *= 0.2f;
                    float dd = d.sqrMagnitude;
                    if (dd < bestD) { bestD = dd; best = c.position; any = true; }
                }
            // The 0.1 lift applies only to a found checkpoint. The mission start, or world up, is
            // returned unchanged.
            return any ? best + Vector3.up * 0.1f : best;
        }

        void OnDied()
        {
            var m = MissionController.Instance;
            if (m && m.Ended) return;
            // Multiplayer never fails the mission here; it always respawns.
            if (!Net.Net.IsMultiplayer)
            {
                // For example, soloLives 3 allows three respawns, and the fourth knock-out fails
                // the mission.
                if (LivesLeft <= 0)
                {
                    if (m) m.Fail(deathMessage);
                    return;
                }
                LivesLeft--;
            }
            StartCoroutine(Respawn());
        }

        IEnumerator Respawn()
        {
            respawning = true;
            // The lives count is shown only in solo games that have lives.
            PlayerHUD.Instance?.ShowToast(Net.Net.IsMultiplayer || soloLives <= 0
                ? $"You were knocked out! Re-materializing in {respawnSeconds:0} seconds..."
                : $"You were knocked out! Re-materializing in {respawnSeconds:0} seconds... " +
                  $"({LivesLeft} {(LivesLeft == 1 ? "life" : "lives")} left)");
            // Holds input focus on this object for the wait; the Pop below releases it.
            InputFocus.Push(this, true);
            yield return new WaitForSeconds(respawnSeconds);
            if (pc) pc.Teleport(NearestCheckpoint(pc.transform.position), pc.Yaw);
            Health.Revive();
            InputFocus.Pop(this);
            respawning = false;
        }
    }
}
