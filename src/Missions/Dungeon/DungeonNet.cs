using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// Relay for the dungeon's cosmetic/presentational events. One RPC kind per
    /// concern, one receiver that everyone (host included) applies. Host calls
    /// these from enemy AI, bosses, pickups and rooms; on the host it applies
    /// locally, no RPC.
    /// </summary>
    public static class DungeonNet
    {
        public static void Send(DungeonEvent kind, Vector3 a, Vector3 b, int i, float f)
            => Send((byte)kind, a, b, i, f);

        public static void Send(byte kind, Vector3 a, Vector3 b, int i = 0, float f = 0f)
        {
            // Non-hosts never send; everything they see arrives through the relay.
            if (!Net.Net.IsServer) return;
            var gameNet = NetGame.Instance;
            // The RPC is used only in multiplayer with NetGame spawned. Otherwise the event is
            // applied straight to the director, and dropped if there is none.
            if (Net.Net.IsMultiplayer && gameNet && gameNet.IsSpawned)
                gameNet.ArenaEventRpc(kind, a, b, i, f);
            else
                DungeonDirector.Instance?.Handle(kind, a, b, i, f);
        }
    }

    /// <summary>Tiny static scoreboard the HUD reads. Resets per run.</summary>
    public static class DungeonRating
    {
        public static float LocalDamageTaken { get; private set; }
        public static float DamageDealt { get; private set; }
        public static int EnemiesTotal { get; private set; }
        public static int EnemiesDown { get; private set; }
        // Three parts, out of 3000 each (clear, speed, damage).
        public const int PartMax = 3000;

        static PlayerHealth hooked;

        public static void Begin(int enemiesTotal)
        {
            LocalDamageTaken = 0; DamageDealt = 0; EnemiesDown = 0;
            EnemiesTotal = enemiesTotal;
            Hook(PlayerHealth.Local);
        }

        public static void Hook(PlayerHealth h)
        {
            // The previous health is unhooked first, so re-hooking never counts damage twice.
            if (h == hooked) return;
            if (hooked) hooked.Damaged -= OnDamaged;
            hooked = h;
            if (hooked) hooked.Damaged += OnDamaged;
        }

        static void OnDamaged(float amount)
        {
            // Counts only positive amounts, and only while a DungeonDirector exists.
            if (DungeonDirector.Instance && amount > 0) LocalDamageTaken += amount;
        }

        /// <summary>
        /// Credits the enemy's full scaled maxHealth, whoever dealt the hits.
        /// </summary>
        public static void OnEnemyDown(DungeonEnemy e) { EnemiesDown++; DamageDealt += e.maxHealth; }
        public static void OnBossDown(DungeonBoss b) { DamageDealt += b.MaxHealth; }

        /// <summary>Everyone's damage taken this run, for the party total.</summary>
        public static float CrewDamageTaken()
        {
            float sum = 0f; int n = 0;
            foreach (var p in Net.Net.Players)
            {
                if (!p) continue;
                // Own damage comes from the local counter; everyone else's comes from their
                // DungeonDamage value.
                sum += p.IsOwner ? LocalDamageTaken : p.DungeonDamage.Value; n++;
            }
            // With no listed players, this falls back to the local total.
            return n > 0 ? sum : LocalDamageTaken;
        }

        public struct Result { public int clear, speed, damage, total; public float clearFraction; }

        /// <summary>
        /// Par time for the level: scales with how much there is to clear, with
        /// a little headroom for a 4-player crew still figuring it out.
        /// </summary>
        public static float ParSeconds(DungeonDirector d)
        {
            int authored = 0;
            foreach (var r in d.rooms) if (r && !r.boss) authored++;
            // Four non-boss rooms give a 450 s par.
            return authored * 75f + 150f;
        }

        /// <summary>
        /// 3000 + 3000 + 3000, rounded to 10 so the letter grade is steadfast.
        /// </summary>
        public static Result Compute(int objectivesDone, int objectivesTotal, int enemiesDown,
            int enemiesTotal, float seconds, float par, float damageTaken, int players)
        {
            var r = new Result();
            float c = objectivesTotal > 0 ? Mathf.Clamp01((float)objectivesDone / objectivesTotal) : 1f;
            float ke = enemiesTotal > 0 ? Mathf.Clamp01((float)enemiesDown / enemiesTotal) : 1f;
            // Objectives weigh 60% and kills 40%; zero totals count as full. Three of 4 objectives
            // and 18 of 20 kills give 0.81, or 2430 points.
            r.clearFraction = c * 0.6f + ke * 0.4f;
            r.clear = Round10(PartMax * r.clearFraction);

            // From 3000 at par down to 0 at 2.5x par.
            r.speed = Round10(PartMax * Mathf.InverseLerp(par * 2.5f, par, seconds));

            // Damage is per player, full at 30 or less and zero at 600. 1200 taken by four players
            // is 300 each, which gives 1580 points.
            float perPlayer = damageTaken / Mathf.Max(1, players);
            r.damage = Round10(PartMax * Mathf.InverseLerp(600f, 30f, perPlayer));

            r.total = r.clear + r.speed + r.damage;
            return r;
        }

        static int Round10(float v) => Mathf.RoundToInt(v / 10f) * 10;

        public static string Grade(int points)
        {
            // The thresholds are fractions of PartMax: S from 2700 points, D below 1050.
            float p = points / (float)(PartMax);
            if (p >= 0.90f) return "S";
            if (p >= 0.75f) return "A";
            if (p >= 0.55f) return "B";
            if (p >= 0.35f) return "C";
            return "D";
        }
    }
}
