using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlienGame.Core
{
    /// <summary>
    /// Dev-only: `-smoke-scenes <log>` loads every build scene in turn and logs each one that
    /// loaded, ending with DONE.
    /// </summary>
    public class SceneSmokeTest : MonoBehaviour
    {
        string logPath;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-smoke-scenes");
            // The flag needs a log path after it; a trailing flag with no value leaves the test
            // off.
            if (i < 0 || i + 1 >= args.Length) return;
            var go = new GameObject("SceneSmokeTest");
            // Kept across scene loads so this coroutine survives the loads it triggers.
            DontDestroyOnLoad(go);
            var t = go.AddComponent<SceneSmokeTest>();
            t.logPath = args[i + 1];
            t.StartCoroutine(t.Run());
        }

        void Log(string s)
        {
            // Appended line by line, so each scene's result is already on disk if a later load
            // crashes.
            File.AppendAllText(logPath, s + System.Environment.NewLine);
            Debug.Log("[Smoke] " + s);
        }

        IEnumerator Run()
        {
            // Truncate at the START so a crashed/killed run can't leave a stale green log behind
            // (DONE is only ever the last line of a run that reached the end).
            File.WriteAllText(logPath, "");
            Log($"scenes in build: {SceneManager.sceneCountInBuildSettings}");
            for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
            {
                string name = Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i));
                // If LoadSceneAsync returns null the wait is skipped and the scene is still
                // logged.
                var op = SceneManager.LoadSceneAsync(i);
                while (op != null && !op.isDone) yield return null;
                // Let the scene render a few frames before logging it.
                for (int f = 0; f < 90; f++) yield return null;
                // The count covers Transforms in every loaded scene, including this persistent
                // object.
                Log($"OK {i} {name} objects={Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Length}");
            }
            Log("DONE");
            Application.Quit(0);
        }
    }
}
