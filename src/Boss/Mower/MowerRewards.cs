using AlienGame.Hub;
using AlienGame.Net;
using AlienGame.Save;
using UnityEngine;

namespace AlienGame.Boss.Mower
{
    /// <summary>Where the Mownarch 9000's trophy lands in the cosmetics cabinet, and what beating it earns.</summary>
    public static class MowerRewards
    {
        public const string TrophyId = "mownarch_9000";
        public const string TrophyName = "The Mownarch 9000 (scrapped)";
        // bonus credits paid on the first win
        public const int BonusCredits = 50000;

        /// <summary>
        /// A first win is judged only by whether the blower weapon is already owned.
        /// </summary>
        public static bool Collected(SaveData save)
            => save != null && save.HasWeapon("blower");

        /// <summary>Unlocks the weapon, the cosmetics and the trophy.
        /// Returns true if this was the FIRST win (bonus paid).</summary>
        public static bool Grant(SaveData save, string missionTitle)
        {
            if (save == null) return false;
            // Must be read before UnlockWeapon, or every win would count as a repeat and the bonus
            // would never pay.
            bool first = !Collected(save);
            save.UnlockWeapon("blower");
            Cosmetics.GrantMowerRewards(save);
            // The trophy is added once, even on repeat wins; a null mission title is stored as an
            // empty string.
            if (!save.trophies.Exists(t => t.id == TrophyId))
                save.trophies.Add(new TrophyEntry { id = TrophyId, name = TrophyName, mission = missionTitle ?? "" });
            if (first)
            {
                save.credits += BonusCredits;
                save.totalCreditsEarned += BonusCredits;
            }
            return first;
        }
    }
}
