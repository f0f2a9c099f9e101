using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Missions.Launch
{
    /// <summary>Kill the ground tracking radar before liftoff: once the dish starts winding down after an EMP,
    /// the task is done.</summary>
    public class RadarEmpObjective : Objective
    {
        public TrackingRadar radar;

        private void Update()
        {
            // Completes as soon as the wind-down starts (Stopping), not when the dish has fully
            // stopped.
            if (Completed || !Net.Net.IsServer || !radar || !radar.Stopping) return;
            Toasts.All("The tracking radar is fried! Nobody's tracking anything tonight.");
            Complete();
        }
    }
}
