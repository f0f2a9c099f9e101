/*
 * Drives a full-screen overlay for scene loads, built once by Create and left hidden. Show sets
 * the title, subtitle and tip from the scene name and makes it visible. While visible, Update
 * moves the progress bar and animates the UFO and beam. The bar follows an AsyncOperation, which
 * can be passed to Show or attached later with SetOperation; without one it uses a time-based
 * estimate. The caller runs HideRoutine as a coroutine to enforce a minimum display time, fill the
 * bar and fade out, or calls HideImmediate to skip all of that. All timing is unscaled, so it runs
 * the same while time is paused.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Missions;

namespace AlienGame.UI
{
    /// <summary>
    /// Themed full-screen loading screen: starfield, planet and green tractor beam, a UFO that bobs while you
    /// wait, a progress bar, and a random tip. Shows during scene loads (hub<->mission beam down).
    /// </summary>
    public class LoadingScreen : MonoBehaviour
    {
        /// <summary>
        /// Show picks one at random with equal chance.
        /// </summary>
        private static readonly string[] Tips =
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
        private Canvas canvas;
        private CanvasGroup group;
        private Text title, sub, tip, percent;
        private RectTransform ufo, beam, barFill;
        /// <summary>
        /// Reset to 0 by Show; Update never lets it decrease.
        /// </summary>
        private float progress;
        /// <summary>
        /// Unscaled time of the last Show; used for the minimum display time and for the estimated
        /// progress.
        /// </summary>
        private float shownAt;
        /// <summary>
        /// Gates Update and HideRoutine; only Show sets it to true.
        /// </summary>
        private bool visible;
        private AsyncOperation op;

        /// <summary>
        /// Returns a fully built screen that stays hidden until Show.
        /// </summary>
        public static LoadingScreen Create(Transform parent)
        {
            var canvas = UIFactory.CreateCanvas("LoadingScreen", 1001, parent);
            var ls = canvas.gameObject.AddComponent<LoadingScreen>();
            ls.canvas = canvas;
            ls.Build();
            return ls;
        }

        private void Build()
        {
            // HideRoutine fades the whole screen through this group's alpha.
            group = canvas.gameObject.AddComponent<CanvasGroup>();
            var root = UIFactory.Image("Bg", canvas.transform, new Color(0.02f, 0.02f, 0.07f, 1f));
            UIFactory.Stretch(root.rectTransform);
            // The opaque background catches pointer raycasts across the whole screen.
            root.raycastTarget = true;

            // starfield
            var rnd = new System.Random(7);
            // The fixed seed makes the 90 stars land in the same places every time.
            for (int i = 0; i < 90; i++)
            {
                // Star alpha ranges from 0.2 to 0.8 and size from 2 to 6.
                var s = UIFactory.Image("Star", root.transform, new Color(1, 1, 1, 0.2f + (float)rnd.NextDouble() * 0.6f), UIFactory.CircleSprite);
                float sz = 2f + (float)rnd.NextDouble() * 4f;
                s.rectTransform.anchorMin = s.rectTransform.anchorMax = new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble());
                s.rectTransform.sizeDelta = new Vector2(sz, sz);
            }

            // planet horizon
            var planet = UIFactory.Image("Planet", root.transform, new Color(0.2f, 0.45f, 0.85f, 1f), UIFactory.CircleSprite);
            UIFactory.Place(planet.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, -900f), new Vector2(2600, 1300f));
            UIFactory.Stretch(UIFactory.Image("Atmo", planet.transform, new Color(0.4f, 0.9f, 1f, 0.35f), UIFactory.RingSprite).rectTransform, -30f);

            // tractor beam cone
            var beamImg = UIFactory.Image("Beam", root.transform, new Color(0.5f, 1f, 0.6f, 0.25f), UIFactory.RoundSprite, true);
            beam = beamImg.rectTransform;
            // This is only the starting position; Update moves the beam 80 below the UFO every
            // frame.
            UIFactory.Place(beam, new Vector2(0.5f, 0.5f), new Vector2(0, -60f), new Vector2(170f, 360f), new Vector2(0.5f, 1f));

            // UFO
            var ufoSprite = Icons.Get("tractor");
            // Falls back to the circle sprite when the icon lookup returns nothing.
            ufo = UIFactory.Image("Ufo", root.transform, Color.white, ufoSprite ? ufoSprite : UIFactory.CircleSprite).rectTransform;
            UIFactory.Place(ufo, new Vector2(0.5f, 0.5f), new Vector2(0, 120f), new Vector2(260f, 260f));
            ufo.GetComponent<Image>().preserveAspect = true;

            title = UIFactory.Text("Title", root.transform, "LOADING", 72, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -150f), new Vector2(1700f, 100f));
            sub = UIFactory.Text("Sub", root.transform, "", 34, TextAnchor.MiddleCenter, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(sub.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -220f), new Vector2(1600f, 60f));

            // progress bar
            var barBg = UIFactory.Image("Bar", root.transform, new Color(0, 0, 0, 0.6f), UIFactory.RoundSprite, true);
            UIFactory.Place(barBg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -300f), new Vector2(900f, 30f));
            var fill = UIFactory.Image("Fill", barBg.rectTransform, UIFactory.AlienGreen, UIFactory.RoundSprite, true);
            barFill = fill.rectTransform;
            // The fill is anchored at the left edge and inset 4 on every side; Update sets its
            // width through anchorMax.x.
            barFill.anchorMin = new Vector2(0f, 0f); barFill.anchorMax = new Vector2(0f, 1f);
            barFill.pivot = new Vector2(0f, 0.5f);
            barFill.offsetMin = new Vector2(4, 4); barFill.offsetMax = new Vector2(-4, -4);
            percent = UIFactory.Text("Pct", root.transform, "", 26, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(percent.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -345f), new Vector2(400f, 40f));

            tip = UIFactory.Text("Tip", root.transform, "", 30, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.55f));
            UIFactory.Place(tip.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 90f), new Vector2(1600f, 90f));

            canvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// A mission scene names its location and code, the hub scene gets the mothership text, and
        /// any other scene gets plain LOADING.
        /// </summary>
        public void Show(string sceneName, AsyncOperation asyncOp = null)
        {
            op = asyncOp;
            var mi = MissionCatalog.GetByScene(sceneName);
            if (mi != null) { title.text = "BEAMING DOWN TO " + mi.location.ToUpper(); sub.text = "Mission " + mi.Code + ": " + mi.title; }
            else if (sceneName == "Hub_UFO") { title.text = "RETURNING TO THE MOTHERSHIP"; sub.text = Net.Net.IsMultiplayer ? "Gathering the crew..." : "Prepare your next invasion"; }
            else { title.text = "LOADING"; sub.text = ""; }
            tip.text = "TIP: " + Tips[Random.Range(0, Tips.Length)];
            // Resetting progress matters because Update only lets it grow.
            progress = 0f; shownAt = Time.unscaledTime; visible = true;
            group.alpha = 1f;
            canvas.gameObject.SetActive(true);
        }

        public void SetOperation(AsyncOperation asyncOp) => op = asyncOp;

        /// <summary>
        /// Does nothing if not visible. It waits until 0.9 s after Show, fills the bar, pauses 0.15
        /// s, then fades over 0.25 s, so the screen lasts at least about 1.3 s.
        /// </summary>
        public IEnumerator HideRoutine()
        {
            if (!visible) yield break;
            while (Time.unscaledTime - shownAt < 0.9f) yield return null;   // min display time
            progress = 1f;
            yield return new WaitForSecondsRealtime(0.15f);
            float t = 0f;
            while (t < 0.25f) { t += Time.unscaledDeltaTime; group.alpha = 1f - t / 0.25f; yield return null; }
            visible = false; op = null;
            canvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// Skips the fade; alpha may stay below 1, but Show restores it.
        /// </summary>
        public void HideImmediate() { visible = false; op = null; canvas.gameObject.SetActive(false); }

        private void Update()
        {
            if (!visible) return;
            float now = Time.unscaledTime;
            // Scene loads report at most 0.9 while waiting for activation, so 0.45 maps to 0.5.
            // Without an operation the estimate rises 0.45 per second and caps at 0.92 after about
            // 2 s.
            float target = op != null ? Mathf.Clamp01(op.progress / 0.9f) : Mathf.Min(0.92f, (now - shownAt) * 0.45f);
            // Moves at most 1.5 per second, and the Max keeps a lower target from pulling the bar
            // back.
            progress = Mathf.Max(progress, Mathf.MoveTowards(progress, target, Time.unscaledDeltaTime * 1.5f));
            // The 0.02 floor keeps a sliver of fill visible at 0%.
            barFill.anchorMax = new Vector2(Mathf.Max(0.02f, progress), 1f);
            percent.text = Mathf.RoundToInt(progress * 100f) + "%";

            // UFO bob & spin, beam sway
            ufo.anchoredPosition = new Vector2(Mathf.Sin(now * 1.3f) * 30f, 120f + Mathf.Sin(now * 2.2f) * 14f);
            ufo.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(now * 1.7f) * 6f);
            beam.anchoredPosition = new Vector2(ufo.anchoredPosition.x, ufo.anchoredPosition.y - 80f);
            // Beam alpha pulses between 0.10 and 0.26.
            beam.GetComponent<Image>().color = new Color(0.5f, 1f, 0.6f, 0.18f + Mathf.Sin(now * 5f) * 0.08f);
        }
    }
}
