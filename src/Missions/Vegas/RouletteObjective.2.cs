using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Missions.Vegas
{
    // Completes once the roulette wheel has been won.
    public class RouletteObjective : Objective
    {
        public RouletteWheel wheel;

        void Update()
        {
            // Only the server completes it, polling each frame; Complete is reached once, because
            // Completed stops later checks.
            if (Completed || !wheel || !Net.Net.IsServer) return;
            if (wheel.Won) Complete();
        }
    }
}
