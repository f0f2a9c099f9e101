/*
 * Runs a timed burger-swap minigame on a 3x2 grid of patty buttons. Tick counts down a timer that
 * cycles the watcher through Away, Turning and Looking. SetWatch changes the state, resets the
 * timer and updates the watcher's text and eye. TrySwap turns a patty to goo when the watcher is
 * not Looking, and records a strike when he is. It ends in a win after six swaps or a loss after
 * three strikes. A selection ring follows whichever patty has UI focus, and TrySwap moves that
 * focus to the next unswapped patty after each swap.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Ron keeps turning away to stare at the customer. Move the selection over one of his six
    /// normal burgers (the FOCUSED one is the hotkey / gamepad target) and press confirm to replace
    /// it with a goo-burger while he looks away. A "!" warns that he is turning; swapping while he
    /// watches is a strike, and three strikes lose. Six swaps to win.
    /// </summary>
    public class BurgerSwapGame : MinigameBase
    {
        /// <summary>
        /// Grid size; the layout, the navigation links and the win count all assume six slots in
        /// two rows of three.
        /// </summary>
        const int Patties = 6;
        enum Watch { Away, Turning, Looking }
        /// <summary>
        /// Current phase of the Away → Turning → Looking → Away cycle. Only Looking makes a swap
        /// count as a strike, so Turning is still a safe moment to act.
        /// </summary>
        Watch watch;
        /// <summary>
        /// Seconds left in the current phase. Tick counts it down, and SetWatch reloads it on every
        /// phase change.
        /// </summary>
        float watchTimer;
        int swapped;
        int strikes;
        readonly int strikesAllowed = 3;

        Button[] patties;
        Image[] pattyImg;
        bool[] isGoo;
        Image ronFace;
        Image ronEye;
        Image strikeBg;
        Text ronText;
        Text countText;
        Image[] strikePips;
        RectTransform selRing;

        static readonly Color Beef = new Color(0.45f, 0.25f, 0.12f);
        static readonly Color Goo = new Color(0.35f, 1f, 0.35f);

        // Timing (min/max seconds a single away/looking window lasts).
        float awayMin = 2.6f, awayMax = 4.0f;
        /// <summary>
        /// Length of the Turning warning phase. Tick reads this, and the away and look ranges, at
        /// each phase change, so new values apply from the next window onward.
        /// </summary>
        float turnTime = 1.1f;
        float lookMin = 1.3f, lookMax = 2.0f;

        public override string Title => "GRILL HEIST";
        public override string Instructions =>
            "Swap the burgers (" + InputHints.Glyph(HintAction.Confirm) + ") while Ron looks away. When you see <color=#FFD040>!</color> stop - he's turning around!";
        protected override Color AccentColor => new Color(1f, 0.6f, 0.2f);

        /// <summary>
        /// Difficulty 2 and up shortens the away window to 2.1–3.2 s and the warning to 0.9 s;
        /// lower values keep the defaults. The first away window set in Build is a fixed 3.2 s
        /// either way.
        /// </summary>
        public void Configure(int difficulty)
        {
            if (difficulty >= 2)
            {
                awayMin = 2.1f; awayMax = 3.2f;   // less time in the open
                turnTime = 0.9f;                  // less warning
            }
        }

        protected override void Build()
        {
            // Ron (back view) and the watch indicator.
            ronFace = UIFactory.Image("Ron", panel, new Color(0.95f, 0.75f, 0.6f), UIFactory.CircleSprite);
            UIFactory.Place(ronFace.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-150, 170), new Vector2(120, 120));
            ronEye = UIFactory.Image("Eye", ronFace.transform, Color.black, UIFactory.CircleSprite);
            UIFactory.Place(ronEye.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 10), new Vector2(34, 34));
            ronText = UIFactory.Text("RonState", panel, "", 34, TextAnchor.MiddleLeft, Color.white);
            ronText.fontStyle = FontStyle.Bold;
            UIFactory.Place(ronText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(110, 170), new Vector2(380, 80));

            // The grill: six patty slots in a 3x2 grid, each a selectable button.
            var grill = UIFactory.Image("Grill", panel, new Color(0.15f, 0.15f, 0.17f), UIFactory.RoundSprite, true);
            UIFactory.Place(grill.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -50), new Vector2(620, 300));
            // Five decorative bars spaced 60 apart, from y = -120 to y = 120, across the grill.
            for (int g = 0; g < 5; g++) // faux grate bars
                UIFactory.Place(UIFactory.Image("Bar" + g, grill.transform, new Color(0.30f, 0.30f, 0.32f)).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(0, -120 + g * 60), new Vector2(580, 6));

            patties = new Button[Patties];
            pattyImg = new Image[Patties];
            isGoo = new bool[Patties];
            for (int i = 0; i < Patties; i++)
            {
                int idx = i;
                // Columns sit at x = -190, 0, 190. The top row (i < 3) sits at y = 20 and the
                // bottom row at y = -120, so index i is column i % 3, row i / 3.
                float x = -190 + (i % 3) * 190, y = -50 + (i < 3 ? 70 : -70);
                var b = MakeButton("Patty" + i, panel, new Vector2(x, y), new Vector2(140, 110),
                    Beef, () => TrySwap(idx));
                var img = b.GetComponent<Image>();
                img.sprite = UIFactory.CircleSprite;
                patties[i] = b;
                pattyImg[i] = img;
            }
            // Explicit 3x2 navigation.
            for (int i = 0; i < Patties; i++)
            {
                // Explicit mode with edge links left unset means navigation stops at the grid's
                // borders rather than wrapping or jumping to other controls.
                var nav = new Navigation { mode = Navigation.Mode.Explicit };
                int cx = i % 3, cy = i / 3;
                if (cx > 0) nav.selectOnLeft = patties[i - 1];
                if (cx < 2) nav.selectOnRight = patties[i + 1];
                if (cy > 0) nav.selectOnUp = patties[i - 3];
                if (cy < 1) nav.selectOnDown = patties[i + 3];
                patties[i].navigation = nav;
            }
            // Visible selection ring (UI selection needs a controller/key to move it; mouse also moves it).
            selRing = UIFactory.Image("Selection", panel, Color.white, UIFactory.RingSprite).rectTransform;
            selRing.sizeDelta = new Vector2(160, 160);

            countText = UIFactory.Text("Count", panel, "", 30, TextAnchor.MiddleLeft, Goo);
            UIFactory.Place(countText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-200, -250), new Vector2(360, 40));

            // Strike pips.
            strikePips = new Image[strikesAllowed];
            // One pip per allowed strike, starting faint at alpha 0.2. TrySwap makes each one
            // opaque as strikes accumulate.
            for (int i = 0; i < strikesAllowed; i++)
            {
                strikePips[i] = UIFactory.Image("Strike" + i, panel, new Color(1f, 0.3f, 0.3f, 0.2f), UIFactory.CircleSprite);
                UIFactory.Place(strikePips[i].rectTransform, new Vector2(0.5f, 0.5f),
                    new Vector2(140 + i * 50, -250), new Vector2(34, 34));
            }

            // Start focused on the first burger so hotkeys work immediately.
            EventSystem.current?.SetSelectedGameObject(patties[0].gameObject);
            // The opening away window is fixed at 3.2 s. Later windows use the random ranges.
            SetWatch(Watch.Away, 3.2f);
            UpdateCount();
        }

        /// <summary>
        /// Sets the phase and its duration together, then updates the watcher's text and eye. Only
        /// Looking shows the eye, and entering Turning plays the warning sound.
        /// </summary>
        void SetWatch(Watch w, float duration)
        {
            watch = w;
            watchTimer = duration;
            switch (w)
            {
                case Watch.Away:
                    ronText.text = "<color=#7CFF8A>Looking away...\nSWAP NOW!</color>";
                    ronEye.enabled = false;
                    break;
                case Watch.Turning:
                    ronText.text = "<color=#FFD040>!  He's turning...</color>";
                    ronEye.enabled = false;
                    AudioManager.PlayUI("ui_deny", 0.4f);
                    break;
                case Watch.Looking:
                    ronText.text = "<color=#FF6666>WATCHING!\nDon't touch!</color>";
                    ronEye.enabled = true;
                    break;
            }
        }

        /// <summary>
        /// Already-swapped patties are ignored outright, so pressing one never costs a strike, even
        /// while the watcher is looking.
        /// </summary>
        void TrySwap(int i)
        {
            if (isGoo[i]) return;
            if (watch == Watch.Looking)
            {
                // The pip at the current strike count lights before the count increases, so
                // strikes 1, 2 and 3 light pips 0, 1 and 2.
                strikePips[strikes].color = new Color(1f, 0.3f, 0.3f, 1f);
                strikes++;
                AudioManager.PlayUI("impact_soft", 0.8f);
                Rumble.Pulse(0.6f, 0.2f, 0.25f); // watch out!
                if (strikes >= strikesAllowed)
                {
                    statusText.text = "<color=#FF6666>\"HEY! What are you doing to my burgers?!\"</color>";
                    Finish(false);
                }
                else
                    statusText.text = "<color=#FFAA44>\"Huh? Did something move?\"</color>";
                return;
            }
            isGoo[i] = true;
            pattyImg[i].color = Goo;
            swapped++;
            AudioManager.PlayUI("pickup", 0.7f);
            Rumble.Pulse(0.2f, 0.4f, 0.08f);
            UpdateCount();
            // Six swaps means every patty is goo, so the focus search below always runs with at
            // least one unswapped patty left.
            if (swapped >= Patties) { Finish(true); return; }
            // Move the focus somewhere useful: next non-goo burger (hotkeys target the focus).
            for (int k = 1; k <= Patties; k++)
            {
                // Scans forward from the swapped patty, wrapping at six. For example, after
                // swapping 4 it tries 5, 0, 1 and so on, and focuses the first that is not goo.
                int n = (i + k) % Patties;
                if (!isGoo[n]) { EventSystem.current?.SetSelectedGameObject(patties[n].gameObject); break; }
            }
        }

        void UpdateCount()
        {
            countText.text = $"GOO-BURGERS {swapped}/{Patties}";
        }

        /// <summary>
        /// Advances the watch cycle when its timer runs out (at most one phase change per frame),
        /// then animates the watcher, the selection ring and the patties. Unswapped patties get
        /// their colour overwritten every frame with a heat flicker, phase-shifted by index. Goo
        /// patties are skipped, so their goo colour set in TrySwap stays.
        /// </summary>
        protected override void Tick(float dt)
        {
            watchTimer -= dt;
            if (watchTimer <= 0f)
            {
                // Away always leads to the fixed-length Turning phase, Turning to a random Looking
                // window, and Looking back to a random Away window.
                if (watch == Watch.Away) SetWatch(Watch.Turning, turnTime);
                else if (watch == Watch.Turning) SetWatch(Watch.Looking, Random.Range(lookMin, lookMax));
                else SetWatch(Watch.Away, Random.Range(awayMin, awayMax));
            }

            // Ron's face reacts.
            ronFace.color = watch == Watch.Looking ? new Color(1f, 0.55f, 0.5f)
                : watch == Watch.Turning ? new Color(1f, 0.85f, 0.45f)
                : new Color(0.55f, 0.4f, 0.3f);
            // While Turning, the face pulses by ±5% in scale as a visual warning. It rests at
            // normal size in the other phases.
            ronFace.rectTransform.localScale = Vector3.one * (watch == Watch.Turning ? 1f + Mathf.Sin(Time.unscaledTime * 30f) * 0.05f : 1f);

            // Selection ring: hide it when nothing in the grid is focused (e.g. the settings overlay is up).
            var sel = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // The ring shows only when the focused object is one of the patty buttons, which hides
            // it whenever focus is elsewhere.
            bool gridFocused = sel && System.Array.IndexOf(patties, sel.GetComponent<Button>()) >= 0;
            selRing.gameObject.SetActive(gridFocused);
            if (gridFocused)
            {
                // The ring and the patties are both children of panel, so copying the anchored
                // position centres the ring on the focused patty.
                selRing.anchoredPosition = ((RectTransform)sel.transform).anchoredPosition;
                selRing.GetComponent<Image>().color = watch == Watch.Looking ? UIFactory.Danger : Color.white;
            }

            // Gentle flicker on remaining patties to suggest heat.
            for (int i = 0; i < Patties; i++)
                if (!isGoo[i]) pattyImg[i].color = Color.Lerp(Beef, new Color(0.6f, 0.3f, 0.1f), 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f + i));
        }
    }
}
