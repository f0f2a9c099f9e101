using AlienGame.Save;

namespace AlienGame.Missions
{
    /// <summary>
    /// The end of one mission as this client sees it: built from the ResultPayload, then
    /// GameManager records it and adds the credits and unlocks; ResultsScreen and the hub show it.
    /// </summary>
    public class MissionResult
    {
        public string missionId;
        public bool success;
        public string failReason;
        public float timeSeconds;
        public StealthRating rating;
        public int bonusDone, bonusTotal;
        public int timesSpotted;
        public int score;
        public int damageDealt, clearPercent;
        public int playerCount;
        public ScoreBreakdown scoreBreakdown;

        /// <summary>Set by GameManager when the score beats the mission's record.</summary>
        public bool newBest;
        public int creditsEarned;
        /// <summary>Id of the weapon or upgrade this clear unlocked, or null.</summary>
        public string unlockedWeapon;
    }
}
