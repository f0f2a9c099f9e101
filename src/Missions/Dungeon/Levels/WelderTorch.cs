using UnityEngine;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Burn Arc casters (the welding torches). Server-only: the nearest
    /// player in range and sight gets an arc sent as DungeonEvent.Arc, so remote
    /// players see the same arcs.</summary>
    [RequireComponent(typeof(DungeonEnemy))]
    public class WelderTorch : MonoBehaviour
    {
        public float range = 7.5f;
        public float dps = 26f;
        public float burn = 0.9f;
        public float interval = 2.6f;

        DungeonEnemy e;
        float next;

        void Awake()
        {
            e = GetComponent<DungeonEnemy>();
            // Gives a 2 s grace period after spawning before the first arc.
            next = Time.time + 2f;
        }

        void Update()
        {
            if (!Net.Net.IsServer || !e || e.Dead || !e.IsAwake || e.Stunned || Time.time < next) return;
            Vector3 from = e.muzzle ? e.muzzle.position : transform.position + Vector3.up * 1.15f + transform.forward * 0.8f;
            Vector3? target = null;
            // Starting at range means only players strictly inside range are considered, and the
            // nearest one wins.
            float best = range;
            foreach (var p in AlienGame.Boss.BossArena.PlayerPositions())
            {
                var c = p + Vector3.up * 1.1f;
                float d = Vector3.Distance(c, from);
                if (d >= best) continue;
                // The room test uses the feet position, while distance is measured to the chest.
                if (e.room && !e.room.Contains(p)) continue;
                best = d; target = c;
            }
            if (!target.HasValue) return;
            // Line of sight: no arcs through walls.
            if (Physics.Linecast(from, target.Value, DungeonAttacks.EnvMask, QueryTriggerInteraction.Ignore)) return;
            next = Time.time + interval;
            // The arc reaches 1 m past range along the aim line.
            var end = from + (target.Value - from).normalized * (range + 1f);
            // Packs burn time in milliseconds times 16 plus 5, e.g. burn 0.9 sends 14405.
            DungeonNet.Send(DungeonEvent.Arc, from, end, Mathf.RoundToInt(burn * 1000f) * 16 + 5, dps);
        }
    }
}
