using UnityEngine;

// Completes once the roulette wheel reports a win.

namespace AlienGame.Missions.Vegas
{
    public class RouletteObjective : Objective
    {
        public RouletteWheel wheel;

        void Update()
        {
            // Server only. Polled each frame, it completes on the first frame Won reads true.
            if (Completed || !wheel || !Net.Net.IsServer) return;
            if (wheel.Won) Complete();
        }
    }
}
