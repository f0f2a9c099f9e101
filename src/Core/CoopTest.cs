/*
 * Runs a scripted two-process co-op test: one game instance hosts, a second joins, and each walks
 * through the hub, a mission, the endless stage, two boss fights and a kick, logging PASS or FAIL
 * lines and quitting with exit code 1 if any check failed. Init reads the command-line flags,
 * builds a persistent object and starts either RunHost or RunClient on it. The two processes
 * coordinate only through marker files beside the log: one side writes a file and the other polls
 * for it with WaitFor, so the order of writes in RunClient has to match the order of waits in
 * RunHost. During the Moon fight HostCrewChecks and ClientCrewChecks run at the same time in the
 * two processes, stepping each other through the .hurt, .dead and .respawned files. Every step
 * feeds the shared fails counter through Check, and Finish turns that count into the exit code.
 */
using System;
using System.IO;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using AlienGame.Missions;
using AlienGame.AI;
using AlienGame.Weapons;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using AlienGame.Missions.Endless;
using AlienGame.Minigames;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using Object = UnityEngine.Object;

namespace AlienGame.Core
{
    using Net = AlienGame.Net.Net;

    /// <summary>
    /// Automated 2-player co-op smoke test, activated by command-line args.
    ///   Host:  -cooptest-host &lt;logPath&gt;
    ///   Client: -cooptest-join 127.0.0.1 &lt;logPath&gt;
    /// Runs the host/client choreography, checks replication, quits with exit code.
    /// </summary>
    public class CoopTest : MonoBehaviour
    {
        /// <summary>
        /// Opened in Init with AutoFlush, so each line reaches disk at once even if the process
        /// quits or stalls mid-run; Unity errors and exceptions are also routed here by the log
        /// callback set up in Init.
        /// </summary>
        StreamWriter log;
        /// <summary>
        /// host picks RunHost or RunClient; online switches from the LAN loopback path to the relay
        /// path, where the join code travels through CodeFile.
        /// </summary>
        bool host, online;
        /// <summary>
        /// Set only on the client, from the argument right after -cooptest-join; the value "public"
        /// makes RunClient find the host in the public lobby list instead of joining by code.
        /// </summary>
        string ip;
        /// <summary>
        /// Static and assigned in Init to joincode.txt beside the log; every marker path below is
        /// built from its directory, so those properties can only be read after Init has set it.
        /// </summary>
        static string CodeFile;
        /// <summary>
        /// Written by the client once it is back in the hub after the boss fights; the host's last
        /// poll loop waits for it before kicking the client.
        /// </summary>
        static string KickFile => Path.Combine(Path.GetDirectoryName(CodeFile), "kickme.txt");
        /// <summary>
        /// Written by the client after its mission checks to ask the host to start the endless
        /// stage; the same path with ".done" appended later tells the host to end that stage.
        /// </summary>
        static string EndlessFile => Path.Combine(Path.GetDirectoryName(CodeFile), "endless.txt");
        /// <summary>
        /// Holds the network id, as decimal text, of the door the client opened; the host reads it
        /// back with int.Parse and checks that door on its side.
        /// </summary>
        static string DoorFile => Path.Combine(Path.GetDirectoryName(CodeFile), "endless_door.txt");
        /// <summary>
        /// One "networkId:type" line per puzzle terminal the host found around the landing bay; the
        /// client compares each line with its own generated rooms.
        /// </summary>
        static string RoomsFile => Path.Combine(Path.GetDirectoryName(CodeFile), "rooms.txt");
        /// <summary>
        /// The bare file asks the host to start the boss fights; appended suffixes step the fights:
        /// .moon and .mower mean the host is ready for hits, .moonhit and .mowerhit mean the client
        /// has hit, and .hurt, .dead and .respawned pace the crew checks.
        /// </summary>
        static string BossFile => Path.Combine(Path.GetDirectoryName(CodeFile), "boss.txt");
        /// <summary>
        /// Count of failed Check calls over the whole run; Finish exits with 1 when it is above
        /// zero, else 0.
        /// </summary>
        int fails;
        bool isPublic;
        string shotsDir;   // folder for JPEG screenshots of the checks

        /// <summary>
        /// Runs once after the first scene has loaded; without either test flag it returns at once
        /// and the game starts as usual.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            var args = Environment.GetCommandLineArgs();
            // Argument layout: the host's log path follows -cooptest-host, while the client
            // expects the address and then the log path after -cooptest-join, hence args[ci + 1]
            // and args[ci + 2].
            int hi = Array.IndexOf(args, "-cooptest-host"), ci = Array.IndexOf(args, "-cooptest-join");
            if (hi < 0 && ci < 0) return;
            var go = new GameObject("[CoopTest]");
            // The test object has to outlive every scene load of the run, or its coroutine would
            // stop with the first scene change.
            DontDestroyOnLoad(go);
            var t = go.AddComponent<CoopTest>();
            t.host = hi >= 0;
            string logPath = t.host ? args[hi + 1] : args[ci + 2];
            t.ip = t.host ? null : args[ci + 1];
            t.online = Array.IndexOf(args, "-online") >= 0;
            t.isPublic = Array.IndexOf(args, "-public") >= 0;
            // Screenshots are optional and are enabled only when a folder path follows the flag.
            int shi = Array.IndexOf(args, "-cooptest-shots");
            if (shi >= 0 && shi + 1 < args.Length)
            {
                t.shotsDir = Path.GetFullPath(args[shi + 1]);
                Directory.CreateDirectory(t.shotsDir);
                Application.runInBackground = true;   // screenshots work without a focused window
            }
            // Both processes build the marker paths from their own log directory, so host and
            // client must be given log paths in the same folder to see each other's files.
            CodeFile = Path.Combine(Path.GetDirectoryName(logPath), "joincode.txt");
            // Only the host clears leftovers from an earlier run, so stale files can't satisfy the
            // waits of this run before the client has written them.
            if (t.host && File.Exists(CodeFile)) File.Delete(CodeFile);
            if (t.host && File.Exists(KickFile)) File.Delete(KickFile);
            if (t.host && File.Exists(EndlessFile)) File.Delete(EndlessFile);
            if (t.host && File.Exists(DoorFile)) File.Delete(DoorFile);
            if (t.host && File.Exists(RoomsFile)) File.Delete(RoomsFile);
            // The empty suffix at the end of the list removes the bare boss file itself.
            if (t.host) foreach (string m in new[] { ".hurt", ".dead", ".respawned", ".moon", ".moonhit", ".mower", ".mowerhit", "" })
                if (File.Exists(BossFile + m)) File.Delete(BossFile + m);
            if (t.host && File.Exists(EndlessFile + ".done")) File.Delete(EndlessFile + ".done");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            t.log = new StreamWriter(logPath, false) { AutoFlush = true };
            // Errors and exceptions are written as ERR lines with their stack trace; they are
            // recorded only and do not add to fails.
            Application.logMessageReceived += (m, s, type) =>
            {
                if (type is LogType.Exception or LogType.Error) t.log.WriteLine("ERR " + m + "\n" + s);
            };
            // Separate save folders per role keep the two processes from sharing or overwriting
            // each other's progress when both run on one machine.
            Save.SaveSystem.Directory = Path.Combine(Path.GetDirectoryName(logPath), t.host ? "save_host" : "save_client");
            GameManager.Instance.ResetProgress(true);
            // These names are what the other side checks for: marker and chat prefixes, the
            // spectate banner and the public lobby entry the client searches for.
            GameManager.Instance.Save.settings.playerName = t.host ? "HostZib" : "ClientZorp";
            t.StartCoroutine(t.host ? t.RunHost() : t.RunClient());
        }

