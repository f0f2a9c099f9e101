/*
 * Builds a full-screen loading overlay once, keeps it inactive, and reuses it for each scene load.
 * Create makes a canvas with sort order 1001 and calls Build, which lays out the starfield,
 * planet, beam, UFO, texts and progress bar, then hides the canvas. Show fills in the title and
 * subtitle from MissionCatalog, or from the hub scene name, picks a tip, and resets the progress
 * and start time. While the screen is visible, Update moves the bar toward a target and animates
 * the UFO and beam. HideRoutine or HideImmediate then turn it off. The bar's target comes from an
 * AsyncOperation passed to Show or SetOperation, or from a timed ramp when there is none.
 */
using System;
using System.Collections;
using AlienGame.Missions;
using AlienGame.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>
    /// A full-screen overlay shown while a scene loads. It shows the target
    /// mission's name, a looping "warp" animation, a progress bar and a random
    /// gameplay tip, then fades off once the scene is live. It uses real-time
    /// intervals so time scale never matters.
    /// </summary>
    public class LoadingScreen : MonoBehaviour
    {
        // ---- tips rotated while loading --------------------------------

        static readonly string[] Tips =
        {
            "Stun a human before they reach the phone and the police never get called.",
            "Hypnotize the caller and wipe their memory to cancel the police!",
            "Throw props with the tractor beam to lure humans away from what you need.",
            "Sneak and stay out of the light. Watch the eye icon next to your energy bar.",
            "The dog's barking tells the humans where you are. Deal with the dog first.",
            "Cloaking drains energy fast. Use it to slip past, not to stand around.",
            "Holo Decoys make noise. Humans can't resist checking them out.",
            "In co-op, everyone has to stand in the beam to extract. Teamwork!",
            "Scoring: be quick, finish bonus objectives, and never get spotted for a Ghost rating.",
            "Spend Xeno Credits on gadgets in the shop and hats in the Wardrobe."
        };

        // ---- built UI ---------------------------------------------------

        Canvas canvas;
        /// <summary>
        /// Added in Build and used to fade the whole overlay; Show sets its alpha back to 1 after a
        /// previous fade.
        /// </summary>
        CanvasGroup group;
        Text title;
        Text sub;
        Text tip;
        Text percent;
        RectTransform ufo;
        RectTransform beam;
        RectTransform barFill;

        /// <summary>
        /// Displayed bar fill from 0 to 1; it only ever grows while the screen is shown, and Show
        /// resets it to 0.
        /// </summary>
        float progress;
        /// <summary>
        /// Unscaled time when Show ran; it drives the fake progress ramp and the minimum on-screen
        /// time in HideRoutine.
        /// </summary>
        float shownAt;
        /// <summary>
        /// Gates Update and HideRoutine; it is true from Show until either hide path clears it.
        /// </summary>
        bool visible;

        // ---- construction ----------------------------------------------

        /// <summary>Creates an (initially hidden) loading screen under the given parent.</summary>
        public static LoadingScreen Create(Transform parent)
        {
            // Only Create assigns canvas, so Build must run after it and never on a component
            // added some other way.
            Canvas c = UIFactory.CreateCanvas("LoadingScreen", 1001, parent);
            var screen = c.gameObject.AddComponent<LoadingScreen>();
            screen.canvas = c;
            screen.Build();
            return screen;
        }

        void Build()
        {
            // Alpha on this group fades every child, so HideRoutine does not need to touch each
            // image.
            group = canvas.gameObject.AddComponent<CanvasGroup>();

            // Background + starfield
            Image bg = UIFactory.Image("Bg", canvas.transform, new Color(0.02f, 0.02f, 0.07f, 1f));
            UIFactory.Stretch(bg.rectTransform);
            bg.raycastTarget = true; // soak input while loading

            // The fixed seed gives the same star layout on every build, independent of
            // UnityEngine.Random.
            var rnd = new System.Random(7);
            for (int i = 0; i < 90; i++)
            {
                Image star = UIFactory.Image("Star", bg.transform,
                    new Color(1f, 1f, 1f, 0.2f + (float)rnd.NextDouble() * 0.6f), UIFactory.CircleSprite);
                // Star size ranges from 2 to 6 pixels; alpha, set just above, ranges from 0.2 to
                // 0.8.
                float s = 2f + (float)rnd.NextDouble() * 4f;
                // Setting both anchors to the same random point places each star at a normalized
                // spot anywhere on the background.
                star.rectTransform.anchorMin = star.rectTransform.anchorMax =
                    new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble());
                star.rectTransform.sizeDelta = new Vector2(s, s);
            }

            // Planet below + atmosphere ring
            Image planet = UIFactory.Image("Planet", bg.transform, new Color(0.2f, 0.45f, 0.85f), UIFactory.CircleSprite);
            UIFactory.Place(planet.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, -900), new Vector2(2600, 1300));
            Image atmo = UIFactory.Image("Atmo", planet.transform, new Color(0.4f, 0.9f, 1f, 0.35f), UIFactory.RingSprite);
            UIFactory.Stretch(atmo.rectTransform, -30);

            // Tractor beam + ufo (the "warping" animation)
            beam = UIFactory.Image("Beam", bg.transform, new Color(0.5f, 1f, 0.6f, 0.25f), UIFactory.RoundSprite, true).rectTransform;
            // The top-centre pivot makes the beam hang down from its anchored position; Update
            // re-places it 80 units under the UFO every frame.
            UIFactory.Place(beam, new Vector2(0.5f, 0.5f), new Vector2(0, -60), new Vector2(170, 360), new Vector2(0.5f, 1f));

            // When Icons has no "tractor" sprite, the circle sprite is used instead.
            Sprite ufoSprite = Icons.Get("tractor");
            ufo = UIFactory.Image("Ufo", bg.transform, UnityEngine.Color.white,
                ufoSprite ? ufoSprite : UIFactory.CircleSprite).rectTransform;
            UIFactory.Place(ufo, new Vector2(0.5f, 0.5f), new Vector2(0, 120), new Vector2(260, 260));
            ufo.GetComponent<Image>().preserveAspect = true;

            // Text
            title = UIFactory.Text("Title", bg.transform, "LOADING", 72, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -150), new Vector2(1700, 100));

            sub = UIFactory.Text("Sub", bg.transform, "", 34, TextAnchor.MiddleCenter, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(sub.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -220), new Vector2(1600, 60));

            // Progress bar
            RectTransform barBg = UIFactory.Image("Bar", bg.transform, new Color(0, 0, 0, 0.6f), UIFactory.RoundSprite, true).rectTransform;
            UIFactory.Place(barBg, new Vector2(0.5f, 0.5f), new Vector2(0, -300), new Vector2(900, 30));
            // The fill is pinned to the bar's left edge with a 4-pixel inset; Update sets
            // anchorMax.x to the progress, so the anchors decide its width.
            barFill = UIFactory.Image("Fill", barBg, UIFactory.AlienGreen, UIFactory.RoundSprite, true).rectTransform;
            barFill.anchorMin = new Vector2(0, 0);
            barFill.anchorMax = new Vector2(0, 1);
            barFill.pivot = new Vector2(0, 0.5f);
            barFill.offsetMin = new Vector2(4, 4);
            barFill.offsetMax = new Vector2(-4, -4);

            percent = UIFactory.Text("Pct", bg.transform, "", 26, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(percent.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -345), new Vector2(400, 40));

            tip = UIFactory.Text("Tip", bg.transform, "", 30, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.55f));
            UIFactory.Place(tip.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 90), new Vector2(1600, 90));

            // The canvas starts inactive, so nothing is drawn and no input is blocked until Show.
            canvas.gameObject.SetActive(false);
        }

        // ---- lifecycle --------------------------------------------------

        AsyncOperation op;

        /// <summary>
        /// Shows the screen. Pass the scene's name so it can show that scene's
        /// mission. If an <paramref name="asyncOp"/> is supplied its real
        /// progress drives the bar; otherwise the bar simply animates up to
        /// "nearly full" over about two seconds.
        /// </summary>
        public void Show(string sceneName, AsyncOperation asyncOp = null)
        {
            // Passing null switches Update to the timed ramp; SetOperation can attach the real
            // operation later.
            op = asyncOp;
            MissionInfo mission = MissionCatalog.GetByScene(sceneName);
            if (mission != null)
            {
                title.text = "BEAMING DOWN TO " + mission.location.ToUpper();
                sub.text = "Mission " + mission.Code + ": " + mission.title;
            }
            else if (sceneName == "Hub_UFO")
            {
                title.text = "RETURNING TO THE MOTHERSHIP";
                sub.text = Net.Net.IsMultiplayer ? "Gathering the crew..." : "Prepare your next invasion";
            }
            else
            {
                title.text = "LOADING";
                sub.text = "";
            }
            // Range with int arguments excludes the upper bound, so any index from 0 to
            // Tips.Length-1 can be picked.
            tip.text = "TIP: " + Tips[UnityEngine.Random.Range(0, Tips.Length)];

            progress = 0f;
            shownAt = Time.unscaledTime;
            visible = true;
            group.alpha = 1f;
            canvas.gameObject.SetActive(true);
        }

        /// <summary>
        /// Lets a caller attach the load operation after Show has already put the screen up; Update
        /// reads it on the next frame.
        /// </summary>
        public void SetOperation(AsyncOperation asyncOp) { op = asyncOp; }

        /// <summary>Fades the screen away after a short hold (used once the scene is live).</summary>
        public IEnumerator HideRoutine()
        {
            // Does nothing if the screen was never shown or has already been hidden.
            if (!visible) yield break;

            // Make sure it reads as complete before fading.
            while (Time.unscaledTime - shownAt < 0.9f) yield return null;
            // Setting progress to 1 lets Update draw a full bar and 100% during the short hold
            // that follows.
            progress = 1f;
            yield return new WaitForSecondsRealtime(0.15f);

            // Fades alpha linearly over 0.25 s of real time; for example, at t = 0.125 the alpha
            // is 0.5.
            float t = 0f;
            while (t < 0.25f)
            {
                t += Time.unscaledDeltaTime;
                group.alpha = 1f - (t / 0.25f);
                yield return null;
            }
            // Clearing the operation keeps a finished load from driving the bar the next time the
            // screen is shown.
            visible = false;
            op = null;
            canvas.gameObject.SetActive(false);
        }

        /// <summary>Hides immediately.</summary>
        public void HideImmediate()
        {
            // Skips the minimum display time and the fade. A running HideRoutine would still set
            // visible and alpha when it resumes.
            visible = false;
            op = null;
            canvas.gameObject.SetActive(false);
        }

        void Update()
        {
            // Progress does not move while hidden. Show resets it, so no stale value carries over.
            if (!visible) return;
            float t = Time.unscaledTime;

            // Unity reports a scene load's progress as 0.9 until activation, so it is divided by
            // 0.9 and clamped: 0.45 becomes 0.5. Without an operation the ramp rises 0.45 per
            // second and stops at 0.92, which it reaches after about 2.04 s.
            float target = op != null
                ? Mathf.Clamp01(op.progress / 0.9f)
                : Mathf.Min(0.92f, (t - shownAt) * 0.45f);
            // MoveTowards limits the bar to 1.5 per second, and Max stops it from ever moving
            // backward. For example, if a newly attached operation reports less than the current
            // fill, the bar holds until the target passes it.
            progress = Mathf.Max(progress, Mathf.MoveTowards(progress, target, Time.unscaledDeltaTime * 1.5f));

            // A 2% minimum keeps a sliver of fill visible at 0%.
            barFill.anchorMax = new Vector2(Mathf.Max(0.02f, progress), 1f);
            percent.text = Mathf.RoundToInt(progress * 100f) + "%";

            // The bob-and-tilt is the "warping" animation.
            ufo.anchoredPosition = new Vector2(Mathf.Sin(t * 1.3f) * 30f, 120f + Mathf.Sin(t * 2.2f) * 14f);
            // Tilts the UFO up to 6 degrees each way on a frequency separate from the bob, so the
            // motion doesn't repeat in a simple loop.
            ufo.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(t * 1.7f) * 6f);
            // The beam follows the UFO's bob and stays 80 units below its centre.
            beam.anchoredPosition = new Vector2(ufo.anchoredPosition.x, ufo.anchoredPosition.y - 80f);
            var beamImage = beam.GetComponent<Image>();
            // Beam alpha pulses between 0.10 and 0.26; it is rewritten every frame, which
            // overrides the 0.25 alpha set in Build.
            beamImage.color = new Color(0.5f, 1f, 0.6f, 0.18f + Mathf.Sin(t * 5f) * 0.08f);
        }
    }
}
