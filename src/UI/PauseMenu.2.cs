/*
 * Shows and runs the pause overlay. Update watches input each frame and calls Pause or Resume.
 * Pause saves the time scale, freezes time and audio only outside multiplayer, takes input focus
 * and builds the main panel. OpenSettings hides that panel and has it rebuilt when the settings
 * menu closes. Resume restores the saved state and gives input focus back.
 */
using System;
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Minigames;
using AlienGame.Missions;
using AlienGame.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

#pragma warning disable CS0618

namespace AlienGame.UI
{
    /// <summary>
    /// Pause overlay. Solo: stops time and sound, releases mouse, offers resume / settings /
    /// restart-mission / abort / main menu. Multiplayer: the game keeps running, only the
    /// host may restart or abort the mission, the leave option ends the session for the
    /// host and leaves it for a client, and an on-screen note reminds that the game is not paused.
    /// </summary>
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// Static, so other code can read the pause state without a reference to this component.
        /// </summary>
        public static bool IsPaused { get; private set; }

        private Canvas canvas;
        private GameObject panelRoot;
        private SettingsMenu settings;
        /// <summary>
        /// Time scale from before pausing; Resume restores it.
        /// </summary>
        private float prevTimeScale = 1f;

        private void Start()
        {
            canvas = UIFactory.CreateCanvas("PauseCanvas", 80, transform);
            // Hidden until Pause turns it on.
            canvas.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // If this object is destroyed while paused, time and audio are restored so the game is
            // not left frozen. Time scale is set to 1 rather than the saved value, and input focus
            // is not popped here.
            if (IsPaused)
            {
                Time.timeScale = 1f;
                IsPaused = false;
                AudioListener.pause = false;
            }
        }

        private void Update()
        {
            // Pausing needs player focus and no active minigame. Resuming waits while settings is
            // open, so a cancel press inside settings does not close the whole menu.
            if (!IsPaused && GameInput.Pause.WasPressedThisFrame()
                && InputFocus.PlayerHasFocus && MinigameBase.Active == null)
                Pause();
            else if (IsPaused && settings == null
                     && (GameInput.UICancel.WasPressedThisFrame()
                         || (Gamepad.current?.startButton.wasPressedThisFrame ?? false)))
                Resume();
        }

        private void Pause()
        {
            IsPaused = true;
            // Saved in multiplayer too, although the time scale is not changed there.
            prevTimeScale = Time.timeScale;
            if (!Net.Net.IsMultiplayer)
            {
                Time.timeScale = 0f;
                AudioListener.pause = true;     // quiet everything
            }
            // Frees the cursor so the menu can be used with the mouse.
            InputFocus.Push(this, keepCursorLocked: false);
            canvas.gameObject.SetActive(true);
            BuildMain();
        }

        private void BuildMain()
        {
            // Called again when settings closes, so the old panel is destroyed first to avoid
            // stacking duplicate panels.
            if (panelRoot) Destroy(panelRoot);

            var dim = UIFactory.Image("Dim", canvas.transform,
                new Color(0.01f, 0f, 0.05f, 0.7f));
            UIFactory.Stretch(dim.rectTransform);
            // Lets the dim layer catch clicks meant for the UI behind it.
            dim.raycastTarget = true;
            panelRoot = dim.gameObject;

            var title = UIFactory.Text("Title", dim.transform, "PAUSED", 80,
                TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 0.5f),
                new Vector2(0f, 300f), new Vector2(800f, 120f));

            var mission = MissionController.Instance;
            bool host  = Net.Net.IsServer;
            bool multi = Net.Net.IsMultiplayer;

            string[] labels;
            Action[] actions;
            string leaveLabel = multi ? (host ? "END CO-OP SESSION" : "LEAVE GAME") : "MAIN MENU";
            Action leaveAction = () => { Resume(); GameManager.Instance.LeaveToTitle(); };

            // The labels and actions arrays are paired by index in the loop below, so both must
            // keep the same length and order.
            if (mission && host)
            {
                // Solo, or host of a co-op crew: can restart / abort the level.
                labels  = new[] { "RESUME", "SETTINGS", "RESTART MISSION", "ABORT TO MOTHERSHIP", leaveLabel };
                actions = new Action[]
                {
                    Resume,
                    OpenSettings,
                    () => { Resume(); mission.Retry(); },
                    () => { Resume(); GameManager.Instance.ReturnToHub(); },
                    leaveAction
                };
            }
            else
            {
                labels  = new[] { "RESUME", "SETTINGS", leaveLabel };
                actions = new Action[] { Resume, OpenSettings, leaveAction };
            }

            if (multi)
            {
                // An empty or null code leaves just "CO-OP" before the player count.
                string code = NetGame.CurrentCode;
                var note = UIFactory.Text("Code", dim.transform,
                    $"CO-OP {(string.IsNullOrEmpty(code) ? "" : "CODE: " + code)}   -   "
                    + $"{Net.Net.Players.Count} aliens aboard   -   game keeps running while paused",
                    26, TextAnchor.MiddleCenter, UIFactory.Warning);
                UIFactory.Place(note.rectTransform, new Vector2(0.5f, 0.5f),
                    new Vector2(0f, 220f), new Vector2(1400f, 40f));
            }

            Button first = null;
            // Buttons are stacked 90 units apart, starting 150 above centre. With five buttons
            // they sit at 150, 60, -30, -120 and -210.
            for (int i = 0; i < labels.Length; i++)
            {
                var b = UIFactory.Button(labels[i], dim.transform, labels[i],
                    actions[i], new Color(0.15f, 0.2f, 0.35f, 0.95f));
                UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f),
                    new Vector2(0f, 150f - i * 90f), new Vector2(520f, 72f));
                // The first button gets the selection below, so keyboard and gamepad navigation
                // has a starting point.
                if (first == null) first = b;
            }

            if (mission != null)
            {
                var stats = UIFactory.Text("Info", dim.transform,
                    $"Time {FormatTime(mission.ElapsedTime)}   -   Spotted {(AlertManager.Instance ? AlertManager.Instance.TimesSpotted : 0)}x   -   Stuns {mission.StunsUsed}",
                    24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.7f));
                // Anchored to the bottom centre rather than the middle.
                UIFactory.Place(stats.rectTransform, new Vector2(0.5f, 0f),
                    new Vector2(0f, 80f), new Vector2(1000f, 40f));
            }

            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(first.gameObject);
        }

        /// <summary>
        /// Minutes and seconds, each truncated. For example, 125.7 gives 2 and 5, shown as "2:05".
        /// </summary>
        public static string FormatTime(float s)
            => $"{(int)(s / 60)}:{(int)(s % 60):00}";

        private void OpenSettings()
        {
            // The panel is only hidden. The close callback clears settings, so Update can resume
            // again, and calls BuildMain, which destroys this panel.
            panelRoot.SetActive(false);
            settings = SettingsMenu.Open(canvas.transform, () =>
            {
                settings = null;
                BuildMain();
            });
        }

        private void Resume()
        {
            // Menu actions call Resume before other steps, and this guard makes repeated calls do
            // nothing.
            if (!IsPaused) return;
            IsPaused = false;
            // A saved scale of 0 or less would leave the game frozen, so it falls back to 1.
            Time.timeScale = prevTimeScale <= 0f ? 1f : prevTimeScale;
            AudioListener.pause = false;
            if (panelRoot) Destroy(panelRoot);
            // Also closes a settings menu that is still open.
            if (settings) Destroy(settings.gameObject);
            canvas.gameObject.SetActive(false);
            InputFocus.Pop(this);
        }
    }
}
