using AlienGame.Minigames;
using UnityEngine;

namespace AlienGame.Missions.Tower
{
    /// <summary>
    /// Crown Jewels heist: crack the case lock minigame first, then beam the crowns off their cushions.
    /// Builds on CollectObjective for target tracking.
    /// </summary>
    public class CrownHeistObjective : CollectObjective
    {
        public MinigameStation caseLock;

        public override string DisplayText
        {
            get
            {
                // Once completed, or with no case lock assigned, only the plain description shows.
                if (Completed || !caseLock) return description;
                return description + (caseLock.IsSolved ? " (the case is open!)" : " (crack the case lock first)");
            }
        }
    }
}
