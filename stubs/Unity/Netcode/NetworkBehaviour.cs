// Stand-in for Unity Netcode for GameObjects' NetworkBehaviour: only the members the game calls.
using System;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>A script on a NetworkObject: network state, ownership and the spawn and despawn messages.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObject;
        bool spawned;

        public NetworkObject NetworkObject => networkObject ? networkObject : networkObject = GetComponent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned => spawned;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;
        /// <summary>True when spawned and owned by this process's client.</summary>
        public bool IsOwner => spawned && NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        internal void InternalSpawn(NetworkObject owner)
        {
            networkObject = owner;
            ClaimVariables();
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

        /// <summary>
        /// Binds this script's NetworkVariables to it. A variable still bound to another copy (a clone
        /// that shares its prefab's field) is replaced by a new one holding the initial value.
        /// </summary>
        void ClaimVariables()
        {
            for (var t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType) || !(f.GetValue(this) is NetworkVariableBase v)) continue;
                    if (v.Behaviour != null && v.Behaviour != this) f.SetValue(this, v = v.Fresh());
                    v.Behaviour = this;
                }
        }
    }
}
