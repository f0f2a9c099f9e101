using AlienGame.Core;
using AlienGame.Missions.Planets;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Jungle
{
    /// <summary>The jungle warning: "Beware of heavy landing!" Landing after falling faster than
    /// the safe speed hurts. Local-only; each player gets their own ouch.</summary>
    public class JungleHeavyLanding : MonoBehaviour
    {
        public float safeSpeed = 12f;        // falling faster than this = it hurts
        public float damagePerSpeed = 4f;    // hp lost per m/s over the limit

        private bool wasGrounded = true;
        /// <summary>
        /// Most negative vertical speed this fall; always ≤ 0.
        /// </summary>
        private float fastest;               // the hardest the player's been yanked downward this fall

        private void Update()
        {
            var pc = PlayerController.Instance;
            var env = PlanetEnvironment.Instance;
            var h = env ? env.Health : null;
            if (!pc || !h) return;
            bool grounded = pc.IsGrounded;
            if (!grounded)
            {
                // still airborne: how fast are we falling (negative = downward)?
                fastest = Mathf.Min(fastest, pc.Velocity.y);
            }
            else if (!wasGrounded)
            {
                // first frame on solid ground: what did the landing cost (if anything)?
                float impact = -fastest;
                fastest = 0f;
                var done = MissionController.Instance;
                // No damage when already dead, without input focus, or after the mission has
                // ended. The fall is still forgotten.
                if (impact > safeSpeed && !h.Dead && InputFocus.PlayerHasFocus && !(done && done.Ended))
                {
                    h.Damage((impact - safeSpeed) * damagePerSpeed);
                    HealthHUD.Warn("HEAVY LANDING!");
                }
            }
            // Grounded frames never carry a fall over, so the next jump starts from zero.
            if (grounded) fastest = 0f;
            wasGrounded = grounded;
        }
    }
}
