using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using AlienGame.Core;
using AlienGame.Hub;
using AlienGame.Missions;
using AlienGame.AI;
using AlienGame.Missions.Endless;
using AlienGame.Minigames;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.Stealth;
using AlienGame.UI;
using AlienGame.Weapons;

namespace AlienGame.Net
{
    /// <summary>
    /// The networked shadow of one player. It survives scene loads (DontDestroyOnLoad). The
    /// *owner* writes its state (it has authority, so no server round-trip) and, when a
    /// gameplay scene is active, builds its own rig onto itself.
    /// Every other instance renders a RemoteAvatar while a gameplay scene is active.
    /// </summary>
    public class NetPlayer : NetworkBehaviour
    {
        // ---------- Owner-written state ----------
        public readonly NetworkVariable<FixedString32Bytes> PlayerName =
            new("Alien", writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<Color> SkinColor = new(
            new Color(0.45f, 0.9f, 0.35f),
            writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<FixedString32Bytes> Hat =
            new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<FixedString32Bytes> Glasses =
            new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<FixedString32Bytes> Outfit =
            new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<FixedString32Bytes> Face =
            new(writePerm: NetworkVariableWritePermission.Owner);

        // Online-account link: the account name + the authentication player id.
        public readonly NetworkVariable<FixedString32Bytes> AccountName =
            new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<FixedString64Bytes> AuthId =
            new(writePerm: NetworkVariableWritePermission.Owner);

        public readonly NetworkVariable<bool> Crouching =
            new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<bool> Cloaked =
            new(writePerm: NetworkVariableWritePermission.Owner);

        public readonly NetworkVariable<bool> Downed =
            new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> DungeonDamage =
            new(writePerm: NetworkVariableWritePermission.Owner);

        // Health mirror — the owner publishes its *own* PlayerHealth so every client can see
        // every player's health.
        public readonly NetworkVariable<float> Health =
            new(100f, writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> MaxHealth =
            new(0f, writePerm: NetworkVariableWritePermission.Owner); // 0 = health isn't in use
        public readonly NetworkVariable<byte> Life =
            new(LifeAlive, writePerm: NetworkVariableWritePermission.Owner);

        // Stealth reading of the owner's StealthTarget.
        public readonly NetworkVariable<float> Visibility =
            new(1f, writePerm: NetworkVariableWritePermission.Owner);

        public readonly NetworkVariable<float> Pitch =
            new(0f, writePerm: NetworkVariableWritePermission.Owner);

        // Equipped gun (Weapon.Current.Id) — remote avatars show *what* they're brandishing.
        public readonly NetworkVariable<FixedString32Bytes> Weapon =
            new(writePerm: NetworkVariableWritePermission.Owner);

        /// <summary>
        /// A value of -1 means no beam target.
        /// </summary>
        public readonly NetworkVariable<int> BeamTargetId =
            new(-1, writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<bool> LaserOn =
            new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<Vector3> LaserEnd =
            new(Vector3.zero, writePerm: NetworkVariableWritePermission.Owner);

        // Life codes for the Life variable.
        public const byte LifeAlive = 0;
        public const byte LifeDown = 1;
        public const byte LifeSpectating = 2;
        /// <summary>
        /// A player counts as down if either the Life code or the Downed flag says so.
        /// </summary>
        public bool IsDown => Life.Value != LifeAlive || Downed.Value;

        float sendTimer;
        PlayerHealth healthCache;
        PlayerController ownPc; // GetComponent caches for the 0.1 s send snapshot
        StealthTarget ownSt;
        Cloak ownCloak;
        WeaponSystem ownWs;

        // Server side: what this player is beaming and where it is held.
        IBeamable serverBeam;
        Vector3 serverHoldPoint;

        /// <summary>
        /// Owner-write laser state, so a player only drives its own rig's laser.
        /// </summary>
        public void SetLaser(bool on, Vector3 end)
        {
            if (!IsOwner || !IsSpawned) return;
            if (LaserOn.Value != on) LaserOn.Value = on;
            // The end point is only resent when it moves more than 0.2 m, since 0.04 is 0.2
            // squared.
            if (on && (LaserEnd.Value - end).sqrMagnitude > 0.04f) LaserEnd.Value = end;
        }

        // The equipped-gun id this client last pushed to the Weapon variable.
        string sentWeapon;

        // Shot effect on everyone else's copy of this player.
        [Rpc(SendTo.NotOwner, Delivery = RpcDelivery.Unreliable)]
        public void TracerRpc(Vector3 end, bool hitPerson)
        {
            if (Avatar) Avatar.PlayGunshot(end, hitPerson);
            if (hitPerson) BloodFx.Spawn(end, end - transform.position, 1f);
        }

        // ---------- Lifecycle ----------
        // Remote avatar (built once spawned + the scene settles).
        public RemoteAvatar Avatar { get; private set; }
        public bool RigBuilt { get; private set; } // the owner's local rig exists

        // This player's position in the join order (host first), computed once at spawn.
        public int JoinIndex { get; private set; }

        public override void OnNetworkSpawn()
        {
            Net.Players.Add(this);
            // The object survives scene loads; it leaves only when it is despawned.
            DontDestroyOnLoad(gameObject);
            gameObject.layer = Layers.Player;
            // The local and remote objects are named differently so they can be told apart in the
            // hierarchy.
            name = IsOwner ? "LocalPlayer" : $"RemotePlayer_{OwnerClientId}";
            JoinIndex = ComputeJoinIndex();

            if (IsOwner)
            {
                SaveData d = GameManager.Instance.Save;
                // A blank or whitespace-only saved name falls back to "Alien".
                PlayerName.Value = string.IsNullOrWhiteSpace(d.settings.playerName) ? "Alien" : d.settings.playerName;
                // A saved colour with zero alpha, such as a default Color, counts as unset and
                // falls back to the default green.
                SkinColor.Value = d.skinColor.a > 0f ? d.skinColor : new Color(0.45f, 0.9f, 0.35f);
                // A null cosmetic id is published as an empty string, because a FixedString cannot
                // hold null.
                Hat.Value = d.equippedHat ?? "";
                Glasses.Value = d.equippedGlasses ?? "";
                Outfit.Value = d.equippedOutfit ?? "";
                Face.Value = d.equippedFace ?? "";
                // Online accounts: publish the link so everyone shows us with our account
                // name + identity.
                AccountName.Value = AccountService.SignedIn ? d.accountUser : "";
                // Any exception from the services is swallowed, and AuthId then keeps its current
                // value.
                try { if (Unity.Services.Core.UnityServices.State == Unity.Services.Core.ServicesInitializationState.Initialized
                          && Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn)
                        AuthId.Value = Unity.Services.Authentication.AuthenticationService.Instance.PlayerId ?? ""; }
                catch { /* services not initialized yet — account linking is best-effort */ }
            }
            else
            {
                // OnValueChanged fires only on changes, so the value present at spawn is recorded
                // here first.
                AccountService.RecordRecent(AccountName.Value.ToString());
                // An account name arriving later is recorded too.
                AccountName.OnValueChanged += (_, v) => AccountService.RecordRecent(v.ToString());
            }

            // Build/hide the local rig for the scene we're already in, and react
            // on every scene change.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            // sceneLoaded does not fire for the scene that is already open, so that scene is
            // handled directly here.
            OnSceneReady(UnityEngine.SceneManagement.SceneManager.GetActiveScene());

            if (!IsOwner)
            {
                // A remote avatar is assembled from individually networked parts, which can
                // arrive one by one: re-dress whenever any of them change.
                void refresh(Color _, Color __) { if (Avatar) Avatar.Refresh(); }
                void dress(FixedString32Bytes _, FixedString32Bytes __) { if (Avatar) Avatar.Refresh(); }
                SkinColor.OnValueChanged += refresh;
                Hat.OnValueChanged += dress;
                Glasses.OnValueChanged += dress;
                Outfit.OnValueChanged += dress;
                Face.OnValueChanged += dress;
                PlayerName.OnValueChanged += dress;
                // The join toast appears only in multiplayer, and only for remote copies, never
                // for the local player.
                if (Net.IsMultiplayer) Toasts.All($"{PlayerName.Value} joined the mothership!");
            }
        }

        public override void OnNetworkDespawn()
        {
            Net.Players.Remove(this);
            // sceneLoaded is a static event, so this handler has to be removed or it would keep
            // running after despawn.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            // Only remote copies announce a leave, and only in multiplayer.
            if (!IsOwner && Net.IsMultiplayer)
                PlayerHUD.Instance?.ShowToast($"{PlayerName.Value} left the game.");
            // If we were beaming something when the player left, release it.
            if (IsServer && serverBeam != null)
            {
                // The beamed object is released with zero velocity so it is not left held by a
                // player who has gone.
                serverBeam.EndBeam(Vector3.zero);
                serverBeam = null;
            }
        }

        int ComputeJoinIndex()
        {
            var ids = new System.Collections.Generic.List<ulong>(NetworkManager.ConnectedClientsIds);
            ids.Sort();                       // host (the server) is lowest and stays fixed
            int i = ids.IndexOf(OwnerClientId);
            // When the owner's id is not among ConnectedClientsIds, the id modulo 5 is used
            // instead, giving 0 to 4. For example, id 7 gives index 2, and a multiple of 5 gives
            // 0, which means no spawn offset.
            return i >= 0 ? i : (int)(OwnerClientId % 5u);
        }

        void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode mode)
            => OnSceneReady(s);

        static bool IsGameplayScene(UnityEngine.SceneManagement.Scene s)
            => s.name == "Hub_UFO" || MissionCatalog.GetByScene(s.name) != null;

        void OnSceneReady(UnityEngine.SceneManagement.Scene s)
        {
            bool inGame = IsGameplayScene(s);

            if (IsOwner)
            {
                // Build the local rig the first time we're in a gameplay scene.
                if (inGame && !RigBuilt) { PlayerFactory.BuildLocalRig(gameObject, true); RigBuilt = true; }
                SetLocalRigActive(inGame);   // character exists only during play
                // The owner is placed at spawn on every gameplay scene load, not only the first
                // one.
                if (inGame) PlaceAtSpawn();
            }
            else
            {
                // The avatar is built once, on the first gameplay scene. After that it is only
                // shown or hidden.
                if (inGame && !Avatar) Avatar = RemoteAvatar.Build(this);
                if (Avatar) Avatar.gameObject.SetActive(inGame);
            }
        }

        // Show/hide the local rig children and, on leaving gameplay, disable the rig's
        // behaviours and character controller.
        void SetLocalRigActive(bool on)
        {
            foreach (Transform child in transform) child.gameObject.SetActive(on);
            foreach (var mb in GetComponents<MonoBehaviour>())
                if (mb != this && mb is not NetworkBehaviour && mb is not NetworkTransform) mb.enabled = on;
            var cc = GetComponent<CharacterController>();
            if (cc) cc.enabled = on;
        }

        // ---------- Placement ----------

        /// <summary>
        /// Start position: the hub's or the mission's player start. Later joiners get a
        /// JoinIndex offset so they never land on the same spot.
        /// </summary>
        public void PlaceAtSpawn()
        {
            Transform anchor = null;
            var hub = FindAnyObjectByType<HubController>();
            if (hub) anchor = hub.playerStart;
            var mc = FindAnyObjectByType<MissionController>();
            // When both a hub and a mission controller are present, the mission's start wins.
            if (mc) anchor = mc.playerStart;

            // With no anchor the player starts at the origin facing yaw 0.
            Vector3 pos = anchor ? anchor.position : Vector3.zero;
            float yaw = anchor ? anchor.eulerAngles.y : 0f;
            if (JoinIndex > 0)                // nudge arrivals apart: spokes reaching outward
            {
                // Five spokes 72 degrees apart on a 1.6 m circle. JoinIndex 1 sits at 72 degrees,
                // offset by about (0.49, 0, 1.52). Index 5 reaches 360 degrees, so it lands at
                // (1.6, 0, 0), and index 6 repeats index 1's spot.
                float a = JoinIndex * 72f * Mathf.Deg2Rad;
                pos += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.6f;
            }

            var pc = GetComponent<PlayerController>();
            if (pc) pc.Teleport(pos, yaw); else transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
        }

        void Update()
        {
            if (!IsSpawned) return;

            // Owner publishes its state once its rig exists.
            if (IsOwner && RigBuilt)
            {
                sendTimer -= Time.deltaTime;
                if (sendTimer <= 0f)
                {
                    sendTimer = 0.1f;      // ~10 Hz is plenty for crouch / cloak / icons
                    // The components are looked up together. If there is no PlayerController, the
                    // lookup is repeated on every send.
                    if (!ownPc)
                    {
                        ownPc = GetComponent<PlayerController>();
                        ownSt = GetComponent<StealthTarget>();
                        ownCloak = GetComponent<Cloak>();
                        ownWs = GetComponent<WeaponSystem>();
                    }
                    var pc = ownPc;
                    var st = ownSt;
                    var cloak = ownCloak;
                    var ws = ownWs;
                    if (pc) { Crouching.Value = pc.IsCrouching; Pitch.Value = pc.Pitch; }
                    // Changes of 0.02 or less are not sent, which keeps small visibility jitter
                    // off the network.
                    if (st && Mathf.Abs(Visibility.Value - st.Visibility) > 0.02f)
                        Visibility.Value = st.Visibility;
                    if (cloak) Cloaked.Value = cloak.IsActive;
                    // The reference check is a cheap early-out. The string content is compared
                    // before any write, so a new string with the same id does not resend.
                    if (ws && ws.Current && !ReferenceEquals(ws.Current.Id, sentWeapon))
                    {
                        sentWeapon = ws.Current.Id;
                        if (Weapon.Value.ToString() != sentWeapon) Weapon.Value = sentWeapon;
                    }
                    PublishHealth(false);
                }
                else if (healthCache && healthCache.Dead != (Life.Value != LifeAlive))
                    PublishHealth(true); // death flip is published without waiting for the 0.1 s sync
            }

            // ---- Server: carry what this player is beaming ---------------------------
            // A target destroyed or no longer beamable mid-beam is dropped.
            if (IsServer && serverBeam != null)
            {
                // The interface reference stays non-null after its object is destroyed. Casting to
                // UnityEngine.Object brings in Unity's destroyed-object check.
                if (!(serverBeam as Object) || !serverBeam.CanBeam)
                {
                    serverBeam = null;
                    return;
                }
                serverBeam.BeamTick(serverHoldPoint, Time.deltaTime);
            }
        }

        // Publish this body's health to the synced mirror, only when it changes. Without
        // health in use, 0 is published.
        void PublishHealth(bool force)
        {
            if (!healthCache) healthCache = GetComponent<PlayerHealth>();
            var ph = healthCache;
            bool hasTeam = ph && Spectator.HealthInUse;
            float mx = hasTeam ? ph.max : 0f;
            float cur = hasTeam ? ph.Current : 0f;
            // While health is not in use, Life is always LifeAlive. A dead player becomes
            // LifeSpectating only when the spectator mode is active; otherwise it becomes
            // LifeDown.
            byte life = !hasTeam || !ph.Dead ? LifeAlive
                      : Spectator.Active ? LifeSpectating : LifeDown;
            // Writing MaxHealth as 0 is how other clients learn that health is off for this
            // player.
            if (MaxHealth.Value != mx) MaxHealth.Value = mx;
            // Health is written when forced, when it moves by at least 1, or when it crosses zero
            // or the max. A drop from 57.4 to 57.0 is not sent, but a drop from 0.5 to 0 is.
            if (force || Mathf.Abs(Health.Value - cur) >= 1f
                || (cur <= 0f) != (Health.Value <= 0f) || (cur >= mx) != (Health.Value >= mx))
                if (Health.Value != cur) Health.Value = cur;
            if (Life.Value != life) Life.Value = life;
        }

        /// <summary>
        /// Push the current health to the mirror NOW instead of waiting for the next send.
        /// </summary>
        public void PublishHealthNow()
        {
            if (IsOwner && IsSpawned) PublishHealth(true);
        }

        // ---------- Server-side interactions ----------

        static T Find<T>(int id) where T : class
        {
            NetEntity entity = NetEntity.Get(id);
            return entity ? entity.GetComponentInChildren<T>() : null;
        }

        [Rpc(SendTo.Server)]
        public void StunRpc(int id, Vector3 hit, Vector3 dir, float seconds)
        {
            var target = Find<IStunnable>(id);
            if (target != null)
            {
                target.Stun(seconds, hit, dir);
                if (MissionController.Instance) MissionController.Instance.StunsUsed++;
            }
            NetGame.BroadcastFx(FxKind.StunBolt, hit, transform.position + Vector3.up * 1.4f, id, OwnerClientId);
        }

        [Rpc(SendTo.Server)]
        public void HypnoRpc(int id, float seconds)
        {
            var target = Find<IHypnotizable>(id);
            if (target != null && target.CanHypnotize) target.Hypnotize(seconds);
        }

        [Rpc(SendTo.Server)]
        public void CommandRpc(int id, Vector3 point, int taskEntityId, bool run)
        {
            var target = Find<IHypnotizable>(id);
            // A negative task id means no task. When a task is found, its StandPoint replaces the
            // sent point.
            HypnoTask task = taskEntityId >= 0 ? Find<HypnoTask>(taskEntityId) : null;
            // The run flag is set before Command so the order picks it up.
            if (target is NPCBrain brain) brain.CommandRun = run;
            if (target != null) target.Command(task ? task.StandPoint : point, task);
        }

        [Rpc(SendTo.Server)]
        public void BeamStartRpc(int id)
        {
            var target = Find<IBeamable>(id);
            if (target == null || !target.CanBeam) return;
            serverBeam = target;
            // The hold point starts at the target's own position. That way BeamTick has a sane
            // point until the first BeamHoldRpc arrives.
            serverHoldPoint = target.transform.position;
            target.BeginBeam();
        }

        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable)]
        public void BeamHoldRpc(Vector3 point)
        {
            serverHoldPoint = point;
        }

        [Rpc(SendTo.Server)]
        public void BeamEndRpc(Vector3 velocity)
        {
            if (serverBeam != null && (serverBeam as Object)) serverBeam.EndBeam(velocity);
            serverBeam = null;
        }

        [Rpc(SendTo.Server)]
        public void BeamAbductRpc()
        {
            // The Abductable is fetched while the target is still held. The field is cleared and
            // the beam is released with zero velocity before Abduct runs.
            if (serverBeam == null || !(serverBeam as Object)) return;
            var abductable = serverBeam.transform.GetComponent<Abductable>();
            IBeamable beam = serverBeam;
            serverBeam = null;
            beam.EndBeam(Vector3.zero);
            if (abductable) abductable.Abduct();
        }

        [Rpc(SendTo.Server)]
        public void DecoyRpc(Vector3 pos, Vector3 vel)
        {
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
        public void GustRpc(Vector3 origin, Vector3 dir)
        {
            GustInstance.Server(origin, dir);
            NetGame.BroadcastFx(FxKind.Gust, origin, dir, -1, OwnerClientId);
        }

        [Rpc(SendTo.Server)]
        public void EmpRpc(Vector3 center)
        {
            EmpPulse.PulseServer(center);
            NetGame.BroadcastFx(FxKind.Emp, center, Vector3.zero, -1, OwnerClientId);
        }

        [Rpc(SendTo.Server)]
        public void ShrinkRpc(int id, float seconds)
        {
            var npc = Find<NPCBrain>(id);
            if (npc && !npc.IsShrunk) npc.Shrink(seconds);
        }

        [Rpc(SendTo.Server)]
        public void ShootRpc(int npcId, float damage, Vector3 from)
        {
            var npc = Find<NPCBrain>(npcId);
            // Client-sent damage is capped; 1000+ stays an instant kill.
            if (npc) npc.TakeBullet(damage >= 1000f ? 1000f : Mathf.Min(damage, 40f), from);
        }

        [Rpc(SendTo.Server)]
        public void DamageRpc(int damageId, float amount)
        {
            Damageables.ApplyFromClient(damageId, amount);
        }

        [Rpc(SendTo.Server)]
        public void MeltRpc(string path)
        {
            Disintegrator.MeltServer(Disintegrator.FindByPath(path));
        }

        [Rpc(SendTo.Server)]
        public void BounceRpc()
        {
            BounceObjective.ServerBounce(PlayerName.Value.ToString());
        }

        [Rpc(SendTo.Server)]
        public void CollectRpc(int id)
        {
            var item = Find<Collectible>(id);
            if (item && !item.IsCollected) item.CollectServer(PlayerName.Value.ToString());
        }

        [Rpc(SendTo.Server)]
        public void OpenDoorRpc(int doorId)
        {
            var door = Find<EndlessDoor>(doorId);
            if (door) door.OpenServer();
        }

        [Rpc(SendTo.Server)]
        public void InteractEntityRpc(int id)
        {
            NetEntity entity = NetEntity.Get(id);
            IServerInteractable interactable = entity ? entity.GetComponentInChildren<IServerInteractable>() : null;
            if (interactable == null) return;
            interactable.InteractServer(OwnerClientId);
        }

        [Rpc(SendTo.Server)]
        public void MinigameLockRpc(int stationId, bool locked)
        {
            NetEntity station = NetEntity.Get(stationId);
            if (!station) return;
            // Bit value 4 marks the station as locked. Clearing it keeps the other bits, and the
            // cast is needed because ~4 is an int.
            if (locked) station.flags |= 4;   // minigame-locked flag
            else station.flags = (byte)(station.flags & ~4);
        }

        [Rpc(SendTo.Server)]
        public void MinigameResultRpc(int stationId, MinigameOutcome outcome)
        {
            var station = Find<MinigameStation>(stationId);
            if (!station) return;
            // A result always releases the station before its outcome is applied.
            MinigameLockRpc(stationId, false);
            station.ApplyOutcomeServer(outcome, PlayerName.Value.ToString());
        }

        /// <summary>A noise a client made, raised on the host without its source object.</summary>
        [Rpc(SendTo.Server)]
        public void NoiseRpc(Vector3 pos, float radius, NoiseKind kind, bool fromPlayer)
        {
            // The noise has no source object on the host, so null is passed.
            NoiseSystem.EmitLocal(pos, radius, kind, null, fromPlayer);
        }

        [Rpc(SendTo.Server)]
        public void HypnoExtendRpc(int npcId, float seconds)
        {
            var npc = Find<NPCBrain>(npcId);
            if (npc) npc.ExtendHypnosis(seconds);
        }

        [Rpc(SendTo.Server)]
        public void WipeMemoryRpc(int npcId)
        {
            var npc = Find<NPCBrain>(npcId);
            if (npc && npc.IsHypnotized)
            {
                npc.WipeMemory();
                Toasts.All($"{PlayerName.Value} wiped {npc.displayName}'s memory!");
            }
        }
    }
}
