/*
 * Builds and drives the boss-fight overlay: a top boss bar with a status line, a lower player
 * health bar, a red full-screen hit flash, and a reticle readout for whatever the camera aims at.
 * Create parents the HUD under the arena, builds every widget once, then subscribes OnHit to the
 * player's Damaged event. Each frame Update resizes the bars by moving their right anchor, and it
 * decays the shared flashAlpha that both OnHit and the low-health heartbeat raise.
 */
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Boss
{
    /// <summary>Boss-only HUD (only exists during the boss fight): always-visible boss health bar +
    /// phase, player health bar, hit vignette, and a reticle readout that shows any enemy's health.</summary>
    public class BossHUD : MonoBehaviour
    {
        private BossArena arena;
        private PlayerHealth health;
        private Canvas canvas;

        private Image bossFill, bossShield, hpFill, flash;
        private Text bossName, bossStatus, hpText, hoverName;
        private Image hoverBg, hoverFill;
        private float flashAlpha;

        public static BossHUD Create(BossArena arena, PlayerHealth health)
        {
            BossHUD hud = new GameObject("BossHUD").AddComponent<BossHUD>();
            // Parenting with worldPositionStays false puts the HUD under the arena, so destroying
            // the arena also destroys the HUD.
            hud.transform.SetParent(arena.transform, false);
            hud.arena = arena;
            hud.health = health;
            hud.Build();
            // Subscribing after Build means no hit arrives before the widgets exist; OnDestroy
            // removes this handler again.
            health.Damaged += hud.OnHit;
            return hud;
        }

        private void OnDestroy()
        {
            // Unity's bool check also skips the unsubscribe when the player component has already
            // been destroyed.
            if (health) health.Damaged -= OnHit;
        }

        private void Build()
        {
            canvas = UIFactory.CreateCanvas("BossCanvas", 8, transform);

            // Hit vignette flash (subtle red).
            flash = UIFactory.Image("HitFlash", canvas.transform, new Color(1, 0, 0, 0), null, false);
            UIFactory.Stretch(flash.rectTransform);
            flash.raycastTarget = false;

            // ----- Boss health bar at the TOP (huge). -----
            Image bossBarBg = UIFactory.Image("BossBarBg", canvas.transform, new Color(0.05f, 0.03f, 0.08f, 0.85f), UIFactory.RoundSprite, true);
            UIFactory.Place(bossBarBg.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -70), new Vector2(980, 34), new Vector2(0.5f, 1f));
            // The shield bar is a second full-width fill on the same background, shown over the
            // health fill only while the boss is shielded.
            bossFill = Bar(bossBarBg.rectTransform, new Color(0.85f, 0.15f, 0.55f));
            bossShield = Bar(bossBarBg.rectTransform, new Color(0.4f, 0.8f, 1f, 0.55f));   // overlay when shielded

            bossName = UIFactory.Text("BossName", canvas.transform, "OVERLORD GORGAX", 30, TextAnchor.LowerCenter, new Color(1f, 0.75f, 0.95f));
            bossName.fontStyle = FontStyle.Bold;
            UIFactory.Place(bossName.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -24), new Vector2(980, 44), new Vector2(0.5f, 1f));
            bossStatus = UIFactory.Text("BossStatus", canvas.transform, "", 22, TextAnchor.UpperCenter, Color.white);
            UIFactory.Place(bossStatus.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -108), new Vector2(980, 30), new Vector2(0.5f, 1f));

            // ----- Player health bar + readout (lower center). -----
            Image hpBg = UIFactory.Image("HpBg", canvas.transform, new Color(0.05f, 0.03f, 0.08f, 0.85f), UIFactory.RoundSprite, true);
            UIFactory.Place(hpBg.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 118), new Vector2(460, 26), new Vector2(0.5f, 0f));
            hpFill = Bar(hpBg.rectTransform, new Color(0.35f, 1f, 0.45f));
            hpText = UIFactory.Text("HpText", canvas.transform, "", 20, TextAnchor.LowerCenter, Color.white);
            UIFactory.Place(hpText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 146), new Vector2(460, 28), new Vector2(0.5f, 0f));

            // ----- Reticle hover readout (any enemy's health). -----
            hoverBg = UIFactory.Image("HoverBg", canvas.transform, new Color(0.05f, 0.03f, 0.08f, 0.8f), UIFactory.RoundSprite, true);
            UIFactory.Place(hoverBg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -58), new Vector2(200, 16));
            hoverFill = Bar(hoverBg.rectTransform, new Color(1f, 0.35f, 0.8f));
            // These offsets inset the hover fill 3 px on a side instead of Bar's 4, because the
            // hover background is only 16 px tall.
            hoverFill.rectTransform.offsetMin = new Vector2(3, 3);
            hoverFill.rectTransform.offsetMax = new Vector2(-3, -3);
            hoverName = UIFactory.Text("HoverName", canvas.transform, "", 18, TextAnchor.LowerCenter, Color.white);
            UIFactory.Place(hoverName.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -36), new Vector2(300, 24));
        }

        /// <summary>
        /// Creates a fill stretched over the whole parent with a 4 px inset; callers show a
        /// fraction by moving anchorMax.x, so 0.5 covers the left half.
        /// </summary>
        private static Image Bar(RectTransform parent, Color c)
        {
            Image fill = UIFactory.Image("Fill", parent, c, null, false);
            fill.rectTransform.anchorMin = Vector2.zero;
            fill.rectTransform.anchorMax = new Vector2(1, 1); // stretched to full by default
            fill.rectTransform.offsetMin = new Vector2(4, 4);
            fill.rectTransform.offsetMax = new Vector2(-4, -4);
            fill.raycastTarget = false;
            return fill;
        }

        private void OnHit(float amount)
        {
            // The clamp applies to the sum, so any hit flashes at least 0.15 and stacking never
            // passes 0.55; from 0, a 30 damage hit gives 0.5 and a 3 damage hit is raised to 0.15.
            flashAlpha = Mathf.Clamp(flashAlpha + amount / 60f, 0.15f, 0.55f);
        }

        private void Update()
        {
            // The whole overlay is hidden while another screen holds input focus, but it stays
            // visible once the player is dead.
            canvas.enabled = InputFocus.PlayerHasFocus || (health && health.Dead);

            // Boss bar.
            OverlordBoss b = arena ? arena.boss : null;
            if (b)
            {
                // A zero MaxHealth gives an empty bar rather than a division by zero.
                float f = b.MaxHealth > 0 ? b.Health / b.MaxHealth : 0f;
                bossFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(f), 1f);
                bossShield.enabled = b.Shielded;
                // Status priority is defeated, then shielded, then stunned, and only then the
                // phase number.
                bossStatus.text = b.Dead ? "<color=#7CFF8A>DEFEATED!</color>" :
                    b.Shielded ? $"<color=#88DDFF>SHIELDED: melt the pylons! ({Pylons()} left)</color>" :
                    b.Vulnerable ? "<color=#FFE066>STUNNED - DOUBLE DAMAGE!</color>" :
                    $"PHASE {b.Phase} / 3";
            }

            // Player bar.
            if (health)
            {
                float f = health.Current / health.max;
                hpFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(f), 1f);
                // Colour bands: above 0.5 green, above 0.25 up to 0.5 yellow, otherwise red; 0.6
                // is green, 0.4 yellow, 0.2 red.
                hpFill.color = f > 0.5f ? new Color(0.35f, 1f, 0.45f) : (f > 0.25f ? new Color(1f, 0.8f, 0.2f) : new Color(1f, 0.25f, 0.25f));
                hpText.text = health.Dead ? "VAPORIZED" : $"HEALTH {Mathf.CeilToInt(health.Current)}";

                // Heartbeat flash when nearly dead.
                if (!health.Dead && f < 0.3f)
                {
                    // Below 30% health the flash pulses between 0 and 0.18 about once per second
                    // (sin at 6 rad/s); Max keeps a stronger hit flash from being overwritten.
                    flashAlpha = Mathf.Max(flashAlpha, (Mathf.Sin(Time.time * 6f) * 0.5f + 0.5f) * 0.18f);
                }
            }

            UpdateHover();

            // The flash fades 1.2 alpha per second, so the 0.55 maximum clears in about 0.46 s; it
            // runs after the heartbeat, so each frame's pulse is already slightly faded.
            flashAlpha = Mathf.MoveTowards(flashAlpha, 0f, Time.deltaTime * 1.2f);
            flash.color = new Color(1, 0, 0, flashAlpha);
        }

        private int Pylons()
        {
            int n = 0;
            if (arena)
                foreach (ShieldPylon p in arena.pylons) if (p && p.Alive) n++;
            return n;
        }

        private void UpdateHover()
        {
            IHealthDisplay hd = null;
            PlayerController pc = PlayerController.Instance;
            Camera cam = pc ? pc.mainCamera : null;
            // A 0.25 radius sphere cast up to 70 units along the view, ignoring triggers, makes
            // small or moving targets easier to catch than a thin ray.
            if (cam && Physics.SphereCast(cam.transform.position, 0.25f, cam.transform.forward, out RaycastHit h,
                    70f, Layers.AimMask, QueryTriggerInteraction.Ignore))
            {
                // The parent lookup lets a hit on a child collider find the health component on
                // the enemy root.
                hd = h.collider.GetComponentInParent<IHealthDisplay>();
            }

            bool show = hd != null && hd.ShowHealth;
            hoverFill.enabled = hoverName.enabled = hoverBg.enabled = show;
            if (!show) return;

            float f = Mathf.Clamp01(hd.HealthFraction);
            hoverFill.rectTransform.anchorMax = new Vector2(f, 1f);
            hoverFill.color = Color.Lerp(new Color(1f, 0.3f, 0.3f), new Color(1f, 0.35f, 0.8f), f);
            // The percentage rounds up, so 0.421 shows as 43% and a sliver of health never reads
            // 0%.
            hoverName.text = $"{hd.HealthName}  {Mathf.CeilToInt(f * 100)}%";
        }
    }
}
