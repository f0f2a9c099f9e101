using UnityEngine;

namespace AlienGame.AI
{
    /// <summary>
    /// One waypoint of an NPC's day: where to stand, which way to face, the pose
    /// to hold, an optional line and how long to wait there.
    /// </summary>
    [System.Serializable]
    public class RoutineStep
    {
        public Vector3 position;
        /// <summary>
        /// Facing at this stop, kept as a yaw angle only.
        /// </summary>
        public float yaw;
        public CharPose pose;
        /// <summary>Optional line said on arrival.</summary>
        [Tooltip("Optional line said on arrival")]
        public string say;
        /// <summary>
        /// How long the NPC holds this step before moving on; defaults to 4.
        /// </summary>
        public float wait = 4f;
    }
}
