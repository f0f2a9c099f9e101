using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>Global view of the current session topology.</summary>
    public static class Net
    {
        public static NetworkManager NM => NetworkManager.Singleton;
        public static bool Active => NM != null && NM.IsListening;
        /// <summary>True when this process owns the simulation (single-player or hosting).</summary>
        public static bool IsServer => !Active || NM.IsServer;
        /// <summary>
        /// False in single-player and on a host; true only for a joined client.
        /// </summary>
        public static bool IsRemoteClient => Active && !NM.IsServer;
        /// <summary>True in a hosted or joined network session (not single-player).</summary>
        public static bool IsMultiplayer => Active && (NetBootstrap.Mode == SessionMode.OnlineHost || NetBootstrap.Mode == SessionMode.LanHost || IsRemoteClient);
        /// <summary>
        /// Counts at least one, so an empty connected list still reads as one player.
        /// </summary>
        public static int PlayerCount => Active ? Mathf.Max(1, NM.ConnectedClientsIds.Count) : 1;
        public static ulong LocalClientId => Active ? NM.LocalClientId : 0;

        public static readonly List<NetPlayer> Players = new List<NetPlayer>();

        /// <summary>
        /// Linear scan on every access; cheap with a five-player cap.
        /// </summary>
        public static NetPlayer LocalPlayer
        {
            get
            {
                foreach (var p in Players) if (p && p.IsOwner) return p;
                return null;
            }
        }

        public static NetPlayer GetPlayer(ulong clientId)
        {
            foreach (var p in Players) if (p && p.OwnerClientId == clientId) return p;
            return null;
        }
    }
}
