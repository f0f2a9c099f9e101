using UnityEngine;
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Missions.Hockey
{
    /// <summary>Completes once any of the targets has been shrunk.</summary>
    public class ShrinkObjective : Objective
    {
        public List<NPCBrain> targets = new List<NPCBrain>();
        public string toast = "Shrunk! He's going to need a much smaller net.";

        private void Update()
        {
            // Runs on the server only. The first shrunk target completes it, and the others are
            // then ignored.
            if (Completed || !Net.Net.IsServer) return;
            foreach (var b in targets)
            {
                if (b && b.IsShrunk)
                {
                    Toasts.All(toast);
                    b.Say("Hey! Why is everything so BIG?!", 3f);
                    Complete();
                    return;
                }
            }
        }
    }
}
