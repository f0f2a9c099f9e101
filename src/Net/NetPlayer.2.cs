/*
 * Links one connected player to the game world and to the server. On spawn the player is added to
 * Net.Players and kept across scene loads, and the owner copies its look from the save into
 * network variables that only it may write. Every scene load goes through OnSceneReady. In
 * gameplay scenes it builds and shows the owner's local rig, or a RemoteAvatar for each other
 * player, and it hides them in other scenes. Update sends the owner's crouch, pitch, visibility,
 * cloak and weapon ten times a second, and on the server it ticks any tractor beam in progress.
 * The RPCs ask the server to apply stuns, hypnosis, beams, gadgets, damage and objective actions,
 * finding each target by NetEntity id; the beam RPCs share serverBeam and serverHoldPoint and need
 * BeamStartRpc to run first.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.Stealth;
using AlienGame.UI;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Netcode;

namespace AlienGame.Net
{
    /// <summary>Per-player network proxy. The owner writes its look and live state; gameplay
    /// actions are requested from the server through RPCs. In gameplay scenes the owner gets a
    /// local rig (PlayerFactory.BuildLocalRig) and every other player gets a RemoteAvatar.</summary>
    public class NetPlayer : NetworkBehaviour
    {
        // ----------------------------------------------------------- replicated state
        public readonly NetworkVariable<FixedString32Bytes> PlayerName = new NetworkVariable<FixedString32Bytes>(
            "Alien", NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// This default green is the same colour OnNetworkSpawn uses when the saved skin colour has
        /// zero alpha.
        /// </summary>
        public readonly NetworkVariable<Color> SkinColor = new NetworkVariable<Color>(new Color(0.45f, 0.9f, 0.35f),
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Hat, Glasses, Outfit and Face hold cosmetic ids from the save; OnNetworkSpawn turns a
        /// null save entry into an empty string.
        /// </summary>
        public readonly NetworkVariable<FixedString32Bytes> Hat = new NetworkVariable<FixedString32Bytes>("",
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<FixedString32Bytes> Glasses = new NetworkVariable<FixedString32Bytes>("",
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<FixedString32Bytes> Outfit = new NetworkVariable<FixedString32Bytes>("",
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<FixedString32Bytes> Face = new NetworkVariable<FixedString32Bytes>("",
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Crouching, Cloaked, Visibility, Pitch and Weapon are written by the owner's 10 Hz stream
        /// in Update, not every frame.
        /// </summary>
        public readonly NetworkVariable<bool> Crouching = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<bool> Cloaked = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Rewritten only when the live value differs by more than 0.02 from the last one sent, so
        /// small jitter sends nothing.
        /// </summary>
        public readonly NetworkVariable<float> Visibility = new NetworkVariable<float>(1f,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> Pitch = new NetworkVariable<float>(0f,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Holds the current weapon's Id; Update compares it as a string and writes only when it
        /// changes.
        /// </summary>
        public readonly NetworkVariable<FixedString32Bytes> Weapon = new NetworkVariable<FixedString32Bytes>("",
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>NetEntity id of this alien's current tractor-beam target, or -1.</summary>
        public readonly NetworkVariable<int> BeamTargetId = new NetworkVariable<int>(-1,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>Standard laser state, written by the owner through SetLaser. `LaserEnd` is
        /// replicated so the other clients can draw the visible beam.</summary>
        public readonly NetworkVariable<bool> LaserOn = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Keeps its last value while the laser is off, and SetLaser moves it only after the end
        /// point shifts by more than 0.2 units.
        /// </summary>
        public readonly NetworkVariable<Vector3> LaserEnd = new NetworkVariable<Vector3>(
            Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// Set only on non-owner copies, the first time a gameplay scene loads; it stays null on
        /// the owner's copy.
        /// </summary>
        public RemoteAvatar Avatar { get; private set; }
        /// <summary>
        /// Computed once at spawn and not updated when others join or leave; PlaceAtSpawn uses it
        /// to spread players around the spawn point.
        /// </summary>
        public int JoinIndex { get; private set; }
        /// <summary>
        /// Stops the rig from being built twice and gates the owner's state stream in Update.
        /// </summary>
        public bool RigBuilt { get; private set; }

        /// <summary>
        /// Starts at zero, so the first state send happens on the first Update after the rig
        /// exists.
        /// </summary>
        float sendTimer;
        /// <summary>
        /// Server-side beam target, set by BeamStartRpc and cleared by end, abduct, despawn, or
        /// when the target is destroyed or can no longer be beamed.
        /// </summary>
        IBeamable serverBeam;
        /// <summary>
        /// Point the server pulls the beamed object toward each frame, refreshed by BeamHoldRpc.
        /// </summary>
        Vector3 serverHoldPoint;

        // ----------------------------------------------------------- lifecycle

        public override void OnNetworkSpawn()
        {
            // OnNetworkDespawn removes the entry again.
            Net.Players.Add(this);
            // Because the object survives scene loads, OnSceneLoaded must redo the scene setup for
            // each new scene.
            DontDestroyOnLoad(gameObject);
            gameObject.layer = 8; // Alien — the world sees every alien all the time
            name = IsOwner ? "LocalPlayer" : $"RemotePlayer_{OwnerClientId}";
            JoinIndex = ComputeJoinIndex();

            // Only the owner has write permission, so only the owner seeds the appearance from the
            // save.
            if (IsOwner)
            {
                var s = GameManager.Instance.Save;
                PlayerName.Value = string.IsNullOrWhiteSpace(s.settings.playerName) ? "Alien" : s.settings.playerName;
                SkinColor.Value = s.skinColor.a > 0 ? s.skinColor : new Color(0.45f, 0.9f, 0.35f);
                Hat.Value = s.equippedHat ?? "";
                Glasses.Value = s.equippedGlasses ?? "";
                Outfit.Value = s.equippedOutfit ?? "";
                Face.Value = s.equippedFace ?? "";
            }

            // The handler covers later loads; the direct call handles the scene already active at
            // spawn, for which sceneLoaded will not fire again.
            SceneManager.sceneLoaded += OnSceneLoaded;
            OnSceneReady(SceneManager.GetActiveScene());

            if (!IsOwner)
            {
                // Remote copies refresh their avatar when a cosmetic or the name changes; the
                // Avatar check skips changes that arrive before any avatar exists.
                SkinColor.OnValueChanged += (_, __) => { if (Avatar) Avatar.Refresh(); };
                Hat.OnValueChanged += (_, __) => { if (Avatar) Avatar.Refresh(); };
                Glasses.OnValueChanged += (_, __) => { if (Avatar) Avatar.Refresh(); };
                Outfit.OnValueChanged += (_, __) => { if (Avatar) Avatar.Refresh(); };
                Face.OnValueChanged += (_, __) => { if (Avatar) Avatar.Refresh(); };
                PlayerName.OnValueChanged += (_, __) => { if (Avatar) Avatar.Refresh(); };
                // Runs only on non-owner copies, so each client announces other players but never
                // itself.
                if (Net.IsMultiplayer) Toasts.All($"{PlayerName.Value} joined the mothership!");
            }
        }

        public override void OnNetworkDespawn()
        {
            Net.Players.Remove(this);
            // Unsubscribing keeps a despawned player from reacting to later scene loads.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (!IsOwner && Net.IsMultiplayer) PlayerHUD.Instance?.ShowToast($"{PlayerName.Value} left the game.");
            // Releases an object still held by this player's beam, with zero velocity, so it is
            // not left in the beam after the player leaves.
            if (IsServer && serverBeam != null) { serverBeam.EndBeam(Vector3.zero); serverBeam = null; }
        }

        int ComputeJoinIndex()
        {
            var ids = new List<ulong>(NetworkManager.ConnectedClientsIds);
            ids.Sort();
            // Sorting gives a stable order: connected ids 0, 3 and 7 with owner 7 give index 2. If
            // the owner id is not in the list, the fallback is the id modulo 5, a value from 0 to
            // 4.
            int i = ids.IndexOf(OwnerClientId);
            return i >= 0 ? i : (int)(OwnerClientId % 5);
        }

        void OnSceneLoaded(Scene s, LoadSceneMode mode) => OnSceneReady(s);

        /// <summary>
        /// The hub scene or any scene MissionCatalog maps to a mission counts as gameplay; every
        /// other scene hides rigs and avatars.
        /// </summary>
        static bool IsGameplayScene(Scene s) => s.name == "Hub_UFO" || MissionCatalog.GetByScene(s.name) != null;

        /// <summary>Called when a scene is ready for this player: builds the local rig in gameplay
        /// scenes, (de)hides things otherwise.</summary>
        void OnSceneReady(Scene s)
        {
            bool gameplay = IsGameplayScene(s);
            if (IsOwner)
            {
                // Built only in the first gameplay scene, then only toggled, since the object
                // persists across loads.
                if (gameplay && !RigBuilt)
                {
                    PlayerFactory.BuildLocalRig(gameObject, forHub: true);
                    RigBuilt = true;
                }
                SetLocalRigActive(gameplay);
                // Placement runs on every gameplay load, after the rig is enabled, so a
                // PlayerController can be used for the teleport.
                if (gameplay) PlaceAtSpawn();
            }
            else
            {
                // Built lazily the first time this remote player appears in a gameplay scene, then
                // reused and toggled.
                if (gameplay && !Avatar) Avatar = RemoteAvatar.Build(this);
                if (Avatar) Avatar.gameObject.SetActive(gameplay);
            }
        }

        /// <summary>Shows/hides the owner's local rig: its children, its non-network behaviours
        /// and its character controller.</summary>
        void SetLocalRigActive(bool on)
        {
            foreach (Transform t in transform) t.gameObject.SetActive(on);
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                // Network components stay enabled so the object keeps syncing while hidden; this
                // component also keeps running Update.
                if (mb == this || mb is NetworkBehaviour || mb is Unity.Netcode.Components.NetworkTransform) continue;
                mb.enabled = on;
            }
            var cc = GetComponent<CharacterController>();
            if (cc) cc.enabled = on;
        }

        /// <summary>Moves a local gameplay avatar to the scene's spawn point (each joined player
        /// gets a spot offset around the circle).</summary>
        public void PlaceAtSpawn()
        {
            Transform sp = null;
            // The mission controller is checked after the hub, so if both exist its playerStart
            // wins; with neither, the spawn is the origin with yaw 0.
            var hub = FindAnyObjectByType<Hub.HubController>();
            if (hub) sp = hub.playerStart;
            var mc = FindAnyObjectByType<MissionController>();
            if (mc) sp = mc.playerStart;
            Vector3 pos = sp ? sp.position : Vector3.zero;
            float yaw = sp ? sp.eulerAngles.y : 0f;
            // Index 0 stands on the spawn point; the others sit 1.6 units out in 72° steps.
            // Example: index 1 gives a ≈ 1.257 rad and an offset of about (0.49, 0, 1.52). Index 5
            // comes round to 360°, the same direction as index 0's angle.
            if (JoinIndex > 0)
            {
                float a = JoinIndex * 72f * Mathf.Deg2Rad;
                pos += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.6f;
            }
            // Moves through the PlayerController when there is one; otherwise the transform is set
            // directly.
            var pc = GetComponent<PlayerController>();
            if (pc) pc.Teleport(pos, yaw);
            else transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
        }

        // ----------------------------------------------------------- state sync (owner→net)

        /// <summary>Owner only: updates the replicated laser state, resending the end point only
        /// once it has moved noticeably.</summary>
        public void SetLaser(bool on, Vector3 end)
        {
            if (!IsOwner || !IsSpawned) return;
            // Writes only on a change, so repeated calls with the same state cause no network
            // update.
            if (LaserOn.Value != on) LaserOn.Value = on;
            // 0.04 is a squared distance, so the end point is resent only after it moves more than
            // 0.2 units.
            if (on && (LaserEnd.Value - end).sqrMagnitude > 0.04f) LaserEnd.Value = end;
        }

        void Update()
        {
            if (!IsSpawned) return;
            if (IsOwner && RigBuilt)
            {
                // Throttled to one batch every 0.1 s; each variable is still compared or assigned
                // on its own.
                sendTimer -= Time.deltaTime;
                if (sendTimer <= 0f)
                {
                    sendTimer = 0.1f; // 10 Hz state stream
                    var pc = GetComponent<PlayerController>();
                    var self = GetComponent<StealthTarget>();
                    var cloak = GetComponent<Cloak>();
                    var ws = GetComponent<WeaponSystem>();
                    if (pc) { Crouching.Value = pc.IsCrouching; Pitch.Value = pc.Pitch; }
                    if (self && Mathf.Abs(Visibility.Value - self.Visibility) > 0.02f) Visibility.Value = self.Visibility;
                    if (cloak) Cloaked.Value = cloak.IsActive;
                    if (ws && ws.Current)
                        if (Weapon.Value.ToString() != ws.Current.Id) Weapon.Value = ws.Current.Id;
                }
            }
            // Runs on the server for every player's copy, whoever owns it, so the beam moves at
            // the host's frame rate.
            if (IsServer && serverBeam != null)
            {
                // The cast to Object uses Unity's destroyed-object test, which a plain null check
                // on an interface misses; a dead or no-longer-beamable target is dropped without
                // EndBeam.
                if (!(serverBeam as Object) || !serverBeam.CanBeam) { serverBeam = null; }
                else serverBeam.BeamTick(serverHoldPoint, Time.deltaTime);
            }
        }

        // ----------------------------------------------------------- RPCs: owner → server

        /// <summary>Resolves a replicated entity to a behaviour by interface (null if the entity
        /// is gone — scene transitions despawn everything).</summary>
        static T Find<T>(int id) where T : class
        {
            var e = NetEntity.Get(id);
            // Returns null when the entity is gone, which each RPC below checks before acting.
            return e ? e.GetComponentInChildren<T>() : null;
        }

        // ----------------------------------------------------------- ranged RPCs

        /// <summary>Spawns the shot's tracer beam on every OTHER screen (the shooter already sees
        /// it locally). Unreliable: a dropped tracer is a cosmetic blink.</summary>
        [Rpc(SendTo.NotOwner, Delivery = RpcDelivery.Unreliable)]
        public void TracerRpc(Vector3 end, bool hitPerson)
        {
            // Only non-owners receive this RPC and only they have an Avatar, so the shooter never
            // plays the shot twice.
            if (Avatar) Avatar.PlayGunshot(end, hitPerson);
        }

        [Rpc(SendTo.Server)]
        public void StunRpc(int id, Vector3 hit, Vector3 dir, float seconds)
        {
            // StunsUsed goes up only when a stunnable target is found, but the bolt effect is
            // broadcast even on a miss, from 1.4 units above this player.
            var t = Find<IStunnable>(id);
            if (t != null)
            {
                t.Stun(seconds, hit, dir);
                if (MissionController.Instance) MissionController.Instance.StunsUsed++;
            }
            NetGame.BroadcastFx(FxKind.StunBolt, hit, transform.position + Vector3.up * 1.4f, id, OwnerClientId);
        }

        [Rpc(SendTo.Server)]
        public void HypnoRpc(int id, float seconds)
        {
            var t = Find<IHypnotizable>(id);
            // Targets that report CanHypnotize as false ignore the request.
            if (t != null && t.CanHypnotize) t.Hypnotize(seconds);
        }

        [Rpc(SendTo.Server)]
        public void CommandRpc(int id, Vector3 point, int taskEntityId)
        {
            var t = Find<IHypnotizable>(id);
            // A negative taskEntityId means a plain move to point; with a task, its StandPoint
            // replaces the point and the task goes along.
            var task = taskEntityId >= 0 ? Find<HypnoTask>(taskEntityId) : null;
            if (t != null) t.Command(task ? task.StandPoint : point, task);
        }

        [Rpc(SendTo.Server)]
        public void BeamStartRpc(int id)
        {
            var b = Find<IBeamable>(id);
            // Ignored if the target is gone or refuses the beam; the hold point starts at the
            // target itself so it does not jump before the first BeamHoldRpc.
            if (b == null || !b.CanBeam) return;
            serverBeam = b;
            serverHoldPoint = b.transform.position;
            b.BeginBeam();
        }

        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable)]
        public void BeamHoldRpc(Vector3 point) => serverHoldPoint = point;

        [Rpc(SendTo.Server)]
        public void BeamEndRpc(Vector3 velocity)
        {
            // The reference is cleared even when the target is already destroyed, so Update stops
            // ticking it.
            if (serverBeam != null && serverBeam as Object) serverBeam.EndBeam(velocity);
            serverBeam = null;
        }

        [Rpc(SendTo.Server)]
        public void BeamAbductRpc()
        {
            if (serverBeam == null || !(serverBeam as Object)) return;
            var ab = serverBeam.transform.GetComponent<Abductable>();
            // The reference is cleared and the beam ended before Abduct runs, so Update no longer
            // ticks the object being abducted.
            var b = serverBeam; serverBeam = null;
            b.EndBeam(Vector3.zero);
            if (ab) ab.Abduct();
        }

        [Rpc(SendTo.Server)]
        public void DecoyRpc(Vector3 pos, Vector3 vel)
        {
            // The server spawns the decoy, then every client gets the matching effect; -1 means no
            // target entity.
            HologramDecoy.SpawnServer(pos, vel);
            NetGame.BroadcastFx(FxKind.Decoy, pos, vel, -1, OwnerClientId);
        }

        [Rpc(SendTo.Server)]
        public void GravityRpc(Vector3 pos, Vector3 vel)
        {
            GravityWell.SpawnServer(pos, vel);
            NetGame.BroadcastFx(FxKind.Gravity, pos, vel, -1, OwnerClientId);
        }

        [Rpc(SendTo.Server)]
        public void EmpRpc(Vector3 center)
        {
            // Like the decoy and gravity gadgets, the server applies the effect and then
            // broadcasts the visual.
            EmpPulse.PulseServer(center);
            NetGame.BroadcastFx(FxKind.Emp, center, Vector3.zero, -1, OwnerClientId);
        }

        [Rpc(SendTo.Server)]
        public void ShrinkRpc(int id, float seconds)
        {
            var npc = Find<NPCBrain>(id);
            // Skipped while the NPC is already shrunk.
            if (npc && !npc.IsShrunk) npc.Shrink(seconds);
        }

        [Rpc(SendTo.Server)]
        public void ShootRpc(int npcId, float damage, Vector3 from)
        {
            var npc = Find<NPCBrain>(npcId);
            // Client damage is capped at 40 per shot: a request of 55 applies 40, and 25 applies
            // 25.
            if (npc) npc.TakeBullet(Mathf.Min(damage, 40f), from);
        }

        /// <summary>
        /// The server applies the amount to the damageable with this id.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void DamageRpc(int damageId, float amount)
            => Damageables.ApplyFromClient(damageId, amount);

        // ----------------------------------------------------------- scene objectives
        // Any player can interact; the server applies the result.

        [Rpc(SendTo.Server)]
        public void MeltRpc(string path)
            => Disintegrator.MeltServer(Disintegrator.FindByPath(path));

        /// <summary>
        /// Sends this player's name with the server-side bounce.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void BounceRpc() => BounceObjective.ServerBounce(PlayerName.Value.ToString());

        [Rpc(SendTo.Server)]
        public void CollectRpc(int id)
        {
            var c = Find<Collectible>(id);
            // Already-collected items are ignored, so two players grabbing the same item collect
            // it once.
            if (c && !c.IsCollected) c.CollectServer(PlayerName.Value.ToString());
        }

        [Rpc(SendTo.Server)]
        public void MinigameLockRpc(int stationId, bool locked)
        {
            var e = NetEntity.Get(stationId);
            if (!e) return;
            // Sets or clears the bit with value 4 in the station's flags and leaves the other bits
            // alone; the byte cast is needed because ~4 is an int.
            if (locked) e.flags |= 4;
            else e.flags = (byte)(e.flags & ~4);
        }

        [Rpc(SendTo.Server)]
        public void HypnoExtendRpc(int npcId, float seconds)
        {
            var npc = Find<NPCBrain>(npcId);
            // Extends the hypnosis on whichever NPC has the id; no hypnotized check is made here.
            if (npc) npc.ExtendHypnosis(seconds);
        }

        [Rpc(SendTo.Server)]
        public void WipeMemoryRpc(int npcId)
        {
            var npc = Find<NPCBrain>(npcId);
            // Only a hypnotized NPC can be wiped, and the toast goes to everyone only when a wipe
            // happened.
            if (npc && npc.IsHypnotized)
            {
                npc.WipeMemory();
                Toasts.All($"{PlayerName.Value} wiped {npc.displayName}'s memory!");
            }
        }
    }
}
