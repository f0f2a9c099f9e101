using AlienGame.Audio;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Missions.Planets
{
    /// <summary>Heals the local player; used by pad rewards and pickups.</summary>
    public static class Medpack
    {
        /// <summary>Puzzle pads and bonus medpacks: heal this much.</summary>
        public const float PuzzleHeal = 25f;

        /// <summary>Global heal multiplier ("ease" difficulty).</summary>
        public static float HealScale = 1f;

        /// <summary>
        /// Returns false without healing when there is no local player or it is knocked out. The
        /// toast shows the health actually gained, which can be less than amount times HealScale.
        /// </summary>
        public static bool Give(float amount, string why = "Medpack")
        {
            var pc = PlayerController.Instance;
            var h = pc ? pc.GetComponent<PlayerHealth>() : null;
            if (!h || h.Dead) return false;
            float before = h.Current;
            h.Heal(amount * HealScale);
            AudioManager.PlayUI("minigame_win", 0.35f);
            HealthHUD.Healed();
            PlayerHUD.Instance?.ShowToast($"{why}: +{Mathf.RoundToInt(h.Current - before)} health");
            return true;
        }
    }

    /// <summary>A medpack lying on the ground; walks into it to heal, then hides for a while.</summary>
    public class MedpackPickup : MonoBehaviour
    {
        public float heal = 35f;
        public float respawnSeconds = 45f;
        public float radius = 1.1f;
        public GameObject visual;

        float readyAt;

        void Update()
        {
            bool ready = Time.time >= readyAt;
            if (visual && visual.activeSelf != ready) visual.SetActive(ready);
            if (visual && ready) visual.transform.Rotate(0f, 90f * Time.deltaTime, 0f, Space.World);
            if (!ready) return;
            var pc = PlayerController.Instance;
            if (!pc) return;
            var h = pc.GetComponent<PlayerHealth>();
            // Skipped within 0.5 of full health, so the pickup is not spent on a nearly healthy
            // player.
            if (!h || h.Dead || h.Current >= h.max - 0.5f) return;
            // Distance is measured from 0.8 m above the player's feet. The squared limit is
            // radius² × 2.2, about 1.48 × radius, which is 1.63 m at the default 1.1.
            if ((pc.transform.position + Vector3.up * 0.8f - transform.position).sqrMagnitude > radius * radius * 2.2f) return;
            // The cooldown starts only when the heal went through.
            if (Medpack.Give(heal))
                readyAt = Time.time + respawnSeconds;
        }
    }
}
