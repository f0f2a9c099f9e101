using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Jungle
{
    /// <summary>The human canoe drifts downriver toward the waterfall. Once it goes over the lip
    /// (or is removed from the scene) the objective completes.</summary>
    public class CanoeWaterfallObjective : Objective
    {
        [Tooltip("The waterfall's lip: past this X (downstream) and below lipY the canoe is gone for good")]
        public float lipX = 60f;
        public float lipY = -1.5f;
        public Rigidbody canoe;

        /// <summary>
        /// Needs both past lipX and below lipY, so either one alone doesn't count. A deactivated
        /// canoe counts as gone, but a destroyed one makes this false.
        /// </summary>
        public bool OverTheEdge => canoe && (!canoe.gameObject.activeInHierarchy
                                   || (canoe.position.x > lipX && canoe.position.y < lipY));

        private void Update()
        {
            // Only the server toasts and completes.
            if (Completed || !Net.Net.IsServer || !canoe) return;
            if (OverTheEdge)
            {
                Toasts.All("The canoe went over the falls! The expedition is now a stay-at-home expedition.");
                Complete();
            }
        }
    }
}
