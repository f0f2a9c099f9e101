/*
 * Static rules for an endless run, with no state of their own. A floor number and a floor seed
 * pick a modifier. A set of per-modifier lookups turns that modifier into a label, a blurb, a tint
 * and gameplay multipliers. Depth, lift and clear-bonus curves grow with the floor number. A fixed
 * perk table is dealt to each client from the floor seed and its client id. ReachFloor is the only
 * member that writes anything: it pays milestone rewards into the save and records the new best
 * floor.
 */
using System;
using System.Collections.Generic;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using UnityEngine;

namespace AlienGame.Missions.Endless
{
    /// <summary>Pure data/math for the run: floor modifiers, the lift requirement
    /// curve, the perk pool, and the milestone rewards.</summary>
    public static class EndlessFloors
    {
        public static FloorModifier ModifierFor(int floor, int floorSeed)
        {
            // Floor 1 (and anything lower) is always Standard whatever the seed, so the first
            // floor of a run is unmodified.
            if (floor <= 1) return FloorModifier.Standard;
            // Counts every enum value except Standard; the cast below assumes Standard is value 0
            // and the special modifiers follow it, so a non-negative seed maps into 1..n and never
            // back to Standard.
            int n = Enum.GetValues(typeof(FloorModifier)).Length - 1;
            return (FloorModifier)(1 + (floorSeed % n));
        }

        /// <summary>
        /// Matches on the enum's name string rather than the value; any name not listed falls
        /// through to "STANDARD".
        /// </summary>
        public static string Name(FloorModifier m) => m.ToString() switch
        {
            nameof(FloorModifier.GoldRush) => "GOLD RUSH",
            nameof(FloorModifier.LightsOut) => "LIGHTS OUT",
            nameof(FloorModifier.HotPursuit) => "HOT PURSUIT",
            nameof(FloorModifier.Stampede) => "STAMPEDE",
            nameof(FloorModifier.Lockdown) => "LOCKDOWN",
            nameof(FloorModifier.Blitz) => "BLITZ",
            _ => "STANDARD"
        };

        public static string Blurb(FloorModifier m) => m switch
        {
            FloorModifier.GoldRush => "Specimens are worth double!",
            FloorModifier.LightsOut => "The power's out. Easier to hide, harder to see. Puzzles +50%.",
            FloorModifier.HotPursuit => "The police come faster. Every point +50%.",
            FloorModifier.Stampede => "Rooms are packed with extra specimens.",
            FloorModifier.Lockdown => "Doors everywhere. Terminals +200.",
            FloorModifier.Blitz => "Double points for everything... and the cops hit harder.",
            _ => "Crack terminals to open the lift to the next floor."
        };

        public static Color Tint(FloorModifier m) => m switch
        {
            FloorModifier.GoldRush => new Color(1f, 0.82f, 0.25f),
            FloorModifier.LightsOut => new Color(0.55f, 0.6f, 1f),
            FloorModifier.HotPursuit => new Color(1f, 0.35f, 0.3f),
            FloorModifier.Stampede => new Color(0.5f, 1f, 0.45f),
            FloorModifier.Lockdown => new Color(0.75f, 0.75f, 0.8f),
            FloorModifier.Blitz => new Color(1f, 0.45f, 1f),
            _ => new Color(0.45f, 1f, 0.85f),
        };

        /// <summary>
        /// Only Blitz and HotPursuit change scoring; every other modifier returns the neutral 1.
        /// </summary>
        public static float ScoreScale(FloorModifier m) => m switch
        {
            FloorModifier.Blitz => 2f,
            FloorModifier.HotPursuit => 1.5f,
            _ => 1f,
        };
        /// <summary>
        /// These one-line lookups each return a neutral value (1 or 0) except for the single
        /// modifier they belong to.
        /// </summary>
        public static float SpecimenScale(FloorModifier m) => m == FloorModifier.GoldRush ? 2f : 1f;
        public static float PuzzleScale(FloorModifier m) => m == FloorModifier.LightsOut ? 1.5f : 1f;
        public static int PuzzleBonus(FloorModifier m) => m == FloorModifier.Lockdown ? 200 : 0;
        public static float WaveScale(FloorModifier m) => m == FloorModifier.HotPursuit ? 0.6f : 1f;
        public static float ShotScale(FloorModifier m) => m == FloorModifier.Blitz ? 1.3f : 1f;
        public static int ExtraSpecimens(FloorModifier m) => m == FloorModifier.Stampede ? 2 : 0;
        /// <summary>
        /// Unlike its neighbours, the fallback here is not neutral: ordinary floors still use 0.3,
        /// and Lockdown raises it to 0.65.
        /// </summary>
        public static float DoorChance(FloorModifier m) => m == FloorModifier.Lockdown ? 0.65f : 0.3f;
        public static float LightScale(FloorModifier m) => m == FloorModifier.LightsOut ? 0.3f : 1f;

        /// <summary>+10% per floor past the first.</summary>
        public static float DepthScale(int floor) => 1f + 0.1f * Mathf.Max(0, floor - 1);

        /// <summary>
        /// Integer division steps the requirement up every two floors and caps it at 6: floors 1–2
        /// give 3, floors 3–4 give 4, floors 5–6 give 5, and floor 7 onward gives 6.
        /// </summary>
        public static int LiftRequirement(int floor) => Mathf.Min(6, 3 + (floor - 1) / 2);

        /// <summary>The floor-clear payout: 500 per floor, +25% per extra
        /// crewmate.</summary>
        public static int ClearBonus(int floor, int players) =>
            Mathf.RoundToInt(500 * floor * (1f + 0.25f * Mathf.Max(0, players - 1)));

