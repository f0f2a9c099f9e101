namespace AlienGame.Missions.Arcade
{
    // Ramen Shop's 'Cursed Recipes': a CollectObjective that adds a status line
    // about the kitchen safe.
    public class RecipeHeistObjective : CollectObjective
    {
        public Minigames.MinigameStation safe;

        /// <summary>
        /// Without a safe assigned, only the plain description shows.
        /// </summary>
        public override string DisplayText => Completed || !safe
            ? description
            : description + (safe.IsSolved ? " (the safe is open!)" : " (crack the kitchen safe)");
    }
}
