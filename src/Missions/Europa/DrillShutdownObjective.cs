/*
 * Runs on the server only: once the breaker panel is solved it announces the spin-down a single
 * time, then completes when the linked drill rig reports Stopped or is missing.
 */
using AlienGame.Minigames;
using AlienGame.Net;

namespace AlienGame.Missions.Europa
{
    /// <summary>Complete when the breaker panel is solved AND the drill rig has wound down.</summary>
    public class DrillShutdownObjective : Objective
    {
        public MinigameStation panel;
        public EuropaDrillRig rig;
        bool toasted;

        /// <summary>
        /// The suffix shows only between the panel being solved and the rig stopping.
        /// </summary>
        public override string DisplayText => Completed || !panel || !panel.IsSolved || !rig || rig.Stopped
            ? description : $"{description} (spinning down...)";

        void Update()
        {
            if (Completed || !Net.Net.IsServer || !panel || !panel.IsSolved) return;
            // The flag keeps this first announcement from repeating every frame.
            if (!toasted) { toasted = true; Toasts.All("Breakers off! The drill is spinning down..."); }
            if (!rig || rig.Stopped)
            {
                Toasts.All("The drill has stopped. Europa's ocean says thank you.");
                Complete();
            }
        }
    }
}
