/*
 * Per-player HUD for an endless run, built once through Create and parented under the director.
 * Each frame, Update reads the director's clock, score, floor, modifier and lift state, plus the
 * player's health, and writes them into the UI elements built by Build. The Damaged event feeds
 * OnHit, which bumps a red flash alpha that Update then decays or pulses. Fade is a coroutine that
 * callers run to black the screen out or back in. EndlessDoor is a small interactable that slides
 * its panel up once it is open.
 */
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Missions.Endless
{
    /// <summary>The run's always-on overlay: bottom-center health bar with a hit
    /// flash, a top-center panel with the elapsed clock, score and floor, a lift
    /// compass shown while the lift is open, a downed banner and a black
    /// screen fade.</summary>
    public class EndlessHUD : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Create and cleared in OnDestroy, but only if it still points at this HUD, so
        /// a newer HUD is not unset by an older one.
        /// </summary>
        public static EndlessHUD Instance { get; private set; }

        EndlessDirector director;
        PlayerHealth health;
        Canvas canvas;
        Canvas fadeCanvas;
        Image hpFill, flash, fade;
        Text hpText, banner, timer, scoreLine, floorLine, liftArrow, liftText;
        /// <summary>
        /// Shared by OnHit, which bumps it, and Update, which eases it down; it is the red
        /// overlay's alpha.
        /// </summary>
        float flashAlpha;

        /// <summary>Lerp the black screen overlay to the given alpha over
        /// unscaled time; the caller yields on it.</summary>
        public System.Collections.IEnumerator Fade(float to, float seconds)
        {
            // If Build has not run yet there is no overlay, so the coroutine ends immediately.
            if (!fade) yield break;
            float from = fade.color.a, t = 0f;
            // A zero or negative duration skips the loop and jumps straight to the target alpha
            // below.
            while (t < seconds)
            {
                // Uses unscaled time so the fade still progresses while the game's time scale is
                // paused.
                t += Time.unscaledDeltaTime;
                fade.color = new Color(0f, 0f, 0f, Mathf.Lerp(from, to, t / seconds));
                yield return null;
            }
            // Snaps to the exact target, because the last step may land on a t/seconds fraction
            // short of 1, and so a skipped loop still gets there.
            fade.color = new Color(0f, 0f, 0f, to);
        }

        public static EndlessHUD Create(EndlessDirector d, PlayerHealth h)
        {
            var root = new GameObject("EndlessHUD");
            var e = root.AddComponent<EndlessHUD>();
            // Parenting under the director means the HUD is destroyed along with it, which runs
            // OnDestroy and releases the health subscription.
            root.transform.SetParent(d.transform, false);
            e.director = d;
            e.health = h;
            Instance = e;
            e.Build();
            h.Damaged += e.OnHit;
            return e;
        }

        void OnDestroy()
        {
            // Unsubscribing stops the health component from calling OnHit on a destroyed HUD.
            if (health) health.Damaged -= OnHit;
            if (Instance == this) Instance = null;
        }

        void Build()
        {
            // This canvas draws at sort order 8; the fade overlay gets its own canvas at 60 so it
            // covers this one.
            canvas = UIFactory.CreateCanvas("EndlessCanvas", 8, transform);
            flash = UIFactory.Image("HitFlash", canvas.transform, new Color(1f, 0f, 0f, 0f), null, false);
            UIFactory.Stretch(flash.rectTransform, 0f);
            // Full-screen overlays have raycasting turned off so they never swallow UI clicks.
            flash.raycastTarget = false;

            // Bottom-center health bar: anchored to the bottom-middle of the
            // screen, 460px wide and 26px tall, 118px up from the very bottom edge.
            var bg = UIFactory.Image("HpBg", canvas.transform, new Color(0.05f, 0.03f, 0.08f, 0.85f),
                UIFactory.RoundSprite, true);
            UIFactory.Place(bg.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 118f),
                new Vector2(460f, 26f), new Vector2(0.5f, 0f));
            hpFill = UIFactory.Image("Fill", bg.rectTransform, new Color(0.35f, 1f, 0.45f));
            hpFill.rectTransform.anchorMin = Vector2.zero;
            hpFill.rectTransform.anchorMax = Vector2.one;
            // The fill is inset 4 px on every side so the rounded background shows as a border.
            hpFill.rectTransform.offsetMin = new Vector2(4, 4);
            hpFill.rectTransform.offsetMax = new Vector2(-4, -4);
            hpFill.raycastTarget = false;
            hpText = UIFactory.Text("HpText", canvas.transform, "", 20, TextAnchor.LowerCenter, Color.white);
            // The label's bottom sits at 146 px, just above the bar's top edge at 118 + 26 = 144
            // px.
            UIFactory.Place(hpText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 146f),
                new Vector2(460f, 28f), new Vector2(0.5f, 0f));

            // Clock, top-center.
            var clockBg = UIFactory.Image("ClockBg", canvas.transform, new Color(0.03f, 0.05f, 0.08f, 0.7f),
                UIFactory.RoundSprite, true);
            // The clock panel hangs 18 px below the top edge and is 124 px tall; the score and
            // floor lines sit along its bottom.
            UIFactory.Place(clockBg.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -18f),
                new Vector2(300f, 124f), new Vector2(0.5f, 1f));
            clockBg.raycastTarget = false;
            timer = UIFactory.Text("Timer", clockBg.transform, "0:00", 54, TextAnchor.UpperCenter, Color.white);
            timer.fontStyle = FontStyle.Bold;
            UIFactory.Place(timer.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -4f),
                new Vector2(260f, 62f), new Vector2(0.5f, 1f));

            // Score + floor lines along the bottom of the clock panel.
            scoreLine = UIFactory.Text("Score", clockBg.transform, "", 22,
                TextAnchor.LowerCenter, UIFactory.AlienCyan);
            UIFactory.Place(scoreLine.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 32f),
                new Vector2(300f, 28f), new Vector2(0.5f, 0f));
            floorLine = UIFactory.Text("Floor", clockBg.transform, "", 20, TextAnchor.LowerCenter, Color.white);
            floorLine.fontStyle = FontStyle.Bold;
            UIFactory.Place(floorLine.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 6f),
                new Vector2(300f, 26f), new Vector2(0.5f, 0f));

            // Lift compass: an arrow + distance readout that appears while the
            // lift is open.
            liftArrow = UIFactory.Text("LiftArrow", canvas.transform, "^", 64, TextAnchor.MiddleCenter,
                new Color(0.45f, 1f, 0.6f));
            liftArrow.fontStyle = FontStyle.Bold;
            // The compass arrow starts at 182 px from the top, below the clock panel, which ends
            // at 18 + 124 = 142 px.
            UIFactory.Place(liftArrow.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -182f), new Vector2(80f, 80f));
            liftText = UIFactory.Text("LiftText", canvas.transform, "", 22, TextAnchor.UpperCenter,
                new Color(0.45f, 1f, 0.6f));
            UIFactory.Place(liftText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -228f), new Vector2(600f, 60f),
                new Vector2(0.5f, 1f));

            // Black fade overlay, on top of everything.
            fadeCanvas = UIFactory.CreateCanvas("EndlessFade", 60, transform);
            // Update toggles only the main canvas, so the separate fade canvas stays visible even
            // while the rest of the HUD is hidden.
            fade = UIFactory.Image("Fade", fadeCanvas.transform, new Color(0f, 0f, 0f, 0f), null, false);
            UIFactory.Stretch(fade.rectTransform, 0f);
            fade.raycastTarget = false;

            banner = UIFactory.Text("Downed", canvas.transform, "", 54, TextAnchor.MiddleCenter,
                UIFactory.Danger);
            banner.fontStyle = FontStyle.Bold;
            UIFactory.Place(banner.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 120f),
                new Vector2(1200f, 140f));
        }

        /// <summary>
        /// Each hit adds damage/50, clamped to 0.15–0.5: a 10-point hit from zero gives 0.2, a tiny
        /// hit still shows 0.15, and a 50-point hit caps at 0.5.
        /// </summary>
        void OnHit(float amount) => flashAlpha = Mathf.Clamp(flashAlpha + amount / 50f, 0.15f, 0.5f);

        void UpdateLiftCompass()
        {
            var pc = PlayerController.Instance;
            // The arrow is hidden and the text cleared when the lift is closed or there is no
            // local player.
            bool show = director.LiftOpen && pc;
            liftArrow.enabled = show;
            if (!show) { liftText.text = ""; return; }
            var toLift = director.LiftPosition - pc.transform.position;
            // Both vectors are flattened onto the ground plane so camera pitch and height
            // differences do not skew the angle.
            toLift.y = 0f;
            var cam = pc.mainCamera ? pc.mainCamera.transform : pc.transform;
            var fwd = cam.forward;
            fwd.y = 0f;
            // Falls back to world forward when the camera looks almost straight up or down and its
            // flattened forward vanishes.
            float angle = Vector3.SignedAngle(fwd.sqrMagnitude > 0.001f ? fwd : Vector3.forward, toLift,
                Vector3.up);
            // SignedAngle about up is positive when the lift is to the right; a UI rotation with
            // positive Z turns counter-clockwise, hence the negation.
            liftArrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -angle);
            director.CrewOnLift(out int inCage, out int total);
            float d = toLift.magnitude;
            // Within 4 m the text switches to the boarding status; the countdown assumes
            // LiftProgress runs 0..1, so a progress of 0.5 shows 3 × 0.5 = 1.5 s.
            liftText.text = d < 4f
                ? (total > 1 ? $"ON THE LIFT: {inCage}/{total} crew" : "ON THE LIFT")
                  + (inCage == total ? $"  -  going up in {Mathf.Max(0f, 3f * (1f - director.LiftProgress)):0.0}s"
                     : "  -  waiting for the crew")
                : $"LIFT  {d:0} m";
        }

        void Update()
        {
            var mc = MissionController.Instance;
            // Hidden once the mission has ended, and otherwise while another UI holds input focus,
            // unless the player is dead, so the downed banner still shows.
            canvas.enabled = !(mc && mc.Ended) && (InputFocus.PlayerHasFocus || (health && health.Dead));
            if (director)
            {
                timer.text = PauseMenu.FormatTime(director.RunSeconds);
                scoreLine.text = $"SCORE {director.Score:N0}";
                var tint = EndlessFloors.Tint(director.Modifier);
                floorLine.text = $"FLOOR {director.Floor}  -  {EndlessFloors.Name(director.Modifier)}";
                floorLine.color = tint;
                UpdateLiftCompass();
            }
            if (!health) return;
            float pct = health.Current / health.max;
            // Shrinking anchorMax.x scales the fill to the health fraction; the 0.001 floor keeps
            // the rect from collapsing to zero width.
            hpFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, pct), 1f);
            // Green above 50%, yellow above 25%, red at or below 25%.
            hpFill.color = pct > 0.5f ? new Color(0.35f, 1f, 0.45f)
                : pct > 0.25f ? new Color(1f, 0.8f, 0.25f) : new Color(1f, 0.3f, 0.3f);
            hpText.text = $"HEALTH {Mathf.CeilToInt(health.Current)}";
            // Below 25% health the target pulses at 0.12 ± 0.06; otherwise it decays toward 0 at
            // 0.8 per second, so a capped 0.5 flash clears in about 0.6 s.
            flashAlpha = Mathf.MoveTowards(flashAlpha,
                pct < 0.25f ? 0.12f + Mathf.Sin(Time.time * 6f) * 0.06f : 0f, Time.deltaTime * 0.8f);
            flash.color = new Color(1f, 0f, 0f, flashAlpha);
            // The second line depends on whether the director reports a revive in progress.
            banner.text = health.Dead
                ? (director && director.BeingRevived
                    ? "DOWNED!\n<size=30>A crewmate is patching you up...</size>"
                    : "DOWNED!\n<size=30>Hang on - you'll re-materialize if your crew survives (a crewmate next to you speeds it up)</size>")
                : "";
        }
    }

    /// <summary>A floor door: shut at first, opened either locally or through the
    /// open flag on its net entity, then its panel slides up. No panel simply
    /// opens instantly.</summary>
    public class EndlessDoor : MonoBehaviour, IInteractable
    {
        public Transform panel;
        public float openHeight = 3.3f;

        /// <summary>
        /// Open if this instance opened it itself, or if the value-2 bit is set in its net entity's
        /// flags.
        /// </summary>
        public bool IsOpen => opened || (entity && (entity.flags & 2) != 0);

        Vector3 closedPos;
        float t;
        bool opened;
        bool soundPlayed;
        NetEntity entity;

        void Start()
        {
            entity = GetComponent<NetEntity>();
            // The closed position is captured once, before any sliding, as the base for every
            // later frame.
            if (panel) closedPos = panel.localPosition;
        }

        public string GetPrompt(PlayerInteractor who) => IsOpen ? null : "Open door";
        public bool CanInteract(PlayerInteractor who) => !IsOpen;
        public void Interact(PlayerInteractor who) => GameActions.OpenDoor(this);

        /// <summary>Idempotent - a door already opened stays that way.</summary>
        public void OpenServer()
        {
            // The early return also stops the entity flag from being set again.
            if (opened) return;
            opened = true;
            if (entity) entity.flags |= 2;
        }

        void Update()
        {
            // Idle until opened; once t reaches 1 the panel is fully up and the door stops
            // updating.
            if (!IsOpen || t >= 1f) return;
            // The sound flag makes the opening sound play only once, on the first frame the door
            // is seen as open.
            if (!soundPlayed)
            {
                soundPlayed = true;
                Audio.AudioManager.PlayLocal("power_on", transform.position + Vector3.up * 1.5f, 0.8f, 25f);
            }
            // At 1.6 per second the slide takes about 0.63 s; t still advances without a panel,
            // but nothing moves.
            t = Mathf.MoveTowards(t, 1f, Time.deltaTime * 1.6f);
            // SmoothStep eases the slide in and out, so the panel ends exactly openHeight above
            // its closed position.
            if (panel) panel.localPosition = closedPos + Vector3.up * openHeight * Mathf.SmoothStep(0f, 1f, t);
        }
    }
}
