/*
 * Runs a three-phase boss fight in which the server decides everything and clients mostly mirror
 * it. On the server, Brain loops one act coroutine per pass, chosen by Phase, and Update calls
 * HostTick every frame to move mines, launch pods and count solved terminals. Mine, pod and effect
 * changes are never set directly. They go out through DungeonNet.Send as custom events with packed
 * int and float payloads, and OnCustom decodes them. Boss state reaches clients as a bitfield:
 * StateFlags packs it and ApplyFlags stores it. The public properties read server fields on the
 * server and that bitfield elsewhere, so Update's socket glow, shutters and procedural animation
 * look the same on every peer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>The lawn invasion's final level: General Hargrove's mega-mech.
    /// Phase 1: carry EMP mines to the glowing floor sockets and lure the mech onto them (two detonations floor it).
    /// Phase 2: kneeling with the cockpit open - shoot the missile pods before they launch and burn Hargrove.
    /// Phase 3: self-destruct - hack the override terminals: each one staggers the mech, all of them shut the
    /// reactor down for the finish.</summary>
    public class HargroveMechBoss : DungeonBoss
    {
        /// <summary>
        /// Custom event kinds sent through DungeonNet.Send and matched in OnCustom; each packs its
        /// data into the int and float slots in the way OnCustom unpacks it.
        /// </summary>
        public const byte EvMine = 101;
        public const byte EvMineBoom = 102;
        public const byte EvPod = 103;
        public const byte EvFx = 104;

        [Header("Arena")]
        public EmpMine[] mines;
        [Tooltip("Where mines arm (glowing floor sockets)")] public Transform[] sockets;
        public MissilePod[] pods;
        [Tooltip("Self-destruct override terminals (disabled until phase 3)")] public MinigameStation[] terminals;
        [Tooltip("Shown over the terminals once they unlock")] public GameObject[] terminalMarkers;
        [Tooltip("Blast shutters over the terminals: slide down when they unlock")] public Transform[] terminalShutters;
        [Tooltip("Socket rings (lit while someone carries a mine)")] public Renderer[] socketRings;
        public Transform arenaCentre;
        [Tooltip("Attack drones parked in the hangar cradles")] public List<DungeonEnemy> escorts = new();
        public float moveSpeed = 3f;
        public float podSeconds = 8f;

        /// <summary>
        /// Each property reads live fields on the server and netFlags bits on clients; the bits
        /// must match StateFlags: 1 vulnerable, 2 stunned, bits 2-3 legs blown, 16 cockpit, 32
        /// reactor down, 64 self-destruct, 128 kneeling.
        /// </summary>
        public bool Stunned => AlienGame.Net.Net.IsServer ? Time.time < stunnedUntil : (netFlags & 2) != 0;
        /// <summary>
        /// The cockpit only counts as open once hatchShutUntil has passed; a launched pod pushes
        /// that 5 s ahead, so the hatch reads shut while cockpitOpen itself stays true.
        /// </summary>
        public bool CockpitOpen => AlienGame.Net.Net.IsServer ? cockpitOpen && Time.time >= hatchShutUntil : (netFlags & 16) != 0;
        public bool ReactorDown => AlienGame.Net.Net.IsServer ? reactorDown : (netFlags & 32) != 0;
        public bool SelfDestruct => AlienGame.Net.Net.IsServer ? selfDestruct : (netFlags & 64) != 0;
        public bool Kneeling => AlienGame.Net.Net.IsServer ? kneel : (netFlags & 128) != 0;
        /// <summary>
        /// Two-bit mask: bit 0 is leg 0 (left), bit 1 is leg 1 (right); 3 means both knees are
        /// blown.
        /// </summary>
        public int LegsBlown => AlienGame.Net.Net.IsServer ? legsBlown : (netFlags >> 2) & 3;
        /// <summary>
        /// Exposed for 6.5 s after a mine hit, for as long as the cockpit is effectively open, and
        /// permanently once the reactor is down.
        /// </summary>
        public override bool Vulnerable => AlienGame.Net.Net.IsServer ? Time.time < exposedUntil || CockpitOpen || reactorDown : (netFlags & 1) != 0;
        public bool LocalCarrying
        {
            get
            {
                if (mines == null) return false;
                // Reads mine state, which every peer gets through EvMine events, so this works on
                // clients as well as the host.
                foreach (var m in mines) if (m && m.State == EmpMine.MineState.Carried && m.Carrier == AlienGame.Net.Net.LocalClientId) return true;
                return false;
            }
        }

        /// <summary>
        /// Time at which each spent mine returns to storage, indexed by mine index; the fixed size
        /// allows at most 16 mines.
        /// </summary>
        readonly float[] mineBack = new float[16];
        MaterialPropertyBlock mpb;
        Transform pelvis, thighL, thighR, shinL, shinR, footL, footR, hatch, reactor, armL, armR, muzzleL, muzzleR,
            hargrove, actL, actR;
        Renderer[] reactorR, actLR, actRR;
        Vector3 pelvisRest, hatchRest;
        /// <summary>
        /// Time.time deadlines; nextWave is when KneelAct next arms a wave of pods.
        /// </summary>
        float exposedUntil, stunnedUntil, hatchShutUntil, nextWave;
        /// <summary>
        /// terminalsSeen is the solved-terminal count already announced, so each new solve fires
        /// once; cycle counts act passes and drives the attack rotation.
        /// </summary>
        int legsBlown, escortsSent, terminalsSeen, cycle;
        bool kneel, cockpitOpen, reactorDown, selfDestruct, terminalsOn;
        /// <summary>
        /// Last bitfield received from the server; only read when this peer is not the server.
        /// </summary>
        int netFlags;

        protected override void Awake()
        {
            base.Awake();
            DungeonDirector.CustomEvent = OnCustom;
            // Events identify mines and pods by this array index, so the arrays must be in the
            // same order on every peer.
            for (int i = 0; i < mines.Length; i++) if (mines[i]) { mines[i].index = i; mines[i].boss = this; }
            for (int i = 0; i < pods.Length; i++) if (pods[i]) { pods[i].index = i; pods[i].boss = this; }
            mpb = new MaterialPropertyBlock();
            // Rig parts are looked up by name under the visual; any that are missing stay null,
            // and every later use checks for that.
            pelvis = Deep("Pelvis"); thighL = Deep("ThighL"); thighR = Deep("ThighR"); shinL = Deep("ShinL"); shinR = Deep("ShinR");
            footL = Deep("FootL"); footR = Deep("FootR"); hatch = Deep("Hatch"); reactor = Deep("Reactor");
            armL = Deep("ArmL"); armR = Deep("ArmR"); muzzleL = Deep("MuzzleL"); muzzleR = Deep("MuzzleR");
            hargrove = Deep("Hargrove"); actL = Deep("ActuatorL"); actR = Deep("ActuatorR");
            reactorR = reactor ? reactor.GetComponentsInChildren<Renderer>() : System.Array.Empty<Renderer>();
            actLR = actL ? actL.GetComponentsInChildren<Renderer>() : System.Array.Empty<Renderer>();
            actRR = actR ? actR.GetComponentsInChildren<Renderer>() : System.Array.Empty<Renderer>();
            if (pelvis) pelvisRest = pelvis.localPosition;
            if (hatch) hatchRest = hatch.localPosition;
            // Seeds lastPos so the first Animate frame does not compute a huge speed from the
            // origin.
            lastPos = transform.position;
            // Terminals start disabled with their markers hidden; EvFx code 3 turns them on in
            // phase 3.
            SetTerminals(false);
        }

        /// <summary>
        /// Returns the first transform with a matching name, inactive ones included, or null when
        /// there is no visual.
        /// </summary>
        Transform Deep(string n)
        {
            if (!visual) return null;
            foreach (var t in visual.GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
            return null;
        }

        /// <summary>
        /// Packs the server state for sync; legsBlown is masked to two bits and shifted to bits
        /// 2-3. For example, exposed, stunned and with only the left knee blown gives 1 | 2 | (1
        /// &lt;&lt; 2) = 7.
        /// </summary>
        protected override int StateFlags() =>
            (Vulnerable ? 1 : 0) | (Stunned ? 2 : 0) | ((legsBlown & 3) << 2) | (CockpitOpen ? 16 : 0) |
            (reactorDown ? 32 : 0) | (selfDestruct ? 64 : 0) | (kneel ? 128 : 0);

        protected override void ApplyFlags(int flags) => netFlags = flags;

        /// <summary>
        /// Feet sit 2.1 units to either side of centre and 0.45 forward in local space; leg 0 is
        /// the negative-x (left) side.
        /// </summary>
        Vector3 FootPos(int leg) => transform.TransformPoint(new Vector3(leg == 0 ? -2.1f : 2.1f, 0f, 0.45f));
        /// <summary>
        /// Fallback aim point 6 units up and 3 ahead, used when the muzzle bone is missing.
        /// </summary>
        Vector3 MuzzleL => muzzleL ? muzzleL.position : transform.position + Vector3.up * 6f + transform.forward * 3f;
        Vector3 MuzzleR => muzzleR ? muzzleR.position : transform.position + Vector3.up * 6f + transform.forward * 3f;
        Vector3 Cockpit => hargrove ? hargrove.position + transform.forward * 0.8f : transform.position + Vector3.up * 6f;

        /// <summary>
        /// Defaults to the nearest player. In self-destruct it skips anyone within 3 units of an
        /// unsolved terminal, so hackers are left alone. If every player is near a terminal, it
        /// falls back to the nearest player and that player's distance.
        /// </summary>
        Vector3 PickTarget(out float dist)
        {
            var p = NearestPlayer(out dist);
            if (!SelfDestruct || terminals == null) return p;
            // In the self-destruct phase head for the nearest player who isn't within reach of an unsolved terminal.
            float best = float.MaxValue; Vector3? pick = null;
            foreach (var pp in BossArena.PlayerPositions())
            {
                bool atTerm = false;
                foreach (var t in terminals) if (t && !t.IsSolved && (t.transform.position - pp).magnitude < 3f) atTerm = true;
                if (atTerm) continue;
                float d = Vector3.Distance(pp, transform.position);
                if (d < best) { best = d; pick = pp; }
            }
            if (pick != null) { dist = best; return pick.Value; }
            return p;
        }

        // ---------------------------------------------------------------- brain
        protected override IEnumerator Brain()
        {
            Toasts.All("HARGROVE: \"So the little green men made it to the top. Fortress Terra does not FALL!\"");
            yield return new WaitForSeconds(1.5f);
            Toasts.All("Lasers bounce off its legs! Grab an EMP mine, arm it on a glowing socket and lure the mech onto it!");
            // Phase is read fresh on each pass, so a phase change only takes effect when the
            // current act returns.
            while (!Dead)
            {
                if (Phase == 1) yield return StompAct();
                else if (Phase == 2) yield return KneelAct();
                else yield return SelfDestructAct();
            }
        }

        // ---------------------------------------------------------------- legs act
        IEnumerator Walk(float seconds, float speed, float stompDamage)
        {
            // step alternates feet every 0.85 s, and each footfall slams a rock shockwave at that
            // foot; the loop ends early on stun, so a mine hit cuts a walk short.
            float t = 0f, step = 0f; int foot = 0;
            while (t < seconds && !Dead && !Stunned)
            {
                t += Time.deltaTime; step += Time.deltaTime;
                var tgt = PickTarget(out float _);
                var to = tgt - transform.position; to.y = 0f;
                // The mech stops closing in at 4.5 units but keeps turning to face the target.
                if (to.magnitude > 4.5f) transform.position += to.normalized * speed * Time.deltaTime;
                Face(tgt, 2.5f);
                // Keeps the mech inside the arena with a 5-unit margin without changing its
                // height.
                if (arena) { float y = transform.position.y; var c = arena.ClampInside(transform.position, 5f); c.y = y; transform.position = c; }
                // foot ^= 1 flips between 0 and 1, so the slams alternate left and right.
                if (step > 0.85f) { step = 0f; foot ^= 1; Slam(FootPos(foot), 2.4f, stompDamage, 0.4f, ShotStyle.Rock); }
                yield return null;
            }
        }

        IEnumerator Gatling(int volleys, int per, float spread, float damage)
        {
            // Re-aims every volley and fires from the left muzzle 0.3 s apart; a stun or death
            // stops the burst.
            for (int v = 0; v < volleys && !Dead && !Stunned; v++)
            {
                var tgt = PickTarget(out float _) + Vector3.up;
                Fan(MuzzleL, tgt, per, spread, 22f, ShotStyle.Bolt, damage);
                yield return new WaitForSeconds(0.3f);
            }
        }

        // ---------------------------------------------------------------- phase 1: GREEN
        IEnumerator StompAct()
        {
            // While stunned, yields one frame and returns, so Brain keeps polling until the stun
            // ends.
            if (Stunned) { yield return null; yield break; }
            cycle++;
            var p = PickTarget(out float d);
            // Beyond 7.5 units the mech walks in and then fires; closer in, it turns and slams the
            // ground in front of itself.
            if (d > 7.5f)
            {
                yield return Walk(2.6f, moveSpeed, 14f);
                if (Dead || Stunned || Phase != 1) yield break;
                // On every third cycle (3, 6, 9...) it fires a single fire shot from the right
                // muzzle after turning; otherwise it fires a 3-volley, 3-shot gatling burst.
                if (cycle % 3 == 0) { yield return TurnTo(PickTarget(out float _), 0.6f); Shoot(MuzzleR, PickTarget(out float _) + Vector3.up, 15f, ShotStyle.Fire, 18f); yield return new WaitForSeconds(0.8f); }
                else yield return Gatling(3, 3, 10f, 7f);
                yield return new WaitForSeconds(0.6f);
            }
            else
            {
                yield return TurnTo(p, 0.5f);
                if (Dead || Stunned) yield break;
                Slam(transform.position + transform.forward * 3f, 4.4f, 24f, 0.9f, ShotStyle.Rock);
                yield return new WaitForSeconds(1.5f);
            }
        }

        // ---------------------------------------------------------------- phase 2: RED
        IEnumerator KneelAct()
        {
            // Setup runs only on the first pass of phase 2; setting kneel marks it as done.
            if (!kneel)
            {
                Vector3 centre = arenaCentre ? arenaCentre.position : arena ? arena.area.center : transform.position;
                centre.y = transform.position.y;
                stunnedUntil = 0f; // the mine-stun's over whatever
                // Moves to a point 2 units from the arena centre on the side the mech is already
                // on.
                yield return MoveTo(centre + (transform.position - centre).normalized * 2f, 3f, centre + Vector3.back * 10f);
                // Opening the cockpit makes Vulnerable true through CockpitOpen.
                kneel = true; cockpitOpen = true; hatchShutUntil = 0f;
                DungeonNet.Send(EvFx, transform.position, Vector3.zero, 4); // hatch clang
                Toasts.All("HARGROVE: \"You think a couple of BUGS can stop ME? Missile pods: LAUNCH!\"");
                yield return new WaitForSeconds(1.2f);
                Toasts.All("The cockpit is open: BURN HARGROVE! Shoot the missile pods before they count down!");
                // The first pod wave comes 2 s after the announcement.
                nextWave = Time.time + 2f;
                StartCoroutine(SendEscorts(2));
            }
            // Waves then repeat every podSeconds + 7 s (15 s with the default 8), which leaves 7 s
            // after each countdown.
            if (Time.time >= nextWave) { DeployWave(); nextWave = Time.time + podSeconds + 7f; }
            yield return TurnTo(PickTarget(out float _), 0.6f);
            if (Dead || Phase != 2) yield break;
            // Cockpit plasma only fires while the hatch is effectively open, not during a
            // pod-triggered shut.
            if (CockpitOpen)
                for (int i = 0; i < 3 && !Dead; i++) { Shoot(Cockpit, RandomPlayer() + Vector3.up, 18f, ShotStyle.Plasma, 6f); yield return new WaitForSeconds(0.35f); }
            Fan(MuzzleL, PickTarget(out float _) + Vector3.up, 7, 28f, 18f, ShotStyle.Bolt, 7f);
            yield return new WaitForSeconds(2f);
        }

        /// <summary>
        /// Arms 2 + player-count pods, capped at the pod count, picked at random without repeats
        /// from pods that are not already armed, so armed pods keep their countdown. For example, 2
        /// players and 5 pods arm 4 pods. Each arm is an EvPod event with state 0 that carries the
        /// countdown in its float slot.
        /// </summary>
        void DeployWave()
        {
            // A player count of zero is treated as one.
            int n = Mathf.Max(1, AlienGame.Net.Net.PlayerCount);
            int count = Mathf.Min(pods.Length, 2 + n);
            var idle = new List<int>();
            for (int i = 0; i < pods.Length; i++) if (pods[i] && pods[i].State != MissilePod.PodState.Armed) idle.Add(i);
            for (int k = 0; k < count && idle.Count > 0; k++)
            {
                int idx = idle[UnityEngine.Random.Range(0, idle.Count)];
                idle.Remove(idx);
                DungeonNet.Send(EvPod, pods[idx].transform.position, Vector3.zero, idx, podSeconds);
            }
            Toasts.All("HARGROVE: \"Pods away! Count with me, little martians!\"");
        }

        // ---------------------------------------------------------------- phase 3: VIOLET
        IEnumerator SelfDestructAct()
        {
            if (!selfDestruct)
            {
                // Clearing kneel and cockpitOpen stands the mech up and closes the hatch for the
                // hacking phase.
                selfDestruct = true; kneel = false; cockpitOpen = false;
                stunnedUntil = 0f;
                // Code 3 is what enables the terminals on every receiver in OnCustom.
                DungeonNet.Send(EvFx, transform.position, Vector3.zero, 3); // alarm
                Toasts.All("HARGROVE: \"If Earth falls, I'm taking you with it! SELF-DESTRUCT ENGAGED!\"");
                yield return new WaitForSeconds(1.6f);
                Toasts.All("Its reactor is overloading! Hack the 3 OVERRIDE TERMINALS round the deck to shut it down!");
                StartCoroutine(SendEscorts(2));
            }
            // Once the reactor is down, the mech only lobs an occasional cockpit plasma shot while
            // players finish it.
            if (reactorDown) { yield return new WaitForSeconds(1.8f); if (!Dead) Shoot(Cockpit, RandomPlayer() + Vector3.up, 16f, ShotStyle.Plasma, 5f); yield break; }
            if (Stunned) { yield return null; yield break; }
            cycle++;
            yield return Walk(2.2f, moveSpeed * 1.15f, 16f);
            if (Dead || Stunned || reactorDown) yield break;
            // Rotates attacks by cycle: remainder 0 is a reactor pulse around the mech, 1 is fire
            // strikes on every player, and 2 is a 4-volley gatling burst.
            switch (cycle % 3)
            {
                case 0:
                    Toasts.All("REACTOR PULSE! Get clear of the mech!");
                    Slam(transform.position, 8f, 22f, 1.5f, ShotStyle.Fire);
                    yield return new WaitForSeconds(2f);
                    break;
                case 1:
                    // Each player gets two fire strikes: one within 1.5 units and one within 4,
                    // both at random horizontal offsets.
                    foreach (var p in BossArena.PlayerPositions())
                    { Slam(p + HargroveVecExt.FlatXZ(UnityEngine.Random.insideUnitSphere) * 1.5f, 3f, 16f, 1.6f, ShotStyle.Fire); Slam(p + HargroveVecExt.FlatXZ(UnityEngine.Random.insideUnitSphere) * 4f, 3f, 16f, 2f, ShotStyle.Fire); }
                    yield return new WaitForSeconds(1.8f);
                    break;
                default:
                    yield return Gatling(4, 4, 14f, 7f);
                    break;
            }
            yield return new WaitForSeconds(0.5f);
        }

        IEnumerator SendEscorts(int n)
        {
            // escortsSent persists between calls, so each call takes the next unused escorts;
            // phases 2 and 3 each send two, and no escort is summoned twice.
            for (int i = 0; i < n && escortsSent < escorts.Count; i++)
            {
                var e = escorts[escortsSent++];
                if (e) Summon(e);
                yield return new WaitForSeconds(0.7f);
            }
        }

        protected override void OnPhase(int phase)
        {
            if (phase == 2) Toasts.All("Both knees blown! The mega-mech crashes to its knees!");
            if (phase == 3) Toasts.All("HARGROVE: \"Enough! Emergency power to the legs!\"");
        }

        // ---------------------------------------------------------------- mines (server)
        public void MinePickupServer(EmpMine m, ulong byClient)
        {
            // Only a stored mine can be picked up, so the first request wins.
            if (!m || m.State != EmpMine.MineState.Stored || !Active || Dead || Phase != 1) return;
            // Rejects the request if this client already carries a mine, so each player holds at
            // most one.
            foreach (var o in mines) if (o && o.State == EmpMine.MineState.Carried && o.Carrier == byClient) return; // one each
            // The carrier id travels in the event's float slot and OnCustom rounds it back, so the
            // id only survives while a float can hold it exactly.
            SendMine(m, EmpMine.MineState.Carried, byClient, m.transform.position);
        }
        /// <summary>
        /// Packs the mine index into the low 8 bits and the state above it: mine 2 with state value
        /// s becomes 2 | (s &lt;&lt; 8).
        /// </summary>
        void SendMine(EmpMine m, EmpMine.MineState s, ulong carrier, Vector3 at) =>
            DungeonNet.Send(EvMine, at, Vector3.zero, m.index | ((int)s << 8), carrier);

        /// <summary>
        /// Only an armed pod can be shot down; bit 256 (state 1) reaches OnCustom as Down(false),
        /// with no launch sound.
        /// </summary>
        public void PodDestroyedServer(MissilePod p)
        {
            if (p.State != MissilePod.PodState.Armed) return;
            DungeonNet.Send(EvPod, p.transform.position, Vector3.zero, p.index | 256, 0f);
        }

        /// <summary>
        /// Server-only per-frame logic; all its state changes go out as events or through the
        /// synced flags.
        /// </summary>
        void HostTick()
        {
            if (!Active || Dead) return;
            for (int i = 0; i < mines.Length; i++)
            {
                var m = mines[i];
                if (!m) continue;
                switch (m.State)
                {
                    case EmpMine.MineState.Carried:
                        var carrier = EmpMine.PlayerTransform(m.Carrier);
                        // If the carrier has left or phase 1 is over, the mine drops back to
                        // Stored where it is.
                        if (!carrier || Phase != 1) { SendMine(m, EmpMine.MineState.Stored, 0, m.transform.position); break; }
                        // Near a free socket = arm it there.
                        var sock = FreeSocketNear(carrier.position, 1.7f);
                        if (!sock) break;
                        SendMine(m, EmpMine.MineState.Armed, 0, sock.position + Vector3.up * 0.05f);
                        break;
                    case EmpMine.MineState.Armed:
                        if (Phase != 1) { SendMine(m, EmpMine.MineState.Stored, 0, m.transform.position); break; }
                        // A freshly armed mine gets a 0.4 s grace period, and a stunned mech
                        // cannot set mines off.
                        if (Stunned || Time.time <= m.ArmedTime + 0.4f) break;
                        int leg = -1;
                        // A foot within 2.6 units picks that leg; if both feet qualify, leg 1 wins
                        // because the loop overwrites.
                        for (int l = 0; l < 2; l++) if (Flat(FootPos(l) - m.ArmedAt) < 2.6f) leg = l;
                        // If the mine is under the body (within 3.4 units) but not under a foot,
                        // it takes the left leg while that knee is intact and the right leg
                        // otherwise.
                        if (leg < 0 && Flat(transform.position - m.ArmedAt) < 3.4f) leg = (legsBlown & 1) == 0 ? 0 : 1;
                        if (leg < 0) break;
                        Detonate(m, leg);
                        break;
                    case EmpMine.MineState.Spent:
                        // Spent mines go back to storage once the 6 s set in Detonate has passed.
                        if (Time.time > mineBack[i]) SendMine(m, EmpMine.MineState.Stored, 0, m.transform.position);
                        break;
                }
            }
            foreach (var p in pods)
                if (p && p.State == MissilePod.PodState.Armed && Time.time >= p.LaunchAt) LaunchPod(p);
            // Acts only when the solved count rises past terminalsSeen, so each solve is announced
            // once and the final solve triggers the shutdown once.
            if (Phase >= 3 && terminals != null && !reactorDown)
            {
                int done = 0;
                foreach (var t in terminals) if (t && t.IsSolved) done++;
                if (done > terminalsSeen)
                {
                    terminalsSeen = done;
                    // The final terminal brings the reactor down, kneels the mech, opens the
                    // cockpit with no shut timer and stuns it for 2 s.
                    if (done >= terminals.Length) { reactorDown = true; kneel = true; cockpitOpen = true; hatchShutUntil = 0f; stunnedUntil = Time.time + 2f;
                        DungeonNet.Send(EvFx, transform.position, Vector3.zero, 2); // reactor down
                        Toasts.All("REACTOR SHUT DOWN! HARGROVE: \"No... NO! My beautiful machine!\" - FINISH HIM!"); }
                    else { stunnedUntil = Time.time + 2.5f; DungeonNet.Send(EvFx, transform.position, Vector3.zero, 1); // override confirm
                        Toasts.All($"OVERRIDE {done}/{terminals.Length}! The mech staggers - the reactor is failing!"); }
                }
            }
        }

        /// <summary>
        /// Horizontal distance: the vertical component is ignored.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }
        Transform FreeSocketNear(Vector3 p, float r)
        {
            if (sockets == null) return null;
            foreach (var s in sockets)
            {
                // A socket qualifies if it is within r horizontally and 1.6 vertically of the
                // carrier.
                if (!s || Flat(s.position - p) > r || Mathf.Abs(s.position.y - p.y) > 1.6f) continue;
                bool free = true;
                // A socket is taken if an armed mine sits within 0.5 units of it horizontally.
                foreach (var o in mines) if (o && o.State == EmpMine.MineState.Armed && Flat(o.ArmedAt - s.position) < 0.5f) free = false;
                if (free) return s;
            }
            return null;
        }

        void Detonate(EmpMine m, int leg)
        {
            // Schedules the mine's return to storage 6 s from now, which HostTick checks in its
            // Spent case.
            mineBack[m.index] = Time.time + 6f;
            SendMine(m, EmpMine.MineState.Spent, 0, m.ArmedAt);
            DungeonNet.Send(EvMineBoom, m.ArmedAt, Vector3.zero, m.index, leg);
            // If the chosen leg is already blown, the hit moves to the other leg, so two
            // detonations always blow both knees.
            if ((legsBlown & (1 << leg)) != 0) leg = 1 - leg; // second mine lands on the good leg
            legsBlown |= 1 << leg;
            exposedUntil = Time.time + 6.5f; stunnedUntil = Time.time + 6f;
            // Each hit removes 7% of max health directly.
            Health -= maxHealth * 0.07f;
            // After the second knee, health is forced one point below the first phase threshold.
            // For example, maxHealth 1000 with phaseAt[0] 0.6 leaves at most 599.
            if (legsBlown == 3 && Health > maxHealth * phaseAt[0]) Health = maxHealth * phaseAt[0] - 1f;
            TakeDamage(0.01f);
            // Only the first knee gets this toast; the second is announced by OnPhase.
            if (Phase == 1 && legsBlown != 3) Toasts.All($"EMP HIT! {(leg == 0 ? "Left" : "Right")} knee actuator fried - it's down, BURN IT! (1/2 knees)");
        }

        void LaunchPod(MissilePod p)
        {
            // Bit 512 (state 2) marks a launch, which receivers show as Down(true) plus a launch
            // sound.
            DungeonNet.Send(EvPod, p.transform.position, Vector3.zero, p.index | 512, 0f);
            foreach (var pp in BossArena.PlayerPositions())
            { Slam(pp, 3.4f, 18f, 1.5f, ShotStyle.Fire); Slam(pp + HargroveVecExt.FlatXZ(UnityEngine.Random.insideUnitSphere) * 3.5f, 3f, 14f, 1.9f, ShotStyle.Fire); }
            // A launch while the cockpit is open shuts the hatch for 5 s; the reactor-down finish
            // is exempt.
            if (cockpitOpen && !reactorDown) { hatchShutUntil = Time.time + 5f; DungeonNet.Send(EvFx, transform.position, Vector3.zero, 4); // hatch shuts
                Toasts.All("HARGROVE: \"Bullseye! Hatch closed, boys!\" (a pod launched - shoot them faster!)"); }
        }

        // ---------------------------------------------------------------- events + fx
        void OnCustom(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            if (kind == EvMine)
            {
                int idx = i & 255;
                // Low 8 bits hold the mine index and the bits above hold the state; the carrier id
                // is rounded back from the float slot.
                if (idx < mines.Length && mines[idx]) mines[idx].Apply((EmpMine.MineState)(i >> 8), (ulong)Mathf.RoundToInt(f), a);
            }
            else if (kind == EvMineBoom)
            {
                MowerAttacks.Puff(a + Vector3.up * 0.5f, 4f, new Color(0.5f, 0.9f, 1f), 1.5f);
                MowerAttacks.Explosion(a + Vector3.up, 2.2f, 0f);
                AudioManager.PlayLocal("emp", a, 1f, 80f); Rumble.Pulse(0.7f, 0.9f, 0.4f);
                // The float carries the blown leg; above 0.5 means leg 1, the right actuator.
                StartCoroutine(Sparks(f > 0.5f ? 1 : 0, 2.5f));
            }
            else if (kind == EvPod)
            {
                // Pod state 0 deploys with countdown f, 1 means shot down, and 2 means launched.
                int idx = i & 255, state = i >> 8;
                if (idx >= pods.Length || !pods[idx]) return;
                if (state == 0) pods[idx].Deploy(f); else pods[idx].Down(state == 2);
                if (state == 2) AudioManager.PlayLocal("launch", a, 1f, 80f);
            }
            else if (kind == EvFx)
            {
                // Effect codes: 1 confirms an override (2 explosions), 2 marks the reactor down (5
                // explosions), 3 sounds the alarm and unlocks the terminals, and 4 is the hatch
                // clang.
                if (i == 1 || i == 2) { for (int k = 0; k < (i == 2 ? 5 : 2); k++) MowerAttacks.Explosion(transform.position + Vector3.up * (6f + k * 0.5f) + UnityEngine.Random.insideUnitSphere * 2.5f, 1.4f, 0f); AudioManager.PlayLocal(i == 2 ? "power_on" : "impact_metal", transform.position, 1f, 80f); Rumble.Pulse(0.6f, 0.8f, 0.4f); }
                else if (i == 3) { AudioManager.PlayLocal("siren_far", transform.position, 1f, 120f); SetTerminals(true); }
                else if (i == 4) AudioManager.PlayLocal("impact_metal", transform.position + Vector3.up * 7f, 1f, 60f);
            }
        }

        IEnumerator Sparks(int leg, float seconds)
        {
            // Puffs at the chosen actuator every 0.25 s for the given duration.
            float e = 0f;
            while (e < seconds)
            {
                e += 0.25f;
                var t = leg == 0 ? actL : actR;
                if (t) MowerAttacks.Puff(t.position, 0.7f, new Color(0.6f, 0.9f, 1f), 1.2f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        void SetTerminals(bool on)
        {
            terminalsOn = on;
            // Toggles only the terminal components, so terminals stay visible but cannot be used
            // until phase 3.
            if (terminals != null) foreach (var t in terminals) if (t) t.enabled = on;
            if (terminalMarkers != null) foreach (var m in terminalMarkers) if (m) m.SetActive(on);
        }

        protected override void Update()
        {
            base.Update();
            // Only the server runs the mine, pod and terminal logic; clients rely on events and
            // flags.
            if (AlienGame.Net.Net.IsServer) HostTick();
            // A client that joins after the alarm event never saw code 3, so the synced
            // SelfDestruct flag switches the terminals on here.
            if (!terminalsOn && SelfDestruct && !Dead) SetTerminals(true); // late joiners
            // Hide a terminal's marker the moment that terminal is solved.
            if (terminalsOn && terminalMarkers != null && terminals != null)
            {
                // Markers pair with terminals by index; the shorter array sets the count.
                for (int i = 0; i < terminalMarkers.Length && i < terminals.Length; i++)
                    if (terminalMarkers[i] && terminals[i] && terminals[i].IsSolved && terminalMarkers[i].activeSelf)
                        terminalMarkers[i].SetActive(false);
            }
            if (terminalShutters != null)
                foreach (var s in terminalShutters) if (s) s.localPosition = Vector3.MoveTowards(s.localPosition, new Vector3(0f, terminalsOn ? -2.2f : 0f, 0f), Time.deltaTime * 2f);
            if (socketRings != null)
            {
                bool carrying = false;
                if (mines != null) foreach (var m in mines) if (m && m.State == EmpMine.MineState.Carried) carrying = true;
                // The rings are dim outside phase 1, pulse brightly while any mine is carried, and
                // sit at a steady glow otherwise.
                float g = Phase != 1 || !Active ? 0.15f : carrying ? 2.2f + Mathf.Sin(Time.time * 8f) * 1f : 0.7f;
                foreach (var r in socketRings) if (r) { mpb.Clear(); mpb.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(0.3f, 0.8f, 1f) * g); r.SetPropertyBlock(mpb); }
            }
            if (!Dead) Animate();
        }

        // ---------------------------------------------------------------- animation
        float walkPhase, walkAmt, drop, hatchT, sparkAt;
        Vector3 lastPos;
        void Animate()
        {
            float dt = Time.deltaTime;
            // Speed comes from the position change between frames, so it also works on clients
            // where only the position is synced; the time floor avoids dividing by zero.
            var v = (transform.position - lastPos) / Mathf.Max(dt, 0.0001f); lastPos = transform.position; v.y = 0f;
            // walkAmt eases toward 0..1 and reaches full stride at 2.5 units per second.
            walkAmt = Mathf.MoveTowards(walkAmt, Mathf.Clamp01(v.magnitude / 2.5f), dt * 3f);
            walkPhase += dt * 6f * walkAmt;
            // The whole frame drops as the knees go down (inverse kinematics in one line).
            float target = Kneeling ? 2.5f : Stunned ? 1.6f : Mathf.Abs(Mathf.Sin(walkPhase)) * 0.25f * walkAmt;
            if (SelfDestruct && !ReactorDown) target += Mathf.Sin(Time.time * 30f) * 0.02f; // hull tremor while the reactor's cooking off
            // The frame sinks at 4 units per second but rises more slowly, at 1.5.
            drop = Mathf.MoveTowards(drop, target, dt * (target > drop ? 4f : 1.5f));
            if (pelvis)
            {
                pelvis.localPosition = pelvisRest + Vector3.down * drop;
                float knee = Kneeling ? 12f : Stunned ? 18f : 0f;
                pelvis.localRotation = Quaternion.Euler(knee, 0f, Stunned && !Kneeling ? Mathf.Sin(Time.time * 9f) * 3f : 0f);
            }
            // Treats the leg as 4.8 units long: lift is the angle whose cosine is (4.8 - drop) /
            // 4.8. A drop of 2.5 gives acos(2.3 / 4.8), about 61°. The clamp keeps the angle
            // between about 4° and 78°.
            float lift = Mathf.Acos(Mathf.Clamp(4.8f - drop, 1f, 4.79f) / 4.8f) * Mathf.Rad2Deg;
            float swing = Mathf.Sin(walkPhase) * 22f * walkAmt;
            // localEulerAngles runs from 0 to 360, so it is remapped to a signed angle before
            // being used as lean.
            float lean = pelvis ? pelvis.localEulerAngles.x : 0f; if (lean > 180f) lean -= 360f;
            LegPose(thighL, shinL, footL, lift, swing, lean);
            LegPose(thighR, shinR, footR, lift, -swing, lean);
            // Hatch + the man in it.
            hatchT = Mathf.MoveTowards(hatchT, CockpitOpen ? 1f : 0f, dt * (CockpitOpen ? 1.2f : 4f));
            if (hatch) { hatch.localPosition = hatchRest + new Vector3(0f, 2.15f, 0.25f) * hatchT; hatch.localRotation = Quaternion.Euler(-40f * hatchT, 0f, 0f); }
            if (hargrove) hargrove.localRotation = Quaternion.Euler(0f, Mathf.Sin(Time.time * 1.7f) * 18f * hatchT, 0f);
            // Reactor + actuator glow.
            float pulse = SelfDestruct && !ReactorDown ? 3f + Mathf.Sin(Time.time * 10f) * 2f : ReactorDown ? 0.25f : 1.6f + Mathf.Sin(Time.time * 2f) * 0.4f;
            var rc = SelfDestruct && !ReactorDown ? new Color(1f, 0.15f, 0.08f) : ReactorDown ? new Color(0.3f, 0.5f, 1f) : new Color(1f, 0.45f, 0.1f);
            Glow(reactorR, rc * pulse);
            if (reactor) reactor.localScale = Vector3.one * (SelfDestruct && !ReactorDown ? 1.1f + Mathf.Sin(Time.time * 10f) * 0.08f : 1f);
            int lb = LegsBlown; bool sd = SelfDestruct;
            // A blown actuator goes dark, but in self-destruct both relight at a lower brightness.
            Glow(actLR, (lb & 1) != 0 && !sd ? new Color(0.05f, 0.05f, 0.06f) : new Color(0.3f, 0.85f, 1f) * (sd ? 1f : 2.2f));
            Glow(actRR, (lb & 2) != 0 && !sd ? new Color(0.05f, 0.05f, 0.06f) : new Color(0.3f, 0.85f, 1f) * (sd ? 1f : 2.2f));
            if (lb != lastLegs) lastLegs = lb;
            // Reactor sparks while it overloads, smoke once it's down.
            if (Time.time > sparkAt && SelfDestruct && !ReactorDown && reactor)
            { sparkAt = Time.time + 0.35f; MowerAttacks.Puff(reactor.position + Vector3.up * 1.6f + UnityEngine.Random.insideUnitSphere * 0.6f, 0.9f, new Color(1f, 0.25f, 0.15f), 1.6f); }
            else if (Time.time > sparkAt && ReactorDown && reactor)
            { sparkAt = Time.time + 0.6f; MowerAttacks.Puff(reactor.position + Vector3.up * 1.2f, 1.2f, new Color(0.3f, 0.3f, 0.32f), 1.4f); }
        }
        int lastLegs;

        /// <summary>
        /// The thigh, shin and foot angles always add up to minus the pelvis lean. With no swing
        /// that is -lift + 2·lift - lift = 0, so the foot stays level with the ground while the
        /// knee bends.
        /// </summary>
        static void LegPose(Transform thigh, Transform shin, Transform foot, float lift, float swing, float pelvisLean)
        {
            if (thigh) thigh.localRotation = Quaternion.Euler(-lift + swing - pelvisLean, 0f, 0f);
            if (shin) shin.localRotation = Quaternion.Euler(2f * lift - Mathf.Max(0f, swing) * 0.8f, 0f, 0f);
            if (foot) foot.localRotation = Quaternion.Euler(-lift - swing + Mathf.Max(0f, swing) * 0.8f, 0f, 0f);
        }

        void Glow(Renderer[] rs, Color c)
        {
            if (rs == null) return;
            // One shared property block is cleared and reused for each renderer.
            foreach (var r in rs) if (r) { mpb.Clear(); mpb.SetColor(Shader.PropertyToID("_EmissionColor"), c); r.SetPropertyBlock(mpb); }
        }

        protected override void OnDefeatedFx() => StartCoroutine(Downfall());

        /// <summary>
        /// Plays the defeat locally on each peer: it grounds every pod, locks the terminals, stages
        /// explosions, topples the visual and shows the title card.
        /// </summary>
        IEnumerator Downfall()
        {
            // Shut the show down everywhere first.
            foreach (var p in pods) if (p) p.Down(true);
            SetTerminals(false);
            AudioManager.PlayLocal("siren_far", transform.position, 1f, 150f);
            var c = transform.position;
            for (int i = 0; i < 14; i++)
            {
                MowerAttacks.Explosion(c + Vector3.up * UnityEngine.Random.Range(2f, 9f) + UnityEngine.Random.insideUnitSphere * 3.5f, UnityEngine.Random.Range(1.4f, 2.6f), 0f);
                if (i % 3 == 0) Rumble.Pulse(0.6f, 1f, 0.3f);
                yield return new WaitForSeconds(0.16f);
            }
            MowerAttacks.Explosion(c + Vector3.up * 7f, 6f, 0f);
            MowerAttacks.Puff(c + Vector3.up * 4f, 9f, new Color(1f, 0.85f, 0.6f), 2.5f);
            // The topple: the whole frame goes over like a felled tree.
            float k = 0f;
            var v0 = visual ? visual.localRotation : Quaternion.identity; var p0 = visual ? visual.localPosition : Vector3.zero;
            // The tip-over eases in with e², falling 80° forward with a 12° roll and sinking 1.2
            // units over 1.6 s.
            while (k < 1.6f)
            {
                k += Time.deltaTime;
                float e = Mathf.Clamp01(k / 1.6f);
                if (visual) { visual.localRotation = v0 * Quaternion.Euler(80f * e * e, 0f, 12f * e); visual.localPosition = p0 + Vector3.down * 1.2f * e; }
                yield return null;
            }
            MowerAttacks.Explosion(c + transform.forward * 5f + Vector3.up, 4f, 0f);
            Rumble.Pulse(1f, 1f, 0.6f);
            for (int i = 0; i < 10; i++)
            {
                // Scatters ten explosions within 22 units of the arena centre, or of the mech if
                // there is no arena.
                MowerAttacks.Explosion((arena ? arena.area.center : c) + new Vector3(UnityEngine.Random.Range(-22f, 22f), UnityEngine.Random.Range(1f, 6f), UnityEngine.Random.Range(-22f, 22f)), UnityEngine.Random.Range(1.5f, 3f), 0f);
                yield return new WaitForSeconds(0.2f);
            }
            if (visual) visual.gameObject.SetActive(false);
            MowerAttacks.Puff(c + Vector3.up * 2f, 7f, new Color(0.35f, 0.33f, 0.3f), 2f);
            yield return new WaitForSeconds(0.8f);
            var card = TitleCard.Show("10C  -  FORTRESS TERRA HAS FALLEN", "EARTH IS DEFENCELESS", "General Hargrove surrenders. Every lawn on the planet is ours.");
            AudioManager.PlayStinger("stinger_victory", 0.8f);
            // Real-time wait, so the card stays up for 4.5 s even if the game's time scale
            // changes.
            yield return new WaitForSecondsRealtime(4.5f);
            if (card) card.Hide();
        }
    }
}
