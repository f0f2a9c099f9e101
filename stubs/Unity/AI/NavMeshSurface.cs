// Stand-in for Unity's AI Navigation package (NavMeshSurface, NavMeshModifier): only the members the game calls; baking does nothing.
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All = 0, Volume = 1, Children = 2 }

    /// <summary>A surface: holds its bake settings; a bake makes empty data.</summary>
    public class NavMeshSurface : Behaviour
    {
        public CollectObjects collectObjects { get; set; }
        public NavMeshCollectGeometry useGeometry { get; set; }
        public LayerMask layerMask { get; set; } = -1;
        public NavMeshData navMeshData { get; set; }

        public void BuildNavMesh() { navMeshData = new NavMeshData(); }

        /// <summary>Starts no update: the caller then bakes in full.</summary>
        public AsyncOperation UpdateNavMesh(NavMeshData data) { return null; }
    }

    public class NavMeshModifier : Behaviour
    {
        public bool ignoreFromBuild { get; set; }
    }
}
