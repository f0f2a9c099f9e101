using UnityEngine;
using System.Collections.Generic;

namespace AlienGame.Missions.Arcade
{
    /// <summary>Shared bits for the arcade machines.</summary>
    public static class ArcadeKit
    {
        private static readonly List<Vector3> buffer = new List<Vector3>();

        /// <summary>All players' positions (network or local-only) - reusable buffer, read before the next call.</summary>
        public static List<Vector3> PlayerPositions()
        {
            buffer.Clear();
            // The network list is used only when networking is active and has players. Otherwise
            // only the local player is listed, and the list can be empty.
            if (Net.Net.Active && Net.Net.Players.Count > 0)
            {
                foreach (var p in Net.Net.Players) if (p) buffer.Add(p.transform.position);
            }
            else if (Player.PlayerController.Instance) buffer.Add(Player.PlayerController.Instance.transform.position);
            // This is the shared buffer: the next call clears it, so copy it if the positions must
            // be kept.
            return buffer;
        }

        /// <summary>Swap a renderer's texture (fresh material - shared ones are asset-level).</summary>
        public static void SetScreen(Renderer r, Texture tex)
        {
            if (!r || !tex) return;
            // A copy is made, so the shared material asset is never changed.
            var m = new Material(r.sharedMaterial);
            m.SetTexture("_BaseMap", tex);
            m.mainTexture = tex;
            r.sharedMaterial = m;
        }
    }
}
