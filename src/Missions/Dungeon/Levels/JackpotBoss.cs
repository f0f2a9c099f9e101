/*
 * Runs a slot-machine boss fight and the lever players pull during it. On the server, the Brain
 * coroutine picks each spin's timings and whether it is rigged, and broadcasts them with EvSpin.
 * OnCustom, installed as DungeonDirector.CustomEvent, turns each event into local deadlines and
 * reel, sound and coin effects. A lever pull reaches LeverPulledServer through the lever's
 * InteractServer and is judged against the stored window times. Its leverResult is polled by Brain
 * to cut the spin short, either into a stun or into the Tilt sequence; an unpulled spin instead
 * rolls three symbols, and each symbol picks an attack. Vulnerable, stunned and roulette state
 * also travel as StateFlags bits.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Core;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// JACKPOT: a casino boss that runs a slot machine. The reels spin on a visible cycle; when
    /// they flash 7-7-7 a lucky window opens. Pull JACKPOT's lever inside it and the coin hatch
    /// opens for a window of free hits. Pull outside the window, or while the reels are rigged,
    /// and the house TILTS - an AoE for everyone.
    ///
    /// In phase 2 the reels are rigged; winning a side arcade cabinet un-rigs the next spin, and
    /// winning all of them un-rigs the reels for good.
    /// </summary>
    public class JackpotBoss : DungeonBoss
    {
        /// <summary>send: spin begin (a = time spinning, b = time until the lucky window opens,
        /// c = window length, i = 1 rigged - decided when the spin is sent)</summary>
        public const byte EvSpin = 101;
        /// <summary>send: reels stopped on result (i = packed symbols)</summary>
        public const byte EvReels = 102;
        /// <summary>send: lever pulled (i = 1 jackpot, 2 tilt)</summary>
        public const byte EvLever = 103;
        /// <summary>send: phase 3 - the casino floor spins too</summary>
        public const byte EvRoulette = 104;

        /// <summary>seconds of stun a won JACKPOT takes</summary>
        public float jackpotStun = 7f;
        /// <summary>seconds the coin hatch stays open</summary>
        public float jackpotExposed = 9f;
        /// <summary>
        /// Indexed by Phase - 1, clamped to the array, so phase 1 gets 1.7s and phase 3 or later
        /// gets the last entry, 1.15s.
        /// </summary>
        [Tooltip("Lucky window length per phase")]
        public float[] luckyWindow = { 1.7f, 1.5f, 1.15f };
        public SlotReels reels;
        public JackpotLever lever;
        /// <summary>
        /// Taken strictly in list order through minionsSent, which is never reset, so each entry is
        /// used at most once; null or dead entries still use up their slot.
        /// </summary>
        [Tooltip("Security parked (active but dormant) round the floor, sent in on SEVENs")]
        public List<DungeonEnemy> minions = new();
        [Tooltip("Side arcade cabinets: winning one un-rigs the reels in phase 2")]
        public MinigameStation[] cabinets;
        [Tooltip("Lit over each cabinet while it can be played")]
        public GameObject[] cabinetLights;
        public RouletteFloor roulette;
        public Transform hatch, core, rake, coinMouth, marqueeTop;

        /// <summary>
        /// Absolute Time.time deadlines; Vulnerable and Stunned simply compare the clock against
        /// them.
        /// </summary>
        float exposedUntil;
        float stunnedUntil;
        /// <summary>
        /// Set from each EvSpin. Setting spinEnd to 0 or to the current time ends Spinning at once,
        /// which also closes LuckyWindow and locks the lever.
        /// </summary>
        float spinEnd, syncStart, syncEnd;
        bool spinRigged, rouletteOn;
        /// <summary>
        /// Reset to 0 when each spin is sent, so only one pull per spin is accepted and Brain can
        /// poll it.
        /// </summary>
        int leverResult; // 0 none, 1 jackpot, 2 tilt
        public int Jackpots { get; private set; }
        public int Tilts { get; private set; }
        /// <summary>
        /// creditsUsed counts phase-2 jackpots paid for with won cabinets; cabinetsSeen is the last
        /// solved count that was announced.
        /// </summary>
        int creditsUsed, minionsSent, cabinetsSeen;
        Vector3 hatchHome;

        public override bool Vulnerable => Time.time < exposedUntil;
        public bool Stunned => Time.time < stunnedUntil;
        public bool Spinning => Time.time < spinEnd;
        public bool LuckyWindow => Spinning && Time.time >= syncStart && Time.time <= syncEnd;
        public bool SpinRigged => spinRigged;
        public bool RouletteOn => rouletteOn;
        /// <summary>seconds until the next lucky-seven window</summary>
        public float LuckyIn => syncStart - Time.time;

        /// <summary>
        /// Sets Health just above the requested fraction, then sends a tiny hit through TakeDamage;
        /// the hit is divided by armorFactor unless Vulnerable, with the divisor floored at 0.01.
        /// </summary>
        public void DebugSetHealthFraction(float f) { Health = maxHealth * f + 0.01f; TakeDamage(0.01f / Mathf.Max(0.01f, Vulnerable ? 1f : armorFactor)); }
        /// <summary>
        /// Recounted on every read; null cabinets are skipped and a null array gives 0.
        /// </summary>
        public int CabinetsWon
        {
            get
            {
                int n = 0;
                if (cabinets != null)
                    foreach (var c in cabinets)
                        if (c && c.IsSolved) n++;
                return n;
            }
        }
        /// <summary>
        /// False for a null or empty array, so without cabinets phase 2 can never be made
        /// permanently fair.
        /// </summary>
        bool AllWon => cabinets != null && cabinets.Length > 0 && CabinetsWon >= cabinets.Length;
        /// <summary>
        /// Each won cabinet buys one fair spin, and each phase-2 jackpot spends one. For example, 2
        /// won and 1 used gives 1 &gt; 0, so the reels are fair; after the next jackpot 2 - 2 = 0
        /// and they are rigged again. Other phases are never rigged.
        /// </summary>
        public bool Rigged => Phase == 2 && !AllWon && CabinetsWon - creditsUsed <= 0;

        protected override void Awake()
        {
            base.Awake();
            // Replaces any previous static handler, so this boss's OnCustom receives every custom
            // dungeon event from here on.
            DungeonDirector.CustomEvent = OnCustom;
            if (lever) lever.boss = this;
            if (hatch) hatchHome = hatch.localPosition;
            if (core) core.gameObject.SetActive(false);
            if (roulette) roulette.running = false;
        }

        /// <summary>
        /// Bit 1 is vulnerable, bit 2 stunned and bit 4 roulette, read back by ApplyFlags.
        /// </summary>
        protected override int StateFlags() => (Vulnerable ? 1 : 0) | (Stunned ? 2 : 0) | (rouletteOn ? 4 : 0);

        protected override void ApplyFlags(int flags)
        {
            // A set bit pushes the deadline to 0.3s ahead without ever shortening a longer one, so
            // the state holds while flags keep arriving and lapses about 0.3s after they stop.
            // Roulette can only be switched on here.
            if ((flags & 1) != 0) exposedUntil = Mathf.Max(exposedUntil, Time.time + 0.3f);
            if ((flags & 2) != 0) stunnedUntil = Mathf.Max(stunnedUntil, Time.time + 0.3f);
            if ((flags & 4) != 0 && !rouletteOn) { rouletteOn = true; if (roulette) roulette.running = true; }
        }

        protected override void Update()
        {
            base.Update();
            // Lerping by deltaTime * 8 each frame eases the hatch toward 0.85 down and 0.35 out
            // while vulnerable, and back home otherwise.
            bool open = Vulnerable;
            if (hatch)
                hatch.localPosition = Vector3.Lerp(hatch.localPosition,
                    hatchHome + (open ? new Vector3(0f, -0.85f, 0.35f) : Vector3.zero), Time.deltaTime * 8f);
            if (core && core.gameObject.activeSelf != open) core.gameObject.SetActive(open);
            // cabinets + lights
            bool on = Active && !Dead && Phase == 2;
            if (cabinets != null)
                for (int i = 0; i < cabinets.Length; i++)
                {
                    var c = cabinets[i];
                    if (!c) continue;
                    if (c.enabled != on) c.enabled = on;
                    if (cabinetLights != null && i < cabinetLights.Length && cabinetLights[i])
                    {
                        bool lit = on && !c.IsSolved;
                        if (cabinetLights[i].activeSelf != lit) cabinetLights[i].SetActive(lit);
                    }
                }
            // Wobbles the visual on two out-of-step sine waves while stunned.
            if (visual && visual != transform)
                visual.localRotation = Stunned && !Dead
                    ? Quaternion.Euler(Mathf.Sin(Time.time * 17f) * 3f, 0f, Mathf.Cos(Time.time * 13f) * 4f)
                    : Quaternion.identity;
            // The rake tips to 35° while stunned and otherwise sways ±10°.
            if (rake)
                rake.localRotation = Quaternion.Euler(
                    Stunned ? 35f : Mathf.Sin(Time.time * 1.4f) * 10f, 0f, 0f);
            // Everything below runs only on the server during a live fight.
            if (!AlienGame.Net.Net.IsServer || !Active || Dead) return;
            int solved = CabinetsWon;
            // Announces once per rise in the solved count, so two cabinets solved in the same
            // frame give a single toast; the text depends on whether all are now won.
            if (solved > cabinetsSeen)
            {
                cabinetsSeen = solved;
                Toasts.All(AllWon
                    ? "Every machine beaten: JACKPOT's cheat chip is FRIED! The reels are fair again."
                    : "Machine won! The next lucky 7-7-7 is un-rigged.");
            }
        }

        protected override IEnumerator Brain()
        {
            yield return new WaitForSeconds(2f);
            bool first = true;
            while (!Dead)
            {
                // While stunned the loop idles frame by frame, with no spin and no attack.
                if (Stunned) { yield return null; continue; }
                // ---- the jackpot cycle ----
                yield return TurnTo(NearestPlayer(out _), 0.8f);
                // In phase 1, spinDur 6.5 and window 1.7 give untilWindow in [1.6, 4.2], so the
                // window closes by 5.9s at the latest, 0.6s before the reels stop. Phase 3 gives
                // 4.6 and 1.15, so the range is [1.6, 2.85].
                float spinDur = Phase >= 3 ? 4.6f : 6.5f;
                float window = luckyWindow[Mathf.Clamp(Phase - 1, 0, luckyWindow.Length - 1)];
                float untilWindow = Random.Range(1.6f, Mathf.Max(1.7f, spinDur - window - 0.6f));
                // Rigging is fixed when the spin is sent, so a cabinet won mid-spin only affects
                // the next one.
                bool rigged = Rigged;
                leverResult = 0;
                // The three timings ride in the Vector3 as x, y and z, matching the a.x, a.y and
                // a.z that OnCustom reads.
                DungeonNet.Send(EvSpin, new Vector3(spinDur, untilWindow, window), Vector3.zero, rigged ? 1 : 0);
                if (first) { first = false; Toasts.All("The reels are spinning! Pull JACKPOT's lever when they flash 7-7-7!"); }
                else if (rigged) Toasts.All("RIGGED REELS! Win a side machine to un-rig them.");
                float t = 0f;
                // From phase 2, a chip shot leaves the marquee every 1.7s, at 1.2, 2.9, 4.6 and
                // 6.3s into the spin.
                float shotAt = 1.2f;
                while (t < spinDur && leverResult == 0 && !Dead)
                {
                    t += Time.deltaTime;
                    if (Phase >= 2 && t > shotAt)
                    {
                        shotAt += 1.7f;
                        Vector3 m = marqueeTop ? marqueeTop.position : transform.position + Vector3.up * 7f;
                        Shoot(m, RandomPlayer() + Vector3.up, 16f, ShotStyle.Chip, 7f);
                    }
                    yield return null;
                }
                if (Dead) yield break;
                // After a jackpot, Brain waits out the stun and starts a fresh cycle with no reel
                // attack.
                if (leverResult == 1)
                {
                    while (Stunned && !Dead) yield return null;
                    continue;
                }
                if (leverResult == 2)
                {
                    // the house tilts
                    yield return Tilt();
                    yield return new WaitForSeconds(1f);
                    continue;
                }
                // ---- reels stop on a result: attack ----
                int a = Random.Range(0, 5);
                int b = Random.Range(0, 5);
                int c = Random.Range(0, 5);
                if (a == 4 && b == 4 && c == 4) c = 1;
                // Each symbol takes 4 bits; for example 2, 0, 3 packs to 2 + 0 + 768 = 770, and
                // OnCustom unpacks it with shifts and & 15.
                DungeonNet.Send(EvReels, transform.position, Vector3.zero, a | (b << 4) | (c << 8));
                Toasts.All(SlotReels.Names[a] + "  -  " + SlotReels.Names[b] + "  -  " + SlotReels.Names[c]);
                yield return new WaitForSeconds(1.3f);
                // Attacks run in reel order; a stun or death drops the rest.
                foreach (int s in new[] { a, b, c })
                {
                    if (Dead || Stunned) break;
                    yield return Attack(s);
                    yield return new WaitForSeconds(0.4f);
                }
                yield return new WaitForSeconds(Phase >= 3 ? 0.6f : 1.2f);
            }
        }

        Vector3 Mouth => coinMouth ? coinMouth.position : transform.position + transform.forward * 2f + Vector3.up * 2.3f;

        IEnumerator Attack(int s)
        {
            // Positions are captured once, so later waves in this attack aim where players stood
            // when it began.
            List<Vector3> players = BossArena.PlayerPositions();
            switch (s)
            {
                case 0: // fire slams and shots at every player
                    // Two runs, or three from phase 3. Each run slams and shoots at a point
                    // jittered up to 1.2 units in x and z around every player.
                    for (int run = 0; run < (Phase >= 3 ? 3 : 2) && !Dead; run++)
                    {
                        foreach (var p in players)
                        {
                            Vector3 to = p + new Vector3(Random.Range(-1.2f, 1.2f), 0f, Random.Range(-1.2f, 1.2f));
                            Slam(to, 2.8f, 16f, 1.2f, ShotStyle.Fire);
                            Shoot(Mouth, to + Vector3.up * 0.5f, 18f, ShotStyle.Fire, 6f);
                        }
                        yield return new WaitForSeconds(0.9f);
                    }
                    break;
                case 1: // ground slam, a second one from phase 2
                    Slam(transform.position, Phase >= 3 ? 10f : 8.5f, 22f, 1.6f, ShotStyle.Chip);
                    yield return new WaitForSeconds(2f);
                    if (Phase >= 2 && !Dead)
                    {
                        Slam(transform.position, 5f, 18f, 0.9f, ShotStyle.Chip);
                        yield return new WaitForSeconds(1.1f);
                    }
                    break;
                case 2: // laser spokes
                {
                    Vector3 c = transform.position + Vector3.up * 1.1f;
                    Vector3 fwd = (NearestPlayer(out _) - transform.position); fwd.y = 0f;
                    // Falls back to the boss's facing when the nearest player is nearly straight
                    // above or below, because a zero vector cannot be normalized.
                    if (fwd.sqrMagnitude < 0.01f) fwd = transform.forward; fwd.Normalize();
                    // Spokes are spread evenly starting from the nearest player: 3 at 120° apart
                    // in phase 1, up to 5 at 72° in phase 3. Each beam runs from 2.6 to 26 units
                    // out.
                    int spokes = 2 + Phase;
                    for (int k = 0; k < spokes; k++)
                    {
                        Vector3 dir = Quaternion.AngleAxis(k * 360f / spokes, Vector3.up) * fwd;
                        Beam(c + dir * 2.6f, c + dir * 26f, 34f, 1.5f, ShotStyle.Bolt);
                    }
                    yield return new WaitForSeconds(2.4f);
                    break;
                }
                case 3: // chip shower
                    for (int run = 0; run < 2 && !Dead; run++)
                    {
                        // 5 + 2 * Phase shots per player, so 7, 9 or 11.
                        foreach (var p in players) Fan(Mouth, p + Vector3.up, 5 + 2 * Phase, 32f, 15f, ShotStyle.Chip, 7f);
                        yield return new WaitForSeconds(0.8f);
                    }
                    break;
                case 4: // calls the security, or a wide chip fan when none is left
                {
                    int sent = 0;
                    // Takes up to two more minions from the list. If none is left alive, a 9-shot
                    // fan goes at each player instead.
                    while (sent < 2 && minionsSent < minions.Count)
                    {
                        var m = minions[minionsSent++];
                        if (m && !m.Dead) { Summon(m); sent++; }
                    }
                    if (sent > 0) Toasts.All("LUCKY SEVEN! The house calls security!");
                    else foreach (var p in players) Fan(Mouth, p + Vector3.up, 9, 40f, 15f, ShotStyle.Chip, 7f);
                    yield return new WaitForSeconds(1.2f);
                    break;
                }
            }
        }

        IEnumerator Tilt()
        {
            // Tilt sequence: a close slam, then a ring of 18 shots at 20° steps sent as raw Shot
            // events, then a slam under every player.
            Slam(transform.position, 7f, 24f, 0.9f, ShotStyle.Chip);
            yield return new WaitForSeconds(1f);
            for (int k = 0; k < 18; k++)
            {
                Vector3 dir = Quaternion.AngleAxis(k * 20f, Vector3.up) * transform.forward;
                DungeonNet.Send(DungeonEvent.Shot, Mouth, dir * 14f, 9, 9f);
            }
            yield return new WaitForSeconds(0.5f);
            foreach (var p in BossArena.PlayerPositions()) Slam(p, 3f, 18f, 1.1f, ShotStyle.Fire);
            yield return new WaitForSeconds(1.2f);
        }

        public void LeverPulledServer()
        {
            // Accepts only on the server, during a live spin, and only the first pull of that
            // spin.
            if (!AlienGame.Net.Net.IsServer || !Active || Dead || !Spinning || leverResult != 0) return;
            float now = Time.time;
            // Allows 0.1s early and 0.35s late; with a window from 10.0 to 11.7, a pull at 11.9
            // still counts and one at 12.1 tilts.
            bool window = now >= syncStart - 0.1f && now <= syncEnd + 0.35f; // ping grace
            // Ending the spin here makes Spinning false at once, which locks the lever prompt;
            // Brain stops its loop when it sees leverResult.
            spinEnd = now; // the reels stop when the lever is pulled
            // A pull inside the window on rigged reels still tilts, but with the RIGGED message
            // instead of TILT.
            if (window && !spinRigged)
            {
                leverResult = 1;
                Jackpots++;
                // A jackpot uses up a cabinet credit only in phase 2 before every cabinet is won.
                if (Phase == 2 && !AllWon) creditsUsed++;
                exposedUntil = now + jackpotExposed;
                stunnedUntil = now + jackpotStun;
                DungeonNet.Send(EvLever, transform.position, Vector3.zero, 1);
                // 5% of max health comes off directly, followed by a 0.01 TakeDamage call.
                Health -= maxHealth * 0.05f;
                TakeDamage(0.01f);
                Toasts.All("JACKPOT!!! It's overloading - BURN THE OPEN COIN HATCH!");
            }
            else
            {
                leverResult = 2;
                Tilts++;
                DungeonNet.Send(EvLever, transform.position, Vector3.zero, 2);
                Toasts.All(window ? "RIGGED! The house cheats - win a side machine first!" : "TILT! Wrong moment - the house is ANGRY!");
            }
        }

        protected override void OnPhase(int phase)
        {
            if (phase == 2)
            {
                Toasts.All("JACKPOT: \"HOUSE RULES: THE GAME IS NOW RIGGED.\" Win the side machines to un-rig its reels!");
                // Phase 2 sends one minion; phase 3 sends two, starts the roulette floor and
                // broadcasts EvRoulette.
                StartCoroutine(SendMinions(1));
            }
            else if (phase == 3)
            {
                Toasts.All("JACKPOT: \"DOUBLE OR NOTHING!\" The floor is a roulette wheel - mind the colour!");
                rouletteOn = true;
                if (roulette) roulette.running = true;
                DungeonNet.Send(EvRoulette, transform.position, Vector3.zero, 0);
                StartCoroutine(SendMinions(2));
            }
        }

        IEnumerator SendMinions(int n)
        {
            // Waits 0.6s per entry, dead ones included, and stops once the list runs out.
            for (int i = 0; i < n && minionsSent < minions.Count; i++)
            {
                var m = minions[minionsSent++];
                if (m && !m.Dead) Summon(m);
                yield return new WaitForSeconds(0.6f);
            }
        }

        void OnCustom(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            if (kind == EvSpin)
            {
                // Deadlines are this receiver's Time.time plus the sent offsets, so each machine
                // times the window from when the event arrived.
                spinEnd = Time.time + a.x;
                syncStart = Time.time + a.y;
                syncEnd = syncStart + a.z;
                spinRigged = i == 1;
                if (reels) reels.BeginSpin(a.x, a.y, a.z, spinRigged);
                AudioManager.PlayLocal("score_tick", transform.position + Vector3.up * 4f, 1f, 70f);
            }
            else if (kind == EvReels)
            {
                // A reel result ends the spin locally, locking the lever.
                spinEnd = 0f;
                if (reels) reels.Show(i & 15, (i >> 4) & 15, (i >> 8) & 15);
                AudioManager.PlayLocal("impact_metal", transform.position + Vector3.up * 4f, 0.8f, 70f);
            }
            else if (kind == EvLever)
            {
                spinEnd = 0f;
                if (lever) lever.PlayPull();
                if (i == 1)
                {
                    if (reels) reels.Jackpot();
                    // Receivers get only 0.5s of exposure and stun here; the StateFlags bits keep
                    // extending it while the server holds the full durations.
                    exposedUntil = Mathf.Max(exposedUntil, Time.time + 0.5f);
                    stunnedUntil = Mathf.Max(stunnedUntil, Time.time + 0.5f);
                    StartCoroutine(CoinFountain(45));
                    AudioManager.PlayLocal("minigame_win", transform.position + Vector3.up * 4f, 1f, 90f);
                    Missions.Planets.Medpack.Give(12f, "Jackpot payout");
                }
                else
                {
                    if (reels) reels.Tilt();
                    AudioManager.PlayLocal("alarm_beep", transform.position + Vector3.up * 4f, 1f, 90f);
                    PlayerHUD.Instance?.ShowToast("TILT!");
                }
            }
            else if (kind == EvRoulette)
            {
                rouletteOn = true;
                if (roulette)
                {
                    roulette.running = true;
                    roulette.StartNow();
                }
            }
        }

        // coins flung from the hatch and arced down; they are removed after a few seconds
        IEnumerator CoinFountain(int n)
        {
            // The tuples are values, so each updated velocity is written back into the list after
            // it is integrated.
            var coins = new List<(Transform t, Vector3 vel)>();
            var mat = MaterialLibrary.Toon(new Color(1f, 0.8f, 0.25f), 0f, new Color(1f, 0.7f, 0.2f) * 0.8f);
            Vector3 origin = Mouth;
            for (int k = 0; k < n; k++)
            {
                var c = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The collider is removed, so coins are visual only.
                MaterialLibrary.SafeDestroy(c.GetComponent<Collider>());
                c.name = "JackpotCoin";
                c.transform.position = origin;
                c.transform.localScale = new Vector3(0.35f, 0.03f, 0.35f);
                c.transform.rotation = Random.rotation;
                var r = c.GetComponent<Renderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Launch speed is 3 to 8 forward, 5 to 10 up and up to ±4 sideways.
                Vector3 vel = transform.forward * Random.Range(3f, 8f) + Vector3.up * Random.Range(5f, 10f)
                    + transform.right * Random.Range(-4f, 4f);
                coins.Add((c.transform, vel));
            }
            float life = 0f;
            while (life < 2.6f)
            {
                life += Time.deltaTime;
                for (int i = 0; i < coins.Count; i++)
                {
                    var (t, vel) = coins[i];
                    if (!t) continue;
                    // Gravity is 18. Below y 0.05 a coin bounces with 35% of its vertical speed
                    // and half its horizontal speed, so a fall at -6 rebounds at 2.1.
                    vel += Vector3.down * 18f * Time.deltaTime;
                    var p = t.position + vel * Time.deltaTime;
                    if (p.y < 0.05f) { p.y = 0.05f; vel = new Vector3(vel.x * 0.5f, -vel.y * 0.35f, vel.z * 0.5f); }
                    t.position = p;
                    t.Rotate(400f * Time.deltaTime, 0f, 250f * Time.deltaTime);
                    coins[i] = (t, vel);
                }
                yield return null;
            }
            // All coins are destroyed after 2.6s; ones already gone are skipped.
            foreach (var (t, _) in coins) if (t) Destroy(t.gameObject);
        }

        protected override void OnDefeatedFx()
        {
            if (reels) reels.Jackpot();
            StartCoroutine(CoinFountain(80));
            base.OnDefeatedFx();
        }
    }

    /// <summary>JACKPOT's lever: pull it inside the lucky window to land the 7-7-7.</summary>
    public class JackpotLever : MonoBehaviour, IInteractable, IServerInteractable
    {
        public JackpotBoss boss;
        public Transform handle;
        /// <summary>
        /// The handle's rest and fully pulled angles, blended by pullT.
        /// </summary>
        public Vector3 upEuler = new Vector3(-35f, 0f, 0f), downEuler = new Vector3(60f, 0f, 0f);
        float pullT;

        public string GetPrompt(PlayerInteractor who)
        {
            // Shows no prompt when there is no live, active boss.
            if (!boss || !boss.Active || boss.Dead) return null;
            if (!boss.Spinning) return "Lever locked - wait for the reels to spin";
            return boss.LuckyWindow ? "PULL!  7-7-7!" : "Pull the lever (stop the reels)";
        }
        public bool CanInteract(PlayerInteractor who) => boss && boss.Active && !boss.Dead && boss.Spinning;
        /// <summary>
        /// The client only forwards the pull; the server side arrives at InteractServer, and
        /// LeverPulledServer re-checks the fight state itself.
        /// </summary>
        public void Interact(PlayerInteractor who) => GameActions.InteractEntity(this);
        public void InteractServer(ulong byClient) { if (boss) boss.LeverPulledServer(); }

        public void PlayPull()
        {
            pullT = 1f;
            AudioManager.PlayLocal("impact_metal", transform.position, 0.9f, 40f);
        }

        void Update()
        {
            // pullT decays at 1.2 per second; doubling it keeps the handle fully down for the
            // first ~0.42s, then eases it back up over the next ~0.42s.
            pullT = Mathf.MoveTowards(pullT, 0f, Time.deltaTime * 1.2f);
            if (handle)
                handle.localRotation = Quaternion.Euler(Vector3.Lerp(upEuler, downEuler,
                    Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, pullT * 2f))));
        }
    }
}
