/*
 * Drives the whole game unattended when the process is launched with the autopilot flag, saving
 * numbered screenshots and a text log to an output folder. Init runs once after the first scene
 * loads. It creates a persistent object and calls Begin, which opens the log, hooks Unity's log
 * event and resets progress in a redirected save folder. Unity then runs the Start coroutine on a
 * later frame. Start steps through menus, the hub and a mission, captures each view with Shot and
 * checks NPC and gadget behaviour. It writes the error and warning totals and then quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using AlienGame.AI;
using AlienGame.Minigames;
using AlienGame.Player;
using AlienGame.UI;
using AlienGame.Weapons;
using AlienGame.Missions;
using AlienGame.Save;
using AlienGame.Net;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace AlienGame.Core
{
    /// <summary>
    /// Test-only autopilot: runs the game end-to-end without human input,
    /// captures one PNG per major screen, teleports the player around the
    /// level for look-checks, exercises minigames and tools, and writes an
    /// error log. Activated with the command-line flag
    /// <c>-autopilot [outDir]</c>; starts on a fresh save.
    /// </summary>
    public class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Root folder for this run; screenshots, the log file and the save subfolder all go here.
        /// </summary>
        string outDir;
        System.IO.StreamWriter log;
        /// <summary>
        /// Running screenshot counter formatted as two digits, so the first shot is "00_title.png"
        /// and files sort in capture order.
        /// </summary>
        int shot;
        /// <summary>
        /// Counts every warning and error, including repeats that the log file skips; the final
        /// DONE line reports both totals.
        /// </summary>
        int errors;
        int warnings;
        /// <summary>
        /// Keys are log type plus message, so each distinct warning or error is written to the file
        /// only once.
        /// </summary>
        readonly HashSet<string> seen = new HashSet<string>();
        /// <summary>
        /// Set by the separate mission-only flag; skips the title, menu and hub sections and goes
        /// straight to the mission.
        /// </summary>
        bool missionOnly;

        /// <summary>
        /// Runs once after the first scene has loaded; without the flag it returns and nothing is
        /// created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-autopilot");
            if (i < 0) return;
            var go = new GameObject("[AutoPilot]");
            DontDestroyOnLoad(go);
            var ap = go.AddComponent<AutoPilot>();
            // The argument after the flag becomes the output folder unless it is missing or starts
            // with "-". For example "-autopilot shots" uses "shots", while "-autopilot -batchmode"
            // falls back to an AutoPilot folder beside the data folder.
            ap.outDir = i + 1 < args.Length && !args[i + 1].StartsWith("-")
                ? args[i + 1] : Path.Combine(Application.dataPath, "../AutoPilot");
            ap.missionOnly = System.Array.IndexOf(args, "-autopilot-mission-only") >= 0;
            // Called synchronously right after AddComponent, so the log and save redirection exist
            // before Unity invokes Start on a later frame.
            ap.Begin();
        }

        void Begin()
        {
            Directory.CreateDirectory(outDir);
            // Old PNGs are removed so this run's numbered files are not mixed with an earlier
            // run's; the log file itself is overwritten by the writer below.
            foreach (var f in Directory.GetFiles(outDir, "*.png")) File.Delete(f);
            // AutoFlush keeps the file current even if the process ends before OnDestroy disposes
            // the writer.
            log = new System.IO.StreamWriter(Path.Combine(outDir, "autopilot_log.txt")) { AutoFlush = true };
            // Subscribed only after the writer exists, because OnLog writes to it.
            Application.logMessageReceived += OnLog;
            Log($"AutoPilot start {System.DateTime.Now}, screen {Screen.width}x{Screen.height}");
            // The save directory is redirected into the output folder before progress is reset.
            SaveSystem.Directory = Path.Combine(outDir, "save");
            GameManager.Instance.ResetProgress();
            GameManager.Instance.Save.settings.showFps = true;
        }

        void OnDestroy()
        {
            // Unsubscribes from the static log event so it no longer calls into this destroyed
            // component.
            Application.logMessageReceived -= OnLog;
            log?.Dispose();
        }

        /// <summary>
        /// Plain logs are kept only when they start with "[", and they are not counted. Warnings
        /// are counted and written once per distinct message. Every other type (errors, asserts,
        /// exceptions) counts as an error and is written once, with its stack trace.
        /// </summary>
        void OnLog(string msg, string stack, LogType type)
        {
            if (type == LogType.Log)
            {
                if (msg.StartsWith("["))
                    log.WriteLine("LOG  " + msg);
                return;
            }
            string key = type + msg;
            if (type == LogType.Warning)
            {
                warnings++;
                if (seen.Add(key)) log.WriteLine("WARN " + msg);
            }
            else
            {
                errors++;
                if (seen.Add(key)) log.WriteLine($"ERR  {type}: {msg}\n{stack}");
            }
        }

        void Log(string s) => log.WriteLine("---- " + s);

        /// <summary>
        /// Waits in real time, so a zero time scale does not stall it, then waits for end of frame
        /// so the rendered frame is captured. The two trailing frames let the capture finish before
        /// the caller changes the scene.
        /// </summary>
        IEnumerator Shot(string name, float wait = 0.6f)
        {
            yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(outDir, $"{shot++:00}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            Log("shot " + path);
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Polls until the named scene is active and no transition is running, giving up after 30
        /// seconds of unscaled time. It continues silently on timeout and then waits half a second
        /// to let the scene settle.
        /// </summary>
        IEnumerator WaitScene(string name)
        {
            float t = 0;
            while ((SceneManager.GetActiveScene().name != name || GameManager.Instance.IsTransitioning) && t < 30)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Runs as a coroutine on the frame after Init. The first 1.5 seconds of real time let
        /// startup finish before anything is driven.
        /// </summary>
        IEnumerator Start()
        {
            yield return new WaitForSecondsRealtime(1.5f);

            // With mission-only set, sections 1 and 2 are skipped; section 3 then starts
            // single-player itself if no network session is active.
            if (!missionOnly)
            {
            // 1. Title + menus
            if (SceneManager.GetActiveScene().name != "Title")
            {
                GameManager.Instance.LoadScene("Title");
                yield return WaitScene("Title");
            }
            yield return Shot("title", 2f);

            // Overlay screens are parented to the first child of the main menu, which is used as
            // its canvas.
            var menu = FindAnyObjectByType<MainMenu>();
            var canvasT = menu.transform.GetChild(0);
            // Tabs 1 and 2 are captured as audio and controls, following the screenshot names.
            var settings = SettingsMenu.Open(canvasT, null);
            yield return Shot("settings_graphics", 0.6f);
            settings.ShowTab(1);
            yield return Shot("settings_audio", 0.6f);
            settings.ShowTab(2);
            yield return Shot("settings_controls_kb", 0.6f);
            // build the gamepad controls page too
            settings.SendMessage("BuildControlsPad", SendMessageOptions.DontRequireReceiver);
            Destroy(settings.gameObject);

            // Credits are raised only while the shop is shown, then reset to 0 so the fresh save
            // is unchanged for the rest of the run.
            GameManager.Instance.Save.credits = 9000;
            var shop = ShopScreen.Open(canvasT, null);
            yield return Shot("shop", 0.6f);
            Destroy(shop.gameObject);
            GameManager.Instance.Save.credits = 0;

            // 2. Hub
            Log("StartSinglePlayer -> " + NetBootstrap.StartSinglePlayer());
            GameManager.Instance.LoadScene("Hub_UFO");
            yield return WaitScene("Hub_UFO");
            yield return Shot("hub_spawn", 1.5f);

            // All hub look-checks are skipped if no player exists; each Teleport takes a position
            // and a yaw in degrees.
            var pc = PlayerController.Instance;
            if (pc)
            {
                // face each terminal for a look-check
                pc.Teleport(new Vector3(0, 0.05f, -4.6f), 0);
                yield return Shot("hub_console", 0.6f);
                pc.Teleport(new Vector3(-4.5f, 0.05f, -4f), -70);
                yield return Shot("hub_shop", 0.6f);
                pc.Teleport(new Vector3(4.5f, 0.05f, -3f), 75);
                yield return Shot("hub_tubes", 0.6f);
                var map = FindAnyObjectByType<Hub.GlobeMap>();
                if (map)
                {
                    map.Open(pc.mainCamera);
                    yield return Shot("globe_map", 1.6f);
                    map.Close();
                }
            }
            }

            // 3. Mission
            if (!Net.Net.Active)
                Log("StartSinglePlayer -> " + NetBootstrap.StartSinglePlayer());
            // From here on most waits use scaled time, so they depend on the game's time scale,
            // unlike the real-time waits in Shot.
            var m = MissionCatalog.Get("m01_suburb");
            GameManager.Instance.StartMission(m);
            yield return WaitScene(m.sceneName);
            yield return Shot("mission_intro", 1f);
            yield return new WaitForSeconds(3.5f);
            yield return Shot("mission_start", 0.6f);

            // NPC state dump
            yield return new WaitForSeconds(4f);
            // Logs each NPC's state, position, pose (or "-" with no animator) and nav agent
            // status: "on", "OFFMESH" when enabled but off the mesh, or "disabled".
            foreach (var npc in FindObjectsByType<NPCBrain>(FindObjectsSortMode.None))
            {
                var anim = npc.GetComponentInChildren<CharacterAnimator>();
                var agent = npc.GetComponent<NavMeshAgent>();
                Log($"NPC {npc.displayName}: state={npc.State} pos={npc.transform.position} pose={(anim ? anim.Pose.ToString() : "-")} agent={(agent && agent.enabled ? (agent.isOnNavMesh ? "on" : "OFFMESH") : "disabled")}");
            }

            // 4. Walk around the level for look-checks
            var player = PlayerController.Instance;
            (string n, Vector3 p, float yaw)[] spots =
            {
                ("front_yard", new Vector3(-3f, 0.1f, -16f), 0),
                ("porch", new Vector3(-5f, 0.1f, -9.5f), 0),
                ("living_room", new Vector3(-1.5f, 0.1f, -4.5f), -60),
                ("kitchen", new Vector3(2.5f, 0.1f, -0.2f), 120),
                ("hallway", new Vector3(7.5f, 0.1f, 1.8f), -90),
                ("teen_room", new Vector3(-4.6f, 0.1f, 3.4f), -30),
                ("master_bedroom", new Vector3(4.5f, 0.1f, 3.3f), 30),
                ("backyard", new Vector3(11.5f, 0.1f, 9f), -60),
                ("doghouse", new Vector3(-4f, 0.1f, 14f), -60),
            };
            // Stops early if the player object is gone; each spot is captured with its name
            // prefixed "m1_".
            foreach (var s in spots)
            {
                if (!player) break;
                player.Teleport(s.p, s.yaw);
                yield return Shot("m1_" + s.n, 0.8f);
            }

            // gadget look-checks
            var ws = player ? player.GetComponent<WeaponSystem>() : null;
            // ws is null when there is no player, which also skips the hypno and tractor tests
            // below.
            if (ws)
            {
                player.Teleport(new Vector3(-1.5f, 0.1f, -4.5f), -60);
                // The static flag forces the wheel open only for this one capture.
                WeaponSystem.DebugForceWheel = true;
                yield return Shot("weapon_wheel", 0.6f);
                WeaponSystem.DebugForceWheel = false;
                foreach (var w in ws.Weapons)
                {
                    ws.Equip(w);
                    yield return Shot("gadget_" + w.Id, 0.4f);
                }
            }

            // minigames
            MinigameShot<WifiHackGame>(out var wifi);
            // MinigameShot removes any running minigame before launching the next. Each one is
            // destroyed after its capture, and a frame passes so the deferred destroy completes
            // first.
            yield return Shot("minigame_wifi", 0.6f);
            if (wifi) Destroy(wifi.gameObject);
            yield return null;
            MinigameShot<MemoryWipeGame>(out var mem);
            yield return Shot("minigame_memory", 1.2f);
            if (mem) Destroy(mem.gameObject);
            yield return null;
            MinigameShot<ProbeGame>(out var probe);
            yield return Shot("minigame_probe", 0.6f);
            if (probe) Destroy(probe.gameObject);
            // Clears input focus that the launched minigames may have left behind.
            InputFocus.Clear();

            // 5. Detection: stand in Gary's view and watch his reaction escalate.
            var gary = GameObject.Find("Gary")?.GetComponent<NPCBrain>();
            // The NPC is found by object name; the test below tolerates a missing AlertManager.
            var alert = AlertManager.Instance;
            if (gary && player)
            {
                Log("TEST spotted -> police -> hypno -> wipe");
                player.Teleport(new Vector3(-7.2f, 0.1f, -2.75f), 90);
                player.LookAt(gary.transform.position + Vector3.up * 1.2f);
                float t2 = 0;
                bool shotSus = false, shotAlert = false, shotPhone = false;
                // Stops after 14 seconds or once police are called. t2 only advances once per loop
                // pass, so frames spent inside Shot are not counted.
                while (t2 < 14 && !(alert && alert.PoliceCalled))
                {
                    t2 += Time.deltaTime;
                    var perc = gary.GetComponent<NPCPerception>();
                    // Each escalation stage is captured once: suspicion above 0.4, then Alerted,
                    // then CallingPolice.
                    if (!shotSus && perc.Suspicion > 0.4f) { shotSus = true; Log($"  t={t2:0.0} suspicious {perc.Suspicion:0.00}"); yield return Shot("npc_suspicious", 0); }
                    if (!shotAlert && gary.State == BrainState.Alerted) { shotAlert = true; Log($"  t={t2:0.0} ALERTED, running to phone"); yield return Shot("npc_alerted", 0); }
                    // The view is re-aimed at the NPC, since it has moved towards the phone.
                    if (!shotPhone && gary.State == BrainState.CallingPolice) { shotPhone = true; Log($"  t={t2:0.0} calling police"); player.LookAt(gary.transform.position + Vector3.up * 1.2f); yield return Shot("npc_phone", 0); }
                    yield return null;
                }
                // TimesSpotted is reported as -1 when there is no AlertManager.
                Log($"  police called={(alert && alert.PoliceCalled)} after {t2:0.0}s, timesSpotted={(alert ? alert.TimesSpotted : -1)}, garyState={gary.State}");
                yield return Shot("police_banner", 0.5f);

                // Hypnotize Gary, then wipe his memory.
                var hr = ws ? ws.Get("hypno") as HypnoRay : null;
                // Runs only if the weapon system has a HypnoRay with id "hypno".
                if (hr)
                {
                    ws.Equip(hr);
                    var gp = gary.transform.position;
                    // find a free spot with a clear line of sight to him
                    Vector3 stand = gp - gary.transform.forward * 2.5f;
                    // Tries 16 angles in steps of π/8. Indices 0–7 sit 2.5 m out (0° to 157.5°)
                    // and 8–15 sit 4 m out (180° to 337.5°), so a2=12 is 4 m at 270°. A candidate
                    // is taken if a 0.35 m sphere 1 m up hits no sight blocker and a line from 1.5
                    // m up to the target's chest is clear. Otherwise the player stands 2.5 m
                    // behind the NPC's facing.
                    for (int a2 = 0; a2 < 16; a2++)
                    {
                        float ang = a2 * Mathf.PI / 8f;
                        var cand = gp + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * (a2 < 8 ? 2.5f : 4f);
                        if (!Physics.CheckSphere(cand + Vector3.up, 0.35f, Layers.SightBlockers, QueryTriggerInteraction.Ignore)
                            && !Physics.Linecast(cand + Vector3.up * 1.5f, gp + Vector3.up * 1.1f, Layers.SightBlockers, QueryTriggerInteraction.Ignore))
                        {
                            stand = cand; break;
                        }
                    }
                    player.Teleport(stand + Vector3.up * 0.1f, 0);
                    player.LookAt(gary.transform.position + Vector3.up * 1.1f);
                    // One frame passes so the teleport and aim apply before firing.
                    yield return null;
                    hr.FireDown();
                    float ht = 0;
                    // Holds fire for up to 1.6 seconds of scaled time, or until the NPC is
                    // hypnotized, re-aiming every frame.
                    while (ht < 1.6f && !gary.IsHypnotized)
                    {
                        ht += Time.deltaTime;
                        player.LookAt(gary.transform.position + Vector3.up * 1.1f);
                        hr.FireHeld(Time.deltaTime);
                        yield return null;
                    }
                    hr.FireUp();
                    Log($"  hypnotized={gary.IsHypnotized} after {ht:0.00}s");
                    yield return Shot("npc_hypnotized", 0.3f);
                    // The memory wipe is attempted only on a hypnotized NPC.
                    if (gary.IsHypnotized) gary.WipeMemory();
                    yield return new WaitForSeconds(0.3f);
                    Log($"  after wipe: police called={(alert && alert.PoliceCalled)}, garyState={gary.State}");
                }
            }

            // 6. Abduction: beam the dog in with the tractor.
            var dog = GameObject.Find("Biscuit")?.GetComponent<NPCBrain>();
            var tb = ws ? ws.Get("tractor") as TractorBeam : null;
            if (dog && tb && player)
            {
                Log("TEST tractor beam abduction");
                ws.Equip(tb);
                // A 20-second stun keeps the target still while the beam locks on.
                dog.Stun(20f, dog.transform.position, Vector3.zero);
                yield return new WaitForSeconds(0.3f);
                var dp = dog.transform.position;
                // The player is placed 3.2 m on the -z side of the target, yaw 0, then aimed at
                // it.
                player.Teleport(dp + new Vector3(0, 0.1f, -3.2f), 0);
                player.LookAt(dp + Vector3.up * 0.3f);
                yield return null;
                tb.FireDown();
                // The beam is held for 30 frames, so the real duration depends on frame rate.
                for (int i = 0; i < 30; i++) { tb.FireHeld(Time.deltaTime); yield return null; }
                Log($"  carrying={tb.IsCarrying}, dogState={dog.State}");
                yield return Shot("tractor_carry", 0.2f);
                // Alt-fire is used after carrying; if the dog is still not abducted 2.2 seconds
                // later, Abduct is called directly.
                tb.AltFireDown();
                yield return new WaitForSeconds(2.2f);
                var abd = dog.GetComponent<Abductable>();
                Log($"  dog abducted={(abd ? abd.IsAbducted : false)}");
                if (abd && !abd.IsAbducted) abd.Abduct(); // force it if the beam didn't finish
            }

            // 7. Complete remaining objectives via API for the results screen.
            Log("Completing remaining objectives via API");
            yield return new WaitForSeconds(2f);
            // Each WifiHack station receives OnDone with Success through SendMessage, as if its
            // minigame had been won.
            foreach (var s in FindObjectsByType<MinigameStation>(FindObjectsSortMode.None))
                if (s.type == MinigameType.WifiHack) s.SendMessage("OnDone", MinigameOutcome.Success);
            // Only the first collectible found is picked up.
            var c = FindAnyObjectByType<Collectible>();
            if (c && player) c.Interact(player.GetComponent<PlayerInteractor>());
            yield return Shot("objectives_done", 2.5f);
            var ctrl = MissionController.Instance;
            // Moving onto the extraction point ends the mission; the 3.5 s wait and the 6 s
            // pre-shot delay give the results screen time to appear.
            if (ctrl && ctrl.extraction && player)
            {
                player.Teleport(ctrl.extraction.transform.position + Vector3.up * 0.1f, 0);
                yield return new WaitForSeconds(3.5f);
            }
            yield return Shot("results", 6f);

            // Final totals include repeated messages that were only written once.
            Log($"DONE errors={errors} warnings={warnings}");
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Any running minigame is destroyed first, and the new one is launched with a callback
        /// that ignores the outcome.
        /// </summary>
        void MinigameShot<T>(out T mg) where T : MinigameBase
        {
            if (MinigameBase.Active) Destroy(MinigameBase.Active.gameObject);
            mg = MinigameBase.Launch<T>(_ => { });
        }
    }
}
