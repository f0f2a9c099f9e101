/*
 * Derives session state from the Netcode NetworkManager singleton. When no manager is listening,
 * the game counts as an offline server with one player and client id 0.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>Runtime lookups for Netcode: session state and the spawned players.</summary>
    public static class Net
    {
        public static Unity.Netcode.NetworkManager NM => Unity.Netcode.NetworkManager.Singleton;
        public static bool Active => NM != null && NM.IsListening;
        /// <summary>True when the simulation is owned here: offline, host, or single player.</summary>
        public static bool IsServer => !Active || NM.IsServer;
        public static bool IsRemoteClient => Active && !NM.IsServer;
        /// <summary>
        /// A single-player loopback host is listening but is not counted, because SinglePlayer is
        /// not among the listed modes.
        /// </summary>
        public static bool IsMultiplayer => Active && (NetBootstrap.Mode == SessionMode.OnlineHost || NetBootstrap.Mode == SessionMode.LanHost || IsRemoteClient);

        /// <summary>
        /// Clamped to at least 1, so an empty connected list still reports 1.
        /// </summary>
        public static int PlayerCount => Active ? Mathf.Max(1, NM.ConnectedClientsIds.Count) : 1;
        public static ulong LocalClientId => Active ? NM.LocalClientId : 0ul;

        /// <summary>Every crew member currently spawned.</summary>
        public static readonly List<NetPlayer> Players = new List<NetPlayer>();

        public static NetPlayer LocalPlayer
        {
            get
            {
                // Unity's truth test skips destroyed entries; the first owned player wins.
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
