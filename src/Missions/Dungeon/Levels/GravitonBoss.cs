/*
 * Runs a hovering dungeon boss whose damage window depends on luring it onto floor pads. Its host
 * side, ticked from Update, moves it toward a point near the nearest player, charges and locks
 * pads, detects players who reach its core, and counts knockdowns. The Brain coroutine picks the
 * attacks. The host packs its state into flags that remote clients unpack through ApplyFlags.
 * One-off effects such as wells, crashes, smashes and locks travel as custom events that every
 * peer draws in OnCustom. Each GravitonPad reads the boss's lock and charge to light itself, and
 * turns its JumpPad on only while locked, aiming the launch just under the core.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Missions.Planets;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // Hovers over the dome floor, luring himself toward the nearest player. Hovering over a pad
    // charges it until it locks. A locked pad launches players into his core. A launch hit
    // knocks him down, and while he is down his core is open to damage.
    //
    // From phase 2 he flips the arena gravity between light and heavy every few seconds.
    // In phase 3 he carries a halo of 4 debris chunks. Each launch hit smashes one, and once
    // the halo is gone the next launch hits his core.
    public class GravitonBoss : DungeonBoss
    {
        /// <summary>
        /// Custom event codes sent through DungeonNet and matched in OnCustom.
        /// </summary>
        public const byte EvWell = 101;
        public const byte EvKnock = 102;
        public const byte EvSmash = 103;
        public const byte EvLock = 104;
        /// <summary>
        /// How far below the core a pad launch peaks; it stays inside the -4 to 1.5 height window
        /// that CheckLaunchHits accepts.
        /// </summary>
        public const float LaunchClearance = 3.4f;

        /// <summary>
        /// Handed out in list order by SendDrones, two at each phase change, until the list runs
        /// out.
        /// </summary>
        [Tooltip("Lab drones parked round the dome (active but dormant)")]
        public List<DungeonEnemy> drones = new List<DungeonEnemy>();
        public GravitonPad[] pads;
        public GravityZone arenaZone;
        public float arenaRadius = 17f;
        public float hover = 9f;
        public float lureOffset = 3f;
        [Tooltip("The gravity core sphere (glows; wide open when he's down)")]
        public Renderer core;
        [Tooltip("Orbiting debris chunks (phase 3 shield)")]
        public Transform[] debris;
        [Tooltip("Height of his centre above the floor when crashed")]
        public float downHeight = 2.9f;
        public float downSeconds = 7.5f;
        public float lockSeconds = 4.5f;

        /// <summary>
        /// Arena middle, used to clamp his flight, to aim the lure and as a fallback push direction
        /// in ClearCrashSite.
        /// </summary>
        public Vector3 centre;
        public float floorY;

        /// <summary>
        /// The host times the knockdown with downUntil, while remote clients rely on the replicated
        /// flag bit.
        /// </summary>
        public bool Down => Net.Net.IsServer ? Time.time < downUntil : downFlag;
        public bool HeavyGravity { get; private set; }
        public bool Flipping { get; private set; }
        /// <summary>
        /// Index into pads, or -1 when no pad is locked; the replicated flags can only carry
        /// indices up to 6.
        /// </summary>
        public int LockedPad { get; private set; } = -1;
        public int DebrisLeft { get; private set; }
        public int Knockdowns { get; private set; }
        public override bool Vulnerable => Down;
        public Vector3 CorePosition => core ? core.transform.position : transform.position + Vector3.down * 2f;

        /// <summary>
        /// The pad currently filling, or -1; charge runs from 0 to 1 and locks the pad when it
        /// reaches 1.
        /// </summary>
        private int chargePad = -1;
        private float charge;
        /// <summary>
        /// Per-pad time before which the pad cannot charge again; this sets an upper limit of eight
        /// pads.
        /// </summary>
        private readonly float[] padCooldown = new float[8];
        private float downUntil, lockUntil, hitCooldown, flipAt, nextWellPull;
        private bool downFlag, flipWarn;
        private int dronesSent;
        /// <summary>
        /// Centre and end time of the latest well; a newer well overwrites the older one.
        /// </summary>
        private float wellUntil; private Vector3 wellCentre;
        private MaterialPropertyBlock mpb;

        protected override void Awake()
        {
            base.Awake();
            // CustomEvent is a single static slot, so this boss becomes the only handler for
            // dungeon custom events.
            DungeonDirector.CustomEvent = OnCustom;
            // Each pad learns its own index and its boss, so the pad's Locked check can compare
            // its index with LockedPad.
            for (int i = 0; i < pads.Length; i++) if (pads[i]) { pads[i].index = i; pads[i].boss = this; }
            mpb = new MaterialPropertyBlock();
            // He drives the arena's gravity zone himself
            if (arenaZone) { arenaZone.driven = true; arenaZone.drivenGravity = 1f; arenaZone.drivenJump = 1f; }
        }

        public float ChargeOf(int pad) => pad == chargePad ? charge : 0f;

        // ---------- Replication ----------

        protected override int StateFlags() =>
            (Down ? 1 : 0) | (HeavyGravity ? 2 : 0) | (flipWarn ? 4 : 0) | (Flipping ? 8 : 0) |
            (((LockedPad + 1) & 7) << 4) | (((chargePad + 1) & 7) << 7) |
            ((Mathf.RoundToInt(Mathf.Clamp01(charge) * 15f) & 15) << 10) | ((Mathf.Clamp(DebrisLeft, 0, 7) & 7) << 14);

        /// <summary>
        /// Reverses StateFlags: bits 0 to 3 are down, heavy, warning and flipping; bits 4 to 6 and
        /// 7 to 9 hold the pad index plus one, so 0 means none; bits 10 to 13 hold charge in
        /// sixteenths of 15 steps; bits 14 to 16 hold the debris count. For example, LockedPad 2 is
        /// sent as 3 &lt;&lt; 4, and a charge of 0.4 is sent as 6 and read back as 0.4.
        /// </summary>
        protected override void ApplyFlags(int f)
        {
            downFlag = (f & 1) != 0; HeavyGravity = (f & 2) != 0; flipWarn = (f & 4) != 0; Flipping = (f & 8) != 0;
            LockedPad = ((f >> 4) & 7) - 1; chargePad = ((f >> 7) & 7) - 1;
            charge = ((f >> 10) & 15) / 15f; DebrisLeft = (f >> 14) & 7;
        }

        protected override void Update()
        {
            base.Update();
            // Only the host moves the boss and judges hits; every peer still runs the visuals and
            // the local well pull.
            if (Net.Net.IsServer && Active && !Dead) HostTick();
            Visuals();
            WellPull();

            // While flipping, the arena gravity follows the heavy/light state
            if (arenaZone)
            {
                // While flipping, heavy gravity is set to 2.2 times normal and light gravity to
                // 0.45 times. Phase 3, phases before 2 and death restore 1.
                bool lightPhase = Flipping && !Dead;
                arenaZone.drivenGravity = lightPhase ? (HeavyGravity ? 2.2f : 0.45f) : 1f;
                arenaZone.drivenJump = lightPhase ? (HeavyGravity ? 0.9f : 1.05f) : 1f;
            }
        }

        // ---------- Host brain ----------

        private float HoverHeight => Flipping ? (HeavyGravity ? 6.5f : 13f) : (Phase < 3 ? hover : 9.5f);
        /// <summary>
        /// Hover height and speed are tied together: in heavy gravity he drops to 6.5 and slows to
        /// 2.6, while in light gravity he climbs to 13, out of pad range.
        /// </summary>
        private float Speed => Flipping ? (HeavyGravity ? 2.6f : 5f) : (Phase < 3 ? 3.2f : 3.8f);

        private void HostTick()
        {
            float dt = Time.deltaTime;
            hitCooldown -= dt;
            // Flipping only ticks during phase 2; OnPhase turns it off again at phase 3.
            if (Phase >= 2 && Phase < 3) FlipTick();

            Vector3 p = transform.position;
            // While crashed he only sinks at 18 units a second and then returns, so he neither
            // follows players, charges pads nor takes launch hits.
            if (Time.time < downUntil)   // crashed: sink toward the floor
            {
                p.y = Mathf.MoveTowards(p.y, floorY + downHeight, dt * 18f);
                transform.position = p;
                return;
            }

            if (LockedPad >= 0)          // locked onto a pad: hold over it
            {
                GravitonPad lp = pads[LockedPad];
                Vector3 at = new Vector3(lp.Centre.x, p.y, lp.Centre.z);
                transform.position = Vector3.MoveTowards(p, at, dt * 6f);
                CheckLaunchHits();   // anyone launched from it hits his core
                if (Time.time > lockUntil)
                {
                    // An expired lock puts that pad on a 4 second cooldown, so he cannot charge it
                    // again straight away.
                    padCooldown[LockedPad] = Time.time + 4f;
                    LockedPad = -1;
                    Toasts.All("GRAVITON: \"Ha! No anchor can hold me!\"");
                }
                return;
            }

            // Free flight: lure to lureOffset from the nearest player
            float ignore;
            Vector3 target = NearestPlayer(out ignore);
            // The lure point sits lureOffset from the player toward the arena centre. With centre
            // (0,0,0), a player at (10,0,0) and an offset of 3, the lure is (7,0,0), and it is
            // then clamped to arenaRadius from the centre.
            Vector3 d = centre - target; d.y = 0;
            Vector3 lure = target + (d.sqrMagnitude > 0.01f ? d.normalized * lureOffset : Vector3.zero);
            Vector3 o = lure - centre; o.y = 0;
            if (o.magnitude > arenaRadius) lure = centre + o.normalized * arenaRadius;
            lure.y = floorY + HoverHeight;

            Vector3 cur = new Vector3(p.x, 0, p.z);
            Vector3 wantXZ = new Vector3(lure.x, 0, lure.z);
            // Horizontal and vertical motion are stepped separately, so height always closes at
            // 3.5 a second whatever Speed is.
            Vector3 stepped = Vector3.MoveTowards(cur, wantXZ, Speed * dt);
            float newY = Mathf.MoveTowards(p.y, lure.y, dt * 3.5f);
            transform.position = new Vector3(stepped.x, newY, stepped.z);
            Face(target, 3f);

            // Pad charging: only while hovering over a pad near his hover height
            int under = -1;
            // Uses his position from before this frame's move. Charging is blocked in light
            // flipped gravity, and also while he is more than 2.5 units from his hover height.
            bool onSafeFloor = (!Flipping || HeavyGravity) && Mathf.Abs(p.y - (floorY + HoverHeight)) < 2.5f;
            for (int i = 0; i < pads.Length; i++)
            {
                // The first pad off cooldown within 2.8 units horizontally wins, so the pads array
                // order breaks ties.
                if (!pads[i] || Time.time < padCooldown[i]) continue;
                Vector3 off = pads[i].Centre - p; off.y = 0;
                if (off.magnitude < 2.8f) { under = i; break; }
            }
            if (onSafeFloor && under >= 0)
            {
                if (under != chargePad) { chargePad = under; charge = 0f; }
                // A full charge takes 1.2 seconds, or 0.6 seconds in heavy flipped gravity.
                // Switching to another pad starts again from zero.
                charge += dt / (Flipping && HeavyGravity ? 0.6f : 1.2f);   // heavy gravity charges faster
                if (charge >= 1f) LockServer(under);
            }
            else { charge = Mathf.MoveTowards(charge, 0f, dt * 1.5f); if (charge <= 0f) chargePad = -1; }

            CheckLaunchHits();
        }

        public void LockServer(int pad)
        {
            // Ignores bad indices and a dead boss. Locking clears the charge, so ChargeOf returns
            // 0 for every pad while one is locked.
            if (pad < 0 || pad >= pads.Length || Dead) return;
            LockedPad = pad; chargePad = -1; charge = 0f;
            // A lock lasts lockSeconds, plus one second in phase 3. With the defaults that is 4.5
            // or 5.5 seconds.
            lockUntil = Time.time + lockSeconds + (Phase >= 3 ? 1f : 0f);
            DungeonNet.Send(EvLock, pads[pad].Centre, Vector3.zero, pad, 0f);
            Toasts.All("ANCHOR LOCK! Jump on the glowing pad to launch into his core!");
        }

        // ---------- Launched players ----------

        private void CheckLaunchHits()
        {
            // The 0.9 second cooldown set by LaunchHitServer keeps one launch from counting over
            // several frames.
            if (hitCooldown > 0f) return;
            Vector3 c = CorePosition;
            foreach (Vector3 pl in BossArena.PlayerPositions())
            {
                // vy is the player's height relative to the core, not a velocity; a hit needs the
                // player within 3 units horizontally, from 4 below to 1.5 above the core, and over
                // 1.2 above the floor.
                Vector3 hv = pl - c; float vy = hv.y; hv.y = 0;
                // Airborne only, and close to the core's height
                if (hv.magnitude < 3f && pl.y > floorY + 1.2f && vy > -4f && vy < 1.5f)
                {
                    LaunchHitServer();
                    return;
                }
            }
        }

        public void LaunchHitServer()
        {
            // Hits are ignored while he is dead or already down.
            if (Dead || Down) return;
            hitCooldown = 0.9f;
            if (DebrisLeft > 0)
            {
                // Decrementing first makes the chunk index equal to the new count, which is the
                // chunk Visuals stops drawing, so the smash effect appears where that chunk was.
                DebrisLeft--;   // the halo breaks apart
                Vector3 at = ChunkPosition(DebrisLeft);
                DungeonNet.Send(EvSmash, at, Vector3.zero, DebrisLeft, 0f);
                Toasts.All(DebrisLeft > 0 ? $"Debris smashed! {DebrisLeft} left in his halo." : "Halo GONE! Next launch hits the core!");
                return;
            }
            Knockdown();
        }

        private void Knockdown()
        {
            Knockdowns++;
            LockedPad = -1; chargePad = -1; charge = 0f;
            downUntil = Time.time + downSeconds;
            // Each knockdown chips off 6% of his health
            Health -= maxHealth * 0.06f;
            TakeDamage(0.01f);
            Vector3 hit = new Vector3(transform.position.x, floorY, transform.position.z);
            DungeonNet.Send(EvKnock, hit, Vector3.zero, 0, 0f);
            Toasts.All("DIRECT HIT! Graviton crashed - his core is OPEN: BURN IT!");
            // GetUp waits the same downSeconds as downUntil, so the taunt and halo refill arrive
            // just as Down ends.
            StartCoroutine(GetUp());
        }

        private IEnumerator GetUp()
        {
            yield return new WaitForSeconds(downSeconds);
            if (Dead) yield break;
            if (Phase >= 3)
            {
                // In phase 3 each recovery restores at least 2 chunks, so after a knockdown two
                // more launches are needed to bare the core.
                DebrisLeft = Mathf.Max(DebrisLeft, 2);
                Toasts.All("GRAVITON: \"Fetch me more debris! ...I'll do it myself.\"");
            }
            else Toasts.All("GRAVITON: \"Gravity is ON MY SIDE!\"");
        }

        // ---------- Phase 2: the gravity flip ----------

        private void FlipTick()
        {
            // The first phase 2 tick starts in light gravity, with the first flip 9 seconds later.
            if (!Flipping)
            {
                Flipping = true; HeavyGravity = false;
                flipAt = Time.time + 9f;
            }
            // The warning bit is set for the last 2 seconds before each flip.
            flipWarn = Time.time > flipAt - 2f;
            if (Time.time >= flipAt)
            {
                HeavyGravity = !HeavyGravity;
                // Heavy spells last 7 seconds and light spells 9 seconds.
                flipAt = Time.time + (HeavyGravity ? 7f : 9f);
                Toasts.All(HeavyGravity ? "HEAVY GRAVITY! He's sinking - lure him onto a pad!"
                                        : "LIGHT GRAVITY! He soars out of reach - dodge!");
                // Flipping back to light drops any lock and rests that pad briefly
                if (LockedPad >= 0 && !HeavyGravity) { padCooldown[LockedPad] = Time.time + 2f; LockedPad = -1; }
            }
        }

        // ---------- Phase 3: debris halo + shooter drones ----------

        protected override void OnPhase(int phase)
        {
            // Both phase changes summon two drones; phase 3 also ends the flip cycle and gives the
            // halo 4 chunks.
            if (phase == 2)
            {
                Toasts.All("GRAVITON: \"Let's see you dance when I FLIP THE GRAVITY!\"");
                StartCoroutine(SendDrones(2));
            }
            if (phase == 3)
            {
                Flipping = false; HeavyGravity = false; flipWarn = false;
                DebrisLeft = 4;
                Toasts.All("GRAVITON: \"Behold my DEBRIS HALO!\" - launch through it to smash it apart!");
                StartCoroutine(SendDrones(2));
            }
        }

        private IEnumerator SendDrones(int n)
        {
            // dronesSent persists, so phase 3 carries on from where phase 2 stopped in the drones
            // list.
            for (int i = 0; i < n && dronesSent < drones.Count; i++)
            {
                DungeonEnemy d = drones[dronesSent++];
                if (d) Summon(d);
                yield return new WaitForSeconds(0.6f);
            }
        }

        // ---------- Brain: body slam, gravity wells and chip fans ----------

        protected override IEnumerator Brain()
        {
            // He pauses while down. The turn counter counts slam turns too, which shifts when
            // every third turn brings a well.
            yield return new WaitForSeconds(2f);
            int turn = 0;
            while (!Dead)
            {
                if (Down) { yield return null; continue; }
                turn++;
                float d; Vector3 target = NearestPlayer(out d);
                Vector3 here = transform.position;
                Vector3 gap = target - here; gap.y = 0;
                // A player within 2.5 units under him gets a floor slam, unless a pad is locked;
                // in heavy flipped gravity he recovers faster.
                if (gap.magnitude < 2.5f && LockedPad < 0)   // stepped UNDER him: his body slam
                {
                    Slam(new Vector3(here.x, floorY + 0.05f, here.z), 2.6f, 20f, 1f, ShotStyle.Chip);
                    yield return new WaitForSeconds(Flipping && HeavyGravity ? 1.0f : 1.6f);
                    continue;
                }
                if (turn % 3 == 0)
                {
                    Vector3 victim = RandomPlayer(); victim.y = floorY + 0.05f;
                    float fuse = 2.4f;
                    // The well event lets every peer draw it and pull its local player, while the
                    // Slam lands after the same 2.4 second fuse.
                    DungeonNet.Send(EvWell, victim, Vector3.zero, 0, fuse);
                    Slam(victim, 3.6f, 18f, fuse, ShotStyle.Chip);
                    yield return new WaitForSeconds(1.2f);
                }
                else
                {
                    // Fan size is 5 in phase 3, 6 in light flipped gravity, and 3 otherwise.
                    int n = Phase >= 3 ? 5 : (Flipping && !HeavyGravity ? 6 : 3);   // floating: chips rain from above
                    Fan(CorePosition, target + Vector3.up, n, Phase >= 2 ? 26f : 18f, 10f, ShotStyle.Chip, 10f);
                    // The rock volley only fires while the phase 3 halo still has chunks.
                    if (Phase >= 3 && DebrisLeft > 0)
                        Fan(CorePosition + Vector3.up, RandomPlayer() + Vector3.up, 2, 10f, 15f, ShotStyle.Rock, 12f);
                }
                // Gaps between attacks are 2.2 seconds while a pad is locked, 1.5 seconds in phase
                // 3, and 1.9 seconds otherwise.
                yield return new WaitForSeconds(LockedPad >= 0 ? 2.2f : (Phase >= 3 ? 1.5f : 1.9f));
            }
        }

        // ---------- View ----------

        private void OnCustom(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            // Runs on every peer. The host already holds the state, so only remote clients copy
            // the down flag and debris count from the event.
            if (kind == EvWell) { StartCoroutine(Well(a, f)); return; }
            if (kind == EvKnock) // knockdown blast under him
            {
                MowerAttacks.Explosion(a + Vector3.up * 0.5f, 2.6f, 0f, null);
                Rumble.Pulse(0.9f, 0.9f, 0.45f);
                AudioManager.PlayLocal("gravity_end", a, 1f, 80f);
                if (Net.Net.IsRemoteClient) downFlag = true;
                StartCoroutine(ClearCrashSite(a));
                return;
            }
            if (kind == EvSmash) // a debris chunk shatters
            {
                MowerAttacks.Explosion(a, 1.4f, 0f, null);
                AudioManager.PlayLocal("zap_hit", a, 1f, 60f);
                if (Net.Net.IsRemoteClient) DebrisLeft = i;
                return;
            }
            if (kind == EvLock) // a pad locks
            {
                AudioManager.PlayLocal("power_on", a, 0.9f, 60f);
            }
        }

        // Pushes the local player out from under the crash site
        private IEnumerator ClearCrashSite(Vector3 at)
        {
            // Only the local player is moved. Someone within 4.2 units of the crash point is
            // pushed out to 4.6 units over 0.3 seconds. A player 1.6 units away moves 3.0 units.
            PlayerController pc = PlayerController.Instance;
            if (!pc) yield break;
            CharacterController cc = pc.GetComponent<CharacterController>();
            Vector3 gap = pc.transform.position - at; gap.y = 0;
            if (gap.magnitude > 4.2f || !cc) yield break;
            // A player right on the crash point is pushed away from the arena centre; if the crash
            // is at the centre itself, the push goes along world forward.
            Vector3 dir = gap.sqrMagnitude > 0.04f ? gap.normalized : (centre - at).normalized;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            float need = 4.6f - gap.magnitude;
            float t = 0f;
            while (t < 0.3f && cc && cc.enabled)
            {
                t += Time.deltaTime;
                cc.Move(dir * need * Time.deltaTime / 0.3f);
                yield return null;
            }
        }

        private IEnumerator Well(Vector3 at, float secs)
        {
            wellCentre = at; wellUntil = Time.time + secs;
            AudioManager.PlayLocal("gravity_loop", at, 0.8f, 40f);
            // Colliders are removed so the markers never block movement. The disc shrinks from 18
            // wide to 2 wide over the fuse while the sphere grows and wobbles, and both are
            // destroyed when the fuse ends.
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(disc.GetComponent<Collider>());
            disc.name = "GravityWell";
            disc.transform.position = at + Vector3.up * 0.06f;
            disc.GetComponent<Renderer>().sharedMaterial = DungeonAttacks.Glow(new Color(0.7f, 0.3f, 1f), 2.5f);
            GameObject swirl = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(swirl.GetComponent<Collider>());
            swirl.transform.position = at + Vector3.up * 1.2f;
            swirl.GetComponent<Renderer>().sharedMaterial = DungeonAttacks.Glow(new Color(0.25f, 0.1f, 0.5f), 1.5f);
            float t = 0f;
            while (t < secs)
            {
                t += Time.deltaTime;
                float k = t / secs;
                float w = Mathf.Lerp(18f, 2f, k);
                disc.transform.localScale = new Vector3(w, 0.01f, w);
                swirl.transform.localScale = Vector3.one * Mathf.Lerp(0.4f, 1.8f, k) * (1f + Mathf.Sin(Time.time * 20f) * 0.1f);
                yield return null;
            }
            Object.Destroy(disc);
            Object.Destroy(swirl);
        }

        // Local pull toward an active well, warning at most once a second
        private void WellPull()
        {
            // Pulls the local player 2.8 units a second toward the well within 10 units, stopping
            // inside 0.6 so they don't jitter on the centre. It is skipped while input focus is
            // elsewhere.
            if (Time.time > wellUntil) return;
            var pc = PlayerController.Instance;
            if (!pc || !InputFocus.PlayerHasFocus) return;
            Vector3 gap = wellCentre - pc.transform.position; gap.y = 0;
            if (gap.magnitude > 10f || gap.magnitude < 0.6f) return;
            CharacterController cc = pc.GetComponent<CharacterController>();
            if (cc && cc.enabled) cc.Move(gap.normalized * 2.8f * Time.deltaTime);
            if (Time.time > nextWellPull) { nextWellPull = Time.time + 1f; HealthHUD.Warn("GRAVITY WELL! Get out!"); }
        }

        private Vector3 ChunkPosition(int i)
        {
            // Chunks are spread 360 / n degrees apart, 90 degrees apart for four, spin at 70
            // degrees a second on a 3.6 radius and bob 0.5 up and down.
            float ang = Time.time * 70f + i * 360f / Mathf.Max(1, debris != null ? debris.Length : 4);
            return CorePosition + Vector3.up * 0.6f + Quaternion.Euler(0f, ang, 0f) * new Vector3(3.6f, Mathf.Sin(Time.time * 2f + i) * 0.5f, 0f);
        }

        private void Visuals()
        {
            bool down = Down;
            if (visual)
            {
                // Shakes while locked, tilts when crashed, sways otherwise
                Quaternion target = Quaternion.identity;
                if (down) target = Quaternion.Euler(12f, 0f, -9f);
                else if (LockedPad >= 0) target = Quaternion.Euler(Mathf.Sin(Time.time * 31f) * 3f, 0f, Mathf.Cos(Time.time * 27f) * 3f);
                else target = Quaternion.Euler(Mathf.Sin(Time.time * 1.3f) * 3f, 0f, Mathf.Cos(Time.time * 1.1f) * 3f);
                // Slerping at rate 8 blends between the tilt, shake and sway poses rather than
                // snapping.
                visual.localRotation = Quaternion.Slerp(visual.localRotation, target, Time.deltaTime * 8f);
            }
            if (core)
            {
                Color c = down ? new Color(1f, 0.35f, 0.95f) : new Color(0.55f, 0.35f, 1f);
                float glow = down ? 3.2f + Mathf.Sin(Time.time * 10f) : 1.4f + Mathf.Sin(Time.time * 3f) * 0.3f;
                // A property block changes this renderer's colour without changing the shared
                // material.
                mpb.Clear();
                mpb.SetColor("_BaseColor", c);
                mpb.SetColor("_EmissionColor", c * glow);
                core.SetPropertyBlock(mpb);
                core.transform.localScale = Vector3.Lerp(core.transform.localScale, Vector3.one * (down ? 1.7f : 1.15f), Time.deltaTime * 6f);
            }
            if (debris != null)
            {
                for (int i = 0; i < debris.Length; i++)
                {
                    if (!debris[i]) continue;
                    // Chunks at indices below DebrisLeft are shown, so smashing always hides the
                    // highest index.
                    bool show = i < DebrisLeft && !Dead;
                    if (debris[i].gameObject.activeSelf != show) debris[i].gameObject.SetActive(show);
                    if (show)
                    {
                        debris[i].position = ChunkPosition(i);
                        debris[i].Rotate(40f * Time.deltaTime, 70f * Time.deltaTime, 0f);
                    }
                }
            }
        }
    }

    // A jump pad that only fires while the boss is locked onto it; its launch aims at his core.
    [RequireComponent(typeof(JumpPad))]
    public class GravitonPad : MonoBehaviour
    {
        /// <summary>
        /// Set by the boss in its Awake; Locked compares it with the boss's LockedPad.
        /// </summary>
        public int index;
        public GravitonBoss boss;
        [Tooltip("Floor ring that fills up while charging")]
        public Renderer ring;
        [Tooltip("Tether beam to the boss (scaled to reach him)")]
        public Transform tether;
        public Renderer glow;

        private JumpPad pad;
        private MaterialPropertyBlock mpb;

        public bool Locked => boss && boss.LockedPad == index;
        public Vector3 Centre => transform.position;

        private void Awake() { pad = GetComponent<JumpPad>(); mpb = new MaterialPropertyBlock(); }

        private void Update()
        {
            bool locked = Locked;
            // The JumpPad works only while the boss is locked onto this pad.
            pad.enabled = locked;
            if (locked && boss)
            {
                // Launch to just below the core
                PlayerController pc = PlayerController.Instance;
                // The launch speed follows v = sqrt(2gh), so the jump peaks h above the pad,
                // LaunchClearance under the core. With g 20 and h 5, that gives about 14.1. Each
                // peer uses its own player's gravity, and h never drops below 2.6.
                float grav = pc ? Mathf.Abs(pc.gravity) : 20f;
                float height = Mathf.Max(2.6f, boss.CorePosition.y - GravitonBoss.LaunchClearance - transform.position.y);
                pad.launch = new Vector3(0f, Mathf.Sqrt(2f * grav * height), 0f);
            }
            // The ring shifts from blue toward yellow as the charge fills, and turns pink and
            // pulses while locked.
            float ch = boss ? boss.ChargeOf(index) : 0f;
            Color c = locked ? new Color(1f, 0.35f, 0.95f)
                : ch > 0f ? Color.Lerp(new Color(0.3f, 0.7f, 1f), new Color(1f, 0.85f, 0.2f), ch)
                : new Color(0.25f, 0.55f, 0.9f);
            float g = locked ? 2.2f + Mathf.Sin(Time.time * 12f) * 0.8f : 0.8f + ch * 1.6f;
            if (ring) { mpb.Clear(); mpb.SetColor("_BaseColor", c); mpb.SetColor("_EmissionColor", c * g); ring.SetPropertyBlock(mpb); }
            if (glow) { mpb.Clear(); mpb.SetColor("_BaseColor", c); mpb.SetColor("_EmissionColor", c * g); glow.SetPropertyBlock(mpb); }
            if (tether)
            {
                tether.gameObject.SetActive(locked);
                if (locked && boss)
                {
                    // The tether sits directly under the core, halfway between pad height and core
                    // height, and its y scale is half the gap, at least 0.5.
                    Vector3 top = boss.CorePosition, at = transform.position, d = top - at;
                    float len = Mathf.Max(0.5f, d.y);
                    tether.position = new Vector3(top.x, at.y + len * 0.5f, top.z);
                    tether.localScale = new Vector3(tether.localScale.x, len * 0.5f, tether.localScale.z);
                }
            }
        }
    }
}
