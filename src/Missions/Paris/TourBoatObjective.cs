using Net = AlienGame.Net.Net;
using UnityEngine;

namespace AlienGame.Missions.Paris
{
    /// <summary>Paris sabotage leg: stall the tour boat with an EMP blast — completes (server-side)
    /// once the boat has stalled.</summary>
    public class TourBoatObjective : Objective
    {
        public TourBoat boat;
        /// <summary>Quay spot to blast the boat from.</summary>
        public Transform quaySpot;

        private void Update()
        {
            if (!boat) return;
            // This runs before the server check, so any machine that sees completion stalls its
            // own boat.
            if (Completed && !boat.Stalled) boat.Stall(); // keep the boat stalled once the objective is done
            // Only the server completes. Once Completed is set, the toast can't repeat.
            if (Completed || !Net.Net.IsServer || !boat.Stalled) return;
            Net.Toasts.All("The tour boat is dead in the water! Its guide now reads YOUR script...");
            Complete();
        }

        public override string DisplayText
            => Completed ? description : description + " (EMP it from the quay)";
    }
}
