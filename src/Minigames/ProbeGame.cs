/*
 * Sets up the shared timing meter for a probe-themed round: it supplies texts, sounds and a
 * percentage readout, and Configure picks needle speed and green-zone width by difficulty before
 * placing the zone.
 */
using AlienGame.Audio;
using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Timing minigame: press CONFIRM when the needle is inside the green zone.
    /// </summary>
    public class ProbeGame : TimingGame
    {
        public override string Title => "PROBE-O-MATIC 3000";
        public override string Instructions =>
            "Press " + InputHints.Glyph(HintAction.Confirm) + " when the needle is in the green zone. Gently...";
        protected override Color AccentColor => new Color(0.3f, 0.9f, 1f);

        protected override string MeterLabel => "DNA";
        /// <summary>
        /// Shows the meter fraction as a rounded percentage, so 0.456 becomes 46%.
        /// </summary>
        protected override string MeterValue(float p) => Mathf.RoundToInt(p * 100f) + "%";
        protected override string HitSound => "probe_hit";
        protected override string MissSound => "probe_miss";
        protected override string MissText => "<color=#FFAA44>Careful! They stirred...</color>";
        protected override string FailText => "<color=#FF6666>OUCH! The specimen woke up!</color>";

        public void Configure(int difficulty)
        {
            // Difficulty 1 or lower gets the slower needle and the wider zone.
            speed = difficulty <= 1 ? 0.85f : 1.15f;
            zoneWidth = difficulty <= 1 ? 0.22f : 0.17f;
            PlaceZone();
        }
    }
}
