using AlienGame.Net;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// Completes when the Ferris wheel comes to a stop with its riders stuck at the top.
    /// </summary>
    public class FerrisEmpObjective : Objective
    {
        public FerrisWheel wheel;

        /// <summary>
        /// OnStopped fires on every peer that runs the wheel, so completion is gated to the server
        /// below.
        /// </summary>
        void Start() { if (wheel != null) wheel.OnStopped += OnStopped; }
        void OnDestroy() { if (wheel != null) wheel.OnStopped -= OnStopped; }

        void OnStopped()
        {
            if (!Net.Net.IsServer || Completed) return;
            Toasts.All("The Ferris wheel's dead in the water - with the sweethearts stuck at the very top!");
            Complete();
        }
    }
}
