using System;
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.Missions.Endless
{
    /// <summary>
    /// The between-floor reward, built like PauseMenu: a screen-space canvas in code, three
    /// big buttons with gamepad focus already placed, and an auto-pick so a player who never
    /// opens the menu still gets something. Created/destroyed with the run.
    /// </summary>
    public class EndlessPerkPicker : MonoBehaviour
    {
        /// <summary>
        /// Compared against Time.unscaledTime, so the countdown keeps running even when
        /// Time.timeScale is 0.
        /// </summary>
        public const float AutoPickSeconds = 15f;

        public static EndlessPerkPicker Current { get; private set; }

        List<EndlessFloors.Perk> perks;
        Action<EndlessFloors.Perk> onPick;
        Text countdown;
        float shownAt;
        bool done;

        public static EndlessPerkPicker Show(List<EndlessFloors.Perk> offer, Action<EndlessFloors.Perk> onPick)
        {
            // Destroy is deferred. The old picker's OnDestroy runs after Current already points at
            // the new one, and its Current == this check keeps it from clearing the new picker.
            if (Current) Destroy(Current.gameObject);
            var go = new GameObject("EndlessPerkPicker");
            var p = go.AddComponent<EndlessPerkPicker>();
            p.perks = offer;
            p.onPick = onPick;
            p.Build();
            Current = p;
            return p;
        }

        void Build()
        {
            shownAt = Time.unscaledTime;
            // Focus pushed up front, not only from Update: a gamepad D-pad press or shoulder
            // bump landing in the one-frame gap between build and Update would otherwise drive
            // the dungeon crawl / ride picker underneath while the player is choosing (1.8.7).
            InputFocus.Push(this, false);
            UIFactory.EnsureEventSystem();
            var canvas = UIFactory.CreateCanvas("PerkCanvas", 40, transform);

            UIFactory.Stretch(UIFactory.Image("Dim", canvas.transform, new Color(0f, 0f, 0f, 0.55f)).rectTransform);
            var title = UIFactory.Text("Title", canvas.transform, "CHOOSE A PERK", 58, TextAnchor.MiddleCenter, UIFactory.AlienCyan);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 250), new Vector2(1200, 80));
            UIFactory.Place(UIFactory.Text("Sub", canvas.transform,
                "It lasts for the rest of this run, and perks stack.", 26,
                TextAnchor.MiddleCenter, new Color(0.85f, 0.9f, 1f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 195), new Vector2(1200, 40));

            Button first = null;
            // Each button uses its own loop-local perk. A lambda capturing i would see perks.Count
            // by the time it runs.
            for (int i = 0; i < perks.Count; i++)
            {
                var perk = perks[i];
                var b = UIFactory.Button("Perk_" + perk.id, canvas.transform,
                    $"<b>{perk.name}</b>\n\n<size=24>{perk.desc}</size>", () => Pick(perk),
                    new Color(perk.color.r * 0.25f, perk.color.g * 0.25f, perk.color.b * 0.3f, 0.95f), 32);
                // The (i - 1) * 420 offset centres three buttons at x = -420, 0 and 420. A fourth
                // would sit at 840, off to the right.
                UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f),
                    new Vector2((i - 1) * 420f, -10), new Vector2(380, 280));
                // A per-perk colour stripe so the three options read at a glance.
                var stripe = UIFactory.Image("Stripe", b.transform, perk.color);
                UIFactory.Place(stripe.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -6), new Vector2(340, 8), new Vector2(0.5f, 1f));
                stripe.raycastTarget = false;
                if (!first) first = b;
            }

            countdown = UIFactory.Text("Countdown", canvas.transform, "", 24, TextAnchor.MiddleCenter,
                new Color(1f, 1f, 1f, 0.7f));
            UIFactory.Place(countdown.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -200), new Vector2(1000, 40));

            // Gamepad focus starts on the first perk, so a D-pad press moves between buttons
            // straight away.
            if (first) EventSystem.current?.SetSelectedGameObject(first.gameObject);
            AlienGame.Audio.AudioManager.PlayUI("minigame_open", 0.7f);
        }

        void Update()
        {
            if (done) return;
            var mc = MissionController.Instance;
            if (mc && mc.Ended) { Close(); return; }     // the run died under the menu: just go away
            float left = AutoPickSeconds - (Time.unscaledTime - shownAt);
            // Update, the auto-pick and PickIndex all index perks, so the offer must hold at least
            // one perk.
            countdown.text = $"Picking {perks[0].name} for you in {Mathf.CeilToInt(Mathf.Max(0f, left))}s";
            if (left <= 0f) Pick(perks[0]);
        }

        public void Pick(EndlessFloors.Perk perk)
        {
            if (done) return;                            // a double-tap mustn't pick twice
            AlienGame.Audio.AudioManager.PlayUI("purchase", 0.8f);
            // Close runs in finally, so focus is popped and the menu goes away even if onPick
            // throws. The exception still propagates.
            try { onPick?.Invoke(perk); }
            finally { Close(); }
        }

        /// <summary>
        /// An out-of-range index picks the first or last perk. With an empty list the clamp returns
        /// -1 and indexing throws.
        /// </summary>
        public void PickIndex(int n) => Pick(perks[Mathf.Clamp(n, 0, perks.Count - 1)]);

        void Close()
        {
            if (done) return;
            // done is set before Pop and Destroy, so the OnDestroy that follows doesn't pop focus
            // a second time.
            done = true;
            InputFocus.Pop(this);
            if (Current == this) Current = null;
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Covers destruction that didn't come through Close, such as Show replacing this
            // picker or a scene unload. Focus is still popped exactly once.
            if (!done) { done = true; InputFocus.Pop(this); }
            if (Current == this) Current = null;
        }
    }
}
