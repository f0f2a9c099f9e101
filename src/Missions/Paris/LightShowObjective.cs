using UnityEngine;

namespace AlienGame.Missions.Paris
{
    /// <summary>"THE LIGHT SHOW": a MinigameObjective for the tower lights.</summary>
    public class LightShowObjective : MinigameObjective
    {
        /// <summary>The lift to the summit.</summary>
        public ParisTowerLift lift;

        /// <summary>
        /// Until completion, the route hint is appended to the description.
        /// </summary>
        public override string DisplayText
            => Completed ? description : description + " (stairs, then the lift)";
    }
}
