using UnityEngine;
using AlienGame.AI;

namespace AlienGame.Missions.Launch
{
    /// <summary>The launch task: a task objective that references the rocket and the director the HUD points at.</summary>
    public class RocketLaunchObjective : TaskObjective
    {
        /// <summary>
        /// Plain references for other code to read. The class adds no behaviour of its own.
        /// </summary>
        public RocketLaunch rocket;
        [Tooltip("Who's allowed near the button (the HUD points at her)")]
        public NPCBrain director;
    }
}
