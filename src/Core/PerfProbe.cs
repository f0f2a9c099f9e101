/*
 * Benchmarks how much the hub scene costs to render, and only runs when the command line has
 * -perf-hub followed by a report path. The static boot hook reads the arguments and points saves
 * at a folder beside the report. It then starts a coroutine that fills the save with one trophy
 * per prefab in Resources/Trophies, loads the hub scene and puts a dedicated offscreen camera at
 * fixed viewpoints. At each viewpoint it times 180 frames and appends the result to the report.
 * After the last view it quits with exit code 0, or with exit code 1 if the trophy room or main
 * camera is missing.
 */
using System.Collections;
using System.IO;
using System.Linq;
using AlienGame.Hub;
using AlienGame.Save;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace AlienGame.Core
{
    /// <summary>
    /// Hub-render-cost probe. Driven entirely by command-line args and exits the app when done:
    ///   -perf-hub &lt;report.txt&gt; [-perf-trophies &lt;n&gt;] [-perf-shots]
    /// Loads Resources/Trophies/* as fake save entries, enters the hub scene in-process, then
    /// times the frame loop at a set of fixed vantage points and reports ms/frame for each,
    /// together with whether the trophy room's content is shown. Optionally also renders the
    /// view into a PNG.
    /// </summary>
    public class PerfProbe : MonoBehaviour
    {
        /// <summary>
        /// A trophies value of -1 means every prefab is used. logPath is the report file, and other
        /// output is written to its folder.
        /// </summary>
        int trophies = -1; string logPath;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-perf-hub");
            if (i < 0 || i + 1 >= args.Length) return;
            var go = new GameObject("[PerfProbe]"); DontDestroyOnLoad(go);
            var p = go.AddComponent<PerfProbe>();
            p.logPath = args[i + 1];
            int t = System.Array.IndexOf(args, "-perf-trophies");
            // If the value is not a number, TryParse sets trophies to 0, so no entries are added.
            if (t >= 0 && t + 1 < args.Length) int.TryParse(args[t + 1], out p.trophies);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p.logPath)));
            SaveSystem.Directory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(p.logPath)), "perf_save");
            GameManager.Instance.ResetProgress(true);
            p.StartCoroutine(p.Run());
        }

        /// <summary>
        /// Every line goes both to the report file and to the Unity console.
        /// </summary>
        void Log(string s) { File.AppendAllText(logPath, s + System.Environment.NewLine); Debug.Log("[Perf] " + s); }

        IEnumerator Run()
        {
            // Empties any report left from an earlier run, because Log only appends.
            File.WriteAllText(logPath, "");
            var save = GameManager.Instance.Save;
            // Sorting by name makes a -perf-trophies limit pick the same subset every run.
            var ids = Resources.LoadAll<GameObject>("Trophies").Select(g => g.name).OrderBy(s => s).ToList();
            if (trophies >= 0) ids = ids.Take(trophies).ToList();
            save.trophies.Clear();
            foreach (var id in ids) save.trophies.Add(new TrophyEntry { id = id, name = id, mission = "Perf" });
            Log($"trophies={save.trophies.Count}");

            var op = SceneManager.LoadSceneAsync("Hub_UFO");
            while (!op.isDone) yield return null;
            // Waits 60 more frames after loading so start-up work does not fall inside the first
            // measurement.
            for (int i = 0; i < 60; i++) yield return null;

            var room = FindFirstObjectByType<TrophyRoom>();
            Camera cam0 = Camera.main;
            if (!room || !cam0) { Log("FAIL no trophy room / camera"); Application.Quit(1); yield break; }
            Transform hub = room.transform.parent;
            var lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            var rends = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            Log($"scene: lights={lights.Length} (point {lights.Count(l => l.type == LightType.Point)}) renderers={rends.Length} " +
                $"skinned={rends.Count(r => r is SkinnedMeshRenderer)} materials={rends.SelectMany(r => r.sharedMaterials).Where(m => m).Distinct().Count()}");
            var roomRends = room.GetComponentsInChildren<Renderer>();
            Log($"trophy room: lights={room.GetComponentsInChildren<Light>().Length} renderers={roomRends.Length} " +
                $"skinned={roomRends.Count(r => r is SkinnedMeshRenderer)} materials={roomRends.SelectMany(r => r.sharedMaterials).Where(m => m).Distinct().Count()} " +
                $"tris={roomRends.Sum(Tris)}");

            // A dedicated camera gives the benchmark a stable base; post-processing and
            // antialiasing are copied from the game's camera, all other cameras are disabled.
            var cam = new GameObject("PerfCam").AddComponent<Camera>();
            cam.CopyFrom(cam0);
            var srcData = cam0.GetUniversalAdditionalCameraData();
            var dstData = cam.GetUniversalAdditionalCameraData();
            dstData.renderPostProcessing = srcData.renderPostProcessing;
            dstData.antialiasing = srcData.antialiasing;
            // Only PerfCam stays enabled, so other cameras add no cost to the timings.
            foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c != cam) c.enabled = false;
            // A fixed 1920x1080 target keeps results independent of window size.
            var rt = new RenderTexture(1920, 1080, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            cam.tag = "MainCamera";
            cam.enabled = true;
            // Turning off vsync and the frame cap stops the timings from being held to the display
            // rate.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            int renders = 0;
            // Counts the render passes that finish for PerfCam, which shows how many renders
            // happened during the timed window.
            RenderPipelineManager.endCameraRendering += (ctx, c) => { if (c == cam) renders++; };

            // The door point and the trophy-room views are in hub-local space. The two bridge
            // views sit at the world point (0, 1.7, 0) and face toward or away from the door.
            Vector3 doorPos = hub.TransformPoint(new Vector3(0f, 1.7f, -14.1f));
            Vector3 roomFwd = hub.forward;
            var views = new[] {
                ("trophy-room-entrance",            hub.TransformPoint(new Vector3(0f, 1.7f, -11f)), roomFwd),
                ("trophy-room-middle",              hub.TransformPoint(new Vector3(0f, 1.7f,   0f)), roomFwd),
                ("trophy-room-back-looking-out",    hub.TransformPoint(new Vector3(0f, 1.7f,  10f)), -roomFwd),
                ("bridge-centre-toward-trophy-door",new Vector3(0f, 1.7f, 0f), (doorPos - new Vector3(0f, 1.7f, 0f)).normalized),
                ("bridge-centre-away",              new Vector3(0f, 1.7f, 0f), -(doorPos - new Vector3(0f, 1.7f, 0f)).normalized),
            };
            foreach (var (name, pos, dir) in views)
            {
                cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(dir, Vector3.up));
                yield return null; yield return null;
                // Waits 32 frames after each move so the view can settle before timing starts.
                for (int w = 0; w < 30; w++) yield return null;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                int r0 = renders;
                var inflight = new System.Collections.Generic.Queue<AsyncGPUReadbackRequest>();
                for (int f = 0; f < 180; f++)
                {
                    cam.Render();
                    // A one-pixel GPU readback marks each frame. Waiting on the oldest once more
                    // than two are queued keeps the CPU at most two frames ahead of the GPU, so
                    // the elapsed time includes GPU work.
                    inflight.Enqueue(AsyncGPUReadback.Request(rt, 0, 0, 1, 0, 1, 0, 1));
                    if (inflight.Count > 2) inflight.Dequeue().WaitForCompletion();
                    yield return null;
                }
                while (inflight.Count > 0) inflight.Dequeue().WaitForCompletion();
                // The average is total elapsed time over 180; for example, 900 ms gives 5.00
                // ms/frame. Trophies count as shown only when the room's child named Content
                // exists and is active.
                Log($"VIEW {name}: avg {sw.Elapsed.TotalMilliseconds/180:0.00} ms/frame  (camera renders {renders-r0}/180, trophies shown={(room.transform.Find("Content") is Transform ct && ct.gameObject.activeSelf)})");
                // The -perf-shots flag is checked at each view. The PNG is named after the view
                // and written next to the report.
                if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-perf-shots") >= 0)
                {
                    RenderTexture.active = rt;
                    var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
                    tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                    RenderTexture.active = null;
                    File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(logPath)), name + ".png"), tex.EncodeToPNG());
                    Object.Destroy(tex);
                }
            }
            Log("DONE");
            Application.Quit(0);
        }

        static int Tris(Renderer r)
        {
            // Skinned renderers hold their mesh directly, while other renderers take it from a
            // MeshFilter. Without either, the count is 0.
            Mesh m = r is SkinnedMeshRenderer sk ? sk.sharedMesh : (r.GetComponent<MeshFilter>() ? r.GetComponent<MeshFilter>().sharedMesh : null);
            if (!m) return 0;
            // Adds up the index counts of all submeshes in a long and divides by three; for
            // example, 36 + 6 indices gives 14 triangles.
            long t = 0; for (int s = 0; s < m.subMeshCount; s++) t += m.GetIndexCount(s);
            return (int)(t / 3);
        }
    }
}
