/*
 * Runs a timed swapping minigame on a 3-by-2 grid of buttons. Pressing a patty turns it into a goo
 * burger unless the watcher is in the Looking state, where the press costs a strike instead. Build
 * creates the UI, sets up explicit grid navigation and starts the watch cycle with a fixed grace
 * period. Tick then advances the Away, Turning, Looking cycle and animates the face, the selection
 * ring and the unswapped patties. TrySwap alone changes swapped and strikes: it calls Finish(true)
 * once all six are swapped, or Finish(false) when strikes reach the allowance.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Grill heist: swap burgers for Pickle Burgers while Ron looks away.
    /// Freeze when the "!" warning shows, then move quickly after he stops.
    /// </summary>
    public class BurgerSwapGame : MinigameBase
    {
        const int Patties = 6;

        /// <summary>
        /// The cycle runs Away, then Turning, then Looking, then back to Away. Only Looking
        /// punishes a press, so swaps made during Turning still count.
        /// </summary>
        enum Watch { Away, Turning, Looking }
        Watch watch;
        /// <summary>
        /// Seconds left in the current watch state. Tick subtracts frame time and switches state
        /// when this reaches zero.
        /// </summary>
        float watchTimer;

        /// <summary>
        /// Read in Build to create one pip per allowed strike, and in TrySwap as the losing
        /// threshold.
        /// </summary>
        int strikesAllowed = 3;
        /// <summary>
        /// Each cycle draws the Away and Looking durations with Random.Range between these bounds.
        /// turnTime is the fixed length of the warning.
        /// </summary>
        float awayMin = 2.6f, awayMax = 4.0f;
        float turnTime = 1.1f;
        float lookMin = 1.3f, lookMax = 2.0f;

        int swapped, strikes;
        Button[] patties;
        Image[] pattyImg;
        /// <summary>
        /// True once a patty has been swapped. Such patties ignore presses and are skipped by the
        /// sizzle animation and by selection moves.
        /// </summary>
        bool[] isGoo;

        Image ronFace, ronEye, strikeBg;
        Text ronText, countText;
        Image[] strikePips;
        RectTransform selRing;

        static readonly Color Beef = new Color(0.45f, 0.25f, 0.12f);
        static readonly Color Goo = new Color(0.35f, 1f, 0.35f);

        public override string Title => "GRILL HEIST";
        public override string Instructions =>
            $"Swap the burgers ({InputHints.Glyph(HintAction.Confirm)}) while Ron looks away. " +
            $"When you see <color=#FFD040>!</color> stop - he's turning around!";
        protected override Color AccentColor => new Color(1f, 0.6f, 0.2f);

        /// <summary>
        /// Only difficulty 2 or higher changes anything: the away window becomes 2.1 to 3.2 s and
        /// the warning 0.9 s. SetWatch reads these values at each state change, so they take effect
        /// from the next transition after the call; the opening grace period stays fixed.
        /// </summary>
        public void Configure(int difficulty)
        {
            if (difficulty >= 2)
            {
                awayMin = 2.1f;
                awayMax = 3.2f;
                turnTime = 0.9f;
            }
        }

        protected override void Build()
        {
            // Ron's face + warning display
            ronFace = UIFactory.Image("Ron", panel, new Color(0.95f, 0.75f, 0.6f), UIFactory.CircleSprite);
            UIFactory.Place(ronFace.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-150f, 170f), new Vector2(120f, 120f));
            ronEye = UIFactory.Image("Eye", ronFace.transform, Color.black, UIFactory.CircleSprite);
            UIFactory.Place(ronEye.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(34f, 34f));
            ronText = UIFactory.Text("RonState", panel, "", 34, TextAnchor.MiddleLeft, Color.white);
            ronText.fontStyle = FontStyle.Bold;
            UIFactory.Place(ronText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(110f, 170f), new Vector2(380f, 80f));

            // The grill
            var grill = UIFactory.Image("Grill", panel, new Color(0.15f, 0.15f, 0.17f), UIFactory.RoundSprite, true);
            UIFactory.Place(grill.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -50f), new Vector2(620f, 300f));
            for (int i = 0; i < 5; i++) // grill bars
            {
                var bar = UIFactory.Image("Bar" + i, grill.transform, new Color(0.3f, 0.3f, 0.32f));
                UIFactory.Place(bar.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -120 + i * 60), new Vector2(580f, 6f));
            }

            patties = new Button[Patties];
            pattyImg = new Image[Patties];
            isGoo = new bool[Patties];
            for (int i = 0; i < Patties; i++)
            {
                int idx = i;
                // Columns sit at x -190, 0 and 190. The first three patties form the upper row at
                // y 20 and the rest the lower row at y -120; for example, i = 4 gives (0, -120).
                Vector2 pos = new Vector2(-190 + (i % 3) * 190, -50 + (i < 3 ? 70 : -70));
                // idx is copied per iteration so each listener captures its own index rather than
                // the shared loop variable.
                var btn = MakeButton("Patty" + i, panel, pos, new Vector2(140f, 110f), Beef, () => TrySwap(idx));
                var img = btn.GetComponent<Image>();
                img.sprite = UIFactory.CircleSprite;
                patties[i] = btn;
                pattyImg[i] = img;
            }
            // grid nav
            for (int i = 0; i < Patties; i++)
            {
                // Explicit navigation confines movement to the 3-by-2 grid; for example, i = 3
                // (column 0, row 1) gets only right and up links.
                var nav = new Navigation { mode = Navigation.Mode.Explicit };
                int col = i % 3, row = i / 3;
                if (col > 0) nav.selectOnLeft = patties[i - 1];
                if (col < 2) nav.selectOnRight = patties[i + 1];
                if (row > 0) nav.selectOnUp = patties[i - 3];
                if (row < 1) nav.selectOnDown = patties[i + 3];
                patties[i].navigation = nav;
            }
            selRing = UIFactory.Image("Selection", panel, Color.white, UIFactory.RingSprite).rectTransform;
            selRing.sizeDelta = new Vector2(160f, 160f);

            // counters
            countText = UIFactory.Text("Count", panel, "", 30, TextAnchor.MiddleLeft, Goo);
            UIFactory.Place(countText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-200f, -250f), new Vector2(360f, 40f));
            strikePips = new Image[strikesAllowed];
            for (int i = 0; i < strikesAllowed; i++)
            {
                strikePips[i] = UIFactory.Image("Strike" + i, panel, new Color(1f, 0.3f, 0.3f, 0.2f), UIFactory.CircleSprite);
                UIFactory.Place(strikePips[i].rectTransform, new Vector2(0.5f, 0.5f), new Vector2(140 + i * 50, -250f), new Vector2(34f, 34f));
            }

            // Gives controller input a starting selection. The null-conditional skips this when
            // there is no current EventSystem.
            EventSystem.current?.SetSelectedGameObject(patties[0].gameObject);
            SetWatch(Watch.Away, 3.2f);   // brief grace period to start
            UpdateCount();
        }

        /// <summary>
        /// Sets the state together with its full duration, then updates the label and the eye. The
        /// eye shows only while Looking, and entering Turning plays the warning sound.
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

        void TrySwap(int i)
        {
            // A press on an already swapped patty does nothing and costs no strike.
            if (isGoo[i]) return;
            if (watch == Watch.Looking)
            {
                // The pip is lit before the increment, so the first strike lights pip 0.
                strikePips[strikes].color = new Color(1f, 0.3f, 0.3f, 1f);
                strikes++;
                AudioManager.PlayUI("impact_soft", 0.8f);
                Rumble.Pulse(0.6f, 0.2f, 0.25f);
                if (strikes >= strikesAllowed)
                {
                    statusText.text = "<color=#FF6666>\"HEY! What are you doing to my burgers?!\"</color>";
                    Finish(false);
                }
                else
                {
                    statusText.text = "<color=#FFAA44>\"Huh? Did something move?\"</color>";
                }
                return;
            }
            isGoo[i] = true;
            pattyImg[i].color = Goo;
            swapped++;
            AudioManager.PlayUI("pickup", 0.7f);
            Rumble.Pulse(0.2f, 0.4f, 0.08f);
            UpdateCount();
            if (swapped >= Patties) Finish(true);
            else
            {
                // move selection to a new patty
                for (int k = 1; k <= Patties; k++)
                {
                    int next = (i + k) % Patties;
                    if (!isGoo[next]) { EventSystem.current?.SetSelectedGameObject(patties[next].gameObject); break; }
                }
            }
        }

        void UpdateCount()
        {
            countText.text = $"GOO-BURGERS {swapped}/{Patties}";
        }

        protected override void Tick(float dt)
        {
            // When the timer expires, the next state gets a fresh full duration; any time
            // overshooting zero is dropped rather than carried over.
            watchTimer -= dt;
            if (watchTimer <= 0f)
            {
                if (watch == Watch.Away) SetWatch(Watch.Turning, turnTime);
                else if (watch == Watch.Turning) SetWatch(Watch.Looking, Random.Range(lookMin, lookMax));
                else SetWatch(Watch.Away, Random.Range(awayMin, awayMax));
            }

            // Ron's face reacts
            ronFace.color = watch == Watch.Looking ? new Color(1f, 0.55f, 0.5f)
                          : watch == Watch.Turning ? new Color(1f, 0.85f, 0.45f) : new Color(0.55f, 0.4f, 0.3f);
            // Only during Turning does the face pulse, by up to 5 percent. It uses unscaled time,
            // so the wobble follows real time.
            ronFace.rectTransform.localScale = Vector3.one * (watch == Watch.Turning ? 1f + Mathf.Sin(Time.unscaledTime * 30f) * 0.05f : 1f);

            // selection ring
            var sel = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // A selected object without a Button yields null, which IndexOf never finds in
            // patties. The ring therefore hides for any selection other than a patty.
            bool isPatty = sel && System.Array.IndexOf(patties, sel.GetComponent<Button>()) >= 0;
            selRing.gameObject.SetActive(isPatty);
            if (isPatty)
            {
                selRing.anchoredPosition = ((RectTransform)sel.transform).anchoredPosition;
                // The ring turns to the danger colour while Looking, signalling that a press now
                // costs a strike.
                selRing.GetComponent<Image>().color = watch == Watch.Looking ? UIFactory.Danger : Color.white;
            }

            // raw burgers sizzle animation
            for (int i = 0; i < Patties; i++)
            {
                // Unswapped patties oscillate between the base colour and a lighter brown, and
                // adding i offsets each patty's phase so they do not pulse in unison. Swapped
                // patties keep the Goo colour set in TrySwap.
                if (!isGoo[i])
                    pattyImg[i].color = Color.Lerp(Beef, new Color(0.6f, 0.3f, 0.1f), 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f + i));
            }
        }
    }
}