        /// <summary>
        /// One perk card. apply mutates the given player's components directly, and each multiplier
        /// compounds on the current value, so applying the same perk twice stacks.
        /// </summary>
        public class Perk
        {
            public string id, name, desc;
            public Color color;
            public Action<PlayerController> apply;
        }

        public static readonly Perk[] Perks =
        {
            new Perk { id = "thick_skin", name = "THICK SKIN", desc = "Take 20% less damage.",
                color = new Color(0.55f, 0.75f, 1f),
                apply = pc => { var h = pc.GetComponent<PlayerHealth>(); if (h) h.damageScale *= 0.8f; } },
            new Perk { id = "nano_regen", name = "NANO REGEN", desc = "Heal twice as fast, and sooner after a hit.",
                color = new Color(0.45f, 1f, 0.6f),
                apply = pc => { var h = pc.GetComponent<PlayerHealth>(); if (h) { h.regenPerSecond *= 2f;
                    // The regen delay drops by 1.5 s but never below 1 s; a 2 s delay becomes 1 s,
                    // not 0.5 s.
                    h.regenDelay = Mathf.Max(1f, h.regenDelay - 1.5f); } } },
            new Perk { id = "turbo_legs", name = "TURBO LEGS", desc = "Walk and sprint 15% faster.",
                color = new Color(1f, 0.65f, 0.3f),
                apply = pc => { pc.walkSpeed *= 1.15f; pc.sprintSpeed *= 1.15f; } },
            new Perk { id = "overcharge", name = "OVERCHARGE", desc = "+35% max energy, and it refills faster.",
                color = new Color(0.4f, 1f, 0.9f),
                apply = pc => { var e = pc.GetComponent<PlayerEnergy>(); if (e) { e.max *= 1.35f;
                    // max is raised first, so Refill tops the player up to the new, larger
                    // capacity.
                    e.regenPerSecond *= 1.3f; e.Refill(e.max); } } },
            new Perk { id = "field_medic", name = "FIELD MEDIC", desc = "+25 max health; medpacks heal 50% more.",
                color = new Color(1f, 0.45f, 0.5f),
                apply = pc => { var h = pc.GetComponent<PlayerHealth>(); if (h) { h.max += 25f; h.Heal(25f); }
                    // HealScale is static and not tied to this player, so this multiplier applies
                    // to Medpack healing as a whole and compounds each time the perk is taken.
                    global::AlienGame.Missions.Planets.Medpack.HealScale *= 1.5f; } },
            new Perk { id = "spring_heels", name = "SPRING HEELS", desc = "Jump 25% higher.",
                color = new Color(0.85f, 0.6f, 1f),
                apply = pc => { pc.jumpVelocity *= 1.12f; } },
        };

        /// <summary>
        /// A null or empty skin means the milestone pays credits only.
        /// </summary>
        public struct Milestone { public int floor; public int credits; public string skin; }

        /// <summary>Milestone floors grant credits, and from floor 5 on an
        /// exclusive skin. ReachFloor banks every milestone newly crossed and
        /// returns a feed line for the highest one.</summary>
        public static readonly Milestone[] Milestones =
        {
            new Milestone { floor = 3, credits = 5000 },
            new Milestone { floor = 5, credits = 10000, skin = "Deep Dive" },
            new Milestone { floor = 10, credits = 25000, skin = "Sky Lobby" },
            new Milestone { floor = 15, credits = 50000, skin = "Penthouse" },
        };

        public static string ReachFloor(SaveData save, int floor)
        {
            // Returning early unless the player beats their best floor means the same milestone
            // can never be paid twice.
            if (save == null || floor <= save.endlessBestFloor) return null;
            string announcement = null;
            foreach (var m in Milestones)
            {
                // Pays milestones in the half-open window (old best, floor]. Example: best 4,
                // reaching 11 pays floors 5 and 10 for 35,000 credits, and skips 3 and 15.
                if (m.floor <= save.endlessBestFloor || m.floor > floor) continue;
                save.credits += m.credits;
                save.totalCreditsEarned += m.credits;
                string extra = "";
                if (!string.IsNullOrEmpty(m.skin))
                {
                    string key = AlienGame.Net.Cosmetics.SkinId(m.skin);
                    // The Contains check keeps the owned list free of duplicates if the skin was
                    // already obtained some other way.
                    if (!save.ownedCosmetics.Contains(key)) save.ownedCosmetics.Add(key);
                    extra = $" + the exclusive \"{m.skin}\" skin";
                }
                // Milestones are listed in ascending order, so the last assignment wins and the
                // feed line names the highest milestone crossed (floor 10 in the example above).
                announcement = $"FLOOR {m.floor} MILESTONE: +{m.credits:N0} credits{extra}!";
            }
            // The best floor is updated only after the loop, because the loop's window test reads
            // the old value.
            save.endlessBestFloor = floor;
            return announcement;
        }

        /// <summary>Deterministic perk offer for one client: three cards dealt from
        /// the floor's shared seed mixed with that client's id, so each player
        /// gets their own hand on the same floor.</summary>
        public static List<Perk> Offer(int floorSeed, ulong clientId)
        {
            // The client id is multiplied, truncated to int and XOR-ed with the floor seed;
            // unchecked lets the arithmetic wrap, and the same seed and id always rebuild the same
            // Random sequence.
            var rng = new System.Random(unchecked(floorSeed ^ (int)(clientId * 2654435761UL)));
            // Shuffling a copy leaves the shared Perks array in its declared order.
            var pool = new List<Perk>(Perks);
            // Fisher–Yates shuffle: each position i swaps with a random j in 0..i, so every
            // ordering of the pool is possible.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (pool[i], pool[j]) = (pool[j], pool[i]);
            }
            // The first three cards of the shuffled pool are dealt, which needs at least three
            // perks in the table (six are defined).
            return pool.GetRange(0, 3);
        }
    }
}
