using UnityEngine;
using AlienGame.Minigames;

namespace AlienGame.Missions
{
    // A mission objective that is completed by beating a bonus minigame.
    public class MinigameObjective : Objective
    {
        public MinigameStation station;

        void Start()
        {
            // Nothing subscribes when no station is set, so the objective can then only complete
            // some other way. The handler is never removed here.
            if (station) station.Solved += Complete;
        }
    }
}
