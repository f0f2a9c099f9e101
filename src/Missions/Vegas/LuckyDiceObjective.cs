using UnityEngine;

namespace AlienGame.Missions.Vegas
{
    // Retrieve the lucky dice (Lou drops them once he's shrunk).
    public class LuckyDiceObjective : Objective
    {
        public Collectible item;
        public LuckyDice dice;

        /// <summary>
        /// Only collecting completes this; the dropped text is just a prompt.
        /// </summary>
        void Start() { if (item) item.Collected += Complete; }

        public override string DisplayText
            => (!Completed && dice && dice.Dropped) ? description + " (dropped! grab them)" : description;
    }
}
