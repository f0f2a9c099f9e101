using System;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Stealth;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions
{
    /// <summary>Something you walk up to and press Interact to take — a laptop, an
    /// evidence file, a briefcase.
    ///
    /// Grabbing it can make noise (<see cref="grabNoise"/>), which nearby guards
    /// may hear; at 0 it is taken silently.</summary>
    public class Collectible : MonoBehaviour, IInteractable
    {
        public string itemName = "Thing";
        [Tooltip("Noise made when grabbing it (0 = silent)")]
        public float grabNoise;
        public string pickupSound = "pickup";
        bool collected;
        /// <summary>Fires once, when it is taken.</summary>
        public event Action Collected;

        /// <summary>Taken — by anyone.  Also read from the synced entity flag, so
        /// every client agrees.</summary>
        public bool IsCollected
        {
            get
            {
                if (collected) return true;
                var net = GetComponent<NetEntity>();
                // Bit 1 of the synced flags means taken, so clients see it even though their local
                // collected is false.
                return net && (net.flags & 1) != 0;
            }
        }

        void Start()
        {
            // Abducting it takes it too.
            var grab = GetComponent<Abductable>();
            // Abducting it counts as taken with no player name, so the toast falls back to the
            // plain wording.
            if (grab) grab.Abducted += () => CollectServer(null);
        }

        public string GetPrompt(PlayerInteractor who) => IsCollected ? null : "Take " + itemName;
        public bool CanInteract(PlayerInteractor who) => !IsCollected;

        public void Interact(PlayerInteractor who)
        {
            if (grabNoise > 0) NoiseSystem.Emit(transform.position, grabNoise, NoiseKind.Impact, gameObject, true);
            var hands = who.GetComponentInChildren<FirstPersonHands>();
            if (hands)
            {
                hands.SetLeftPose(FirstPersonHands.LeftPose.Reach);
                hands.PlayReach(); hands.Invoke(nameof(FirstPersonHands.ResetLeft), 0.4f);
            }
            AudioManager.PlayLocal(pickupSound, transform.position, 0.7f, 30f);
            GameActions.Collect(this);
            // A remote client hides the item at once instead of waiting for the server to confirm.
            if (Net.Net.IsRemoteClient) gameObject.SetActive(false);
        }

        /// <summary>Committed on the server (directly in single-player).  Once, ever:
        /// a second take on the same thing — someone beat you to it — changes nothing.</summary>
        public void CollectServer(string byPlayer)
        {
            // The guard makes the Collected event and the toast fire only once, even if two
            // players grab it together.
            if (collected) return;
            collected = true;
            var ent = GetComponent<NetEntity>();
            // Sets the same bit that IsCollected reads on clients.
            if (ent) ent.flags |= 1;

            Toasts.All(string.IsNullOrEmpty(byPlayer) || !Net.Net.IsMultiplayer ? "Got the " + itemName + "!" : byPlayer + " grabbed the " + itemName + "!");
            Collected?.Invoke();

            // Prop pickups disappear; live ones (an abducted guard) stay.
            if (gameObject.activeSelf && !GetComponent<Abductable>()) gameObject.SetActive(false);
        }
    }
}
