using UnityEngine;

namespace AlienGame.Tutorial
{
    /// <summary>
    /// Marks a holodeck prop or dummy that the director snapshots at load and rebuilds after it
    /// is used up (destroyed, thrown into the pit, or moved too far).
    /// </summary>
    public class TutorialRespawn : MonoBehaviour
    {
        [Tooltip("Bay id this prop belongs to (the stealth bay resets its own props together)")]
        public string bay;
        [Tooltip("Seconds after being used up before the prop is rebuilt")]
        public float delay = 3f;
        [Tooltip("How far the prop may move from its spot before it counts as used up")]
        public float wander = 4f;
    }
}
