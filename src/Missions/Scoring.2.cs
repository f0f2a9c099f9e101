/*
 * Scores a finished mission from its counts. RateStealth turns sightings and the police flag into
 * a rating, Compute adds each category into a ScoreBreakdown, and RankFor maps the total to a
 * letter. For example, 6 objectives (3000), 1 bonus (750), 1000 speed and Sneaky (900) give 5650,
 * which is rank B.
 */
using UnityEngine;
using AlienGame.Core;
using AlienGame.Save;

namespace AlienGame.Missions
{
    public class ScoreBreakdown
    {
        public int objectivePoints, bonusPoints, speedPoints, stealthPoints, specimenPoints, pacifistPoints, total;
        public string rank;
        public StealthRating stealth;
    }

    // Rubric-style scoring: mission + bonus + time-relative speed, stealth rating
    // (Ghost/Sneaky/Messy — messy = police called), specimen grab and never-stunned bonuses.
    public static class Scoring
    {
        public const int PerObjective = 500, PerBonus = 750, PerExtraSpecimen = 150;
        public const int MaxSpeed = 2000, Ghost = 2000, Sneaky = 900, Pacifist = 400;

        public static StealthRating RateStealth(int timesSpotted, bool policeCalled)
        {
            // Zero sightings gives Ghost even if the police were called; Messy needs at least one
            // sighting plus a call.
            if (timesSpotted == 0) return StealthRating.Ghost;
            if (!policeCalled) return StealthRating.Sneaky;
            return StealthRating.Messy;
        }

        public static ScoreBreakdown Compute(int objectivesDone, int bonusDone, int extraSpecimens,
            float timeSeconds, float parSeconds, int timesSpotted, bool policeCalled, int stunsUsed)
        {
            var s = new ScoreBreakdown();
            s.objectivePoints = objectivesDone * PerObjective;
            s.bonusPoints = bonusDone * PerBonus;
            s.specimenPoints = extraSpecimens * PerExtraSpecimen;
            // Runs from 0 at 2.5× par to 1 at par or faster, clamped. With par 100 and a time of
            // 175, t = (175-250)/(100-250) = 0.5.
            float t = Mathf.InverseLerp(parSeconds * 2.5f, parSeconds, timeSeconds);
            // Rounds to the nearest 10 points. At t = 0.5: 2000*0.5/10 = 100, so 1000 speed
            // points.
            s.speedPoints = Mathf.RoundToInt(MaxSpeed * t / 10f) * 10;
            s.stealth = RateStealth(timesSpotted, policeCalled);
            // Messy stealth scores 0.
            s.stealthPoints = s.stealth == StealthRating.Ghost ? Ghost : s.stealth == StealthRating.Sneaky ? Sneaky : 0;
            s.pacifistPoints = stunsUsed == 0 ? Pacifist : 0;
            s.total = s.objectivePoints + s.bonusPoints + s.specimenPoints + s.speedPoints
                    + s.stealthPoints + s.pacifistPoints;
            s.rank = RankFor(s.total);
            return s;
        }

        public static string RankFor(int total)
        {
            // The thresholds run from highest to lowest, so the first match wins; anything under
            // 3000 is D.
            if (total >= 7500) return "S";
            if (total >= 6000) return "A";
            if (total >= 4500) return "B";
            if (total >= 3000) return "C";
            return "D";
        }
    }
}
