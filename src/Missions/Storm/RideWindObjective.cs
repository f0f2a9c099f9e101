using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Storm
{
    /// <summary>
    /// s15b WEATHER BUOY (last beat): ride the updraft up to the buoy deck. Completes when
    /// any player (host) or the local player (solo) is standing on the deck.
    /// </summary>
    public class RideWindObjective : Objective
    {
        public Transform deck;
        public float deckRadius = 3.2f;
        public Transform updraft;

        private void Update()
        {
            // Only the server decides completion.
            if (Completed || !Net.Net.IsServer || !deck) return;
            // Networked players are checked when a session has any. Otherwise the local player is
            // checked.
            if (Net.Net.Active && Net.Net.Players.Count > 0)
            {
                foreach (var np in Net.Net.Players)
                    if (np && np.gameObject.activeInHierarchy && OnDeck(np.transform.position)) { Done(); return; }
            }
            else
            {
                var p = PlayerController.Instance;
                if (p && OnDeck(p.transform.position)) Done();
            }
        }

        /// <summary>
        /// Horizontal distance must be under deckRadius, and height must be between 0.4 m below and
        /// 1.3 m above the deck origin. Example: 3 m out and 1 m up counts, 1.5 m up does not.
        /// </summary>
        private bool OnDeck(Vector3 p)
        {
            var d = p - deck.position;
            float dy = d.y;
            d.y = 0f;
            return d.magnitude < deckRadius && dy > -0.4f && dy < 1.3f;
        }

        private void Done()
        {
            Toasts.All("WHEEEE! You rode the storm all the way up to the weather buoy!");
            Complete();
        }
    }
}
