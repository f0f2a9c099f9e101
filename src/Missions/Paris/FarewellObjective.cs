/*
 * Completes the farewell once its prerequisite objectives are done and a player has stood inside a
 * cylinder around spot for holdSeconds. Only the server checks and completes it. After that, any
 * peer that sees Completed starts the fireworks once.
 */
using Net = AlienGame.Net.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Paris
{
    /// <summary>Walk to the summit to say "farewell, Earth" — completes once the light show and the
    /// green tower are done and you've stood at the spot; then the fireworks start.</summary>
    public class FarewellObjective : Objective
    {
        /// <summary>The light show objective.</summary>
        public Objective lightShow;
        /// <summary>The green-tower objective — optional.</summary>
        public Objective paint;
        public Transform spot;
        public float radius = 4.5f;
        public float height = 3f;
        public float holdSeconds = 1.5f;
        public ParisFireworks fireworks;

        /// <summary>
        /// An unassigned prerequisite counts as done, so with neither set the objective is ready at
        /// once.
        /// </summary>
        public bool Ready => (!lightShow || lightShow.Completed) && (!paint || paint.Completed);

        private float held;
        private bool started;

        private bool Inside(Vector3 p)
        {
            var d = p - spot.position;
            // The zone is a cylinder of radius 4.5 and half-height 3 around spot. For example, a
            // player 2 above and 4 sideways is inside, but one 3.1 above is not.
            return Mathf.Abs(d.y) < height && new Vector2(d.x, d.z).magnitude < radius;
        }

        private void Update()
        {
            if (Completed && !started)
            {
                // The started latch keeps Play from being called again on later frames.
                started = true;
                if (fireworks) fireworks.Play();
            }
            if (Completed || !Net.Net.IsServer || !spot || !Ready) return;
            bool here = false;
            // In a networked session any one player inside is enough; otherwise only the local
            // player is checked.
            if (Net.Net.Active && Net.Net.Players.Count > 0)
            {
                foreach (var p in Net.Net.Players) if (p && Inside(p.transform.position)) here = true;
            }
            else if (PlayerController.Instance) here = Inside(PlayerController.Instance.transform.position);
            // Leaving the zone resets the timer, so the 1.5 seconds must be spent inside without a
            // break.
            held = here ? held + Time.deltaTime : 0f;
            if (held < holdSeconds) return;
            Net.Toasts.All("AU REVOIR, EARTH! Fireworks over Paris... next stop: DEEP SPACE.");
            Complete();
        }

        public override string DisplayText
            => Completed ? description : description + (Ready ? " (go to the summit!)" : " (light show + green tower first)");
    }
}
