/*
 * Turns a player's game command into either an immediate local effect or a request to the server.
 * Each method checks Direct: on the server, or when there is no local NetPlayer, it calls the
 * target's own method and may broadcast an effect through NetGame.BroadcastFx. Otherwise it sends
 * an RPC through the local NetPlayer, naming targets by their NetEntity id, which is -1 when the
 * target has no NetEntity above it. NpcThrow is the one exception: it picks its route by whether a
 * spawned NetGame exists in a multiplayer session, not by Direct.
 */
using AlienGame.AI;
using AlienGame.Minigames;
using AlienGame.Missions;
using AlienGame.Stealth;
using AlienGame.Weapons;
using Unity.Netcode;
using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>
    /// Call-sites for "this is a game command". In single-player and on the server they
    /// execute immediately; on a remote client they are sent to the server as RPCs that
    /// carry the network ids of their targets.
    /// </summary>
    public static class GameActions
    {
        /// <summary>
        /// Scans Net.Players for the copy this process owns, so it is null until that player object
        /// exists.
        /// </summary>
        static NetPlayer Local => Net.LocalPlayer;
        /// <summary>
        /// Net.IsServer is also true when no network is listening, so the RPC branches run only on
        /// a connected remote client that has its own player object.
        /// </summary>
        static bool Direct => Net.IsServer || Local == null;

        public static void Stun(IStunnable target, Vector3 hit, Vector3 dir, float seconds)
        {
            if (target == null) return;
            if (Direct)
            {
                target.Stun(seconds, hit, dir);
                if (MissionController.Instance) MissionController.Instance.StunsUsed++;
                // The effect's second point is the local player's position raised 1.4 units, or
                // the hit point itself when there is no local player; the target id and the local
                // client id travel with it.
                NetGame.BroadcastFx(FxKind.StunHit, hit, Local ? Local.transform.position + Vector3.up * 1.4f : hit, NetEntity.IdOf(target as Component), Net.LocalClientId);
            }
            else Local.StunRpc(NetEntity.IdOf(target as Component), hit, dir, seconds);
        }

        public static void Hypnotize(IHypnotizable target, float seconds)
        {
            if (target == null) return;
            if (Direct) target.Hypnotize(seconds);
            else Local.HypnoRpc(NetEntity.IdOf(target as Component), seconds);
        }

        public static void Command(IHypnotizable minion, Vector3 point, HypnoTask task)
        {
            if (minion == null) return;
            // With a task, the minion walks to the task's StandPoint and the clicked point is
            // ignored; over RPC both the point and the task id (-1 for no task) are sent.
            if (Direct) minion.Command(task ? task.StandPoint : point, task);
            else Local.CommandRpc(NetEntity.IdOf(minion as Component), point, task ? NetEntity.IdOf(task) : -1);
        }

        public static void BeamStart(IBeamable b)
        {
            if (Direct) b.BeginBeam();
            else Local.BeamStartRpc(NetEntity.IdOf(b as Component));
        }

        /// <summary>
        /// The remote path sends only the point; neither the beam target nor dt is part of the
        /// message.
        /// </summary>
        public static void BeamHold(IBeamable b, Vector3 point, float dt)
        {
            if (Direct) b.BeamTick(point, dt);
            else Local.BeamHoldRpc(point);
        }

        public static void BeamEnd(IBeamable b, Vector3 velocity)
        {
            // Casting to UnityEngine.Object lets Unity's overloaded truth test skip a beamable
            // that has already been destroyed.
            if (Direct) { if (b as Object) b.EndBeam(velocity); }
            else Local.BeamEndRpc(velocity);
        }

        public static void BeamAbduct(IBeamable b, Abductable a)
        {
            if (Direct)
            {
                // The beam is closed with zero velocity first, so the prop is not flung before it
                // is abducted.
                if (b as Object) b.EndBeam(Vector3.zero);
                if (a) a.Abduct();
            }
            else Local.BeamAbductRpc();
        }

        public static void Decoy(Vector3 pos, Vector3 vel)
        {
            if (Direct)
            {
                HologramDecoy.SpawnServer(pos, vel);
                NetGame.BroadcastFx(FxKind.Decoy, pos, vel, -1, Net.LocalClientId);
            }
            else Local.DecoyRpc(pos, vel);
        }

        public static void Gravity(Vector3 pos, Vector3 vel)
        {
            if (Direct)
            {
                GravityWell.SpawnServer(pos, vel);
                NetGame.BroadcastFx(FxKind.Gravity, pos, vel, -1, Net.LocalClientId);
            }
            else Local.GravityRpc(pos, vel);
        }

        public static void Emp(Vector3 center)
        {
            if (Direct)
            {
                EmpPulse.PulseServer(center);
                NetGame.BroadcastFx(FxKind.Emp, center, Vector3.zero, -1, Net.LocalClientId);
            }
            else Local.EmpRpc(center);
        }

        public static void Shrink(NPCBrain b, float seconds)
        {
            if (!b) return;
            if (Direct) b.Shrink(seconds);
            else Local.ShrinkRpc(NetEntity.IdOf(b), seconds);
        }

        public static void Collect(Collectible c)
        {
            // The collector is credited by the local player's name, or null when there is no local
            // player.
            if (Direct) c.CollectServer(Local ? Local.PlayerName.Value.ToString() : null);
            else Local.CollectRpc(NetEntity.IdOf(c));
        }

        public static void MinigameLock(MinigameStation s, bool locked)
        {
            if (Direct)
            {
                var e = s.GetComponent<NetEntity>();
                if (e)
                {
                    // Bit 4 is NetEntity.FlagInUse; setting it on the server's entity lets clients
                    // see the station as taken. A station without a NetEntity only gets
                    // LocalInUse.
                    if (locked) e.flags = (byte)(e.flags | 4);
                    else e.flags = (byte)(e.flags & ~4);
                }
                s.LocalInUse = locked;
            }
            else Local.MinigameLockRpc(NetEntity.IdOf(s), locked);
        }

        public static void MinigameResult(MinigameStation s, MinigameOutcome outcome)
        {
            if (Direct)
            {
                // Called from the Direct branch, so this nested call also takes its Direct branch
                // and frees the station before the outcome is applied.
                MinigameLock(s, false);
                s.ApplyOutcomeServer(outcome, Local ? Local.PlayerName.Value.ToString() : null);
            }
            else Local.MinigameResultRpc(NetEntity.IdOf(s), outcome);
        }

        public static void NpcThrow(Vector3 from, Vector3 target)
        {
            // In a session this goes through NetGame even on the server; outside one, or before
            // NetGame spawns, the junk is spawned locally.
            if (Net.IsMultiplayer && NetGame.Instance && NetGame.Instance.IsSpawned)
                NetGame.Instance.ThrowRpc(from, target);
            else ThrownJunk.Spawn(from, target);
        }

        public static void Shoot(NPCBrain b, float damage, Vector3 from)
        {
            if (!b) return;
            if (Direct) b.TakeBullet(damage, from);
            else Local.ShootRpc(NetEntity.IdOf(b), damage, from);
        }

        public static void ExtendHypnosis(NPCBrain b, float seconds)
        {
            if (Direct) b.ExtendHypnosis(seconds);
            else Local.HypnoExtendRpc(NetEntity.IdOf(b), seconds);
        }

        public static void WipeMemory(NPCBrain b)
        {
            // On the Direct path, an NPC that is not hypnotized is left unchanged.
            if (Direct) { if (b.IsHypnotized) b.WipeMemory(); }
            else Local.WipeMemoryRpc(NetEntity.IdOf(b));
        }

        public static void Noise(Vector3 pos, float radius, NoiseKind kind, GameObject source, bool fromPlayer)
        {
            // The remote path leaves out the source object; only the position, radius, kind and
            // fromPlayer flag are sent.
            if (Direct) NoiseSystem.EmitLocal(pos, radius, kind, source, fromPlayer);
            else Local.NoiseRpc(pos, radius, kind, fromPlayer);
        }
    }
}
