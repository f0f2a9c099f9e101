// Stand-in for Unity Netcode for GameObjects' NetworkBehaviour: only the members the game calls.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>A script on a NetworkObject: network state, ownership and the spawn and despawn messages.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObject;
        bool spawned;

        NetworkObject NetObject => networkObject ? networkObject : networkObject = GetComponent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned => spawned;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public ulong OwnerClientId => NetObject ? NetObject.OwnerClientId : 0;
        /// <summary>True when spawned and owned by this process's client.</summary>
        public bool IsOwner => spawned && NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        internal void InternalSpawn(NetworkObject networkObject)
        {
            this.networkObject = networkObject;
            spawned = true;
            try { OnNetworkSpawn(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal void InternalDespawn()
        {
            if (!spawned) return;
            spawned = false;
            try { OnNetworkDespawn(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
