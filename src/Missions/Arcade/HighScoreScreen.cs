/*
 * Watches a MinigameStation. On the first frame it reports solved, it swaps every screen texture
 * through ArcadeKit.SetScreen, writes scoreText into each label, turns the glow green and plays a
 * win sound. After that, Update only pulses the glow for four seconds and then leaves it at
 * intensity 2.
 */
using AlienGame.Audio;
using AlienGame.Minigames;
using UnityEngine;

namespace AlienGame.Missions.Arcade
{
    // 'Ace Pilot Leaderboard': once the station is solved, the screens swap and the
    // board shows the new scores.
    public class HighScoreScreen : MonoBehaviour
    {
        public MinigameStation station;
        public Renderer[] screens;
        public Texture after;
        public TextMesh[] scoreLabels;       // board names + scores
        public string scoreText = "1. ZRP  99990\n2. KEN  12340\n3. AAA  08800";
        public Light glow;

        /// <summary>
        /// swapped makes the swap one-shot; flash counts down the pulsing period.
        /// </summary>
        private bool swapped;
        private float flash;

        private void Update()
        {
            if (swapped)
            {
                if (flash > 0f && glow)
                {
                    flash -= Time.deltaTime;
                    // |sin(12t)| runs 0..1, so intensity swings between 2 and 6 about four times a
                    // second.
                    glow.intensity = 2f + Mathf.Abs(Mathf.Sin(Time.time * 12f)) * 4f;
                    if (flash <= 0f) glow.intensity = 2f;
                }
                return;
            }
            if (!station || !station.IsSolved) return;

            swapped = true;
            flash = 4f;
            if (screens != null) foreach (var r in screens) ArcadeKit.SetScreen(r, after);
            if (scoreLabels != null) foreach (var t in scoreLabels) if (t) t.text = scoreText;
            if (glow)
            {
                glow.color = new Color(0.4f, 1f, 0.45f);
                glow.enabled = true;
            }
            AudioManager.PlayLocal("minigame_win", transform.position, 0.8f, 35f);
        }
    }
}
