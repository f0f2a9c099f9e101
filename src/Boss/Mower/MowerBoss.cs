/*
 * Runs a staged boss fight. Begin scales the boss's health values and starts the Brain coroutine.
 * Brain loops over attack routines and two shield stages, and it gates each move to the next stage
 * by clamping health to a floor that is a fraction of maxHealth. Most attacks only broadcast
 * MowerArena events carrying positions and tuning numbers. On the server, Update moves the body
 * through HostMove and sends a packed State event every 0.12 s. Clients rebuild the same
 * properties in ApplyState and ease toward the sent pose. Animate, the effect coroutines and the
 * nested Glow class then turn those shared properties into rig motion, smoke and emission on every
 * machine.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Boss.Mower
{
    /// <summary>
    /// The Mownarch 9000 - a giant ride-on lawn mower boss. Three attack phases with a water-main
    /// shield phase and a wheel phase between them; the weak points (radiator grille, weed-killer
    /// tanks, wheels, engine) open up in turn. The host runs the fight and broadcasts its state,
    /// clients mirror it.
    /// </summary>
    public class MowerBoss : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Fixed id reported through DamageId to the damage registry.
        /// </summary>
        public const int BossDamageId = 1601;
        /// <summary>
        /// Stage is changed by Brain, ValvePhase, WheelPhase, Die and PlayDeath on the host, and is
        /// overwritten from the State event on clients.
        /// </summary>
        public MowerStage Stage { get; private set; }
        public float Health { get; private set; }
        public float MaxHealth => maxHealth;
        public bool Dead => Stage == MowerStage.Dead;
        public bool GrilleOpen { get; private set; }
        public bool Stunned { get; private set; }
        public bool Charging { get; private set; }
        public bool HoodOff { get; private set; }
        public bool Frenzy { get; private set; }
        public bool Spinning { get; private set; }
        /// <summary>
        /// One bit per arena valve that is still alive, bit i for valves[i]. It is recomputed every
        /// frame during the first shield stage and decoded from the State flags on clients.
        /// </summary>
        public int ValveMask { get; private set; }
        /// <summary>
        /// One bit per wheel, in the same order as wheels. The starting value 15 sets all four
        /// bits, so every wheel begins intact.
        /// </summary>
        public int WheelMask { get; private set; } = 15;
        /// <summary>
        /// A value of -1 means no wheel has been lost yet. Both timestamps are set on the host in
        /// WeakPointHit and on clients when ApplyState sees a wheel bit clear.
        /// </summary>
        public float FirstWheelLostAt { get; private set; } = -1f;
        public float LastWheelLostAt { get; private set; } = -1f;
        public bool Shielded => Stage == MowerStage.Shield1 || Stage == MowerStage.Shield2;
        /// <summary>
        /// Maps the stage's numeric value to a fight phase: values up to 2 give phase 1, up to 4
        /// give phase 2, and anything higher gives phase 3.
        /// </summary>
        public int Phase => (int)Stage <= 2 ? 1 : ((int)Stage <= 4 ? 2 : 3);
        /// <summary>
        /// Progress marker set by Brain to 1 through 4 around the two shield stages and to 5 by
        /// Die. It travels in three bits of the State flags, which is enough for values up to 7.
        /// </summary>
        public int Milestone { get; private set; }

        public int DamageId => BossDamageId;
        /// <summary>
        /// Only the three attack stages count as active. During the shield stages Hurt ignores
        /// damage, so the only progress there comes from the valves and the wheels.
        /// </summary>
        public bool Active => Stage == MowerStage.P1 || Stage == MowerStage.P2 || Stage == MowerStage.P3;
        public bool CanTakeDamage => Active;

        /// <summary>
        /// Base value. Begin multiplies it by the player-count scale once, and clients overwrite it
        /// with the host's value from every State event.
        /// </summary>
        public float maxHealth = 6000f;
        public float valveHp = 520f;
        /// <summary>
        /// Body hits through TakeDamage are scaled by this value; weak-point hits are not. For
        /// example, 100 damage on the armour becomes 10 health lost at the default 0.1.
        /// </summary>
        [Tooltip("Share of damage the armour lets through")] public float armorFactor = 0.1f;

        /// <summary>
        /// Health can't fall below maxHealth times this value, and that is what stops each attack
        /// loop in Brain. It is 0.66 in phase 1, lowered to 0.33 after the valve stage and to 0
        /// after the wheel stage, which is the only point where Die becomes reachable.
        /// </summary>
        private float floorFraction = 0.66f;
        /// <summary>
        /// Multiplier on all non-wheel damage. Stun sets it above 1 for the length of the stun,
        /// then puts it back to 1.
        /// </summary>
        private float damageMul = 1f;
        /// <summary>
        /// grilleOpenUntil is a Time.time deadline that Update compares against to set GrilleOpen.
        /// flashUntil and flashCooldown space out the hit flash that Glow shows, and lastHp lets
        /// clients detect a health drop.
        /// </summary>
        private float grilleOpenUntil, stunUntil, empCooldown, lastHp, flashUntil, flashCooldown;
        public float wheelHp = 400f;
        /// <summary>
        /// Wheel health is only tracked on the host. Begin and WheelPhase refill it with wheelHp,
        /// and WeakPointHit spends it.
        /// </summary>
        private float[] wheelHpLeft = new float[4];
        /// <summary>
        /// Visual record of which wheels have been blown off. Only BreakFx sets it, and it drives
        /// wheel spin and the chassis drop.
        /// </summary>
        private bool[] wheelGone = new bool[4];
        public Transform[] wheels = new Transform[4];   // FL, FR, rear-left, rear-right
        /// <summary>
        /// Per-wheel radius used to turn forward speed into wheel spin, so the smaller rear wheels
        /// turn faster at the same speed.
        /// </summary>
        public float[] wheelRadius = new float[] { 2f, 2f, 1.3f, 1.3f };
        /// <summary>
        /// Wheel weak points, read by Glow to find what to light for each wheel.
        /// </summary>
        public MowerWeakPoint[] wheelPoints = new MowerWeakPoint[4];

        public Transform arenaCenter;

        [Header("Parts (from the B16B_Mownarch model)")]
        public Transform visual;
        public Transform reel, blade, grilleShutter, grilleCore, hood, engine;
        public Transform chute, chuteMuzzle, bag;
        public Transform torso, head, eye;
        public Transform tankL, tankR, shoulderL, elbowL, trimmer, trimmerTeeth;
        public Transform shoulderR, elbowR, blower, sprinkler, fan;
        public Transform muzzle, smokeL, smokeR;        // exhaust stacks
        public Transform[] pistons;                     // engine pistons bobbing while it runs
        public GameObject waterDome;
        /// <summary>
        /// Element 1 is switched off once HoodOff is set. Every other element is left alone.
        /// </summary>
        public Collider[] armorColliders;

        [Header("Weak points")]
        public MowerWeakPoint grille;
        public MowerWeakPoint[] tanks;
        public MowerWeakPoint engineWeak;

        // deck: a reshuffled rotation of attacks, so one move never spams
        private readonly System.Collections.Generic.Queue<int> deck = new System.Collections.Generic.Queue<int>();
        /// <summary>
        /// Phase the deck was last filled for. It starts at -1, so the first call to NextAttack
        /// always loads the opening order.
        /// </summary>
        private int deckPhase = -1;

        // ---- server motion ----
        private float stateTimer, hpTimer;
        /// <summary>
        /// yaw is the facing angle applied to the transform every frame. netYaw is the host's yaw
        /// received by clients.
        /// </summary>
        private float yaw, netYaw;
        private Vector3 netPos, lastPos;
        private float chassisDrop;
        private float speedNow;
        private float bladeSpin, reelSpin, pistonT, bobT;
        private int copterSeq;
        /// <summary>
        /// Target point for HostMove. It is only driven toward while moving is true.
        /// </summary>
        private Vector3 moveGoal;
        private bool hasNet;
        private bool moving;
        private bool frenzyAnnounced;
        /// <summary>
        /// Point HostMove turns toward when the boss is not driving. It is cleared to null by
        /// DriveTo, so after a drive the boss keeps its heading until the next TurnTo or attack
        /// sets it again.
        /// </summary>
        private Vector3? faceGoal;

        // ---- animation state / rig ----
        private float poseUntil, shLx, elLx, shRx, elRx, shLz, shRz;
        /// <summary>
        /// Rest rotations captured in Awake, in the same order as rigs. RotRig and the torso and
        /// head code apply their offsets on top of these.
        /// </summary>
        private Quaternion[] restRot;
        private Transform[] rigs;
        /// <summary>
        /// Rest positions captured in Awake so the animations can move parts relative to where the
        /// model placed them.
        /// </summary>
        private Vector3 shutterRest, engineRest, hoodRest, visualRest;
        private Quaternion hoodRestRot;
        private Quaternion chuteRest;
        private float chuteYawGoal, torsoYaw, headPitch;
        private Glow glow;

        private AudioSource engineHum;
        public event System.Action OnDefeated;

        private void Awake()
        {
            // lastHp starts equal to Health so the first State a client receives doesn't trigger a
            // hit flash.
            Health = maxHealth; lastHp = Health;
            yaw = netYaw = transform.eulerAngles.y;
            lastPos = transform.position; moveGoal = transform.position;
            // Registers with the damage registry. OnDestroy undoes this.
            Damageables.Register(this);
            if (waterDome) waterDome.SetActive(false);
            // The order here sets the rig indices used elsewhere: 0 and 1 for the left shoulder
            // and elbow, 2 and 3 for the right, 4 for the torso and 5 for the head.
            rigs = new[] { shoulderL, elbowL, shoulderR, elbowR, torso, head };
            restRot = new Quaternion[rigs.Length];
            for (int i = 0; i < rigs.Length; i++) if (rigs[i]) restRot[i] = rigs[i].localRotation;
            if (grilleShutter) shutterRest = grilleShutter.localPosition;
            if (engine) engineRest = engine.localPosition;
            if (hood) { hoodRest = hood.localPosition; hoodRestRot = hood.localRotation; }
            if (visual) visualRest = visual.localPosition;
            if (chute) chuteRest = chute.localRotation;
            // Built last so that the transforms it scans for renderers are already set.
            glow = new Glow(this);
        }

        private void OnDestroy() { Damageables.Unregister(this); }

        // ================= fight brain =================

        public void Begin()
        {
            // Only the first call from the Asleep stage starts the fight, so a repeated call can't
            // scale health twice or start a second Brain.
            if (Stage != MowerStage.Asleep) return;
            int players = BossScaling.Players;
            maxHealth *= BossScaling.HealthMul(players);
            // Valve and wheel health grow by half the base value for each extra player. With 3
            // players, 520 becomes 1040 and 400 becomes 800.
            valveHp *= 1f + 0.5f * (players - 1);
            wheelHp *= 1f + 0.5f * (players - 1);
            // Health is reset after scaling so that the fight starts at the scaled maximum.
            Health = maxHealth; lastHp = Health;
            for (int i = 0; i < 4; i++) wheelHpLeft[i] = wheelHp;
            Stage = MowerStage.P1;
            Toasts.All("MOWNARCH 9000: \"GET. OFF. MY. LAWN.\"  Burn its RADIATOR GRILLE when it opens!");
            AudioManager.Play2D("alarm_beep", 0.6f, 0.03f);
            // Brain runs on this component, so StopAllCoroutines in Die ends it together with any
            // attack coroutines still running.
            StartCoroutine(Brain());
        }

        private IEnumerator Brain()
        {
            // Short pause after the start announcement before the first attack.
            yield return new WaitForSeconds(1.2f);

            // phase 1
            while (Health > maxHealth * 0.66f + 1f) yield return Attack(1);

            // ---- water-main shield ----
            Milestone = 1;
            // This stage lowers the floor to 0.33 and switches the stage to P2 before it returns,
            // so the next loop can take health further down.
            yield return ValvePhase();
            Milestone = 2; Toasts.All("MOWNARCH: \"SPRAYING SEASON IS OPEN.\"  Its WEED-KILLER TANKS glow when it vents or sprays: burn them!");
            MowerArena.Instance?.Heckle("It's fine! It's FINE! It has a warranty!");

            // phase 2
            while (Health > maxHealth * 0.33f + 1f) yield return Attack(2);

            // ---- wheel phase ----
            Milestone = 3;
            // This stage sets the floor to 0 and the stage to P3, so from here on health can reach
            // zero and Die can end the loop below.
            yield return WheelPhase();
            Milestone = 4; Toasts.All("NO WHEELS? NO PROBLEM. The Mownarch hovers on its blade! Its ENGINE is exposed!");
            MowerArena.Instance?.Heckle("Section 12: hovering mowers are NOT covenant-compliant!");

            // phase 3
            while (!Dead)
            {
                // Frenzy is set once, when health falls under 12% of max. It shortens the gap
                // between attacks, adds bombs to gnome raids and changes several visuals.
                if (!Frenzy && Health < maxHealth * 0.12f)
                {
                    Frenzy = true;
                    Toasts.All("MOWNARCH: \"MUST... MOW... MOWWWWW!\"  It's in a frenzy!");
                    MowerArena.Instance?.Heckle("Oh no. It's doing the thing. Everybody off the patio!");
                }
                yield return Attack(3);
            }
        }

        private IEnumerator Attack(int phase)
        {
            var arena = MowerArena.Instance;
            // Player positions are read once per attack. The drive at the end picks its spot from
            // this same snapshot.
            var players = BossArena.PlayerPositions();
            // With no player to aim at, it waits a moment and lets the brain try again.
            if (players.Count == 0) { yield return new WaitForSeconds(0.5f); yield break; }
            Vector3 target = players[Random.Range(0, players.Count)];
            // Pause after an attack: 1.3 s in phase 1, 1.0 s in phase 2, and 0.7 s in phase 3, or
            // 0.45 s once in frenzy.
            float gap = phase == 1 ? 1.3f : phase == 2 ? 1.0f : (Frenzy ? 0.45f : 0.7f);

            if (phase >= 2 && arena)
            {
                // Tops up helicopters only while fewer than 3 are alive in phase 2 (40% chance per
                // attack) or fewer than 4 in phase 3 (60% chance per attack).
                int want = phase == 2 ? 3 : 4;
                if (arena.AliveCopters < want && Random.value < (phase == 2 ? 0.4f : 0.6f)) SpawnCopter();
            }

            // Gives the boss up to 0.7 s to face the chosen player before the attack. TurnTo ends
            // early once the heading is within 6 degrees.
            yield return TurnTo(target, 0.7f);
            // Attack codes: 0 blade ring, 1 rock volley, 2 charge, 3 lob volley, 4 wind, 5 gas.
            // Any other code, which in practice is 6, runs the gnome raid.
            switch (NextAttack(phase))
            {
                case 0: yield return BladeAttack(phase); break;
                case 1: yield return RockVolley(target, phase); break;
                case 2: yield return Charge(target, phase); break;
                case 3: yield return LobVolley(phase); break;
                case 4: yield return WindAttack(phase); break;
                case 5: yield return GasAttack(phase); break;
                default: yield return GnomeRaid(); break;
            }

            // a moment of exposure between attacks, then it drives to a new spot
            if (Stage == MowerStage.P1 || Stage == MowerStage.P2)
            {
                // The grille window is opened locally and sent to clients with the same length,
                // 2.0 s in phase 1 and 1.6 s in phase 2. OpenGrille keeps the later deadline if a
                // window from the attack itself is still open.
                OpenGrille(phase == 1 ? 2.0f : 1.6f);
                MowerArena.Send(MowerEvent.Grille, transform.position, Vector3.zero,
                    0, phase == 1 ? 2.0f : 1.6f);
            }
            yield return new WaitForSeconds(gap);
            // Phases 1 and 2 always move to a new spot after an attack; phase 3 does so half the
            // time. Drives are time-capped at 2.8 s, or 2.2 s in phase 3.
            if (phase < 3 || Random.value < 0.5f)
                yield return DriveTo(PickSpot(players), phase == 3 ? 2.2f : 2.8f);
        }

        // Reshuffled rotation per phase: the phase's opening attacks come first, then a shuffled pool.
        private int NextAttack(int phase)
        {
            // A change of phase throws away what is left of the old deck and queues that phase's
            // opening attacks, so phase 2 always starts with lob, wind and gas.
            if (deckPhase != phase)
            {
                deck.Clear(); deckPhase = phase;
                // Opening order for each phase. For example, phase 1 plays blade, then charge,
                // then rock.
                int[] order = phase == 1 ? new[] { 0, 2, 1 } : phase == 2 ? new[] { 3, 4, 5 } : new[] { 6, 4 };
                foreach (var a in order) deck.Enqueue(a);
            }
            if (deck.Count == 0)
            {
                // Refill pools. Repeated codes make an attack more frequent within each pass:
                // phase 1 deals blade and rock twice and charge once per five attacks.
                int[] basePool = phase == 1 ? new[] { 0, 1, 2, 0, 1 }
                    : phase == 2 ? new[] { 0, 1, 2, 3, 4, 5 }
                    : new[] { 0, 0, 1, 2, 3, 4, 5, 6 };
                var pool = new List<int>(basePool);
                // Fisher-Yates shuffle, which gives every ordering of the pool an equal chance,
                // before the pool is queued.
                for (int i = pool.Count - 1; i > 0; i--)
                {
                    int j = Random.Range(0, i + 1); (pool[i], pool[j]) = (pool[j], pool[i]);
                }
                foreach (var a in pool) deck.Enqueue(a);
            }
            return deck.Dequeue();
        }

        // An open spot to drive to: away from itself and the players, and no cover in the way.
        private Vector3 PickSpot(List<Vector3> players)
        {
            Vector3 c = Center;
            // Tries 12 random points within 20 units of the arena centre. A point is accepted if
            // it is more than 6 units from the boss, at least 11 units from every player and has
            // no cover on the straight path to it. If all 12 tries fail, the boss drives to the
            // centre.
            for (int i = 0; i < 12; i++)
            {
                Vector2 d = Random.insideUnitCircle * 20f;
                Vector3 p = c + new Vector3(d.x, 0f, d.y);
                bool ok = (p - transform.position).magnitude > 6f;
                foreach (var q in players) if ((q - p).magnitude < 11f) ok = false;
                if (ok && !Blocked(transform.position, p)) return p;
            }
            return c;
        }

        // A cover piece between two points.
        private bool Blocked(Vector3 from, Vector3 to)
        {
            // Height is flattened so the cast runs level from the boss's feet height. CoverHit
            // adds the body-height offset.
            Vector3 d = to - from; d.y = 0f;
            return CoverHit(from, d.normalized, d.magnitude, out _);
        }

        // Cover along a path (sphere cast at body height); `at` is the distance to the nearest piece.
        public static bool CoverHit(Vector3 from, Vector3 dir, float dist, out float at)
        {
            // With no hit, `at` stays at the full distance, which lets callers use it as the clear
            // length either way.
            at = dist;
            // A near-zero direction can't be cast, so it is reported as no cover.
            if (dir.sqrMagnitude < 0.001f) return false;
            bool hit = false;
            // Casts a 2.6-unit sphere from 2.5 units up along every layer, ignoring triggers, and
            // keeps the nearest hit whose parent chain has a MowerCover. Hits at a distance of
            // 0.01 or less are skipped; Unity reports a distance of 0 for colliders that already
            // overlap the sphere where it starts.
            foreach (var h in Physics.SphereCastAll(from + Vector3.up * 2.5f, 2.6f, dir, dist, ~0, QueryTriggerInteraction.Ignore))
                if (h.collider.GetComponentInParent<MowerCover>() && h.distance > 0.01f && h.distance < at)
                {
                    at = h.distance; hit = true;
                }
            return hit;
        }

        private IEnumerator TurnTo(Vector3 target, float maxTime)
        {
            // HostMove does the turning by reading faceGoal. This routine only waits for it to
            // finish.
            faceGoal = target;
            float t = 0f;
            while (t < maxTime)
            {
                t += Time.deltaTime;
                Vector3 d = target - transform.position; d.y = 0f;
                // Leaves as soon as the heading is within 6 degrees of the target. A target within
                // about 0.3 units of the boss can never satisfy this, so the wait runs the full
                // maxTime.
                if (d.sqrMagnitude > 0.1f && Mathf.Abs(Mathf.DeltaAngle(yaw, Quaternion.LookRotation(d).eulerAngles.y)) < 6f) break;
                yield return null;
            }
        }

        private IEnumerator DriveTo(Vector3 goal, float maxTime)
        {
            // HostMove does the driving. Clearing faceGoal makes the boss face its direction of
            // travel.
            moveGoal = goal; moving = true; faceGoal = null;
            float t = 0f;
            // Ends on reaching within 1.5 units of the goal, on timeout, or on death. HostMove
            // itself stops moving inside 0.6 units.
            while (t < maxTime && (transform.position - goal).magnitude > 1.5f && !Dead)
            {
                t += Time.deltaTime;
                yield return null;
            }
            moving = false;
        }

        // ---------- attack 1: blade ring ----------
        private IEnumerator BladeAttack(int phase)
        {
            // Each later phase winds up faster and sends a higher second tuning value. Phase 3
            // sends two bursts.
            float tele = phase == 1 ? 1.3f : phase == 2 ? 1.1f : 0.95f;
            float spin = phase == 1 ? 15f : phase == 2 ? 17f : 19f;
            int bursts = phase == 3 ? 2 : 1;
            // The grille stays open through the wind-up and half a second past it.
            OpenGrille(tele + 0.5f);
            // The ring event is placed at floor height under the boss.
            Vector3 p = transform.position; p.y = Center.y;
            MowerArena.Send(MowerEvent.BladeRing, p, new Vector3(tele, spin, 0f), bursts, 0f);
            // Waits for the wind-up plus 0.4 s, and 0.75 s more for each extra burst. In phase 3
            // that is 0.95 + 0.4 + 0.75 = 2.1 s.
            yield return new WaitForSeconds(tele + 0.4f + (bursts - 1) * 0.75f);
        }

        // ---------- attack 2: rock volley ----------
        private IEnumerator RockVolley(Vector3 target, int phase)
        {
            // Stone count per phase: 8, 10 or 12. Stones go out 0.17 s apart, so phase 1 lasts
            // about 1.36 s.
            int n = phase == 1 ? 8 : phase == 2 ? 10 : 12;
            var players = BossArena.PlayerPositions();
            for (int i = 0; i < n; i++)
            {
                // Cycles through the players in turn, so with two players stones alternate between
                // them.
                Vector3 aim = players[i % players.Count];
                Vector2 j = Random.insideUnitCircle * 2.5f;
                Vector3 from = chuteMuzzle ? chuteMuzzle.position : transform.position + Vector3.up;
                // Each stone aims within 2.5 units of the player and 1 unit above their position.
                Vector3 to = aim + new Vector3(j.x, 1f, j.y);
                // Only the first stone sends 1 in the integer slot. The float slot is 15 in phase
                // 1 and 18 afterwards.
                MowerArena.Send(MowerEvent.RockLob, from, (to - from).normalized, i == 0 ? 1 : 0, phase == 1 ? 15f : 18f);
                yield return new WaitForSeconds(0.17f);
            }
        }

        // ---------- attack 3: charge ----------
        private IEnumerator Charge(Vector3 target, int phase)
        {
            Vector3 start = transform.position;
            Vector3 dir = target - start; dir.y = 0f;
            // If the target is almost on top of the boss, it charges straight ahead.
            if (dir.sqrMagnitude < 1f) dir = transform.forward;
            dir.Normalize();
            // past the target, shortened until the end stays inside the arena
            float Len()
            {
                // Charges 8 units past the target, clamped to 12-34 units, then shortens the run
                // in 1.5-unit steps (up to 20 times) until the end point lies inside the arena
                // radius, never below 6. A target 10 units away gives an 18-unit charge.
                float l = Mathf.Clamp((target - start).magnitude + 8f, 12f, 34f);
                Vector3 c = Center;
                for (int i = 0; i < 20 && (start + dir * l - c).magnitude > MowerArena.Instance.arenaRadius; i++) l -= 1.5f;
                return Mathf.Max(l, 6f);
            }
            float len = Len();
            bool crash = CoverHit(start, dir, len, out float wall);
            // Cover on the path cuts the run short 1.2 units before the hit, with a 2-unit
            // minimum, and marks the charge as a crash.
            if (crash) len = Mathf.Max(2f, wall - 1.2f);
            Vector3 end = start + dir * len; end.y = start.y;
            // Phase 3 charges slowest. An 18-unit charge at the phase 1 speed of 21 lasts about
            // 0.86 s.
            float speed = phase == 1 ? 21f : phase == 2 ? 25f : 17f;
            float tele = phase == 1 ? 1.1f : phase == 2 ? 1.0f : 0.9f;
            faceGoal = end;
            OpenGrille(tele);
            MowerArena.Send(MowerEvent.Charge, start, end, Mathf.RoundToInt(speed), tele);
            yield return new WaitForSeconds(tele);
            // While Charging is set, Update skips HostMove, so this loop alone places the boss
            // along the straight line.
            Charging = true;
            float t = 0f, dur = len / speed;
            while (t < dur)
            {
                t += Time.deltaTime;
                transform.position = Vector3.Lerp(start, end, Mathf.Clamp01(t / dur));
                yield return null;
            }
            Charging = false;
            // Resets the drive goal to where the charge ended, so HostMove doesn't pull the boss
            // back toward an older goal.
            moveGoal = transform.position;

            if (crash)
            {
                // The crash event is placed 3.5 units past the end point in the charge direction.
                MowerArena.Send(MowerEvent.Crash, end + dir * 3.5f, dir, 0, 0f);
                Toasts.All("CRASH! It hit a gnome! Burn the radiator while it's dazed!");
                MowerArena.Instance?.Heckle("NOT GERALD! Gerald was a GIFT!");
                // A crash stuns the boss for 2.8 s with 1.5x damage, and the grille stays open for
                // the whole stun.
                yield return Stun(2.8f, 1.5f);
            }
        }

        // ---------- attack 4: lobs ----------
        private IEnumerator LobVolley(int phase)
        {
            var players = BossArena.PlayerPositions();
            // Phase 2 fires 5 lobs and phase 3 fires 6, 0.3 s apart, then pauses 1.2 s. Phase 2
            // takes 2.7 s in all.
            int n = phase == 2 ? 5 : 6;
            for (int i = 0; i < n; i++)
            {
                Vector3 aim = players[i % players.Count];
                // The first lob lands exactly on its player. Later ones scatter up to 6 units, at
                // arena floor height.
                Vector2 j = i == 0 ? Vector2.zero : Random.insideUnitCircle * 6f;
                Vector3 target = new Vector3(aim.x + j.x, Center.y, aim.z + j.y);
                Vector3 from = muzzle ? muzzle.position + Vector3.up * 1.5f : transform.position + Vector3.up * 6f;
                MowerArena.Send(MowerEvent.Lob, from, target, 0, 1.5f);
                yield return new WaitForSeconds(0.3f);
            }
            yield return new WaitForSeconds(1.2f);
        }

        // ---------- attack 5: blower gale ----------
        private IEnumerator WindAttack(int phase)
        {
            float tele = 1.0f;
            // The gale lasts 3.6 s in phase 2 and 4.2 s in phase 3, after a 1 s wind-up.
            float dur = phase == 2 ? 3.6f : 4.2f;
            // phase 3 uses the second gale mode
            int mode = phase == 3 ? 1 : 0;
            MowerArena.Send(MowerEvent.Wind, transform.position, new Vector3(tele, 0f, 0f), mode, dur);
            float t = 0f;
            // For the whole wind-up and gale, the boss keeps facing whichever player is closest
            // each frame.
            while (t < tele + dur)
            {
                t += Time.deltaTime;
                var players = BossArena.PlayerPositions();
                Vector3 nearest = players[0];
                foreach (var q in players) if ((q - transform.position).sqrMagnitude < (nearest - transform.position).sqrMagnitude) nearest = q;
                faceGoal = nearest;
                yield return null;
            }
            // The second mode holds for 0.4 s more.
            if (mode == 1) yield return new WaitForSeconds(0.4f);
        }

        // ---------- attack 6: weed-killer fog ----------
        private IEnumerator GasAttack(int phase)
        {
            var players = BossArena.PlayerPositions();
            int n = phase == 2 ? 3 : 4;
            // An open grille is one of the conditions IsExposed checks for the tanks in phase 2,
            // so this gas attack is a window on the tanks as well.
            OpenGrille(2.3f);
            for (int i = 0; i < n; i++)
            {
                Vector3 aim = players[i % players.Count];
                Vector2 j = Random.insideUnitCircle * 3.5f;
                // Patches launch from 3 units above the left tank and land at floor height within
                // 3.5 units of a player, taking players in turn.
                Vector3 from = (tankL ? tankL.position : transform.position) + Vector3.up * 3f;
                MowerArena.Send(MowerEvent.GasPatch, from,
                    new Vector3(aim.x + j.x, Center.y, aim.z + j.y), 0, phase == 2 ? 8f : 9f);
                yield return new WaitForSeconds(0.35f);
            }
            yield return new WaitForSeconds(0.8f);
        }

        // ---------- attack 7: gnome raid (bombs around every player) ----------
        private IEnumerator GnomeRaid()
        {
            Toasts.All("GNOME RAID! Watch the sky!");
            foreach (var p in BossArena.PlayerPositions())
            {
                // Each player gets 4 bombs, or 6 in frenzy. The first lands on the player's spot
                // and the rest within 7 units. The float value grows by 0.4 per bomb: 1.5, 1.9,
                // 2.3 and so on.
                int n = Frenzy ? 6 : 4;
                for (int i = 0; i < n; i++)
                {
                    Vector2 j = i == 0 ? Vector2.zero : Random.insideUnitCircle * 7f;
                    MowerArena.Send(MowerEvent.GnomeBomb, new Vector3(p.x + j.x, Center.y, p.z + j.y),
                        Vector3.zero, 0, 1.5f + i * 0.4f);
                }
            }
            yield return new WaitForSeconds(1.2f);
        }

        // ---------- helicopter spawn (from the gnome sack) ----------
        private void SpawnCopter()
        {
            // The sequence number makes each spawn send a different integer value.
            copterSeq++;
            Vector3 from = bag ? bag.position + Vector3.up * 2f : transform.position + Vector3.up * 5f;
            MowerArena.Send(MowerEvent.CopterSpawn, from, Vector3.zero, 200 + copterSeq, Random.Range(0f, 100f));
        }

        // ---------- water-main phase ----------
        private IEnumerator ValvePhase()
        {
            // Shield1 makes the stage not Active, so Hurt ignores every hit and only the valves
            // can be damaged.
            Stage = MowerStage.Shield1;
            // Clears any grille window still open from the last attack.
            CloseGrille();
            Toasts.All("The Mownarch hides in a SPRINKLER DOME! Melt the three WATER MAINS!");
            MowerArena.Instance?.Heckle("Ha! Try getting through THAT, you lawn-trampling weirdos!");
            yield return DriveTo(Center + Vector3.forward * 2f, 6f);
            var arena = MowerArena.Instance;
            // Every valve is armed with the player-scaled valve health from Begin.
            foreach (var v in arena.valves) v.Arm(valveHp);

            // Independent countdowns. The first spawn, volley and ring come 1.5, 3.5 and 6 s into
            // the stage.
            float copterCd = 1.5f, volleyCd = 3.5f, ringCd = 6f;
            while (true)
            {
                ValveMask = 0;
                // Rebuilds the alive-valve bits every frame. When the mask reaches zero, the loop
                // ends and the stage is over.
                for (int i = 0; i < arena.valves.Length; i++) if (arena.valves[i].Alive) ValveMask |= 1 << i;
                if (ValveMask == 0) break;

                copterCd -= Time.deltaTime; volleyCd -= Time.deltaTime; ringCd -= Time.deltaTime;
                if (copterCd <= 0f)
                {
                    copterCd = 4.2f;
                    if (arena.AliveCopters < 3) SpawnCopter();
                }
                // Volleys and rings run as separate coroutines so they overlap with this loop and
                // with each other instead of pausing it.
                if (volleyCd <= 0f) { volleyCd = 3.2f; StartCoroutine(RockVolley(Vector3.zero, 1)); }
                if (ringCd <= 0f) { ringCd = 9f; StartCoroutine(BladeAttack(1)); }

                // With no player present, NearestLocalTarget returns a point ahead of the boss, so
                // it keeps its heading.
                faceGoal = NearestLocalTarget();
                yield return null;
            }

            Toasts.All("WATER'S OFF! The Mownarch is stunned - hit the radiator AND its tanks!");
            MowerArena.Instance?.Heckle("Who turned off the water?! Section 9! SECTION 9!");
            // The stage switches to P2 before the stun, so the stun window can already damage the
            // radiator and tanks. Lowering the floor to 0.33 opens the second third of the health
            // bar.
            Stage = MowerStage.P2;
            floorFraction = 0.33f;
            // A 5 s stun with 1.5x damage. It opens the grille, and the tanks are also exposed
            // while stunned.
            yield return Stun(5.0f, 1.5f);
        }

        // ---------- wheel-lock phase ----------
        private IEnumerator WheelPhase()
        {
            Stage = MowerStage.Shield2;
            CloseGrille();
            Toasts.All("ARMOUR LOCKED! It's doing doughnuts on the lawn - blow out all four WHEELS!");
            MowerArena.Instance?.Heckle("Doughnuts! On the LAWN! I'm going to need a form for this.");
            yield return DriveTo(Center, 6f);
            // Wheels are refilled here because only damage during Shield2 counts against them;
            // WeakPointHit ignores wheel hits in any other stage.
            for (int i = 0; i < 4; i++) wheelHpLeft[i] = wheelHp;
            // Spinning makes HostMove turn on the spot at 70 degrees per second instead of
            // driving. Animate spins the wheels in alternating directions while it is set.
            Spinning = true;

            float copterCd = 1.5f, volleyCd = 2.5f, ringCd = 5f;
            // Ends once WeakPointHit has cleared all four wheel bits.
            while (WheelMask != 0)
            {
                copterCd -= Time.deltaTime; volleyCd -= Time.deltaTime; ringCd -= Time.deltaTime;
                if (copterCd <= 0f) { copterCd = 4f; if (MowerArena.Instance.AliveCopters < 4) SpawnCopter(); }
                if (volleyCd <= 0f) { volleyCd = 2.8f; StartCoroutine(RockVolley(Vector3.zero, 2)); }
                if (ringCd <= 0f) { ringCd = 7.5f; StartCoroutine(BladeAttack(2)); }
                yield return null;
            }
            Spinning = false;
            Toasts.All("ALL FOUR WHEELS GONE! The hood blew off - burn the ENGINE!");
            Stage = MowerStage.P3;
            // A floor of 0 lets the remaining health reach zero.
            floorFraction = 0f;
            HoodOff = true;
            // Part 0 of the break event blows the hood off.
            MowerArena.Send(MowerEvent.Break, transform.position, Vector3.zero, 0, 0f);
            yield return Stun(5.0f, 1.5f);
        }

        private IEnumerator Stun(float seconds, float mul)
        {
            // Stun freezes HostMove and raises damage taken by the given multiplier for its
            // length. Its grille window matches the stun, so the radiator is open throughout in P1
            // and P2.
            Stunned = true; damageMul = mul; stunUntil = Time.time + seconds;
            OpenGrille(seconds);
            AudioManager.Play2D("power_on", 0.6f, 0.03f);
            yield return new WaitForSeconds(seconds);
            // The multiplier is put back to 1 at the end. If the coroutine is stopped by Die, the
            // fight is already over.
            Stunned = false; damageMul = 1f;
        }

        /// <summary>
        /// Only ever extends the window. A 1 s request while 3 s remain changes nothing.
        /// </summary>
        private void OpenGrille(float seconds) { grilleOpenUntil = Mathf.Max(grilleOpenUntil, Time.time + seconds); }
        /// <summary>
        /// Setting the deadline to zero closes the grille on the next Update, because Time.time is
        /// always past it.
        /// </summary>
        private void CloseGrille() { grilleOpenUntil = 0f; }

        /// <summary>EMP grenade fried the throttle wiring: buys a window no matter the phase.</summary>
        public void EmpHit(Vector3 at)
        {
            // Works only in an attack stage, within 16 units of the boss, and at most once every
            // 15 s.
            if (!Active || Time.time < empCooldown) return;
            if ((at - transform.position).magnitude > 16f) return;
            empCooldown = Time.time + 15f;
            OpenGrille(4.0f);
            Toasts.All("SHORT CIRCUIT! The EMP fried its wiring - hit it now!");
            // In phase 3 the grille isn't a weak point, so there the EMP adds a 2 s stun at 1.25x
            // damage instead, unless a stun is already running.
            if (Stage == MowerStage.P3 && !Stunned) StartCoroutine(Stun(2.0f, 1.25f));
        }

        public bool IsExposed(MowerWeakPoint.Kind kind, int index)
        {
            switch (kind)
            {
                // Shared rule for weak points and Glow. The radiator counts only while open in P1
                // or P2. The tanks count in P2 while the grille is open or the boss is stunned.
                // The engine counts throughout P3. A wheel counts during Shield2 while its bit is
                // still set.
                case MowerWeakPoint.Kind.Grille: return (Stage == MowerStage.P1 || Stage == MowerStage.P2) && GrilleOpen;
                case MowerWeakPoint.Kind.Tank: return Stage == MowerStage.P2 && (GrilleOpen || Stunned);
                case MowerWeakPoint.Kind.Engine: return Stage == MowerStage.P3;
                case MowerWeakPoint.Kind.Wheel: return Stage == MowerStage.Shield2 && (WheelMask & (1 << index)) != 0;
            }
            return false;
        }

        /// <summary>
        /// Body hits pass through the armour factor and any stun multiplier. At 0.1 and 1.5, a
        /// 100-point hit removes 15 health.
        /// </summary>
        public void TakeDamage(float amount) { Hurt(amount * armorFactor * damageMul); }

        public void WeakPointHit(MowerWeakPoint wp, float amount)
        {
            if (wp.kind == MowerWeakPoint.Kind.Wheel)
            {
                // Each wheel has HP; at zero it's gone (the mask says so).
                int i = wp.index;
                // Hits on a wheel outside the wheel stage, or on a wheel already gone, are
                // dropped.
                if (Stage != MowerStage.Shield2 || (WheelMask & (1 << i)) == 0) return;
                wheelHpLeft[i] -= amount; HitFlash();
                if (wheelHpLeft[i] <= 0f)
                {
                    // Health is clamped at zero so WheelFraction shows empty. Clearing the bit is
                    // what both WheelPhase and IsExposed read.
                    wheelHpLeft[i] = 0f; WheelMask &= ~(1 << i);
                    if (FirstWheelLostAt < 0f) FirstWheelLostAt = Time.time;
                    LastWheelLostAt = Time.time;
                    // Breaking part 1 + i blows off wheel i in BreakFx.
                    MowerArena.Send(MowerEvent.Break, transform.position, Vector3.zero, 1 + i, 0f);
                    int left = 0; for (int k = 0; k < 4; k++) if ((WheelMask & (1 << k)) != 0) left++;
                    // The last wheel gets no toast here, because WheelPhase announces the end of
                    // the stage.
                    if (left > 0) Toasts.All($"WHEEL DESTROYED! {left} to go!");
                }
            }
            else Hurt(amount * damageMul);
        }

        // Per-wheel HP fractions: server reads its own, clients read the synced ones.
        public float WheelFraction(int k) { return wheelHp <= 0f ? 0f : Mathf.Clamp01(wheelHpLeft[k] / wheelHp); }
        /// <summary>
        /// Clients don't track wheel health, so they show the fractions from the last health
        /// broadcast. These start at 1.
        /// </summary>
        public float WheelFractionShown(int k) { return Net.Net.IsServer ? WheelFraction(k) : clientWheelFrac[k]; }
        private void Hurt(float amount)
        {
            // Ignores damage outside the attack stages and ignores zero or negative amounts, so
            // healing can't pass through this path.
            if (!Active || amount <= 0f) return;
            // The floor clamp is what paces the fight. For example, at 6000 max in phase 1, a hit
            // that would take health from 4000 to 3500 leaves it at 3960.
            Health = Mathf.Max(maxHealth * floorFraction, Health - amount);
            HitFlash();
            // Health can only reach zero when the floor is 0, which happens after the wheel stage.
            if (Health <= 0f) Die();
        }

        private void HitFlash()
        {
            // Flashes last 0.06 s and can restart at most every 0.3 s, so rapid fire doesn't keep
            // the body lit.
            if (Time.time < flashCooldown) return;
            flashUntil = Time.time + 0.06f; flashCooldown = Time.time + 0.3f;
        }

        private void Die()
        {
            // Guards against running the death sequence twice.
            if (Dead) return;
            // Stopping all coroutines ends Brain and every attack in progress. The boss stays
            // where it is, because Update no longer moves a dead boss.
            Stage = MowerStage.Dead; Milestone = 5; StopAllCoroutines();
            Spinning = Stunned = Charging = false;
            // Sends one last State right away so clients see the Dead stage and milestone 5
            // without waiting for the next tick.
            SendState();
            MowerArena.Send(MowerEvent.Defeated, transform.position, Vector3.zero, 0, 0f);
            Toasts.All("THE MOWNARCH 9000 HAS BEEN DECOMMISSIONED! Gardenia is yours!");
            MowerArena.Instance?.Heckle("Our lawn... our beautiful, regulation-height lawn...");
            OnDefeated?.Invoke();
        }

        /// <summary>
        /// Without an arena-centre transform, the world origin is used as the centre.
        /// </summary>
        public Vector3 Center => arenaCenter ? arenaCenter.position : Vector3.zero;

        // ================= motion & animation =================

        private void Update()
        {
            float dt = Time.deltaTime;
            var arena = MowerArena.Instance;
            // During the arena intro, clients neither smooth toward the host pose nor apply yaw,
            // so the intro can position the boss itself.
            bool intro = arena && arena.IntroPlaying;

            if (Net.Net.IsServer)
            {
                // Host simulation runs only in the attack and shield stages. Asleep and Dead get
                // no movement or copter fire.
                if (Active || Shielded)
                {
                    // A charge sets the position directly, so HostMove must not fight it.
                    if (!Charging) HostMove(dt);
                    GrilleOpen = Time.time < grilleOpenUntil;

                    if (arena)
                        foreach (var c in arena.Copters)
                            if (c.ReadyToFire())
                            {
                                var players = BossArena.PlayerPositions();
                                Vector2 j = Random.insideUnitCircle * 2.5f;
                                MowerArena.Send(MowerEvent.CopterShot, players[Random.Range(0, players.Count)] + new Vector3(j.x, 1f, j.y), Vector3.zero, c.Id, 0f);
                            }
                }

                stateTimer -= dt;
                // No state is sent before Begin. After death, broadcasts keep going at the same
                // 0.12 s rate.
                if (stateTimer <= 0f && Stage != MowerStage.Asleep)
                {
                    stateTimer = 0.12f;
                    SendState();
                    // hpTimer loses 0.12 for each State broadcast. Starting from 0, it fires on
                    // the first broadcast and then every third one (0.3, 0.18, 0.06, -0.06), which
                    // works out to about every 0.36 s.
                    hpTimer -= 0.12f;
                    if (hpTimer <= 0f && Net.Net.IsMultiplayer && arena && Shielded)
                    {
                        hpTimer = 0.3f;
                        // Packs the three valve fractions into the first vector, wheels 0-2 into
                        // the second, and wheel 3 into the float. SetClientWheels unpacks the
                        // wheels in this same layout.
                        MowerArena.Send(MowerEvent.ValveHp,
                            new Vector3(arena.valves[0].Fraction, arena.valves[1].Fraction, arena.valves[2].Fraction),
                            new Vector3(WheelFraction(0), WheelFraction(1), WheelFraction(2)), 0, WheelFraction(3));
                    }
                }
            }
            else if (hasNet && !intro && !Dead)
            {
                // Clients close about 8x dt of the remaining gap each frame, which hides the gaps
                // between 0.12 s state updates.
                transform.position = Vector3.Lerp(transform.position, netPos, dt * 8f);
                yaw = Mathf.LerpAngle(yaw, netYaw, dt * 8f);
            }

            // Yaw is applied every frame on both host and clients, so yaw is the only source of
            // the boss's heading.
            if (!intro && !Dead)
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Armour collider 1 goes with the hood.
            if (armorColliders != null && armorColliders.Length > 1)
                if (armorColliders[1]) armorColliders[1].enabled = !HoodOff;

            // The water dome is visible only during Shield1, and is only toggled when its state
            // differs from that.
            if (waterDome && waterDome.activeSelf != (Stage == MowerStage.Shield1))
                waterDome.SetActive(Stage == MowerStage.Shield1);
            if (waterDome && waterDome.activeSelf) waterDome.transform.Rotate(0f, 25f * dt, 0f, Space.Self);

            // Animation runs on every machine, using the same properties that are synced.
            Animate(dt);
        }

        private void HostMove(float dt)
        {
            Vector3 c = Center;
            // While spinning, the boss turns in place at 70 degrees per second and skips both
            // driving and the arena clamp.
            if (Spinning) { yaw += dt * 70f; return; }
            // Drive speed per stage: 4.5 in phase 1 and the shields, 5.5 in phase 2, 3.2 in phase
            // 3. A stun brings it to zero.
            float speed = Stage == MowerStage.P3 ? 3.2f : Stage == MowerStage.P2 ? 5.5f : 4.5f;
            if (Stunned) speed = 0f;
            Vector3 p = transform.position;
            Vector3 to = moveGoal - p; to.y = 0f;
            Vector3 face = Vector3.zero;
            if (moving && to.magnitude > 0.6f && speed > 0f)
            {
                // Steps toward the goal, never past it. At speed 4.5 and dt 0.02, that is 0.09
                // units per frame.
                Vector3 step = to.normalized * Mathf.Min(speed * dt, to.magnitude);
                p += step;
                face = to;
            }
            else if (faceGoal.HasValue)
            {
                // When not driving, the boss turns toward faceGoal without moving.
                face = faceGoal.Value - p; face.y = 0f;
            }
            // keep it inside the lawn
            var off = p - c; off.y = 0f;
            // Pushes the boss back onto the arena circle while keeping its height above the
            // centre.
            if (off.magnitude > MowerArena.Instance.arenaRadius)
                p = c + off.normalized * MowerArena.Instance.arenaRadius + Vector3.up * (p.y - c.y);
            transform.position = p;
            if (!Stunned && face.sqrMagnitude > 0.05f)
                yaw = Mathf.MoveTowardsAngle(yaw, Quaternion.LookRotation(face).eulerAngles.y, dt * (moving ? 70f : 110f));
        }

        private void SendState()
        {
            int flags = 0;
            // Flag layout: bits 0-6 hold the booleans (bit 4 is not set here), bits 8-11 the wheel
            // mask, bits 12-14 the valve mask, and bits 16-18 the milestone. ApplyState decodes
            // the same layout.
            if (GrilleOpen) flags |= 1;
            if (Stunned) flags |= 2;
            if (Charging) flags |= 4;
            if (HoodOff) flags |= 8;
            if (Frenzy) flags |= 32;
            if (Spinning) flags |= 64;
            flags |= (WheelMask & 0xF) << 8;
            int vmask = 0;
            var arena = MowerArena.Instance;
            // The valve bits are recomputed from the arena's valves here, not taken from
            // ValveMask, so they are current outside the shield stage too.
            if (arena) for (int i = 0; i < arena.valves.Length; i++) if (arena.valves[i] && arena.valves[i].Alive) vmask |= 1 << i;
            flags |= (vmask & 0x7) << 12;
            flags |= (Milestone & 0x7) << 16;
            // value.x = boss hp, value.y = boss hp max, value.z stage
            MowerArena.Send(MowerEvent.State, new Vector3(Health, maxHealth, (float)Stage), transform.position, flags, yaw);
        }

        public void ApplyState(Vector3 a, Vector3 pos, int flags, float hostYaw)
        {
            var arena = MowerArena.Instance;
            int vmask = (flags >> 12) & 0x7;
            // Valve visibility is applied before the server check, so the host applies it too.
            if (arena)
                for (int i = 0; i < arena.valves.Length; i++)
                    if (arena.valves[i]) arena.valves[i].SetActive((vmask & (1 << i)) != 0);

            // The host owns all other state, so it keeps its own values.
            if (Net.Net.IsServer) return;
            Health = a.x; maxHealth = a.y; Stage = (MowerStage)Mathf.RoundToInt(a.z);
            GrilleOpen = (flags & 1) != 0; Stunned = (flags & 2) != 0; Charging = (flags & 4) != 0;
            HoodOff = (flags & 8) != 0; Frenzy = (flags & 32) != 0; Spinning = (flags & 64) != 0;
            int wmask = (flags >> 8) & 0xF;
            // A wheel bit that has just cleared stamps the loss times on the client, the same way
            // WeakPointHit does on the host.
            for (int i = 0; i < 4; i++)
                if ((WheelMask & (1 << i)) != 0 && (wmask & (1 << i)) == 0)
                { if (FirstWheelLostAt < 0f) FirstWheelLostAt = Time.time; LastWheelLostAt = Time.time; }
            WheelMask = wmask; ValveMask = vmask; Milestone = (flags >> 16) & 0x7;
            // hasNet stays false until the first state arrives, so clients don't lerp toward a
            // zero position before then.
            netPos = pos; netYaw = hostYaw; hasNet = true;
            // A health drop of more than half a point since the last state triggers the hit flash
            // on clients, because they never run Hurt.
            if (Health < lastHp - 0.5f) HitFlash();
            lastHp = Health;
        }

        public void SetClientWheels(Vector3 abc, float d) { clientWheelFrac[0] = abc.x; clientWheelFrac[1] = abc.y; clientWheelFrac[2] = abc.z; clientWheelFrac[3] = d; }
        private float[] clientWheelFrac = { 1f, 1f, 1f, 1f };

        public void Pose(float shL, float elL, float shR, float elR, float hold, float shLzz = 0f, float shRzz = 0f)
        { shLx = shL; elLx = elL; shRx = shR; elRx = elR; shLz = shLzz; shRz = shRzz; poseUntil = Time.time + hold; }

        public void AimChute(Vector3 dir)
        {
            if (!chute) return;
            Vector3 local = transform.InverseTransformDirection(dir); local.y = 0f;
            // Converts the world direction into the boss's local frame and takes atan2(-z, x) as
            // the chute's yaw, clamped to ±70 degrees. A direction straight to the local right
            // gives 0.
            chuteYawGoal = Mathf.Clamp(Mathf.Atan2(-local.z, local.x) * Mathf.Rad2Deg, -70f, 70f);
        }

        /// <summary>
        /// Starts a ramp from 0 to 1 that lasts `seconds`.
        /// </summary>
        public void SpinUp(float seconds) { spinUpStart = Time.time; spinUpUntil = Time.time + seconds; }
        private float spinUpUntil, spinUpStart;
        /// <summary>
        /// Linear progress through the spin-up window, and 0 outside it. SpinUp(2) called at time
        /// 10 reads 0.5 at time 11. The 0.1 minimum guards against a zero-length window.
        /// </summary>
        public float SpinUpAmount => Time.time < spinUpUntil ? Mathf.Clamp01((Time.time - spinUpStart) / Mathf.Max(0.1f, spinUpUntil - spinUpStart)) : 0f;

        private void Animate(float dt)
        {
            bool dead = Dead;

            // movement speed (local forward projection of actual travel)
            Vector3 delta = transform.position - lastPos;
            lastPos = transform.position;
            // Forward speed comes from how far the transform actually moved this frame, so it
            // works the same for host moves, charges and client smoothing. It is then smoothed at
            // a rate of 6 per second.
            float fwd = dt > 0f ? Vector3.Dot(delta, transform.forward) / dt : 0f;
            speedNow = Mathf.Lerp(speedNow, fwd, dt * 6f);
            // The engine loop is created lazily once the fight has started, on every machine.
            if (!engineHum && !dead && Stage != MowerStage.Asleep)
            {
                engineHum = AudioManager.CreateLoop("mower_loop", transform, 0.55f, true);
                if (engineHum) { engineHum.minDistance = 6f; engineHum.maxDistance = 90f; engineHum.Play(); }
            }
            if (engineHum)
            {
                if (dead) { Destroy(engineHum.gameObject); engineHum = null; }
                else engineHum.pitch = Mathf.Lerp(engineHum.pitch,
                    Charging ? 1.4f : Stunned ? 0.55f : Frenzy ? 1.25f : 0.8f + Mathf.Min(0.3f, Mathf.Abs(speedNow) * 0.05f) + SpinUpAmount * 0.4f, dt * 4f);
            }
            if (dead) return;

            // wheels: each spins at its own radius and stops once gone
            for (int i = 0; i < wheels.Length; i++)
                if (wheels[i] && !wheelGone[i])
                {
                    // Turns linear speed into degrees per second for this wheel's radius. At 4.5
                    // units per second on a 2-unit wheel, that is about 129 degrees per second.
                    // The 0.5 minimum avoids dividing by a tiny radius.
                    float rpm = speedNow / Mathf.Max(0.5f, wheelRadius[i]) * Mathf.Rad2Deg;
                    // While spinning in place, even-indexed wheels turn forward and odd-indexed
                    // wheels turn backward at 260 degrees per second.
                    if (Spinning) rpm = (i % 2 == 0 ? 1 : -1) * 260f;
                    wheels[i].Rotate(rpm * dt, 0f, 0f, Space.Self);
                }

            // spin-up winds the blade up before an attack
            float sp = SpinUpAmount;
            // Spin rates ease toward their targets instead of jumping. The blade also speeds up
            // with the spin-up amount, by up to 1400 degrees per second, and runs at its top rate
            // throughout phase 3.
            reelSpin = Mathf.Lerp(reelSpin, Charging ? 900f : Stunned ? 60f : 280f, dt * 3f);
            if (reel) reel.Rotate(reelSpin * dt, 0f, 0f, Space.Self);
            bladeSpin = Mathf.Lerp(bladeSpin, Stage == MowerStage.P3 ? 1100f : Stunned ? 40f : 220f + sp * 1400f, dt * 4f);
            if (blade) blade.Rotate(0f, bladeSpin * dt, 0f, Space.Self);
            if (fan) fan.Rotate(900f * dt, 0f, 0f, Space.Self);
            if (sprinkler) sprinkler.Rotate(0f, (Shielded ? 300f : 70f) * dt, 0f, Space.Self);
            if (trimmerTeeth) trimmerTeeth.localPosition = new Vector3(0f, 0f, Mathf.Sin(Time.time * (Charging ? 40f : 9f)) * (Charging ? 0.2f : 0.06f));
            pistonT += dt * (6f + Mathf.Abs(speedNow) * 2f + (Frenzy ? 10f : 0f));
            if (pistons != null)
                for (int i = 0; i < pistons.Length; i++)
                    if (pistons[i]) pistons[i].localPosition = new Vector3(0f, Mathf.Max(0f, Mathf.Sin(pistonT + i * 1.57f)) * 0.35f, 0f);
            if (grilleShutter)
            {
                // the grille shutter lifts while the grille is open, unless the hood is off
                Vector3 rest = shutterRest + ((GrilleOpen && !HoodOff) ? Vector3.up * 1.35f : Vector3.zero);
                grilleShutter.localPosition = Vector3.MoveTowards(grilleShutter.localPosition, rest, dt * 6f);
            }
            // With the hood off, the engine slowly rises 1.5 units to sit exposed.
            if (engine) engine.localPosition = Vector3.MoveTowards(engine.localPosition, engineRest + (HoodOff ? Vector3.up * 1.5f : Vector3.zero), dt * 1.5f);

            // chassis height (missing wheels = the deck drops) and the bob
            int alive = 0; for (int i = 0; i < 4; i++) if (!wheelGone[i]) alive++;
            // The deck drops 0.1 units per lost wheel and 0.3 with none left. Three lost and four
            // lost therefore give the same height, and the bob tells them apart.
            float targetDrop = alive == 0 ? 0.3f : (4 - alive) * 0.1f;
            chassisDrop = Mathf.MoveTowards(chassisDrop, targetDrop, dt * 2f);
            bobT += dt;
            if (visual)
            {
                // With no wheels, the body slowly hovers up and down by 0.15 units. Otherwise it
                // bounces lightly, scaled by speed up to 3 units per second.
                float bob = alive == 0 ? Mathf.Sin(bobT * 3f) * 0.15f : Mathf.Sin(bobT * 11f) * 0.03f * Mathf.Clamp01(Mathf.Abs(speedNow) / 3f);
                float shake = (Charging ? 0.05f : 0f) + (Frenzy ? 0.06f : 0f);
                visual.localPosition = visualRest + Vector3.down * chassisDrop + Vector3.up * bob + Random.insideUnitSphere * shake;
                float jitter = Stunned ? Mathf.Sin(Time.time * 14f) * 2.5f : 0f;
                float pitch = Mathf.Clamp(-speedNow * 0.25f, -4f, 4f);   // accelerating: the deck rocks back
                visual.localRotation = Quaternion.Euler(pitch, 0f, jitter);
            }

            // ---- face the nearest player with the upper body ----
            Vector3 aimAt = NearestLocalTarget();
            Vector3 localT = transform.InverseTransformPoint(aimAt);
            // Torso yaw toward the nearest player comes from the player's local x and z, clamped
            // to ±60 degrees. While stunned, the torso sways instead.
            float targetTorso = Stunned ? Mathf.Sin(Time.time * 2f) * 25f : Mathf.Clamp(Mathf.Atan2(localT.x, localT.z) * Mathf.Rad2Deg, -60f, 60f);
            torsoYaw = Mathf.LerpAngle(torsoYaw, targetTorso, dt * 3f);
            if (torso) torso.localRotation = restRot[4] * Quaternion.Euler(0f, torsoYaw, 0f);
            // Head pitch aims from a point 8 units up toward the target and is clamped from -10 to
            // 30 degrees. While stunned, the head droops to 25 degrees and wobbles.
            float targetHeadPitch = Stunned ? 25f : Mathf.Clamp(-Mathf.Atan2(localT.y - 8f, new Vector2(localT.x, localT.z).magnitude) * Mathf.Rad2Deg, -10f, 30f);
            headPitch = Mathf.Lerp(headPitch, targetHeadPitch, dt * 4f);
            if (head) head.localRotation = restRot[5] * Quaternion.Euler(headPitch, 0f, Stunned ? Mathf.Sin(Time.time * 9f) * 8f : 0f);

            // arms: swinging idle, or a held pose for its moment
            bool posed = Time.time < poseUntil;
            float idle = Mathf.Sin(Time.time * 1.6f) * 6f;
            float tL = posed ? shLx : (Stunned ? 30f : idle);
            float eL = posed ? elLx : 0f;
            float tR = posed ? shRx : (Stunned ? 30f : -idle);
            float eR = posed ? elRx : 0f;
            float lL = posed ? shLz : 0f, lR = posed ? shRz : 0f;
            // A charge overrides the left arm whatever pose is held.
            if (Charging) { tL = -38f; eL = 12f; }
            RotRig(0, Quaternion.Euler(tL, 0f, lL), dt);
            RotRig(1, Quaternion.Euler(eL, 0f, 0f), dt);
            RotRig(2, Quaternion.Euler(tR, 0f, lR), dt);
            RotRig(3, Quaternion.Euler(eR, 0f, 0f), dt);

            // chute pans toward its aim; exhaust stacks puff smoke
            if (chute)
                chute.localRotation = Quaternion.Slerp(chute.localRotation, chuteRest * Quaternion.Euler(0f, chuteYawGoal, 0f), dt * 6f);
            // Smoke puffs come faster in frenzy (every 0.12 s) and when stunned (every 0.18 s)
            // than normally (every 0.32 s). They turn dark once in frenzy or with the hood off.
            smokeTimer -= dt;
            if (smokeTimer <= 0f)
            {
                smokeTimer = Frenzy ? 0.12f : Stunned ? 0.18f : 0.32f;
                var col = Frenzy || HoodOff ? new Color(0.18f, 0.17f, 0.18f) : new Color(0.75f, 0.75f, 0.78f);
                if (smokeL) MowerAttacks.Puff(smokeL.position, 0.5f, col, 3.5f);
                if (smokeR) MowerAttacks.Puff(smokeR.position, 0.5f, col, 3.5f);
            }

            glow.Update(this);
        }

        private void RotRig(int k, Quaternion q, float dt)
        {
            if (!rigs[k]) return;
            // Each rig moves toward its rest rotation times the requested offset at a rate of 5
            // per second, so pose changes blend in.
            rigs[k].localRotation = Quaternion.Slerp(rigs[k].localRotation, restRot[k] * q, dt * 5f);
        }

        private float smokeTimer;
        private Vector3 NearestLocalTarget()
        {
            var players = BossArena.PlayerPositions();
            // With no players, returns a point 10 units ahead, which leaves the boss's heading and
            // upper body as they are.
            if (players.Count == 0) return transform.position + transform.forward * 10f;
            Vector3 best = players[0];
            foreach (var p in players) if ((p - transform.position).sqrMagnitude < (best - transform.position).sqrMagnitude) best = p;
            // Raised 1.2 units so the upper body aims at the player's body instead of their feet.
            return best + Vector3.up * 1.2f;
        }

        // ---------- cosmetic events ----------
        public void VentFx(float seconds) { StartCoroutine(Vent(seconds)); }

        private IEnumerator Vent(float seconds)
        {
            float t = 0f;
            // Puffs steam from in front of the grille every 0.12 s until the time runs out or the
            // boss dies.
            while (t < seconds && !Dead)
            {
                t += 0.12f;
                if (grilleCore)
                    MowerAttacks.Puff(grilleCore.position + transform.forward * 0.8f + Random.insideUnitSphere * 0.6f,
                        0.6f, new Color(0.92f, 0.92f, 0.95f), 2.2f);
                yield return new WaitForSeconds(0.12f);
            }
        }

        public void CrashFx()
        {
            // Rumble, then six dust puffs about 7 units in front of the boss.
            Core.Rumble.Pulse(0.7f, 1.0f, 0.3f);
            for (int i = 0; i < 6; i++)
                MowerAttacks.Puff(transform.position + transform.forward * 7f + Random.insideUnitSphere * 2f + Vector3.up * 2f,
                    1.2f, new Color(0.6f, 0.55f, 0.45f), 2f);
        }

        /// <summary>Part 0 blows the hood off; parts 1-4 blow out a wheel.</summary>
        public void BreakFx(int part)
        {
            if (part == 0)
            {
                // Sets HoodOff locally, so clients hide the armour collider even before the next
                // State arrives.
                HoodOff = true;
                if (hood) StartCoroutine(FlyOff(hood, transform.forward * 4f + Vector3.up * 16f, new Vector3(300f, 40f, 120f), true));
                MowerAttacks.Explosion(engine ? engine.position + Vector3.up : transform.position + Vector3.up * 4f, 3.5f, 0f, null);
            }
            else
            {
                int i = part - 1;
                // Parts outside 1-4 and wheels already gone are ignored, so a repeated break event
                // can't blow the same wheel off twice.
                if (i < 0 || i >= 4 || wheelGone[i]) return;
                // Clears the wheel bit here as well, so the mask is already right on a machine
                // that only receives the event.
                wheelGone[i] = true; WheelMask &= ~(1 << i);
                if (wheels[i])
                {
                    MowerAttacks.Explosion(wheels[i].position, 3f, 0f, null);
                    StartCoroutine(FlyOff(wheels[i], (wheels[i].position - transform.position).normalized * 9f + Vector3.up * 9f,
                        new Vector3(0f, 0f, 400f), true));
                }
            }
        }

        private IEnumerator FlyOff(Transform part, Vector3 vel, Vector3 spin, bool hide)
        {
            // Disables the weak point carried by the flying part so it can't be hit in flight.
            var holder = part.GetComponentInChildren<MowerWeakPoint>();
            if (holder) holder.gameObject.SetActive(false);
            // Detaching with worldPositionStays keeps the part where it was while it leaves the
            // boss's motion.
            part.SetParent(null, true);
            float t = 0f, ground = Center.y + 0.6f;
            bool landed = false;
            // Simple ballistic flight at 16 units per second squared. It ends when the part falls
            // below 0.6 units above the arena floor, after 2.6 s, or if the part is destroyed.
            while (t < 2.6f && part && !landed)
            {
                t += Time.deltaTime;
                vel += Vector3.down * 16f * Time.deltaTime;
                part.position += vel * Time.deltaTime;
                part.Rotate(spin * Time.deltaTime, Space.Self);
                if (vel.y < 0f && part.position.y < ground)
                {
                    part.position = new Vector3(part.position.x, ground, part.position.z);
                    landed = true;
                }
                yield return null;
            }
            if (part)
            {
                MowerAttacks.Puff(part.position, 2f, new Color(0.4f, 0.38f, 0.36f), 1f);
                AudioManager.PlayLocal("impact_ceramic", part.position, 0.7f, 60f);
                // Parts flagged to hide are removed after landing. The head is thrown with hide
                // off and stays on the lawn.
                if (hide) Destroy(part.gameObject);
            }
        }

        /// <summary>Death show: explosions, parts fly off, the body slumps, one last boom.</summary>
        public void PlayDeath() { Stage = MowerStage.Dead; StartCoroutine(DeathShow()); }

        private IEnumerator DeathShow()
        {
            // Every weak point under the boss is disabled first, so nothing can be hit during the
            // show.
            foreach (var wp in GetComponentsInChildren<MowerWeakPoint>()) wp.gameObject.SetActive(false);

            // Sixteen blasts 0.17 s apart, about 2.7 s in all. The head, both tanks and the
            // trimmer are thrown off at blasts 4, 7, 8 and 10.
            for (int i = 0; i < 16; i++)
            {
                MowerAttacks.Explosion(transform.position + Vector3.up * 4f + Random.insideUnitSphere * 4f, 2.6f, 0f, null);
                Core.Rumble.Pulse(0.6f, 1.0f, 0.15f);
                if (i == 4 && head) StartCoroutine(FlyOff(head, Vector3.up * 18f + transform.right * 3f, new Vector3(200f, 300f, 0f), false));
                if (i == 7 && tankL) StartCoroutine(FlyOff(tankL, Vector3.up * 12f - transform.right * 7f, new Vector3(0f, 0f, 300f), true));
                if (i == 8 && tankR) StartCoroutine(FlyOff(tankR, Vector3.up * 12f + transform.right * 7f, new Vector3(0f, 0f, -300f), true));
                if (i == 10 && trimmer) StartCoroutine(FlyOff(trimmer, Vector3.up * 10f - transform.right * 6f + transform.forward * 4f, new Vector3(300f, 0f, 0f), true));
                yield return new WaitForSeconds(0.17f);
            }
            // the body slumps onto the grass and just... stops
            float t = 0f;
            var from = visual ? visual.localRotation : Quaternion.identity;
            Vector3 fromPos = visual ? visual.localPosition : Vector3.zero;
            // Tilts and lowers the body 0.75 units below its rest height over 1.2 s.
            while (t < 1.2f)
            {
                t += Time.deltaTime;
                if (visual)
                {
                    visual.localRotation = Quaternion.Slerp(from, Quaternion.Euler(4f, 0f, -5f), t / 1.2f);
                    visual.localPosition = Vector3.Lerp(fromPos, visualRest + Vector3.down * 0.75f, t / 1.2f);
                }
                yield return null;
            }
            MowerAttacks.Explosion(transform.position + Vector3.up * 3f, 7f, 0f, null);
            // Clearing the glow stops its per-frame updates, so the wreck keeps the model's own
            // materials.
            glow.Clear();
            // thin smoke forever
            float smoke = 0f;
            // Smoke keeps coming every 0.35 s for as long as this component exists.
            while (true)
            {
                smoke -= Time.deltaTime;
                if (smoke <= 0f) { smoke = 0.35f; MowerAttacks.Puff(transform.position + Vector3.up * 4f + Random.insideUnitSphere, 0.9f, new Color(0.2f, 0.2f, 0.22f), 4f); }
                yield return null;
            }
        }

        // ---------- emission glow (weak points read bright) ----------
        private class Glow
        {
            /// <summary>
            /// Slots hold one entry per renderer per material index, so property blocks can be set
            /// for each submesh.
            /// </summary>
            private readonly List<Slot> slots = new List<Slot>();
            private struct Slot { public Renderer r; public int idx; public int group; public bool em; }
            private readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            /// <summary>
            /// An empty block. Applying it removes any override from that material slot.
            /// </summary>
            private readonly MaterialPropertyBlock none = new MaterialPropertyBlock();
            private bool cleared;

            public Glow(MowerBoss b)
            {
                // Glow groups: 1 radiator, 2 tanks, 3 engine, 9 eye, 4-7 the four wheels, and 0
                // for all other body parts.
                var targets = new List<(Transform t, int g)> {
                    (b.grilleCore, 1), (b.tankL, 2), (b.tankR, 2), (b.engine, 3), (b.eye, 9) };
                for (int i = 0; i < 4; i++)
                    if (b.wheelPoints != null && i < b.wheelPoints.Length && b.wheelPoints[i] && b.wheelPoints[i].glowTarget)
                        targets.Add((b.wheelPoints[i].glowTarget, 4 + i));

                // Each renderer joins only the first group it is found under. Anything still left
                // under visual afterward becomes group 0.
                var done = new HashSet<Renderer>();
                foreach (var (t, g) in targets)
                {
                    if (!t) continue;
                    foreach (var r in t.GetComponentsInChildren<Renderer>())
                    {
                        if (!done.Add(r)) continue;
                        Add(r, g);
                    }
                }
                // everything else is the painted metal: it only lights up with the hit flash
                if (b.visual)
                    foreach (var r in b.visual.GetComponentsInChildren<Renderer>())
                        if (done.Add(r)) Add(r, 0);
            }

            private void Add(Renderer r, int g)
            {
                var mats = r.sharedMaterials;
                for (int k = 0; k < mats.Length; k++)
                    slots.Add(new Slot { r = r, idx = k, group = g,
                        em = mats[k] && mats[k].name.StartsWith("EM_") });
            }

            /// <summary>Strip every override, back to the model's own materials.</summary>
            public void Clear()
            {
                foreach (var s in slots) if (s.r) s.r.SetPropertyBlock(none, s.idx);
                // Clear also stops Update for good, so the overrides stay removed.
                cleared = true;
            }

            public void Update(MowerBoss b)
            {
                if (cleared) return;
                // The hit flash lasts for the window that HitFlash set and outranks every other
                // colour.
                bool hurtFlash = Time.time < b.flashUntil;
                // Shared pulse from 0 to 1 at 9 rad per second, used to throb every exposed part.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 9f);
                // Each weak point gets a bright throbbing colour while IsExposed says it is open,
                // and a dim steady one otherwise.
                Color hot = b.IsExposed(MowerWeakPoint.Kind.Grille, 0) ? new Color(2.6f, 1.1f, 0.15f) * (0.8f + pulse * 0.9f) : new Color(0.35f, 0.12f, 0.02f);
                Color tanksCol = b.IsExposed(MowerWeakPoint.Kind.Tank, 0) ? new Color(0.8f, 2.6f, 0.3f) * (0.7f + pulse) : new Color(0.25f, 0.6f, 0.08f);
                Color eng = b.HoodOff ? new Color(2.8f, 1.2f, 0.2f) * (0.8f + pulse * 0.9f) : new Color(0.5f, 0.2f, 0.03f);
                // The eye blinks between two colours six times a second while stunned, pulses red
                // in frenzy, and otherwise glows a steady red.
                Color eye = b.Stunned
                    ? (Mathf.Repeat(Time.time * 6f, 1f) > 0.5f ? new Color(2f, 1.8f, 0.2f) : new Color(0.2f, 0.18f, 0.02f))
                    : (b.Frenzy ? new Color(3f, 0.2f, 0.1f) * (0.6f + pulse) : new Color(2.4f, 0.3f, 0.15f));

                foreach (var s in slots)
                {
                    if (!s.r) continue;
                    Color? c = null;
                    // The flash colours every slot, group 0 included. This is the only time
                    // group-0 parts glow.
                    if (hurtFlash) c = new Color(0.55f, 0.2f, 0.06f);
                    else if (s.group == 1 && s.em) c = hot;
                    else if (s.group == 2 && s.em) c = tanksCol;
                    else if (s.group == 3 && s.em) c = eng;
                    else if (s.group == 9 && s.em) c = eye;
                    else if (s.group >= 4 && s.group <= 7)
                    {
                        int k = s.group - 4;
                        if (b.IsExposed(MowerWeakPoint.Kind.Wheel, k))
                            c = new Color(1.6f, 1.2f, 0.1f) * (0.4f + pulse);
                    }

                    if (c.HasValue)
                    {
                        s.r.GetPropertyBlock(mpb, s.idx);
                        mpb.SetColor("_EmissionColor", c.Value);
                        s.r.SetPropertyBlock(mpb, s.idx);
                    }
                    else s.r.SetPropertyBlock(none, s.idx);
                }
            }
        }
    }
}
