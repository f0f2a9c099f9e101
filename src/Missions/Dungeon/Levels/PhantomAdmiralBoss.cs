/*
 * Runs a boss fight in which the boss can only be damaged while a light falls on him. On the
 * server, Update calls SenseLight each frame. SenseLight tests his chest point against lit lantern
 * pools, the spotlight pool and players' torch beams, and extends the exposed window when any of
 * them hits. The Brain coroutine then hands control to React, which walks him to the darkest spot
 * and gutters the lantern or cuts the spotlight that caught him. Changes every client must see go
 * out as DungeonNet custom events and are handled by OnCustom, while StateFlags and ApplyFlags
 * carry the persistent flags. Each client's Update drives the look, shadow, decoys and torch
 * locally.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// The Phantom Admiral: the ghost pirate phantom of the observatory dome.
    /// He is only SOLID while a light is on him: HE MUST BE LIT TO BE KILLED.
    /// The real him casts a TELLTALE SHADOW near a light while the copies never do:
    ///  • the brass LANTERNS round the lawn light patches; when he is caught
    ///    in one he steps back into the dark and gutters it;
    ///  • the spotlight over the observatory lens: its pool catches him too,
    ///    and from phase 2 he smothers the telescope lamp when caught in it;
    ///  • HIS DECOYS: at phase 2 two pale copies appear beside him; a lit
    ///    lantern or the spotlight on one POPS it in a puff for a while;
    ///  • PHASE 3, LIGHTS OUT: the lanterns drain and every player gets a
    ///    TORCH; its beam makes him solid, but held in it too long he makes
    ///    the torches sputter out and Blinks away;
    ///  • GALE: in phase 2 he regularly howls and gutters a lit lantern;
    ///  • BLINK / WAIL / SUMMON: invisibility and wails through phase 3.
    /// Synced state flags: exposed, split, dark, hidden.
    /// </summary>
    public class PhantomAdmiralBoss : DungeonBoss
    {
        /// <summary>
        /// Custom event codes sent through DungeonNet and dispatched in OnCustom. The trailing
        /// notes name what the int and float payload slots carry.
        /// </summary>
        public const byte EvLantern = 101;   // index, (int)state
        public const byte EvSpot = 102;      // seconds
        public const byte EvSplit = 103;     // 0/1
        public const byte EvDark = 104;      // -
        public const byte EvTorches = 105;   // f = seconds the torches stay off after the sputter
        public const byte EvDecoyPop = 106;  // i = decoy, f = back after
        public const byte EvBlink = 107;     // a = from, b = to
        public const byte EvSpotCut = 108;   // -
        public const byte EvShriek = 109;    // feedback only

        /// <summary>
        /// Awake writes each lantern's array position into its index and points it back at this
        /// boss, so the indices sent in EvLantern match this array on every client.
        /// </summary>
        public BossLantern[] lanterns;
        public GreatSpotlight spotlight;
        [Tooltip("Arena centre (the telescope)")] public Transform centre;
        [Tooltip("The two decoy phantoms (visual copies, no colliders)")]
        public Transform[] decoys;
        [Tooltip("Flat dark shape on the floor: his shadow, shown when a light is near")]
        public Transform shadow;
        [Tooltip("Arena fill lights dimmed when the lights go out")]
        public Light[] fillLights;

        public bool Split { get; private set; }
        public bool Dark { get; private set; }
        /// <summary>
        /// Exposed holds while Time.time is below this. On the server SenseLight pushes it 0.6 s
        /// ahead on each caught frame; on clients ApplyFlags pushes it 0.3 s ahead, so it lapses
        /// soon after the flag stops arriving.
        /// </summary>
        float exposedUntil;
        /// <summary>
        /// Set by EvTorches: a 0.8 s warning, then f seconds off. For example, f = 3.5 received at
        /// t = 10 gives a warning until 10.8 and torches off until 14.3.
        /// </summary>
        float torchWarnUntil, torchOffUntil;   // sputter warning, then torches off
        float hiddenUntil;   // invisible through this
        /// <summary>
        /// Only grows on frames he is caught in a torch and only resets once it passes 3.2 s, so
        /// separate short catches add up.
        /// </summary>
        float torchHeld;     // time he has been held in a torch beam
        public bool Exposed => !Dead && Time.time < exposedUntil;
        public override bool Vulnerable => Exposed;
        /// <summary>
        /// False during the warning as well as the off time, because torchOffUntil already includes
        /// the 0.8 s warning.
        /// </summary>
        public bool TorchesOn => Dark && Time.time >= torchOffUntil;
        public int CaughtLantern => caughtLantern;
        /// <summary>
        /// -1 means no lantern; SenseLight rewrites this on each server frame.
        /// </summary>
        int caughtLantern = -1;
        /// <summary>
        /// reacting keeps Brain from starting React again while one runs, and DebugExpose also sets
        /// it to hold the brain off.
        /// </summary>
        bool caughtSpot, caughtTorch, reacting;
        /// <summary>
        /// Fixed at two slots, which is why the decoy loops stop at index 2 whatever the decoys
        /// array length.
        /// </summary>
        readonly float[] decoyGoneUntil = new float[2];
        public float roamRadius = 19f;
        [Tooltip("Ghost crew parked round the dome (active, dormant)")]
        public List<DungeonEnemy> crew = new();
        public float moveSpeed = 3.2f;
        public Color glow = new(0.4f, 1f, 0.8f);
        /// <summary>
        /// All are Time.time deadlines. Those left at zero, such as nextSlam, are due as soon as
        /// their condition holds.
        /// </summary>
        float lurkTime, chargeUntil, nextSlam, nextVolley, nextGale, nextBlink, nextWail, toastAt;
        /// <summary>
        /// Next unused slot in crew; SendCrew advances it even past null entries.
        /// </summary>
        int crewSent;

        GhostLook look;
        GhostLook[] decoyLooks;
        Light torch;
        Color ambSky, ambEq, ambGround, fogCol;
        float[] fillBase;
        bool ambientSaved;
        Light sun;
        float sunBase;

        public bool Hidden => Time.time < hiddenUntil;
        /// <summary>
        /// Rotates his offset from the centre by +120 or -120 degrees about the vertical, so the
        /// three figures sit evenly round the centre. Example: offset (10,0,0) gives (-5,0,-8.66)
        /// for decoy 0 and (-5,0,8.66) for decoy 1; the height offset is kept.
        /// </summary>
        public Vector3 DecoyPos(int i) => C + Quaternion.Euler(0f, i == 0 ? 120f : -120f, 0f) * (transform.position - C);
        /// <summary>
        /// Falls back from the centre transform to the arena area's centre, then to his own
        /// position.
        /// </summary>
        Vector3 C => centre ? centre.position : arena ? arena.area.center : transform.position;
        /// <summary>
        /// Bounds-checked, so any index outside 0..1 reads as not gone.
        /// </summary>
        public bool DecoyGone(int i) => i >= 0 && i < 2 && Time.time < decoyGoneUntil[i];

        public void DebugExpose(float seconds)
        {
            exposedUntil = Time.time + seconds;
            reacting = true;   // keep the brain out while we test
            StartCoroutine(EndDebugExpose(seconds));
        }

        IEnumerator EndDebugExpose(float s)
        {
            yield return new WaitForSeconds(s);
            reacting = false;
        }

        /// <summary>
        /// Registers OnCustom as the director's single custom-event handler, replacing whatever was
        /// set before.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            DungeonDirector.CustomEvent = OnCustom;
            if (lanterns != null)
                for (int i = 0; i < lanterns.Length; i++)
                    if (lanterns[i]) { lanterns[i].index = i; lanterns[i].boss = this; }
            if (spotlight) spotlight.boss = this;
            look = new GhostLook(visual, glow, 0.6f);
            if (decoys != null)
            {
                decoyLooks = new GhostLook[decoys.Length];
                for (int i = 0; i < decoys.Length; i++)
                    if (decoys[i])
                    {
                        decoyLooks[i] = new GhostLook(decoys[i], glow, 0.6f);
                        // Decoy looks start unset and the objects inactive; SetSplit activates
                        // them.
                        decoyLooks[i].Set(false);
                        decoys[i].gameObject.SetActive(false);   // summoned at phase 2
                    }
            }
            if (shadow) shadow.gameObject.SetActive(false);
            // A missing array becomes empty so later loops need no null check. fillBase stores
            // each starting intensity, with 1 for empty slots, and GoDark and RestoreLights scale
            // from it.
            if (fillLights == null) fillLights = new Light[0];
            fillBase = new float[fillLights.Length];
            for (int i = 0; i < fillLights.Length; i++)
                fillBase[i] = fillLights[i] ? fillLights[i].intensity : 1f;
        }

        /// <summary>
        /// Bit 1 exposed, 2 split, 4 dark, 8 hidden.
        /// </summary>
        protected override int StateFlags() =>
            (Exposed ? 1 : 0) | (Split ? 2 : 0) | (Dark ? 4 : 0) | (Hidden ? 8 : 0);

        /// <summary>
        /// Reads bits 1, 2 and 4. Split is only changed when it differs, and darkness is only ever
        /// switched on, with GoDark's own guard against repeats.
        /// </summary>
        protected override void ApplyFlags(int flags)
        {
            if ((flags & 1) != 0) exposedUntil = Time.time + 0.3f;
            else if (Exposed) exposedUntil = 0f;
            if ((flags & 2) != 0 != Split) SetSplit((flags & 2) != 0);
            if ((flags & 4) != 0 && !Dark) GoDark();
        }

        public void SendLantern(int i, BossLantern.State s) =>
            DungeonNet.Send(EvLantern, transform.position, Vector3.zero, i, (int)s);

        public void SendSpot(float seconds) =>
            DungeonNet.Send(EvSpot, transform.position, Vector3.zero, 0, seconds);

        Vector3 Chest(Vector3 p) => p + Vector3.up * 1.7f;

        /// <summary>
        /// Keeps the horizontal distance from the centre within roamRadius and puts y at the
        /// centre's height. Example: with roamRadius 19, a point 25 units east of the centre comes
        /// back 19 units east.
        /// </summary>
        Vector3 Clamp(Vector3 p)
        {
            Vector3 c = C, d = p - c;
            d.y = 0f;
            if (d.magnitude > roamRadius) d = d.normalized * roamRadius;
            return new Vector3(c.x + d.x, c.y, c.z + d.z);
        }

        /// <summary>
        /// Returns the first lit lantern in array order whose pool contains p, or null.
        /// </summary>
        BossLantern LitLanternAt(Vector3 p)
        {
            if (lanterns == null) return null;
            foreach (var l in lanterns)
                if (l && l.IsLit && l.pool && l.pool.Contains(p)) return l;
            return null;
        }

        // --- the sense game: a real light on the real him means catch ---

        void SenseLight()
        {
            // Tests at chest height, 1.7 above his feet, so the light pools are checked where his
            // body is.
            Vector3 me = Chest(transform.position);
            BossLantern lit = LitLanternAt(me);
            caughtLantern = lit ? lit.index : -1;
            caughtSpot = spotlight && spotlight.Shining && spotlight.pool && spotlight.pool.Contains(me);
            // A torch only catches him while torches are on and he is not blinking.
            caughtTorch = TorchesOn && !Hidden && InAnyTorch(me);
            if (caughtLantern >= 0 || caughtSpot || caughtTorch)
                exposedUntil = Time.time + 0.6f;   // keep the light on him while he flinches

            // Held in a torch beam too long, he makes the torches sputter out
            // and blinks away soon after.
            if (caughtTorch)
            {
                torchHeld += Time.deltaTime;
                // After 3.2 s of accumulated beam time this sends a 3.5 s outage, so torches stay
                // dark 4.3 s including the warning. nextBlink is pulled to at most 1.6 s away,
                // never pushed later.
                if (torchHeld > 3.2f)
                {
                    torchHeld = 0f;
                    DungeonNet.Send(EvTorches, transform.position, Vector3.zero, 0, 3.5f);
                    nextBlink = Mathf.Min(nextBlink, Time.time + 1.6f);
                }
            }

            // Decoys are only tested while split and not already popped. A lantern or the
            // spotlight on a decoy's chest point pops it for 4 s.
            if (Split && decoys != null)
                for (int i = 0; i < decoys.Length && i < 2; i++)
                {
                    if (Time.time < decoyGoneUntil[i]) continue;
                    Vector3 dp = Chest(DecoyPos(i));
                    BossLantern l = LitLanternAt(dp);
                    bool spot = spotlight && spotlight.Shining && spotlight.pool && spotlight.pool.Contains(dp);
                    if (l || spot)
                    {
                        DungeonNet.Send(EvDecoyPop, dp, Vector3.zero, i, 4f);
                        Slam(DecoyPos(i), 3.2f, 12f, 0.5f, ShotStyle.Wisp);   // the pop
                        // A lantern that popped a decoy goes straight to Dark with no guttering
                        // stage.
                        if (l) SendLantern(l.index, BossLantern.State.Dark);   // lantern inside: used up
                    }
                }
        }

        // --- the torch beam (any active player: host-side sensing) ---

        static List<Transform> Players()
        {
            List<Transform> l = new();
            foreach (var p in Net.Net.Players)
                if (p && p.gameObject.activeInHierarchy) l.Add(p.transform);
            if (l.Count == 0 && PlayerController.Instance) l.Add(PlayerController.Instance.transform);
            return l;
        }

        /// <summary>
        /// Checks each player's beam on the horizontal plane. The point must lie between 0.3 and
        /// range away, within halfAngle of the player's flattened forward, with no environment
        /// collider between eye and point. Example: a player facing +z with him 10 ahead and 4
        /// aside gives about 21.8 degrees, inside the default 26, which matches half of the local
        /// torch's 52 degree spot angle.
        /// </summary>
        public static bool InAnyTorch(Vector3 p, float range = 15f, float halfAngle = 26f)
        {
            foreach (var pl in Players())
            {
                Vector3 eye = pl.position + Vector3.up * 1.5f;   // torch roughly eye height
                Vector3 d = p - eye, d2 = new Vector3(d.x, 0f, d.z);
                if (d2.magnitude > range || d2.magnitude < 0.3f) continue;
                if (Vector3.Angle(new Vector3(pl.forward.x, 0f, pl.forward.z), d2) > halfAngle) continue;
                if (Physics.Linecast(eye, p, DungeonAttacks.EnvMask, QueryTriggerInteraction.Ignore)) continue;
                return true;
            }
            return false;
        }

        // --- brain ---

        protected override IEnumerator Brain()
        {
            nextVolley = Time.time + 3f;
            nextGale = Time.time + 14f;
            yield return new WaitForSeconds(1.5f);
            Toasts.All("He's only solid in the LIGHT: stand by a lantern, let him come... then light it!");

            while (!Dead)
            {
                // The continue restarts the checks after React, so he never attacks on the frame
                // he finishes fleeing.
                if (Exposed && !reacting) { yield return React(); continue; }
                if (Phase == 2 && Time.time > nextGale)
                {
                    nextGale = Time.time + 13f;
                    StartCoroutine(Gale());
                }
                if (Phase >= 3 && !Hidden && Time.time > nextBlink) { yield return Blink(); continue; }
                if (Phase >= 3 && Time.time > nextWail) { yield return Wail(); continue; }

                Vector3 target = NearestPlayer(out float dist);
                Vector3 stand = target;
                // Lanterns only lure him in phases 1 and 2; the test is whether the nearest
                // player's chest is in a lit pool.
                BossLantern lit = Phase < 3 ? LitLanternAt(Chest(target)) : null;
                bool lurk = false;
                // While the player waits in a lit pool, he hovers 2.5 units outside its edge on
                // his own side, building lurkTime. After 5.5 s he charges for 4 s at 1.5 times
                // speed. During the charge the lurk branch is skipped, so he heads straight for
                // the player. Outside lurking, lurkTime drains at the same rate it grew.
                if (lit && Time.time >= chargeUntil)
                {
                    lurk = true;   // he shadows a lit lantern, waiting
                    Vector3 away = (transform.position - lit.transform.position);
                    away.y = 0f;
                    // Guards against normalising a zero vector when he stands on the lantern
                    // itself.
                    if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                    stand = lit.transform.position + away.normalized * (lit.pool.radius + 2.5f);
                    lurkTime += Time.deltaTime;
                    if (lurkTime > 5.5f) { lurkTime = 0f; chargeUntil = Time.time + 4f;
                        Shriek("The Admiral loses his patience and CHARGES!"); }
                }
                else lurkTime = Mathf.Max(0f, lurkTime - Time.deltaTime);

                // No melee while lurking, so a player in a lit pool is only fired at.
                if (dist < 4f && Time.time > nextSlam && !lurk)
                {
                    yield return TurnTo(target, 0.3f);
                    Slam(transform.position + transform.forward * 2.2f, 3.2f, 16f, 0.85f, ShotStyle.Wisp);
                    nextSlam = Time.time + 2f;
                    yield return new WaitForSeconds(0.9f);
                    continue;
                }
                if (dist > 5f && Time.time > nextVolley)
                {
                    // Lurking shortens the volley cooldown from 3.4 s to 2 s. From phase 2 he
                    // fires five shots, and each decoy not popped adds three of its own.
                    nextVolley = Time.time + (lurk ? 2f : 3.4f);
                    Vector3 aimPoint = target + Vector3.up;
                    Fan(Chest(transform.position), aimPoint, Phase >= 2 ? 5 : 3, 18f, 12f, ShotStyle.Wisp, 8f);
                    if (Split)
                        for (int i = 0; i < 2; i++)
                            if (Time.time >= decoyGoneUntil[i])
                                Fan(Chest(DecoyPos(i)), aimPoint, 3, 14f, 11f, ShotStyle.Wisp, 6f);
                }

                Vector3 to = stand - transform.position;
                to.y = 0f;
                // Example: a phase 3 charge moves at 4 × 1.5 = 6 units per second.
                float sp = (Phase >= 3 ? 4f : moveSpeed) * (Time.time < chargeUntil ? 1.5f : 1f);
                // He stops within 2.4 units of his standing point, and Clamp keeps each step
                // inside the roam radius.
                if (to.magnitude > 2.4f) transform.position = Clamp(transform.position + to.normalized * sp * Time.deltaTime);
                Face(target, 5f);
                yield return null;
            }
        }

        IEnumerator React()
        {
            reacting = true;
            // Copies the catch state at entry because SenseLight overwrites these fields every
            // frame during the retreat.
            int lantern = caughtLantern;
            bool spot = caughtSpot;
            // The toast shows at most once per 12 s; catches in between only send the scream.
            if (Time.time > toastAt)
            {
                toastAt = Time.time + 12f;
                Shriek(caughtTorch ? "Caught in your torch! He's SOLID: burn him!"
                                   : "CAUGHT IN THE LIGHT! The Admiral is SOLID: burn him!");
            }
            else DungeonNet.Send(EvShriek, transform.position, Vector3.zero);   // the scream without the toast
            yield return new WaitForSeconds(0.9f);

            // Step OUT of the light: back to the dark of the lawn.
            Vector3 dark = DarkestPoint();
            float t = 0f;
            // Retreats for up to 3.2 s. After 0.8 s it ends early once exposure has lapsed, which
            // is 0.6 s after the last caught frame.
            while (t < 3.2f && !Dead)
            {
                t += Time.deltaTime;
                Vector3 d = dark - transform.position;
                d.y = 0f;
                if (d.magnitude > 0.6f)
                    transform.position = Clamp(transform.position + d.normalized * (Phase >= 3 ? 3f : 2.4f) * Time.deltaTime);
                Face(dark, 4f);
                if (t > 0.8f && !Exposed) break;
                yield return null;
            }
            // The catching lantern gutters for 1.1 s and then goes dark only if it is still lit.
            if (!Dead && lantern >= 0 && lanterns[lantern] && lanterns[lantern].IsLit)
            {
                SendLantern(lantern, BossLantern.State.Guttering);
                yield return new WaitForSeconds(1.1f);
                if (!Dead && lanterns[lantern].IsLit) SendLantern(lantern, BossLantern.State.Dark);
            }
            // The spotlight is only cut from phase 2, and only if it caught him and is still
            // shining.
            if (!Dead && spot && Phase >= 2 && spotlight && spotlight.Shining)
            {
                DungeonNet.Send(EvSpotCut, transform.position, Vector3.zero);
                Toasts.All("The Admiral smothered the telescope lamp!");
            }
            reacting = false;
        }

        /// <summary>
        /// Scores 20 candidates: 12 on an outer ring at 0.85 × roamRadius every 30 degrees and 8 on
        /// an inner ring at 0.45 × roamRadius every 45 degrees. Score is the distance to the
        /// nearest light, capped at 30, minus 0.2 × his travel distance. After lights out, players
        /// count as lights with their distance scaled by 0.6, so they repel more. Example: 12 from
        /// a light and 10 away scores 10. With no lights every candidate gets 30, so the nearest
        /// wins.
        /// </summary>
        Vector3 DarkestPoint()
        {
            Vector3 c = C, best = transform.position;
            float bestScore = float.MinValue;
            List<Vector3> lightSpots = new();
            if (lanterns != null)
                foreach (var l in lanterns)
                    if (l && l.IsLit) lightSpots.Add(l.transform.position);
            if (spotlight && spotlight.Shining) lightSpots.Add(spotlight.Footprint);
            var players = BossArena.PlayerPositions();
            for (int i = 0; i < 20; i++)
            {
                float r = i < 12 ? roamRadius * 0.85f : roamRadius * 0.45f;
                float a = (i < 12 ? i / 12f : (i - 12) / 8f) * Mathf.PI * 2f;
                Vector3 cand = c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                float lightDist = 30f;
                foreach (Vector3 s in lightSpots)
                    lightDist = Mathf.Min(lightDist, Vector3.Distance(new Vector3(s.x, c.y, s.z), cand));
                if (Dark)
                    foreach (Vector3 p in players)
                        lightDist = Mathf.Min(lightDist, Vector3.Distance(new Vector3(p.x, c.y, p.z), cand) * 0.6f);
                float score = lightDist - Vector3.Distance(cand, transform.position) * 0.2f;
                if (score > bestScore) { bestScore = score; best = cand; }
            }
            return best;
        }

        IEnumerator Gale()
        {
            if (lanterns == null) yield break;
            List<BossLantern> lit = new();
            // Only fully Lit lanterns qualify; ones already guttering are skipped.
            foreach (var l in lanterns) if (l && l.Current == BossLantern.State.Lit) lit.Add(l);
            if (lit.Count == 0) yield break;
            var pick = lit[Random.Range(0, lit.Count)];
            Toasts.All("A cold gale howls round the dome... a lantern gutters!");
            SendLantern(pick.index, BossLantern.State.Guttering);
            yield return new WaitForSeconds(1.6f);
            if (!Dead && pick.IsLit) SendLantern(pick.index, BossLantern.State.Dark);
        }

        /// <summary>
        /// Picks a random player and targets a point 3.2 units behind them, clamped to the roam
        /// area. The slam is placed at the arrival point when he vanishes. He stays hidden 1.1 s,
        /// then appears there facing the player. The next blink comes 7 to 9 s later, with a slam
        /// allowed 0.6 s after.
        /// </summary>
        IEnumerator Blink()
        {
            List<Transform> players = Players();
            // With no players the blink is retried 3 s later.
            if (players.Count == 0) { nextBlink = Time.time + 3f; yield break; }
            var pl = players[Random.Range(0, players.Count)];
            Vector3 to = Clamp(pl.position - pl.forward * 3.2f);
            DungeonNet.Send(EvBlink, transform.position, to, 0, 1.1f);
            Slam(to, 2.8f, 14f, 1.1f, ShotStyle.Wisp);
            hiddenUntil = Time.time + 1.1f;
            yield return new WaitForSeconds(1.1f);
            if (Dead) yield break;
            transform.position = to;
            Face(pl.position, 50f);
            nextBlink = Time.time + Random.Range(7f, 9f);
            nextSlam = Time.time + 0.6f;
        }

        IEnumerator Wail()
        {
            // The next wail is scheduled first, 11 to 14 s out; the 1.6 s wait holds Brain while
            // the slam plays.
            nextWail = Time.time + Random.Range(11f, 14f);
            Shriek("The Admiral WAILS: get away from him!");
            Slam(transform.position, 6.5f, 18f, 1.5f, ShotStyle.Wisp);
            yield return new WaitForSeconds(1.6f);
        }

        /// <summary>Sends the scream to every client and, if given, shows the
        /// toast to everyone.</summary>
        void Shriek(string toast)
        {
            DungeonNet.Send(EvShriek, transform.position, Vector3.zero);
            if (toast != null) Toasts.All(toast);
        }

        /// <summary>
        /// Phase 2 adds the decoys, two crew and a gale in 10 s. Phase 3 removes the decoys, turns
        /// the lights out and adds two more crew. It also schedules the first blink in 5 s and the
        /// first wail in 9 s.
        /// </summary>
        protected override void OnPhase(int phase)
        {
            if (phase == 2)
            {
                DungeonNet.Send(EvSplit, transform.position, Vector3.zero, 1);
                Toasts.All("ADMIRAL: \"FLEET, FORM UP!\" Three of him now: only the REAL one casts a shadow near a light!");
                StartCoroutine(SendCrew(2));
                nextGale = Time.time + 10f;
            }
            else if (phase == 3)
            {
                DungeonNet.Send(EvSplit, transform.position, Vector3.zero, 0);
                DungeonNet.Send(EvDark, transform.position, Vector3.zero);
                Toasts.All("ADMIRAL: \"LIGHTS OUT.\" Torches on! He's solid in your torch beam.");
                StartCoroutine(SendCrew(2));
                nextBlink = Time.time + 5f;
                nextWail = Time.time + 9f;
            }
        }

        /// <summary>
        /// Activates up to n crew 0.7 s apart, stopping early once the list is used up.
        /// </summary>
        IEnumerator SendCrew(int n)
        {
            for (int i = 0; i < n && crewSent < crew.Count; i++)
            {
                var c = crew[crewSent++];
                if (c) Summon(c);
                yield return new WaitForSeconds(0.7f);
            }
        }

        // --- events on every client: lights, split, dark ---

        void OnCustom(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            switch (kind)
            {
                case EvLantern:
                    // Bad or missing indices are ignored, and the state is rounded back from the
                    // float slot it travels in.
                    if (lanterns != null && i >= 0 && i < lanterns.Length && lanterns[i])
                        lanterns[i].Apply((BossLantern.State)Mathf.RoundToInt(f));
                    break;
                case EvSpot:
                    if (spotlight) spotlight.Begin(f);
                    break;
                case EvSpotCut:
                    if (spotlight) spotlight.Cut();
                    break;
                case EvSplit:
                    SetSplit(i == 1);
                    break;
                case EvDark:
                    GoDark();
                    break;
                case EvTorches:
                    // Starts the 0.8 s sputter warning, after which the torch stays off for f
                    // seconds.
                    torchWarnUntil = Time.time + 0.8f;
                    torchOffUntil = Time.time + 0.8f + f;
                    PlayerHUD.Instance?.ShowToast("Your torch sputters... HE'S COMING!");
                    AudioManager.PlayLocal("cloak_on", a, 0.9f, 80f);
                    break;
                case EvDecoyPop:
                    // Hides that decoy for f seconds and plays the pop puff.
                    if (i >= 0 && i < 2) decoyGoneUntil[i] = Time.time + f;
                    MowerAttacks.Puff(a, 1.6f, glow);
                    AudioManager.PlayLocal("cloak_off", a, 1f, 60f);
                    break;
                case EvBlink:
                    hiddenUntil = Time.time + f;
                    MowerAttacks.Puff(a + Vector3.up * 1.5f, 1.4f, glow, 0.9f);
                    AudioManager.PlayLocal("cloak_on", b, 1f, 60f);
                    break;
                case EvShriek:
                    AudioManager.PlayLocal("scream", a + Vector3.up * 2f, 0.9f, 70f);
                    break;
            }
        }

        /// <summary>
        /// Shows or hides every decoy with a puff; positions come from UpdateDecoys each frame.
        /// </summary>
        void SetSplit(bool on)
        {
            Split = on;
            if (decoys != null)
                foreach (var d in decoys)
                    if (d)
                    {
                        d.gameObject.SetActive(on);
                        MowerAttacks.Puff(d.position + Vector3.up * 1.5f, 1.4f, glow, 0.8f);
                    }
            AudioManager.PlayLocal("cloak_on", transform.position, 1f, 80f);
        }

        /// <summary>
        /// Drains every lantern, dims the ambient colours, fog, sun and fill lights, and gives this
        /// client's camera a torch light. The guard makes repeat calls do nothing.
        /// </summary>
        void GoDark()
        {
            if (Dark) return;
            Dark = true;
            if (lanterns != null)
                foreach (var l in lanterns)
                    if (l) l.Apply(BossLantern.State.Drained);

            // The original ambient and fog colours are saved only the first time, so RestoreLights
            // returns to the values before the dark.
            if (!ambientSaved)
            {
                ambientSaved = true;
                ambSky = RenderSettings.ambientSkyColor;
                ambEq = RenderSettings.ambientEquatorColor;
                ambGround = RenderSettings.ambientGroundColor;
                fogCol = RenderSettings.fogColor;
            }
            RenderSettings.ambientSkyColor = ambSky * 0.22f;
            RenderSettings.ambientEquatorColor = ambEq * 0.22f;
            RenderSettings.ambientGroundColor = ambGround * 0.3f;
            RenderSettings.fogColor = fogCol * 0.3f;
            // Uses the scene's sun if set, otherwise the first directional light found. Its
            // current intensity is stored before cutting it to 15%.
            sun = RenderSettings.sun;
            if (!sun)
                foreach (Light l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional) { sun = l; break; }
            if (sun) { sunBase = sun.intensity; sun.intensity = sunBase * 0.15f; }
            DynamicGI.UpdateEnvironment();
            for (int i = 0; i < fillLights.Length; i++)
                if (fillLights[i]) fillLights[i].intensity = fillBase[i] * 0.18f;
            AudioManager.PlayLocal("emp", transform.position);   // the lanterns gutter

            PlayerController pc = PlayerController.Instance;
            var cam = pc ? pc.mainCamera : Camera.main;
            // The torch is made once and parented to this client's camera, so each player lights
            // only their own view; Update switches it.
            if (cam && !torch)
            {
                var go = new GameObject("AlienTorch");
                go.transform.SetParent(cam.transform, false);
                go.transform.localPosition = new Vector3(0.25f, -0.2f, 0.2f);   // down and to the right
                torch = go.AddComponent<Light>();
                torch.type = LightType.Spot;
                torch.range = 18f;
                torch.spotAngle = 52f;
                torch.innerSpotAngle = 30f;
                torch.intensity = 6f;
                torch.color = new Color(0.8f, 1f, 0.9f);
                torch.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Puts back the saved ambient, fog, sun and fill intensities and destroys the torch.
        /// </summary>
        void RestoreLights()
        {
            if (ambientSaved)
            {
                RenderSettings.ambientSkyColor = ambSky;
                RenderSettings.ambientEquatorColor = ambEq;
                RenderSettings.ambientGroundColor = ambGround;
                RenderSettings.fogColor = fogCol;
                DynamicGI.UpdateEnvironment();
            }
            if (sun) sun.intensity = sunBase;
            for (int i = 0; i < fillLights.Length; i++)
                if (fillLights[i]) fillLights[i].intensity = fillBase[i];
            if (torch) Object.Destroy(torch.gameObject);
        }

        /// <summary>
        /// Restores the scene lighting if the boss is removed while dark.
        /// </summary>
        void OnDestroy() { if (Dark) RestoreLights(); }

        protected override void Update()
        {
            base.Update();
            // Light sensing runs only on the server; everything below runs on every client.
            if (Net.Net.IsServer && Active && !Dead) SenseLight();
            if (Dead) return;
            look.Set(Exposed);
            look.Hide(Hidden);
            // He is drawn fainter once the lights are out.
            look.Alpha(Dark ? 0.4f : 0.6f);

            float t = Time.time;
            if (visual && visual != transform)
                visual.localPosition = new Vector3(0f, 0.35f + Mathf.Sin(t * 1.6f) * 0.15f, 0f);

            UpdateShadow(Hidden);
            UpdateDecoys(t);

            if (torch)
            {
                bool on = TorchesOn;
                // During the warning the torch flickers on noise; afterwards it follows TorchesOn.
                if (t < torchWarnUntil) on = Mathf.PerlinNoise(t * 25f, 0f) > 0.5f;   // the sputter
                torch.enabled = on;
            }
        }

        /// <summary>His shadow: stretched along the ground AWAY from the
        /// nearest light source, shown only while a light is near and he is
        /// not hidden. The decoys cast none.</summary>
        void UpdateShadow(bool hidden)
        {
            if (!shadow) return;
            Vector3 me = transform.position;
            Vector3? from = null;
            float best = float.MaxValue;
            if (lanterns != null)
                foreach (var l in lanterns)
                    if (l && l.IsLit)
                    {
                        float d = Vector3.Distance(Flat(l.transform.position), Flat(me));
                        // A lit lantern counts if he is within its pool radius plus 7; the nearest
                        // qualifying light wins.
                        if (d < l.pool.radius + 7f && d < best) { best = d; from = l.transform.position; }
                    }
            if (spotlight && spotlight.Shining)
            {
                float d = Vector3.Distance(Flat(spotlight.Footprint), Flat(me));
                // The spotlight counts within 9 units of its footprint.
                if (d < 9f && d < best) { best = d; from = spotlight.Footprint; }
            }
            bool show = from.HasValue && !hidden;
            if (shadow.gameObject.activeSelf != show) shadow.gameObject.SetActive(show);
            if (!show) return;

            Vector3 away = Flat(me) - Flat(from.Value);
            // Falls back to his facing when he stands almost on the light.
            if (away.sqrMagnitude < 0.04f) away = transform.forward;
            // Length runs from 2.2 to 6 as the light's distance goes from 0 to 12. Example: 6
            // units away gives 4.1.
            float len = Mathf.Lerp(2.2f, 6f, Mathf.Clamp01(best / 12f));
            Vector3 d2 = away.normalized;
            float by = C.y + 0.03f;
            // Sits just above the centre's floor height, its middle len/2 - 0.3 along the away
            // direction, stretched to len on its z axis.
            shadow.position = new Vector3(me.x, by, me.z) + d2 * (len * 0.5f - 0.3f);
            shadow.rotation = Quaternion.LookRotation(d2);
            shadow.localScale = new Vector3(1.6f, 1f, len);
        }

        static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

        void UpdateDecoys(float t)
        {
            if (decoys == null || !Split) return;
            for (int i = 0; i < decoys.Length && i < 2; i++)
            {
                var dc = decoys[i];
                if (!dc) continue;
                // Each decoy bobs with its own phase offset and mirrors his facing turned by the
                // same angle as its position.
                dc.position = DecoyPos(i) + Vector3.up * (0.35f + Mathf.Sin(t * 1.6f + (i + 1) * 2f) * 0.15f);
                dc.rotation = Quaternion.Euler(0f, i == 0 ? 120f : -120f, 0f) * transform.rotation;
                // A decoy is hidden while popped or while he is blinking.
                if (decoyLooks != null && decoyLooks[i] != null) decoyLooks[i].Hide(t < decoyGoneUntil[i] || Hidden);
            }
        }

        /// <summary>
        /// Clears the dark, the decoys and the shadow, relights every lantern and shows him fully
        /// solid before the exit animation.
        /// </summary>
        protected override void OnDefeatedFx()
        {
            if (Dark) RestoreLights();
            Dark = false;
            if (decoys != null)
                foreach (var d in decoys)
                    if (d) d.gameObject.SetActive(false);
            if (shadow) shadow.gameObject.SetActive(false);
            if (lanterns != null)
                foreach (var l in lanterns)
                    if (l) l.Apply(BossLantern.State.Lit);
            look.Set(true);
            look.Hide(false);
            StartCoroutine(Banished());
        }

        IEnumerator Banished()
        {
            AudioManager.PlayLocal("scream", transform.position + Vector3.up * 2f, 1f, 90f);
            Vector3 p0 = transform.position;
            float t = 0f;
            // He rises t² × 1.2, reaching 10.8 units at 3 s, while the visual spins faster.
            while (t < 3f)   // he flies up and DISSOLVES in a burst of light
            {
                t += Time.deltaTime;
                // True on the frame the 0.35 s cycle wraps, giving about one puff per 0.35 s.
                if (Mathf.Repeat(t, 0.35f) < Time.deltaTime)
                    MowerAttacks.Puff(transform.position + Vector3.up * 2f + Random.insideUnitSphere * 1.5f, 1.2f, glow, 0.8f);
                transform.position = p0 + Vector3.up * (t * t * 1.2f);
                if (visual)
                    visual.localRotation = Quaternion.Euler(0f, t * t * 120f, 0f);
                if (t > 1.2f) look.Set(false);   // the visible him winks out first
                yield return null;
            }
            // The final burst; the visual is then switched off.
            MowerAttacks.Explosion(transform.position + Vector3.up * 2f, 2.5f, 0f, null);
            if (visual) visual.gameObject.SetActive(false);
        }
    }
}
