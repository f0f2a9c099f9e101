/*
 * Each frame checks whether the local player stands within 0.9 horizontally and 1.2 vertically of
 * this pad. If so, Zap plays a sound and toast, then teleports the player to the destination after
 * 0.25 s. Cooldowns set on both pads stop the arrival from firing the return trip.
 */
using System.Collections;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;

namespace AlienGame.Hub
{
    /// <summary>
    /// Two-way beam pad inside the hub mothership: walk onto either pad and a short beam-up whisks you
    /// to the other.
    /// </summary>
    public class Telepad : MonoBehaviour
    {
        public Transform destination;
        public string label = "TROPHY ROOM";

        private float cooldownUntil;

        private void Update()
        {
            var pc = PlayerController.Instance;
            // Pads stay inactive while a screen holds input focus.
            if (!pc || !destination || Time.time < cooldownUntil || !InputFocus.PlayerHasFocus) return;
            Vector3 d = pc.transform.position - transform.position;
            if (Mathf.Abs(d.y) > 1.2f || new Vector2(d.x, d.z).magnitude > 0.9f) return;

            // The far pad gets the longer 2.5 s cooldown so the player can step off before it
            // triggers.
            cooldownUntil = Time.time + 1.5f;
            // The search covers the destination and its parents, so the destination may be a child
            // of the other pad.
            var other = destination.GetComponentInParent<Telepad>();
            if (other) other.cooldownUntil = Time.time + 2.5f;
            StartCoroutine(Zap(pc));
        }

        private IEnumerator Zap(PlayerController pc)
        {
            AudioManager.Play2D("beam_start", 0.7f, 0.03f);
            PlayerHUD.Instance?.ShowToast("Beaming to the " + label.ToLower() + "...");
            yield return new WaitForSeconds(0.25f);
            // The player lands 0.1 above the destination and takes its yaw.
            pc.Teleport(destination.position + Vector3.up * 0.1f, destination.eulerAngles.y);
            AudioManager.Play2D("abduct", 0.4f, 0.03f);
        }
    }
}
