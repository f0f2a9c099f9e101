/*
 * Shows a three-reel slot machine whose results callers choose; nothing here decides an outcome.
 * BeginSpin sets deadlines, and Update then cycles each reel by enabling one SymN child at a time.
 * During the lucky window every reel snaps to Seven, and if the spin is rigged the last reel shows
 * its Lock instead. Show ends the spin with fixed faces, Jackpot flashes gold and Tilt flashes
 * red. Update checks these in order: spinning first, then flash, then tilt, then idle.
 */
using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// Three slot reels: a fixed symbol set, a spin/stop state machine, and a marquee that
    /// strobes in sync with whatever's happening on it (spinning, a lucky-window stop, a settled win,
    /// or a rigged jackpot whose last reel locks).
    /// </summary>
    public class SlotReels : MonoBehaviour
    {
        /// <summary>
        /// These ids index Names and the Sym0–Sym4 children under each reel.
        /// </summary>
        public const int Cherry = 0, Bell = 1, Bar = 2, Coin = 3, Seven = 4, Count = 5;
        public static readonly string[] Names = { "CHERRY", "BELL", "BAR", "COIN", "SEVEN" };

        public Transform[] reels = new Transform[3];

        [Tooltip("Marquee bulbs etc. that strobe in the lucky window / on a jackpot")]
        public Renderer[] lights;
        public Light marqueeLight;

        int[] shown = { 4, 4, 4 };
        /// <summary>
        /// All of these are absolute Time.time deadlines.
        /// </summary>
        float spinEnd, syncStart, syncEnd, flashUntil, tiltUntil;
        bool rigged, spinning;

        GameObject[,] sym;
        GameObject[] locks;
        Vector3[] reelHome;
        Material lightIdle, lightGold, lightRed, lightAmber, lastLights;

        /// <summary>
        /// The flag alone can stay true after spinEnd, until Update clears it, so the time is
        /// checked as well.
        /// </summary>
        public bool Spinning => spinning && Time.time < spinEnd;
        public bool InLuckyWindow => Spinning && Time.time >= syncStart && Time.time <= syncEnd;
        public int Shown(int reel) => shown[reel];

        void Awake()
        {
            sym = new GameObject[3, 5];
            locks = new GameObject[3];
            reelHome = new Vector3[3];
            for (int r = 0; r < 3; r++)
            {
                // A missing reel leaves null entries, which Set skips.
                if (!reels[r]) continue;
                reelHome[r] = reels[r].localPosition;
                for (int i = 0; i < Count; i++)
                {
                    var t = reels[r].Find("Sym" + i);
                    sym[r, i] = t ? t.gameObject : null;
                }
                var l = reels[r].Find("Lock");
                locks[r] = l ? l.gameObject : null;
            }
            lightIdle = MaterialLibrary.Toon(new Color(1f, 0.92f, 0.6f), 0f, new Color(1f, 0.85f, 0.5f) * 1.2f);
            lightGold = MaterialLibrary.Toon(new Color(1f, 0.85f, 0.2f), 0f, new Color(1f, 0.75f, 0.15f) * 4f);
            lightRed = MaterialLibrary.Toon(new Color(1f, 0.2f, 0.2f), 0f, new Color(1f, 0.1f, 0.1f) * 3.5f);
            lightAmber = MaterialLibrary.Toon(new Color(1f, 0.55f, 0.15f), 0f, new Color(1f, 0.45f, 0.1f) * 2.5f);
            Show(Seven, Seven, Seven);
        }

        /// <summary>
        /// Called at time 10 with (4, 2, 1, true), the spin ends at 14 and the window runs from 12
        /// to 13. A window past spinEnd never shows.
        /// </summary>
        public void BeginSpin(float seconds, float syncAfter, float syncFor, bool isRigged)
        {
            spinning = true;
            spinEnd = Time.time + seconds;
            syncStart = Time.time + syncAfter;
            syncEnd = syncStart + syncFor;
            rigged = isRigged;
        }

        public void Show(int a, int b, int c)
        {
            spinning = false;
            shown[0] = a; shown[1] = b; shown[2] = c;
            for (int r = 0; r < 3; r++)
            {
                Set(r, shown[r], false);
                if (reels[r]) reels[r].localPosition = reelHome[r];
            }
        }

        public void Jackpot()
        {
            Show(Seven, Seven, Seven);
            // The flash shows only when no spin is running, because Update's spinning branch
            // returns first.
            flashUntil = Time.time + 5f;
        }

        public void Tilt()
        {
            spinning = false;
            tiltUntil = Time.time + 2.5f;
        }

        /// <summary>
        /// Exactly one symbol is visible; when locked, all symbols hide and the Lock object shows.
        /// </summary>
        void Set(int r, int s, bool locked)
        {
            if (sym == null) return;
            for (int i = 0; i < Count; i++)
                if (sym[r, i]) sym[r, i].SetActive(!locked && i == s);
            if (locks[r]) locks[r].SetActive(locked);
        }

        void Update()
        {
            float t = Time.time;
            if (Spinning)
            {
                bool win = t >= syncStart && t <= syncEnd;
                // The reels slow for the 0.9 s before the window opens.
                bool slow = !win && t >= syncStart - 0.9f && t < syncStart;
                for (int r = 0; r < 3; r++)
                {
                    if (win)
                    {
                        Set(r, Seven, rigged && r == 2);
                        if (reels[r]) reels[r].localPosition = reelHome[r];
                    }
                    else
                    {
                        // Reels turn at 14, 17 and 20 symbols per second, left to right. The 1.7
                        // offset keeps them from changing in step.
                        float rate = slow ? 6f : 14f + r * 3f; // faster from left to right
                        float at = t * rate + r * 1.7f;
                        // For example, at t = 2 on reel 1, at = 35.7, and 35 % 5 gives Cherry.
                        Set(r, Mathf.FloorToInt(at) % Count, false);
                        // Slides each reel from 0.175 above home to 0.175 below as each symbol
                        // goes by.
                        if (reels[r]) reels[r].localPosition = reelHome[r] + Vector3.down * (Mathf.Repeat(at, 1f) - 0.5f) * 0.35f;
                    }
                }
                // In the window the bulbs strobe at 8 Hz, red if rigged or gold otherwise, against
                // idle. They are solid amber while slowing and alternate idle/amber at 3 Hz during
                // the rest of the spin.
                SetLights(win ? (Mathf.Repeat(t * 8f, 1f) < 0.5f ? (rigged ? lightRed : lightGold) : lightIdle)
                    : slow ? lightAmber
                    : Mathf.Repeat(t * 3f + 0.5f, 1f) < 0.5f ? lightIdle : lightAmber,
                    win ? (rigged ? new Color(1f, 0.2f, 0.2f) : new Color(1f, 0.8f, 0.3f)) : new Color(1f, 0.6f, 0.3f), win ? 6f : 2f);
                return;
            }
            if (spinning && t >= spinEnd) spinning = false;
            if (t < flashUntil)
            {
                SetLights(Mathf.Repeat(t * 10f, 1f) < 0.5f ? lightGold : lightIdle, new Color(1f, 0.8f, 0.3f), 8f);
                return;
            }
            if (t < tiltUntil)
            {
                SetLights(Mathf.Repeat(t * 6f, 1f) < 0.5f ? lightRed : lightIdle, new Color(1f, 0.15f, 0.15f), 6f);
                return;
            }
            SetLights(lightIdle, new Color(1f, 0.7f, 0.45f), 2f);
        }

        /// <summary>Sets the marquee Light's colour/intensity every call; the bulb renderers only get
        /// a new material when it changes.</summary>
        void SetLights(Material m, Color c, float intensity)
        {
            if (marqueeLight) { marqueeLight.color = c; marqueeLight.intensity = intensity; }
            // Starts as null, so the first call always assigns a material.
            if (m == lastLights || lights == null) return;
            lastLights = m;
            foreach (var r in lights) if (r) r.sharedMaterial = m;
        }
    }
}
