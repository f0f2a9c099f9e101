/*
 * Drives a boss that only takes damage while Stone, which QuenchTank calls trigger through
 * Quenched when the boss stands on that tank's grate. Brain picks, in a loop, between a heal trip,
 * chasing with ranged attacks, and a close slam. Timed states are stored as Time.time deadlines.
 * StateFlags packs them into bits 1, 2 and 4, and ApplyFlags turns received bits back into short
 * deadlines. Quench and re-melt go out through DungeonNet and come back through the ForgeEvents
 * handlers registered in Awake. Health regrowth runs only where Net.IsServer, and Visuals swaps
 * cached molten and stone materials each frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Net;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Forge Titan: shrugs off damage unless quenched to stone on a tank's grate. It heals while
    /// standing in magma (the pool or any hot flood panel), slams players who get close, fires fans of
    /// shots or lobs magma at those who keep away, and wakes drones in phases 2 and 3. Stone, healing and
    /// slam states are sent to clients as flags; quench and re-melt go out as forge events.</summary>
    public class ForgeTitanBoss : DungeonBoss
    {
        /// <summary>
        /// Awake gives each tank its array position as index. Tank events address tanks by that
        /// index, so the order must be the same on every peer.
        /// </summary>
        public QuenchTank[] tanks;
        [Tooltip("The forge pool it heals in")]
        public Vector3 poolCentre;
        public float poolRadius = 4f;
        [Tooltip("Floor panels / the rim that flood in later phases (it heals in them too)")]
        public MagmaFloor[] floods;
        [Tooltip("Cinder drones parked round the arena (woken in phases 2 and 3)")]
        public List<DungeonEnemy> drones = new List<DungeonEnemy>();
        public float moveSpeed = 2.7f;
        public float stoneSeconds = 7.5f;
        /// <summary>
        /// For example, with maxHealth 1000 it heals 12 per second, never past Ceiling.
        /// </summary>
        [Tooltip("Share of max health healed per second while in magma")]
        public float healRate = 0.012f;
        public Light glow;
        public GameObject healAura;
        public Transform armL, armR;

        /// <summary>
        /// Each "until" value is a deadline compared with Time.time. nextHeal is the earliest time
        /// Brain may start another heal trip.
        /// </summary>
        float stoneUntil, healingUntil, slamUntil, nextHeal;
        int dronesSent;
        /// <summary>
        /// Which skin is currently applied, so SetSkin only runs when that changes.
        /// </summary>
        bool stoneShown;
        Renderer[] rends;
        /// <summary>
        /// Parallel to rends: for each renderer, its original materials and the matching stone set.
        /// </summary>
        Material[][] molten, stone;
        Vector3 lastPos;
        /// <summary>
        /// Gait phase, advanced by distance walked, that drives the bob and arm swing.
        /// </summary>
        float walk;

        public bool Stone => Time.time < stoneUntil;
        public override bool Vulnerable => Stone;
        public bool Healing => Time.time < healingUntil;

        protected override void Awake()
        {
            base.Awake();
            // Each registration replaces any earlier handler of that kind and points
            // DungeonDirector.CustomEvent at the shared dispatcher.
            ForgeEvents.On(ForgeEvents.Tank, OnTankEvent);
            ForgeEvents.On(ForgeEvents.Quench, (a, b, i, f) => OnQuench(f));
            ForgeEvents.On(ForgeEvents.Melt, (a, b, i, f) => OnMelt());
            for (int i = 0; i < tanks.Length; i++)
            {
                if (!tanks[i]) continue;
                tanks[i].index = i;
                tanks[i].boss = this;
            }
            // Unassigned arms are looked up by name anywhere under the visual.
            if (!armL && visual) armL = FindDeep(visual, "ArmL");
            if (!armR && visual) armR = FindDeep(visual, "ArmR");
            CacheMaterials();
            lastPos = transform.position;
            if (healAura) healAura.SetActive(false);
        }

        static Transform FindDeep(Transform t, string n)
        {
            // Includes inactive children and returns the first match in hierarchy order.
            foreach (var c in t.GetComponentsInChildren<Transform>(true))
                if (c.name == n) return c;
            return null;
        }

        void OnTankEvent(Vector3 a, Vector3 b, int i, float f)
        {
            // A tank event carries the tank index in i, the state as a float rounded to the enum,
            // and a flag in b.x read as true above 0.5. Out-of-range or missing tanks are ignored.
            if (i >= 0 && i < tanks.Length && tanks[i])
                tanks[i].Apply((QuenchTank.State)Mathf.RoundToInt(f), b.x > 0.5f);
        }

        protected override int StateFlags() =>
            (Stone ? 1 : 0) | (Healing ? 2 : 0) | (Time.time < slamUntil ? 4 : 0);

        protected override void ApplyFlags(int flags)
        {
            // Stone uses Max so a longer timer set by the Quench event is not cut short. Healing
            // and slam are pushed 0.3s ahead, so they lapse shortly after the bits stop arriving.
            if ((flags & 1) != 0) stoneUntil = Mathf.Max(stoneUntil, Time.time + 0.3f);
            if ((flags & 2) != 0) healingUntil = Time.time + 0.3f;
            if ((flags & 4) != 0) slamUntil = Time.time + 0.3f;
        }

        /// <summary>True when the Titan stands within the tank's hit radius of its drop point.</summary>
        public bool OnGrate(QuenchTank t)
        {
            if (!t) return false;
            // Only horizontal distance counts, so height differences from the grate don't matter.
            var d = t.DropPoint - transform.position;
            d.y = 0f;
            return d.magnitude < t.hitRadius;
        }

        /// <summary>Health it can heal back up to: capped at the threshold of the phase it is in.</summary>
        float Ceiling => Phase > 1 ? maxHealth * phaseAt[Mathf.Min(Phase - 2, phaseAt.Length - 1)] : maxHealth;

        bool InMagma()
        {
            var p = transform.position;
            var d = p - poolCentre;
            d.y = 0f;
            // The pool is tested first. Flood panels only count while Hot, and they test a point
            // 0.2 above the feet.
            if (d.magnitude < poolRadius) return true;
            if (floods != null)
                foreach (var f in floods)
                    if (f && f.Hot && f.Contains(p + Vector3.up * 0.2f)) return true;
            return false;
        }

        /// <summary>Called by a tank when its coolant drops: turns the Titan to stone if it is on that
        /// tank's grate, otherwise tells everyone it missed.</summary>
        public bool Quenched(QuenchTank t)
        {
            // Dead or inactive returns false without any toast.
            if (Dead || !Active) return false;
            if (Stone || !OnGrate(t))
            {
                Toasts.All(Stone ? "It's already stone - save the coolant!" : "Missed! Get the Titan ONTO the glowing grate first.");
                return false;
            }
            // Phase 3 shortens the stone spell by one second, so the default 7.5s becomes 6.5s.
            float secs = Phase >= 3 ? stoneSeconds - 1f : stoneSeconds;
            stoneUntil = Time.time + secs;
            // Clearing the heal deadline drops Healing and its aura at once.
            healingUntil = 0f;
            // The duration travels in the float slot; OnQuench reads it as secs.
            DungeonNet.Send(ForgeEvents.Quench, transform.position, Vector3.zero, 0, secs);
            var top = transform.position + Vector3.up * 5f;
            // Twelve shots go out every 30 degrees from 5 above the boss, angled slightly upward
            // at speed 13.
            for (int i = 0; i < 12; i++)
            {
                float ang = i / 12f * Mathf.PI * 2f;
                var vel = new Vector3(Mathf.Cos(ang), 0.35f, Mathf.Sin(ang)) * 13f;
                DungeonNet.Send(DungeonEvent.Shot, top, vel, 1, 7f);
            }
            // A quench always removes 5% of max health outright.
            Health -= maxHealth * 0.05f;
            TakeDamage(0.01f);
            Toasts.All("QUENCHED! The Forge Titan is brittle stone - SMASH IT!");
            StartCoroutine(Remelt(secs));
            return true;
        }

        IEnumerator Remelt(float secs)
        {
            // Waits until 1.4s before stone ends. The re-melt slam then gets a 1.4s lead, the same
            // 1.4s the coroutine waits before sending Melt. With 7.5s this warning comes at 6.1s.
            yield return new WaitForSeconds(secs - 1.4f);
            if (Dead) yield break;
            Toasts.All("It's re-melting - get clear!");
            Slam(transform.position, 6f, 18f, 1.4f, ShotStyle.Fire);
            yield return new WaitForSeconds(1.4f);
            if (Dead) yield break;
            // Skipped if the boss died meanwhile. OnMelt clears stoneUntil wherever the event
            // arrives.
            DungeonNet.Send(ForgeEvents.Melt, transform.position, Vector3.zero, 0, 0f);
        }

        protected override IEnumerator Brain()
        {
            // The first heal trip cannot start before 24s into the fight.
            nextHeal = Time.time + 24f;
            yield return new WaitForSeconds(1.2f);
            Toasts.All("Lasers barely warm it! Lure the Titan onto a GRATE and open that QUENCH VALVE.");
            while (!Dead)
            {
                if (Stone)
                {
                    // While stone, Brain only idles one frame at a time.
                    yield return null;
                }
                else if (Time.time > nextHeal && Health < Ceiling * 0.97f)
                {
                    // Runs only once nextHeal has passed and health is under 97% of Ceiling.
                    // Ceiling is maxHealth in phase 1, then maxHealth times phaseAt[Phase - 2],
                    // clamped to the last entry.
                    yield return HealTrip();
                    nextHeal = Time.time + (Phase >= 2 ? 22f : 28f);
                }
                else
                {
                    var target = NearestPlayer(out float dist);
                    // Players farther than 7 get up to 2.4s of chasing, which stops once within
                    // 5.5, and then a ranged attack. Closer players get a slam.
                    if (dist > 7f)
                    {
                        float t = 0f;
                        while (t < 2.4f && !Dead && !Stone)
                        {
                            t += Time.deltaTime;
                            target = NearestPlayer(out dist);
                            if (dist < 5.5f) break;
                            Step(target, moveSpeed);
                            yield return null;
                        }
                        if (!Dead && !Stone)
                        {
                            if (Phase >= 3)
                            {
                                yield return Lobs(3);
                            }
                            else
                            {
                                yield return TurnTo(target, 0.35f);
                                // The fan starts 5.5 up and 1.5 ahead of the boss and aims 1 above
                                // the nearest player: 3 shots in phase 1, 5 after that.
                                Fan(transform.position + Vector3.up * 5.5f + transform.forward * 1.5f, NearestPlayer(out _) + Vector3.up,
                                    Phase >= 2 ? 5 : 3, 16f, 15f, ShotStyle.Fire, 11f);
                                yield return new WaitForSeconds(0.9f);
                            }
                        }
                    }
                    else
                    {
                        yield return TurnTo(target, 0.4f);
                        // Checked again because a quench can land during TurnTo.
                        if (!Stone)
                        {
                            // This one-second deadline raises the arms in Visuals and sets flag
                            // bit 4 for clients.
                            slamUntil = Time.time + 1f;
                            Slam(transform.position + transform.forward * 3f, 4.4f, 22f, 1f, ShotStyle.Fire);
                            yield return new WaitForSeconds(1.6f);
                        }
                    }
                }
            }
        }

        void Step(Vector3 target, float speed)
        {
            var d = target - transform.position;
            d.y = 0f;
            // The boss stops advancing within 3.5 but keeps turning, and is kept 4 inside the
            // arena.
            if (d.magnitude > 3.5f) transform.position += d.normalized * speed * Time.deltaTime;
            Face(target, 3.5f);
            if (arena) transform.position = arena.ClampInside(transform.position, 4f);
        }

        /// <summary>Walks to the nearest magma (the pool or a hot phase-2 flood) and stands in it for a
        /// few seconds, lobbing now and then.</summary>
        IEnumerator HealTrip()
        {
            var goal = poolCentre;
            // Picks the horizontally nearest of the pool and any hot flood panel whose fromPhase
            // is 2. Other floods still count in InMagma but are never chosen as a goal.
            float best = Flat(poolCentre - transform.position);
            if (floods != null)
            {
                foreach (var f in floods)
                {
                    if (f && f.Hot && f.fromPhase == 2 && Flat(f.area.center - transform.position) < best)
                    {
                        best = Flat(f.area.center - transform.position);
                        goal = f.area.center;
                    }
                }
            }
            // The goal height is set to the boss's own height so the walk stays level.
            goal.y = transform.position.y;
            Toasts.All("The Forge Titan wades into the magma to HEAL!");
            float t = 0f;
            // Walks at 1.25x speed until within 1 of the goal, for at most 9s.
            while (!Dead && !Stone && Flat(goal - transform.position) > 1f && t < 9f)
            {
                t += Time.deltaTime;
                var d = goal - transform.position;
                d.y = 0f;
                transform.position += d.normalized * moveSpeed * 1.25f * Time.deltaTime;
                Face(goal, 3f);
                yield return null;
            }
            t = 0f;
            // Stands for up to 5s while still in magma. The actual health gain happens in Update.
            while (!Dead && !Stone && t < 5f && InMagma())
            {
                // True on the first frame and again each time t passes a multiple of 1.6s. Time
                // spent inside Lobs is not added to t.
                if (Mathf.Repeat(t, 1.6f) < Time.deltaTime) yield return Lobs(1);
                t += Time.deltaTime;
                yield return null;
            }
        }

        static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        /// <summary>Lobs n magma blobs in arcs at players, each landing with a slam.</summary>
        IEnumerator Lobs(int n)
        {
            // Player positions are read once, so later lobs aim where players stood at the start.
            var ps = BossArena.PlayerPositions();
            for (int i = 0; i < n && !Dead && !Stone; i++)
            {
                // A random offset plus i picks the target. With no players, the blob lands 8
                // ahead.
                var to = ps.Count > 0 ? ps[(i + Random.Range(0, ps.Count)) % ps.Count] : transform.position + transform.forward * 8f;
                to += new Vector3(Random.Range(-1.5f, 1.5f), 0f, Random.Range(-1.5f, 1.5f));
                var from = transform.position + Vector3.up * 7f;
                var flat = to - from;
                flat.y = 0f;
                float speed = 11f;
                // Horizontal speed is fixed at 11, with a flight time of at least 0.8s. vy solves
                // to.y + 0.3 = from.y + vy·time − 3·time². For 11 units of horizontal range on
                // level ground: time 1s, vy = 0.3 − 7 + 3 = −3.7.
                float time = Mathf.Max(0.8f, flat.magnitude / speed);
                float vy = (to.y + 0.3f - from.y + 3f * time * time) / time;
                DungeonNet.Send(DungeonEvent.Shot, from, flat.normalized * speed + Vector3.up * vy, 1, 12f);
                // The landing slam is delayed by the flight time so it matches the blob's arrival.
                Slam(to, 2.6f, 16f, time, ShotStyle.Fire);
                slamUntil = Time.time + 0.4f;
                yield return new WaitForSeconds(0.45f);
            }
            yield return new WaitForSeconds(0.8f);
        }

        protected override void OnPhase(int phase)
        {
            // Phase 2 returns here; phase 3 wakes another two drones.
            if (phase == 2)
            {
                Toasts.All("FORGE TITAN: \"RISE, MAGMA!\" The floor panels are flooding - watch the glowing cracks!");
                StartCoroutine(SendDrones(2));
                return;
            }
            if (phase == 3)
            {
                Toasts.All("ERUPTION! The rim is flooding and the coolant main burst: CRANK empty tanks full at their valves!");
                StartCoroutine(SendDrones(2));
            }
        }

        IEnumerator SendDrones(int n)
        {
            // Stops early once the list runs out. A null entry still uses up a slot.
            for (int i = 0; i < n && dronesSent < drones.Count; i++)
            {
                var drone = drones[dronesSent++];
                if (drone) Summon(drone);
                yield return new WaitForSeconds(0.7f);
            }
        }

        void OnQuench(float secs)
        {
            // Overwrites the local stone deadline with the duration carried by the event.
            stoneUntil = Time.time + secs;
            healingUntil = 0f;
            MowerAttacks.Explosion(transform.position + Vector3.up * 4f, 2.5f, 0f, null);
            Rumble.Pulse(0.7f, 0.8f, 0.4f);
        }

        void OnMelt()
        {
            stoneUntil = 0f;
            MowerAttacks.Explosion(transform.position + Vector3.up * 3f, 3f, 0f, null);
        }

        protected override void Update()
        {
            base.Update();
            // Heals only on the server, while active, not stone, standing in magma and under
            // Ceiling. The 0.25s heal deadline keeps Healing true between frames so it goes out in
            // StateFlags.
            if (AlienGame.Net.Net.IsServer && Active && !Dead && !Stone && InMagma() && Health < Ceiling)
            {
                Health = Mathf.Min(Ceiling, Health + maxHealth * healRate * Time.deltaTime);
                healingUntil = Time.time + 0.25f;
            }
            Visuals();
        }

        void Visuals()
        {
            // Stone skin flickers back to molten in the last 1.2s before it re-melts
            bool showStone = Stone && (stoneUntil - Time.time >= 1.2f || Mathf.Repeat(Time.time * 8f, 1f) >= 0.4f) || Dead;
            // Dead always shows stone.
            if (showStone != stoneShown)
            {
                stoneShown = showStone;
                SetSkin(showStone);
            }
            if (glow)
                glow.intensity = showStone ? 0f
                    : Healing ? 6f + Mathf.Sin(Time.time * 9f) * 2f
                    : 3f + Mathf.Sin(Time.time * 3f) * 0.6f;
            if (healAura && healAura.activeSelf != (Healing && !Dead)) healAura.SetActive(Healing && !Dead);

            var moved = transform.position - lastPos;
            moved.y = 0f;
            lastPos = transform.position;
            // Speed comes from horizontal frame displacement, and is zero when deltaTime is zero.
            float speed = Time.deltaTime > 0f ? moved.magnitude / Time.deltaTime : 0f;
            if (!Stone) walk += speed * Time.deltaTime * 1.4f;
            if (visual && !Dead)
                visual.localPosition = new Vector3(0f, Stone ? 0f : Mathf.Abs(Mathf.Sin(walk)) * 0.15f, 0f);

            bool slamming = Time.time < slamUntil && !Stone;
            // The arms swing up to 18 degrees in opposite directions, plus a slow 4-degree sway.
            // Slamming raises both to -125 and eases there faster.
            float swing = Stone ? 0f : Mathf.Sin(walk) * 18f + Mathf.Sin(Time.time * 1.3f) * 4f;
            if (armL)
                armL.localRotation = Quaternion.Slerp(armL.localRotation, Quaternion.Euler(slamming ? -125f : swing, 0f, 0f), Time.deltaTime * (slamming ? 10f : 5f));
            if (armR)
                armR.localRotation = Quaternion.Slerp(armR.localRotation, Quaternion.Euler(slamming ? -125f : -swing, 0f, 0f), Time.deltaTime * (slamming ? 10f : 5f));
        }

        /// <summary>Keeps the molten materials and builds a matching stone set: glowing parts get a dark
        /// stone, the rest a pale one.</summary>
        void CacheMaterials()
        {
            // Without a visual, rends stays null and SetSkin does nothing.
            if (!visual) return;
            rends = visual.GetComponentsInChildren<Renderer>(true);
            molten = new Material[rends.Length][];
            stone = new Material[rends.Length][];
            var pale = StoneMat(new Color(0.66f, 0.61f, 0.55f), Color.black);
            var dark = StoneMat(new Color(0.38f, 0.37f, 0.36f), new Color(0.02f, 0.06f, 0.08f));
            for (int r = 0; r < rends.Length; r++)
            {
                if (!rends[r]) continue;
                molten[r] = rends[r].sharedMaterials;
                stone[r] = new Material[molten[r].Length];
                for (int j = 0; j < molten[r].Length; j++)
                {
                    var m = molten[r][j];
                    // A material counts as glowing if its name contains "EM_" or its emission
                    // colour's largest channel exceeds 0.3.
                    bool glowing = m && (m.name.Contains("EM_") || m.HasProperty("_EmissionColor") && m.GetColor("_EmissionColor").maxColorComponent > 0.3f);
                    stone[r][j] = glowing ? dark : pale;
                }
            }
        }

        static Material StoneMat(Color c, Color emission)
        {
            // A new Material is built from the library one, so renaming it and changing its shade
            // color only affects this copy. The two results are shared across all renderers.
            var m = new Material(MaterialLibrary.Toon(c, 0.01f, emission)) { name = "D7C_TitanStone" };
            if (m.HasProperty("_ShadeColor")) m.SetColor("_ShadeColor", new Color(0.55f, 0.55f, 0.58f));
            return m;
        }

        void SetSkin(bool toStone)
        {
            if (rends == null) return;
            for (int r = 0; r < rends.Length; r++)
            {
                if (!rends[r] || molten[r] == null) continue;
                // Renderers under the heal aura keep their own materials.
                if (healAura && rends[r].transform.IsChildOf(healAura.transform)) continue;
                rends[r].sharedMaterials = toStone ? stone[r] : molten[r];
            }
        }

        protected override void OnDefeatedFx()
        {
            // A maximum deadline keeps Stone true for good. Setting stoneShown matches the skin
            // applied just above, so Visuals does not reapply it.
            stoneUntil = float.MaxValue;
            SetSkin(true);
            stoneShown = true;
            if (glow) glow.intensity = 0f;
            base.OnDefeatedFx();
        }
    }
}
