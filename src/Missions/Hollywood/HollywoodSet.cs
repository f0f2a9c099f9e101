using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Missions.Hollywood
{
    /// <summary>
    /// Small shared helpers for the Hollywood missions.
    /// </summary>
    public static class HollywoodSet
    {
        /// <summary>
        /// Shared static buffer: callers must not keep the list or use it across another call.
        /// </summary>
        static readonly List<Vector3> buffer = new List<Vector3>();

        /// <summary>Position of every player in the networked session, or just the local
        /// character if there isn't one. The returned list is reused between calls.</summary>
        public static List<Vector3> PlayerPositions()
        {
            buffer.Clear();
            // Falls back to the local character when offline or before any networked players
            // exist.
            if (Net.Net.Active && Net.Net.Players.Count > 0)
            {
                foreach (var np in Net.Net.Players)
                    if (np) buffer.Add(np.transform.position);
            }
            else if (Player.PlayerController.Instance)
            {
                buffer.Add(Player.PlayerController.Instance.transform.position);
            }
            return buffer;
        }

        public static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Height is ignored, so the director on a raised crane still counts as close.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }
}
