using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// PRISMARCH, warden of the crystal cavern (a DungeonBoss).
    /// Lasers glance off its crystal hide: only its OWN prism beam, reflected off a mirror pillar that faces it,
    /// cracks the hide and opens a weak window. From phase 2 the floor ices over and icicles rain; in phase 3 it wakes
    /// SHARDLINGS that are tethered to it and heal it while they live.
    /// The server runs the fight; clients show the charge, the beam and the cracks from level events.
    /// </summary>
    public class CrystalGolemBoss : DungeonBoss
    {
        public MirrorPillar[] pillars;

        public IceSurface arenaIce;

        [Tooltip("The chest prism (beam origin)")]
        public Transform prism;

        public Light prismLight;

        public Transform crystals;

        public Transform armL, armR;

        public GameObject cracked, core;

        [Tooltip("Shardlings parked (active, dormant) in the wall geodes; woken in phase 3")]
        public List<DungeonEnemy> shards = new List<DungeonEnemy>();

        public float moveSpeed = 2.6f;
        public float beamDamage = 30f;
        public float pillarRegrow = 16f;

        [Tooltip("Share of max health each live Shardling heals per second")]
        public float shardHeal = 0.006f;

        /// <summary>How many times the crystal hide cracked so far</summary>
        public int Cracks { get; private set; }

        /// <summary>How many beams it has charged</summary>
        public int BeamsFired => beamsFired;

        /// <summary>True while the arena floor is iced.</summary>
        public bool FloorIced { get; private set; }

        /// <summary>
        /// These hold Time.time deadlines, and a state is on while Time.time is below its deadline.
        /// </summary>
        float exposedUntil, stunnedUntil;
        float slamUntil;
        float nextBeam, nextRain;
        bool charging;
        int shardsSent;
        /// <summary>
        /// Counts every charge that starts, including ones cut short.
        /// </summary>
        int beamsFired;

        // aim: locked on charge-up before the beam really fires (server decides)
        Vector3 aimFrom, aimTo;
        bool aimLocked;
        float aimShownUntil;
        LineRenderer aimLine;
        Material aimMat, lockMat;

        /// <summary>
        /// One tether per shardling, created when first needed and then only toggled.
        /// </summary>
        readonly Dictionary<DungeonEnemy, LineRenderer> tethers = new Dictionary<DungeonEnemy, LineRenderer>();
        float crystalScale = 1f;
        Vector3 lastPos;
        float walkPhase;

        public override bool Vulnerable => Time.time < exposedUntil;

        /// <summary>Stunned for a moment after a crack: it does not attack while it shakes.</summary>
        public bool Stunned => Time.time < stunnedUntil;

        /// <summary>True while the prism beam charges or its aim is shown.</summary>
        public bool Charging => charging || Time.time < aimShownUntil;

        /// <summary>Position of the chest prism (the beam's origin); used by the attacks and the beam path.</summary>
        public Vector3 ChestPos => prism ? prism.position : transform.position + Vector3.up * 4.8f;

        protected override void Awake()
        {
            base.Awake();
            foreach (MirrorPillar p in pillars)
                if (p) p.golem = this;
            // aim line: a thick, clearly visible "this is where the beam goes" beam gets drawn on charge-up for all
            GameObject line = new GameObject("AimLine");
            line.transform.SetParent(transform, false);
            aimLine = line.AddComponent<LineRenderer>();
            aimLine.positionCount = 2;
            aimLine.numCapVertices = 2;
            aimLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Built once and swapped on the line: aimMat while tracking, lockMat once locked.
            aimMat = Core.MaterialLibrary.BeamInstance(new Color(2.4f, 0.6f, 2.8f, 0.7f), 6f, 6f, 2f); aimMat.SetFloat("_VerticalFade", 0f);
            lockMat = Core.MaterialLibrary.BeamInstance(new Color(3f, 3f, 3.4f, 0.95f), 10f, 12f, 3f); lockMat.SetFloat("_VerticalFade", 0f);
            aimLine.sharedMaterial = aimMat;
            aimLine.enabled = false;
            if (cracked) cracked.SetActive(false);
            if (core) core.SetActive(false);
            // Seeds the speed estimate so the first frame does not read a jump.
            lastPos = transform.position;
        }

        /// <summary>
        /// Bits are 1 vulnerable, 2 stunned, 4 charging and 8 slamming. ApplyFlags reads only 1, 2
        /// and 8; Charging on clients comes from aimShownUntil, which charge events refresh.
        /// </summary>
        protected override int StateFlags()
            => (Vulnerable ? 1 : 0) | (Stunned ? 2 : 0) | (charging ? 4 : 0) | (Time.time < slamUntil ? 8 : 0);
        // clients: keep the flagged states alive for a short while between sync updates
        protected override void ApplyFlags(int flags)
        {
            // Each flag keeps the window at least 0.3 s ahead, so the full 7.5 s set by EvCrack is
            // not cut down to 0.3 s.
            if ((flags & 1) != 0) exposedUntil = Mathf.Max(exposedUntil, Time.time + 0.3f);
            if ((flags & 2) != 0) stunnedUntil = Mathf.Max(stunnedUntil, Time.time + 0.3f);
            if ((flags & 8) != 0) slamUntil = Time.time + 0.3f;
        }

        protected override System.Collections.IEnumerator Brain()
        {
            yield return new WaitForSeconds(1.5f);
            Net.Toasts.All("Lasers glance off its crystal hide! Turn a MIRROR PILLAR to face it and hide behind it when it charges its PRISM BEAM.");
            // Rain is skipped until phase 2 whatever nextRain says.
            nextBeam = Time.time + 5f; nextRain = Time.time + 6f;
            while (!Dead)
            {
                if (Stunned) { yield return null; continue; }   // nothing happens while it shakes
                if (Time.time >= nextBeam)
                {
                    yield return PrismBeam(false);
                    // In phase 3 each full beam is followed 0.7 s later by a quick one (1.7 s
                    // charge), unless the first beam cracked the hide.
                    if (Phase >= 3 && !Dead && !Stunned) { yield return new WaitForSeconds(0.7f); if (!Dead && !Stunned) yield return PrismBeam(true); }
                    // The cooldown counts from the end of the beam. In phase 1 that is 3.2 s
                    // charge, 0.8 s recovery, then 10 s.
                    nextBeam = Time.time + (Phase >= 2 ? 8.5f : 10f);
                    continue;
                }
                // continue rechecks the beam timer before any melee.
                if (Phase >= 2 && Time.time >= nextRain) { nextRain = Time.time + 11f; yield return IcicleRain(); continue; }
                // close in, then the ice cone strike
                Vector3 pp = NearestPlayer(out float d);
                if (d > 7.5f)
                {
                    // walk in for a while, then fire an ice fan at the nearest player
                    float t = 0f;
                    // The walk ends early once a beam is due, so walking never delays a beam.
                    while (t < 2.2f && !Dead && !Stunned && Time.time < nextBeam)
                    {
                        t += Time.deltaTime;
                        pp = NearestPlayer(out d);
                        Vector3 v = pp - transform.position; v.y = 0f;
                        // Stops advancing within 5 m but keeps turning toward the player.
                        if (v.magnitude > 5f) Step(v.normalized * moveSpeed * Time.deltaTime);
                        Face(pp, 3f);
                        yield return null;
                    }
                    if (!Dead && !Stunned)
                    {
                        slamUntil = Time.time + 0.5f;
                        Fan(ChestPos + transform.forward * 1.2f, NearestPlayer(out _) + Vector3.up, Phase >= 2 ? 5 : 3,
                            16f, 15f, ShotStyle.Ice, 9f);
                    }
                    yield return new WaitForSeconds(0.9f);
                }
                else
                {
                    yield return TurnTo(pp, 0.5f);
                    if (!Dead && !Stunned)
                    {
                        slamUntil = Time.time + 0.9f;
                        Slam(transform.position + transform.forward * 3.6f, 3.8f, 20f, 0.8f, ShotStyle.Ice);
                        yield return new WaitForSeconds(1.5f);
                    }
                }
            }
        }

        /// <summary>Moves the golem, keeping clear of the mirror pillars and inside the arena.</summary>
        void Step(Vector3 delta)
        {
            // Pillars are handled one at a time in array order. A point closer than radius + 2.1
            // to a pillar centre is moved straight out to that distance. Example: radius 1.5 gives
            // 3.6 m, so a point 2.6 m away moves 1 m outward.
            Vector3 p = transform.position + delta;
            foreach (MirrorPillar pil in pillars)
            {
                if (!pil) continue;
                Vector3 off = p - pil.transform.position; off.y = 0f;
                float min = pil.radius + 2.1f; // keep clear of the pillar
                if (off.magnitude < min) p += off.normalized * (min - off.magnitude);
            }
            if (arena) p = arena.ClampInside(p, 3.5f);
            // Only x and z change; the height stays the golem's own.
            p.y = transform.position.y;
            transform.position = p;
        }

        /// <summary>The charge-up, shown to all by charge events sent every 0.1 s; after the charge the server fires the beam.</summary>
        System.Collections.IEnumerator PrismBeam(bool quick)
        {
            charging = true;
            beamsFired++;
            // Charge lasts 1.7 s for a quick beam, otherwise 3.2, 2.7 or 2.3 s in phases 1, 2 or
            // 3. Tracking stops 0.55 s before the end, so phase 1 locks at 2.65 s and players
            // always get a last 0.55 s to move.
            float charge = quick ? 1.7f : Phase == 1 ? 3.2f : Phase == 2 ? 2.7f : 2.3f;
            float lockAt = charge - 0.55f;
            // The first target is a random player. Each frame after that it is the player closest
            // to the last target, so the aim stays on one player instead of jumping between them.
            Vector3 tgt = RandomPlayer();
            Vector3 aim = tgt + Vector3.up * 1.1f;
            // the first two beams and every fourth one get a warning toast
            if (beamsFired <= 2 || (beamsFired % 4) == 0) Net.Toasts.All("PRISM BEAM charging! Get behind a mirror that faces the golem!");
            float t = 0f, sendAt = 0f;
            while (t < charge && !Dead && !Stunned)
            {
                t += Time.deltaTime;
                if (t < lockAt) { tgt = PlayerNear(tgt); aim = tgt + Vector3.up * 1.1f; Face(aim, 5f); }
                // Clients see the charge only through these events, about ten per second. f
                // becomes 1 once the aim is locked.
                if (Time.time >= sendAt) { sendAt = Time.time + 0.1f; DungeonNet.Send(GlimmerLevel.EvCharge, ChestPos, aim, 0, t >= lockAt ? 1f : 0f); }
                yield return null;
            }
            charging = false;
            // A stun or death during the charge cancels the beam, but the charge has already been
            // counted in beamsFired.
            if (Dead || Stunned) yield break;
            FireServer(aim);
            yield return new WaitForSeconds(0.8f);
        }

        Vector3 PlayerNear(Vector3 last)
        {
            var players = Boss.BossArena.PlayerPositions();
            Vector3 best = last; float bd = float.MaxValue;
            foreach (var p in players) { float d = (p - last).sqrMagnitude; if (d < bd) { bd = d; best = p; } }
            return best;
        }

        // -------- the mirror / beam geometry --------

        /// <summary>First hit along the beam: level geometry or a standing pillar's radius.</summary>
        public Vector3 TraceBeam(Vector3 from, Vector3 dir, out MirrorPillar hitPillar)
        {
            // Walls are ray-cast in 3D, and pillars are tested as flat circles of radius around
            // their centres. Both the server's shot and each peer's aim line use this, so the line
            // ends where the beam stops, given the same pillar state.
            hitPillar = null; dir.Normalize();
            float len = 70f;
            if (Physics.Raycast(from, dir, out var h, 70f, DungeonAttacks.EnvMask, QueryTriggerInteraction.Ignore)) len = h.distance;
            Vector3 d2 = new Vector3(dir.x, 0f, dir.z); float speed = d2.magnitude;
            // A near-vertical beam skips the pillar test, so only the wall hit counts.
            if (speed < 0.05f) return from + dir * len;
            d2 /= speed;
            foreach (MirrorPillar p in pillars)
            {
                if (!p || p.Shattered) continue;
                Vector3 w = p.transform.position - from; w.y = 0f;
                float along = Vector3.Dot(w, d2);
                // Pillars less than 1 m ahead along the beam are ignored.
                if (along < 1.0f) continue; // behind us (or basically on us)
                if ((w - d2 * along).magnitude > p.radius) continue;
                // along is a flat distance. Dividing by speed, the horizontal share of the unit
                // direction, turns it into distance along the tilted beam. Example: speed 0.8,
                // along 10, radius 1.25 gives 9 m flat, or 11.25 m along the beam. The flat
                // distance is never less than 0.5 m.
                float hu = Mathf.Max(0.5f, along - p.radius * 0.8f) / speed;
                if (hu < len) { len = hu; hitPillar = p; }
            }
            return from + dir * len;
        }

        /// <summary>Server: fires the beam. If it hits a mirror pillar that faces the golem, the reflection cracks its crystal hide.</summary>
        public void FireServer(Vector3 aim)
        {
            Vector3 a = ChestPos;
            Vector3 end = TraceBeam(a, aim - a, out var pil);
            // The mirror has to face the golem's root position, not the chest prism.
            bool cracks = pil && pil.FacesPoint(transform.position);
            // i is -1 when no pillar stopped the beam.
            DungeonNet.Send(GlimmerLevel.EvBeamFire, a, end, pil ? pil.index : -1, cracks ? 1f : 0f);
            if (!pil) return;
            if (cracks)// the mirror faces him: the beam comes back at him
            {
                CrackServer();
                return;
            }
            // ran into a wrongly-aimed pillar: it shatters and regrows later
            StartCoroutine(ShatterPillar(pil));
        }

        System.Collections.IEnumerator ShatterPillar(MirrorPillar p)
        {
            // The pillar's state is not set here. It changes when GlimmerLevel handles
            // EvPillarShatter, where f 1 breaks it and f 0 mends it.
            DungeonNet.Send(GlimmerLevel.EvPillarShatter, p.transform.position, Vector3.zero, p.index, 1f);
            yield return new WaitForSeconds(pillarRegrow);
            // If the golem dies before pillarRegrow passes, the mended event is never sent.
            if (!Dead) DungeonNet.Send(GlimmerLevel.EvPillarShatter, p.transform.position, Vector3.zero, p.index, 0f);
        }

        /// <summary>His own beam cracked his crystal hide - the hidden weak point.</summary>
        public void CrackServer()
        {
            // The stun (6 s) ends 1.5 s before the weak window (7.5 s), so the golem can act again
            // while it is still exposed.
            exposedUntil = Time.time + 7.5f; stunnedUntil = Time.time + 6f; Cracks++;
            DungeonNet.Send(GlimmerLevel.EvCrack, transform.position + Vector3.up * 4f, Vector3.zero, Cracks, 0f);
            // the crack chips a share of health, then registers a hit
            Health -= maxHealth * 0.06f;
            TakeDamage(0.01f);
            // A killing crack gets no toast, stomp or shardlings.
            if (Dead) return;
            Net.Toasts.All("Its own beam CRACKED the golem's crystal hide! BURN IT NOW!");
            if (Phase >= 2) StartCoroutine(RecoverStomp());
            if (Phase >= 3) StartCoroutine(SendShards(2));
        }

        /// <summary>After the stagger: a stomp, then the mirror pillars spin out of line and the nearest one shatters if more than three stand.</summary>
        System.Collections.IEnumerator RecoverStomp()
        {
            yield return new WaitForSeconds(6.1f); // weak time is 7.5 - this fires just before it ends
            if (Dead) yield break;
            slamUntil = Time.time + 1f;
            Slam(transform.position, 6.5f, 16f, 1f, ShotStyle.Ice);
            yield return new WaitForSeconds(1f);
            if (Dead) yield break;
            int alive = 0; MirrorPillar nearest = null; float best = float.MaxValue;
            foreach (MirrorPillar p in pillars)
            {
                if (!p || p.Shattered) continue;
                alive++;
                float d = (p.transform.position - transform.position).sqrMagnitude;
                if (d < best) { best = d; nearest = p; }
                // Random.Range with ints never returns 7, so each pillar turns 2 to 6 of 8 steps
                // and never ends on its own step or a neighbouring one. Example: step 7 + 3 = 10,
                // and 10 % 8 = 2.
                int steps = (p.Step + Random.Range(2, 7)) % 8;
                DungeonNet.Send(GlimmerLevel.EvPillarTurn, p.transform.position, Vector3.zero, p.index, steps);
            }
            // Four must be standing, so at least three remain after the shatter.
            if (nearest && alive > 3) StartCoroutine(ShatterPillar(nearest));
            Net.Toasts.All("PRISMARCH stomps: the mirrors spun out of line - turn them back!");
        }

        /// <summary>Phase 2+: icicles drop around each player and at random spots in the arena.</summary>
        System.Collections.IEnumerator IcicleRain()
        {
            Net.Toasts.All("PRISMARCH roars - icicles rain from the ceiling!");
            slamUntil = Time.time + 0.8f;
            yield return new WaitForSeconds(0.5f);
            // Two strikes land within 2.5 m of each player, clamped 1 m inside the arena and set
            // on its floor. The second takes 1.9 instead of 1.4 in that Slam argument.
            foreach (Vector3 p in Boss.BossArena.PlayerPositions())
                for (int i = 0; i < 2; i++)
                {
                    Vector3 c = p + new Vector3(Random.Range(-2.5f, 2.5f), 0f, Random.Range(-2.5f, 2.5f));
                    if (arena) c = arena.ClampInside(c, 1f);
                    c.y = arena ? arena.Floor : 0f;
                    Slam(c, 2.2f, 16f, 1.4f + i * 0.5f, ShotStyle.Ice);
                }
            // Four more land at random spots at least 3 m from the arena edges, and none without
            // an arena.
            for (int i = 0; i < 4 && arena; i++)
            {
                var b = arena.area;
                Slam(new Vector3(Random.Range(b.min.x + 3f, b.max.x - 3f), b.min.y,
                                 Random.Range(b.min.z + 3f, b.max.z - 3f)), 2.2f, 16f, 1.6f, ShotStyle.Ice);
            }
            yield return new WaitForSeconds(1.2f);
        }

        protected override void OnPhase(int phase)
        {
            if (phase == 2)
            {
                Net.Toasts.All("PRISMARCH: \"KRRRSSSH!\" The cavern freezes over - the floor is slick ice now!");
                DungeonNet.Send(GlimmerLevel.EvFloorIce, transform.position, Vector3.zero, 0, 1f);
                // Moves the first rain to 5 s after the freeze.
                nextRain = Time.time + 5f;
            }
            if (phase == 3)
            {
                Net.Toasts.All("PRISMARCH splits off SHARDLINGS - they heal it! Smash them!");
                // Wakes three shardlings. Each crack in phase 3 wakes two more until the list runs
                // out.
                StartCoroutine(SendShards(3));
            }
        }

        System.Collections.IEnumerator SendShards(int n)
        {
            // shardsSent persists across calls, so each list slot is used once over the whole
            // fight. A dead or null shard still uses up its slot.
            for (int i = 0; i < n && shardsSent < shards.Count; i++)
            {
                var s = shards[shardsSent++];
                if (s && !s.Dead) Summon(s);
                yield return new WaitForSeconds(0.5f);
            }
        }

        // ------------------------------------------------------------
        //  Level events
        // ------------------------------------------------------------
        public void OnLevelEvent(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            if (kind == GlimmerLevel.EvCharge) // charge-up: show the aim line
            {
                // Charge events arrive every 0.1 s. The sound plays only when no aim line was
                // shown in the last 0.5 s, so once per charge.
                if (Time.time > aimShownUntil + 0.5f) Audio.AudioManager.PlayLocal("beam_start", a, 1f, 70f);
                // Each event keeps the line up for 0.3 s, which bridges up to two lost events.
                aimFrom = a; aimTo = b; aimLocked = f > 0.5f; aimShownUntil = Time.time + 0.3f;
                return;
            }
            if (kind == GlimmerLevel.EvBeamFire) // beam fired: effects, and hurt the local player if the beam passes through them
            {
                aimShownUntil = 0f;
                bool cracks = f > 0.5f;
                CrystalFx.Beam(a, b, new Color(0.95f, 0.75f, 1f), 0.75f, 0.6f);
                Audio.AudioManager.PlayLocal("zap_hit", a, 1f, 80f);
                Core.Rumble.Pulse(0.35f, 0.5f, 0.2f);
                if (cracks) CrystalFx.Beam(b + Vector3.up * 0.3f, a + Vector3.up * 0.2f, new Color(0.6f, 1f, 1f), 0.85f, 0.7f);
                else Boss.Mower.MowerAttacks.Puff(b, 1f, new Color(0.9f, 0.8f, 1f), 0.5f); // frost burst where it stopped
                var me = Player.PlayerController.Instance;
                // Each peer tests only its own player against a segment that ends where the beam
                // stopped. Standing behind that pillar keeps a player out of the 1.1 m hit zone.
                if (me && CrystalFx.SegmentDistance(DungeonAttacks.Chest(me), a, b) < 1.1f) DungeonAttacks.Hurt(beamDamage, "PRISM BEAM!");
                return;
            }
            if (kind == GlimmerLevel.EvCrack) // all: effect; clients also mirror the weak time
            {
                CrystalFx.Shatter(a, 3f, new Color(0.7f, 0.45f, 1f), 26);
                CrystalFx.Shatter(a + Vector3.down, 2f, new Color(0.45f, 0.95f, 1f), 12);
                Audio.AudioManager.PlayLocal("impact_ceramic", a, 1f, 90f);
                Core.Rumble.Pulse(0.8f, 0.9f, 0.4f);
                if (!Net.Net.IsServer) // the server already set these in CrackServer
                {
                    // Same timings as in CrackServer.
                    exposedUntil = Time.time + 7.5f; stunnedUntil = Time.time + 6f;
                }
                return;
            }
            if (kind == GlimmerLevel.EvFloorIce)
            {
                FloorIced = f > 0.5f;
                if (arenaIce) arenaIce.SetSlippery(FloorIced);
                Audio.AudioManager.PlayLocal("shrink", transform.position, 1f, 90f);
                return;
            }
        }

        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            if (Net.Net.IsServer && Active && !Dead && shards.Count > 0)
            {
                // Each live shardling heals shardHeal of max health per second, only below 45 %
                // and never past it. Example: two live at 0.006 heal 1.2 % per second, taking 40 %
                // to 45 % in about 4.2 s.
                int live = 0;
                foreach (var s in shards) if (s && s.IsAwake && !s.Dead) live++;

                if (live > 0 && Health < maxHealth * 0.45f)
                    Health = Mathf.Min(maxHealth * 0.45f, Health + maxHealth * shardHeal * live * dt);
            }
            UpdateTelegraph();
            UpdateTethers();
            UpdateLook(dt);
        }

        void UpdateTelegraph()
        {
            bool show = Time.time < aimShownUntil && !Dead;
            aimLine.enabled = show;
            if (prismLight)
                prismLight.intensity = show ? (aimLocked ? 9f : 4f + Mathf.Sin(Time.time * 18f) * 1.5f) : (Vulnerable ? 0f : 1.2f);
            if (prism) prism.localScale = Vector3.one * (show ? 1.15f + Mathf.Sin(Time.time * 25f) * 0.08f : 1f);
            if (!show) return;
            // Traced against this peer's own pillar state.
            Vector3 end = TraceBeam(aimFrom, aimTo - aimFrom, out _);
            aimLine.SetPosition(0, aimFrom); aimLine.SetPosition(1, end);
            aimLine.sharedMaterial = aimLocked ? lockMat : aimMat;
            aimLine.widthMultiplier = aimLocked ? 0.26f + Mathf.Sin(Time.time * 40f) * 0.06f : 0.12f;
        }

        void UpdateTethers()
        {
            foreach (var s in shards)
            {
                if (!s) continue;
                bool on = s.IsAwake && !s.Dead && !Dead;
                tethers.TryGetValue(s, out var tether);
                // Disabled rather than destroyed when its shardling sleeps or dies, or the golem
                // dies.
                if (!on) { if (tether) tether.enabled = false; continue; }
                if (!tether)
                {
                    GameObject g = new GameObject("HealTether"); g.transform.SetParent(transform, false);
                    tether = g.AddComponent<LineRenderer>(); tether.positionCount = 2;
                    Material m = Core.MaterialLibrary.BeamInstance(new Color(1.2f, 2.6f, 1.6f, 0.75f), 8f, -6f, 2f); m.SetFloat("_VerticalFade", 0f);
                    tether.sharedMaterial = m;
                    tether.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    tethers[s] = tether;
                }
                tether.enabled = true;
                tether.SetPosition(0, s.transform.position);
                tether.SetPosition(1, ChestPos);
                tether.widthMultiplier = 0.12f + Mathf.Sin(Time.time * 9f) * 0.04f;
            }
        }

        void UpdateLook(float dt)
        {
            if (!visual) return;
            bool exposed = Vulnerable && !Dead;
            // The crystals vanish fast when exposed (8 per second, about 0.13 s) and regrow slowly
            // (0.9 per second, about 1.1 s).
            crystalScale = Mathf.MoveTowards(crystalScale, exposed ? 0f : 1f, dt * (exposed ? 8f : 0.9f));
            // Scale never reaches zero, and the object turns off below 0.01.
            if (crystals) { crystals.localScale = Vector3.one * Mathf.Max(0.001f, crystalScale); crystals.gameObject.SetActive(crystalScale > 0.01f); }
            if (cracked) cracked.SetActive(exposed);
            if (core) { core.SetActive(exposed); if (exposed) core.transform.localScale = Vector3.one * (1.3f + Mathf.Sin(Time.time * 10f) * 0.15f); }

            // Speed comes from the change in position, so it also works when the golem is moved by
            // sync.
            Vector3 d = transform.position - lastPos; d.y = 0f; lastPos = transform.position;
            float vel = dt > 0f ? d.magnitude / dt : 0f;
            walkPhase += vel * dt * 1.6f;
            float bounce = vel > 0.3f ? Mathf.Abs(Mathf.Sin(walkPhase)) * 0.18f : 0f;
            if (Stunned && !Dead)
                visual.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 9f) * 4f, 0f, Mathf.Cos(Time.time * 7f) * 5f);
            else visual.localRotation = Quaternion.Slerp(visual.localRotation, Quaternion.identity, dt * 6f);
            visual.localPosition = new Vector3(0f, bounce, 0f);

            float swing = Mathf.Sin(walkPhase) * 22f * Mathf.Clamp01(vel / 2f);
            Quaternion l, r;
            // Arm pose priority: stunned, then slam, then charge, then the walking swing.
            if (Stunned)
            {
                l = Quaternion.Euler(10f, 0f, -8f); r = Quaternion.Euler(10f, 0f, 8f);
            }
            else if (Time.time < slamUntil)
            {
                l = r = Quaternion.Euler(-120f, 0f, 0f);
            }
            else if (Charging)
            {
                l = Quaternion.Euler(-35f, 0f, -55f); r = Quaternion.Euler(-35f, 0f, 55f);
            }
            else
            {
                l = Quaternion.Euler(swing, 0f, -6f); r = Quaternion.Euler(-swing, 0f, 6f);
            }
            if (armL) armL.localRotation = Quaternion.Slerp(armL.localRotation, l, dt * 8f);
            if (armR) armR.localRotation = Quaternion.Slerp(armR.localRotation, r, dt * 8f);
        }

        protected override void OnDefeatedFx()
        {
            aimLine.enabled = false;
            foreach (var kv in tethers) if (kv.Value) kv.Value.enabled = false;
            // Shardlings are killed on the server only.
            if (Net.Net.IsServer) foreach (var s in shards) { if (s && !s.Dead) s.DebugKill(); }
            StartCoroutine(Crumble());
        }

        System.Collections.IEnumerator Crumble()
        {
            for (int i = 0; i < 6; i++)
            {
                CrystalFx.Shatter(transform.position + Vector3.up * Random.Range(1f, 5f) + Random.insideUnitSphere * 1.5f, 2.5f,
                    i % 2 == 0 ? new Color(0.7f, 0.45f, 1f) : new Color(0.45f, 0.95f, 1f), 16);
                Audio.AudioManager.PlayLocal("impact_ceramic", transform.position + Vector3.up * 3f, 1f, 80f);
                yield return new WaitForSeconds(0.3f);
            }
            float t = 0f;
            Vector3 p0 = transform.position;
            // Sinks 2.5·t² metres, 6.4 m after 1.6 s, following six bursts 0.3 s apart.
            while (t < 1.6f) { t += Time.deltaTime; transform.position = p0 + Vector3.down * (t * t) * 2.5f; yield return null; }
            if (visual) visual.gameObject.SetActive(false);
        }
    }
}
