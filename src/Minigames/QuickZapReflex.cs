/*
 * Runs a whack-a-mole minigame on a 3 by 3 grid of windows in which tourists and friendly aliens
 * appear briefly. Tick decays window flashes, counts down each occupant's life, scores a strike
 * when a tourist's time runs out, and calls Spawn on a randomized timer. Zap, called from a
 * window's button, removes the occupant and either counts a hit for a tourist or a strike for a
 * pal. Reaching need hits wins; reaching strikesAllowed strikes ends the game through Strike.
 */
using System;
using System.Collections;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// PHOTO ZAPPER (academy quick-game). Photobombers pop up in the windows; zap each one
    /// before it snaps — but don't zap your ALIEN PALS, they're good guys. Tourists show
    /// escape timers; pals don't. Strikes = a tourist's photo or a zapped pal.
    /// </summary>
    public class QuickZapReflex : PuzzleGame
    {
        public override string Title => "PHOTO ZAPPER";
        public override string Instructions => "Zap the tourists with cameras before they snap you! Don't zap your alien pals.";
        protected override Color AccentColor => new Color(1f, 0.9f, 0.35f);
        protected override Vector2 PanelSize => new Vector2(900f, 860f);

        private readonly Button[] windows = new Button[9];
        /// <summary>
        /// All per-window arrays share the window index 0..8; a null occupant means the window is
        /// empty.
        /// </summary>
        private readonly RectTransform[] occupant = new RectTransform[9];   // the little person
        private Image[] timeBars = new Image[9];
        private readonly bool[] isPal = new bool[9];
        private readonly float[] life = new float[9];
        private readonly float[] flash = new float[9];
        private readonly Color[] flashColor = new Color[9];
        private Image[] pips;
        private Text scoreText;
        private RectTransform board;
        private int hits, need, strikes, strikesAllowed;
        /// <summary>
        /// spawnGap is the mean delay between spawn attempts; palChance is the probability a spawn
        /// is a pal.
        /// </summary>
        private float spawnTimer, lifetime, spawnGap, palChance;
        private bool over;
        private const int Size = 3;
        private static readonly Color WindowColor = new Color(0.1f, 0.14f, 0.24f);

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Wall", panel, new Color(0.22f, 0.16f, 0.14f), UIFactory.RoundSprite, true).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, -35), new Vector2(600, 540));
            var nav = new Selectable[Size, Size];
            for (int i = 0; i < Size * Size; i++)
            {
                int idx = i;
                // Index 0 is top-left and index 4 the centre: gx picks the column (x -190, 0,
                // 190), gy the row (y 170, 0, -170).
                int gx = i % Size, gy = i / Size;
                var b = Btn("Window" + i, board, new Vector2((gx - 1) * 190, (1 - gy) * 170), new Vector2(170, 150),
                    WindowColor, "", () => Zap(idx), 26);
                // window border strip at the bottom
                UIFactory.Place(UIFactory.Image("Frame", b.transform, new Color(0.35f, 0.28f, 0.22f), null, false).rectTransform,
                    new Vector2(0.5f, 0f), new Vector2(0, 4), new Vector2(170, 8), new Vector2(0.5f, 0f));
                timeBars[i] = UIFactory.Image("Fuse", b.transform, QuickKit.Bad, null, false);
                // The fuse is anchored at its top-left corner, so shrinking its width in Tick
                // drains it towards the left.
                UIFactory.Place(timeBars[i].rectTransform, new Vector2(0, 1), new Vector2(10, -8), new Vector2(150, 8), new Vector2(0, 1));
                windows[i] = b; nav[gx, gy] = b;
            }
            GridNav(nav);

            scoreText = UIFactory.Text("Score", panel, "", 26, TextAnchor.MiddleLeft, AccentColor);
            UIFactory.Place(scoreText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-170, 268), new Vector2(300, 34));
            NewPuzzle();
        }

        /// <summary>
        /// Difficulty 2 and above needs 8 hits with 1.7 s lifetimes, 0.75 s spawn gaps, 35% pals
        /// and 3 strikes; lower levels need 6 hits with 2.3 s, 1.0 s, 25% and 4 strikes.
        /// </summary>
        protected override void NewPuzzle()
        {
            if (!board) return;
            need = difficulty >= 2 ? 8 : 6;
            lifetime = difficulty >= 2 ? 1.7f : 2.3f;
            spawnGap = difficulty >= 2 ? 0.75f : 1.0f;
            palChance = difficulty >= 2 ? 0.35f : 0.25f;
            strikesAllowed = difficulty >= 2 ? 3 : 4;
            hits = 0; strikes = 0; over = false;
            // The first spawn comes 0.4 s after a reset rather than a full gap.
            spawnTimer = 0.4f;
            for (int i = 0; i < occupant.Length; i++) Clear(i);
            pips = QuickKit.Pips(panel, strikesAllowed, new Vector2(200, 268), pips);
            statusText.text = "Get ready...";
            Select(windows[Size * Size / 2]);
            Refresh();
        }

        /// <summary>
        /// Leaves isPal untouched; callers that need it read it before clearing.
        /// </summary>
        private void Clear(int i)
        {
            if (occupant[i]) Destroy(occupant[i].gameObject);
            occupant[i] = null; life[i] = 0f;
            timeBars[i].enabled = false;
        }

        private void Spawn()
        {
            // At most two occupants are visible at once.
            int alive = 0; foreach (var o in occupant) if (o) alive++;
            if (alive >= 2) return;
            // pick a free window
            int tries = 0, i;
            // Tries up to 50 random windows for one that is empty and not flashing; if the last
            // try is still occupied the spawn is skipped, though a flashing empty window can still
            // be used.
            do { i = UnityEngine.Random.Range(0, occupant.Length); tries++; }
            while ((occupant[i] || flash[i] > 0f) && tries < 50);
            if (occupant[i]) return;
            bool pal = false;
            for (int k = 0; k < occupant.Length; k++) if (occupant[k] && isPal[k]) pal = true;
            // A pal appears only when no other pal is showing and after at least one hit, so the
            // first target is always a tourist.
            isPal[i] = !pal && hits > 0 && UnityEngine.Random.value < palChance;
            occupant[i] = isPal[i]
                ? QuickKit.Alien(windows[i].transform, new Vector2(0, -6), 110f,
                    new QuickKit.AlienLook { body = new Color(0.45f, 1f, 0.5f), eyes = 2, antennae = true, smile = true, eyeScale = 1f })
                : QuickKit.Human(windows[i].transform, new Vector2(0, -10), 120f, true,
                    UnityEngine.Color.HSVToRGB(UnityEngine.Random.value, 0.6f, 0.9f));
            // Pals leave a little sooner and have no fuse; their expiry costs nothing.
            life[i] = isPal[i] ? lifetime * 0.9f : lifetime;
            timeBars[i].enabled = !isPal[i];
            AudioManager.PlayUI("ui_hint", 0.35f);
        }

        protected override void Tick(float dt)
        {
            // window flash timers
            for (int i = 0; i < occupant.Length; i++)
            {
                flash[i] = Mathf.Max(0f, flash[i] - dt);
                // The flash fades linearly from flashColor back to WindowColor over 0.35 s, and
                // keeps running after the game ends.
                windows[i].GetComponent<Image>().color = flash[i] > 0f
                    ? Color.Lerp(WindowColor, flashColor[i], flash[i] / 0.35f) : WindowColor;
            }
            if (over) return;
            for (int i = 0; i < occupant.Length; i++)
            {
                if (!occupant[i]) continue;
                life[i] -= dt;
                // Width is the fraction of lifetime left; a tourist starts at the full 150.
                timeBars[i].rectTransform.sizeDelta = new Vector2(150f * Mathf.Clamp01(life[i] / lifetime), 8f);
                if (life[i] <= 0f)
                {
                    bool pal = isPal[i];
                    Clear(i);
                    if (!pal)
                    {
                        flash[i] = 0.35f; flashColor[i] = Color.white;
                        AudioManager.PlayUI("ui_deny", 0.5f);
                        Strike("<color=#FFAA44>SNAP! A tourist got a photo.</color>");
                        // Stops ticking once this strike ends the game, so nothing else expires or
                        // spawns.
                        if (over) return;
                    }
                }
            }
            spawnTimer -= dt;
            // Each gap is jittered by ±20%, e.g. 0.8 to 1.2 s at lower difficulty.
            if (spawnTimer <= 0f) { spawnTimer = spawnGap * UnityEngine.Random.Range(0.8f, 1.2f); Spawn(); }
        }

        private void Zap(int i)
        {
            if (over) return;
            if (!occupant[i])
            {
                // Zapping an empty window is harmless.
                AudioManager.PlayUI("ui_tick", 0.3f);   // empty window, no harm done
                return;
            }
            bool pal = isPal[i];
            Clear(i);
            flash[i] = 0.35f;
            if (pal)
            {
                flashColor[i] = QuickKit.Bad;
                AudioManager.PlayUI("alarm_beep", 0.5f);
                Strike("<color=#FFAA44>Ouch! That was one of ours.</color>");
            }
            else
            {
                // Cyan flash marks a hit; pals flash in QuickKit.Bad and expired tourists in
                // white.
                flashColor[i] = new Color(0.5f, 1f, 1f);
                hits++;
                AudioManager.PlayUI("zap", 0.5f);
                Rumble.Pulse(0.1f, 0.3f, 0.06f);
                Refresh();
                statusText.text = "<color=#7CFF8A>ZAP!</color>";
                if (hits >= need) { over = true; Win("All cameras fried. No photos, no proof!"); }
            }
        }

        /// <summary>
        /// Shared by expired tourists and zapped pals; updates the strike pips and ends the game at
        /// strikesAllowed.
        /// </summary>
        private void Strike(string msg)
        {
            strikes++;
            QuickKit.SetPips(pips, strikes);
            Rumble.Pulse(0.6f, 0.2f, 0.2f);
            if (strikes >= strikesAllowed)
            {
                over = true;
                statusText.text = "<color=#FF6666>Your photo is all over the internet. Busted!</color>";
                Finish(false, false);
            }
            else statusText.text = msg;
        }

        private void Refresh() => scoreText.text = $"ZAPPED: {hits} / {need}";

        /// <summary>
        /// Test helper that zaps at most one tourist per frame and never a pal, stopping when the
        /// game ends or after 60 s of unscaled time.
        /// </summary>
        public override IEnumerator SolveForTest()
        {
            float w = 0f;
            while (!over && w < 60f)
            {
                for (int i = 0; i < occupant.Length; i++)   // zap a tourist; leave the pals be
                {
                    if (occupant[i] && !isPal[i]) { Zap(i); break; }
                }
                w += Time.unscaledDeltaTime;   // not timeScale-based: spawns/timers run off dt
                yield return null;
            }
        }
    }
}
