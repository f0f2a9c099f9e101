/*
 * Completes, on the server, once the relic is collected. While the glyph door is unsolved, the HUD
 * text adds a hint.
 */
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Weapons;
using AlienGame.Missions.Planets;

namespace AlienGame.Missions.Jungle
{
    /// <summary>Decode the glyph door, then collect the temple relic.</summary>
    public class TempleRelicObjective : Objective
    {
        public MinigameStation door;
        public Collectible relic;

        public override string DisplayText
        {
            get
            {
                if (Completed) return description;
                // The hint shows only when a door is assigned and unsolved. With no door the plain
                // description shows.
                if (door && !door.IsSolved) return description + " (decode the glyph door first)";
                return description;
            }
        }

        private void Update()
        {
            // Completion depends only on the relic; the door's state is not checked here.
            if (Completed || !Net.Net.IsServer || !relic || !relic.IsCollected) return;
            Toasts.All("Grandpa Zorp's idol is coming home. He looks... smug.");
            Complete();
        }
    }
}
