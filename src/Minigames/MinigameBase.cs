/*
 * Provides the shared shell for mini-games: a single active instance, an overlay canvas with
 * title, instructions, status, timer and abort hint, and the lifecycle from open to outcome.
 * Launch or LaunchAs calls Open, which sets Active, takes input focus, holsters the player's
 * weapon, lowers the hands, draws the frame and then calls the subclass's Build. Update handles
 * abort input and the optional countdown, then passes unscaled frame time to Tick. Finish records
 * the result once and schedules Close, which restores the player, releases focus and Active,
 * destroys the object and only then reports the outcome to the callback.
 */
using System;
using AlienGame.Audio;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>Base class for action/puzzle mini-games. Instantiate, configure, and it opens itself.</summary>
    public abstract class MinigameBase : MonoBehaviour
    {
        /// <summary>
        /// Holds the one open mini-game; both launch paths refuse to open while it is set.
        /// </summary>
        public static MinigameBase Active { get; private set; }

        protected Canvas canvas;
        protected RectTransform panel;
        protected Text titleText;
        protected Text statusText;
        protected Text timerText;

        /// <summary>
        /// onDone receives the outcome in Close; finished stops input and ticking after the first
        /// Finish.
        /// </summary>
        Action<MinigameOutcome> onDone;
        bool finished;
        protected float timeLimit;  // 0 = no limit
        protected float timeLeft;

        public abstract string Title { get; }
        public virtual string Instructions => "";
        protected virtual Vector2 PanelSize => new Vector2(900f, 760f);
        protected virtual Color AccentColor => UIFactory.AlienGreen;
        protected virtual float DimAlpha => 0.55f;
        protected virtual float PanelAlpha => 0.97f;
        protected virtual Vector2 PanelAnchor => new Vector2(0.5f, 0.5f);
        protected virtual Vector2 PanelOffset => Vector2.zero;

        public void SetTitle(string text) { if (titleText) titleText.text = text; }

        /// <summary>
        /// Creates a fresh GameObject for the mini-game and opens it at once, returning null if one
        /// is already active.
        /// </summary>
        public static T Launch<T>(Action<MinigameOutcome> onDone) where T : MinigameBase
        {
            if (Active) return null;
            var go = new GameObject(typeof(T).Name);
            var mg = go.AddComponent<T>();
            mg.onDone = onDone;
            mg.Open();
            return mg;
        }

        /// <summary>Used by world interactables so failure outcomes stick to their state.</summary>
        public bool LaunchAs(Action<MinigameOutcome> done)
        {
            if (Active) return false;
            onDone = done;
            Open();
            return true;
        }

        void Open()
        {
            // Active is claimed before anything is built, so a second launch during Build is
            // refused.
            Active = this;
            Core.InputFocus.Push(this, false);
            // Shooting is for combat, not puzzles — holster so a stray mouse click can't end a mind-control attempt.
            var weapons = PlayerController.Instance ? PlayerController.Instance.GetComponent<AlienGame.Weapons.WeaponSystem>() : null;
            if (weapons) weapons.CancelCurrent();
            var hands = PlayerController.Instance ? PlayerController.Instance.GetComponentInChildren<AlienGame.Player.FirstPersonHands>() : null;
            if (hands) hands.SetLowered(true);
            canvas = UIFactory.CreateCanvas("MinigameCanvas", 60, transform);

            var dim = UIFactory.Image("Dim", canvas.transform, new Color(0f, 0.02f, 0.05f, DimAlpha));
            UIFactory.Stretch(dim.rectTransform);
            var border = UIFactory.Image("Border", canvas.transform, AccentColor * new Color(1, 1, 1, 0.6f), UIFactory.RoundSprite, true);
            // The border is 10 px larger than the panel, so 5 px of accent colour shows on each
            // side.
            UIFactory.Place(border.rectTransform, PanelAnchor, PanelOffset, PanelSize + new Vector2(10f, 10f));
            var p = UIFactory.Panel("Panel", canvas.transform, new Color(0.04f, 0.06f, 0.1f, PanelAlpha));
            panel = UIFactory.Place(p.rectTransform, PanelAnchor, PanelOffset, PanelSize);

            titleText = UIFactory.Text("Title", panel, Title, 44, TextAnchor.UpperCenter, AccentColor);
            titleText.fontStyle = FontStyle.Bold;
            UIFactory.Place(titleText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -20f),
                new Vector2(PanelSize.x - 40f, 60f), new Vector2(0.5f, 1f));

            var inst = UIFactory.Text("Instructions", panel, Instructions, 24, TextAnchor.UpperCenter,
                new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(inst.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -78f),
                new Vector2(PanelSize.x - 60f, 60f), new Vector2(0.5f, 1f));

            statusText = UIFactory.Text("Status", panel, "", 28, TextAnchor.LowerCenter, Color.white);
            UIFactory.Place(statusText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 56f),
                new Vector2(PanelSize.x - 40f, 40f), new Vector2(0.5f, 0f));

            timerText = UIFactory.Text("Timer", panel, "", 26, TextAnchor.UpperRight, UIFactory.Warning);
            UIFactory.Place(timerText.rectTransform, new Vector2(1f, 1f), new Vector2(-24f, -24f),
                new Vector2(200f, 40f), new Vector2(1f, 1f));

            var hint = UIFactory.Text("Hint", panel,
                Core.InputHints.Glyph(Core.HintAction.Back) + " Abort", 20, TextAnchor.LowerCenter, new Color(1, 1, 1, 0.6f));
            UIFactory.Place(hint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(400f, 30f), new Vector2(0.5f, 0f));

            AudioManager.PlayUI("minigame_open", 0.6f);
            // timeLeft is set before Build so Build can read it and again afterwards so a limit
            // Build assigns takes effect.
            timeLeft = timeLimit;
            Build();
            timeLeft = timeLimit;

            // With a gamepad connected the first button in the panel gets focus so the pad can
            // navigate right away.
            if (Gamepad.current != null)
            {
                var first = panel.GetComponentInChildren<Button>();
                if (first) EventSystem.current?.SetSelectedGameObject(first.gameObject);
            }
        }

        protected abstract void Build();
        protected virtual void Tick(float dt) { }

        void Update()
        {
            if (finished) return;
            // The cancel action or a right mouse click aborts, which closes without delay.
            if (Core.GameInput.UICancel.WasPressedThisFrame() ||
                (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame))
            { Finish(false, abort: true); return; }

            // Unscaled time keeps the countdown and Tick running even when Time.timeScale is zero.
            float dt = Time.unscaledDeltaTime;
            if (timeLimit > 0f)
            {
                timeLeft -= dt;
                // The remaining time is rounded up, so 9.2 s displays "10s" and turns the danger
                // colour below 10.
                timerText.text = $"{Mathf.CeilToInt(Mathf.Max(0f, timeLeft))}s";
                timerText.color = timeLeft < 10f ? UIFactory.Danger : UIFactory.Warning;
                // Returns so that Tick doesn't run on the frame the game times out.
                if (timeLeft <= 0f) { OnTimeout(); return; }
            }
            Tick(dt);
        }

        protected virtual void OnTimeout()
        {
            statusText.text = "<color=#FF6666>TIME'S UP!</color>";
            Finish(false);
        }

        protected void Finish(bool success, bool abort = false)
        {
            // Only the first call counts; later wins, losses or aborts are ignored.
            if (finished) return;
            finished = true;
            AudioManager.PlayUI(success ? "minigame_win" : abort ? "ui_back" : "minigame_fail", 0.7f);
            if (success) statusText.text = "<color=#7CFF8A>SUCCESS!</color>";
            // An abort closes at once, while a win and a loss wait 0.9 s and 1.2 s so their
            // message and sound can play.
            Invoke(nameof(Close), abort ? 0f : success ? 0.9f : 1.2f);
            // outcome resolved in Close after done
            resultSuccess = success;
            aborted = abort;
        }

        bool resultSuccess, aborted;

        void Close()
        {
            var hands = PlayerController.Instance ? PlayerController.Instance.GetComponentInChildren<AlienGame.Player.FirstPersonHands>() : null;
            if (hands) hands.SetLowered(false);
            // Focus and Active are released before the callback runs, so the callback can launch
            // another mini-game.
            Core.InputFocus.Pop(this);
            if (Active == this) Active = null;
            // The callback is copied before Destroy and invoked after it, with the outcome built
            // from the aborted and success flags.
            var cb = onDone;
            Destroy(gameObject);
            cb?.Invoke(aborted ? MinigameOutcome.Abort : resultSuccess ? MinigameOutcome.Success : MinigameOutcome.Fail);
        }

        void OnDestroy()
        {
            // Covers destruction that skips Close; after Close, Active no longer points here, so
            // focus isn't popped twice.
            if (Active == this) { Active = null; Core.InputFocus.Pop(this); }
        }

        // Helper for subclasses: a big tappable button.
        protected Button MakeButton(string name, RectTransform parent, Vector2 pos, Vector2 size, Color color, Action onClick)
        {
            // A button with an empty label and font size 30, centred on its parent and offset by
            // pos.
            var b = UIFactory.Button(name, parent, "", null, color, 30);
            UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f), pos, size);
            b.onClick.AddListener(() => onClick());
            return b;
        }
    }
}
