// Stand-in for Unity Netcode for GameObjects' NetworkConfig and NetworkTransport: only the members the game calls.
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>The settings a NetworkManager starts with.</summary>
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool EnableSceneManagement = true;
        public bool ConnectionApproval;
        /// <summary>Sent to the server with the connection request; handed to the approval callback as its payload.</summary>
        public byte[] ConnectionData;
        public uint TickRate = 30;
        public int ClientConnectionBufferTimeout = 10;
    }

    /// <summary>Base of the transports a NetworkManager sends through.</summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
    }
}
