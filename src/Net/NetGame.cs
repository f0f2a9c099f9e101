/*
 * Carries a host-run mission to connected clients over Unity Netcode. The server writes
 * mission-wide state into network variables. While at least one remote client is connected, it
 * also packs every registered NetEntity into one byte array 15 times a second, and clients unpack
 * that array onto their local copies. One-shot events travel as RPCs: host-side systems call the
 * static Broadcast helpers or the RPC methods, and each receiver replays the event through the
 * matching local system (audio, HUD, boss arena, police squad, weapon effects). The snapshot
 * format is positional, so the write order in SendSnapshot and the read order in SnapshotRpc must
 * stay in step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using AlienGame.Core;
using AlienGame.AI;
using AlienGame.Boss;
using AlienGame.Weapons;
using AlienGame.UI;
using AlienGame.Audio;

namespace AlienGame.Net
{
    /// <summary>
    /// In-mission authority bridge.
    ///
    /// Server: 15Hz snapshots of every <see cref="NetEntity"/>, mission variables, and an RPC forwarder
    /// that lets the host's existing single-player systems broadcast one-shot events (speech, SFX,
    /// boss phases, toasts, melts, police) without each having to import netcode.
    ///
    /// Client: applies snapshots, fires events locally, and serves as the receive end of the RPCs above.
    ///
    /// This deliberately reuses the simulation unmodified — host still announces into NetBrain/PoliceSquad/
    /// BossArena/HUD; clients are views.
    /// </summary>
    public partial class NetGame : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnNetworkSpawn and cleared on despawn only while it still points at this object,
        /// so another instance's despawn does not wipe the current one.
        /// </summary>
        public static NetGame Instance { get; private set; }

        // ---- networked mission vars ----
        public readonly NetworkVariable<float> MissionElapsed = new NetworkVariable<float>();
        public readonly NetworkVariable<int> ObjectiveMask = new NetworkVariable<int>();
        public readonly NetworkVariable<bool> ExtractionOpen = new NetworkVariable<bool>();
        public readonly NetworkVariable<float> ExtractionProgress = new NetworkVariable<float>();
        public readonly NetworkVariable<bool> PoliceCalled = new NetworkVariable<bool>();
        public readonly NetworkVariable<float> PoliceTimer = new NetworkVariable<float>();
        public readonly NetworkVariable<int> TimesSpotted = new NetworkVariable<int>();
        public readonly NetworkVariable<bool> MissionEnded = new NetworkVariable<bool>();
        public readonly NetworkVariable<FixedString32Bytes> SessionCode = new NetworkVariable<FixedString32Bytes>();  // readable for any later joiner
        public readonly NetworkVariable<int> ScaledPlayers = new NetworkVariable<int>(1);  // host's lobby size, for client-side threat/payout maths
        public readonly NetworkVariable<int> PoliceCallerId = new NetworkVariable<int>(-1);  // "the alien in the squad car": 0 = host, >0 = client SPEC helm
        public readonly NetworkVariable<int> MissionStamp = new NetworkVariable<int>();    // rolling id of the active contract; clients re-arm on change
        public readonly NetworkVariable<int> EndlessSeed = new NetworkVariable<int>();     // endless-mode procedural layout seed
        public readonly NetworkVariable<int> EndlessScore = new NetworkVariable<int>();    // endless mode current score
        public readonly NetworkVariable<int> EndlessPuzzles = new NetworkVariable<int>();  // endless mode cumulative/current puzzles solved
        public readonly NetworkVariable<int> EndlessAbducted = new NetworkVariable<int>(); // endless mode current abductions
        public readonly NetworkVariable<int> EndlessFloor = new NetworkVariable<int>(1);   // endless mode current floor
        public readonly NetworkVariable<int> EndlessFloorPuzzles = new NetworkVariable<int>(); // endless mode puzzles on current floor
        public readonly NetworkVariable<FixedString64Bytes> VoiceChannel = new NetworkVariable<FixedString64Bytes>(); // Vivox room for this session
        /// <summary>
        /// Prefers the replicated session code so joiners see the host's code; with no instance or
        /// an empty code it falls back to NetBootstrap.JoinCode, which may itself be null.
        /// </summary>
        public static string CurrentCode => (Instance ? Instance.SessionCode.Value.ToString() : null) is { Length: > 0 } c ? c : NetBootstrap.JoinCode;

        /// <summary>
        /// Snapshot period of about 66.7 ms, also used as the dt for a client's first snapshot.
        /// </summary>
        const float SnapshotInterval = 1f / 15f;
        float snapTimer;
        /// <summary>
        /// Reused for every snapshot and cleared at the start of each SendSnapshot, so no new list
        /// is built per send.
        /// </summary>
        readonly List<byte> buffer = new List<byte>(2048);
        /// <summary>
        /// Client side: host timestamp of the newest applied snapshot, used to reject older packets
        /// and to derive dt; zero means none applied yet.
        /// </summary>
        float lastSnapshotTime;

        /// <summary>
        /// Static hook for arena events; ArenaEventRpc passes its arguments straight through, and
        /// with no handler assigned the event is dropped.
        /// </summary>
        public static Action<byte, Vector3, Vector3, int, float> ArenaEventHandler;

        public override void OnNetworkSpawn()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Only the server writes these variables; clients receive the values by replication.
            if (IsServer)
            {
                // A null join code is stored as empty here; Update copies the code in later once
                // NetBootstrap has one.
                SessionCode.Value = NetBootstrap.JoinCode ?? "";
                // Voice room name is crew_ followed by the first 16 hex digits of a fresh GUID, so
                // each spawned session gets its own room.
                VoiceChannel.Value = "crew_" + System.Guid.NewGuid().ToString("N").Substring(0, 16);
            }
            GameManager.Instance?.HookNetworkSceneEvents();
        }
        public override void OnNetworkDespawn() { if (Instance == this) Instance = null; }

        void Update()
        {
            // Network variables and RPCs cannot be used before spawn, so nothing runs until then.
            if (!IsSpawned) return;
            if (IsServer)
            {
                if (SessionCode.Value.Length == 0 && !string.IsNullOrEmpty(NetBootstrap.JoinCode))
                    SessionCode.Value = NetBootstrap.JoinCode;
                // Unscaled time keeps snapshots flowing when Time.timeScale changes, including
                // when it is zero.
                snapTimer -= Time.unscaledDeltaTime;
                if (snapTimer <= 0f)
                {
                    snapTimer = SnapshotInterval;
                    // The host is one of the connected ids, so a count above one means at least
                    // one remote client; the timer still resets when nobody is listening.
                    if (NetworkManager.ConnectedClientsIds.Count > 1) SendSnapshot();
                }
            }
        }

        #region Snapshots

        void SendSnapshot()
        {
            // Layout: a u16 entity count, then per entity a 4-byte id, a kind byte and a flags
            // byte. Static entities stop there; others add 12 bytes of float position and 8 of
            // half rotation, and NPCs add 6 more, giving 6, 26 and 32 bytes per entity.
            buffer.Clear();
            // header: count:u16  (we'll come back and patch)
            buffer.Add(0); buffer.Add(0);
            int entityCount = 0;
            foreach (var kv in NetEntity.All)
            {
                var e = kv.Value;
                if (!e) continue;
                // State is pulled from the simulation before writing, so kind, flags and NPC
                // fields reflect this frame.
                e.CaptureFromSimulation();
                if (e.kind == NetEntityKind.Static) { WriteStatic(e); entityCount++; continue; }
                // A prop whose body sleeps and whose flag bit 0 is clear is sent only on frames
                // where frameCount is a multiple of 15; skipped entities are not counted, so the
                // header matches what was written.
                if (e.kind == NetEntityKind.Prop && e.Body && e.Body.IsSleeping() && (e.flags & 1) == 0 && (Time.frameCount % 15) != 0) continue;  // no need to resend static furniture every tick
                WriteDynamic(e); entityCount++;
            }
            // Patches the count low byte first into the two placeholder bytes; only the low 16
            // bits of the count are stored.
            buffer[0] = (byte)(entityCount & 0xff);
            buffer[1] = (byte)(entityCount >> 8);
            // ToArray returns a new array, so clearing the reused buffer later does not touch the
            // sent payload.
            SnapshotRpc(buffer.ToArray(), Time.unscaledTime);
        }

        /// <summary>
        /// Integers are written low byte first, matching the shifts in SnapshotRpc; floats go
        /// through BitConverter on both ends.
        /// </summary>
        void WriteU16(int v) { buffer.Add((byte)(v & 0xff)); buffer.Add((byte)((v >> 8) & 0xff)); }
        void WriteF(float f) { var b = BitConverter.GetBytes(f); buffer.AddRange(b); }
        void WriteHalf(float f) { WriteU16(Mathf.FloatToHalf(f)); } // half: rotations need no more precision
        void WriteId(int id) { buffer.Add((byte)(id & 0xff)); buffer.Add((byte)((id >> 8) & 0xff)); buffer.Add((byte)((id >> 16) & 0xff)); buffer.Add((byte)((id >> 24) & 0xff)); }

        void WriteStatic(NetEntity e)
        {
            WriteId(e.id);
            buffer.Add((byte)e.kind); buffer.Add(e.flags);
        }
        void WriteDynamic(NetEntity e)
        {
            WriteId(e.id);
            buffer.Add((byte)e.kind); buffer.Add(e.flags);
            // position: full float (metres, precision matters)
            var p = e.transform.position;
            WriteF(p.x); WriteF(p.y); WriteF(p.z);
            var q = e.transform.rotation;
            WriteHalf(q.x); WriteHalf(q.y); WriteHalf(q.z); WriteHalf(q.w);
            // NPC extras
            if (e.kind == NetEntityKind.NPC)
            {
                buffer.Add((byte)e.pose);
                // Speed is stored in twentieths and clamped, so 0 to 12.75 fits; 3.2 becomes 64
                // and reads back as 3.2, while anything faster arrives as 12.75.
                buffer.Add((byte)Mathf.Clamp(Mathf.RoundToInt(e.speed * 20f), 0, 255));
                // Suspicion 0..1 maps to 0..255; 0.5 rounds to 128 and reads back as about 0.502.
                buffer.Add((byte)Mathf.Clamp(Mathf.RoundToInt(e.suspicion * 255f), 0, 255));
                buffer.Add((byte)e.awareness);
                buffer.Add(e.glyph);
                // Scale is stored in hundredths: 1.0 becomes 100, and the largest value that
                // survives is 2.55.
                buffer.Add((byte)Mathf.Clamp(Mathf.RoundToInt(e.scale * 100f), 0, 255));
            }
        }

        /// <summary>
        /// Unreliable delivery: a lost snapshot is covered by the next one, which carries full
        /// state for every entity it lists.
        /// </summary>
        [Rpc(SendTo.NotServer, Delivery = RpcDelivery.Unreliable)]
        void SnapshotRpc(byte[] data, float hostTime)
        {
            // dt is the host-time gap between applied snapshots, clamped to 0.03–0.25 s. For
            // example, two dropped packets at 15 Hz give a 0.2 s gap that is kept as is, while a
            // 0.5 s stall is cut to 0.25.
            float dt = lastSnapshotTime > 0 ? Mathf.Clamp(hostTime - lastSnapshotTime, 0.03f, 0.25f) : SnapshotInterval;
            if (hostTime < lastSnapshotTime) return;  // out-of-order unreliable packet
            lastSnapshotTime = hostTime;
            int i = 0;
            int n = ReadU16();
            // Besides the header count, the loop stops once the read offset reaches the end of the
            // array.
            for (int k = 0; k < n && i < data.Length; k++)
            {
                int id = data[i] | (data[i+1]<<8) | (data[i+2]<<16) | (data[i+3]<<24); i += 4;
                var kind = (NetEntityKind)data[i++]; byte flags = data[i++];
                // Entities unknown on this client are still fully parsed so the offset stays
                // aligned, then ignored.
                var e = NetEntity.Get(id);
                if (kind == NetEntityKind.Static)
                {
                    // Static entries carry only kind and flags, so flags are the only state
                    // applied.
                    if (e) { e.EnterClientMode(); e.flags = flags; e.ApplyState(); }
                    continue;
                }
                var pos = new Vector3(ReadF(), ReadF(), ReadF());
                var rot = new Quaternion(ReadHalf(), ReadHalf(), ReadHalf(), ReadHalf());
                var pose = CharPose.Idle; float speed = 0, susp = 0, scale = 1f;
                var aw = AwarenessState.Unaware; byte glyph = 0;
                if (kind == NetEntityKind.NPC)
                {
                    pose = (CharPose)data[i++];
                    speed = data[i++] / 20f;
                    susp = data[i++] / 255f;
                    aw = (AwarenessState)data[i++];
                    glyph = data[i++];
                    scale = data[i++] / 100f;
                }
                if (e)
                {
                    e.EnterClientMode();
                    e.flags = flags;
                    // Half precision can leave the quaternion off unit length; a near-zero one
                    // becomes identity, and any other is renormalized.
                    if (rot.x*rot.x + rot.y*rot.y + rot.z*rot.z + rot.w*rot.w <= 1e-4f) rot = Quaternion.identity;
                    else rot = new Quaternion(rot.x, rot.y, rot.z, rot.w).normalized;
                    e.ApplySnapshot(pos, rot, dt);
                    if (kind == NetEntityKind.NPC)
                    {
                        e.pose = pose; e.speed = speed; e.suspicion = susp; e.awareness = aw; e.glyph = glyph; e.scale = scale;
                    }
                    e.ApplyState();
                }
            }

            // These local readers share and advance i, the running offset into data.
            ushort ReadU16() { int v = data[i] | (data[i+1]<<8); i += 2; return (ushort)v; }
            float ReadF() { var v = BitConverter.ToSingle(data, i); i += 4; return v; }
            float ReadHalf() { return Mathf.HalfToFloat(ReadU16()); }
        }

        #endregion

        #region Remote-call RPCs (host → all clients)

        /// <summary>
        /// NotServer RPCs skip the host, so the host must handle the event itself; Everyone RPCs
        /// also run their handler on the host.
        /// </summary>
        [Rpc(SendTo.NotServer)]
        public void SayRpc(int entityId, string text, float duration)
        {
            var e = NetEntity.Get(entityId);
            // Skips ids not registered on this client and entities without a Brain.
            if (e && e.Brain) e.Brain.SayLocal(text, duration);
        }

        [Rpc(SendTo.NotServer)]
        public void SfxRpc(string id, Vector3 pos, float volume, bool spatial, float maxDist)
        {
            // Only the spatial path uses pos and maxDist; the 2D path plays by id and volume
            // alone.
            if (spatial) AudioManager.PlayLocal(id, pos, volume, maxDist);
            else AudioManager.Play2DLocal(id, volume);
        }

        [Rpc(SendTo.Everyone)]
        public void ToastRpc(string text)
        {
            PlayerHUD.Instance?.ShowToast(text);
        }

        [Rpc(SendTo.Everyone)]
        public void ChatRpc(string sender, string text, Color color)
        {
            ChatBox.Receive(sender, text, color);
        }

        [Rpc(SendTo.Everyone)]
        public void ThrowRpc(Vector3 from, Vector3 target)
        {
            AlienGame.AI.ThrownJunk.Spawn(from, target);
        }

        [Rpc(SendTo.Everyone)]
        public void BossEventRpc(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            BossArena.Instance?.Handle((BossEvent)kind, a, b, i, f);
        }

        [Rpc(SendTo.Everyone)]
        public void ArenaEventRpc(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            ArenaEventHandler?.Invoke(kind, a, b, i, f);
        }

        [Rpc(SendTo.Everyone)]
        public void MeltRpc(string path)
        {
            // The target is looked up by path on each peer, so it has to exist under the same path
            // on every machine.
            Disintegrator.Melt(Disintegrator.FindByPath(path));
        }

        [Rpc(SendTo.Everyone)]
        public void PoliceSquadRpc(int seed, int cars, int perCar, Vector3 stop0, Vector3 drive0, Vector3 stop1, Vector3 drive1)
        {
            // Only the seed, counts and waypoints are sent, and each peer builds the squad itself
            // from them.
            PoliceSquad.Spawn(seed, cars, perCar, stop0, drive0, stop1, drive1);
        }

        [Rpc(SendTo.Everyone)]
        public void PoliceFootRpc(int count, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            PoliceSquad.SpawnFoot(count, p0, p1, p2, p3);
        }

        [Rpc(SendTo.Everyone)]
        public void PoliceShotRpc(int officerId, Vector3 from, Vector3 to, ulong targetClient, float damage)
        {
            PoliceSquad.ShotFx(officerId, from, to, targetClient, damage);
        }

        [Rpc(SendTo.Everyone)]
        public void PoliceReinforceRpc(Vector3 stop, Vector3 drive, int officers)
        {
            PoliceSquad.Reinforce(stop, drive, officers);
        }

        [Rpc(SendTo.NotServer)]
        public void FxRpc(FxKind kind, Vector3 pos, Vector3 vel, int entityId, ulong source)
        {
            WeaponFx.Play(kind, pos, vel, entityId, source);
        }

        /// <summary>The host's mission result, shown by each client's own end sequence.</summary>
        [Rpc(SendTo.NotServer)]
        public void MissionResultRpc(ResultPayload result)
        {
            AlienGame.Missions.MissionController.ReceiveRemoteResult(result);
        }

        [Rpc(SendTo.NotServer)]
        public void AbductFxRpc(int entityId)
        {
            var e = NetEntity.Get(entityId);
            // Skips ids unknown here; entities without an Abductable play nothing.
            if (!e) return;
            var ab = e.GetComponent<Abductable>();
            if (ab) ab.PlayAbductionVisualOnly();
        }

        #endregion

        #region Host API (called by host-side systems)
        /// <summary>Broadcast a speech line from a host-side NPC brain. No-op when offline.</summary>
        public static void BroadcastSay(Component npc, string text, float duration)
        {
            // Returns quietly when offline, on a client, or before spawn, so single-player code
            // can call it unconditionally.
            if (!Net.IsMultiplayer || !Net.IsServer || !Instance) return;
            int id = NetEntity.IdOf(npc);
            // An id below zero means the NPC has no registered NetEntity, so nothing is sent.
            if (id >= 0) Instance.SayRpc(id, text, duration);
        }
        public static void BroadcastSfx(string id, Vector3? pos, float volume, float maxDist)
        {
            if (!Net.IsMultiplayer || !Net.IsServer || !Instance) return;
            // A null pos sends Vector3.zero with spatial false, so clients take the 2D path and
            // ignore the position.
            Instance.SfxRpc(id, pos ?? Vector3.zero, volume, pos.HasValue, maxDist);
        }
        public static void BroadcastFx(FxKind kind, Vector3 pos, Vector3 vel, int entityId = -1, ulong source = ulong.MaxValue)
        {
            if (!Net.IsMultiplayer || !Net.IsServer || !Instance) return;
            // The defaults of entityId -1 and source ulong.MaxValue are forwarded as given to
            // WeaponFx.Play on each client.
            Instance.FxRpc(kind, pos, vel, entityId, source);
        }
        #endregion
    }
}
