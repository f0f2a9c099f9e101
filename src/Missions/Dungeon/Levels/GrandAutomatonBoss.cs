/*
 * Runs a clock-driven boss fight in which an hour hand circles a twelve-hour face, and the quarter
 * it sits in picks the next attack and the lit lamp. The server advances the hand, broadcasts
 * hours and rate every half second, and clients ease toward those values. Players jam gear brakes
 * near each brake's hour, and two live jams stall the boss, opening a vulnerable window for
 * stallSeconds, after which Brain plays a rewind. Jam, stall and pose events go through DungeonNet
 * to OnCustom, while StateFlags and ApplyFlags carry the vulnerable and stalled bits. Animate
 * poses the model from this local state until Collapse takes over on defeat. PendulumBlade
 * separately swings a blade on a sine and hurts the local player inside its box.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using Unity.Netcode;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// THE CLOCKWORK CITADEL'S CORE — a clock-driven boss fight.
    /// Its armour is solid plate: invulnerable while its clockwork is wound. Watch its clock
    /// (an arena clock with four sectors and a label naming the next move) and strike its
    /// great gears when the hand reaches their hour — striking a gear jams it for a while; jam two and its
    /// mainspring stalls, its back plate springs open, and you have a real window.
    /// Replicated: the clock is server-authoritative (clock, jams and stall sync by event,
    /// state flags for late joiners; clients follow the clock smoothly).
    /// </summary>
    public class GrandAutomatonBoss : DungeonBoss
    {
        /// <summary>
        /// Awake gives each brake its array index and a back reference; that index also addresses
        /// hostJam, which has eight slots, so brake indices must stay below eight.
        /// </summary>
        public GearBrake[] brakes;

        /// <summary>
        /// Update sets the hand to -hours × 30 degrees, so one hour is 30 degrees and 3 o'clock is
        /// -90.
        /// </summary>
        [Tooltip("The arena clock's hand (turns about its local Z; 0 = XII)")]
        public Transform clockHand;
        /// <summary>
        /// Lamp i takes SectorColors[i]; the lamp matching Sector gets its colour ×2.6 as emission
        /// and the rest ×0.15.
        /// </summary>
        [Tooltip("One per quarter: XII-III, III-VI, VI-IX, IX-XII")]
        public Renderer[] sectorLamps;
        public Light sectorLight;
        public TextMesh nextLabel;

        [Tooltip("Clockwork soldiers parked (active, dormant) in the hall's alcoves; WIND-UP calls them in")]
        public List<DungeonEnemy> soldiers = new List<DungeonEnemy>();
        /// <summary>
        /// Seconds per full revolution, one entry per phase; HourRate turns it into hours per
        /// second, e.g. 12/48 = 0.25, so each three-hour sector lasts 12 s in phase 1 and 8 s in
        /// phase 2.
        /// </summary>
        public float[] revolutionSeconds = { 48f, 32f, 26f };
        /// <summary>
        /// Seconds a jammed brake stays jammed, chosen per phase the same way as revolutionSeconds.
        /// </summary>
        public float[] jamSeconds = { 16f, 12f, 10f };
        public float stallSeconds = 8f;
        /// <summary>
        /// TryJamServer adds 0.35 to this, so with 1.1 a strike counts within 1.45 hours (43.5
        /// degrees) of the brake's hour.
        /// </summary>
        [Tooltip("Hours either side of a brake's hour while it can be thrown")]
        public float window = 1.1f;
        public float moveSpeed = 2.6f;
        /// <summary>
        /// 10.4 hours falls in sector 3 (10.4 / 3 = 3.47), so the hand opens on WIND-UP.
        /// </summary>
        public float startHours = 10.4f;

        /// <summary>
        /// Order matches Sector's values and the switch in Brain: 0 HAMMER, 1 GEARS, 2 STEAM, 3
        /// WIND-UP.
        /// </summary>
        public static readonly string[] SectorNames = { "HAMMER", "GEARS", "STEAM", "WIND-UP" };
        public static readonly Color[] SectorColors =
            { new Color(1f, 0.32f, 0.2f), new Color(1f, 0.75f, 0.2f), new Color(0.6f, 0.85f, 1f), new Color(0.75f, 0.45f, 1f) };

        /// <summary>
        /// Custom event kinds decoded by OnCustom; the trailing notes give each payload's fields.
        /// </summary>
        public const byte EvClock = 101;         // a=(hours,rate)
        public const byte EvJam = 102;           // a=pos, i=brake index (-1 = all jams cleared), f=secs
        public const byte EvStall = 103;         // f=secs
        public const byte EvAnim = 104;          // i=anim, f=duration (seconds)

        private float hours;
        private float rate;
        /// <summary>
        /// Server-side Time.time at which each brake's jam ends; a brake counts as jammed while
        /// Time.time is below it, and zero frees it.
        /// </summary>
        private readonly float[] hostJam = new float[8];
        /// <summary>
        /// Next time the server broadcasts the clock; DebugSetHours zeroes it to force a send on
        /// the next Update.
        /// </summary>
        private float clockSendAt;
        /// <summary>
        /// End times rather than flags, so Vulnerable and Stalled lapse by themselves once
        /// Time.time passes them.
        /// </summary>
        private float exposedUntil, stalledUntil;
        private float rewindUntil;
        /// <summary>
        /// Starts at -1, which Sector can't return, so the first Update refreshes lamps, label and
        /// light.
        /// </summary>
        private int lampSector = -1;

        private Transform torso, backPlate, key, armR, armL, mainspring;
        private Quaternion torso0, back0, armR0, armL0;
        private Vector3 visual0;
        /// <summary>
        /// Current limb pose: -1 idle, 0 to 3 set by the Hammer, Gears, Steam and WindUp events.
        /// </summary>
        private int anim = -1;
        private float animT, animDur;
        /// <summary>
        /// wasStalled lets Brain play the rewind once after a stall; collapsing stops Animate so
        /// Collapse owns the transforms.
        /// </summary>
        private bool wasStalled, collapsing;

        public override bool Vulnerable => Time.time < exposedUntil;
        public bool Stalled => Time.time < stalledUntil;
        public float Hours => hours;
        /// <summary>
        /// hours is kept in [0, 12), so this yields 0 to 3; e.g. 7.5 hours → 2.5 → sector 2
        /// (STEAM).
        /// </summary>
        public int Sector => Mathf.FloorToInt(Mathf.Repeat(hours, 12f) / 3f) % 4;
        private float HourRate => 12f / revolutionSeconds[Mathf.Clamp(Phase - 1, 0, revolutionSeconds.Length - 1)];
        private float JamFor => jamSeconds[Mathf.Clamp(Phase - 1, 0, jamSeconds.Length - 1)];

        /// <summary>
        /// Compares in degrees so DeltaAngle handles the wrap past XII: hours 11.5 against hour 0
        /// gives 15 degrees, 0.5 hours. A negative slack means use window.
        /// </summary>
        public bool HandNear(int hour, float slack = -1f)
        {
            if (slack < 0) slack = window;
            return Mathf.Abs(Mathf.DeltaAngle(hours * 30f, hour * 30f)) / 30f <= slack;
        }

        protected override void Awake()
        {
            base.Awake();
            // Assigns rather than adds, so this boss's OnCustom replaces any earlier handler on
            // DungeonDirector.
            DungeonDirector.CustomEvent = OnCustom;
            hours = startHours;
            for (int i = 0; i < brakes.Length; i++)
                if (brakes[i]) { brakes[i].index = i; brakes[i].boss = this; }
            // Missing parts come back null, and every later use checks before touching them.
            torso = Find("Torso");
            backPlate = Find("BackPlate");
            key = Find("Key");
            armR = Find("ArmR");
            armL = Find("ArmL");
            mainspring = Find("Mainspring");
            // Rest rotations and position are captured so Animate's poses are offsets from the
            // modelled pose.
            if (torso) torso0 = torso.localRotation;
            if (backPlate) back0 = backPlate.localRotation;
            if (armR) armR0 = armR.localRotation;
            if (armL) armL0 = armL.localRotation;
            if (visual) visual0 = visual.localPosition;
        }

        /// <summary>
        /// Searches the whole visual hierarchy, inactive objects included, and returns the first
        /// name match, or null without a visual.
        /// </summary>
        private Transform Find(string n)
        {
            if (!visual) return null;
            foreach (var t in visual.GetComponentsInChildren<Transform>(true))
                if (t.name == n) return t;
            return null;
        }

        /// <summary>
        /// Bit 1 means vulnerable, bit 2 stalled; ApplyFlags reads the same bits.
        /// </summary>
        protected override int StateFlags() => (Vulnerable ? 1 : 0) | (Stalled ? 2 : 0);
        protected override void ApplyFlags(int flags)
        {
            // The flags carry no end time, so a set flag keeps a short window 0.3 s ahead. A longer
            // local window from EvStall is left as is.
            if ((flags & 1) != 0) exposedUntil = Mathf.Max(exposedUntil, Time.time + 0.3f);
            if ((flags & 2) != 0) stalledUntil = Mathf.Max(stalledUntil, Time.time + 0.3f);
        }

        protected override void Update()
        {
            base.Update();
            // Every peer advances the hand locally with the current rate, so clients move smoothly
            // between broadcasts; a stall freezes it.
            if (Active && !Dead && !Stalled) hours = Mathf.Repeat(hours + rate * Time.deltaTime, 12f);
            if (Net.Net.IsServer && Active && !Dead)
            {
                // Only the server derives rate from the phase; clients take it from EvClock.
                rate = Stalled ? 0f : HourRate;
                if (Time.time >= clockSendAt)
                {
                    // Broadcasts twice a second; clients correct drift in OnCustom.
                    clockSendAt = Time.time + 0.5f;
                    DungeonNet.Send(EvClock, new Vector3(hours, rate), Vector3.zero);
                }
            }

            // The clock face: the hand sweeps, lamps light the NEXT window.
            if (clockHand) clockHand.localRotation = Quaternion.Euler(0f, 0f, -hours * 30f);
            int s = Sector;
            // Lamps, label and light are rebuilt only when the sector changes, which also plays
            // the tick.
            if (s != lampSector && sectorLamps != null)
            {
                lampSector = s;
                for (int i = 0; i < sectorLamps.Length; i++)
                {
                    if (!sectorLamps[i]) continue;
                    var c = SectorColors[i];
                    sectorLamps[i].sharedMaterial = MaterialLibrary.Toon(c, 0f, i == s ? c * 2.6f : c * 0.15f);
                }
                if (nextLabel) { nextLabel.text = "NEXT: " + SectorNames[s]; nextLabel.color = SectorColors[s]; }
                if (sectorLight) sectorLight.color = SectorColors[s];
                // The tick is skipped before the fight starts or after death, so the first refresh
                // is silent.
                if (Active && !Dead) AudioManager.PlayLocal("ui_tick", transform.position + Vector3.up * 8f, 1f, 80f);
            }
            if (sectorLight)
                sectorLight.intensity = Stalled ? 0.5f : 2.2f + Mathf.Sin(Time.time * 5f) * 0.6f;

            Animate();
        }

        // ------------------------------------------------------------ visuals

        private void Animate()
        {
            // Collapse poses the back plate and key itself, so idle posing must stop.
            if (collapsing) return;
            float dt = Time.deltaTime;
            bool stalled = Stalled, exposed = Vulnerable;

            // Opens the plate 110 degrees while exposed, easing at dt × 6 per frame.
            if (backPlate)
                backPlate.localRotation = Quaternion.Slerp(backPlate.localRotation,
                    back0 * Quaternion.Euler(exposed ? 110f : 0f, 0f, 0f), dt * 6f);
            if (mainspring)
                mainspring.localScale = Vector3.one * (exposed ? 1f + Mathf.Sin(Time.time * 9f) * 0.08f : 1f);
            // Key spins 110 degrees/s normally, 900 during the rewind window, and stops while
            // stalled.
            if (key) key.Rotate(0f, 0f, (stalled ? 0f : (Time.time < rewindUntil ? 900f : 110f)) * dt, Space.Self);
            if (visual) visual.localPosition = Vector3.Lerp(visual.localPosition,
                visual0 + (stalled ? Vector3.down * 0.6f : Vector3.zero), dt * 4f);
            if (torso) torso.localRotation = Quaternion.Slerp(torso.localRotation,
                torso0 * Quaternion.Euler(stalled ? 16f : 0f, 0f, 0f), dt * 4f);

            // limb pose: HAMMER/STEAM raise the right arm; a stall drops both.
            float rx = 22f, lx = 0f;
            if (anim >= 0)
            {
                animT += dt;
                // Progress 0 to 1 through the pose; the 0.1 floor keeps a zero duration from
                // dividing by zero.
                float p = Mathf.Clamp01(animT / Mathf.Max(0.1f, animDur));
                switch (anim)
                {
                    // Hammer: the right arm lifts from 22 to -75 degrees over the first 75% and
                    // swings down to 45 in the last quarter; with a 1 s duration that is a 0.75 s
                    // wind-up and a 0.25 s strike.
                    case 0: rx = p < 0.75f ? Mathf.Lerp(22f, -75f, Mathf.SmoothStep(0f, 1f, p / .75f))
                                           : Mathf.Lerp(-75f, 45f, (p - 0.75f) / 0.25f); break;
                    // These poses follow a sine arc that peaks halfway and returns to rest at p =
                    // 1.
                    case 1: lx = -35f * Mathf.Sin(p * Mathf.PI); break;
                    case 2: rx = 22f - 30f * Mathf.Sin(p * Mathf.PI); lx = -20f * Mathf.Sin(p * Mathf.PI); break;
                    case 3: rx = -40f * Mathf.Sin(p * Mathf.PI); lx = -40f * Mathf.Sin(p * Mathf.PI); break;
                }
                // The final pose is held 0.4 s past the duration before returning to idle.
                if (animT > animDur + 0.4f) anim = -1;
            }
            else if (!stalled)
            {
                rx += Mathf.Sin(Time.time * 1.3f) * 4f;
                lx += Mathf.Sin(Time.time * 1.1f) * 3f;
            }
            // A stall overrides any pose with both arms dropped.
            if (stalled) { rx = 55f; lx = 30f; }
            // The right arm tracks faster during the hammer pose so its short strike isn't
            // smoothed away.
            if (armR) armR.localRotation = Quaternion.Slerp(armR.localRotation, armR0 * Quaternion.Euler(rx, 0f, 0f), dt * (anim == 0 ? 16f : 6f));
            if (armL) armL.localRotation = Quaternion.Slerp(armL.localRotation, armL0 * Quaternion.Euler(lx, 0f, 0f), dt * 6f);
        }

        /// <summary>
        /// Handles the boss's custom events; a holds positions or clock data, i an index and f a
        /// duration.
        /// </summary>
        private void OnCustom(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            if (kind == EvClock)
            {
                if (Net.Net.IsServer) return;
                // Clock error in hours through the 30-degree mapping, so the wrap is handled:
                // local 11.9 and server 0.1 give e = 0.2.
                float e = Mathf.DeltaAngle(hours * 30f, a.x * 30f) / 30f;
                // Errors above 0.4 hours snap; smaller ones close half the gap, e.g. local 5.0 and
                // server 5.2 → 5.1.
                hours = Mathf.Abs(e) > 0.4f ? a.x : Mathf.Repeat(hours + e * 0.5f, 12f);
                rate = a.y;
            }
            else if (kind == EvJam)
            {
                // Index -1 clears every brake's jam visual, as StallServer sends at a stall.
                if (i < 0) { foreach (var g in brakes) if (g) g.SetJammed(0f); }
                else if (i < brakes.Length && brakes[i]) brakes[i].SetJammed(f);
            }
            else if (kind == EvStall)
            {
                // Stall and exposure share one end time, so the back plate is open exactly as long
                // as the clock is stopped.
                stalledUntil = exposedUntil = Time.time + f;
                AudioManager.PlayLocal("gravity_end", transform.position + Vector3.up * 4f, 1f, 80f);
                Rumble.Pulse(0.6f, 0.8f, 0.5f);
                MowerAttacks.Puff(transform.position + Vector3.up * 5f - transform.forward * 1.5f, 2.5f,
                    new Color(1f, 0.95f, 0.85f), 1.2f);
            }
            else if (kind == EvAnim)
            {
                // Index 4 is the rewind: it only speeds the key for f seconds and returns, leaving
                // any limb pose untouched.
                if (i == 4) { rewindUntil = Time.time + f; AudioManager.PlayLocal("ui_rotate", transform.position + Vector3.up * 6f, 1f, 60f); return; }
                anim = i; animT = 0f; animDur = f;
            }
        }

        // ------------------------------------------------- jamming (server)

        /// <summary>Any player's gear, striking the Automaton on swing-time.</summary>
        public void TryJamServer(GearBrake b)
        {
            // Strikes are ignored off the server, before activation, after death and during a
            // stall.
            if (!Net.Net.IsServer || !b || !Active || Dead || Stalled) return;
            // A brake already jammed can't be re-jammed until its jam lapses, and the hand must be
            // within window + 0.35 hours of its hour.
            if (Time.time < hostJam[b.index] || !HandNear(b.hour, window + 0.35f)) return;
            float jam = JamFor;
            hostJam[b.index] = Time.time + jam;
            DungeonNet.Send(EvJam, b.transform.position, Vector3.zero, b.index, jam);
            int jammed = 0;
            // Counts jams still live: a brake jammed at t = 10 for 16 s and a second struck at t =
            // 20 give two and stall; a second at t = 27 gives one.
            for (int i = 0; i < brakes.Length; i++) if (Time.time < hostJam[i]) jammed++;
            if (jammed >= 2) { StallServer(); return; }
            // Only a first jam reaches this toast; the second returns through StallServer.
            Toasts.All($"Great gear {b.Numeral} JAMMED! Jam a second one before it slips free ({jam:0}s)!");
        }

        private void StallServer()
        {
            // Clears all jam timers so the next cycle after the stall starts from none.
            for (int i = 0; i < hostJam.Length; i++) hostJam[i] = 0f;
            stalledUntil = exposedUntil = Time.time + stallSeconds;
            DungeonNet.Send(EvJam, transform.position, Vector3.zero, -1);
            DungeonNet.Send(EvStall, transform.position, Vector3.zero, 0, stallSeconds);
            // Takes five percent of maxHealth outright, e.g. 200 of 4000.
            Health -= maxHealth * 0.05f;
            TakeDamage(0.01f);
            Toasts.All("THE CITADEL STALLS! Its back plate sprang open - BURN THE MAINSPRING!");
        }

        /// <summary>Dev console: advance the arena clock hand.</summary>
        public void DebugSetHours(float h) { hours = Mathf.Repeat(h, 12f); clockSendAt = 0f; }

        // ----------------------------------------------------------- the brain

        protected override IEnumerator Brain()
        {
            Toasts.All("Its armour can't be hurt while it's wound up! JAM TWO great gears when the clock hand reaches their hour!");
            yield return new WaitForSeconds(2f);
            while (!Dead)
            {
                // While stalled it yields each frame, so no attack starts during the window.
                if (Stalled)
                {
                    wasStalled = true;
                    yield return null;
                }
                else if (wasStalled)
                {
                    // The first pass after a stall plays the rewind and skips an attack that pass.
                    wasStalled = false;
                    DungeonNet.Send(EvAnim, transform.position, Vector3.zero, 4, 1.6f);
                    Toasts.All("The Automaton rewinds its mainspring... the clock ticks on.");
                    yield return new WaitForSeconds(1.6f);
                }
                else
                {
                    // The attack is picked from the sector as it stands after striding, not
                    // before.
                    yield return Stride(Phase >= 2 ? 1.2f : 1.6f);
                    // Re-entering the loop lets the stall branch take over.
                    if (Stalled || Dead) continue;
                    switch (Sector)
                    {
                        case 0: yield return Hammer(); break;
                        case 1: yield return Gears(); break;
                        case 2: yield return Steam(); break;
                        default: yield return WindUp(); break;
                    }
                    yield return Wait(Phase >= 2 ? 0.8f : 1.3f);
                }
            }
        }

        /// <summary>
        /// Ends early on a stall or death, so attacks that wait through it stop promptly.
        /// </summary>
        private IEnumerator Wait(float t)
        {
            float e = 0f;
            while (e < t && !Stalled && !Dead) { e += Time.deltaTime; yield return null; }
        }

        /// <summary>Drifts toward a safe standoff from the nearest player and faces them.</summary>
        private IEnumerator Stride(float seconds)
        {
            float t = 0f;
            while (t < seconds && !Dead && !Stalled)
            {
                t += Time.deltaTime;
                Vector3 p = NearestPlayer(out _);
                float standoff = 5f;
                var guard = Phase >= 2 ? GuardBrake() : null;
                if (guard) { p = guard.transform.position; standoff = 7f; }   // hugs its guarded gear
                Vector3 to = p - transform.position; to.y = 0f;
                // Stops advancing inside the standoff distance: 5 from a player, 7 from a guarded
                // gear.
                if (to.magnitude > standoff)
                    transform.position += to.normalized * moveSpeed * (Phase >= 3 ? 1.25f : 1f) * Time.deltaTime;
                Face(NearestPlayer(out _), 3f);
                // Keeps it 5 units inside the arena wherever the drift leads.
                if (arena) transform.position = arena.ClampInside(transform.position, 5f);
                yield return null;
            }
        }

        /// <summary>
        /// Returns null with no live jam; otherwise the unjammed brake whose hour the hand reaches
        /// next. At hours 2 with brakes at 3 and 1, the distances are 1 and 11, so hour 3 wins.
        /// </summary>
        private GearBrake GuardBrake()
        {
            bool anyJam = false;
            for (int i = 0; i < brakes.Length; i++) if (Time.time < hostJam[i]) anyJam = true;
            if (!anyJam) return null;
            GearBrake best = null;
            // 99 is above any Repeat(…, 12) distance, so the first unjammed brake is taken.
            float bd = 99f;
            foreach (var g in brakes)
            {
                if (!g || Time.time < hostJam[g.index]) continue;
                float d = Mathf.Repeat(g.hour - hours, 12f);
                if (d < bd) { bd = d; best = g; }
            }
            return best;
        }

        private Vector3 Chest => transform.position + Vector3.up * 5f + transform.forward * 1.4f;

        // ----------------------------------------------------------- attacks

        private IEnumerator Hammer()   // one big slam, then a climbing row
        {
            // The target is captured before turning, so the slams land where the player stood.
            Vector3 target = NearestPlayer(out _);
            DungeonNet.Send(EvAnim, transform.position, Vector3.zero, 0, 1f);
            yield return TurnTo(target, 0.5f);
            if (Stalled) yield break;
            var fwd = transform.forward; fwd.y = 0; fwd.Normalize();
            // Slams are placed at floor height when an arena exists.
            var p0 = transform.position; p0.y = arena ? arena.Floor : p0.y;
            Slam(p0 + fwd * 5f, 4f, 24f, 0.9f, ShotStyle.Rock);
            yield return Wait(0.9f);
            int n = Phase >= 2 ? 4 : 3;
            for (int i = 0; i < n; i++)
            {
                // A row from 9 units out in 3.6-unit steps, each with a later fourth argument; in
                // phase 2 the row sits at 9, 12.6, 16.2 and 19.8 with values 0.35, 0.57, 0.79 and
                // 1.01.
                Slam(p0 + fwd * (9f + i * 3.6f), 2.6f, 16f, 0.35f + i * 0.22f, ShotStyle.Rock);
            }
            yield return Wait(0.8f);
        }

        private IEnumerator Gears()   // gear volleys at a random player
        {
            // Each volley re-picks a random player and fans 5 shots, or 7 in phase 2 and later.
            int volleys = Phase >= 2 ? 4 : 3;
            for (int v = 0; v < volleys && !Stalled && !Dead; v++)
            {
                DungeonNet.Send(EvAnim, transform.position, Vector3.zero, 1, 0.5f);
                Vector3 aim = RandomPlayer() + Vector3.up;
                Face(aim, 20f);
                Fan(Chest, aim, Phase >= 2 ? 7 : 5, 34f, 14f, ShotStyle.Gear, 9f);
                yield return Wait(0.75f);
            }
        }

        private IEnumerator Steam()   // ice beams sweeping across a player's lane
        {
            Vector3 p = NearestPlayer(out _);
            yield return TurnTo(p, 0.4f);
            if (Stalled) yield break;
            DungeonNet.Send(EvAnim, transform.position, Vector3.zero, 2, 2.2f);
            var outDir = (p - transform.position); outDir.y = 0; outDir.Normalize();
            var side = Vector3.Cross(Vector3.up, outDir);   // across the lane
            // Beams step across the lane from -7 to 7 units; with 5 beams the offsets are -7,
            // -3.5, 0, 3.5 and 7, and sweep reverses the order at random.
            int n = Phase >= 2 ? 7 : 5;
            float sweep = Random.value < 0.5f ? 1f : -1f;
            for (int i = 0; i < n && !Stalled && !Dead; i++)
            {
                float off = Mathf.Lerp(-7f, 7f, i / (float)(n - 1)) * sweep;
                Vector3 end = p + side * off + Vector3.up * 0.9f;
                // The beam end is pushed 6 units past the aim point so it reaches beyond the
                // player.
                Beam(Chest, end + (end - Chest).normalized * 6f, 38f, 0.55f, ShotStyle.Ice);
                yield return Wait(0.3f);
            }
            yield return Wait(0.6f);
        }

        /// <summary>
        /// Wakes up to two dormant soldiers (three from phase 2), then charges once if any woke, or
        /// twice if none did.
        /// </summary>
        private IEnumerator WindUp()   // soldiers wake, then slam charges
        {
            DungeonNet.Send(EvAnim, transform.position, Vector3.zero, 3, 1.2f);
            int woke = 0;
            foreach (var s in soldiers)
            {
                if (woke >= (Phase >= 2 ? 3 : 2)) break;
                if (s && !s.Dead && !s.IsAwake) { Summon(s); woke++; }
            }
            if (woke > 0) Toasts.All("WIND-UP: the Automaton winds up its clockwork guard!");
            int charges = woke > 0 ? 1 : 2;
            for (int c = 0; c < charges && !Stalled && !Dead; c++)
            {
                Vector3 target = NearestPlayer(out _);
                if (arena) target = arena.ClampInside(target, 5f);   // never outside the walls — that read as a jump
                // The destination is kept at the boss's own height so the charge stays level.
                target.y = transform.position.y;
                // The slam is placed at the destination before the boss moves there.
                Slam(target, 3.6f, 22f, 1.2f, ShotStyle.Rock);
                yield return TurnTo(target, 0.5f);
                if (Stalled) yield break;
                yield return MoveTo(target, 0.7f, target + transform.forward);
                yield return Wait(0.5f);
            }
        }

        /// <summary>
        /// Started once by OnPhase(3) and runs until death, slamming under each player every 1.9 s;
        /// a stall skips shots but keeps the beat.
        /// </summary>
        private IEnumerator Metronome()   // PHASE 3: a seconds-hand that ticks one shot on each player
        {
            while (!Dead)
            {
                if (!Stalled)
                    foreach (var p in BossArena.PlayerPositions())
                        Slam(new Vector3(p.x, arena ? arena.Floor : p.y, p.z), 2.2f, 10f, 1.0f, ShotStyle.Gear);
                yield return new WaitForSeconds(1.9f);
            }
        }

        protected override void OnPhase(int phase)
        {
            if (phase == 2) Toasts.All("GRAND AUTOMATON: \"TEMPO. ACCELERANDO.\" The clock runs fast - and it guards the next gear!");
            if (phase == 3)
            {
                Toasts.All("GRAND AUTOMATON: \"ALL GEARS: TURN.\" The floor is moving - dodge on the beat!");
                StartCoroutine(Metronome());
            }
        }

        // ---------------------------------------------- defeat: it comes apart

        protected override void OnDefeatedFx() => StartCoroutine(Collapse());

        /// <summary>
        /// Setting collapsing first stops Animate from fighting these poses.
        /// </summary>
        private IEnumerator Collapse()
        {
            collapsing = true;
            if (backPlate) backPlate.localRotation = back0 * Quaternion.Euler(110f, 0f, 0f);
            for (int i = 0; i < 7; i++)
            {
                // Seven bursts 0.25 s apart, each 0.6 units higher than the last.
                MowerAttacks.Explosion(transform.position + Random.insideUnitSphere * 2.5f + Vector3.up * (2f + i * 0.6f), 1.6f, 0f);
                if (key) key.Rotate(0f, 0f, 160f, Space.Self);
                yield return new WaitForSeconds(0.25f);
            }
            if (key)   // the mainspring key flies off
            {
                // Unparented in place, the key then flies ballistically: 9 up and 3 back with
                // gravity 12, rising for 0.75 s before it falls, and it is hidden after 1.6 s.
                key.SetParent(null, true);
                Vector3 v = Vector3.up * 9f - transform.forward * 3f;
                float e = 0f;
                while (e < 1.6f) { e += Time.deltaTime; v += Vector3.down * 12f * Time.deltaTime;
                    key.position += v * Time.deltaTime; key.Rotate(300f * Time.deltaTime, 0f, 200f * Time.deltaTime); yield return null; }
                key.gameObject.SetActive(false);
            }
            float t = 0f;
            // Without a visual, the fall and the final explosion are skipped.
            if (!visual) yield break;
            Quaternion r0 = visual.localRotation;
            Vector3 p0 = visual.localPosition;
            while (t < 1.4f)
            {
                t += Time.deltaTime;
                // t × t / 1.96 equals (t / 1.4)², so the tilt accelerates to 80 degrees at 1.4 s.
                visual.localRotation = r0 * Quaternion.Euler(Mathf.Lerp(0f, 80f, t * t / 1.96f), 0f, 0f);   // a real fall
                visual.localPosition = p0 + Vector3.down * t * 0.4f;
                yield return null;
            }
            MowerAttacks.Explosion(transform.position + transform.forward * 4f, 3f, 0f);
            Rumble.Pulse(0.9f, 1f, 0.5f);
        }
    }

    /// <summary>
    /// A swinging pendulum blade. It hurts and shoves the local player it passes through,
    /// and winds down once its brake lever is done.
    /// </summary>
    public class PendulumBlade : MonoBehaviour
    {
        /// <summary>
        /// Peak swing in degrees about local Z.
        /// </summary>
        public float amplitude = 60f;
        public float period = 3.4f;
        /// <summary>
        /// Added to elapsed seconds, so it offsets the swing in time, not in angle.
        /// </summary>
        public float phase;
        public float damage = 25f;
        /// <summary>
        /// The blade box lies below the pivot: local y between -4.6 and -7.55 (bladeBottom plus
        /// 0.3), within these half-widths in x and z.
        /// </summary>
        public float bladeTop = 4.6f;
        public float bladeBottom = 7.25f;
        public float bladeHalfWidth = 1.9f;
        public float bladeHalfThickness = 0.75f;
        public DungeonLever brake;

        public float CurrentAngle { get; private set; }
        public bool Braked => brake != null && brake.Done;

        private Quaternion baseRot;
        /// <summary>
        /// Current amplitude; once braked it falls 14 degrees per second, e.g. 60 to 0 in about 4.3
        /// s.
        /// </summary>
        private float amp;
        private float hurtCooldown;

        private void Awake() { baseRot = transform.localRotation; amp = amplitude; }

        private void Update()
        {
            amp = Braked ? Mathf.MoveTowards(amp, 0f, Time.deltaTime * 14f) : amplitude;
            // Driven by time since level load, so blades with equal settings swing together;
            // period 3.4 gives omega ≈ 1.85 rad/s.
            float omega = 2f * Mathf.PI / period, t = Time.timeSinceLevelLoad + phase;
            // vel is the angle's rate of change, and its sign sets the shove direction.
            float angle = amp * Mathf.Sin(omega * t), vel = amp * omega * Mathf.Cos(omega * t);
            CurrentAngle = angle;
            transform.localRotation = baseRot * Quaternion.Euler(0f, 0f, angle);   // swings on Z

            hurtCooldown -= Time.deltaTime;
            // A swing under 6 degrees does no harm, and hurtCooldown limits hits to one per
            // second.
            if (amp < 6f || hurtCooldown > 0f) return;
            // Only the local player is tested, so each client damages and shoves its own player.
            var player = PlayerController.Instance;
            if (!player) return;
            // Three heights are sampled so a blade above the feet still catches the body; the
            // first hit ends the check.
            foreach (float h in new[] { 0.3f, 1.0f, 1.6f })
            {
                var chest = player.transform.position + Vector3.up * h;
                if (!Hits(chest)) continue;
                hurtCooldown = 1f;
                DungeonAttacks.Hurt(damage, "PENDULUM!");
                // Shoves along the blade's local X in its direction of motion, flattened, with an
                // upward lift.
                var away = transform.TransformDirection(Vector3.right) * Mathf.Sign(vel);
                away.y = 0f;
                player.Shove(away.normalized * 12f + Vector3.up * 4f);
                AlienGame.Audio.AudioManager.PlayLocal("impact_metal", player.transform.position + Vector3.up, 0.7f, 20f);
                break;
            }
        }

        /// <summary>
        /// True when the point falls inside the blade box in this transform's local space.
        /// </summary>
        public bool Hits(Vector3 world)
        {
            var p = transform.InverseTransformPoint(world);   // bar local axis is straight down
            return p.y < -bladeTop && p.y > -bladeBottom - 0.3f
                && Mathf.Abs(p.x) < bladeHalfWidth && Mathf.Abs(p.z) < bladeHalfThickness;
        }
    }
}
