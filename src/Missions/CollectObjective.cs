/*
 * Completes this objective when the linked Collectible raises its Collected event.
 */
using UnityEngine;

namespace AlienGame.Missions
{
    public class CollectObjective : Objective
    {
        public Collectible item;
        void Start()
        {
            if (item) item.Collected += Complete;
        }
    }
}
