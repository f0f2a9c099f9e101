using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// Completes the instant the Ferris wheel comes to a dead stop with the
    /// sweethearts stuck at the top.
    /// </summary>
    public class FerrisEmpObjective : Objective
    {
        public FerrisWheel wheel;

        void Start() { if (wheel) wheel.OnStopped += OnStopped; }
        void OnDestroy() { if (wheel) wheel.OnStopped -= OnStopped; }

        void OnStopped()
        {
            // OnStopped fires on every peer; only the server completes, once.
            if (!Net.Net.IsServer || Completed) return;
            Toasts.All("The Ferris wheel's dead in the water - with the sweethearts stuck at the very top!");
            Complete();
        }
    }
}
