using UnityEngine;
using AlienGame.Save;

namespace AlienGame.Missions
{
    /// <summary>
    /// End-of-mission scoring. Pure function of what happened — no persistence,
    /// no UI — so it's trivially testable and MissionController just calls it.
    ///
    /// Points come from objectives, bonus objectives, extra specimens, speed
    /// against par, stealth (Ghost/Sneaky tiers) and a pacifist bonus for using
    /// no stuns.
    /// </summary>
    public static class Scoring
    {
        public const int PerObjective = 500;
        public const int PerBonus = 750;
        public const int PerExtraSpecimen = 150;
        public const int MaxSpeed = 2000;
        public const int Ghost = 2000;
        public const int Sneaky = 900;
        public const int Pacifist = 400;

        /// <summary>
        /// Zero sightings gives Ghost even if the police were called.
        /// </summary>
        public static StealthRating RateStealth(int timesSpotted, bool policeCalled) =>
            timesSpotted == 0 ? StealthRating.Ghost
            : policeCalled ? StealthRating.Messy
            : StealthRating.Sneaky;

        public static ScoreBreakdown Compute(
            int objectivesDone,
            int bonusDone,
            int extraSpecimens,
            float timeSeconds,
            float parSeconds,
            int timesSpotted,
            bool policeCalled,
            int stunsUsed)
        {
            var b = new ScoreBreakdown();
            b.objectivePoints = objectivesDone * PerObjective;
            b.bonusPoints = bonusDone * PerBonus;
            b.specimenPoints = extraSpecimens * PerExtraSpecimen;

            // Hitting par exactly = full speed bonus; two and a half times par = nothing.
            float speedFactor = Mathf.InverseLerp(parSeconds * 2.5f, parSeconds, timeSeconds);
            // Example: a factor of 0.333 gives 666.7 / 10, rounded to 67, which makes 670.
            b.speedPoints = Mathf.RoundToInt(MaxSpeed * speedFactor / 10f) * 10; // round to nearest 10

            b.stealth = RateStealth(timesSpotted, policeCalled);
            b.stealthPoints = b.stealth == StealthRating.Ghost ? Ghost
                : b.stealth == StealthRating.Sneaky ? Sneaky
                : 0;
            b.pacifistPoints = stunsUsed == 0 ? Pacifist : 0;

            b.total = b.objectivePoints + b.bonusPoints + b.specimenPoints
                + b.speedPoints + b.stealthPoints + b.pacifistPoints;
            b.rank = RankFor(b.total);
            return b;
        }

        public static string RankFor(int total)
        {
            // For example, 3 objectives (1500) + full speed (2000) + Ghost (2000) + Pacifist (400)
            // = 5900, a B.
            if (total >= 7500) return "S";
            if (total >= 6000) return "A";
            if (total >= 4500) return "B";
            if (total >= 3000) return "C";
            return "D";
        }
    }

    public class ScoreBreakdown
    {
        public int objectivePoints, bonusPoints, speedPoints, stealthPoints, specimenPoints, pacifistPoints;
        public int total;
        public string rank;
        public StealthRating stealth;
    }
}
