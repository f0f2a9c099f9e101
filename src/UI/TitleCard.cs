/*
 * Shows a full-screen overlay in the style of a movie title card. Show builds a canvas at sorting
 * order 70 with black bars at the top and bottom, a kicker line, an upper-cased title, a green
 * underline and a subtitle. It then starts a fade-in during which the underline grows, and plays a
 * sound. Hide fades the card out and destroys the whole canvas. Both animations use unscaled time,
 * so they still run when Time.timeScale is 0. Callers keep the returned card so they can call Hide
 * later.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Core;
using AlienGame.Audio;

namespace AlienGame.UI
{
    /// <summary>
    /// Blockbuster-style title card: black letterbox bars, kicker, big title, sliding underline.
    /// </summary>
    public class TitleCard : MonoBehaviour
    {
        /// <summary>
        /// A single alpha on this group fades every child element together.
        /// </summary>
        private CanvasGroup group;
        private RectTransform line;

        public static TitleCard Show(string kicker, string title, string subtitle)
        {
            var canvas = UIFactory.CreateCanvas("TitleCard", 70);
            var card = canvas.gameObject.AddComponent<TitleCard>();
            card.group = canvas.gameObject.AddComponent<CanvasGroup>();
            // The card starts invisible, so nothing flashes before In's first frame.
            card.group.alpha = 0;

            var barTop = UIFactory.Image("BarTop", canvas.transform, Color.black);
            barTop.rectTransform.anchorMin = new Vector2(0, 1); barTop.rectTransform.anchorMax = new Vector2(1, 1);
            // The bar spans the full width, is pinned to the top edge by its pivot, and is 120
            // canvas units tall.
            barTop.rectTransform.pivot = new Vector2(0.5f, 1); barTop.rectTransform.sizeDelta = new Vector2(0, 120);
            var barBot = UIFactory.Image("BarBot", canvas.transform, Color.black);
            barBot.rectTransform.anchorMin = new Vector2(0, 0); barBot.rectTransform.anchorMax = new Vector2(1, 0);
            barBot.rectTransform.pivot = new Vector2(0.5f, 0); barBot.rectTransform.sizeDelta = new Vector2(0, 120);

            var k = UIFactory.Text("Kicker", canvas.transform, kicker, 34, TextAnchor.MiddleLeft, UIFactory.AlienGreen);
            // The text is anchored to the left middle of the canvas, so it starts 120 units in
            // from the left and 90 units above the centre.
            k.rectTransform.Place(new Vector2(0, 0.5f), new Vector2(120, 90), new Vector2(1200, 50), new Vector2(0, 0.5f));
            k.fontStyle = FontStyle.Bold;

            var t = UIFactory.Text("Title", canvas.transform, title.ToUpper(), 96, TextAnchor.MiddleLeft);
            t.rectTransform.Place(new Vector2(0, 0.5f), new Vector2(120, 10), new Vector2(1600, 120), new Vector2(0, 0.5f));
            t.fontStyle = FontStyle.Bold;

            card.line = UIFactory.Image("Line", canvas.transform, UIFactory.AlienGreen).rectTransform;
            // The width starts at zero; In widens the line while the card fades in.
            card.line.Place(new Vector2(0, 0.5f), new Vector2(120, -60), new Vector2(0, 6), new Vector2(0, 0.5f));

            UIFactory.Text("Sub", canvas.transform, subtitle, 32, TextAnchor.MiddleLeft, new Color(0.85f, 0.9f, 1f))
                .rectTransform.Place(new Vector2(0, 0.5f), new Vector2(120, -100), new Vector2(1400, 50), new Vector2(0, 0.5f));

            card.StartCoroutine(card.In());
            AudioManager.PlayUI("title_whoosh", 0.8f);
            return card;
        }

        private IEnumerator In()
        {
            float t = 0;
            // The last step can push t past 0.6. Lerp clamps the width at 700 and alpha is then
            // set to exactly 1 (at t=0.3 the width is 350).
            while (t < 0.6f)
            {
                t += Time.unscaledDeltaTime;
                group.alpha = t / 0.6f;
                line.sizeDelta = new Vector2(Mathf.Lerp(0, 700, t / 0.6f), 6);
                yield return null;
            }
            group.alpha = 1;
        }

        /// <summary>
        /// The card component lives on the canvas root, so destroying gameObject in Out removes the
        /// entire card.
        /// </summary>
        public void Hide() { StartCoroutine(Out()); }
        private IEnumerator Out()
        {
            float t = 0;
            // Alpha falls from 1 to 0 over half a second of unscaled time.
            while (t < 0.5f) { t += Time.unscaledDeltaTime; group.alpha = 1 - t / 0.5f; yield return null; }
            Destroy(gameObject);
        }
    }
}
