/*
 * Keeps one game manager alive across every scene; it owns the loaded save data, applies settings
 * and runs each scene change behind a full-screen fade and loading screen. A static bootstrap
 * creates it before the first scene loads, and Awake loads the save, runs save migrations, adds
 * the audio, network and UI helpers and builds the fader. Offline loads go through LoadRoutine; in
 * a network session only the server starts NetLoadRoutine, while clients follow the host through
 * OnNetSceneEvent and FadeInClient. ReportMissionResult merges a finished run into the save,
 * grants rewards and credits, picks the hub toast and then saves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Missions;
using AlienGame.Save;
using AlienGame.Net;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using AlienGame.Boss;
using AlienGame.Boss.Mower;

namespace AlienGame.Core
{
    /// <summary>
    /// Persistent singleton: save data, scene transitions with fades, settings.
    /// Scene methods used everywhere: GameManager.Instance.LoadScene(sceneName).
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        public const string HubScene = "Hub_UFO";
        public const string TitleScene = "Title";

        /// <summary>
        /// Alpha of this group drives every fade, and blocksRaycasts swallows clicks while a
        /// transition runs; it and faderImage are created in BuildFader, so they are null until
        /// Awake has run.
        /// </summary>
        CanvasGroup fader;
        LoadingScreen loading;
        Image faderImage;

        /// <summary>
        /// Set in Awake; any later GameManager destroys itself, so this always points at the first
        /// one.
        /// </summary>
        public static GameManager Instance { get; private set; }

        public SaveData Save { get; private set; }
        /// <summary>
        /// Cleared by StartMission before a mission loads and filled by ReportMissionResult when it
        /// ends.
        /// </summary>
        public MissionResult LastResult { get; set; }

        /// <summary>Toast shown when the hub next loads.</summary>
        public string PendingHubToast { get; set; }
        /// <summary>
        /// Overwritten on every scene load from the loaded scene's name, so it follows the scene
        /// that actually loaded, not only the one StartMission asked for.
        /// </summary>
        public MissionInfo CurrentMission { get; private set; }
        /// <summary>
        /// True from the start of LoadRoutine or NetLoadRoutine until their fade-in ends; while
        /// true, LoadScene ignores new requests. The client path in OnNetSceneEvent never sets it.
        /// </summary>
        public bool IsTransitioning { get; private set; }

        /// <summary>
        /// Raised by ApplySettings after volume and graphics are applied, so listeners read
        /// settings that are already in effect.
        /// </summary>
        public static event Action<GameSettings> SettingsChanged;

        /// <summary>
        /// Runs before the first scene loads, so Instance exists whichever scene play starts in;
        /// the guard below stops a second copy.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            if (Instance != null) return;
            var go = new GameObject("[GameManager]");
            DontDestroyOnLoad(go);
            go.AddComponent<GameManager>();
        }

        void Awake()
        {
            // A second GameManager, such as one placed in a scene, removes its whole GameObject
            // and skips the rest of setup.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            Application.targetFrameRate = 144;
            GameInput.Init();
            // Save must be loaded before any later step here, since nearly all of them read or
            // write Save.settings or Save fields.
            Save = SaveSystem.Load();
            // Brand-new install: inherit the machine's graphics capability so first launch doesn't
            // look washed-out / blocky just because the defaults were "Off".
            if (SaveSystem.LastLoadWasNew && !Application.isEditor)
                GraphicsApplier.ApplyPreset(Save.settings, GraphicsApplier.RecommendedPreset());
            // Migration: the laser unlocks at m10_summit; saves that already cleared it get it back.
            if (Save.IsCompleted("m10_summit")) Save.UnlockWeapon("laser");
            // Migration: saves that cleared the Mower mission without collecting its rewards get them now.
            if (Save.IsCompleted(MissionCatalog.Mower.id) && !MowerRewards.Collected(Save))
            {
                MowerRewards.Grant(Save, MissionCatalog.Mower.title);
                // {0:N0} formats 50000 with the current culture's digit grouping, for example
                // 50,000.
                PendingHubToast = string.Format("THE MOWNARCH'S HAUL: the Leaf Blower, the Lawn Lord wardrobe, a trophy and {0:N0} credits!", 50000);
            }
            gameObject.AddComponent<AudioManager>();
            gameObject.AddComponent<FpsCounter>();
            NetBootstrap.Ensure(transform);
            AlienGame.UI.ChatBox.Ensure();
            AlienGame.Net.VoiceChat.Ensure();
            // The install id is made once, as 32 hex digits with no hyphens ("N" format), and
            // saved at once so it persists even if nothing else saves this session.
            if (string.IsNullOrEmpty(Save.installId))
            {
                Save.installId = Guid.NewGuid().ToString("N");
                SaveGame();
            }
            AlienGame.Net.AccountService.Ensure();
            AlienGame.UI.InvitePopup.Ensure();
            // Must run before any LoadScene or network scene event, since those routines use
            // fader, faderImage and loading directly.
            BuildFader();
            GraphicsApplier.EnsureGlobalVolume(transform);
            GraphicsApplier.ApplyDisplay(Save.settings);
            ApplySettings();
            // Subscribed only after setup, because OnSceneLoaded reads Save.settings; removed
            // again in OnDestroy.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void Update()
        {
            InputHints.Tick();
            InputFocus.PruneDestroyed();
            KeepUiSelection();
        }

        /// <summary>
        /// Gives the UI a selection again when nothing active is selected and the player presses
        /// navigate or submit, so keyboard and gamepad users are never left with no focus. It does
        /// nothing while the player has input focus.
        /// </summary>
        static void KeepUiSelection()
        {
            var es = EventSystem.current;
            if (!es || InputFocus.PlayerHasFocus) return;
            var cur = es.currentSelectedGameObject;
            if (cur && cur.activeInHierarchy) return;
            if (!GameInput.UINavigate.WasPressedThisFrame() && !GameInput.UISubmit.WasPressedThisFrame()) return;
            // Topmost Canvas wins; ties go to the highest selectable on screen.
            Selectable best = null; int bestOrder = int.MinValue;
            foreach (var s in Selectable.allSelectablesArray)
            {
                // Destroyed, non-interactable, inactive objects and scrollbars are never
                // candidates.
                if (!s || !s.IsInteractable() || !s.gameObject.activeInHierarchy || s is Scrollbar) continue;
                var canvas = s.GetComponentInParent<Canvas>();
                // Ranks by the root canvas's sorting order; a selectable with no canvas counts as
                // 0. Example: buttons on roots with order 0 and 10 give the order-10 one; two on
                // order 10 give the higher one on screen.
                int order = canvas ? canvas.rootCanvas.sortingOrder : 0;
                if (order > bestOrder || (order == bestOrder && best && s.transform.position.y > best.transform.position.y))
                { bestOrder = order; best = s; }
            }
            if (best) es.SetSelectedGameObject(best.gameObject);
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Resets time scale in case the previous scene was left paused, and reapplies camera and
        /// light settings to the new scene's objects.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            CurrentMission = MissionCatalog.GetByScene(scene.name);
            Time.timeScale = 1f;
            GraphicsApplier.ApplyCameras(Save.settings);
            GraphicsApplier.ApplySceneLights(Save.settings);
        }

        void BuildFader()
        {
            // Sorting order 1000 draws the fader over canvases with a lower order, including the
            // scene's menus.
            var canvas = UIFactory.CreateCanvas("Fader", 1000, transform);
            faderImage = UIFactory.Image("Fade", canvas.transform,
                new Color(0.02f, 0.05f, 0.03f, 1f), null, false);
            UIFactory.Stretch(faderImage.rectTransform, 0f);
            faderImage.raycastTarget = true;
            fader = faderImage.gameObject.AddComponent<CanvasGroup>();
            fader.alpha = 0f;
            // At rest the image is clear and lets clicks through; the load routines switch
            // blocksRaycasts on for the length of a fade.
            fader.blocksRaycasts = false;
            loading = LoadingScreen.Create(transform);
        }

        public void SaveGame() => SaveSystem.Save(Save);

        public void ApplySettings()
        {
            AudioListener.volume = Save.settings.masterVolume;
            GraphicsApplier.Apply(Save.settings);
            SettingsChanged?.Invoke(Save.settings);
        }

        /// <summary>
        /// Swaps in a fresh save but carries over account sign-in, admin flag, install id and
        /// recent players; settings survive unless resetSettings is true. With save false the new
        /// state stays in memory only.
        /// </summary>
        public void ResetProgress(bool resetSettings = false, bool save = true)
        {
            var keep = Save.settings;
            var oldSave = Save;
            Save = SaveSystem.CreateNew();
            if (!resetSettings) Save.settings = keep;
            // Wiping progress doesn't wipe WHO you are (or your cloud-save sign-in), just where
            // you are — same as a fresh install still staying the same account.
            Save.accountUser = oldSave.accountUser;
            Save.accountToken = oldSave.accountToken;
            Save.accountAdmin = oldSave.accountAdmin;
            Save.installId = oldSave.installId;
            // A null list from an old save becomes an empty one.
            Save.recentPlayers = oldSave.recentPlayers ?? new List<string>();
            if (save) SaveGame();
            // Only a settings reset needs reapplying, since kept settings are already in effect.
            if (resetSettings) ApplySettings();
        }

        /// <summary>
        /// The default colour matches the fader's base colour. Online, a caller that is not the
        /// server gets no load at all; offline, the async LoadRoutine runs.
        /// </summary>
        public void LoadScene(string sceneName, Color? flashColor = null, float fadeTime = 0.6f)
        {
            if (IsTransitioning) return;
            var color = flashColor ?? new Color(0.02f, 0.05f, 0.03f);
            if (Net.Net.Active)
            {
                if (!Net.Net.NM.IsServer) return; // server drives scene changes in a session
                StartCoroutine(NetLoadRoutine(sceneName, color, fadeTime));
            }
            else
            {
                StartCoroutine(LoadRoutine(sceneName, color, fadeTime));
            }
        }

        /// <summary>
        /// Fades out, then loads through the netcode scene manager so connected clients load too,
        /// or through the plain SceneManager if that is missing. No load operation is passed to the
        /// loading screen, so it has no progress to show.
        /// </summary>
        System.Collections.IEnumerator NetLoadRoutine(string sceneName, Color color, float fadeTime)
        {
            IsTransitioning = true;
            faderImage.color = color;
            fader.blocksRaycasts = true;
            Time.timeScale = 1f;
            yield return Fade(0f, 1f, fadeTime);
            loading.Show(sceneName, null);
            InputFocus.Clear();
            bool loaded = false;
            // Matching by name keeps the wait going through any other scene's load event.
            UnityAction<Scene, LoadSceneMode> onLoaded = (s, m) => { if (s.name == sceneName) loaded = true; };
            SceneManager.sceneLoaded += onLoaded;
            var nm = Net.Net.NM;
            if (Net.Net.Active && nm != null && nm.SceneManager != null)
            {
                var sst = nm.SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
                if (sst != Unity.Netcode.SceneEventProgressStatus.Started)
                    Debug.LogWarning($"[GameManager] Network scene load '{sceneName}' -> {sst}");
            }
            else SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
            float t = 0f;
            // Waits at most about 30 seconds of unscaled time; if the load never reports, the
            // screen still fades back in instead of staying black.
            while (!loaded && t < 30f) { t += Time.unscaledDeltaTime; yield return null; }
            SceneManager.sceneLoaded -= onLoaded;
            yield return null;
            // Fade-in always uses the base colour, even if a flash colour was used for the
            // fade-out.
            faderImage.color = new Color(0.02f, 0.05f, 0.03f);
            yield return loading.HideRoutine();
            yield return Fade(1f, 0f, fadeTime);
            fader.blocksRaycasts = false;
            IsTransitioning = false;
        }

        /// <summary>Idempotent.</summary>
        public void HookNetworkSceneEvents()
        {
            var nm = Net.Net.NM;
            if (nm == null || nm.SceneManager == null) return;
            // Removing the handler before adding it leaves exactly one subscription however often
            // this is called.
            nm.SceneManager.OnSceneEvent -= OnNetSceneEvent;
            nm.SceneManager.OnSceneEvent += OnNetSceneEvent;
        }

        void OnNetSceneEvent(Unity.Netcode.SceneEvent e)
        {
            // Only a non-server client reacts, and only to events about itself; the host's own
            // loads are handled by NetLoadRoutine.
            if (Net.Net.NM.IsServer || e.ClientId != Net.Net.NM.LocalClientId) return;
            if (e.SceneEventType == Unity.Netcode.SceneEventType.Load)
            {
                StopAllCoroutines(); // kill any client transition racing the host's load
                // Snaps straight to opaque with no fade, since the host's load has already begun.
                fader.alpha = 1f;
                faderImage.color = new Color(0.02f, 0.05f, 0.03f);
                fader.blocksRaycasts = true;
                InputFocus.Clear();
                loading.Show(e.SceneName, null);
            }
            else if (e.SceneEventType is Unity.Netcode.SceneEventType.LoadComplete
                                      or Unity.Netcode.SceneEventType.SynchronizeComplete)
            {
                faderImage.color = new Color(0.02f, 0.05f, 0.03f);
                // Both a normal load finishing and a late joiner's synchronisation end with the
                // same fade-in.
                StartCoroutine(FadeInClient());
            }
        }

        /// <summary>
        /// Waits one frame so the new scene can initialise, then hides the loading screen and fades
        /// in over 0.7 seconds. It does not touch IsTransitioning.
        /// </summary>
        System.Collections.IEnumerator FadeInClient()
        {
            yield return null;
            yield return loading.HideRoutine();
            yield return Fade(1f, 0f, 0.7f);
            fader.blocksRaycasts = false;
        }

        /// <summary>Message shown on the title screen after a connection drops.</summary>
        public string PendingTitleMessage { get; set; }
        /// <summary>Room code being joined or resumed.</summary>
        public string PendingJoinCode { get; set; }

        /// <summary>Return to title because the host vanished — local NetworkManager must already be shut down.</summary>
        public void ReturnToTitleOffline(string message)
        {
            PendingTitleMessage = message;
            InputFocus.Clear();
            Time.timeScale = 1f;
            // Stopping every coroutine halts any fade or load midway; IsTransitioning, alpha and
            // the loading screen are then reset by hand, so the fresh LoadRoutine starts from a
            // clear screen.
            StopAllCoroutines();
            IsTransitioning = false;
            fader.alpha = 0f;
            loading.HideImmediate();
            // Calls LoadRoutine directly, bypassing LoadScene's network and IsTransitioning
            // checks.
            StartCoroutine(LoadRoutine(TitleScene, new Color(0.02f, 0.05f, 0.03f), 0.4f));
        }

        public void LeaveToTitle()
        {
            // Ends the network session before the offline return; a null message means no
            // title-screen notice.
            NetBootstrap.EndSession(false);
            ReturnToTitleOffline(null);
        }

        IEnumerator LoadRoutine(string sceneName, Color color, float fadeTime)
        {
            IsTransitioning = true;
            faderImage.color = color;
            fader.blocksRaycasts = true;
            Time.timeScale = 1f;
            yield return Fade(0f, 1f, fadeTime);
            InputFocus.Clear();
            var op = SceneManager.LoadSceneAsync(sceneName);
            // Passing the async operation lets the loading screen follow its progress.
            loading.Show(sceneName, op);
            while (!op.isDone) yield return null;
            yield return null; // let scene Awake() methods run
            faderImage.color = new Color(0.02f, 0.05f, 0.03f);
            yield return loading.HideRoutine();
            yield return Fade(1f, 0f, fadeTime);
            fader.blocksRaycasts = false;
            IsTransitioning = false;
        }

        /// <summary>
        /// Eases alpha with SmoothStep over unscaled time, so fades still run while time scale is
        /// 0. Example: with time 0.6, at t = 0.3 the eased fraction is 0.5, so a 0 to 1 fade shows
        /// alpha 0.5.
        /// </summary>
        IEnumerator Fade(float from, float to, float time)
        {
            float t = 0f;
            while (t < time)
            {
                t += Time.unscaledDeltaTime;
                fader.alpha = Mathf.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / time));
                yield return null;
            }
            // Sets the exact target at the end; with time 0 or less the loop never runs and alpha
            // jumps straight there.
            fader.alpha = to;
        }

        public void StartMission(MissionInfo mission)
        {
            // Remote clients return before CurrentMission or LastResult change.
            if (Net.Net.IsRemoteClient) return; // the host owns scene changes online
            CurrentMission = mission;
            LastResult = null;
            LoadScene(mission.sceneName, new Color(0.6f, 1f, 0.6f), 0.8f);
        }

        /// <summary>
        /// Only a successful result changes the save; a failure just becomes LastResult.
        /// </summary>
        public void ReportMissionResult(MissionResult result)
        {
            LastResult = result;
            if (result.success)
            {
                // Snapshot which secret missions were already unlocked, to announce new ones.
                var secretBefore = new HashSet<string>();
                // Unlock states are captured before the record changes, so the checks further down
                // find only what this clear opened.
                foreach (var m in MissionCatalog.SideB)
                    if (MissionCatalog.IsUnlocked(m, Save)) secretBefore.Add(m.id);
                bool deepSpaceBefore = MissionCatalog.DeepSpaceUnlocked(Save);
                bool mowerBefore = MissionCatalog.IsUnlocked(MissionCatalog.Mower, Save);
                bool dungeonBefore = MissionCatalog.DungeonUnlocked(Save);
                var rec = Save.GetRecord(result.missionId, true);
                // Read before completed is set; firstClear drives the unlock reveal and the
                // first-clear toasts below.
                bool firstClear = !rec.completed;
                rec.completed = true;
                if (result.rating > rec.bestRating) rec.bestRating = result.rating;
                rec.bonusObjectivesDone = Mathf.Max(rec.bonusObjectivesDone, result.bonusDone);
                bool isEndless = result.missionId == MissionCatalog.Endless.id;
                // Endless keeps the longest run; every other mission keeps the fastest.
                if (rec.bestTimeSeconds <= 0f ||
                    (isEndless ? result.timeSeconds > rec.bestTimeSeconds : result.timeSeconds < rec.bestTimeSeconds))
                    rec.bestTimeSeconds = result.timeSeconds;
                // Only a strictly higher score counts; an equal score is not a new best.
                result.newBest = result.score > rec.bestScore;
                if (result.newBest) rec.bestScore = result.score;

                // Endless pays reduced credits so it can't be farmed as an infinite money glitch
                // (score stays full for its own leaderboard). Every other mission pays score 1:1.
                result.creditsEarned = isEndless ? result.score / 2 : result.score;

                // The first Detroit clear unlocks Infinite Mode.
                if (result.missionId == MissionCatalog.Detroit.id && firstClear)
                    PendingHubToast = "INFINITE MODE UNLOCKED: find the Infinite Mode pod on the bridge!";

                // Checked on every summit clear, not only the first, so a save missing the laser
                // gets it back.
                if (result.missionId == "m10_summit" && !Save.HasWeapon("laser"))
                {
                    Save.UnlockWeapon("laser");
                    result.unlockedWeapon = "laser";
                }
                if (result.missionId == MissionCatalog.Detroit.id && !Save.HasUpgrade("auto_switch"))
                {
                    // An upgrade, not a weapon, but it is still reported through unlockedWeapon.
                    Save.upgrades.Add("auto_switch");
                    result.unlockedWeapon = "auto_switch";
                }
                if (result.missionId == MissionCatalog.Moon.id)
                {
                    // The pistol is re-granted whenever it's missing or was handed out during the fight.
                    if (!Save.HasWeapon("pistol") || BossArena.PistolGrantedThisFight)
                    {
                        Save.UnlockWeapon("pistol");
                        result.unlockedWeapon = "pistol";
                        BossArena.PistolGrantedThisFight = false;
                    }
                }
                if (result.missionId == MissionCatalog.Mower.id && !MowerRewards.Collected(Save))
                {
                    MowerRewards.Grant(Save, MissionCatalog.Mower.title);
                    result.unlockedWeapon = "blower";
                }

                // Credits go to both the spendable balance and the lifetime total.
                Save.credits += result.creditsEarned;
                Save.totalCreditsEarned += result.creditsEarned;

                // Mark any newly-unlocked missions; the next hub visit plays their globe animation.
                var cleared = MissionCatalog.Get(result.missionId);
                // Only a first clear sets a reveal; the field holds one id, so if several missions
                // require the cleared one, the last in MissionCatalog.All wins.
                if (firstClear && cleared != null)
                {
                    foreach (var m in MissionCatalog.All)
                        if (m.requires == cleared.id) Save.pendingUnlockReveal = m.id;
                }

                // Toast summarizing anything that just opened up.
                foreach (var m in MissionCatalog.SideB)
                {
                    if (secretBefore.Contains(m.id) || !MissionCatalog.IsUnlocked(m, Save)) continue;
                    PendingHubToast = "SECRET MISSION " + m.Code + " UNLOCKED: " + m.title
                        + " (" + m.location.Split(',')[0] + ")";
                }
                if (!deepSpaceBefore && MissionCatalog.DeepSpaceUnlocked(Save))
                    PendingHubToast = "DEEP SPACE UNLOCKED: missions 11B-15B are on the invasion globe's new DEEP SPACE map!";
                if (!mowerBefore && MissionCatalog.IsUnlocked(MissionCatalog.Mower, Save))
                    PendingHubToast = "MISSION " + MissionCatalog.Mower.Code + " UNLOCKED: something huge is waiting on the DEEP SPACE map...";
                // The else below gives the per-dungeon message only when this clear did not just
                // open the whole section.
                if (!dungeonBefore && MissionCatalog.DungeonUnlocked(Save))
                    PendingHubToast = "DEEPER SPACE UNLOCKED: a new section of the invasion globe leads down into the dark (Q/E or LB/RB on the globe)...";
                else if (MissionCatalog.IsDungeon(cleared) && firstClear)
                {
                    int di = MissionCatalog.Dungeon.IndexOf(cleared);
                    // If a next entry exists it is named; otherwise the cleared mission was the
                    // last. Example: with 5 dungeon missions, clearing index 4 gives 5, which is
                    // not below 5, so the conquered message appears.
                    PendingHubToast = di + 1 < MissionCatalog.Dungeon.Count
                        ? "DEEPER SPACE " + MissionCatalog.Dungeon[di + 1].Code + " UNLOCKED: " + MissionCatalog.Dungeon[di + 1].title
                        : "DEEPER SPACE CONQUERED! Every last human stronghold has fallen.";
                }
                // One save covers every change above.
                SaveGame();
            }
        }

        public void ReturnToHub()
        {
            if (Net.Net.IsRemoteClient) return; // host drives scene changes
            // Uses LoadScene, so the network and IsTransitioning checks still apply.
            LoadScene(HubScene, new Color(0.6f, 1f, 0.6f), 0.8f);
        }
    }
}
