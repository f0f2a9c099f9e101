using System.Text;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Tutorial
{
    /// <summary>
    /// The holodeck's step list at the side of the screen: every step with a tick once done, the
    /// current one highlighted with its how-to line. It flashes when a step completes.
    /// </summary>
    public class TutorialPanel : MonoBehaviour
    {
        static readonly string[] Sections = { "CONTROLS", "GADGETS" };

        TutorialDirector director;
        Image background;
        Text list, howTo;
        Color baseColor;
        float flash;
        bool gamepad;

        public static TutorialPanel Create(TutorialDirector director)
        {
            // Sort order 15 draws it over the HUD but under title cards and mini-games.
            var canvas = UIFactory.CreateCanvas("TutorialPanel", 15, director.transform);
            var p = canvas.gameObject.AddComponent<TutorialPanel>();
            p.director = director;
            p.background = UIFactory.Panel("Panel", canvas.transform);
            p.baseColor = p.background.color;
            var rt = p.background.rectTransform.Place(new Vector2(0f, 0.5f), new Vector2(24f, 40f), new Vector2(470f, 800f), new Vector2(0f, 0.5f));

            var title = UIFactory.Text("Title", rt, "HOLODECK TRAINING", 28, TextAnchor.UpperLeft, UIFactory.AlienCyan);
            title.fontStyle = FontStyle.Bold;
            title.rectTransform.Place(new Vector2(0f, 1f), new Vector2(22f, -16f), new Vector2(430f, 40f), new Vector2(0f, 1f));
            p.list = UIFactory.Text("Steps", rt, "", 20, TextAnchor.UpperLeft);
            p.list.rectTransform.Place(new Vector2(0f, 1f), new Vector2(22f, -62f), new Vector2(430f, 560f), new Vector2(0f, 1f));
            p.howTo = UIFactory.Text("HowTo", rt, "", 21, TextAnchor.UpperLeft, new Color(0.85f, 0.9f, 1f));
            p.howTo.rectTransform.Place(new Vector2(0f, 0f), new Vector2(22f, 16f), new Vector2(430f, 150f), new Vector2(0f, 0f));
            p.Refresh();
            return p;
        }

        /// <summary>Rebuilds the list from the director's steps.</summary>
        public void Refresh()
        {
            // Does nothing until director and list exist, or after either is destroyed.
            if (!director || !list) return;
            // Remembered so Update rebuilds only when the input device changes.
            gamepad = InputHints.UsingGamepad;
            var sb = new StringBuilder();
            // Starting at -1 makes the first step always open with a heading.
            int section = -1, done = 0;
            foreach (TutorialStep s in director.Steps)
            {
                // A heading is written whenever the section changes, so steps of one section must
                // be adjacent or the heading repeats.
                if (s.section != section)
                {
                    section = s.section;
                    if (sb.Length > 0) sb.Append('\n');
                    // Sections past the named ones are headed MORE.
                    sb.Append("<b>").Append(section < Sections.Length ? Sections[section] : "MORE").Append("</b>\n");
                }
                if (s.Done) done++;
                // Done is checked first, so a finished step shows ticked even while it is current.
                if (s.Done) sb.Append("<color=#7CFF8A>[x] ").Append(s.title).Append("</color>\n");
                else if (s == director.Current) sb.Append("<color=#4DF2FF><b>> ").Append(s.title).Append("</b></color>\n");
                else sb.Append("<color=#8C96AA>[ ] ").Append(s.title).Append("</color>\n");
            }
            list.text = sb.ToString();
            // A null Current is shown as the finished state.
            howTo.text = director.Current != null
                ? $"<b>{director.Current.title.ToUpper()}</b>  ({done}/{director.Steps.Count})\n" + TutorialText.Format(director.Current.howTo)
                : "<b>ALL DONE!</b>\nStep on the EXIT pad to leave the holodeck.";
        }

        /// <summary>Lights the panel up briefly.</summary>
        public void Flash() { flash = 1f; }

        void Update()
        {
            // The how-to glyphs follow the device the player is using.
            if (InputHints.UsingGamepad != gamepad) Refresh();
            if (flash <= 0f) return;
            // Unscaled time keeps the flash fading while the game is paused; from 1 it fades out
            // in half a second.
            flash = Mathf.Max(0f, flash - Time.unscaledDeltaTime * 2f);
            // Alpha stays at the panel's own, so only the hue flashes.
            background.color = Color.Lerp(baseColor, new Color(0.2f, 0.6f, 0.35f, baseColor.a), flash);
        }
    }
}
