/*
 * Returns the player's upward launch speed for each bounce. At most once per quarter second, a
 * bounce also plays a jump sound, emits impact noise and reports itself to the bounce objective.
 * The server reports directly, while a client sends it through the local player's RPC.
 */
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Stealth;
using UnityEngine;

namespace AlienGame.Missions
{
    /// <summary>Trampoline surface: the PlayerController bounces off it, with an
    /// extra launch while Jump is held.  Each bounce makes noise.</summary>
    public class BounceSurface : MonoBehaviour
    {
        public float bounceVelocity = 9.5f;
        [Tooltip("Extra launch while holding Jump")]
        public float jumpBoost = 2f;
        public float noiseRadius = 3f;

        float lastBounce;

        public float Launch(PlayerController pc, bool jumpHeld)
        {
            if (Time.time - lastBounce > 0.25f)
            {
                lastBounce = Time.time;
                AudioManager.Play("jump", pc.transform.position, 0.6f, 0.15f, 30);
                GameActions.Noise(pc.transform.position, noiseRadius, NoiseKind.Impact, pc.gameObject, true);
                if (Net.Net.IsServer) BounceObjective.ServerBounce();
                else if (Net.Net.LocalPlayer) Net.Net.LocalPlayer.BounceRpc();
            }
            // The cooldown never changes the speed: with the defaults it is 9.5, or 11.5 while
            // Jump is held.
            return bounceVelocity + (jumpHeld ? jumpBoost : 0f);
        }
    }
}
