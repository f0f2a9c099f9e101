// Stand-in for Unity Netcode for GameObjects' NetworkSceneManager and scene events: only the members the game calls.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public enum SceneEventType { Load, LoadComplete, SynchronizeComplete }
    public enum SceneEventProgressStatus { Started, ServerOnlyAction, SceneEventInProgress }

    /// <summary>One step of a network scene load, for one client.</summary>
    public class SceneEvent
    {
        public SceneEventType SceneEventType;
        public ulong ClientId;
        public string SceneName;
    }

    public delegate void SceneEventDelegate(SceneEvent sceneEvent);

    /// <summary>
    /// Server-driven scene loads: LoadScene raises Load for the local client, loads through
    /// SceneManager, and raises LoadComplete once the scene is loaded. Spawned objects with
    /// DestroyWithScene off survive a Single load.
    /// </summary>
    public class NetworkSceneManager
    {
        public event SceneEventDelegate OnSceneEvent;

        readonly NetworkManager manager;
        string loading;

        internal NetworkSceneManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!manager.IsServer) return SceneEventProgressStatus.ServerOnlyAction;
            if (loading != null) return SceneEventProgressStatus.SceneEventInProgress;
            if (loadSceneMode == LoadSceneMode.Single)
                foreach (var no in manager.Spawned)
                    if (!no.DestroyWithScene) Object.DontDestroyOnLoad(no.gameObject);
            loading = sceneName;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Raise(SceneEventType.Load, sceneName);
            SceneManager.LoadScene(sceneName, loadSceneMode);
            return SceneEventProgressStatus.Started;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != loading) return;
            Reset();
            Raise(SceneEventType.LoadComplete, scene.name);
        }

        internal void Reset()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            loading = null;
        }

        /// <summary>Raises a scene event for this process's client.</summary>
        internal void Raise(SceneEventType type, string sceneName)
        {
            OnSceneEvent?.Invoke(new SceneEvent { SceneEventType = type, ClientId = manager.LocalClientId, SceneName = sceneName });
        }
    }
}
