/*
 * Runs a scripted screenshot tour of the hub globe and the gift screens when the game is started
 * with the -v108-tour flag. Init spawns a persistent object that runs one coroutine: it points
 * saving at the output folder, resets progress and marks every mission completed, enters the hub
 * in single player, then opens the globe, switches sections and cycles planets, injects a gift and
 * opens the friends screen. Each step waits a fixed real-time delay before Shot saves a numbered
 * PNG, and the game quits at the end.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using AlienGame.Net;
using AlienGame.Missions;
using AlienGame.UI;
using AlienGame.Hub;
using AlienGame.Player;

namespace AlienGame.Core
{
    /// <summary>
    /// QA-only v1.0.8 sweep: -v108-tour [dir]. Walks the new surfaces — hub globe, the Deep
    /// Space section, the gift card and the gift picker — and shoots each one.
    /// </summary>
    public class V108Tour : MonoBehaviour
    {
        string outDir;
        /// <summary>
        /// Counter for screenshot file prefixes; it is incremented before formatting, so the first
        /// file is 01_name.png, the second 02_name.png.
        /// </summary>
        int shot;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-v108-tour");
            if (i < 0) return;
            var go = new GameObject("[V108Tour]");
            DontDestroyOnLoad(go);
            var t = go.AddComponent<V108Tour>();
            // The next argument is taken as the output folder only when it exists and does not
            // start with "-", so "-v108-tour -other" falls back to a V108Tour folder beside the
            // data folder.
            t.outDir = i + 1 < args.Length && !args[i + 1].StartsWith("-")
                ? args[i + 1] : Path.Combine(Application.dataPath, "../V108Tour");
            t.StartCoroutine(t.Run());
        }

        static void Log(string s) => Debug.Log($"[V108Tour] {s}");

        IEnumerator Shot(string name)
        {
            Log($"shot {name}");
            // Waits for the end of the frame and then a short real-time settle before capturing,
            // and pauses again afterwards before the next step runs.
            yield return new WaitForEndOfFrame();
            yield return new WaitForSecondsRealtime(0.3f);
            ScreenCapture.CaptureScreenshot(Path.Combine(outDir, $"{++shot:00}_{name}.png"));
            yield return new WaitForSecondsRealtime(0.4f);
        }

        /// <summary>
        /// Polls the condition each frame in unscaled time and simply returns when it becomes true
        /// or the timeout runs out; the caller carries on either way.
        /// </summary>
        static IEnumerator WaitFor(System.Func<bool> c, float timeout)
        {
            float t = 0f;
            while (!c() && t < timeout) { t += Time.unscaledDeltaTime; yield return null; }
        }

        IEnumerator Run()
        {
            Directory.CreateDirectory(outDir);
            // Old PNGs are deleted so a shorter run cannot leave earlier screenshots mixed in with
            // new ones.
            foreach (var f in Directory.GetFiles(outDir, "*.png")) File.Delete(f);
            // The save directory is redirected before progress is reset, so the tour's save data
            // goes into the output folder.
            global::AlienGame.Save.SaveSystem.Directory = Path.Combine(outDir, "save");

            yield return WaitFor(() => GameManager.Instance, 10f);
            GameManager.Instance.ResetProgress(save: false);
            var save = GameManager.Instance.Save;
            // Every catalog mission is marked completed with a best score of 9000 before the hub
            // loads.
            foreach (var m in MissionCatalog.All)
            {
                var r = save.GetRecord(m.id, true);
                r.completed = true;
                r.bestScore = 9000;
            }
            yield return new WaitForSecondsRealtime(1f);
            NetBootstrap.StartSinglePlayer();
            GameManager.Instance.LoadScene("Hub_UFO");
            // Waits up to 40 seconds for the hub to be the active scene with a player that has
            // input focus.
            yield return WaitFor(() =>
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Hub_UFO"
                && PlayerController.Instance && InputFocus.PlayerHasFocus, 40f);
            yield return new WaitForSecondsRealtime(2f);

            // ---- Hub globe: Earth → locked Deep Space → open Deep Space with planets selected.
            var map = Object.FindAnyObjectByType<GlobeMap>();
            var cam = PlayerController.Instance.mainCamera;
            map.Open(cam);
            yield return new WaitForSecondsRealtime(1.6f);
            yield return Shot("globe_earth");
            map.SetSection(1);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Shot("globe_deepspace_locked");
            map.Close();
            yield return new WaitForSecondsRealtime(0.8f);
            // Complete the Paris mission and Mars, then reopen the globe.
            save.GetRecord("m10b_paris", true).completed = true;
            var mars = save.GetRecord(MissionCatalog.Mars.id, true);
            mars.completed = true;
            mars.bestScore = 7200;
            map.Open(cam);
            yield return new WaitForSecondsRealtime(1.2f);
            map.SetSection(1);
            yield return new WaitForSecondsRealtime(1.6f);
            yield return Shot("globe_deepspace_open");
            // Steps the globe's selection three times, shooting each selected planet as
            // globe_deepspace_planet_0 to _2.
            for (int i = 0; i < 3; i++)
            {
                map.QASelectNext();
                yield return new WaitForSecondsRealtime(1.2f);
                yield return Shot($"globe_deepspace_planet_{i}");
            }
            map.Close();
            yield return new WaitForSecondsRealtime(0.8f);

            // ---- Gift card + picker ---------------------------------------
            AccountService.QAGift(new GiftInfo { id = 1, from = "Zorp", amount = 2500 });
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("gift_card");
            var canvas = UIFactory.CreateCanvas("TourFriends", 50);
            var fs = FriendsScreen.Open(canvas.transform);
            yield return new WaitForSecondsRealtime(0.8f);
            fs.QAOpenGift("Zorp");
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Shot("gift_picker");
            // Destroying the canvas removes the friends screen that was opened on it.
            Destroy(canvas.gameObject);

            Log("done");
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }
    }
}
