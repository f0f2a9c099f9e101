/*
 * Runs an offline render test when the game is launched with -ultra-shots and a directory after
 * it. Boot parses the optional scene list and resolution and starts Run on an object that survives
 * scene loads. For each scene, Run loads it through the game's loader or SceneManager, waits for
 * the player and a settle period, and builds a camera that renders into a RenderTexture. For each
 * view from Views it renders three lighting modes by toggling two settings flags, times 24
 * renders, writes a PNG and logs a line. Run then restores those two flags; when quit is true it
 * exits with code 1 if any scene failed to load. A caller that passes quit = false can poll Done
 * and Failures instead.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Save;

namespace AlienGame.Visuals
{
    /// <summary>
    /// Headless render-validation harness for the Ultra Graphics features.
    ///
    /// Driven from the command line:
    ///   -ultra-shots &lt;outDir&gt; [-ultra-scenes A,B,C] [-ultra-res 1280x720]
    /// A scene entry ending in "@day" is shot under a forced midday sky. For each scene it renders
    /// a few fixed camera angles and writes PNGs for <c>off</c> / <c>realistic</c> (realistic
    /// lighting) vs <c>ultra</c> (realistic lighting + the Ultra Graphics features). The per-shot
    /// timings go to <c>ultra_shots.log</c> in the output directory.
    /// </summary>
    public class UltraShots : MonoBehaviour
    {
        /// <summary>Scenes validated when -ultra-scenes is not given.</summary>
        public static readonly string[] DefaultScenes =
        {
            "Mission01_Suburb", "Mission03_Farm", "Mission02B_Hollywood",
            "Mission02_BlockParty", "Mission11_Moon", "Hub_UFO"
        };

        /// <summary>
        /// Run sets this before its first Log call.
        /// </summary>
        string logPath;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-ultra-shots");
            // Without a value after the flag the harness stays inactive and normal play continues.
            if (i < 0 || i + 1 >= args.Length) return;
            string dir = Path.GetFullPath(args[i + 1]);
            var scenes = DefaultScenes;
            int s = Array.IndexOf(args, "-ultra-scenes");
            // Entries are split on commas only, e.g. "Mission03_Farm@day,Hub_UFO".
            if (s >= 0 && s + 1 < args.Length) scenes = args[s + 1].Split(',');
            int w = 1600, h = 900;
            int r = Array.IndexOf(args, "-ultra-res");
            if (r >= 0 && r + 1 < args.Length)
            {
                // For example, "1280x720" splits into "1280" and "720". Any value without exactly
                // one 'x' keeps the 1600x900 default.
                var p = args[r + 1].Split('x');
                if (p.Length == 2) { int.TryParse(p[0], out w); int.TryParse(p[1], out h); }
            }
            var go = new GameObject("[UltraShots]");
            // The coroutine runs on this object, so it must survive the scene loads that Run
            // triggers.
            DontDestroyOnLoad(go);
            var us = go.AddComponent<UltraShots>();
            us.StartCoroutine(us.Run(dir, scenes, w, h, true));
        }

        void Log(string s)
        {
            // Each call opens, appends to and closes the file, so lines already written stay on
            // disk if the process stops mid-run.
            File.AppendAllText(logPath, s + Environment.NewLine);
            Debug.Log("[UltraShots] " + s);
        }

        public bool Done { get; private set; }
        public int Failures { get; private set; }

        public System.Collections.IEnumerator Run(string dir, string[] scenes, int width, int height,
                                                  bool quit)
        {
            Directory.CreateDirectory(dir);
            logPath = Path.Combine(dir, "ultra_shots.log");
            // Truncates the log left by an earlier run into the same directory.
            File.WriteAllText(logPath, "");

            // Throwaway QA profile: never touch the player's real save.
            if (quit)
            {
                // Only the command-line path redirects saves and resets progress. A caller with
                // quit = false keeps its current save directory and progress.
                SaveSystem.Directory = Path.Combine(dir, "qa_save");
                GameManager.Instance.ResetProgress(true);
            }
            // The settings object is changed in place on every shot, so its two flags are saved
            // here and written back at the end.
            var settings = GameManager.Instance.Save.settings;
            bool oldReal = settings.realisticLighting;
            bool oldUltra = settings.ultraGraphics;
            Log($"dir={dir} device={SystemInfo.graphicsDeviceType} {SystemInfo.graphicsDeviceName} res={width}x{height}");

            // Start a single-player session; if that works, scenes go through the game's loader.
            bool net = false;
            // A false result or an exception leaves net false, and every scene then goes through
            // SceneManager directly.
            try { net = Net.NetBootstrap.StartSinglePlayer(); }
            catch (Exception e) { Log("single player failed: " + e.Message); }

            foreach (var entry in scenes)
            {
                // "Mission01_Suburb@day" gives scene "Mission01_Suburb" with forceDay true. Any
                // other suffix after '@' is dropped and the sky is left alone.
                string scene = entry.Split('@')[0];
                bool forceDay = entry.EndsWith("@day");
                var gm0 = GameManager.Instance;
                // A single start time bounds both waits: up to 30 s for an earlier transition to
                // end, and 60 s in total for the target scene to become active.
                float t0 = Time.realtimeSinceStartup;
                if (net)
                {
                    while (gm0.IsTransitioning && Time.realtimeSinceStartup - t0 < 30f) yield return null;
                    gm0.LoadScene(scene, null, 0.05f);
                    while ((SceneManager.GetActiveScene().name != scene || gm0.IsTransitioning)
                           && Time.realtimeSinceStartup - t0 < 60f)
                        yield return null;
                }
                // This catches both net being false and the game loader timing out. If
                // LoadSceneAsync returns null, the scene counts as a failure and is skipped.
                if (SceneManager.GetActiveScene().name != scene)
                {
                    var op = SceneManager.LoadSceneAsync(scene);
                    if (op == null) { Log($"FAIL cannot load {scene}"); Failures++; continue; }
                    while (!op.isDone) yield return null;
                }
                // Waits up to 10 s for a player, then carries on without one. Views then drops the
                // player view.
                t0 = Time.realtimeSinceStartup;
                while (PlayerController.Instance == null && Time.realtimeSinceStartup - t0 < 10f)
                    yield return null;
                // Settle: terrain save/restore, world objects, water/grass auto-streaming.
                t0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - t0 < 6f) yield return null;

                if (forceDay) ForceDay();
                // The "_day" suffix keeps day shots from overwriting night shots of the same
                // scene.
                string label = forceDay ? scene + "_day" : scene;

                // Shot rig: a dedicated camera (game cameras are never moved) copied from the
                // main camera, rendering into a RenderTexture.
                var main = Camera.main;
                var cam = new GameObject("UltraShotCam").AddComponent<Camera>();
                // CopyFrom brings over the main camera's settings, such as its culling mask. Field
                // of view, clip planes and the URP options are then fixed so shots match across
                // machines.
                if (main) cam.CopyFrom(main);
                cam.fieldOfView = 70f;               // shot framing, independent of options menu
                cam.nearClipPlane = 0.1f; cam.farClipPlane = 1000f;
                var ucd = cam.GetUniversalAdditionalCameraData();
                ucd.renderPostProcessing = true;
                ucd.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                ucd.renderShadows = true;
                // Other enabled on-screen cameras would fight for the screen.
                var disabled = new System.Collections.Generic.List<Camera>();
                // Only enabled cameras drawing to the screen are turned off, and only those are
                // listed for re-enabling. Cameras with their own target texture, such as avatar
                // previews, keep running.
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c != cam && c.enabled && c.targetTexture == null)
                    {
                        c.enabled = false; disabled.Add(c);
                    }
                var rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                // Code that looks up Camera.main while the shots run can find this camera, because
                // the other screen cameras are disabled.
                cam.tag = "MainCamera";

                // main was read before the other cameras were disabled, so Views still uses the
                // game camera's position.
                var views = Views(scene, main);
                foreach (var (name, pos, target) in views)
                {
                    cam.transform.position = pos;
                    cam.transform.LookAt(target);
                    foreach (var ws in FindObjectsByType<WorldSigns>(FindObjectsSortMode.None))
                        ws.Orient(pos);            // signs and plaques face this view
                    for (int mode = 0; mode < 3; mode++)   // off | realistic | ultra
                    {
                        // Mode 0 turns both flags off, mode 1 turns on realistic lighting only,
                        // and mode 2 turns both on.
                        settings.realisticLighting = mode > 0;
                        settings.ultraGraphics = mode == 2;
                        GameManager.Instance.ApplySettings();
                        yield return null;          // let the new settings land
                        if (mode == 2)
                        {
                            // The extra frame after WarmUp lets ultra-only content settle near the
                            // view before timing starts.
                            UltraGraphics.WarmUp(pos);
                            yield return null;
                        }
                        // Timing harness: N manual renders with GPU-completed readbacks.
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        // Each pass renders, blocks until the GPU readback of rt completes, and
                        // then yields a frame. The average therefore includes the whole frame
                        // loop: a total of 480 ms over 24 passes logs "20.0 ms/frame".
                        for (int k = 0; k < 24; k++)
                        {
                            cam.Render();
                            var rb = UnityEngine.Rendering.AsyncGPUReadback.Request(rt);
                            rb.WaitForCompletion();
                            yield return null;
                        }
                        double ms = sw.Elapsed.TotalMilliseconds / 24.0;
                        // One more render after the timing loop supplies the image that is saved.
                        cam.Render();
                        string tag = mode == 0 ? "off" : mode == 1 ? "realistic" : "ultra";
                        // For example, "Mission03_Farm_day_yard_ultra.png".
                        string file = Path.Combine(dir, $"{label}_{name}_{tag}.png");
                        SavePng(rt, file);
                        // Grass statistics are appended only in ultra mode and only when a grass
                        // system exists.
                        string detail = mode == 2 && UltraGraphics.Grass != null
                            ? $" sky={UltraGraphics.CurrentSky} grassCells={UltraGraphics.Grass.CellCount}" +
                              $" clumps={UltraGraphics.Grass.ClumpCount}" +
                              $" drawn={UltraGraphics.Grass.DrawnLastFrame}" : "";
                        Log($"SHOT {label} {name} {tag}: {ms:0.0} ms/frame (incl. frame loop){detail}");
                        // Second ultra shot of the first view, taken a little later.
                        if (mode == 2 && name == views[0].Item1)
                        {
                            // Waits 1.2 s of real time, then re-renders to capture how the ultra
                            // image changes after a short time.
                            float tw = Time.realtimeSinceStartup;
                            while (Time.realtimeSinceStartup - tw < 1.2f) yield return null;
                            cam.Render();
                            SavePng(rt, Path.Combine(dir, $"{label}_{name}_{tag}_later.png"));
                        }
                    }
                }
                // The camera lets go of the texture before the texture is destroyed.
                cam.targetTexture = null;
                Destroy(rt);
                Destroy(cam.gameObject);
                // The null check skips cameras that were destroyed while the shots ran.
                foreach (var c in disabled) if (c) c.enabled = true;
            }
            // Only these two flags are restored. ForceDay's sky, fog and light edits are not
            // undone here.
            settings.realisticLighting = oldReal;
            settings.ultraGraphics = oldUltra;
            GameManager.Instance.ApplySettings();
            Log(Failures == 0 ? "DONE" : $"DONE with {Failures} failures");
            Done = true;
            if (quit) Application.Quit(Failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Validation-only hook: swaps the sky to a midday gradient, brightens and aims the
        /// strongest directional light, and uses a clear linear fog.
        /// </summary>
        static void ForceDay()
        {
            // The edits go to a copy of the skybox material, so the shared asset is left
            // unchanged. Properties that the skybox shader lacks have no visible effect.
            var sky0 = RenderSettings.skybox ? new Material(RenderSettings.skybox) : null;
            if (sky0)
            {
                sky0.SetColor("_TopColor", new Color(0.30f, 0.55f, 0.95f));
                sky0.SetColor("_HorizonColor", new Color(0.75f, 0.85f, 1.00f));
                sky0.SetFloat("_StarBrightness", 0f);
                sky0.SetFloat("_MoonSize", 0f);
                RenderSettings.skybox = sky0;
            }
            RenderSettings.ambientSkyColor = new Color(0.65f, 0.75f, 0.95f);
            RenderSettings.ambientEquatorColor = new Color(0.60f, 0.62f, 0.62f);
            RenderSettings.ambientGroundColor = new Color(0.25f, 0.22f, 0.20f);
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = new Color(0.70f, 0.80f, 0.95f);
            RenderSettings.fogStartDistance = 80f;
            RenderSettings.fogEndDistance = 320f;
            Light best = null;
            // Picks the directional light with the highest intensity.
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Directional && (best == null || l.intensity > best.intensity))
                    best = l;
            if (best)
            {
                // A pitch of 50 degrees puts the sun high in the sky, with a yaw of 140.
                best.transform.eulerAngles = new Vector3(50f, 140f, 0f);
                best.color = new Color(1f, 0.96f, 0.88f);
                best.intensity = 1.25f;
            }
        }

        static void SavePng(RenderTexture rt, string file)
        {
            // The previous active render texture is saved and restored around ReadPixels, which
            // reads from whatever texture is active.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            // RGB24 drops alpha, so the PNGs are opaque.
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            File.WriteAllBytes(file, tex.EncodeToPNG());
            Destroy(tex);
        }

        /// <summary>Scene-appropriate views. A "player" view leads when a player exists; scenes
        /// with at most one view get a "high" view, and all but the hub add a view facing the
        /// brightest active directional light.</summary>
        static System.Collections.Generic.List<(string, Vector3, Vector3)> Views(string scene,
                                                                                 Camera main)
        {
            // Order matters: Run takes the first entry for the extra "_later" shot.
            var v = new System.Collections.Generic.List<(string, Vector3, Vector3)>();
            switch (scene)
            {
                case "Mission01_Suburb":
                    v.Add(("front", new Vector3(-5f, 1.7f, -18f), new Vector3(-5f, 2f, 0f)));
                    v.Add(("yard", new Vector3(-20f, 4f, -16f), new Vector3(-2f, 0.5f, 8f)));
                    v.Add(("street", new Vector3(10f, 2f, -14f), new Vector3(-10f, 0f, -14f)));
                    break;
                case "Mission03_Farm":
                    v.Add(("overview", new Vector3(30f, 22f, -40f), new Vector3(0f, 0f, 0f)));
                    v.Add(("yard", new Vector3(0f, 2f, -18f), new Vector3(5f, 1f, 10f)));
                    break;
                case "Mission11_Moon":
                    v.Add(("boss", new Vector3(0f, 1.6f, -14f), new Vector3(0f, 4.5f, 4f)));
                    v.Add(("overview", new Vector3(-30f, 20f, -40f), new Vector3(0f, 0f, 4f)));
                    break;
                case "Hub_UFO":
                    // dir is world forward turned 54 degrees about Y. The door view stands 4 units
                    // behind the origin along dir at 1.6 height and looks 10.5 units ahead.
                    var dir = Quaternion.Euler(0, 54f, 0) * Vector3.forward;
                    v.Add(("door", -dir * 4f + Vector3.up * 1.6f, dir * 10.5f + Vector3.up * 1.6f));
                    v.Add(("outside_view", new Vector3(-2f, 2.2f, 2f), dir * 22f + Vector3.up * 2f));
                    break;
            }
            // Without a main camera only the hard-coded table is used, so unlisted scenes get no
            // views at all.
            if (main)
            {
                Vector3 p = main.transform.position;
                // Inserting at index 0 makes the player view the one that gets the delayed ultra
                // shot.
                if (PlayerController.Instance)
                    v.Insert(0, ("player", p, p + main.transform.forward * 10f));
                // Forward is flattened onto the ground plane. A camera looking straight up or down
                // falls back to world forward, so the normalization is always defined.
                Vector3 f = main.transform.forward; f.y = 0;
                if (f.sqrMagnitude < 0.0001f) f = Vector3.forward;
                f.Normalize();
                // An empty list (unlisted scene, no player) gets a player view and a high view; a
                // single view gets a high view. With p = (0, 2, 0) and f = (0, 0, 1), the high eye
                // is (0, 9, -10), looking at (0, 2, 18).
                if (v.Count <= 1)
                {
                    if (v.Count == 0) v.Add(("player", p, p + main.transform.forward * 10f));
                    v.Add(("high", p - f * 10f + Vector3.up * 7f, p + f * 18f));
                }
                // Sun-facing view.
                Light sun = null;
                foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional && l.isActiveAndEnabled &&
                        (sun == null || l.intensity > sun.intensity)) sun = l;
                if (sun && scene != "Hub_UFO")
                {
                    Vector3 sd = -sun.transform.forward;                    // toward the sun
                    // Look toward the sun with a clamped upward pitch.
                    Vector3 sh = new Vector3(sd.x, 0, sd.z).normalized;     // horizontal part
                    // The sun's elevation is scaled by 0.75 and clamped to 4 to 28 degrees. A sun
                    // 40 degrees up gives 30, clamped to 28; one 10 degrees up gives 7.5; a sun
                    // below the horizon gives 4.
                    float pitch = Mathf.Clamp(Mathf.Asin(sd.y) * Mathf.Rad2Deg * 0.75f, 4f, 28f);
                    // The rotation axis is Cross(up, sh). Rotating by minus the pitch tilts the
                    // horizontal sun direction upward by that pitch.
                    Vector3 look = Quaternion.AngleAxis(-pitch, Vector3.Cross(Vector3.up, sh)) * sh;
                    // The eye sits 0.3 units above the main camera.
                    Vector3 eye = p + Vector3.up * 0.3f;
                    v.Add(("sun", eye, eye + look * 10f));
                }
            }
            return v;
        }
    }
}
