/*
 * Routes each gameplay effect either straight into the target's own methods or, on a remote
 * client, into an RPC on the local NetPlayer. The `Direct` flag makes that choice the same way for
 * almost every method. Targets cross the network as ids from `NetEntity.IdOf` rather than as
 * references. On the direct branch, stuns and gadgets also call `NetGame.BroadcastFx`. `NpcThrow`
 * decides its route by a different test.
 */
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>
    /// The single doorway between offline play and network play. Every weapon and pickup calls
    /// these instead of mutating NPCs / player / missions.
    ///
    /// Offline (or we're the host): run the existing interfaces directly.
    /// A remote client: ship the same intent as an RPC to the host, who re-runs the direct branch
    /// and then tells all clients to play the effect.
    /// </summary>
    public static class GameActions
    {
        /// <summary>
        /// First spawned NetPlayer this process owns, found by scanning Net.Players; null before
        /// the local crew member exists.
        /// </summary>
        static NetPlayer Local => Net.LocalPlayer;
        /// <summary>
        /// True offline, on the host, or while no local player exists. When it is false, Local is
        /// therefore non-null, so the remote branches can call RPCs on it without a null check.
        /// </summary>
        static bool Direct => Net.IsServer || Local == null;

        // ---------- effects against entities ----------

        public static void Stun(IStunnable target, Vector3 hit, Vector3 dir, float seconds)
        {
            if (target == null) return;
            if (Direct)
            {
                target.Stun(seconds, hit, dir);
                // The stun counter only moves on the branch that runs the stun directly.
                if (MissionController.Instance) MissionController.Instance.StunsUsed++;
                // The effect's start point is 1.4 units above the local player's feet, or the hit
                // point itself when there is no local player. The stunned entity's id and the
                // sender's client id go with it.
                NetGame.BroadcastFx(FxKind.StunBolt, hit, Local ? Local.transform.position + Vector3.up * 1.4f : hit, NetEntity.IdOf(target as Component), Net.LocalClientId);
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
            // The upgrade is read from the caller's own save before branching, so a remote client
            // passes its own flag in the RPC instead of the host's.
            bool run = GameManager.Instance && GameManager.Instance.Save.HasUpgrade("hypno_hustle");
            if (Direct)
            {
                if (minion is NPCBrain b) b.CommandRun = run;
                // A task overrides the clicked point with its StandPoint. The remote path sends
                // the raw point plus the task's id, or -1 for no task.
                minion.Command(task ? task.StandPoint : point, task);
            }
            else Local.CommandRpc(NetEntity.IdOf(minion as Component), point, task ? NetEntity.IdOf(task) : -1, run);
        }

        // ---------- beam ----------

        public static void BeamStart(IBeamable b) { if (Direct) b.BeginBeam(); else Local.BeamStartRpc(NetEntity.IdOf(b as Component)); }
        /// <summary>
        /// Of the three beam RPCs, only BeamStartRpc carries an entity id; hold and end send only
        /// the point or velocity.
        /// </summary>
        public static void BeamHold(IBeamable b, Vector3 point, float dt) { if (Direct) b.BeamTick(point, dt); else Local.BeamHoldRpc(point); }

        public static void BeamEnd(IBeamable b, Vector3 velocity)
        {
            // Casting to UnityEngine.Object uses Unity's overloaded truth test, so a beamed
            // component that was destroyed mid-beam is skipped rather than called.
            if (Direct) { if (b as Object) b.EndBeam(velocity); }
            else Local.BeamEndRpc(velocity);
        }

        public static void BeamAbduct(IBeamable b, Abductable a)
        {
            if (Direct)
            {
                // The beam is closed with zero velocity before the abduction, so the target is
                // released without a throw.
                if (b as Object) b.EndBeam(Vector3.zero);
                if (a) a.Abduct();
            }
            else Local.BeamAbductRpc();
        }

        // ---------- gadgets ----------

        public static void Decoy(Vector3 pos, Vector3 vel)
        {
            // Gadget effects have no target entity, so -1 is broadcast in the id slot.
            if (Direct) { HologramDecoy.SpawnServer(pos, vel); NetGame.BroadcastFx(FxKind.Decoy, pos, vel, -1, Net.LocalClientId); }
            else Local.DecoyRpc(pos, vel);
        }

        public static void Gravity(Vector3 pos, Vector3 vel)
        {
            if (Direct) { GravityWell.SpawnServer(pos, vel); NetGame.BroadcastFx(FxKind.Gravity, pos, vel, -1, Net.LocalClientId); }
            else Local.GravityRpc(pos, vel);
        }

        public static void Emp(Vector3 center)
        {
            if (Direct) { EmpPulse.PulseServer(center); NetGame.BroadcastFx(FxKind.Emp, center, Vector3.zero, -1, Net.LocalClientId); }
            else Local.EmpRpc(center);
        }

        public static void Gust(Vector3 origin, Vector3 dir)
        {
            if (Direct) { GustInstance.Server(origin, dir); NetGame.BroadcastFx(FxKind.Gust, origin, dir, -1, Net.LocalClientId); }
            else Local.GustRpc(origin, dir);
        }

        public static void Shrink(NPCBrain b, float seconds)
        {
            // Unity's null test, which also rejects a destroyed NPC.
            if (!b) return;
            if (Direct) b.Shrink(seconds);
            else Local.ShrinkRpc(NetEntity.IdOf(b), seconds);
        }

        // ---------- missions ----------

        public static void Collect(Collectible c)
        {
            // The pickup is credited to the local player's name, or to null when no player is
            // spawned.
            if (Direct) c.CollectServer(Local ? Local.PlayerName.Value.ToString() : null);
            else Local.CollectRpc(NetEntity.IdOf(c));
        }

        public static void MinigameLock(Minigames.MinigameStation s, bool locked)
        {
            if (Direct)
            {
                var e = s.GetComponent<NetEntity>();
                // Bit value 4 of the entity flags tracks the lock. It is set with OR and cleared
                // by masking with its complement, and the result is cast back to byte because `~4`
                // yields an int.
                if (e) { if (locked) e.flags |= 4; else e.flags = (byte)(e.flags & ~4); }
                s.LocalInUse = locked;
            }
            else Local.MinigameLockRpc(NetEntity.IdOf(s), locked);
        }

        public static void OpenDoor(Missions.Endless.EndlessDoor d)
        {
            if (!d) return;
            if (Direct) d.OpenServer();
            else Local.OpenDoorRpc(NetEntity.IdOf(d));
        }

        public static void InteractEntity(Component c)
        {
            if (!c) return;
            // The interactable may sit on a parent of c. The remote RPC still sends the id of c
            // itself.
            var target = c.GetComponentInParent<AlienGame.Net.IServerInteractable>();
            if (target == null) return;
            if (Direct) target.InteractServer(Net.LocalClientId);
            else Local.InteractEntityRpc(NetEntity.IdOf(c));
        }

        public static void MinigameResult(Minigames.MinigameStation s, Minigames.MinigameOutcome outcome)
        {
            if (Direct)
            {
                // The station is unlocked before the outcome is applied, using the same lock path
                // so the flag bit is cleared too.
                MinigameLock(s, false);
                s.ApplyOutcomeServer(outcome, Local ? Local.PlayerName.Value.ToString() : null);
            }
            else Local.MinigameResultRpc(NetEntity.IdOf(s), outcome);
        }

        // ---------- NPC ----------

        public static void NpcThrow(Vector3 from, Vector3 target)
        {
            // Unlike the other methods, this one ignores Direct: in any multiplayer session with a
            // spawned NetGame, even on the host, the throw goes through NetGame's RPC, and
            // otherwise the junk is spawned locally.
            if (Net.IsMultiplayer && NetGame.Instance && NetGame.Instance.IsSpawned)
                NetGame.Instance.ThrowRpc(from, target);
            else AlienGame.AI.ThrownJunk.Spawn(from, target);
        }

        public static void Shoot(NPCBrain b, float damage, Vector3 from)
        {
            if (!b) return;
            if (Direct) b.TakeBullet(damage, from);
            else Local.ShootRpc(NetEntity.IdOf(b), damage, from);
        }

        // ---------- hypnosis ----------

        public static void ExtendHypnosis(NPCBrain b, float seconds)
        {
            if (Direct) b.ExtendHypnosis(seconds);
            else Local.HypnoExtendRpc(NetEntity.IdOf(b), seconds);
        }

        public static void WipeMemory(NPCBrain b)
        {
            // Locally, a wipe only happens if the NPC is hypnotized. The remote branch sends the
            // request without that check.
            if (Direct) { if (b.IsHypnotized) b.WipeMemory(); }
            else Local.WipeMemoryRpc(NetEntity.IdOf(b));
        }

        // ---------- noises ----------

        public static void Noise(Vector3 pos, float radius, AlienGame.Stealth.NoiseKind kind, GameObject source, bool fromPlayer)
        {
            // The remote RPC drops the source GameObject and sends only position, radius, kind and
            // the player flag.
            if (Direct) AlienGame.Stealth.NoiseSystem.EmitLocal(pos, radius, kind, source, fromPlayer);
            else Local.NoiseRpc(pos, radius, kind, fromPlayer);
        }
    }
}
