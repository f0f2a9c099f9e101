// Stand-in for Unity Netcode for GameObjects' NetworkManager: only the members the game calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Runs a session inside this process. A host is the server and its own local client (id 0): it
    /// approves that client with the configured payload and spawns its player object. A client finds
    /// no server here; after a few frames it is disconnected with a reason and shut down.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>The id of the server's own client.</summary>
        internal const ulong ServerClientId = 0;
        /// <summary>Frames a client waits for a server before it gives up.</summary>
        const int ConnectFrames = 30;

        public static NetworkManager Singleton { get; private set; }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
        }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }
        public event Action OnServerStarted;
        public event Action<ulong> OnClientDisconnectCallback;

        public NetworkSceneManager SceneManager => sceneManager ??= new NetworkSceneManager(this);
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        /// <summary>Always false: Shutdown completes at once.</summary>
        public bool ShutdownInProgress => false;
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        /// <summary>Why this client was disconnected or refused.</summary>
        public string DisconnectReason { get; private set; } = "";

        internal readonly List<NetworkObject> Spawned = new List<NetworkObject>();
        readonly List<ulong> connected = new List<ulong>();
        readonly List<GameObject> prefabs = new List<GameObject>();
        NetworkSceneManager sceneManager;
        ulong lastObjectId;
        int connectCountdown = -1;

        protected internal override void EngineAwake()
        {
            Singleton = this;
        }

        protected internal override void EngineDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<NetworkObject>()) { Debug.LogError("[Netcode] A network prefab needs a NetworkObject."); return; }
            if (!prefabs.Contains(prefab)) prefabs.Add(prefab);
        }

        /// <summary>Starts the server and connects its local client (id 0) through approval.</summary>
        public bool StartHost() => StartServerSide(true);

        bool StartServerSide(bool host)
        {
            if (!BeginStart()) return false;
            IsServer = true; IsHost = host; IsClient = host;
            if (host) ConnectClient(ServerClientId, NetworkConfig.ConnectionData);
            OnServerStarted?.Invoke();
            if (IsConnectedClient) SceneManager.Raise(SceneEventType.SynchronizeComplete, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            return true;
        }

        /// <summary>Starts a client. No server runs in this process, so the connection fails a few frames later.</summary>
        public bool StartClient()
        {
            if (!BeginStart()) return false;
            IsClient = true;
            connectCountdown = ConnectFrames;
            return true;
        }

        bool BeginStart()
        {
            if (IsListening) { Debug.LogWarning("[Netcode] A session is already running."); return false; }
            Singleton = this;
            DisconnectReason = "";
            LocalClientId = ServerClientId;
            IsListening = true;
            return true;
        }

        /// <summary>Runs approval for a connecting client, then adds it and spawns its player object.</summary>
        void ConnectClient(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = true };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response = new ConnectionApprovalResponse();
                var request = new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload ?? Array.Empty<byte>() };
                ConnectionApprovalCallback(request, response);
            }
            if (!response.Approved)
            {
                DisconnectReason = response.Reason ?? "";
                Debug.Log("[Netcode] client " + clientId + " refused: " + DisconnectReason);
                return;
            }
            connected.Add(clientId);
            if (clientId == LocalClientId) IsConnectedClient = true;
            if (!response.CreatePlayerObject || !NetworkConfig.PlayerPrefab) return;
            var player = Instantiate(NetworkConfig.PlayerPrefab);
            var no = player.GetComponent<NetworkObject>();
            if (no) no.SpawnAsPlayerObject(clientId);
            else Debug.LogError("[Netcode] The player prefab has no NetworkObject.");
        }

        /// <summary>Server only: drops a connected client and despawns what it owns.</summary>
        public void DisconnectClient(ulong clientId, string reason = null)
        {
            if (!IsServer || clientId == LocalClientId || !connected.Remove(clientId)) return;
            for (int i = Spawned.Count - 1; i >= 0; i--)
                if (i < Spawned.Count && Spawned[i].OwnerClientId == clientId) Spawned[i].DespawnInternal(true);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        /// <summary>Ends the session at once: despawns and destroys every spawned object and clears the state.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            IsListening = false;
            connectCountdown = -1;
            for (int i = Spawned.Count - 1; i >= 0; i--)
                if (i < Spawned.Count) Spawned[i].DespawnInternal(true);
            Spawned.Clear();
            connected.Clear();
            SceneManager.Reset();
            IsServer = IsHost = IsClient = IsConnectedClient = false;
        }

        internal ulong NextObjectId() => ++lastObjectId;

        /// <summary>Counts down a client's connection attempt; with no server it ends in the disconnect path.</summary>
        protected internal override void EngineUpdate()
        {
            if (connectCountdown < 0 || --connectCountdown > 0) return;
            connectCountdown = -1;
            DisconnectReason = "Failed to connect to server.";
            OnClientDisconnectCallback?.Invoke(LocalClientId);
            if (IsListening) Shutdown();
        }
    }
}
