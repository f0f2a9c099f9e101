using AlienGame.Minigames;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// Beam the spy commander out. The objective text tells whether the optional airlock
    /// <see cref="MinigameStation"/> is solved; the objective completes once every target is abducted.
    /// </summary>
    public class CommanderObjective : AbductObjective
    {
        public MinigameStation airlock;

        /// <summary>
        /// The airlock hint shows only while incomplete and when an airlock is assigned.
        /// </summary>
        public override string DisplayText =>
            !Completed && airlock ? description + (airlock.IsSolved ? " (the airlock is open!)" : " (cycle the airlock first)") : description;

        private void Update()
        {
            // Server only. An empty target list never completes.
            if (Completed || !Net.Net.IsServer || targets.Count == 0) return;
            // A missing target also holds off completion.
            foreach (var t in targets) if (!t || !t.IsAbducted) return;
            Complete();
        }
    }
}
