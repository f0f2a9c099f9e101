using UnityEngine;

namespace AlienGame.Missions
{
    // An objective that completes when a HypnoTask finishes.
    public class TaskObjective : Objective
    {
        public HypnoTask task;

        /// <summary>
        /// Subscribed once in Start and never removed; with no task assigned this objective never
        /// completes on its own.
        /// </summary>
        void Start() { if (task) task.Finished += Complete; }
    }
}
