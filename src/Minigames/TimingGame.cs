using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Base for timing mini-games: a needle sweeps back and forth across a meter, and the player
    /// presses CONFIRM while it is inside the zone. Each hit fills the progress meter and moves the
    /// zone; the third miss fails the game.
    /// </summary>
    public abstract class TimingGame : MinigameBase
    {
        const int HitsNeeded = 3;
        const int MissesAllowed = 3;
        const float MeterWidth = 700f;

        /// <summary>Sweeps per second across the whole meter.</summary>
        protected float speed = 1f;
        /// <summary>Zone width as a fraction of the meter.</summary>
        protected float zoneWidth = 0.2f;

        protected virtual Color ZoneColor => new Color(0.35f, 1f, 0.45f, 0.85f);
        protected virtual string MeterLabel => "PROGRESS";
        /// <summary>Text beside the label for progress p (0..1).</summary>
        protected virtual string MeterValue(float p) => Mathf.RoundToInt(p * 100f) + "%";
        protected virtual string HitSound => "ui_tick";
        protected virtual string MissSound => "ui_deny";
        /// <summary>Meter fractions per second the zone wanders by itself (0 = it stays put).</summary>
        protected virtual float ZoneDrift => 0f;
        protected virtual string MissText => "<color=#FFAA44>Missed!</color>";
        protected virtual string FailText => "<color=#FF6666>Too many misses!</color>";

        RectTransform meter, zone, needle;
        Image zoneImage, progressFill;
        Text meterText;
        Image[] pips;
        float sweep, needlePos, zoneCenter = 0.5f, driftDir = 1f, flash;
        int hits, misses;
        bool done;

        protected override void Build()
        {
            var bg = UIFactory.Image("Meter", panel, new Color(0.1f, 0.13f, 0.2f, 1f), UIFactory.RoundSprite, true);
            meter = UIFactory.Place(bg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 20f), new Vector2(MeterWidth, 90f));
            zoneImage = UIFactory.Image("Zone", meter, ZoneColor, UIFactory.RoundSprite, true);
            zone = zoneImage.rectTransform;
            needle = UIFactory.Image("Needle", meter, Color.white).rectTransform;

            var track = UIFactory.Image("Progress", panel, new Color(1f, 1f, 1f, 0.12f), UIFactory.RoundSprite, true);
            UIFactory.Place(track.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -100f), new Vector2(MeterWidth, 26f));
            progressFill = UIFactory.Image("Fill", track.transform, AccentColor, UIFactory.RoundSprite, true);
            meterText = UIFactory.Text("MeterText", panel, "", 28, TextAnchor.MiddleCenter, AccentColor);
            UIFactory.Place(meterText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -145f), new Vector2(MeterWidth, 40f));
            pips = QuickKit.Pips(panel, MissesAllowed, new Vector2(0f, -200f), pips);

            PlaceZone();
            Refresh();
        }

        /// <summary>Puts the zone somewhere new on the meter, away from the needle.</summary>
        protected void PlaceZone()
        {
            float half = zoneWidth * 0.5f;
            // A few tries for a spot at least a zone width from the needle, so a hit is never free.
            for (int i = 0; i < 8; i++)
            {
                zoneCenter = Random.Range(half, 1f - half);
                if (Mathf.Abs(zoneCenter - needlePos) > zoneWidth) break;
            }
            LayoutZone();
        }

        void LayoutZone()
        {
            if (!zone) return;
            zone.anchorMin = new Vector2(zoneCenter - zoneWidth * 0.5f, 0f);
            zone.anchorMax = new Vector2(zoneCenter + zoneWidth * 0.5f, 1f);
            zone.offsetMin = zone.offsetMax = Vector2.zero;
        }

        void Refresh()
        {
            float p = hits / (float)HitsNeeded;
            progressFill.rectTransform.anchorMin = Vector2.zero;
            progressFill.rectTransform.anchorMax = new Vector2(p, 1f);
            progressFill.rectTransform.offsetMin = progressFill.rectTransform.offsetMax = Vector2.zero;
            meterText.text = MeterLabel + "  " + MeterValue(p);
            QuickKit.SetPips(pips, misses);
        }

        protected override void Tick(float dt)
        {
            if (done) return;
            // The needle ping-pongs across the meter: one sweep is one pass from end to end.
            sweep += dt * speed;
            needlePos = Mathf.PingPong(sweep, 1f);
            needle.anchorMin = new Vector2(needlePos, 0f);
            needle.anchorMax = new Vector2(needlePos, 1f);
            needle.sizeDelta = new Vector2(8f, 24f);
            needle.anchoredPosition = Vector2.zero;

            if (ZoneDrift > 0f)
            {
                float half = zoneWidth * 0.5f;
                zoneCenter += driftDir * ZoneDrift * dt;
                // The drifting zone turns back at either end of the meter.
                if (zoneCenter < half || zoneCenter > 1f - half) driftDir = -driftDir;
                zoneCenter = Mathf.Clamp(zoneCenter, half, 1f - half);
                LayoutZone();
            }

            flash = Mathf.Max(0f, flash - dt * 3f);
            zoneImage.color = Color.Lerp(ZoneColor, Color.white, flash);

            if (QuickKit.ConfirmPressed() || (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame))
                Press();
        }

        void Press()
        {
            if (Mathf.Abs(needlePos - zoneCenter) <= zoneWidth * 0.5f)
            {
                hits++;
                flash = 1f;
                AudioManager.PlayUI(HitSound, 0.7f);
                Refresh();
                if (hits >= HitsNeeded) { done = true; Finish(true); return; }
                statusText.text = "<color=#7CFF8A>Good!</color>";
                PlaceZone();
                return;
            }
            misses++;
            AudioManager.PlayUI(MissSound, 0.7f);
            Rumble.Pulse(0.5f, 0.3f, 0.2f);
            Refresh();
            if (misses >= MissesAllowed) { done = true; statusText.text = FailText; Finish(false); }
            else statusText.text = MissText;
        }
    }
}
