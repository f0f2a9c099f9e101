/*
 * Server-side bonus objective that completes once the arena's destroyed-copter count reaches
 * required, and shows that count as progress in its text.
 */
using AlienGame.Missions;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Boss.Mower
{
    /// <summary>Bonus goal: destroy at least N of the arena's copters.</summary>
    public class MowerCopterObjective : Objective
    {
        public int required = 8;

        void Update()
        {
            if (Completed || !Net.Net.IsServer || !MowerArena.Instance) return;
            if (MowerArena.Instance.CoptersDestroyed >= required) Complete();
        }
        /// <summary>
        /// Mathf.Min caps the shown count, so 11 destroyed with 8 required reads (8/8).
        /// </summary>
        public override string DisplayText
            => Completed || !MowerArena.Instance
                ? description
                : $"{description} ({Mathf.Min(MowerArena.Instance.CoptersDestroyed, required)}/{required})";
    }
}
