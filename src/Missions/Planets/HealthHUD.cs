/*
 * Builds and drives a screen overlay for one PlayerHealth. Create destroys any previous HUD,
 * builds the UI, subscribes to Damaged and stores itself as the static instance that the static
 * Warn and Healed calls use. Each frame Update reads health to size and colour the bar, fade the
 * red hit and low-health flash and the green heal flash, show a short-lived warning and show the
 * knocked-out banner. The canvas hides when the mission has ended or the player lacks input focus,
 * but stays up while the player is dead.
 */
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Missions.Planets
{
    /// <summary>The planet/dungeon HUD: health bar, low-health pulse, and a plain "KNOCKED OUT!" screen.</summary>
    public class HealthHUD : MonoBehaviour
    {
        /// <summary>
        /// Null when no HUD exists, in which case Warn and Healed do nothing.
        /// </summary>
        static HealthHUD instance;

        PlayerHealth health;
        Canvas canvas;
        Image hpFill, flash, healFlash;
        Text hpText, warn, banner;
        float flashAlpha, healAlpha;
        float warnUntil;
        string warnText;

        public static HealthHUD Create(PlayerHealth h)
        {
            // Destroying the old HUD runs its OnDestroy, which unsubscribes it from its own
            // health.
            if (instance) Destroy(instance.gameObject);
            var go = new GameObject("HealthHUD");
            var hud = go.AddComponent<HealthHUD>();
            hud.health = h;
            hud.Build();
            h.Damaged += hud.OnHit;
            instance = hud;
            return hud;
        }

        public static void Warn(string text)
        {
            if (!instance) return;
            instance.warnText = text;
            // Each call keeps the warning up for only 0.4 s, so callers repeat it every frame to
            // keep it visible, as the cold exposure check does.
            instance.warnUntil = Time.time + 0.4f;
        }

        public static void Healed() { if (instance) instance.healAlpha = 0.35f; }

        void OnDestroy()
        {
            if (health) health.Damaged -= OnHit;
            if (instance == this) instance = null;
        }

        void Build()
        {
            canvas = UIFactory.CreateCanvas("HealthCanvas", 8, transform);
            flash = UIFactory.Image("HitFlash", canvas.transform, new Color(1f, 0f, 0f, 0f), null, false);
            // Turning off raycastTarget keeps these full-screen overlays from catching pointer
            // events.
            UIFactory.Stretch(flash.rectTransform, 0f); flash.raycastTarget = false;

            healFlash = UIFactory.Image("HealFlash", canvas.transform, new Color(0.2f, 1f, 0.4f, 0f), null, false);
            UIFactory.Stretch(healFlash.rectTransform, 0f); healFlash.raycastTarget = false;

            // Health bar at bottom centre.
            var bg = UIFactory.Image("HpBg", canvas.transform, new Color(0.05f, 0.03f, 0.08f, 0.85f),
                UIFactory.RoundSprite, true);
            UIFactory.Place(bg.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 118f),
                new Vector2(460f, 26f), new Vector2(0.5f, 0f));
            bg.raycastTarget = false;
            hpFill = UIFactory.Image("Fill", bg.rectTransform, new Color(0.35f, 1f, 0.45f), null, false);
            // The fill spans the bar with a 4 px inset, and Update then shrinks anchorMax.x to the
            // health fraction.
            hpFill.rectTransform.anchorMin = Vector2.zero;
            hpFill.rectTransform.anchorMax = Vector2.one;
            hpFill.rectTransform.offsetMin = new Vector2(4f, 4f);
            hpFill.rectTransform.offsetMax = new Vector2(-4f, -4f);
            hpFill.raycastTarget = false;
            hpText = UIFactory.Text("HpText", canvas.transform, "", 20, TextAnchor.LowerCenter, Color.white);
            UIFactory.Place(hpText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 146f),
                new Vector2(460f, 28f), new Vector2(0.5f, 0f));

            warn = UIFactory.Text("Warn", canvas.transform, "", 44, TextAnchor.MiddleCenter, UIFactory.Danger);
            warn.fontStyle = FontStyle.Bold;
            UIFactory.Place(warn.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 210f),
                new Vector2(1000f, 60f), new Vector2(0.5f, 0f));

            banner = UIFactory.Text("Banner", canvas.transform, "", 54, TextAnchor.MiddleCenter, UIFactory.Danger);
            banner.fontStyle = FontStyle.Bold;
            UIFactory.Place(banner.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 120f),
                new Vector2(1200f, 140f), null);
        }

        /// <summary>
        /// Each hit adds amount/50 to the red alpha, clamped to 0.15–0.5, e.g. a 10-damage hit from
        /// zero gives 0.2, and even a tiny hit shows at least 0.15.
        /// </summary>
        void OnHit(float amount) => flashAlpha = Mathf.Clamp(flashAlpha + amount / 50f, 0.15f, 0.5f);

        void Update()
        {
            var m = MissionController.Instance;
            canvas.enabled = (!m || !m.Ended) && (InputFocus.PlayerHasFocus || (health && health.Dead));
            if (!health) return;

            float f = health.Current / health.max;
            // A 0.001 minimum keeps the fill from reaching zero width.
            hpFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, f), 1f);
            // The bar is green above 50%, yellow above 25% and red below that.
            hpFill.color = f > 0.5f ? new Color(0.35f, 1f, 0.45f) : f > 0.25f ? new Color(1f, 0.8f, 0.25f) : new Color(1f, 0.3f, 0.3f);
            hpText.text = $"HEALTH {Mathf.CeilToInt(health.Current)}";

            // Low-health pulse.
            float target = f < 0.25f && !health.Dead ? 0.12f + Mathf.Sin(Time.time * 6f) * 0.06f : 0f;
            // Hit flashes and the pulse share flashAlpha, which moves at 0.8 per second, so a 0.5
            // flash fades in about 0.6 s. Below 25% health the target swings between 0.06 and
            // 0.18.
            flashAlpha = Mathf.MoveTowards(flashAlpha, target, Time.deltaTime * 0.8f);
            flash.color = new Color(1f, 0f, 0f, flashAlpha);
            healAlpha = Mathf.MoveTowards(healAlpha, 0f, Time.deltaTime * 0.7f);
            healFlash.color = new Color(0.2f, 1f, 0.4f, healAlpha);

            // The warning is hidden while the player is knocked out.
            bool w = Time.time < warnUntil && !health.Dead;
            warn.text = w ? warnText : "";
            if (w) warn.color = Color.Lerp(UIFactory.Danger, Color.white, Mathf.PingPong(Time.time * 4f, 1f) * 0.5f);

            // In multiplayer the banner adds a second line, because PlanetEnvironment respawns the
            // player there instead of failing the mission.
            banner.text = health.Dead
                ? (Net.Net.IsMultiplayer ? "KNOCKED OUT!\n<size=30>Re-materializing...</size>" : "KNOCKED OUT!")
                : "";
        }
    }
}
