/*
 * Runs a headless two-process co-op test driven by command-line flags. Init creates a persistent
 * object with this component, opens the log, sends engine errors to it, gives each peer its own
 * save folder and starts either the host or the client coroutine. The two coroutines coordinate
 * only through the network session and, when online, a shared join-code file that the host writes
 * and the client polls for. The client performs the actions (shots, laser, chat, stun, collect,
 * abduction) and the host checks what arrived from them. Every step logs PASS or FAIL through
 * Check, and Finish reports the failure count and quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace AlienGame.Core
{
    /// <summary>
    /// Headless co-op validation, started from the command line.
    ///
    ///   -cooptest-host <log> [-online]            host: through the relay with -online
    ///                                               (the join code goes to joincode.txt
    ///                                               beside the log), otherwise a loopback
    ///                                               LAN game
    ///   -cooptest-join <address> <log> [-online]  client: direct LAN connection to the
    ///                                               address, or with -online the relay
    ///                                               code read from joincode.txt
    ///
    /// Each peer runs its scenario, writes PASS/FAIL lines to the log and quits.
    /// </summary>
    public class CoopTest : MonoBehaviour
    {
        /// <summary>
        /// AutoFlush is set when the writer is created, so each line reaches the file before
        /// Application.Quit ends the process.
        /// </summary>
        StreamWriter log;
        bool host;
        bool online;
        string ip;
        /// <summary>
        /// Static because Init sets it before any instance coroutine runs; both RunHost and
        /// RunClient read the same path.
        /// </summary>
        static string CodeFile;     // joincode.txt, beside the log file
        /// <summary>
        /// Incremented only by failing Check calls; engine errors routed into the log do not change
        /// it.
        /// </summary>
        int fails;

        /// <summary>
        /// Runs once after the first scene loads and returns without creating anything unless one
        /// of the two test flags is present, so ordinary launches are unaffected.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            string[] args = Environment.GetCommandLineArgs();
            int hi = System.Array.IndexOf(args, "-cooptest-host");
            int ji = System.Array.IndexOf(args, "-cooptest-join");
            if (hi < 0 && ji < 0) return;
            var go = new GameObject("[CoopTest]");
            DontDestroyOnLoad(go);
            var t = go.AddComponent<CoopTest>();
            t.host = hi >= 0;
            // The host takes its log path right after its flag, and the join form takes the
            // address first and then the log path. An argument missing after the flag makes the
            // index run past the array and throw.
            string path = t.host ? args[hi + 1] : args[ji + 2];
            t.ip = t.host ? null : args[ji + 1];
            t.online = System.Array.IndexOf(args, "-online") >= 0;
            CodeFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), "joincode.txt");
            // Clears any code from an earlier run, because the client treats the mere existence of
            // this file as the signal that a fresh code is ready.
            if (t.host && System.IO.File.Exists(CodeFile)) System.IO.File.Delete(CodeFile);
            // Creates the log folder first, because StreamWriter does not create missing
            // directories.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            t.log = new StreamWriter(path, false) { AutoFlush = true };
            // Exceptions and errors logged anywhere in the game are copied into the test log with
            // their stack traces, so crashes appear next to the PASS and FAIL lines.
            Application.logMessageReceived += (m, s, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error)
                    t.log.WriteLine("ERR " + m + "\n" + s);
            };
            // Each headless peer keeps its own save (the file sits one level up).
            Save.SaveSystem.Directory = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(path), t.host ? "save_host" : "save_client");
            GameManager.Instance.ResetProgress(true);
            // The two names are checked later: the host expects the chat line to begin with
            // "ClientZorp", and the client expects the replicated name "HostZib".
            GameManager.Instance.Save.settings.playerName = t.host ? "HostZib" : "ClientZorp";
            t.StartCoroutine(t.host ? t.RunHost() : t.RunClient());
        }

        /// <summary>
        /// Stamps each line with unscaled seconds since startup, to one decimal place.
        /// </summary>
        void Log(string s) => log.WriteLine($"[{Time.realtimeSinceStartup:0.0}] {s}");
        void Check(bool ok, string what) { Log((ok ? "PASS " : "FAIL ") + what); if (!ok) fails++; }

        /// <summary>
        /// Polls the condition once per frame until it holds or the timeout, in unscaled seconds,
        /// runs out, so a timeScale of zero cannot stall it. It does not report which of the two
        /// happened, so each caller checks the condition again afterwards.
        /// </summary>
        IEnumerator WaitFor(Func<bool> c, float timeout)
        {
            float t = 0;
            while (!c() && t < timeout)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Waits one real second after the summary line before shutting the network down and
        /// quitting.
        /// </summary>
        IEnumerator Finish()
        {
            Log($"DONE fails={fails}");
            yield return new WaitForSecondsRealtime(1f);
            NetBootstrap.Shutdown();
            Application.Quit();
        }

        // ---- shared scenario ----

        /// <summary>Logs the local input state for [where], then holds a virtual W key
        /// for a moment and checks that the local player rig actually moved.</summary>
        IEnumerator CheckMovement(string where)
        {
            var pc = PlayerController.Instance;
            var cc = pc ? pc.GetComponent<CharacterController>() : null;
            Log($"{where} input state: focus={InputFocus.PlayerHasFocus} top={InputFocus.Top} " +
                $"gameplay={GameInput.GameplayEnabled} pcEnabled={pc && pc.enabled} " +
                $"cc={cc && cc.enabled} pos={(pc ? pc.transform.position : Vector3.zero)}");
            // A virtual keyboard lets the test drive movement without real input; the W state is
            // queued again on every frame for about 1.2 seconds.
            var kb = InputSystem.AddDevice<Keyboard>("CoopTestKeyboard");
            Vector3 p0 = pc ? pc.transform.position : Vector3.zero;
            float t = 0;
            while (t < 1.2f)
            {
                InputSystem.QueueStateEvent(kb, new KeyboardState(Key.W));
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            // An empty state releases every key, and the one-frame wait lets the release be
            // processed before the distance is measured.
            InputSystem.QueueStateEvent(kb, new KeyboardState());
            yield return null;
            float moved = pc ? (pc.transform.position - p0).magnitude : 0f;
            // At least 1 metre of travel is needed to pass. With no player controller, the
            // distance stays 0, so the check fails.
            Check(moved > 1f, $"client can walk in the {where} ({moved:0.00}m; move=" +
                  $"{GameInput.Move.ReadValue<Vector2>()} focus={InputFocus.PlayerHasFocus} " +
                  $"top={InputFocus.Top} gameplay={GameInput.GameplayEnabled})");
            InputSystem.RemoveDevice(kb);
        }

        // ---- host side ----

        IEnumerator RunHost()
        {
            // Host on the hub first (both sides can establish control before the mission).
            yield return new WaitForSecondsRealtime(1f);
            string code = null;
            if (online)
            {
                // A coroutine cannot await, so the task is polled for up to 40 seconds instead.
                System.Threading.Tasks.Task<string> h = NetBootstrap.HostOnline("HostZib");
                yield return WaitFor(() => h.IsCompleted, 40);
                // Result is read only after the task has completed, so the main thread never
                // blocks on it; a timeout leaves the code null, which fails the check and ends the
                // run.
                code = h.IsCompleted ? h.Result : null;
                Check(code != null, "online relay host created (code=" + (code ?? NetBootstrap.LastError) + ")");
                if (code == null) { yield return Finish(); yield break; }
                // The file is written only after a successful relay host, since the client starts
                // joining as soon as the file exists.
                System.IO.File.WriteAllText(CodeFile, code);
            }
            else Check(NetBootstrap.StartLanHost("127.0.0.1"), "host started (loopback for the test)");
            GameManager.Instance.LoadScene("Hub_UFO");
            yield return WaitFor(() =>
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Hub_UFO"
                && PlayerController.Instance, 30);
            Check(PlayerController.Instance != null, "host player in hub");
            yield return new WaitForSecondsRealtime(2f);
            yield return CheckMovement("hub (host control)");
            // Waits up to 90 seconds for the client, which itself starts only after a 4-second
            // delay.
            yield return WaitFor(() => Net.Net.Players.Count >= 2, 90);
            Check(Net.Net.Players.Count >= 2, $"client joined (players={Net.Net.Players.Count})");
            // The client's gunshots and laser get here as replicated events.
            yield return WaitFor(() =>
                RemoteAvatar.GunshotsSeen >= 3 && RemoteAvatar.LaserFramesSeen > 5, 25);
            Check(RemoteAvatar.GunshotsSeen >= 3,
                $"host sees the client's gunshots ({RemoteAvatar.GunshotsSeen})");
            Check(RemoteAvatar.LaserFramesSeen > 5,
                $"host sees the client's laser beam ({RemoteAvatar.LaserFramesSeen} frames)");
            yield return WaitFor(() => ChatBox.LastMessage != null, 15);
            // The expected text is the client's name from Init, followed by a colon and the
            // message the client sends with ChatBox.Send.
            Check(ChatBox.LastMessage == "ClientZorp: hello from the client",
                $"host received client chat ({ChatBox.LastMessage})");
            yield return new WaitForSecondsRealtime(4f);

            // Mission: the scene change carries both peers.
            GameManager.Instance.StartMission(MissionCatalog.Get("m01_suburb"));
            yield return WaitFor(() =>
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Mission01_Suburb"
                && MissionController.Instance, 40);
            Check(MissionController.Instance != null, "host loaded mission");
            yield return new WaitForSecondsRealtime(2f);
            Check(MissionController.Instance && MissionController.Instance.Players == 2,
                $"mission scaled for 2 players ({(MissionController.Instance ? MissionController.Instance.Players : 0)})");
            Check(MissionController.Instance && MissionController.Instance.Objectives.Count == 7,
                $"co-op objective count 7 ({(MissionController.Instance ? MissionController.Instance.Objectives.Count : 0)})");

            // Stay listening while the client is connected; report the host's
            // own view afterwards so a failure says WHICH side went wrong.
            float t = 0;
            // Keeps the scene alive until the client disconnects or 120 seconds pass, so the
            // host's summary is written after the client has done its work.
            while (t < 120 && Net.Net.Players.Count >= 2) { t += Time.unscaledDeltaTime; yield return null; }
            var gary = System.Linq.Enumerable.FirstOrDefault(
                FindObjectsByType<NPCBrain>(FindObjectsSortMode.None), b => b.displayName == "Gary");
            var dog = System.Linq.Enumerable.FirstOrDefault(
                FindObjectsByType<Abductable>(FindObjectsSortMode.None), a => a.displayName == "Biscuit");
            // A missing Gary prints "?", a missing dog object reads as abducted, and a missing
            // NetGame prints a mask of -1.
            Log($"host view: garyState={(gary ? gary.State.ToString() : "?")} " +
                $"dogAbducted={(dog ? dog.IsAbducted : true)} " +
                $"mask={(NetGame.Instance ? NetGame.Instance.ObjectiveMask.Value : -1)}");
            yield return Finish();
        }

        // ---- client side ----

        IEnumerator RunClient()
        {
            // This delay gives the host, which waits only 1 second, time to start hosting before
            // the client connects.
            yield return new WaitForSecondsRealtime(4f);
            if (online)
            {
                // The host publishes its code; join through the relay with it.
                yield return WaitFor(() => System.IO.File.Exists(CodeFile), 60);
                // If no file appears within 60 seconds, an empty code is used instead of throwing
                // on a missing file.
                string code = System.IO.File.Exists(CodeFile)
                    ? System.IO.File.ReadAllText(CodeFile).Trim() : "";
                System.Threading.Tasks.Task<bool> j = NetBootstrap.JoinOnline(code);
                yield return WaitFor(() => j.IsCompleted, 40);
                // The && short-circuit reads Result only from a completed task, so a timeout fails
                // the check without blocking.
                Check(j.IsCompleted && j.Result, "joined online by code " + code + " (" + NetBootstrap.LastError + ")");
            }
            else Check(NetBootstrap.StartLanClient(ip), "client connecting to " + ip);
            yield return WaitFor(() => Net.Net.NM.IsConnectedClient, 30);
            Check(Net.Net.NM.IsConnectedClient, "client connected");
            yield return WaitFor(() =>
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Hub_UFO"
                && PlayerController.Instance, 40);
            Check(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Hub_UFO",
                "client synced to hub scene");
            Check(PlayerController.Instance != null, "client local player rig built");
            // Succeeds once a player object this peer does not own has an avatar, which means the
            // host's avatar has been spawned here.
            yield return WaitFor(() => Net.Net.Players.Count >= 2 &&
                Net.Net.Players.Any(p => !p.IsOwner && p.Avatar), 20);
            var other = Net.Net.Players.FirstOrDefault(p => !p.IsOwner);
            Check(other && other.Avatar, "client sees host avatar");
            Check(other && other.PlayerName.Value.ToString() == "HostZib",
                "host name replicated (" + (other ? other.PlayerName.Value.ToString() : "-") + ")");
            Check(NetGame.Instance != null, "NetGame replicated to client");
            yield return new WaitForSecondsRealtime(3f);
            yield return CheckMovement("hub");

            // Remote FX from a real client: gunshot tracers + laser beam.
            var me = Net.Net.LocalPlayer;
            // Three tracers, 0.15 seconds apart, give the host the three gunshots it waits for.
            for (int i = 0; i < 3; i++)
            {
                me.TracerRpc(me.transform.position + me.transform.forward * 10f, false);
                yield return new WaitForSecondsRealtime(0.15f);
            }
            float lt = 0;
            while (lt < 1.2f)
            {
                // The beam end bobs up and down by up to 1 metre (sin of lt×5, about one cycle in
                // 1.2 seconds), so the laser target changes on every frame it is sent.
                me.SetLaser(true, me.transform.position + me.transform.forward * 8f
                                     + Vector3.up * Mathf.Sin(lt * 5f));
                lt += Time.unscaledDeltaTime;
                yield return null;
            }
            me.SetLaser(false, Vector3.zero);
            ChatBox.Send("hello from the client");
            // Voice: online, the client joins the crew's channel too.
            if (online)
            {
                // Stops waiting early on the "Voice unavailable" status, so a voice failure shows
                // up in the check message rather than as a full 40-second timeout.
                yield return WaitFor(() => VoiceChat.Connected
                                           || VoiceChat.Status == "Voice unavailable", 40);
                Check(VoiceChat.Connected, "client joined the crew voice channel (" +
                      VoiceChat.Status + ")");
            }

            // Into the mission with the host.
            yield return WaitFor(() =>
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Mission01_Suburb"
                && MissionController.Instance && PlayerController.Instance, 90);
            Check(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Mission01_Suburb",
                "client followed host into mission");
            yield return WaitFor(() => MissionController.Instance
                && MissionController.Instance.Objectives.Count > 0, 15);
            Check(MissionController.Instance.Players == 2,
                $"client sees 2-player scaling ({MissionController.Instance.Players})");
            Check(MissionController.Instance.Objectives.Count == 7,
                $"client objective count 7 ({MissionController.Instance.Objectives.Count})");
            yield return new WaitForSecondsRealtime(5f);
            yield return CheckMovement("mission");

            // Remote sim: Linda moves from host snapshots while her local brain stays off.
            var linda = FindObjectsByType<NPCBrain>(FindObjectsSortMode.None)
                .First(b => b.displayName == "Linda");
            // The starting position is recorded before a 25-second wait. The check then needs her
            // local brain disabled and at least 0.5 metres of movement, which can only come from
            // host snapshots.
            var lindaE = linda.GetComponent<NetEntity>();
            Vector3 p0 = linda.transform.position;
            yield return new WaitForSecondsRealtime(25f);
            Check(lindaE && !lindaE.Brain.enabled, "client NPC simulation is off (host-driven)");
            Check((linda.transform.position - p0).magnitude > 0.5f,
                $"client sees Linda moving via snapshots ({(linda.transform.position - p0).magnitude:0.00}m)");

            var gary = FindObjectsByType<NPCBrain>(FindObjectsSortMode.None).First(b => b.displayName == "Gary");
            // Gary is stunned from the client, and the check waits up to 5 seconds for his
            // NetEntity glyph to become 1, which the message reports as zZ.
            GameActions.Stun(gary, gary.transform.position, Vector3.forward, 15f);
            var garyE = gary.GetComponent<NetEntity>();
            yield return WaitFor(() => garyE.glyph == 1, 5);
            Check(garyE.glyph == 1, "client stun reached host (Gary shows zZ)");

            // Co-op collect (remote objective bits).
            var nm = FindAnyObjectByType<Collectible>();
            // The index of the first collect objective selects its bit in the replicated mask; for
            // index 2, that is 1 << 2 = 4. If no collect objective exists, FindIndex gives -1, and
            // because C# uses only the low five bits of an int shift count, this tests bit 31.
            int remoteIdx = MissionController.Instance.Objectives.FindIndex(o => o is CollectObjective);
            GameActions.Collect(nm);
            yield return WaitFor(() => NetGame.Instance
                && (NetGame.Instance.ObjectiveMask.Value & (1 << remoteIdx)) != 0, 5);
            Check((NetGame.Instance.ObjectiveMask.Value & (1 << remoteIdx)) != 0,
                "client collect completed objective on host");
            // The host's mask confirms the host saw the collect, while this check confirms the
            // client's own MissionController also marked the objective complete.
            Check(MissionController.Instance.Objectives[remoteIdx].Completed,
                "client HUD mirrored objective completion");

            // Tractor-beam abduction from the client: stun the dog, then run the
            // beam start/hold/abduct actions on it.
            var dog = FindObjectsByType<NPCBrain>(FindObjectsSortMode.None).First(b => b.kind == NPCKind.Dog);
            GameActions.Stun(dog, dog.transform.position, Vector3.forward, 30f);
            yield return new WaitForSecondsRealtime(0.5f);
            GameActions.BeamStart(dog);
            for (int i = 0; i < 20; i++)
            {
                GameActions.BeamHold(dog, dog.transform.position + Vector3.up * 1.5f, 0.05f);
                yield return new WaitForSecondsRealtime(0.05f);
            }
            GameActions.BeamAbduct(dog, dog.GetComponent<Abductable>());
            // A destroyed object compares as null in Unity, so either destruction or deactivation
            // counts as the dog being gone.
            yield return WaitFor(() => !dog || !dog.gameObject.activeInHierarchy, 8);
            Check(!dog || !dog.gameObject.activeInHierarchy, "client tractor-beam abduction worked (dog gone)");

            // The client quits here, which drops the player count on the host and lets its
            // listening loop end.
            yield return Finish();
        }
    }
}
