/*
 * Runs an unattended screenshot tour when the game is launched with -endless-tour: a component is
 * created before the first scene loads, and a single coroutine drives the whole sequence. Run
 * resets progress into a separate save directory and seeds a few records. It then walks through
 * the hub wardrobe and portal, starts the Endless mission, and uses Look to place the player
 * before each Shot. Finally it kills the player to reach the results screen and quits. Shot and
 * WaitFor pace everything with unscaled time, so the tour advances even if the time scale changes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using AlienGame.AI;
using AlienGame.Hub;
using AlienGame.Minigames;
using AlienGame.Missions;
using AlienGame.Missions.Endless;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlienGame.Core
{
    /// <summary>
    /// Batch capturer: `-endless-tour [dir]` loads the hub, previews some
    /// wardrobe skins, shows the Endless Mode portal, then shoots the landing
    /// bay, a set of rooms, the nearest door and a puzzle terminal, calls in
    /// the police squad and finishes on the results screen. Each frame is
    /// saved to dir.
    /// </summary>
    public class EndlessTour : MonoBehaviour
    {
        /// <summary>
        /// Destination folder for captures; it is chosen once in Init, and its old PNGs are cleared
        /// at the start of Run.
        /// </summary>
        string outDir;
        /// <summary>
        /// Running capture counter that Shot pre-increments, so the first file is numbered 01.
        /// </summary>
        int shot;

        /// <summary>
        /// Runs before any scene loads, so the tour object exists from the start and survives later
        /// scene changes through DontDestroyOnLoad.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-endless-tour");
            if (i < 0) return;
            var go = new GameObject("[EndlessTour]");
            DontDestroyOnLoad(go);
            var t = go.AddComponent<EndlessTour>();
            // The argument after the flag is used as the folder unless it is another flag. For
            // example, '-endless-tour shots' uses 'shots', while '-endless-tour -batch' falls back
            // to an EndlessTour folder beside the data path.
            t.outDir = (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                ? args[i + 1]
                : Path.Combine(Application.dataPath, "../EndlessTour");
            t.StartCoroutine(t.Run());
        }

        static void Log(string s) => Debug.Log("[EndlessTour] " + s);

        /// <summary>
        /// Waits for the end of the frame plus 0.3 s so the view has settled, then captures, then
        /// leaves a 0.4 s gap before the next step changes the view.
        /// </summary>
        IEnumerator Shot(string name)
        {
            Log("shot " + name);
            yield return new WaitForEndOfFrame();
            yield return new WaitForSecondsRealtime(0.3f);
            // The :00 format pads to two digits; for example, the third capture named door_closed
            // is saved as 03_door_closed.png.
            ScreenCapture.CaptureScreenshot(Path.Combine(outDir, $"{++shot:00}_{name}.png"));
            yield return new WaitForSecondsRealtime(0.4f);
        }

        /// <summary>
        /// Polls the condition once per frame and stops after timeout seconds of unscaled time
        /// either way, so callers carry on even if the condition never became true.
        /// </summary>
        static IEnumerator WaitFor(Func<bool> c, float timeout)
        {
            float t = 0;
            while (!c() && t < timeout) { t += Time.unscaledDeltaTime; yield return null; }
        }

        /// <summary>
        /// Teleports the player 0.1 above from, facing the horizontal direction toward at, then
        /// pitches the view with LookAt. For example, from (0,0,-6) toward (0,1.4,20) gives
        /// d=(0,0,26) and a yaw of 0 degrees.
        /// </summary>
        void Look(Vector3 from, Vector3 at)
        {
            var pc = PlayerController.Instance;
            if (!pc) return;
            var d = at - from;
            // Zeroing y keeps the yaw purely horizontal; the height difference is handled by
            // LookAt.
            d.y = 0;
            pc.Teleport(from + Vector3.up * 0.1f,
                        Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            pc.LookAt(at);
        }

        IEnumerator Run()
        {
            Directory.CreateDirectory(outDir);
            // Stale PNGs are deleted so that a rerun's numbered files are not mixed with an
            // earlier run's.
            foreach (var f in Directory.GetFiles(outDir, "*.png")) File.Delete(f);
            // Marketing/backfill captures must never mutate the player's real
            // save; keep this dev tour on its own throwaway progression file.
            SaveSystem.Directory = Path.Combine(outDir, "save");

            // GameManager may not exist yet just after startup, so this waits up to 10 s before
            // touching progress.
            yield return WaitFor(() => GameManager.Instance, 10);
            GameManager.Instance.ResetProgress();
            var save = GameManager.Instance.Save;
            // The shared backfill is meant to be usable at once, without
            // grinding through the late campaign just to produce footage.
            save.GetRecord(MissionCatalog.Detroit.id, true).completed = true;
            save.GetRecord(MissionCatalog.Endless.id, true).bestScore = 4350;
            save.UnlockWeapon("etherwarp");
            save.settings.missionGuides = true;
            // Fixed equipment gives every later capture the same character look.
            save.equippedHat = "strong_man_hair_super";
            save.equippedOutfit = "strong_man_gi";
            save.equippedFace = "";
            yield return new WaitForSecondsRealtime(1);

            Log("start");
            // Single-player start, then into the hub.
            NetBootstrap.StartSinglePlayer();
            GameManager.Instance.LoadScene("Hub_UFO");
            // Waits up to 40 s until the hub scene is active, the player exists and input focus
            // belongs to the player.
            yield return WaitFor(() => SceneManager.GetActiveScene().name
                == "Hub_UFO" && PlayerController.Instance
                && InputFocus.PlayerHasFocus, 40);
            yield return new WaitForSecondsRealtime(2);
            Log("hub loaded: scene=" + SceneManager.GetActiveScene().name
                + " player=" + (PlayerController.Instance != null));

            // Multiplayer-wardrobe backfill: open the Cosmetic Shop and
            // preview a handful of suit designs (Customise > Skins).
            var wcanvas = UIFactory.CreateCanvas("TourWardrobe", 50);
            // The wardrobe sits on its own canvas, so destroying that canvas afterwards removes
            // the whole screen.
            var ward = CosmeticShopScreen.Open(wcanvas.transform);
            Log("wardrobe open " + (ward != null));
            yield return new WaitForSecondsRealtime(1f);
            foreach (string skin in new[] { "Leopard Print", "Zebra Print",
                                            "Molten", "Cosmic" })
            {
                ward.QAShowSkins(skin);
                // Two frames pass after selecting the skin before scrolling, letting the list
                // update first.
                yield return null;
                yield return null;
                ward.QAScrollToEnd();
                yield return new WaitForSecondsRealtime(1.2f);
                yield return Shot("wardrobe_skin_" + skin.Replace(" ", "_").ToLower());
            }
            Destroy(wcanvas.gameObject);
            InputFocus.Clear();
            yield return new WaitForSecondsRealtime(0.5f);

            // Show the Endless Mode portal in the hub before launching
            // into Endless Mode.
            var pod = FindAnyObjectByType<EndlessPortal>();
            if (pod)
            {
                Vector3 f = pod.transform.position;
                // Subtracting forward times -4.2 places the view 4.2 units in front of the portal
                // along its forward axis and 0.6 to its right, aimed 2.2 above the portal's
                // origin.
                Look(f - pod.transform.forward * -4.2f + pod.transform.right * 0.6f,
                     f + Vector3.up * 2.2f);
                yield return new WaitForSecondsRealtime(1);
                yield return Shot("bridge_infinite_mode_pod");
            }
            Log("pod " + (pod != null));

            GameManager.Instance.StartMission(MissionCatalog.Endless);
            // Waits up to 60 s for the director to finish seeding, because the door and station
            // lookups below depend on the generated layout.
            yield return WaitFor(() => EndlessDirector.Instance
                && EndlessDirector.Instance.Seeded
                && PlayerController.Instance, 60);
            yield return WaitFor(() => InputFocus.PlayerHasFocus, 30);
            var dir = EndlessDirector.Instance;
            // Invulnerability keeps the player alive through the police segment and is switched
            // off again just before the final hit.
            PlayerHealth.Invulnerable = true;
            yield return new WaitForSecondsRealtime(1.5f);

            // Landing bay, then each room; then the nearest door up close.
            Look(new Vector3(0, 0, -6), new Vector3(0, 1.4f, 20));
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Shot("landing_bay_doorway");

            // A fixed set of rooms around the landing bay.
            Vector2Int[] cells = {
                new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(-1, 0),
                new Vector2Int(1, 1), new Vector2Int(0, -1),
            };
            foreach (var c in cells)
            {
                // Rooms are treated as a 20-unit grid. For example, cell (1,1) is centred at
                // (20,0,20) and shot from (12.5,0,12.5) toward (22,1,22).
                var center = new Vector3(c.x * 20f, 0, c.y * 20f);
                Look(center + new Vector3(-7.5f, 0, -7.5f),
                     center + new Vector3(2f, 1f, 2f));
                yield return new WaitForSecondsRealtime(1.2f);
                yield return Shot($"room_{c.x}_{c.y}");
            }

            var doors = FindObjectsByType<EndlessDoor>(FindObjectsSortMode.None);
            // Chooses the door closest to the world origin; when no door is found, FirstOrDefault
            // yields null and the door shots are skipped.
            EndlessDoor door = doors.OrderBy(d => d.transform.position.sqrMagnitude).FirstOrDefault();
            if (door)
            {
                Vector3 dp = door.transform.position;
                Vector3 lp = dp - door.transform.forward * 4.5f
                           + door.transform.right * 1.2f;
                Look(lp, dp + Vector3.up * 1.4f);
                yield return new WaitForSecondsRealtime(1);
                yield return Shot("door_closed");
                // The door is opened directly, then given 2.2 s before the second shot.
                door.Interact(null);
                yield return new WaitForSecondsRealtime(2.2f);
                yield return Shot("door_opened");
            }

            // Prefer a code-breaker terminal; otherwise any other puzzle
            // station that is neither a hack nor a probe.
            MinigameStation st = null;
            // In the first loop the last code-breaker in cell order wins; the fallback loop keeps
            // the first match because of its !st guard.
            foreach (var c in cells)
            {
                var s = dir.StationIn(c);
                if (s && s.type == MinigameType.CodeBreaker) st = s;
            }
            if (!st)
                foreach (var c in cells)
                {
                    var s = dir.StationIn(c);
                    if (s && !st && s.type != MinigameType.WifiHack
                              && s.type != MinigameType.Probe) st = s;
                }
            if (st)
            {
                Look(st.transform.position + st.transform.forward * 2.6f,
                     st.transform.position + Vector3.up * 1.1f);
                yield return new WaitForSecondsRealtime(1);
                yield return Shot("puzzle_terminal");
                var puzzleName = st.type;
                st.Interact(null);
                yield return new WaitForSecondsRealtime(1.5f);
                yield return Shot("puzzle_open_" + puzzleName);
                // Only a PuzzleGame is solved automatically; for any other minigame the wait below
                // runs until it closes or 20 s pass.
                if (MinigameBase.Active is PuzzleGame pg)
                    yield return pg.SolveForTest();

                // Waits for the minigame to close so the police segment starts from normal play.
                yield return WaitFor(() => MinigameBase.Active == null, 20);
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // Dispatch a police squad on foot.
            PoliceSquad squad = PoliceSquad.Instance;
            if (squad) squad.DispatchFoot(4);
            // If no squad exists, this wait simply times out after 20 s, and the null checks below
            // skip the aiming step.
            yield return WaitFor(() => squad
                && squad.Officers.Count >= 3, 20);
            yield return new WaitForSecondsRealtime(4);
            var pc = PlayerController.Instance;
            // Picks the officer nearest the player; the first filter drops destroyed entries.
            var guy = squad
                ? squad.Officers.Where(o => o).OrderBy(
                    o => Vector3.Distance(o.transform.position, pc.transform.position))
                      .FirstOrDefault() : null;
            if (guy)
            {
                pc.LookAt(guy.transform.position + Vector3.up * 1.3f);
                yield return new WaitForSecondsRealtime(0.4f);
            }
            yield return Shot("police_incoming");

            yield return new WaitForSecondsRealtime(3);
            // This second pass keeps only officers for which PoliceSquad.IsFree returns true,
            // again choosing the nearest one.
            guy = squad
                ? squad.Officers.Where(o => o && PoliceSquad.IsFree(o))
                      .OrderBy(o => Vector3.Distance(o.transform.position,
                                                     pc.transform.position))
                      .FirstOrDefault() : null;
            if (guy)
            {
                pc.LookAt(guy.transform.position + Vector3.up * 1.3f);
                yield return new WaitForSecondsRealtime(0.3f);
            }
            yield return Shot("police_shooting");

            // End the run and capture results.
            PlayerHealth.Invulnerable = false;
            var hp = pc.GetComponent<PlayerHealth>();
            // With invulnerability off, a 9999-point hit is used to end the run; the next wait
            // gives up after 15 s if no ResultsScreen appears.
            if (hp) hp.Damage(9999);
            yield return WaitFor(() => FindAnyObjectByType<ResultsScreen>() != null, 15);
            yield return new WaitForSecondsRealtime(7);
            yield return Shot("results");

            // Quits after the last capture; in the editor, Application.Quit has no effect.
            Application.Quit();
        }
    }
}
