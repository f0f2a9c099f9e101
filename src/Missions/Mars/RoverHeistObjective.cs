using UnityEngine;

namespace AlienGame.Missions.Mars
{
    /// <summary>"Steal the Mars Rover" — hotwire it in the garage, drive it to the pad,
    /// and beam up. Abduct it like any other abductee (the HUD shows the standard progress).</summary>
    public class RoverHeistObjective : AbductObjective
    {
        public MarsRover rover;

        public override string DisplayText
        {
            get
            {
                if (Completed || !rover) return description;
                if (rover.Parked) return description + " (on the pad: beam it up!)";
                if (rover.Driving) return description + " (rolling out...)";
                return description + " (hotwire it in the garage)";
            }
        }

        private void Update()
        {
            // The empty-list guard matters: with no targets the loop below never returns, so the
            // objective would complete on its first server frame.
            if (Completed || !Net.Net.IsServer || targets.Count == 0) return;
            // Every target must be abducted; one destroyed or missing target keeps the objective
            // incomplete.
            foreach (var a in targets)
                if (!a || !a.IsAbducted) return;
            Complete();
        }
    }
}