        /// <summary>
        /// Timestamps use real time since startup, so they keep counting while the game's time
        /// scale is changed.
        /// </summary>
        void Log(string s) => log.WriteLine($"[{Time.realtimeSinceStartup:0.0}] {s}");
        /// <summary>
        /// A failed check never stops the run; it only logs the line and adds to fails, so later
        /// steps still run and report.
        /// </summary>
        void Check(bool ok, string what) { Log((ok ? "PASS " : "FAIL ") + what); if (!ok) fails++; }

        /// <summary>
        /// Polls the condition once per frame using unscaled time and ends quietly on timeout;
        /// nothing is reported, so callers that care re-test the same condition in a Check. With
        /// timeout 15 at 60 fps that is about 900 frames.
        /// </summary>
        IEnumerator WaitFor(Func<bool> c, float timeout)
        { float t = 0; while (!c() && t < timeout) { t += Time.unscaledDeltaTime; yield return null; } }

        /// <summary>
        /// Writes the final tally, waits one real second, shuts networking down and quits with 1 if
        /// any check failed, else 0.
        /// </summary>
        IEnumerator Finish()
        {
            Log($"DONE fails={fails}");
            yield return new WaitForSecondsRealtime(1f);
            NetBootstrap.Shutdown();
            Application.Quit(fails > 0 ? 1 : 0);
        }

        // the marker shown over a mate's head (which player it is, who is SPECTATING)
        static string MarkerOf(NetPlayer p)
        {
            // Null when there is no ESP, no player or no marker for them, so callers wrap the
            // result in ?? "" before string tests.
            var esp = TeammateEsp.Instance;
            return esp && p && esp.TryGetMarker(p, out var m) ? m.label : null;
        }
        // which HUD overlay, if any, is in the way of the crew panel
        static string FocusDiag() =>
            $"focus={InputFocus.PlayerHasFocus} top={InputFocus.Top} hudHidden={(PlayerHUD.Instance ? PlayerHUD.Instance.Hidden : (bool?)null)} ended={(MissionController.Instance ? MissionController.Instance.Ended : (bool?)null)} esp={(TeammateEsp.Instance ? TeammateEsp.Instance.isActiveAndEnabled : false)}";
        // the teammate's bar in the crew panel: fraction + the life-state word
        static bool RowOf(NetPlayer p, out float frac, out string state)
        {
            // The outs are set first so callers can read frac and state even when no row is found
            // and the method returns false.
            frac = 0; state = null;
            var tp = TeamPanel.Instance;
            return tp && p && tp.TryGetRow(p, out frac, out state);
        }

        // screenshot to the test's output folder (JPEG)
        IEnumerator Shot(string file)
        {
            // Without a shots folder this returns right away, so callers can yield on it
            // unconditionally.
            if (shotsDir == null) yield break;
            // Capturing after the frame has been drawn makes the image include the finished frame
            // and its UI.
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            if (tex)
            {
                // JPEG quality 88; the captured texture is destroyed right after encoding so
                // repeated shots don't keep textures alive.
                File.WriteAllBytes(Path.Combine(shotsDir, file), tex.EncodeToJPG(88));
                Log($"SHOT {file} {tex.width}x{tex.height}");
                Destroy(tex);
            }
        }
        // stand where the mate is hidden, shoot the ESP from there: how they are drawn, and how they look
        IEnumerator ShotBehindWall(NetPlayer mate, string file)
        {
            var pc = PlayerController.Instance;
            if (!pc || !mate) yield break;
            // Position and yaw are saved so the player can be put back on the crew after the shot.
            var home = pc.transform.position; float homeYaw = pc.Yaw;
            var chest = mate.transform.position + Vector3.up * 1.2f;
            bool hidden = false; Vector3 spot = Vector3.zero;
            // ring points around the mate, pull back if boxed in
            foreach (float dist in new[] { 6f, 8f, 10f, 13f, 16f })
            {
                // 24 directions, 15 degrees apart, on rings of 6, 8, 10, 13 and 16 m; the first
                // spot that passes every test wins and also ends the outer ring loop.
                for (int i = 0; i < 24 && !hidden; i++)
                {
                    float a = i * Mathf.PI * 2 / 24;
                    var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    // A ray dropped from 2.5 m above the ring point, 6 m long, finds the ground
                    // there; points with no ground below are skipped.
                    if (!Physics.Raycast(mate.transform.position + dir * dist + Vector3.up * 2.5f, Vector3.down,
                            out var hgt, 6f, Layers.SightBlockers, QueryTriggerInteraction.Ignore)) continue;
                    if (Mathf.Abs(hgt.point.y - mate.transform.position.y) > 1.5f) continue;  // must share their floor
                    var cand = hgt.point;
                    // A capsule of radius 0.32 m from 0.45 m to 1.6 m above the ground must be
                    // free of sight blockers for the player to fit.
                    if (Physics.CheckCapsule(cand + Vector3.up * 0.45f, cand + Vector3.up * 1.6f, 0.32f,
                            Layers.SightBlockers, QueryTriggerInteraction.Ignore)) continue;   // no room to stand
                    // From eye height 1.55 m the line to the mate's chest must be blocked, and the
                    // line to 0.6 m above the chest as well, so their upper body is hidden too.
                    var here = cand + Vector3.up * 1.55f;
                    if (!Physics.Linecast(here, chest, out var hit, Layers.SightBlockers, QueryTriggerInteraction.Ignore)) continue;
                    if (!Physics.Linecast(here, chest + Vector3.up * 0.6f, Layers.SightBlockers, QueryTriggerInteraction.Ignore)) continue;
                    // The blocker must have a renderer whose material renders below queue 2500, so
                    // a see-through surface in the way does not count as a wall.
                    var rend = hit.collider.GetComponentInParent<Renderer>() ?? hit.collider.GetComponentInChildren<Renderer>();
                    if (!rend || !rend.sharedMaterial || rend.sharedMaterial.renderQueue >= 2500) continue;   // not glass
                    hidden = true; spot = cand;
                }
                if (hidden) break;
            }
            Log(hidden ? $"shot: hidden spot {spot} for {file}" : $"shot: no hidden spot near {mate.PlayerName.Value}, shooting in the open");
            // Lifted 0.05 m off the ground; with no hidden spot the player stays where it was and
            // shoots in the open.
            if (hidden) pc.Teleport(spot + Vector3.up * 0.05f, pc.Yaw);
            yield return null;
            // Aims at the chest point captured before the move, then again after the 1.5 s settle,
            // before the marker state is read.
            pc.LookAt(chest);
            yield return new WaitForSecondsRealtime(1.5f);
            pc.LookAt(chest);
            yield return null;
            var esp = TeammateEsp.Instance;
            // Logs the marker's label, screen, occlusion and fade state, and the avatar's
            // see-through alpha, with -1 when there is no see-through part.
            if (esp && esp.TryGetMarker(mate, out var mk))
                Log($"shot marker: '{mk.label}' onScreen={mk.onScreen} occluded={mk.occluded} alpha={mk.alpha:0.00} xray={(mate.Avatar && mate.Avatar.Xray ? mate.Avatar.Xray.Alpha : -1f):0.00}");
            yield return Shot(file);
            pc.Teleport(home, homeYaw);   // back on the crew
        }

