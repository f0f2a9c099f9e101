/*
 * Sets up the local player for the Moon boss fight and relays boss events to scene objects and
 * effects. Start waits for the player, applies moon gravity and a higher jump, makes sure there is
 * health and a laser, and builds the HUD. Once input focus returns, it stamps StartedAt and, on
 * the server only, begins the boss. The server emits everything through Send, which either calls
 * the networked RPC or calls Handle directly, and Handle updates the boss, pylons, drone table and
 * attack effects. OnDestroy unhooks the death handler and puts the player's movement values back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Audio; using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.UI;
using AlienGame.Weapons;

namespace AlienGame.Boss
{
    /// <summary>Orchestrates the Moon boss fight (host-run). Owns state replication, the shield
    /// pylon state, and runs the client-side attack effects.</summary>
    public class BossArena : MonoBehaviour
    {
        public static BossArena Instance { get; private set; }

        public OverlordBoss boss;
        public ShieldPylon[] pylons;     // exactly 3
        public Transform respawnPoint;
        public float arenaRadius = 36f;
        public float moonGravity = -9.5f;

        /// <summary>
        /// Reset in Start and set by GivePistol only when the save did not already hold the pistol,
        /// so it marks a first-time unlock during this fight.
        /// </summary>
        public static bool PistolGrantedThisFight;

        BossHUD hud;
        PlayerHealth health;
        readonly Dictionary<int, BossDrone> drones = new Dictionary<int, BossDrone>();
        /// <summary>
        /// Stays -1 until Start finishes; Update and LateUpdate treat any value at or below zero as
        /// the fight not having started.
        /// </summary>
        public float StartedAt { get; private set; } = -1f;
        /// <summary>
        /// Incremented for every DroneDie event, even when the id is unknown or its drone was
        /// already removed.
        /// </summary>
        public int DronesDestroyed { get; private set; }

        void Awake() { Instance = this; }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (health) health.Died -= OnDied;
            // The moon's gravity is ours to borrow, not to keep. Give it back.
            var pc = PlayerController.Instance;
            // Gravity and jump are reset to fixed values, not to whatever the player had before
            // Start changed them.
            if (pc) { pc.gravity = -20f; pc.jumpVelocity = 5.6f; }
        }

        IEnumerator Start()
        {
            // Wait up to 15 seconds for the local player to appear.
            PlayerController pc = null;
            float wait = 0f;
            // The assignment inside the condition polls the singleton once per frame; after about
            // 15 seconds of accumulated frame time Start gives up and does no setup at all.
            while (( pc = PlayerController.Instance) == null && wait < 15f) { wait += Time.deltaTime; yield return null; }
            if (!pc) yield break;

            pc.gravity = moonGravity;            // Moon gravity
            pc.jumpVelocity = 6.6f;

            health = pc.GetComponent<PlayerHealth>();
            // Adds PlayerHealth when missing so the Died subscription and the HUD always have a
            // component to use.
            if (!health) health = pc.gameObject.AddComponent<PlayerHealth>();
            health.Revive();
            // Unsubscribed in OnDestroy; Respawn also depends on this health reference.
            health.Died += OnDied;

            PistolGrantedThisFight = false;
            EnsureLaser(pc);

            hud = BossHUD.Create(this, health);

            while (!InputFocus.PlayerHasFocus) yield return null; // wait for the intro / read prompt
            StartedAt = Time.time;
            // Only the server starts the boss; other machines follow it through State events.
            if (Net.Net.IsServer && boss) boss.Begin();
        }

        /// <summary>Ensure the player has a laser and real energy.</summary>
        public static void EnsureLaser(PlayerController pc)
        {
            var ws = pc.GetComponent<WeaponSystem>();
            if (!ws) return;

            // With no GameManager or save, the unlock is skipped but the laser is still created
            // and equipped.
            var save = GameManager.Instance ? GameManager.Instance.Save : null;
            save?.UnlockWeapon("laser");
            var laser = ws.Get("laser");
            // If the weapon system has no laser, a LaserGun is added to the player object,
            // initialised and registered before it is equipped.
            if (!laser)
            {
                    var hands = pc.GetComponentInChildren<FirstPersonHands>();
                var lg = pc.gameObject.AddComponent<LaserGun>();
                lg.Init(pc, pc.mainCamera, hands);
                ws.Weapons.Add(lg);
                laser = lg;
            }
            ws.Equip(laser);

            var energy = pc.GetComponent<PlayerEnergy>();
            if (energy)
            {
                // Max only raises values and never lowers them: a max of 100 becomes 140, while
                // 200 stays 200. The regen delay is overwritten regardless, and energy is then
                // refilled to the resulting max.
                energy.max = Mathf.Max(energy.max, 140f);
                energy.regenPerSecond = Mathf.Max(energy.regenPerSecond, 22f);
                energy.regenDelay = 0.6f;
                energy.Refill(energy.max);
            }
        }

        /// <summary>Gift the Earthling pistol on defeat — the first weapon earned on the Moon.</summary>
        public static void GivePistol(PlayerController pc)
        {
            var save = GameManager.Instance ? GameManager.Instance.Save : null;
            // SaveGame is reached only when a save exists, which also means GameManager.Instance
            // is set; an already-owned pistol causes no save write.
            if (save != null && !save.HasWeapon("pistol"))
            {
                save.UnlockWeapon("pistol");
                PistolGrantedThisFight = true;
                GameManager.Instance.SaveGame();
            }
            // The unlock and save happen even when there is no player to hand the weapon to.
            if (!pc) return;
            var ws = pc.GetComponent<WeaponSystem>();
            if (!ws) return;
            var pist = ws.Get("pistol");
            if (!pist)
            {
                var hands = pc.GetComponentInChildren<FirstPersonHands>();
                var ep = pc.gameObject.AddComponent<EarthlingPistol>();
                ep.Init(pc, pc.mainCamera, hands);
                ws.Weapons.Add(ep);
                pist = ep;
            }
            ws.Equip(pist);
        }

        void Update()
        {
            if (StartedAt <= 0f) return;
            var pc = PlayerController.Instance;
            var ws = pc ? pc.GetComponent<WeaponSystem>() : null;
            // Once the fight has started, a laser that has gone missing is re-created and equipped
            // on the next frame.
            if (ws && !ws.Get("laser")) EnsureLaser(pc);
        }

        void OnDied()
        {
            // In single player a death fails the mission; in multiplayer the player respawns
            // instead.
            if (!Net.Net.IsMultiplayer)
            {
                MissionController.Instance?.Fail("Overlord Gorgax vaporized you! The Moon remains his... for now.");
                return;
            }
            StartCoroutine(Respawn());
        }

        IEnumerator Respawn()
        {
            PlayerHUD.Instance?.ShowToast("You were vaporized! Re-materializing in 6 seconds...");
            var pc = PlayerController.Instance;
            // Input focus is pushed with this arena as owner for the whole delay and popped with
            // the same owner afterwards.
            InputFocus.Push(this, true);
            yield return new WaitForSeconds(6f);
            // Without a respawn point the player is revived where they fell; otherwise they are
            // placed 0.1 units above it, facing its yaw.
            if (pc && respawnPoint) pc.Teleport(respawnPoint.position + Vector3.up * 0.1f, respawnPoint.eulerAngles.y);
            health.Revive();
            InputFocus.Pop(this);
        }

        void LateUpdate()
        {
            // Music intensity is reasserted every frame while the fight is running and the boss is
            // alive.
            if (StartedAt > 0 && boss && !boss.Dead)
                AudioManager.SetMusicIntensity(2f);
        }

        // ───────────────────────── network + client effects ─────────────────────────

        public static void Send(BossEvent kind, Vector3 a, Vector3 b, int i, float f)
        {
            // Only the server emits events, so calls on clients do nothing.
            if (!Net.Net.IsServer) return;
            // Without a spawned network object, as in single player, the event is handled directly
            // on the local arena, if one exists.
            if (Net.Net.IsMultiplayer && NetGame.Instance && NetGame.Instance.IsSpawned)
                NetGame.Instance.BossEventRpc((byte)kind, a, b, i, f);
            else Instance?.Handle(kind, a, b, i, f);
        }

        public void Handle(BossEvent kind, Vector3 a, Vector3 b, int i, float f)
        {
            switch (kind)
            {
                case BossEvent.State:        // a(hp,type,phase) b(pos) i(aliveMask) f(dim)
                    // The dim flag travels as a float and counts as true above 0.5.
                    if (boss) boss.ApplyState(a.x, a.y, (int)a.z, f > 0.5f, b, i);
                    // Bit k of i drives pylon k; for example, i = 5 (binary 101) activates pylons
                    // 0 and 2 and deactivates pylon 1.
                    for (int k = 0; k < pylons.Length; k++)
                        if (pylons[k]) pylons[k].SetActive((i & (1 << k)) != 0);
                    break;

                case BossEvent.Orb:          // origin a, dir b, speed f, owner i
                    BossAttacks.Orb(a, b, f, i, 5f, true);
                    break;

                case BossEvent.Shockwave:    // origin a, radius f
                    BossAttacks.Shockwave(a, f);
                    break;

                case BossEvent.Beam:         // origin a, target b
                    BossAttacks.Beam(boss ? boss.transform : null, a, b.x, b.y, b.z, f);
                    break;

                case BossEvent.Meteor:       // target a, fuse f
                    BossAttacks.Meteor(a, f);
                    break;

                case BossEvent.DroneSpawn:   // a(spawn) i(id) f(hp)
                    // A repeated spawn id is ignored, so an event received twice does not create a
                    // second drone.
                    if (!drones.ContainsKey(i)) drones[i] = BossDrone.Spawn(this, i, a, f);
                    break;

                case BossEvent.DroneShot:    // aim a, drone id i
                    if (drones.TryGetValue(i, out var d) && d)
                        BossAttacks.Orb(d.Muzzle, (a - d.Muzzle).normalized, 17f, 0, 3f, false);
                    break;

                case BossEvent.DroneDie:
                    // The truthiness check skips entries whose drone object was already destroyed.
                    if (drones.TryGetValue(i, out var dd) && dd) { dd.Explode(); drones.Remove(i); }
                    DronesDestroyed++;
                    break;

                case BossEvent.Pickup:       // pos a, kind i
                    BossAttacks.Pickup(a, i);
                    break;

                case BossEvent.PylonHp:
                    // The three fractions travel as the x, y and z of a, so k < 3 stops the
                    // Vector3 indexer from going out of range.
                    for (int k = 0; k < pylons.Length && k < 3; k++)
                        if (pylons[k]) pylons[k].SetClientFraction(a[k]);
                    break;

                case BossEvent.Defeated:
                    if (boss) boss.PlayDeath();
                    // On defeat every tracked drone explodes and the table is emptied, so later
                    // drone events for old ids find nothing.
                    foreach (var kv in drones) if (kv.Value) kv.Value.Explode();
                    drones.Clear();
                    BossAttacks.ClearAll();
                    BossVictoryCutscene.Play(this);
                    break;
            }
        }

        /// <summary>
        /// Counts only entries whose drone object still exists; destroyed drones left in the table
        /// are skipped.
        /// </summary>
        public int AliveDrones { get { int n = 0; foreach (var kv in drones) if (kv.Value) n++; return n; } }
        public IEnumerable<BossDrone> Drones { get { foreach (var kv in drones) if (kv.Value) yield return kv.Value; } }

        /// <summary>Positions of every active player, falling back to the local player, plus any extra targets.</summary>
        public static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            // Builds a new list on every call. The local player is used only when no active
            // networked player is found, and extra targets are appended in either case.
            foreach (var p in Net.Net.Players) if (p && p.gameObject.activeInHierarchy) list.Add(p.transform.position);
            if (list.Count == 0 && PlayerController.Instance)
                list.Add(PlayerController.Instance.transform.position);
            foreach (var t in ExtraTargets) if (t) list.Add(t.position);
            return list;
        }
        // The boss ticks a handful of times a second and every drone asks this too, so the fleet was
        // rebuilding the same list over and over. One build per frame is plenty.
        static readonly List<Vector3> framePositions = new List<Vector3>();
        static int framePositionsFrame = -1;
        public static List<Vector3> PlayerPositionsThisFrame()
        {
            // Repeat calls in the same frame get the same shared list, so a caller that edits it
            // changes what every later caller sees until the next frame.
            if (framePositionsFrame == Time.frameCount) return framePositions;
            framePositionsFrame = Time.frameCount;
            framePositions.Clear();
            foreach (var p in Net.Net.Players) if (p && p.gameObject.activeInHierarchy) framePositions.Add(p.transform.position);
            if (framePositions.Count == 0 && PlayerController.Instance)
                framePositions.Add(PlayerController.Instance.transform.position);
            foreach (var t in ExtraTargets) if (t) framePositions.Add(t.position);
            return framePositions;
        }

        /// <summary>Other things the boss and its weapons should treat as targets alongside the players.</summary>
        public static readonly List<Transform> ExtraTargets = new List<Transform>();
    }
}
