/*
 * Pauses the mission on the pause input and shows a menu built for solo, host or client. Pause
 * saves Time.timeScale, freezes time and audio only when the game is not multiplayer, pushes input
 * focus and builds the main panel. The Crew, Friends and Settings screens hide that panel, and
 * their close callbacks clear their field and rebuild it. While any of those screens is open,
 * Update does not resume the game. Resume restores time and audio, destroys every panel and pops
 * the focus that Pause pushed. IsPaused is static, so other code can read it without a reference.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Minigames;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.UI
{
    /// <summary>Escape / Start pauses the mission (Minecraft-style): resume, settings, return to title (or the lobby, co-op).</summary>
    public class PauseMenu : MonoBehaviour
    {
        public static bool IsPaused { get; private set; }
        public static PauseMenu Instance { get; private set; }

        /// <summary>
        /// Lets other code close the menu; it also tears down any open sub-screen.
        /// </summary>
        public void ResumeFromOutside() { Resume(); }

        void Awake() => Instance = this;

        Canvas canvas;
        GameObject panelRoot;
        SettingsMenu settings;
        CrewPanel crew;
        FriendsScreen friends;
        float prevTimeScale = 1f;

        void Start()
        {
            canvas = UIFactory.CreateCanvas("PauseCanvas", 80, transform);
            canvas.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            // Safety net for scene changes, so the next scene never starts paused.
            if (IsPaused) { Time.timeScale = 1f; IsPaused = false; AudioListener.pause = false; }
        }

        /// <summary>
        /// Pausing needs player focus and no active minigame, and it is blocked while already
        /// paused.
        /// </summary>
        void Update()
        {
            if (!IsPaused)
            {
                if (GameInput.Pause.WasPressedThisFrame() && InputFocus.PlayerHasFocus
                    && MinigameBase.Active == null)
                    Pause();
            }
            else if (settings == null && crew == null && friends == null)
            {
                // Cancel or gamepad Start resumes, but only from the main panel; sub-screens
                // handle their own closing.
                if (GameInput.UICancel.WasPressedThisFrame() || (Gamepad.current?.startButton.wasPressedThisFrame ?? false))
                    Resume();
            }
        }

        void Pause()
        {
            IsPaused = true;
            // Kept so Resume can restore a slowed or sped-up time scale rather than forcing 1.
            prevTimeScale = Time.timeScale;
            // Co-op never really pauses: freezing one player would desync the crew, so games keep
            // running, but the mouse comes free so you can reach the menu.
            if (!Net.Net.IsMultiplayer) { Time.timeScale = 0f; AudioListener.pause = true; }
            InputFocus.Push(this, false);     // freeze the world; mouse comes free for the menu
            canvas.gameObject.SetActive(true);
            BuildMain();
        }

        /// <summary>
        /// Rebuilds the panel from scratch on each call, because host status, player count and
        /// mission stats can change while paused.
        /// </summary>
        void BuildMain()
        {
            if (panelRoot) Destroy(panelRoot);
            var dim = UIFactory.Image("Dim", canvas.transform, new Color(0.01f, 0f, 0.05f, 0.70f));
            UIFactory.Stretch(dim.rectTransform);
            dim.raycastTarget = true;
            panelRoot = dim.gameObject;

            var title = UIFactory.Text("Title", dim.transform, "PAUSED", 80, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 300), new Vector2(800, 120));

            var mission = MissionController.Instance;
            bool host = Net.Net.IsServer;
            bool coop = Net.Net.IsMultiplayer;

            string exit = coop ? (host ? "END CO-OP SESSION" : "LEAVE GAME") : "MAIN MENU";
            // Resumes first so time scale, audio and input focus are restored before leaving the
            // scene.
            System.Action go = () => { Resume(); GameManager.Instance.LeaveToTitle(); };

            // Built from what applies, so the same list serves solo, host and client.
            var labels  = new List<string>();
            var actions = new List<System.Action>();
            labels.Add("RESUME");                 actions.Add(Resume);
            if (coop) { labels.Add("CREW  (MUTE / KICK / ADD FRIEND)"); actions.Add(OpenCrew); }
            labels.Add("FRIENDS & INVITES");      actions.Add(OpenFriends);
            labels.Add("SETTINGS");                actions.Add(OpenSettings);
            if (mission && host)
            {
                // Restart and abort appear only for the host and only during a mission.
                labels.Add("RESTART MISSION");     actions.Add(() => { Resume(); mission.Retry();        });
                labels.Add("ABORT TO MOTHERSHIP"); actions.Add(() => { Resume(); GameManager.Instance.ReturnToHub(); });
            }
            labels.Add(exit);                      actions.Add(go);

            string[] labelsArr = labels.ToArray();
            var actionsArr = actions.ToArray();

            // In co-op, show the lobby code and how many players are aboard.
            if (coop)
            {
                string code = NetGame.CurrentCode;
                string line = $"CO-OP {(string.IsNullOrEmpty(code) ? "" : "CODE: " + code)}   -   {Net.Net.Players.Count} aliens aboard   -   game keeps running while paused";
                UIFactory.Place(UIFactory.Text("Code", dim.transform, line, 26, TextAnchor.MiddleCenter,
                    UIFactory.Warning).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 220), new Vector2(1400, 40));
            }

            Button first = null;
            // Tightens spacing for longer lists: a host in a mission with co-op has 7 buttons at a
            // 74-unit pitch, from y=160 down to -284.
            float gap = labelsArr.Length > 5 ? 74f : 90f;
            for (int i = 0; i < labelsArr.Length; i++)
            {
                var b = UIFactory.Button(labelsArr[i], dim.transform, labelsArr[i], actionsArr[i], new Color(0.15f, 0.2f, 0.35f, 0.95f), 30);
                // Button height is the pitch minus 14, which gives 76 or 60 units.
                UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f), new Vector2(0, 160 - i * gap), new Vector2(620, gap - 14));
                if (first == null) first = b;
            }

            if (mission)
            {
                var info = UIFactory.Text("Info", dim.transform,
                    $"Time {FormatTime(mission.ElapsedTime)}   -   Spotted {(AlertManager.Instance ? AlertManager.Instance.TimesSpotted : 0)}x   -   Stuns {mission.StunsUsed}",
                    24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.7f));
                UIFactory.Place(info.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 80), new Vector2(1000, 40));
            }

            // RESUME is always added first, so gamepad and keyboard navigation start on it.
            EventSystem.current?.SetSelectedGameObject(first.gameObject);
        }

        /// <summary>
        /// Whole minutes and zero-padded seconds, for example 125.7 s gives "2:05".
        /// </summary>
        public static string FormatTime(float s) => $"{(int)(s / 60)}:{(int)(s % 60):00}";

        void OpenSettings()
        {
            // Hides the panel instead of destroying it, and the close callback's BuildMain
            // destroys it and builds a fresh one.
            panelRoot.SetActive(false);
            settings = SettingsMenu.Open(canvas.transform, () => { settings = null; BuildMain(); });
        }

        void OpenCrew()
        {
            panelRoot.SetActive(false);
            crew = CrewPanel.Open(canvas.transform, () => { crew = null; BuildMain(); });
        }

        void OpenFriends()
        {
            panelRoot.SetActive(false);
            friends = FriendsScreen.Open(canvas.transform, () => { friends = null; BuildMain(); });
        }

        void Resume()
        {
            // Guard so a second call does not restore time again or pop input focus twice.
            if (!IsPaused) return;
            IsPaused = false;
            // Falls back to 1 when the saved scale was 0, so resuming never leaves the world
            // frozen.
            Time.timeScale = prevTimeScale <= 0f ? 1f : prevTimeScale;
            AudioListener.pause = false;
            if (panelRoot) Destroy(panelRoot);
            if (settings) Destroy(settings.gameObject);
            if (crew) Destroy(crew.gameObject);
            if (friends) Destroy(friends.gameObject);
            crew = null; friends = null;

            canvas.gameObject.SetActive(false);
            InputFocus.Pop(this);
        }
    }
}