        IEnumerator CheckMovement(string where)
        {
            var pc = PlayerController.Instance;
            var cc = pc ? pc.GetComponent<CharacterController>() : null;
            // Input state is logged first, so a failed walk can be traced to focus, gameplay input
            // or a disabled controller.
            Log($"{where} input state: focus={InputFocus.PlayerHasFocus} top={InputFocus.Top} gameplay={GameInput.GameplayEnabled} pcEnabled={pc && pc.enabled} cc={cc && cc.enabled} pos={(pc ? pc.transform.position : default)}");
            // A synthetic keyboard holds W down; movement should carry the capsule away.
            var kb = InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>("CoopTestKeyboard");
            var p0 = pc ? pc.transform.position : Vector3.zero;
            float t = 0f;
            // A fresh pressed-W state is queued every frame for 1.2 s of real time, then a
            // released state, so the key is held for the whole window.
            while (t < 1.2f)
            {
                InputSystem.QueueStateEvent(kb, new KeyboardState(UnityEngine.InputSystem.Key.W));
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            InputSystem.QueueStateEvent(kb, new KeyboardState());
            yield return null;
            // The player must have moved more than 1 m; with no controller the distance is 0 and
            // the check fails.
            float d = pc ? (pc.transform.position - p0).magnitude : 0f;
            Check(d > 1.0f, $"client can walk in the {where} ({d:0.00}m; move={GameInput.Move.ReadValue<Vector2>()} focus={InputFocus.PlayerHasFocus} top={InputFocus.Top} gameplay={GameInput.GameplayEnabled})");
            // The synthetic keyboard is removed once the walk has been measured.
            InputSystem.RemoveDevice(kb);
        }

        IEnumerator RunHost()
        {
            // A one-second pause after startup before hosting begins.
            yield return new WaitForSecondsRealtime(1f);
            if (online)
            {
                // The online host task gets up to 40 s; if it has not finished by then the code
                // stays null and the run goes straight to Finish.
                var hostTask = NetBootstrap.HostOnline("HostZib", isPublic);
                yield return WaitFor(() => hostTask.IsCompleted, 40);
                string code = hostTask.IsCompleted ? hostTask.Result : null;
                Check(code != null, "online relay host created (" + (isPublic ? "PUBLIC" : "private") + ", code=" + (code ?? NetBootstrap.LastError) + ")");
                Check(NetBootstrap.IsPublic == isPublic, "lobby visibility is " + (isPublic ? "public" : "private"));
                if (code == null) { yield return Finish(); yield break; }
                // The client polls for this file for up to 60 s before it tries to join.
                File.WriteAllText(CodeFile, code);
            }
            else Check(NetBootstrap.StartLanHost("127.0.0.1"), "host started (loopback for the test)");
            GameManager.Instance.LoadScene("Hub_UFO", null, 0.6f);
            yield return WaitFor(() => SceneManager.GetActiveScene().name == "Hub_UFO"
                && PlayerController.Instance, 30);
            Check(PlayerController.Instance != null, "host player in hub");
            yield return new WaitForSecondsRealtime(2f);
            // Before the client is even in, the host's own walking is checked in the hub.
            yield return CheckMovement("hub (host control)");
            yield return WaitFor(() => Net.Players.Count >= 2, 90);
            Check(Net.Players.Count >= 2, $"client joined (players={Net.Players.Count})");
            // On the host, the player it does not own is the client's; if none has joined this is
            // null, and the marker and row helpers then return null or false, so the checks fail
            // rather than throw.
            var joined = Net.Players.FirstOrDefault(p => !p.IsOwner);
            yield return WaitFor(() => (MarkerOf(joined) ?? "").StartsWith("ClientZorp"), 15);
            Check((MarkerOf(joined) ?? "").StartsWith("ClientZorp"), "host sees the client's teammate marker ('" + MarkerOf(joined) + "')");
            Check(RowOf(joined, out _, out _), "host crew panel lists the client");

            // wait for the client's shot + laser to arrive
            yield return WaitFor(() => RemoteAvatar.GunshotsSeen >= 3 && RemoteAvatar.LaserFramesSeen > 5, 25);
            Check(RemoteAvatar.GunshotsSeen >= 3, $"host sees the client's gunshots ({RemoteAvatar.GunshotsSeen})");
            Check(RemoteAvatar.LaserFramesSeen > 5, $"host sees the client's laser beam ({RemoteAvatar.LaserFramesSeen} frames)");

            yield return WaitFor(() => ChatBox.LastMessage != null, 15);
            // The expected text is the client's player name, a colon and the message it sends from
            // the hub.
            Check(ChatBox.LastMessage == "ClientZorp: hello from the client", $"host received client chat ({ChatBox.LastMessage})");

            // A four-second pause before the host starts the mission; the client waits up to 90 s
            // for that scene.
            yield return new WaitForSecondsRealtime(4f);
            GameManager.Instance.StartMission(MissionCatalog.Get("m01_suburb"));
            yield return WaitFor(() => SceneManager.GetActiveScene().name == "Mission01_Suburb"
                && MissionController.Instance, 40);
            Check(MissionController.Instance != null, "host loaded mission");
            yield return new WaitForSecondsRealtime(2f);
            // In co-op this mission is expected to scale for two players and to carry seven
            // objectives, which the client checks on its side too.
            Check(MissionController.Instance && MissionController.Instance.Players == 2,
                $"mission scaled for 2 players ({(MissionController.Instance ? MissionController.Instance.Players : 0)})");
            Check(MissionController.Instance && MissionController.Instance.Objectives.Count == 7, $"co-op objective count 7 ({(MissionController.Instance ? MissionController.Instance.Objectives.Count : 0)})");

            // --- Infinite Invasion: puzzle terminals + a door the host opens ---
            float te = 0; while (te < 150 && Net.Players.Count >= 2 && !File.Exists(EndlessFile)) { te += Time.unscaledDeltaTime; yield return null; }
            if (File.Exists(EndlessFile))
            {
                // Static flag, so it covers the host's local player for the whole stage until it
                // is cleared below.
                PlayerHealth.Invulnerable = true;   // the police guns will be on us in here
                GameManager.Instance.StartMission(MissionCatalog.Endless);
                yield return WaitFor(() => SceneManager.GetActiveScene().name == MissionCatalog.Endless.sceneName
                    && EndlessDirector.Instance && EndlessDirector.Instance.Seeded, 60);
                var dir = EndlessDirector.Instance;
                Check(dir && dir.Seeded, "host started Infinite Invasion");
                yield return new WaitForSecondsRealtime(3f);
                if (dir)
                {
                    // publish the puzzle rooms: room index -> terminal
                    var rooms = new System.Collections.Generic.List<string>();
                    // Scans the 3 by 3 grid of cells around the landing bay at (0,0); cells with
                    // no station are skipped, and each station adds one "networkId:type" line.
                    for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
                    {
                        var st = dir.StationIn(new Vector2Int(x, z));
                        if (st) rooms.Add($"{st.GetComponent<NetEntity>().id}:{st.type}");
                    }
                    File.WriteAllText(RoomsFile, string.Join("\n", rooms));
                    Log($"endless: seed {NetGame.Instance.EndlessSeed.Value}, {dir.RoomCount} rooms, {rooms.Count} terminals published");
                    // At least eight of the nine cells are expected to hold a terminal.
                    Check(rooms.Count >= 8, $"host built the 8 puzzle rooms around the landing bay ({rooms.Count})");
                }
                yield return WaitFor(() => InputFocus.PlayerHasFocus, 20);
                // Two officers on foot are sent once the player has focus; the client waits to see
                // at least two officers and to take damage from them.
                PoliceSquad.Instance?.DispatchFoot(2);
                // The score only rises here when the client's solved puzzle has reached the host.
                yield return WaitFor(() => dir && dir.Score > 0, 90);
                Check(dir && dir.Score > 0, $"host scored the client's puzzle ({(dir ? dir.Score : 0)})");
                // the door the client opened should follow it here
                yield return WaitFor(() => File.Exists(DoorFile) || File.Exists(EndlessFile + ".done"), 40);
                if (File.Exists(DoorFile))
                {
                    var ne = NetEntity.Get(int.Parse(File.ReadAllText(DoorFile)));
                    var hd = ne ? ne.GetComponent<EndlessDoor>() : null;
                    // A missing entity or door leaves hd null, and the check then fails after the
                    // 10 s wait.
                    yield return WaitFor(() => hd && hd.IsOpen, 10);
                    Check(hd && hd.IsOpen, "the door the client opened is open on the host");
                }
                yield return WaitFor(() => File.Exists(EndlessFile + ".done"), 60);
                PlayerHealth.Invulnerable = false;
                // Ends the stage with the shared score and zeros for the remaining arguments.
                MissionController.Instance?.EndEndless(dir ? dir.Score : 0, 0, 0, 0, 0, 0);
                yield return WaitFor(() => Object.FindAnyObjectByType<ResultsScreen>() != null, 20);
                Check(Object.FindAnyObjectByType<ResultsScreen>() != null, "host results screen after the stage");
                yield return new WaitForSecondsRealtime(6);   // give the "still connected" disconnect a chance to (wrongly) fire
                Check(Net.Players.Count >= 2, $"client still in the game at the results screen (players={Net.Players.Count})");
                // Both processes should come back to the hub together; the counts are checked
                // after a further five seconds.
                GameManager.Instance.ReturnToHub();
                yield return WaitFor(() => SceneManager.GetActiveScene().name == "Hub_UFO" && PlayerController.Instance, 40);
                yield return new WaitForSecondsRealtime(5);
                Check(SceneManager.GetActiveScene().name == "Hub_UFO", "host back on the mothership after the stage");
                Check(Net.Players.Count >= 2, $"crew still together on the mothership (players={Net.Players.Count})");
            }

            // --- endgame bosses ---
            float tb = 0; while (tb < 150 && Net.Players.Count >= 2 && !File.Exists(BossFile)) { tb += Time.unscaledDeltaTime; yield return null; }
            if (File.Exists(BossFile))
            {
            // Invulnerable through both fights; HostCrewChecks lifts it briefly so its own damage
            // can land.
            PlayerHealth.Invulnerable = true;
            GameManager.Instance.StartMission(MissionCatalog.Moon);
            yield return WaitFor(() => SceneManager.GetActiveScene().name == MissionCatalog.Moon.sceneName
                && Object.FindAnyObjectByType<OverlordBoss>() != null, 60);
            var ob = Object.FindAnyObjectByType<OverlordBoss>();
            yield return WaitFor(() => ob && ob.CanTakeDamage, 40);
            Check(ob && ob.CanTakeDamage, "host started the Moon boss fight with a crew");
            // The health before the client's hits; the client deals ten hits of 40 (400 in all),
            // and the Moon check needs a drop of more than 50 while the final boss only needs any
            // drop.
            float hp0 = ob ? ob.Health : 0;
            File.WriteAllText(BossFile + ".moon", "ready");   // client: arm its hits too
            yield return HostCrewChecks();                    // health bars + spectate
            yield return WaitFor(() => File.Exists(BossFile + ".moonhit"), 60);
            yield return new WaitForSecondsRealtime(1.5f);    // let the shared health step replicate
            Check(ob && ob.Health < hp0 - 50, $"the client's hits damaged the Moon boss on the host ({hp0:0} -> {(ob ? ob.Health : 0):0})");
            // The final boss fight starts as soon as the Moon check is done; the client follows
            // through the scene change.
            GameManager.Instance.StartMission(MissionCatalog.Mower);   // the retaken mothership fight
            yield return WaitFor(() => SceneManager.GetActiveScene().name == MissionCatalog.Mower.sceneName
                && Object.FindAnyObjectByType<Boss.Mower.MowerBoss>() != null, 60);
            var mb = Object.FindAnyObjectByType<Boss.Mower.MowerBoss>();
            yield return WaitFor(() => mb && mb.CanTakeDamage, 60);
            Check(mb && mb.CanTakeDamage, "host started the final boss fight with a crew (stage " + (mb ? mb.Stage.ToString() : "-") + ")");
            float mh0 = mb ? mb.Health : 0;
            File.WriteAllText(BossFile + ".mower", "ready");
            yield return WaitFor(() => File.Exists(BossFile + ".mowerhit"), 60);
            yield return new WaitForSecondsRealtime(1.5f);
            Check(mb && mb.Health < mh0, $"the client's hits damaged the final boss on the host ({mh0:0} -> {(mb ? mb.Health : 0):0})");
            PlayerHealth.Invulnerable = false;
            // After the return to the hub the host moves on to the kick step, which the client
            // starts by writing KickFile.
            GameManager.Instance.ReturnToHub();
            yield return WaitFor(() => SceneManager.GetActiveScene().name == "Hub_UFO" && PlayerController.Instance, 40);
            yield return new WaitForSecondsRealtime(4);
            }

            // --- then the client's join code gets invalidated (kick) ---
            float t = 0;
            // Up to 150 s for the kick request, ending early if the client is already gone.
            while (t < 150 && Net.Players.Count >= 2 && !File.Exists(KickFile)) { t += Time.unscaledDeltaTime; yield return null; }
            if (File.Exists(KickFile) && Net.Players.Count >= 2)
            {
                // With two players present, the one the host does not own is the client.
                var second = Net.Players.First(p => !p.IsOwner);
                Log($"kicking {second.PlayerName.Value} (account '{second.AccountName.Value}', auth '{second.AuthId.Value}')");
                // The client should drop within 15 s; the 25 s wait that follows covers the
                // client's rejoin attempt, which it makes a few seconds after noticing the kick.
                NetBootstrap.Kick(second.OwnerClientId);
                yield return WaitFor(() => Net.Players.Count < 2, 15);
                Check(Net.Players.Count < 2, $"kicked player is gone (players={Net.Players.Count})");
                // Wait well past the rejoin setup time: a banned player must stay out.
                yield return new WaitForSecondsRealtime(25f);
                Check(Net.Players.Count < 2, $"kicked player could not rejoin (players={Net.Players.Count})");
            }

            // --- the host's view of the NPC sync, for the log ---
            var brains = Object.FindObjectsByType<NPCBrain>(FindObjectsSortMode.None);
            var gary = brains.FirstOrDefault(b => b.displayName == "Gary");
            var abdu = Object.FindObjectsByType<Abductable>(FindObjectsSortMode.None);
            var biscuit = abdu.FirstOrDefault(a => a.displayName == "Biscuit");
            Log($"host view: garyState={(gary ? gary.State.ToString() : "?")} dogAbducted={(biscuit ? biscuit.IsAbducted : true)} mask={(NetGame.Instance ? NetGame.Instance.ObjectiveMask.Value : -1)}");
            yield return Finish();
        }

        // --- health + spectate, host's eyes: the client is hurt, then knocked out and spectating ---
        IEnumerator HostCrewChecks()
        {
            // me is the host's own health; cl is the client's player, the one the host does not
            // own.
            var me = PlayerHealth.Local;
            var cl = Net.Players.FirstOrDefault(p => !p.IsOwner);
            // regen off so the cut stays put until the snapshot / crew panel have been read
            float regen = me ? me.regenPerSecond : 3;
            // Invulnerability is dropped only around the 45-point hit so it lands, then restored;
            // the health is published at once so the client sees the drop. With 100 max the host
            // sits at 55, inside the client's 0.4 to 0.7 band.
            if (me)
            {
                me.regenPerSecond = 0;
                PlayerHealth.Invulnerable = false;
                me.Damage(45);
                PlayerHealth.Invulnerable = true;
                Net.LocalPlayer?.PublishHealthNow();
            }
            // The client writes .hurt after taking 30 damage and publishing it; the host then
            // expects that health below 90 out of a max over 99.
            yield return WaitFor(() => File.Exists(BossFile + ".hurt"), 60);
            yield return WaitFor(() => cl && cl.MaxHealth.Value > 0 && cl.Health.Value < 90, 6);
            Check(cl && cl.MaxHealth.Value > 99 && cl.Health.Value < 90,
                $"host sees the client's health replicated ({(cl ? cl.Health.Value : -1):0}/{(cl ? cl.MaxHealth.Value : -1):0})");
            // A hurt but living teammate shows a bar below 0.9 and an empty state word.
            yield return WaitFor(() => RowOf(cl, out float wf, out _) && wf < 0.9f, 25);
            Check(RowOf(cl, out float fr, out string sl) && fr > 0 && fr < 0.9f && sl == "",
                $"host crew panel shows the client's hurt health bar ({fr:0.00}, '{sl}'; {FocusDiag()})");

            yield return WaitFor(() => File.Exists(BossFile + ".dead"), 40);
            // A Life value of 2 is what these checks treat as spectating, and 0 as alive again.
            yield return WaitFor(() => cl && cl.Life.Value == 2, 8);
            Check(cl && cl.Life.Value == 2, $"host sees the knocked-out client spectating (life={(cl ? cl.Life.Value : -1)})");
            Check(RowOf(cl, out _, out string sl2) && sl2 == "SPECTATING", "host crew panel tags the client SPECTATING ('" + sl2 + "')");
            Check((MarkerOf(cl) ?? "").Contains("SPECTATING"), "host's marker for the client says SPECTATING ('" + MarkerOf(cl) + "')");

            yield return WaitFor(() => File.Exists(BossFile + ".respawned"), 40);
            // After .respawned the client must read as alive both in its replicated value and in
            // the crew panel.
            yield return WaitFor(() => cl && cl.Life.Value == 0 && RowOf(cl, out _, out string sl3) && sl3 == "", 10);
            Check(cl && cl.Life.Value == 0 && RowOf(cl, out _, out string sl4) && sl4 == "",
                $"host sees the client back in the fight (life={(cl ? cl.Life.Value : -1)}; {FocusDiag()})");

            // restore the host at full health
            if (me) { me.regenPerSecond = regen; me.Heal(100); }
        }

        // --- health + spectate, client's eyes: mirror + the camera ride, then the knock-out ---
        IEnumerator ClientCrewChecks()
        {
            // On the client, the player it does not own is the host.
            var host = Net.Players.FirstOrDefault(p => !p.IsOwner);
            var me = Net.LocalPlayer;
            var h = PlayerHealth.Local;
            // the host's bar arrives over the network, seconds after the cut
            yield return WaitFor(() => host && host.MaxHealth.Value > 0 && host.Health.Value < 70, 15);
            Check(host && host.Health.Value < 70 && host.Health.Value > 0,
                $"client sees the host's health drop ({(host ? host.Health.Value : -1):0}/{(host ? host.MaxHealth.Value : -1):0})");
            yield return WaitFor(() => RowOf(host, out _, out _) && MarkerOf(host) != null, 25);
            // The host took 45 damage, so its bar should sit between 0.4 and 0.7; for example 55
            // of 100 gives 0.55.
            Check(RowOf(host, out float f2, out _) && f2 > 0.4f && f2 < 0.7f,
                $"client crew panel shows the host's health bar ({f2:0.00}; {FocusDiag()})");
            Check(MarkerOf(host) != null, "client sees the host's marker on the Moon ('" + MarkerOf(host) + "')");
            // hurt our own player the normal way; invulnerability is switched off here
            PlayerHealth.Invulnerable = false;
            // Regen is switched off first so the 30-point cut stays until the host has read it;
            // for example 100 drops to 70.
            if (h) { h.regenPerSecond = 0; h.Damage(30); }
            // The replicated value must match local health to within 1.01, allowing for rounding
            // when it is published.
            yield return WaitFor(() => me && h && Mathf.Abs(me.Health.Value - h.Current) < 1.01f, 3);
            Check(me && h && h.Current < 90 && Mathf.Abs(me.Health.Value - h.Current) < 1.01f,
                $"client publishes its own health ({(h ? h.Current : -1):0} -> {(me ? me.Health.Value : -1):0})");
            File.WriteAllText(BossFile + ".hurt", "ok");   // host reads it, then watches this client
            yield return new WaitForSecondsRealtime(2.5f);   // let the host's panel catch up, then look at it
            yield return Shot("hp_panel.jpg");

            // 9999 knocks the player out whatever its maximum is.
            if (h) h.Damage(9999);   // knocked out
            Check(h && h.Dead, "client knocked out for the spectate check");
            // Spectating should begin within 5.2 s of the knockout.
            yield return WaitFor(() => Spectator.Active, 5.2f);
            var sp = Spectator.Instance;
            Check(Spectator.Active && sp.Target == host, $"knocked-out client spectates the living host (active={Spectator.Active}, target={(sp && sp.Target ? sp.Target.PlayerName.Value.ToString() : "-")})");
            Check(sp && (sp.BannerText ?? "").Contains("SPECTATING") && sp.BannerText.Contains("HostZib"), "spectate banner ('" + (sp ? sp.BannerText : null) + "')");
            yield return WaitFor(() => me.Life.Value == 2, 2);
            Check(me.Life.Value == 2, $"client publishes SPECTATING (life={me.Life.Value})");

            yield return new WaitForSecondsRealtime(0.8f);
            var cam = PlayerController.Instance ? PlayerController.Instance.mainCamera : null;
            // The camera must be within 9 m of a point 1.55 m above the host (99 when either is
            // missing) and more than 3 m from the dead body, unless the host stands within 5 m of
            // the body, where both would be close.
            float dHost = cam && host ? Vector3.Distance(cam.transform.position, host.transform.position + Vector3.up * 1.55f) : 99;
            // the camera orbits the host, not the spot the player died
            float dBody = cam ? Vector3.Distance(cam.transform.position, PlayerController.Instance.transform.position) : 0;
            Check(dHost < 9f && (dBody > 3f || Vector3.Distance(PlayerController.Instance.transform.position, host.transform.position) < 5f),
                $"spectate camera orbits the host ({dHost:0.0} m from them, {dBody:0.0} m from my body)");
            if (sp) { sp.Cycle(+1); }   // only one crewmate: cycling must stay on them
            Check(sp && sp.Target == host, "cycling with one crewmate stays on them");
            File.WriteAllText(BossFile + ".dead", "ok");   // host watches them, then re-materializes them
            // what sits right at the camera, for the log
            if (cam && host)
            {
                // Colliders overlapping a 0.3 m sphere at the camera, triggers included, logged
                // for diagnosis only.
                var hits = Physics.OverlapSphere(cam.transform.position, 0.3f, -1, QueryTriggerInteraction.Collide);
                Log($"spectate cam {cam.transform.position} rot {cam.transform.eulerAngles} host {host.transform.position} avatarActive={(host.Avatar ? host.Avatar.gameObject.activeInHierarchy : false)} mask={cam.cullingMask} overlaps={string.Join(",", hits.Select(c => c.name))}");
            }
            yield return Shot("spectate.jpg");
            if (shotsDir != null && cam)
            {
                // Only when shots are on: every enabled, active renderer whose bounds contain the
                // camera is listed with its layer and size.
                var nearby = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Where(r => r.enabled && r.gameObject.activeInHierarchy && r.bounds.Contains(cam.transform.position))
                    .Select(r => $"{r.name}({LayerMask.LayerToName(r.gameObject.layer)},{r.bounds.size.magnitude:0})");
                Log("spectate renderers around the camera: " + string.Join(", ", nearby));
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Shot("spectate_b.jpg");
            }
            // drag the view around a little so the file records the orbit handling too
            if (shotsDir != null && sp) { sp.Orbit(150f, 10f); yield return new WaitForSecondsRealtime(0.6f); yield return Shot("spectate2.jpg"); }

            // The host brings the client back; up to 15 s to be alive, 3 s to leave spectate, and
            // one more frame before checking.
            yield return WaitFor(() => h && !h.Dead, 15);
            yield return WaitFor(() => !Spectator.Active, 3);
            yield return null;
            Check(h && !h.Dead && !Spectator.Active, $"client re-materialized and left spectate (dead={(h ? h.Dead : true)}, spectating={Spectator.Active})");
            // Back on its own rig, the camera must sit within 3.5 m locally and be rotated less
            // than one degree from its rig's default.
            Check(cam && cam.transform.localPosition.magnitude < 3.5f && Quaternion.Angle(cam.transform.localRotation, Quaternion.identity) < 1,
                $"camera is back on the client's own rig ({(cam ? cam.transform.localPosition : Vector3.zero)})");
            yield return WaitFor(() => me.Life.Value == 0, 2);
            Check(me.Life.Value == 0, $"client publishes ALIVE again (life={me.Life.Value})");
            // Regen is set to 3 here rather than to a saved value.
            if (h) h.regenPerSecond = 3;
            File.WriteAllText(BossFile + ".respawned", "ok");   // back in the world
        }

        IEnumerator RunClient()
        {
            // A four-second start delay gives the host time to get its session up before the
            // client looks for it.
            yield return new WaitForSecondsRealtime(4f);
            string code = "";
            if (online)
            {
                yield return WaitFor(() => File.Exists(CodeFile), 60);
                // The code comes from the host's file, trimmed of whitespace; it stays empty on
                // LAN and is reused for every later join.
                code = File.Exists(CodeFile) ? File.ReadAllText(CodeFile).Trim() : "";
                if (ip == "public")
                {
                    // browse the lobby list and join straight from it — no code
                    string id = null;
                    // Up to ten list queries, three seconds apart whenever the host's game is not
                    // yet listed.
                    for (int attempt = 0; attempt < 10 && id == null; attempt++)
                    {
                        var q = NetBootstrap.QueryPublicGames();
                        yield return WaitFor(() => q.IsCompleted, 20);
                        var list = q.IsCompleted ? q.Result : null;
                        Log("public games: " + (list == null ? "error " + NetBootstrap.LastError
                            : string.Join(", ", list.Select(g => $"{g.name} {g.players}/{g.maxPlayers}"))));
                        // Because of the ?. the result is nullable: HasValue is false only when
                        // the query failed, while a list without the host gives a default entry
                        // whose id is null.
                        var game = list?.FirstOrDefault(g => g.name == "HostZib's Mothership");
                        if (game.HasValue && game.Value.id != null) id = game.Value.id;
                        else yield return new WaitForSecondsRealtime(3);
                    }
                    Check(id != null, "host's game shows up in the public games list");
                    if (id == null) { yield return Finish(); yield break; }
                    var jt = NetBootstrap.JoinById(id);
                    yield return WaitFor(() => jt.IsCompleted, 40);
                    Check(jt.IsCompleted && jt.Result, "joined the public game from the browser (" + NetBootstrap.LastError + ")");
                }
                else
                {
                    var task = NetBootstrap.JoinOnline(code);
                    yield return WaitFor(() => task.IsCompleted, 40);
                    Check(task.IsCompleted && task.Result, "joined online by code " + code + " (" + NetBootstrap.LastError + ")");
                }
            }
            else Check(NetBootstrap.StartLanClient(ip), "client connecting to " + ip);
            // in-hub rejoin check: leave the online game and join again by code
            if (online && ip != "public")
            {
                yield return WaitFor(() => Net.NM.IsConnectedClient, 30);
                yield return new WaitForSecondsRealtime(2f);
                NetBootstrap.EndSession(false);
                yield return WaitFor(() => !Net.NM || !Net.NM.ShutdownInProgress, 15);
                yield return new WaitForSecondsRealtime(2f);
                var again = NetBootstrap.JoinOnline(code);
                yield return WaitFor(() => again.IsCompleted, 40);
                Check(again.IsCompleted && again.Result, "client left and rejoined the online game (" + NetBootstrap.LastError + ")");
            }
            // Every join path, LAN, code or lobby list, ends up here before the hub checks.
            yield return WaitFor(() => Net.NM.IsConnectedClient, 30);
            Check(Net.NM.IsConnectedClient, "client connected");

            yield return WaitFor(() => SceneManager.GetActiveScene().name == "Hub_UFO"
                && PlayerController.Instance, 40);
            var s = SceneManager.GetActiveScene();
            Check(s.name == "Hub_UFO", $"client synced to hub scene");
            Check(PlayerController.Instance != null, $"client local player rig built");
            // Waits until the host's player exists here and has its avatar built.
            yield return WaitFor(() => Net.Players.Count >= 2 && Net.Players.Any(p => !p.IsOwner && p.Avatar), 20);
            var hostPlayer = Net.Players.FirstOrDefault(p => !p.IsOwner);
            Check(hostPlayer && hostPlayer.Avatar, $"client sees host avatar");
            Check(hostPlayer && hostPlayer.PlayerName.Value.ToString() == "HostZib", $"host name replicated ({(hostPlayer ? hostPlayer.PlayerName.Value.ToString() : "-")})");
            Check(NetGame.Instance != null, $"NetGame replicated to client");
            // marker + the crew panel row
            yield return new WaitForSecondsRealtime(3f);
            yield return WaitFor(() => MarkerOf(hostPlayer) != null, 10);
            Check((MarkerOf(hostPlayer) ?? "").StartsWith("HostZib"), $"client sees the host's teammate marker ('{MarkerOf(hostPlayer)}')");
            bool hurtInHub = RowOf(hostPlayer, out float f, out _);
            // The row must exist, and a negative fraction is how the panel reports no health bar
            // in the hub.
            Check(hurtInHub && f < 0, $"client crew panel lists the host (row={hurtInHub}, no health bar in the hub: {f})");
            // The see-through silhouette must be built from more than three parts.
            Check(hostPlayer && hostPlayer.Avatar && hostPlayer.Avatar.Xray && hostPlayer.Avatar.Xray.PartCount > 3,
                $"host avatar has a see-through silhouette ({(hostPlayer && hostPlayer.Avatar && hostPlayer.Avatar.Xray ? hostPlayer.Avatar.Xray.PartCount : 0)} parts)");

            // screenshot of the host seen through a wall, before the movement check
            if (shotsDir != null) yield return ShotBehindWall(hostPlayer, "esp_wall.jpg");
            yield return CheckMovement("hub");

            var me = Net.LocalPlayer;
            // shots from client (tracers) + laser beam
            for (int i = 0; i < 3; i++) { me.TracerRpc(me.transform.position + me.transform.forward * 10f, false); yield return new WaitForSecondsRealtime(0.15f); }
            float lt = 0; while (lt < 1.2f) { me.SetLaser(true, me.transform.position + me.transform.forward * 8f + Vector3.up * Mathf.Sin(lt * 5)); lt += Time.unscaledDeltaTime; yield return null; }
            me.SetLaser(false, Vector3.zero);

            // The sent line is what the host checks; the mute test is local only: a message
            // received from a muted player must leave LastMessage unchanged, and the mute is
            // lifted afterwards.
            ChatBox.Send("hello from the client");
            VoiceChat.SetMuted("HostZib", true);
            string before = ChatBox.LastMessage;
            ChatBox.Receive("HostZib", "you should not see this", Color.white);
            Check(VoiceChat.IsMuted("HostZib") && ChatBox.LastMessage == before, "muted player's chat is hidden");
            VoiceChat.SetMuted("HostZib", false);

            if (online)
            {
                // Online only: waits up to 40 s until voice connects or reports it is unavailable,
                // then checks that it connected.
                yield return WaitFor(() => VoiceChat.Connected || VoiceChat.Status == "Voice unavailable", 40);
                Check(VoiceChat.Connected, "client joined the crew voice channel (" + VoiceChat.Status + ")");
            }

            // The client only waits here; the host starts the mission and the client should follow
            // within 90 s.
            yield return WaitFor(() => SceneManager.GetActiveScene().name == "Mission01_Suburb"
                && MissionController.Instance && PlayerController.Instance, 90);
            s = SceneManager.GetActiveScene();
            Check(s.name == "Mission01_Suburb", $"client followed host into mission");
            yield return WaitFor(() => MissionController.Instance && MissionController.Instance.Objectives.Count > 0, 15);
            Check(MissionController.Instance.Players == 2, $"client sees 2-player scaling ({MissionController.Instance.Players})");
            Check(MissionController.Instance.Objectives.Count == 7, $"client objective count 7 ({MissionController.Instance.Objectives.Count})");

            yield return new WaitForSecondsRealtime(5f);   // NPC sync
            yield return CheckMovement("mission");
            // A named NPC's position is recorded, then after 25 s it must have moved more than 0.5
            // m while its local brain stays off, so the motion came from host snapshots.
            var linda = Object.FindObjectsByType<NPCBrain>(FindObjectsSortMode.None).First(b => b.displayName == "Linda");
            var le = linda.GetComponent<NetEntity>();
            var p0 = linda.transform.position;
            yield return new WaitForSecondsRealtime(25f);
            Check(le != null && !le.Brain.enabled, "client NPC simulation is off (host-driven)");
            Check((linda.transform.position - p0).magnitude > 0.5f, $"client sees Linda moving via snapshots ({(linda.transform.position - p0).magnitude:0.00}m)");

            // stun + collect from the client
            var gary = Object.FindObjectsByType<NPCBrain>(FindObjectsSortMode.None).First(b => b.displayName == "Gary");
            // A 15-unit stun from the client should come back as glyph 1 on the same entity within
            // five seconds.
            GameActions.Stun(gary, gary.transform.position, Vector3.forward, 15f);
            var ge = gary.GetComponent<NetEntity>();
            yield return WaitFor(() => ge.glyph == 1, 5f);
            Check(ge.glyph == 1, "client stun reached host (Gary shows zZ)");

            var big = Object.FindAnyObjectByType<Collectible>();
            // Index of the first collect objective; completion is read as that bit of the
            // replicated mask, e.g. index 2 tests mask & 4.
            int remoteIdx = MissionController.Instance.Objectives.FindIndex(o => o is CollectObjective);
            GameActions.Collect(big);
            yield return WaitFor(() => NetGame.Instance && (NetGame.Instance.ObjectiveMask.Value & (1 << remoteIdx)) != 0, 5f);
            Check((NetGame.Instance.ObjectiveMask.Value & (1 << remoteIdx)) != 0, "client collect completed objective on host");
            Check(MissionController.Instance.Objectives[remoteIdx].Completed, "client HUD mirrored objective completion");

            // capture from client (long hold on the dog)
            var dog = Object.FindObjectsByType<NPCBrain>(FindObjectsSortMode.None).First(b => b.kind == NPCKind.Dog);
            // Stun, half a second, beam start, then twenty holds of 0.05 s (about one second)
            // before the abduct call; the dog must then be destroyed or inactive.
            GameActions.Stun(dog, dog.transform.position, Vector3.forward, 30f);
            yield return new WaitForSecondsRealtime(0.5f);
            GameActions.BeamStart(dog);
            for (int i = 0; i < 20; i++) { GameActions.BeamHold(dog, dog.transform.position + Vector3.up * 1.5f, 0.05f); yield return new WaitForSecondsRealtime(0.05f); }
            GameActions.BeamAbduct(dog, dog.GetComponent<Abductable>());
            yield return WaitFor(() => dog == null || !dog.gameObject.activeInHierarchy, 8f);
            Check(dog == null || !dog.gameObject.activeInHierarchy, "client tractor-beam abduction worked (dog gone)");

            // --- Infinite Invasion: follow the crew in, solve a puzzle, meet the police ---
            File.WriteAllText(EndlessFile, "go");   // host: start the next stage
            yield return WaitFor(() => SceneManager.GetActiveScene().name == MissionCatalog.Endless.sceneName
                && EndlessDirector.Instance && EndlessDirector.Instance.Seeded && PlayerController.Instance, 90);
            var edir = EndlessDirector.Instance;
            Check(edir && edir.Seeded, "client followed into Infinite Invasion with the host's seed");
            yield return WaitFor(() => File.Exists(RoomsFile), 30);
            int matched = 0, expected = 0;
            // Each line is split at ':'; malformed lines are skipped and not counted, and a line
            // matches when the entity with that id has a station whose type name is the same.
            if (File.Exists(RoomsFile)) foreach (string line in File.ReadAllLines(RoomsFile))
            {
                var kv = line.Split(':');
                if (kv.Length != 2) continue;
                expected++;
                var ne = NetEntity.Get(int.Parse(kv[0]));
                var st = ne ? ne.GetComponent<MinigameStation>() : null;
                if (st && st.type.ToString() == kv[1]) matched++;
            }
            Check(expected > 0 && matched == expected, $"client generated the same puzzle rooms as the host ({matched}/{expected})");

            // solve a nearby room's puzzle here; the crew should score it
            yield return WaitFor(() => InputFocus.PlayerHasFocus, 20);
            MinigameStation pick = null;
            // Takes the first station in the 3 by 3 grid that is not one of the three excluded
            // types; both loops stop once one is picked.
            for (int x = -1; x <= 1 && !pick; x++)
                for (int z = -1; z <= 1 && !pick; z++)
                {
                    var st = edir ? edir.StationIn(new Vector2Int(x, z)) : null;
                    if (st && st.type != MinigameType.WifiHack && st.type != MinigameType.Probe && st.type != MinigameType.BurgerSwap) pick = st;
                }
            if (pick)
            {
                // Interacting with no argument opens the terminal; one frame later the active
                // minigame should be a puzzle, which SolveForTest then finishes.
                pick.Interact(null);
                yield return null;
                var puzzle = MinigameBase.Active as PuzzleGame;
                Check(puzzle != null, $"client opened the {pick.type} terminal");
                if (puzzle) yield return puzzle.SolveForTest();
                yield return WaitFor(() => MinigameBase.Active == null, 20);
                yield return WaitFor(() => edir.Score > 0, 10);
                Check(edir.Score > 0, $"client's solved puzzle scored for the crew ({edir.Score})");
                // the cracked terminal is solved for everyone
                yield return WaitFor(() => pick.IsSolved, 10);
                // Once solved the terminal is solved for everyone, so it must refuse any further
                // interaction.
                Check(pick.IsSolved && !pick.CanInteract(null), "client sees the cracked terminal as solved (can't be played again)");
                yield return new WaitForSecondsRealtime(0.5f);
                Check(pick.transform.Find("CrackedSign") != null, "client shows the CRACKED sign");
            }
            else Check(false, "client found a puzzle terminal");

            // open a door from the client; the host's copy should rise, and stay open on the host
            EndlessDoor door = null; float best = float.MaxValue;
            // Picks the nearest closed door by squared distance to the player.
            foreach (var d in Object.FindObjectsByType<EndlessDoor>(FindObjectsSortMode.None))
            {
                if (d.IsOpen) continue;
                float dd = (d.transform.position - PlayerController.Instance.transform.position).sqrMagnitude;
                if (dd < best) { best = dd; door = d; }
            }
            if (door)
            {
                var panelT = door.panel;
                // The panel's starting height; after the open and 1.5 s it must be more than 2 m
                // higher.
                float y0 = panelT ? panelT.position.y : 0;
                GameActions.OpenDoor(door);
                yield return WaitFor(() => door.IsOpen, 10);
                yield return new WaitForSecondsRealtime(1.5f);
                Check(door.IsOpen && panelT && panelT.position.y > y0 + 2f,
                    $"client opened a door and saw it slide up ({(panelT ? panelT.position.y - y0 : 0):0.0} m)");
                // Only the door's id goes to the host, which checks that door on its own side.
                File.WriteAllText(DoorFile, door.GetComponent<NetEntity>().id.ToString());
            }
            else Log("endless: no closed door near the client this run (doors are random)");

            // the host dispatches officers; they exist here too and shoot this client
            yield return WaitFor(() => PoliceSquad.Instance && PoliceSquad.Instance.Officers.Count >= 2, 45);
            Check(PoliceSquad.Instance && PoliceSquad.Instance.Officers.Count >= 2, $"client sees the officers the host sent ({(PoliceSquad.Instance ? PoliceSquad.Instance.Officers.Count : 0)})");
            // The client never set its invulnerability flag, so the officers' fire should lower
            // its health below max.
            var hp = PlayerController.Instance.GetComponent<PlayerHealth>();
            yield return WaitFor(() => hp && hp.Current < hp.max, 45);
            Check(hp && hp.Current < hp.max, $"police fire hurt the client ({(hp ? hp.Current : -1):0} hp)");

            // Tells the host to end the stage; the host then shows the results screen, which the
            // client waits up to 30 s for.
            File.WriteAllText(EndlessFile + ".done", "ok");   // host: end the stage
            yield return WaitFor(() => Object.FindAnyObjectByType<ResultsScreen>() != null, 30);
            Check(Object.FindAnyObjectByType<ResultsScreen>() != null, "client sees the results screen");
            yield return WaitFor(() => GameObject.Find("Leave") != null, 30);   // results UI is built off a frame
            var leave = GameObject.Find("Leave");
            Check(leave != null, "client results screen shows its buttons");
            // the default selection must not be LEAVE GAME
            var sel = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            Check(sel != leave, "LEAVE GAME is not pre-selected on the client's results screen");
            // one press of LEAVE must not drop the client
            if (leave) leave.GetComponent<Button>().onClick.Invoke();
            yield return new WaitForSecondsRealtime(0.5f);
            Check(Net.Active && Net.NM.IsConnectedClient, "one press of LEAVE on the results screen didn't drop the client");
            // The host returns to the hub and the client should follow within 60 s, still
            // connected.
            yield return WaitFor(() => SceneManager.GetActiveScene().name == "Hub_UFO" && PlayerController.Instance, 60);
            yield return new WaitForSecondsRealtime(3);
            Check(Net.Active && Net.NM.IsConnectedClient && SceneManager.GetActiveScene().name == "Hub_UFO",
                $"client followed the host back to the mothership after the stage (scene {SceneManager.GetActiveScene().name}, connected={Net.Active && Net.NM.IsConnectedClient})");

            // --- across to the Moon boss fight ---
            File.WriteAllText(BossFile, "go");   // host: give this client the Moon too
            yield return WaitFor(() => SceneManager.GetActiveScene().name == MissionCatalog.Moon.sceneName
                && Object.FindAnyObjectByType<OverlordBoss>() != null && PlayerController.Instance, 90);
            var cb = Object.FindAnyObjectByType<OverlordBoss>();
            Check(cb != null, "client followed into the Moon boss fight");
            // The client hits only after the host writes .moon, then deals ten hits of 40 at 0.15
            // s intervals.
            yield return WaitFor(() => File.Exists(BossFile + ".moon"), 60);
            yield return WaitFor(() => cb && cb.CanTakeDamage, 20);
            Check(cb && cb.CanTakeDamage, "the Moon boss can be hurt from the client once the fight starts");
            for (int i = 0; i < 10 && cb; i++) { Damageables.Apply(cb, 40); yield return new WaitForSecondsRealtime(0.15f); }
            // The crew checks run while the host runs HostCrewChecks; .moonhit is written only
            // after them.
            yield return ClientCrewChecks();
            File.WriteAllText(BossFile + ".moonhit", "ok");

            // --- then the final boss, the Abduction Mower ---
            yield return WaitFor(() => SceneManager.GetActiveScene().name == MissionCatalog.Mower.sceneName
                && Object.FindAnyObjectByType<Boss.Mower.MowerBoss>() != null && PlayerController.Instance, 90);
            var cm = Object.FindAnyObjectByType<Boss.Mower.MowerBoss>();
            Check(cm != null, "client followed into the final boss fight");
            // Same handshake for the final boss: wait for .mower, hit ten times for 40, then write
            // .mowerhit.
            yield return WaitFor(() => File.Exists(BossFile + ".mower"), 90);
            yield return WaitFor(() => cm && cm.CanTakeDamage, 20);
            Check(cm && cm.CanTakeDamage, $"the final boss mirrors its fight state to the client (stage {(cm ? cm.Stage.ToString() : "-")}, hp {(cm ? cm.Health : 0f):0})");
            for (int i = 0; i < 10 && cm; i++) { Damageables.Apply(cm, 40); yield return new WaitForSecondsRealtime(0.15f); }
            File.WriteAllText(BossFile + ".mowerhit", "ok");
            // After the final boss check the host returns to the hub, and the client waits for it
            // there.
            yield return WaitFor(() => SceneManager.GetActiveScene().name == "Hub_UFO"
                && PlayerController.Instance, 90);
            yield return new WaitForSecondsRealtime(3);
            s = SceneManager.GetActiveScene();
            Check(s.name == "Hub_UFO" && Net.Active && Net.NM.IsConnectedClient, $"client back on the mothership after the boss fights");

            // ...then the host kicks this account, and the client must see why it was thrown out
            File.WriteAllText(KickFile, "kick");
            // Up to 20 s to lose the connection; the error text must contain "removed" for the
            // kick reason to count as shown.
            yield return WaitFor(() => !Net.Active || !Net.NM.IsConnectedClient, 20);
            Check(!Net.Active || !Net.NM.IsConnectedClient, "client was kicked (reason: " + NetBootstrap.LastError + ")");
            Check((NetBootstrap.LastError ?? "").Contains("removed"), "kick reason shown to the player (" + NetBootstrap.LastError + ")");
            // Waits for shutdown to finish and six more seconds before trying to get back in.
            yield return WaitFor(() => !Net.NM || !Net.NM.ShutdownInProgress, 15);
            yield return new WaitForSecondsRealtime(6);
            // A kicked account stays banned for the host's session: the ban must win on
            // every transport, online and LAN.
            if (online)
            {
                var again = NetBootstrap.JoinOnline(code);
                yield return WaitFor(() => again.IsCompleted, 30);
                // The wait ends on a drop or on a full connection with both players present; after
                // four more seconds only that full state counts as a rejoin.
                yield return WaitFor(() => !Net.Active || !Net.NM.IsConnectedClient
                    || (Net.NM.IsConnectedClient && Net.Players.Count >= 2), 15);
                yield return new WaitForSecondsRealtime(4);
                bool rejoined = Net.Active && Net.NM.IsConnectedClient && Net.Players.Count >= 2;
                Check(!rejoined, "rejoin refused after a kick (" + NetBootstrap.LastError + ")");
                Check((NetBootstrap.LastError ?? "").Contains("removed"), "the refusal is the kick ban, not a connection error (" + NetBootstrap.LastError + ")");
            }
            else
            {
                Check(NetBootstrap.StartLanClient(ip), "rejoin attempt started (LAN)");
                // The LAN attempt counts as refused unless the client is both connected and sees
                // two players after the wait.
                yield return WaitFor(() => !Net.Active || (Net.NM.IsConnectedClient && Net.Players.Count >= 2), 20);
                yield return new WaitForSecondsRealtime(3);
                bool rejoined = Net.Active && Net.NM.IsConnectedClient && Net.Players.Count >= 2;
                Check(!rejoined, "LAN rejoin refused after a kick (" + NetBootstrap.LastError + ")");
                Check((NetBootstrap.LastError ?? "").Contains("removed"), "LAN refusal is the kick ban (" + NetBootstrap.LastError + ")");
            }

            yield return Finish();
        }
    }
}
