// Stand-in for Unity Netcode for GameObjects' NetworkObject: only the members the game calls.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Makes its GameObject a networked object. Spawning (server only) gives it an id and an owner and
    /// calls OnNetworkSpawn on its NetworkBehaviours; despawning calls OnNetworkDespawn and destroys it.
    /// </summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        /// <summary>False keeps the object across network scene loads.</summary>
        public bool DestroyWithScene { get; set; }
        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }

        NetworkManager manager;
        NetworkBehaviour[] behaviours = Array.Empty<NetworkBehaviour>();

        /// <summary>Spawns the object owned by the server.</summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, destroyWithScene);

        internal void SpawnAsPlayerObject(ulong clientId) => SpawnInternal(clientId, false);

        void SpawnInternal(ulong owner, bool destroyWithScene)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn a NetworkObject.");
            if (IsSpawned) throw new InvalidOperationException(name + " is already spawned.");
            manager = nm;
            NetworkObjectId = nm.NextObjectId();
            OwnerClientId = owner;
            DestroyWithScene = destroyWithScene;
            IsSpawned = true;
            nm.Spawned.Add(this);
            behaviours = GetComponents<NetworkBehaviour>();
            foreach (var b in behaviours) b.InternalSpawn(this);
        }

        internal void DespawnInternal(bool destroy)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            if (manager != null) manager.Spawned.Remove(this);
            foreach (var b in behaviours) b.InternalDespawn();
            if (destroy && this) Destroy(gameObject);
        }

        /// <summary>A spawned object that is destroyed is despawned first.</summary>
        protected internal override void EngineDestroy() => DespawnInternal(false);
    }
}
