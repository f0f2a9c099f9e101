using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Roswell
{
    /// <summary>The handful of shared bits this cluster needs that the framework doesn't already
    /// offer as a flat 2D helper.</summary>
    public static class RoswellKit
    {
        /// <summary>
        /// The same list is returned on every call, so callers must use it before the next call.
        /// </summary>
        static readonly List<Vector3> buffer = new List<Vector3>();

        public static List<Vector3> PlayerPositions()
        {
            buffer.Clear();
            // Uses the networked players when a session is active with players. Otherwise it falls
            // back to the local player, and may return an empty list.
            if (Net.Net.Active && Net.Net.Players.Count > 0)
            {
                foreach (var np in Net.Net.Players)
                    if (np) buffer.Add(np.transform.position);
            }
            else if (PlayerController.Instance)
                buffer.Add(PlayerController.Instance.transform.position);
            return buffer;
        }

        public static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0; b.y = 0;
            return Vector3.Distance(a, b);
        }

        /// <summary>True for an active, conscious NPC that isn't abducted, stunned, hypnotized,
        /// commanded, carried or falling.</summary>
        public static bool Watching(NPCBrain b)
        {
            if (!b || !b.isActiveAndEnabled || b.KnockedOut) return false;
            var s = b.State;
            // Any listed state means the NPC isn't looking at the sky.
            return s != BrainState.Abducted && s != BrainState.Stunned && s != BrainState.Hypnotized
                && s != BrainState.Commanded && s != BrainState.Carried && s != BrainState.Falling;
        }
    }
}
