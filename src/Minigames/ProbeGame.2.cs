using UnityEngine;
using AlienGame.Core;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Probe-o-matic: a needle swings back and forth; press while it is in the green zone to take
    /// the sample without waking the specimen.
    /// </summary>
    public class ProbeGame : TimingGame
    {
        public override string Title => "PROBE-O-MATIC 3000";
        public override string Instructions => "Press " + AlienGame.Core.InputHints.Glyph(AlienGame.Core.HintAction.Confirm) + " when the needle is in the green zone. Gently...";

        protected override Color AccentColor => new Color(0.3f, 0.9f, 1f);
        protected override string MeterLabel => "DNA";
        protected override string MeterValue(float p) => $"{Mathf.RoundToInt(p * 100f)}%";
        protected override string HitSound => "probe_hit";
        protected override string MissSound => "probe_miss";
        protected override string MissText => "<color=#FFAA44>Careful! They stirred...</color>";
        protected override string FailText => "<color=#FF6666>OUCH! The specimen woke up!</color>";

        public void Configure(int difficulty)
        {
            // Easy: slower needle and a wider zone.
            speed = difficulty <= 1 ? 0.85f : 1.15f;
            // Needle speed and zone width are set before PlaceZone, so the zone is placed with the
            // new width.
            zoneWidth = difficulty <= 1 ? 0.22f : 0.17f;
            PlaceZone();
        }
    }
}
