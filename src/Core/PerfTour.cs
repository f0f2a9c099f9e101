/*
 * Runs an automated rendering benchmark when the process is launched with -perf-tour. Two
 * load-time hooks read the command line, redirect saves and create a component that survives scene
 * loads, and its Run coroutine drives everything else. Run prepares a save with every catalogued
 * mission completed and forces the graphics settings, then loads each scene, waits for it to
 * settle and calls Measure, optionally followed by Bisect and Experiments. Measure samples frame
 * timings and profiler counters from four headings and writes one table row. Experiments reuses
 * Measure with a label, and Bisect uses Gpu to rank scene objects by GPU cost. Every result goes
 * through Log into the file named after -perf-tour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace AlienGame.Core
{
    // Headless perf tour, started from the command line:
    //   [exe] -perf-tour <log path> [-perf-preset name] [-perf-scenes a,b,c] [-perf-renderscale x]
    //         [-perf-realistic 0|1|2] [-perf-camera-textures] [-perf-shots] [-perf-experiments] [-perf-bisect]
    // Each scene is measured from 4 headings and logs average/p95/worst frame ms, CPU main-thread and
    // render-thread ms, GPU ms, batches / SetPass / triangles, shadow casters, GC allocation per frame,
    // dynamic light counts, renderer count and active particle systems.
    public class PerfTour : MonoBehaviour
    {
        /// <summary>
        /// Used when -perf-scenes is absent. Each name is compared against the active scene name,
        /// and "Title" is special-cased by Run as having no player.
        /// </summary>
        static readonly string[] DefaultScenes = {
            "Title", "Hub_UFO", "Mission01_Suburb", "Mission10B_Paris", "Mission14B_Volcano",
            "Mission12_Endless", "Mission2C_Caverns", "Mission16B_Mower", };

        /// <summary>
        /// Absolute path of the log file. Run empties it first, and Log then appends to it.
        /// </summary>
        string logPath;
        /// <summary>
        /// Directory of logPath. It holds screenshots and the perf_save directory.
        /// </summary>
        string outDir;
        /// <summary>
        /// Index into GraphicsApplier.PresetNames. The command line can only set it to 0 through 3,
        /// so it is always a valid index when logged or used in screenshot names.
        /// </summary>
        int preset = 1;
        bool shots;
        bool experiments;
        bool bisect;
        /// <summary>
        /// Zero means no override. Only a positive value replaces the preset's render scale, and
        /// the "no bloom" experiment re-applies it after restoring the preset.
        /// </summary>
        float renderScaleOverride;
        string[] scenes = DefaultScenes;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void EarlySaveDir()
        {
            // before any SaveSystem access: keep auto-saves out of the player's real save directory
            string[] a = Environment.GetCommandLineArgs();
            // The argument after -perf-tour is the log path. The hook does nothing when the flag
            // is missing or is the last argument.
            int i = Array.IndexOf(a, "-perf-tour");
            if (i < 0 || i + 1 >= a.Length) return;
            // For example, "-perf-tour out/log.txt" gives the perf_save folder inside the full
            // path of out, which is the same folder Run assigns again later.
            SaveSystem.Directory = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(a[i + 1]))!, "perf_save");
        }

        /// <summary>
        /// Runs after the first scene has loaded and only builds the tour object when the log path
        /// argument is present.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-perf-tour");
            if (i < 0 || i + 1 >= args.Length) return;

            var go = new GameObject("[PerfTour]");
            // Without this the coroutine would stop at the first scene change, because it runs on
            // this object.
            DontDestroyOnLoad(go);
            var t = go.AddComponent<PerfTour>();
            // A relative path is resolved against the process working directory.
            t.logPath = Path.GetFullPath(args[i + 1]);
            t.outDir = Path.GetDirectoryName(t.logPath)!;
            int p = Array.IndexOf(args, "-perf-preset");
            if (p >= 0 && p + 1 < args.Length)
            {
                // Matches preset names case-insensitively. An unknown name gives -1 and leaves the
                // default preset in place.
                int idx = Array.FindIndex(GraphicsApplier.PresetNames,
                    n => string.Equals(n, args[p + 1], StringComparison.OrdinalIgnoreCase));
                // A name found at index 4 or later is also ignored.
                if (idx is >= 0 and < 4) t.preset = idx;
            }
            int s = Array.IndexOf(args, "-perf-scenes");
            // Empty entries are dropped, so "a,,b" yields two scenes. Names are not checked here,
            // and a wrong one simply times out in Run's waits.
            if (s >= 0 && s + 1 < args.Length) t.scenes = args[s + 1].Split(',',
                StringSplitOptions.RemoveEmptyEntries);
            t.shots = Array.IndexOf(args, "-perf-shots") >= 0;
            int rs = Array.IndexOf(args, "-perf-renderscale");
            if (rs >= 0 && rs + 1 < args.Length)
                float.TryParse(args[rs + 1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out t.renderScaleOverride);
            t.bisect = Array.IndexOf(args, "-perf-bisect") >= 0;
            t.experiments = Array.IndexOf(args, "-perf-experiments") >= 0;
            // The directory must exist before Run rewrites the log file.
            Directory.CreateDirectory(t.outDir);
            t.StartCoroutine(t.Run());
        }

        /// <summary>
        /// Each line goes both to the file and to the Unity log. AppendAllText closes the file on
        /// every call, so earlier lines are already written if the run stops partway.
        /// </summary>
        void Log(string s)
        {
            File.AppendAllText(logPath, s + Environment.NewLine);
            Debug.Log("[PerfTour] " + s);
        }

        /// <summary>
        /// Polls the condition once per frame and counts unscaled time, so a zero time scale does
        /// not stall it. On timeout it simply ends, and the caller carries on as if the condition
        /// had been met; for example, 10 seconds at 60 fps is about 600 polls.
        /// </summary>
        static IEnumerator WaitFor(Func<bool> c, float timeout)
        {
            float t = 0;
            while (!c() && t < timeout)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        IEnumerator Run()
        {
            // Truncates any log left by an earlier run.
            File.WriteAllText(logPath, "");
            // Keeps frames running while the window is unfocused, which would otherwise pause the
            // tour.
            Application.runInBackground = true;
            // The condition relies on UnityEngine.Object's bool conversion, which is false while
            // Instance is null or destroyed.
            yield return WaitFor(() => GameManager.Instance, 10f);
            // never write into the player's real save directory
            SaveSystem.Directory = Path.Combine(outDir, "perf_save");
            // fresh save with every mission marked completed
            GameManager.Instance.ResetProgress(true);
            SaveData save = GameManager.Instance.Save;
            // Covers all three catalogs so the save reflects a fully completed game before any
            // mission is started.
            foreach (MissionInfo mi in MissionCatalog.All.Concat(MissionCatalog.SideB)
                                              .Concat(MissionCatalog.Planets))
                save.GetRecord(mi.id, true).completed = true;
            GameSettings st = save.settings;
            // The preset overwrites the settings first, so the render-scale override applied next
            // wins over it.
            GraphicsApplier.ApplyPreset(st, preset);
            if (renderScaleOverride > 0) st.renderScale = renderScaleOverride;
            // -perf-realistic 0|1|2: realisticLighting / ultraGraphics off/on
            string[] ca = Environment.GetCommandLineArgs();
            int rl = Array.IndexOf(ca, "-perf-realistic");
            // A value of 0 turns both off, 1 enables realistic lighting only, and 2 or more
            // enables both. Negative values count as 0.
            if (rl >= 0 && rl + 1 < ca.Length && int.TryParse(ca[rl + 1], out int rlv))
            {
                st.realisticLighting = rlv >= 1;
                st.ultraGraphics = rlv >= 2;
            }
            // measure real GPU cost on a single display
            st.vsync = false; st.frameRateCap = 0; st.showFps = false;
            st.windowMode = 2;
            st.resolutionWidth = 1920; st.resolutionHeight = 1080;
            // Display settings are applied before the game-wide settings are pushed.
            GraphicsApplier.ApplyDisplay(st);
            GameManager.Instance.ApplySettings();
            // Writes straight to the active URP asset after the settings are applied, and only
            // when the pipeline is URP.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-perf-camera-textures") >= 0
                && GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset aCT)
            { aCT.supportsCameraDepthTexture = true; aCT.supportsCameraOpaqueTexture = true; }
            // Gives the display change a second to take effect, so the Screen size logged next
            // reflects it.
            yield return new WaitForSecondsRealtime(1f);
            Log($"preset={GraphicsApplier.PresetNames[preset]} " +
                $"screen={Screen.width}x{Screen.height} renderScale={st.renderScale} " +
                $"shadows={st.shadowQuality} aa={st.antiAliasing} tier={GraphicsApplier.RealisticTier(st)} " +
                $"gpu={SystemInfo.graphicsDeviceName} api={SystemInfo.graphicsDeviceType} " +
                $"cpu={SystemInfo.processorType} x{SystemInfo.processorCount} " +
                $"vram={SystemInfo.graphicsMemorySize}MB quality={QualitySettings.names[QualitySettings.GetQualityLevel()]}");
            // Column order matches the row that Measure builds.
            Log("scene | avg ms | p95 ms | worst ms | cpu main ms | render thread ms | gpu ms | " +
                "batches | setpass | tris k | shadow casters | GC KB/frame (profiler/mono) | " +
                "lights (rt/shadowed) | renderers | particles");

            // singleplayer so network-only systems aren't live during a pure render benchmark
            NetBootstrap.StartSinglePlayer();
            foreach (string scene in scenes)
            {
                // Scenes with a catalog entry go through StartMission, and all others are loaded
                // directly.
                MissionInfo mi = MissionCatalog.GetByScene(scene);
                if (mi != null) GameManager.Instance.StartMission(mi);
                else GameManager.Instance.LoadScene(scene);
                // Waits up to 60 seconds for the named scene to be active with no transition
                // running, then measures regardless.
                yield return WaitFor(() => SceneManager.GetActiveScene().name == scene
                                           && !GameManager.Instance.IsTransitioning, 60f);
                bool hasPlayer = scene != "Title";
                if (hasPlayer)
                    yield return WaitFor(() => PlayerController.Instance && InputFocus.PlayerHasFocus, 40f);
                // the benchmark player is invincible so nothing dies or respawns while measuring
                PlayerHealth.Invulnerable = true;
                yield return new WaitForSecondsRealtime(3f);  // let the scene settle
                // Passes false if the player never appeared. Measure then leaves the camera where
                // it is for all four headings.
                yield return Measure(scene, hasPlayer && PlayerController.Instance);
                // Bisect and Experiments run in the same scene right after the main measurement,
                // with Bisect first.
                if (bisect)
                    yield return Bisect(scene);
                if (experiments)
                    yield return Experiments(scene, hasPlayer && PlayerController.Instance);
            }
            // Restores normal damage and quits with exit code 0 after the last scene.
            PlayerHealth.Invulnerable = false;
            Log("DONE");
            Application.Quit(0);
        }

        /// <summary>
        /// Profiler markers sampled every frame. Any marker not available in the running build
        /// reports Valid false and is skipped. Their values are divided by 1e6 when reported,
        /// giving milliseconds.
        /// </summary>
        static readonly string[] MarkerNames = {
            "BehaviourUpdate", "LateBehaviourUpdate", "FixedBehaviourUpdate", "CoroutinesDelayedCalls",
            "Physics.Simulate", "Physics.Processing", "Physics.SyncColliderTransform",
            "Physics.SyncRigidbodyTransform", "Physics.UpdateBodies",
            "AI.NavMeshManager", "NavMeshManager",
            "Animation.Update", "Director.ProcessFrame",
            "Canvas.SendWillRenderCanvases", "Canvas.BuildBatch",
            "UGUI.Rendering.UpdateBatches", "UI.ProcessEvents",
            "ParticleSystem.Update", "ParticleSystem.EndUpdateAll",
            "GC.Collect", "GC.Alloc",
            "Camera.Render", "RenderPipelineManager.DoRenderLoop_Internal()",
            "Inl_UniversalRenderPipeline.RenderSingleCameraInternal", "Culling", "CullScriptable",
            "Gfx.WaitForPresentOnGfxThread", "Gfx.WaitForRenderThread",
            "TransformChangedDispatch", "UpdateRendererBoundingVolumes",
            "Profiler.CollectGlobalStats", "OnGUI", "GUI.Repaint", "Volume.Update",
            "PostLateUpdate.UpdateAllRenderers", "PostLateUpdate.UpdateAllSkinnedMeshes",
            "MeshSkinning.Update",
        };

        /// <summary>
        /// Returns "n/a" for an empty list, for example when the platform supplies no render-thread
        /// or GPU timings.
        /// </summary>
        static string Avg(List<double> l) => l.Count > 0
            ? l.Average().ToString("0.00") : "n/a";

        /// <summary>
        /// With label null it is the main run: screenshots, object counts and a marker breakdown
        /// are included. With a label it logs a short indented row. "frames" is per heading, so the
        /// default 150 gives 600 sampled frames.
        /// </summary>
        IEnumerator Measure(string scene, bool player, string label = null, int frames = 150)
        {
            var render = new List<float>();
            var loop = new List<double>();                 // CPU main-thread time, ms
            var gpu = new List<double>();
            var cpuRT = new List<double>();                // render-thread time, ms
            var gpuByDir = new List<string>();             // avg GPU ms per of 4 headings
            // Counters are summed per frame and divided by n at the end to give per-frame
            // averages.
            long batches = 0, passes = 0, tris = 0, casters = 0, gcBytes = 0, monoBytes = 0;
            var markerSum = new double[MarkerNames.Length];
            int n = 0;
            // Capacity 1 keeps only the latest sample, so LastValue is the most recently completed
            // frame's counter.
            using var spBatch = ProfilerRecorder.StartNew(
                ProfilerCategory.Render, "Batches Count", 1, ProfilerRecorderOptions.Default);
            using var spPass = ProfilerRecorder.StartNew(
                ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default);
            using var spTris = ProfilerRecorder.StartNew(
                ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default);
            using var spCast = ProfilerRecorder.StartNew(
                ProfilerCategory.Render, "Shadow Casters Count", 1, ProfilerRecorderOptions.Default);
            using var spGC = ProfilerRecorder.StartNew(
                ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default);
            // A single-element buffer reused for every GetLatestTimings call.
            var ft = new FrameTiming[1];
            var markers = MarkerNames.Select(m => (m,
                ProfilerRecorder.StartNew(ProfilerCategory.Scripts, m, 1,
                    ProfilerRecorderOptions.Default))).ToList();
            var pc = PlayerController.Instance;
            // Eye position and yaw are captured once, so all headings turn around the same point
            // from the same starting yaw.
            Vector3 eye0 = player ? pc.mainCamera.transform.position : Vector3.zero;
            float yaw0 = player ? pc.Yaw : 0;
            for (int dir = 0; dir < 4; dir++)
            {
                if (player)   // sample 4 headings per scene, 90 deg apart
                {
                    // For example, yaw0 = 30 gives headings of 30, 120, 210 and 300 degrees. The
                    // target is 10 units out and 0.8 units below eye height.
                    float a = (yaw0 + dir * 90f) * Mathf.Deg2Rad;
                    pc.LookAt(eye0 + new Vector3(Mathf.Sin(a), -0.08f, Mathf.Cos(a)) * 10f);
                }
                yield return new WaitForSecondsRealtime(0.75f);  // new heading settles
                // Screenshots are taken only in the main run and only for headings 0 and 2, which
                // face opposite ways.
                if (shots && label == null && (dir == 0 || dir == 2))
                {
                    // Captures after rendering has finished. The following pause keeps the cost of
                    // writing the PNG out of the timed frames.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(outDir,
                        $"{scene}_{GraphicsApplier.PresetNames[preset]}_{dir}.png"));
                    yield return new WaitForSecondsRealtime(0.4f);
                }

                // gcMark marks how many GPU samples existed before this heading. It is used below
                // to average only this heading's samples.
                int gcMark = gpu.Count;
                // The difference in managed bytes allocated on the main thread across this
                // heading's frames gives the "mono" GC column.
                long monoStart = System.GC.GetAllocatedBytesForCurrentThread();
                int dt = 0;
                for (; dt < frames; dt++)
                {
                    yield return null;
                    // Wall-clock frame time in ms. This list feeds the avg, p95 and worst columns.
                    render.Add(Time.unscaledDeltaTime * 1000f);
                    // Capture must be called every frame for GetLatestTimings to return fresh
                    // data.
                    FrameTimingManager.CaptureFrameTimings();
                    if (FrameTimingManager.GetLatestTimings(1, ft) > 0)
                    {
                        // Zero timings are treated as unavailable. GPU readings of 1000 ms or more
                        // are discarded as bogus.
                        if (ft[0].cpuMainThreadFrameTime > 0) loop.Add(ft[0].cpuMainThreadFrameTime);
                        if (ft[0].gpuFrameTime is > 0 and < 1000) gpu.Add(ft[0].gpuFrameTime);
                        if (ft[0].cpuRenderThreadFrameTime > 0) cpuRT.Add(ft[0].cpuRenderThreadFrameTime);
                    }
                    batches += spBatch.LastValue; passes += spPass.LastValue; tris += spTris.LastValue;
                    casters += spCast.LastValue; gcBytes += spGC.LastValue;
                    n++;
                    // Adds each valid marker's latest value, so markerSum[k] / n is that marker's
                    // average per frame.
                    for (int k = 0; k < markers.Count; k++)
                        if (markers[k].Item2.Valid) markerSum[k] += markers[k].Item2.LastValue;
                }
                monoBytes += System.GC.GetAllocatedBytesForCurrentThread() - monoStart;
                // Logs "-" for a heading that produced no GPU samples.
                gpuByDir.Add(gpu.Count > gcMark
                    ? gpu.Skip(gcMark).Average().ToString("0.0") : "-");
            }

            // Sorting ascending makes the index-based percentiles valid. With 600 samples, p95 is
            // element 570 and worst is element 599.
            render.Sort();
            // Lists only markers averaging above 20000 raw units (0.02 ms once divided by 1e6),
            // each shown in ms.
            string tops = string.Join(", ", markers.Select((m, k) => (m.m, k, m.Item2.Valid))
                .Where(x => x.Valid && markerSum[x.k] / n > 20000)
                .Select(x => $"{x.m} {markerSum[x.k] / n / 1e6:0.00}"));
            // Marker recorders live in a list, so unlike the counter recorders they are disposed
            // by hand.
            foreach (var (_, rec) in markers) rec.Dispose();
            // n equals 4 × frames. Triangles are shown in thousands, and both GC figures are shown
            // in KB per frame.
            string line = $"{render.Average():0.00} | {render[(int)(render.Count * 0.95f)]:0.00} | " +
                          $"{render[render.Count - 1]:0.00} | {Avg(loop)} | {Avg(cpuRT)} | {Avg(gpu)} | " +
                          $"{batches / n} | {passes / n} | {tris / n / 1000} | {casters / n} | " +
                          $"{gcBytes / n / 1024.0:0.0}/{monoBytes / n / 1024.0:0.0}";
            // Labeled runs stop here, without scene object counts or the marker breakdown.
            if (label != null)
            {
                Log($"  {scene} [{label}] | {line} | gpu by heading {string.Join(",", gpuByDir)}");
                yield break;
            }
            // Counts lights that are active, enabled and not fully baked. The shadowed count is a
            // subset of these.
            var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
                .Where(l => l.isActiveAndEnabled && l.bakingOutput.lightmapBakeType != LightmapBakeType.Baked).ToList();
            int shadowed = lights.Count(l => l.shadows != LightShadows.None);
            int renderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                .Count(r => r.enabled && r.gameObject.activeInHierarchy);
            int particles = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)
                .Count(p => p.gameObject.activeInHierarchy);
            Log($"{scene} | {line} | {lights.Count}/{shadowed} | {renderers} | {particles}" +
                $" | gpu by heading {string.Join(",", gpuByDir)}" +
                (!spBatch.Valid ? " (render counters unavailable)" : ""));
            // The breakdown line is only written when at least one marker passed the threshold.
            if (tops.Length > 0) Log("    main thread: " + tops);
        }

        // toggles one rendering feature at a time and measures the scene with it off
        IEnumerator Experiments(string scene, bool player)
        {
            // Changes here act on the live pipeline asset and camera data, and each entry's revert
            // must undo them before the next entry runs.
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            GameSettings st = GameManager.Instance.Save.settings;
            var extraLights = new List<Light>();
            bool depthTex = false, opaqueTex = false;
            // Each entry is a name, an apply action and a revert action. Each is measured for 60
            // frames per heading, and revert runs before the next entry so changes do not stack.
            foreach (var (name, apply, revert) in new (string, Action, Action)[]
            {
                ("no point/spot lights",
                    () => { extraLights.Clear();
                            // Remembers exactly which lights it disabled, so revert re-enables
                            // only those, skipping any destroyed since.
                            foreach (var x in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                                if (x.enabled && x.type != LightType.Directional)
                                { x.enabled = false; extraLights.Add(x); } },
                    () => { foreach (var l in extraLights) if (l) l.enabled = true; }),
                ("no outlines", () => Shader.SetGlobalFloat("_AlienOutlineOff", 1),
                    () => GraphicsApplier.Apply(st)),
                ("no post", () => { foreach (Camera c in Camera.allCameras)
                        { var d = c.GetUniversalAdditionalCameraData();
                          if (d) d.renderPostProcessing = false; } },
                    () => GraphicsApplier.ApplyCameras(st)),
                ("no depth/opaque tex", () => { depthTex = asset.supportsCameraDepthTexture;
                                                // The previous flags are saved so revert restores
                                                // them, including values set by
                                                // -perf-camera-textures.
                                                opaqueTex = asset.supportsCameraOpaqueTexture;
                                                asset.supportsCameraDepthTexture = false;
                                                asset.supportsCameraOpaqueTexture = false; },
                    () => { asset.supportsCameraDepthTexture = depthTex;
                            asset.supportsCameraOpaqueTexture = opaqueTex; }),
                ("no shadows", () => asset.shadowDistance = 0, () => GraphicsApplier.Apply(st)),
                ("render scale x0.5", () => asset.renderScale *= 0.5f,
                    () => GraphicsApplier.Apply(st)),
                ("no HDR", () => asset.supportsHDR = false, () => asset.supportsHDR = true),
                ("no AA", () => { foreach (Camera c in Camera.allCameras)
                        { var d = c.GetUniversalAdditionalCameraData();
                          if (d) d.antialiasing = AntialiasingMode.None; } },
                    () => GraphicsApplier.ApplyCameras(st)),
                ("no bloom", () => { st.bloom = false; GraphicsApplier.Apply(st); },
                    () => { GraphicsApplier.ApplyPreset(st, preset);
                            if (renderScaleOverride > 0) st.renderScale = renderScaleOverride;
                            GraphicsApplier.Apply(st); }),
            })
            {
                // apply, measure and revert run in this order for every entry.
                apply();
                yield return Measure(scene, player, name, 60);
                revert();
            }
        }

        // finds the heading with the highest GPU cost, then narrows down which scene objects cost the most
        IEnumerator Bisect(string scene)
        {
            // Bisect needs a player camera to turn, so it does nothing in scenes without one.
            var pc = PlayerController.Instance;
            if (!pc) yield break;
            Vector3 eye = pc.mainCamera.transform.position;
            float yaw0 = pc.Yaw;
            float baseGpu;
            float worst = -1f; int worstH = 0;
            // Each of the 8 headings, 45 degrees apart, gets 0.4 s to settle and a 30-frame GPU
            // average.
            for (int h = 0; h < 8; h++)     // look at the most GPU-expensive of 8 directions
            {
                float a = (yaw0 + h * 45f) * Mathf.Deg2Rad;
                pc.LookAt(eye + new Vector3(Mathf.Sin(a), -0.08f, Mathf.Cos(a)) * 10f);
                yield return new WaitForSecondsRealtime(0.4f);
                float w = 0; yield return Gpu(30, v => w = v);
                // The strict comparison keeps the earlier heading on ties. If every reading is 0,
                // heading 0 is used.
                if (w > worst) { worst = w; worstH = h; }
            }
            {
                float a = (yaw0 + worstH * 45f) * Mathf.Deg2Rad;
                pc.LookAt(eye + new Vector3(Mathf.Sin(a), -0.08f, Mathf.Cos(a)) * 10f);
                yield return new WaitForSecondsRealtime(0.5f);
                // The baseline uses 40 frames at the chosen heading after a slightly longer
                // settle.
                baseGpu = 0; yield return Gpu(40, v => baseGpu = v);
                Log($"  BISECT {scene}: heading {worstH * 45} deg, gpu {baseGpu:0.0} ms");
            }
            if (shots)
            {
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(outDir, $"{scene}_bisect.png"));
                yield return new WaitForSecondsRealtime(0.4f);
            }
            // top-level root objects without the player: measure each one's GPU cost by
            // deactivating it, keep the costliest, repeat
            var level = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
                .Where(r => r.activeSelf && !r.GetComponentInChildren<PlayerController>()).ToList();
            // Descends at most 6 levels, always into the costliest object found so far.
            for (int depth = 0; depth < 6 && level.Count > 0; depth++)
            {
                float before = 0;
                // "before" is measured once per level and shared by every object at that level.
                yield return Gpu(40, v => before = v);
                var results = new List<(float gain, GameObject root)>();
                foreach (GameObject go in level)
                {
                    if (!go) continue;
                    // give the deactivation a few frames to take effect
                    go.SetActive(false);
                    // Three frames pass so the deactivation is reflected before the 20-frame GPU
                    // sample.
                    yield return null; yield return null; yield return null;
                    float after = 0;
                    yield return Gpu(20, v => after = v);
                    go.SetActive(true);
                    // Gain is the GPU time saved while the object was off. Measurement noise can
                    // make it negative.
                    results.Add((before - after, go));
                }
                results = results.OrderByDescending(x => x.gain).ToList();
                Log($"   level {depth} (gpu {before:0.0} ms, {level.Count} objects):");
                // Logs the six largest gains with the object's renderer, light, particle system
                // and child counts.
                foreach (var (gain, root) in results.Take(6))
                    Log($"    -{gain:0.0} ms  {root.name} (renderers " +
                        $"{root.GetComponentsInChildren<Renderer>().Length}, lights " +
                        $"{root.GetComponentsInChildren<Light>().Length}, particles " +
                        $"{root.GetComponentsInChildren<ParticleSystem>().Length}, children " +
                        $"{root.transform.childCount})");
                GameObject top = results.Count > 0 ? results[0].root : null;
                // Stops when nothing was measured, when the top gain is under 25% of the level's
                // GPU time, or when the top object has no children. For example, at 8 ms the top
                // object must save at least 2 ms to continue.
                if (!top || results[0].gain < before * 0.25f || top.transform.childCount == 0)
                    break;
                // The next level is the active direct children of the costliest object.
                level = top.transform.Cast<Transform>().Select(t => t.gameObject)
                    .Where(g => g.activeSelf).ToList();
            }
        }

        /// <summary>
        /// Averages GPU frame time over the given number of frames, ignoring zero readings. The
        /// result is passed to a callback because an iterator cannot return a value, and it is 0
        /// when no reading was available.
        /// </summary>
        static IEnumerator Gpu(int frames, System.Action<float> result)
        {
            var ft = new FrameTiming[1];
            double sum = 0; int n = 0;
            for (int f = 0; f < frames; f++)
            {
                yield return null;
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, ft) > 0 && ft[0].gpuFrameTime > 0)
                { sum += ft[0].gpuFrameTime; n++; }
            }
            result(n > 0 ? (float)(sum / n) : 0f);
        }
    }
}
