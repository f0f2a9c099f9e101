// Stand-in for Unity's SceneManager, Scene and SceneUtility: only the members the game calls.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    /// <summary>A loaded scene, by handle.</summary>
    public struct Scene : IEquatable<Scene>
    {
        readonly int h;

        internal Scene(int handle) { h = handle; }

        public int handle => h;
        public string name => SceneManager.Info(h)?.name;
        public string path => SceneManager.Info(h) is SceneManager.SceneInfo i && i.buildIndex >= 0 ? SceneUtility.GetScenePathByBuildIndex(i.buildIndex) : "";
        public int buildIndex => SceneManager.Info(h)?.buildIndex ?? -1;

        public GameObject[] GetRootGameObjects() => PlayerLoop.Roots(h);

        public bool Equals(Scene other) => h == other.h;
        public override bool Equals(object obj) => obj is Scene s && s.h == h;
        public override int GetHashCode() => h;
        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
    }

    /// <summary>Loads scenes by name: the host's SceneBuilder creates each scene's root objects.</summary>
    public static class SceneManager
    {
        internal sealed class SceneInfo
        {
            public string name;
            public int buildIndex;
        }

        sealed class PendingLoad
        {
            public string name;
            public LoadSceneMode mode;
            public AsyncOperation op;
            public int frame;
        }

        internal const int DontDestroyHandle = -1;
        static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>();
        static readonly List<PendingLoad> pending = new List<PendingLoad>();
        static int nextHandle;

        internal static int ActiveHandle { get; private set; }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCountInBuildSettings => PlayerLoop.BuildScenes?.Length ?? 0;

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        /// <summary>Loads the scene at the end of the current frame.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
            => pending.Add(new PendingLoad { name = sceneName, mode = mode, frame = PlayerLoop.InFrame ? Time.frameCount - 1 : Time.frameCount });

        /// <summary>Loads the scene at the end of the next frame; the operation's isDone, progress and completed report it.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // This stub sets progress to 0.9 from the start, where Unity's progress climbs from 0
            // while the scene loads.
            var op = new AsyncOperation { progress = 0.9f };
            pending.Add(new PendingLoad { name = sceneName, mode = mode, op = op, frame = Time.frameCount });
            return op;
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
            => LoadSceneAsync(NameOf(sceneBuildIndex), mode);

        static string NameOf(int buildIndex)
        {
            var list = PlayerLoop.BuildScenes ?? new string[0];
            // Here an out-of-range index becomes a scene named by the number, and that scene is
            // still loaded, where Unity logs an error and returns null.
            return buildIndex >= 0 && buildIndex < list.Length ? list[buildIndex] : buildIndex.ToString();
        }

        internal static SceneInfo Info(int handle) => scenes.TryGetValue(handle, out var i) ? i : null;

        internal static Scene CreateScene(string sceneName)
        {
            int h = ++nextHandle;
            // Any name is accepted here, and a name missing from the build list gets build index
            // -1, where Unity refuses to load a scene that is not in the build settings.
            scenes[h] = new SceneInfo { name = sceneName, buildIndex = Array.IndexOf(PlayerLoop.BuildScenes ?? new string[0], sceneName) };
            return new Scene(h);
        }

        /// <summary>Makes the scene active (for Single), builds its objects and raises sceneLoaded.</summary>
        internal static void BuildScene(Scene scene, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                var old = GetActiveScene();
                ActiveHandle = scene.handle;
                if (old != scene) activeSceneChanged?.Invoke(old, scene);
            }
            Time.LevelLoaded();
            try { PlayerLoop.SceneBuilder?.Invoke(scene.name); }
            catch (Exception e) { Debug.LogException(e); }
            var handlers = sceneLoaded;
            if (handlers == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> h in handlers.GetInvocationList())
                try { h(scene, mode); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Applies the loads that are due at the end of this frame.</summary>
        internal static void ApplyPending()
        {
            foreach (var load in pending.ToArray())
            {
                if (load.frame >= Time.frameCount) continue;
                pending.Remove(load);
                if (load.mode == LoadSceneMode.Single)
                {
                    PlayerLoop.DestroySceneObjects();
                    foreach (var h in new List<int>(scenes.Keys))
                        if (h != DontDestroyHandle)
                        {
                            var gone = new Scene(h);
                            scenes.Remove(h);
                            sceneUnloaded?.Invoke(gone);
                        }
                }
                BuildScene(CreateScene(load.name), load.mode);
                load.op?.Complete();
            }
        }

        internal static void EnsureDontDestroyScene()
        {
            if (!scenes.ContainsKey(DontDestroyHandle)) scenes[DontDestroyHandle] = new SceneInfo { name = "DontDestroyOnLoad", buildIndex = -1 };
        }

        internal static void ResetAll()
        {
            scenes.Clear();
            pending.Clear();
            nextHandle = 0;
            ActiveHandle = 0;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
        {
            var list = PlayerLoop.BuildScenes ?? new string[0];
            // Here the path is always built from the fixed Assets/Scenes/ folder, where Unity
            // returns the scene's real asset path.
            return buildIndex >= 0 && buildIndex < list.Length ? "Assets/Scenes/" + list[buildIndex] + ".unity" : "";
        }
    }
}
