/*
 * Server-side bonus objective that completes once the boss's Milestone reaches the configured
 * value from 1 to 5. While the boss is in the matching shield stage, the text adds progress:
 * valves down for milestone 2 and wheels out for milestone 4.
 */
using AlienGame.Missions;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Boss.Mower
{
    /// <summary>Bonus goal asking for a specific phase milestone (shields down, wheels out, engine exposed...).</summary>
    public class MowerStageObjective : Objective
    {
        public MowerBoss boss;
        [Range(1, 5)]
        public int milestone = 1;

        void Update()
        {
            if (Completed || !Net.Net.IsServer || !boss) return;
            if (boss.Milestone >= milestone) Complete();
        }
        public override string DisplayText
        {
            get
            {
                if (Completed || !boss || !MowerArena.Instance) return description;
                if (milestone == 2 && boss.Stage == MowerStage.Shield1)
                {
                    int down = 0;
                    foreach (var v in MowerArena.Instance.valves) if (v && !v.Alive) down++;
                    return $"{description} ({down}/{MowerArena.Instance.valves.Length})";
                }
                if (milestone == 4 && boss.Stage == MowerStage.Shield2)
                {
                    int out4 = 0;
                    // A cleared bit among WheelMask's low four bits counts as a wheel out, so
                    // 0b0101 reads (2/4).
                    for (int i = 0; i < 4; i++) if ((boss.WheelMask & (1 << i)) == 0) out4++;
                    return $"{description} ({out4}/4)";
                }
                return description;
            }
        }
    }
}
