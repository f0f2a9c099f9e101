/*
 * Runs a boss that lives in a water tank and can only be hurt after players break its pumps. The
 * Brain coroutine loops through attacks: lunging at swimmers, surfacing to slam or spit spores,
 * and from phase 3 charging and discharging. Once the pump count reaches 3 it switches to
 * StrandedRoutine, which drops the boss to the floor, leaves it vulnerable for strandSeconds, rams
 * the window and resets the count. Boss state is packed into bit flags by StateFlags and
 * ApplyFlags. One-off moments go out as custom events that OnCustom turns into pump visuals,
 * toasts, sound and rumble. Update runs every frame and moves the tide to match the pump count,
 * switches effects on and off, hurts or pushes the local player, and calls Animate to place the
 * trailing body.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // === boss: LEVIATHAN ===
    // Lasers glance off it in deep water. Swim down to its tank and SABOTAGE THE THREE
    // PUMPS to drain it: with all three down it lies STRANDED on the tank floor for
    // strandSeconds and can be hurt. Then it RAMS the sea window, the tank refills and
    // the pumps reboot, ready to be sabotaged again.
    //   phase 2 - the tank SWIRLS and pushes swimmers around; it calls its parked eels.
    //   phase 3 - it rises to mid-water, GLOWS while it charges, then electrifies the water.
    public class LeviathanBoss : DungeonBoss
    {
        /// <summary>
        /// Event codes sent through DungeonNet.Send and matched in OnCustom. OnCustom listens to
        /// the shared DungeonDirector.CustomEvent and filters only by this code.
        /// </summary>
        public const byte EvPump = 101, EvStrand = 102, EvSmash = 103, EvRearm = 104;
        public const byte EvCharge = 105, EvZap = 106;

        [Header("Tank")]
        public TideWater tide;
        /// <summary>
        /// Awake writes each pump's array index and a back-reference into it. EvPump carries that
        /// index as its int argument, so every receiver can find the same pump.
        /// </summary>
        public TankPump[] pumps;
        [Tooltip("World box of the tank interior (floor to deck)")] public Bounds tank;
        [Tooltip("Where it rams the sea window (inside the tank, on the floor)")] public Transform windowPoint;
        [Header("Body")]
        [Tooltip("Body segments then the tail, in order behind the head")] public Transform[] segments;
        /// <summary>
        /// Read in step with segments. A segment with no matching entry falls back to 2m spacing.
        /// </summary>
        [Tooltip("Centre-to-centre spacing per segment")] public float[] spacing;
        public Transform jaw;
        [Tooltip("Lab eels parked (active but dormant) in the tank; it calls them in phase 2")]
        public List<DungeonEnemy> eels = new List<DungeonEnemy>();
        [Header("Effects")] public GameObject chargeFx, zapFx, swirlFx, jets, cracks;

        [Header("Tuning")]
        public float cruiseSpeed = 4.2f, lungeSpeed = 12f, strandSeconds = 12f, zapDps = 22f, swirlSpeed = 2.6f;

        /// <summary>
        /// Stored in two bits of StateFlags. PumpSabotaged only increments it while it is below 3,
        /// so it stays in range.
        /// </summary>
        int level; // pumps broken 0-3
        public int Level => level;
        public bool Stranded => stranded;
        public bool Charging => charging;
        public bool Zapping => zapping;
        public bool Swirling => swirl;
        public bool Refilling => refilling;

        bool stranded, charging, zapping, swirl, refilling, jawOpen;
        /// <summary>
        /// Earliest time for a phase-3 discharge. OnPhase sets it 4s ahead, Discharge 11s after a
        /// zap, and StrandedRoutine 6s after a refill.
        /// </summary>
        float nextCharge;
        /// <summary>
        /// Set on entering phase 2. Brain only acts on it once the tank is full (level 0) and not
        /// refilling.
        /// </summary>
        bool pendingEels; int eelsSent;

        /// <summary>
        /// Last placed segment poses. Each frame every segment chases the point where it sat the
        /// frame before.
        /// </summary>
        Vector3[] segPos; Quaternion[] segRot;
        Renderer[] renderers; MaterialPropertyBlock mpb;
        /// <summary>
        /// lastHead gives a frame-to-frame head velocity. vel is its smoothed value, used for
        /// pitch.
        /// </summary>
        Vector3 lastHead, vel;
        float jawAngle, flop, zapTick;

        public override bool Vulnerable => stranded;
        /// <summary>
        /// Sabotage is refused while stranded, while refilling, with all pumps already down, or
        /// after death.
        /// </summary>
        public bool AcceptsSabotage => !stranded && !refilling && level < 3 && !Dead;

        float Floor => tank.min.y;
        /// <summary>
        /// Falls back to the top of the tank box when there is no tide.
        /// </summary>
        float SurfaceY => tide ? tide.Surface : tank.max.y;

        protected override void Awake()
        {
            base.Awake();
            // OnDestroy unsubscribes this handler, so the static event stops calling into a
            // destroyed boss.
            DungeonDirector.CustomEvent += OnCustom;
            if (pumps != null) for (int i = 0; i < pumps.Length; i++) if (pumps[i]) { pumps[i].index = i; pumps[i].boss = this; }
            int n = segments != null ? segments.Length : 0;
            segPos = new Vector3[n]; segRot = new Quaternion[n];
            for (int i = 0; i < n; i++) { segPos[i] = segments[i].position; segRot[i] = segments[i].rotation; }
            var list = new List<Renderer>(GetComponentsInChildren<Renderer>(true));
            // Drops particle renderers and anything under chargeFx, so the emission glow in
            // Animate only tints the body.
            list.RemoveAll(r => r is ParticleSystemRenderer || (chargeFx && r.transform.IsChildOf(chargeFx.transform)));
            renderers = list.ToArray();
            mpb = new MaterialPropertyBlock();
            // Seeding lastHead stops the first frame's velocity from being measured from the world
            // origin.
            lastHead = transform.position;
        }
        void OnDestroy() => DungeonDirector.CustomEvent -= OnCustom;

        /// <summary>
        /// Bits 0-1 hold level, and the bools follow at 4 to 128. For example, level 2, stranded,
        /// with the jaw open packs to 2|4|128 = 134.
        /// </summary>
        protected override int StateFlags() => (level & 3) | (stranded ? 4 : 0) | (charging ? 8 : 0) | (zapping ? 16 : 0) |
                                               (swirl ? 32 : 0) | (refilling ? 64 : 0) | (jawOpen ? 128 : 0);
        protected override void ApplyFlags(int f)
        {
            // Exact inverse of StateFlags, so all packed fields round-trip.
            level = f & 3; stranded = (f & 4) != 0; charging = (f & 8) != 0; zapping = (f & 16) != 0;
            swirl = (f & 32) != 0; refilling = (f & 64) != 0; jawOpen = (f & 128) != 0;
        }

        // === THE BRAIN ===
        protected override IEnumerator Brain()
        {
            yield return new WaitForSeconds(1.5f);
            AlienGame.Net.Toasts.All("Lasers glance off it in deep water! Swim down and SABOTAGE THE 3 PUMPS to drain the tank.");
            while (!Dead)
            {
                if (level >= 3)
                {
                    // the tide has to actually be out before it takes a pounding
                    float wait = 0;
                    // Waits at most 6 seconds for the tide to settle, then strands the boss
                    // anyway.
                    while (tide && !tide.Settled && wait < 6f) { wait += Time.deltaTime; yield return null; }
                    yield return StrandedRoutine();
                    continue;
                }
                // Recomputed on every pass, so swirl stops as soon as refilling starts.
                swirl = Phase >= 2 && !refilling;
                if (pendingEels && level == 0 && !refilling) { pendingEels = false; SendEels(2); } // it calls its own eels
                // A due discharge takes priority over other attacks. The continue re-checks the
                // pump level before anything else runs.
                if (Phase >= 3 && Time.time >= nextCharge) { yield return Discharge(); continue; }
                float bestDist;
                // A target exists only when some player is inside the water. Otherwise the boss
                // surfaces to attack the nearest player wherever they are.
                var target = SwimmerTarget(out bestDist);
                if (target != null)
                {
                    yield return Lunge(target.Value);
                }
                else
                {
                    yield return SurfaceAttack();
                }
                // Skipped once all pumps are down, so stranding begins on the next pass.
                if (level < 3) yield return Cruise(UnityEngine.Random.Range(1f, 2f));
            }
        }

        // === swim physics: the head rides inside the tank's box, above the floor,
        //     below the surface, away from the side walls ===
        Vector3 Clamp(Vector3 p)
        {
            // The ceiling never drops below the floor limit, so the clamp range stays valid as the
            // tank drains. With floor 0 and surface 2, surf = max(1.1, 0.4) = 1.1, which pins the
            // head at y 1.1.
            float surf = Mathf.Max(Floor + 1.1f, SurfaceY - 1.6f);
            p.x = Mathf.Clamp(p.x, tank.min.x + 2.4f, tank.max.x - 2.4f);
            p.z = Mathf.Clamp(p.z, tank.min.z + 2.4f, tank.max.z - 2.4f);
            p.y = Mathf.Clamp(p.y, Floor + 1.1f, surf);
            return p;
        }
        bool InTank(Vector3 feet) // a swimmer is "inside" when under the surface and in the box
        {
            // Tests a point 0.9m above the feet. Players up to 1m below the box floor still count
            // as inside.
            Vector3 h = feet + Vector3.up * 0.9f;
            return h.x > tank.min.x && h.x < tank.max.x && h.z > tank.min.z && h.z < tank.max.z
                   && h.y < SurfaceY && h.y > tank.min.y - 1f;
        }
        Vector3? SwimmerTarget(out float dist)
        {
            dist = float.MaxValue; Vector3? best = null;
            foreach (var p in AlienGame.Boss.BossArena.PlayerPositions())
            {
                if (!InTank(p)) continue;
                float d = Vector3.Distance(p, transform.position);
                // Distance is measured from the feet, but the returned aim point is 0.9m higher.
                if (d < dist) { dist = d; best = p + Vector3.up * 0.9f; }
            }
            return best;
        }
        IEnumerator SwimTo(Vector3 goal, float speed, float maxSeconds, Vector3? face = null)
        {
            float t = 0;
            while (t < maxSeconds && !Dead)
            {
                t += Time.deltaTime;
                // The goal is clamped again every frame because the surface moves with the tide.
                Vector3 to = Clamp(goal) - transform.position;
                if (to.magnitude < 0.3f) break;
                // Each step is capped by the remaining distance, so the head never overshoots. It
                // stops once it is within 0.3m.
                transform.position = Clamp(transform.position + to.normalized * Mathf.Min(to.magnitude, speed * Time.deltaTime));
                // Without a face point it looks along its direction of travel.
                Face(face ?? transform.position + to, 5f);
                yield return null;
            }
        }
        IEnumerator Cruise(float seconds)
        {
            // a lazy arc around the tank, never closer than 2.4m to a wall
            Vector3 c = tank.center;
            // Starts from the boss's current bearing around the tank centre and turns about 1.1
            // radians either way at random.
            float a = Mathf.Atan2(transform.position.z - c.z, transform.position.x - c.x) + (UnityEngine.Random.value < 0.5f ? 1.1f : -1.1f);
            // The radius is 55% of the smaller half-width. A 20 by 30 tank has extents 10 and 15,
            // giving r = 5.5.
            float r = Mathf.Min(tank.extents.x, tank.extents.z) * 0.55f;
            // The depth is picked between 30% and 70% of the water column.
            var goal = new Vector3(c.x + Mathf.Cos(a) * r, Mathf.Lerp(Floor, SurfaceY, UnityEngine.Random.Range(0.3f, 0.7f)), c.z + Mathf.Sin(a) * r);
            yield return SwimTo(goal, cruiseSpeed, seconds);
        }
        IEnumerator Lunge(Vector3 target)
        {
            // jawOpen is packed into the state flags along with the other bools.
            jawOpen = true;
            Vector3 aim = Clamp(target);
            Slam(aim, 2.8f, 16f, 1.3f, ShotStyle.Torpedo);
            float t = 0;
            // A 0.75s wind-up that backs away from the aim point at 1.2 m/s.
            while (t < 0.75f && !Dead) { t += Time.deltaTime; Face(aim, 7f); transform.position = Clamp(transform.position - (aim - transform.position).normalized * Time.deltaTime * 1.2f); yield return null; }
            // A dash of at most 0.65s. At lungeSpeed 12 that covers up to 7.8m.
            yield return SwimTo(aim, lungeSpeed, 0.65f, aim);
            yield return new WaitForSeconds(0.35f);
            jawOpen = false;
            yield return new WaitForSeconds(0.4f);
        }
        IEnumerator SurfaceAttack()
        {
            // swim up under the surface, then slam a nearby target or spit a fan of spores
            float bestDist;
            var target = NearestPlayer(out bestDist);
            // Asks for 1.2m under the surface, but Clamp lowers that to 1.6m under.
            Vector3 up = Clamp(new Vector3(target.x, SurfaceY - 1.2f, target.z));
            yield return SwimTo(up, cruiseSpeed * 1.2f, 2.4f, target);
            // Bails out if the last pump broke during the swim, so Brain can strand the boss
            // straight away.
            if (Dead || level >= 3) yield break;
            target = NearestPlayer(out bestDist);
            yield return TurnTo(target, 0.4f);
            // Horizontal distance only; height difference is ignored.
            Vector3 fromHead = target - transform.position; fromHead.y = 0;
            // Within 9m it is a coin flip between a slam and a fan. Farther away it always fires
            // the fan.
            if (fromHead.magnitude < 9f && UnityEngine.Random.value < 0.5f)
            {
                Slam(new Vector3(target.x, target.y, target.z), 3.2f, 18f, 1.1f, ShotStyle.Rock);
                yield return new WaitForSeconds(1.5f);
            }
            else
            {
                jawOpen = true;
                yield return new WaitForSeconds(0.45f);
                // The spores leave from 3.6m ahead of the head.
                var muzzle = transform.position + transform.forward * 3.6f + Vector3.up * 0.2f;
                // Five spores from phase 2 on, three before that.
                Fan(muzzle, target + Vector3.up, Phase >= 2 ? 5 : 3, 16f, 15f, ShotStyle.Spore, 10f);
                yield return new WaitForSeconds(0.5f);
                jawOpen = false;
                yield return new WaitForSeconds(0.6f);
            }
        }
        IEnumerator Discharge()
        {
            charging = true;
            // The 2.6 sent here matches the wind-up loop below.
            DungeonNet.Send(EvCharge, transform.position, Vector3.zero, 0, 2.6f);
            // it rises to the core (centre of the tank, mid-water) and winds up
            float t = 0;
            var mid = Clamp(new Vector3(tank.center.x, Mathf.Lerp(Floor, SurfaceY, 0.45f), tank.center.z));
            // Drifts to mid-water at 3 m/s. Breaking the last pump cuts the wind-up short.
            while (t < 2.6f && !Dead && level < 3) { t += Time.deltaTime; transform.position = Vector3.MoveTowards(transform.position, mid, Time.deltaTime * 3f); yield return null; }
            charging = false;
            // An interrupted discharge leaves nextCharge alone; StrandedRoutine sets it
            // afterwards.
            if (Dead || level >= 3) yield break;
            zapping = true;
            DungeonNet.Send(EvZap, transform.position, Vector3.zero, 0, 2.6f);
            yield return new WaitForSeconds(2.6f);
            zapping = false;
            // The cooldown counts from the end of the zap.
            nextCharge = Time.time + 11f;
        }
        IEnumerator StrandedRoutine()
        {
            // Clears every attack flag so no effect or zap continues while it lies on the floor.
            stranded = true; swirl = false; charging = false; zapping = false; jawOpen = false;
            DungeonNet.Send(EvStrand, transform.position, Vector3.zero, 0, strandSeconds);
            Health -= maxHealth * 0.05f; TakeDamage(0.01f);
            // its eels die off
            foreach (var e in eels) if (e && e.IsAwake && !e.Dead) e.TakeDamage(e.Health + 1f);
            // Sinks over one second to 1m above the floor. The elapsed time t is used directly as
            // the lerp factor.
            var down = transform.position; down.y = Floor + 1.0f;
            float t = 0; var from = transform.position;
            while (t < 1f && !Dead) { t += Time.deltaTime; transform.position = Vector3.Lerp(from, down, t); yield return null; }
            // flopping: the damage window
            float end = Time.time + strandSeconds, nextFlop = Time.time + 2f;
            while (Time.time < end && !Dead)
            {
                if (Time.time >= nextFlop) { nextFlop = Time.time + 2.6f; Slam(transform.position + new Vector3(Random.Range(-3f, 3f), -0.9f, Random.Range(-3f, 3f)), 3f, 12f, 0.9f, ShotStyle.Rock); }
                yield return null;
            }
            if (Dead) yield break;
            // claws upright and RAMS the sea window
            stranded = false;
            if (windowPoint)
            {
                var wp = windowPoint.position; wp.y = Floor + 1.2f;
                t = 0; from = transform.position;
                // Faces a point beyond the window, along its direction of travel.
                while (t < 2.2f && !Dead) { t += Time.deltaTime; transform.position = Vector3.Lerp(from, wp, Mathf.SmoothStep(0, 1, t / 2.2f)); Face(wp + (wp - from), 4f); yield return null; }
            }
            // Resetting level makes Update raise the tide at the refill rate. Refilling also
            // blocks sabotage until the tide settles.
            refilling = true; level = 0;
            DungeonNet.Send(EvSmash, windowPoint ? windowPoint.position : transform.position, Vector3.zero, 0, 0f);
            float w = 0;
            yield return new WaitForSeconds(0.5f);
            // Rises with the water at 1.5 m/s for at most 9s.
            while (tide && !tide.Settled && w < 9f && !Dead) { w += Time.deltaTime; transform.position = Clamp(transform.position + Vector3.up * Time.deltaTime * 1.5f); yield return null; }
            refilling = false;
            // EvRearm resets the pumps to unbroken on every receiver.
            DungeonNet.Send(EvRearm, transform.position, Vector3.zero, 0, 0f);
            // Gives players 6s before the next phase-3 discharge can start.
            nextCharge = Time.time + 6f;
        }

        // === phases ===
        protected override void OnPhase(int phase)
        {
            // Only sets pendingEels; Brain sends the eels later. Phase 3 schedules the first
            // charge 4s ahead.
            if (phase == 2) { AlienGame.Net.Toasts.All("The LEVIATHAN thrashes: the tank is SWIRLING, and it's calling its eels!"); pendingEels = true; }
            else if (phase == 3) { AlienGame.Net.Toasts.All("It's crackling with stolen lab power! When it GLOWS, get OUT of the water!"); nextCharge = Time.time + 4f; }
        }
        void SendEels(int n)
        {
            // Null entries still use up a slot in eelsSent.
            for (int i = 0; i < n && eelsSent < eels.Count; i++)
            {
                var e = eels[eelsSent++];
                if (e) Summon(e);
            }
        }

        // === pumps ===
        public void PumpSabotaged(TankPump pump)
        {
            // The Broken check stops one pump from being counted twice.
            if (!AcceptsSabotage || !pump || pump.Broken) return;
            level++;
            // The new level travels as the float argument, and the pump index as the int.
            DungeonNet.Send(EvPump, pump.transform.position, Vector3.zero, pump.index, level);
            AlienGame.Net.Toasts.All(level >= 3 ? "All three pumps down! The tank is draining: it's going to be STRANDED!" : $"Pump sabotaged! The tank drops ({level}/3 pumps).");
        }
        /// <summary>
        /// Calls after the third break are refused by AcceptsSabotage.
        /// </summary>
        public void DebugBreakAllPumps() { foreach (var p in pumps) if (p && !p.Broken) PumpSabotaged(p); }
        /// <summary>
        /// Only runs on the server, and not after death.
        /// </summary>
        public void DebugDischarge() { if (AlienGame.Net.Net.IsServer && !Dead) StartCoroutine(Discharge()); }

        // === custom events ===
        void OnCustom(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            if (kind == EvPump)
            {
                // The index is range-checked before the pump is marked broken.
                if (pumps != null && i >= 0 && i < pumps.Length && pumps[i]) pumps[i].SetBroken(true);
            }
            else if (kind == EvRearm)
            {
                if (pumps != null) foreach (var p in pumps) if (p) p.SetBroken(false);
                Local("The pumps rebooted and the tank is full again: sabotage them again!");
            }
            else if (kind == EvStrand)
            {
                Local("STRANDED! It's flopping on the tank floor: BURN IT NOW!");
                AlienGame.Boss.Mower.MowerAttacks.Puff(transform.position, 3f, new Color(0.7f, 0.9f, 1f), 1.2f);
                AlienGame.Core.Rumble.Pulse(0.7f, 0.8f, 0.4f);
            }
            else if (kind == EvSmash)
            {
                Local("It RAMMED the sea window! The ocean is pouring back in!");
                AlienGame.Boss.Mower.MowerAttacks.Explosion(a + Vector3.up, 2.5f, 0f, null);
                AlienGame.Audio.AudioManager.PlayLocal("impact_metal", a, 1f, 120f);
                AlienGame.Core.Rumble.Pulse(1f, 1f, 0.6f);
            }
            else if (kind == EvCharge) { Local("IT'S GLOWING! GET OUT OF THE WATER!"); AlienGame.Audio.AudioManager.PlayLocal("power_on", a, 1f, 80f); }
            else if (kind == EvZap) { AlienGame.Audio.AudioManager.PlayLocal("zap", a, 1f, 120f); AlienGame.Core.Rumble.Pulse(0.4f, 0.5f, 0.5f); }
        }
        /// <summary>
        /// Does nothing when there is no HUD instance.
        /// </summary>
        static void Local(string s) { AlienGame.UI.PlayerHUD.Instance?.ShowToast(s); }

        // === per-frame: the tide, the effects, the electrified water, the swirl, the body ===
        protected override void Update()
        {
            // The base update stops at death, but the visuals below keep running so the belly-up
            // animation plays.
            if (!Dead) base.Update();
            float dt = Time.deltaTime;
            // Only called when the tide's Level differs from the pump count. It uses the faster
            // 2.4 rate while refilling.
            if (tide && !Dead && tide.Level != level) tide.SetLevel(level, refilling ? 2.4f : 1.4f);
            // Effects are switched only when their state changes.
            if (chargeFx) { bool on = charging && !Dead; if (chargeFx.activeSelf != on) chargeFx.SetActive(on); }
            if (zapFx) { bool on = zapping && !Dead; if (zapFx.activeSelf != on) zapFx.SetActive(on); }
            // Swirling also needs the boss to be not stranded and the pumps not all down.
            bool sw = swirl && !stranded && level < 3 && !Dead;
            if (swirlFx && swirlFx.activeSelf != sw) swirlFx.SetActive(sw);
            if (jets && jets.activeSelf != refilling) jets.SetActive(refilling);
            if (cracks && cracks.activeSelf != refilling) cracks.SetActive(refilling);
            var p = AlienGame.Player.PlayerController.Instance;
            if (p && !Dead)
            {
                // The water test uses a point 0.4m above the player's feet.
                bool inWater = tide && tide.Water.Contains(p.transform.position + Vector3.up * 0.4f);
                if (zapping && inWater)
                {
                    zapTick -= dt;
                    // Four ticks per second of zapDps/4 each. With zapDps 22 that is 5.5 damage
                    // per tick.
                    if (zapTick <= 0) { zapTick = 0.25f; DungeonAttacks.Hurt(zapDps * 0.25f, "ELECTRIFIED WATER! GET OUT!"); }
                }
                if (sw && inWater && p.IsSwimming)
                {
                    Vector3 outward = p.transform.position - tank.center; outward.y = 0;
                    // Players within 1m of the centre are skipped, because there the outward
                    // direction is unreliable.
                    if (outward.sqrMagnitude > 1f)
                    {
                        // For outward (1,0,0) the tangent is (0,0,-1), which gives a horizontal
                        // circling push.
                        Vector3 tang = Vector3.Cross(Vector3.up, outward.normalized);
                        // Adds a small inward pull of 0.4 against the circling push. Scaling by dt
                        // keeps the shove independent of frame rate.
                        p.Shove((tang * swirlSpeed - outward.normalized * 0.4f) * dt * 4f);
                    }
                }
            }
            Animate(dt);
        }

        // head leads, body follows with real spacing; velocity pitches the snout, the body
        // sways (and, Stranded, flops). Mouth opens on lunges, while charging and when stranded.
        void Animate(float dt)
        {
            var head = transform.position;
            // A finite-difference head velocity. A zero dt gives zero velocity and avoids a
            // division by zero.
            Vector3 pv = dt > 0 ? (head - lastHead) / dt : Vector3.zero;
            lastHead = head;
            // Low-pass smoothing, so pitch does not jitter from frame to frame.
            vel = Vector3.Lerp(vel, pv, dt * 4f);
            if (stranded && !Dead) flop += dt * 5f;
            else flop = Mathf.MoveTowards(flop, Mathf.Round(flop / Mathf.PI) * Mathf.PI, dt * 3f); // settle and stop rolling
            // This local belly shadows the field. When dead it reads the field that BellyUp
            // drives.
            float belly = Dead ? this.belly : (stranded ? Mathf.Sin(flop) * 35f : Mathf.Sin(Time.time * 1.7f) * 4f);
            if (visual)
            {
                // Pitch comes from vertical against horizontal speed. The extra 0.5 keeps
                // near-vertical motion stable, and the result is clamped to ±35°.
                float pitch = Dead || stranded ? 0f : Mathf.Clamp(-Mathf.Atan2(vel.y, new Vector2(vel.x, vel.z).magnitude + 0.5f) * Mathf.Rad2Deg, -35f, 35f);
                float yaw = stranded ? Mathf.Cos(flop) * 15f : Mathf.Sin(Time.time * 2.2f) * 6f;
                visual.localRotation = Quaternion.Slerp(visual.localRotation, Quaternion.Euler(pitch, yaw, belly), dt * 6f);
            }
            // At 120°/s the jaw opens from 0 to 30° in 0.25s.
            jawAngle = Mathf.MoveTowards(jawAngle, (jawOpen || stranded || charging) ? 30f : 0f, dt * 120f);
            // When stranded the jaw flaps between half and fully open.
            if (jaw) jaw.localRotation = Quaternion.Euler(jawAngle * (stranded ? 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(flop * 1.3f)) : 1f), 0, 0);
            if (segments != null)
            {
                Vector3 ahead = head;
                Quaternion aheadRot = visual ? visual.rotation : transform.rotation;
                for (int i = 0; i < segments.Length; i++)
                {
                    if (!segments[i]) continue;
                    float sp = spacing != null && i < spacing.Length ? spacing[i] : 2f;
                    Vector3 np = segPos[i];
                    Vector3 d = np - ahead;
                    // A segment sitting on the point ahead is pushed out behind the head instead.
                    if (d.sqrMagnitude < 0.0001f) d = -transform.forward;
                    // Follow-the-leader step: each segment is placed exactly sp from the one
                    // ahead, along its old direction.
                    np = ahead + d.normalized * sp;
                    // A travelling wave: each segment lags the one ahead by 0.8 radians.
                    float wave = Mathf.Sin(Time.time * 3f - i * 0.8f) * (stranded ? 0.25f : 0.12f);
                    np += transform.right * wave * dt * 10f;
                    // stranded or nearly dry: contour down to the floor
                    if (!Dead && (stranded || (SurfaceY - Floor) < 2f)) np.y = Mathf.Max(Floor + 0.9f, np.y - dt * 4f);
                    // Segments keep only 1m from the walls, where the head keeps 2.4m.
                    np.x = Mathf.Clamp(np.x, tank.min.x + 1f, tank.max.x - 1f);
                    np.z = Mathf.Clamp(np.z, tank.min.z + 1f, tank.max.z - 1f);
                    np.y = Mathf.Max(np.y, Floor + 0.6f);
                    Vector3 lookAt = ahead - np;
                    float roll = Dead ? belly : (stranded ? Mathf.Sin(flop - i * 0.6f) * 35f : 0f);
                    // Each segment faces the one ahead. If the two coincide it copies that
                    // segment's rotation.
                    Quaternion sr = lookAt.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(lookAt, Vector3.up) * Quaternion.Euler(0, 0, roll) : aheadRot;
                    segPos[i] = np; segRot[i] = sr;
                    segments[i].SetPositionAndRotation(np, sr);
                    ahead = np; aheadRot = sr;
                }
            }
            bool glow = !Dead && (charging || zapping);
            // glowWasOn allows one extra pass after the glow ends, which clears the property
            // blocks.
            if (glow || glowWasOn)
            {
                glowWasOn = glow;
                // The zap glow flickers between 2.4 and 3.9. The charge glow blinks between 1.8
                // and 0.4, six times per second.
                float g = zapping ? 2.4f + Mathf.PerlinNoise(Time.time * 20f, 0) * 1.5f
                                  : (Mathf.Repeat(Time.time * 6f, 1f) < 0.5f ? 1.8f : 0.4f);
                foreach (var r in renderers)
                {
                    if (!r) continue;
                    if (glow)
                    {
                        mpb.Clear();
                        // The glow goes through a per-renderer property block, so the shared
                        // materials are not changed.
                        mpb.SetColor("_EmissionColor", new Color(0.35f, 0.85f, 1.3f) * g);
                        r.SetPropertyBlock(mpb);
                    }
                    else r.SetPropertyBlock(null);
                }
            }
        }

        /// <summary>
        /// belly is written by BellyUp and read by Animate once dead. glowWasOn remembers the
        /// previous frame's glow.
        /// </summary>
        float belly; bool glowWasOn;
        protected override void OnDefeatedFx() => StartCoroutine(BellyUp());
        IEnumerator BellyUp()
        {
            // Clears every flag that would keep effects or glow on after death.
            charging = zapping = swirl = jawOpen = false;
            if (chargeFx) chargeFx.SetActive(false);
            if (zapFx) zapFx.SetActive(false);
            foreach (var r in renderers) if (r) r.SetPropertyBlock(null);
            // Four puffs spaced 0.3s apart.
            for (int i = 0; i < 4; i++) { AlienGame.Boss.Mower.MowerAttacks.Puff(transform.position + UnityEngine.Random.insideUnitSphere * 2f, 2f, new Color(0.7f, 0.95f, 1f), 1.0f); yield return new WaitForSeconds(0.3f); }
            float t = 0; var from = transform.position;
            while (t < 3f)
            {
                // Rolls to 180° over three seconds.
                t += Time.deltaTime; belly = Mathf.Lerp(0, 180, Mathf.SmoothStep(0, 1, t / 3f));
                // float up to the surface, belly-up
                float surf = Mathf.Max(Floor + 1.2f, SurfaceY - 0.9f);
                transform.position = Vector3.Lerp(from, new Vector3(from.x, surf, from.z), Mathf.SmoothStep(0, 1, t / 3f));
                yield return null;
            }
        }
    }
}
