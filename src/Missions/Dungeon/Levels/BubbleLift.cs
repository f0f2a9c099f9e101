using UnityEngine;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// An air-bubble column. Hover a swimmer inside and the column pushes them
    /// upward, up to a capped rise speed.
    /// </summary>
    public class BubbleLift : MonoBehaviour
    {
        public Vector3 size = new Vector3(2.2f, 10f, 2.2f);
        [Tooltip("Upward push, m/s per second")]
        public float strength = 16f;
        public float maxRise = 6.5f;

        /// <summary>
        /// Axis-aligned bounds ignore the lift's rotation and scale.
        /// </summary>
        public bool Contains(Vector3 p) => new Bounds(transform.position, size).Contains(p);

        void Update()
        {
            var lp = PlayerController.Instance;
            if (!lp || !lp.IsSwimming) return;
            // Tests a point 1 m above the player's origin, so the push starts once the shoulders
            // are inside.
            if (!Contains(lp.transform.position + Vector3.up)) return;   // shoulders in
            // Runs only for the local player. The cap is checked before pushing, so one frame may
            // overshoot maxRise slightly.
            if (lp.Velocity.y < maxRise)
                lp.Shove(Vector3.up * strength * Time.deltaTime);
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.7f, 0.95f, 1f, 0.3f);
            Gizmos.DrawWireCube(transform.position, size);
        }
    }
}
