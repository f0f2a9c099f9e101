using System.Collections;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Player;

namespace AlienGame.Missions.Launch
{
    /// <summary>The gantry's up/down elevator panel: a platform moves between the service deck and the top of the
    /// tower. The player boards the platform; when the ride ends they're set down on the new deck.</summary>
    public class GantryElevator : MonoBehaviour, IInteractable
    {
        public Transform cage;
        public Transform bottomStop, topStop;
        [Tooltip("This panel sends the cage up (bottom panel) or down (top panel)")]
        public bool goesUp = true;
        public float seconds = 6f;
        public GantryElevator partner; // the other panel of the pair
        /// <summary>
        /// Static, so it is shared by every panel. Only one ride runs at a time anywhere, and both
        /// panels of a pair hide their prompt during it.
        /// </summary>
        private static bool riding;
        private bool ownsRide; // true while this panel's ride coroutine holds the shared flag

        public string GetPrompt(PlayerInteractor who) { return riding ? null : (goesUp ? "Ride the elevator UP the tower" : "Ride the elevator DOWN"); }
        public bool CanInteract(PlayerInteractor who) { return !riding && cage && bottomStop && topStop; }
        public void Interact(PlayerInteractor who)
        {
            var pc = PlayerController.Instance;
            if (!pc || riding) return;
            StartCoroutine(Ride(pc));
        }

        private void OnDisable()
        {
            // Unity stops this panel's coroutines here, so release the shared flag it was holding.
            if (ownsRide) { riding = false; ownsRide = false; }
        }

        private void Update()
        {
            // other players can stand on the cage and ride it up/down too
            if (riding || !goesUp || !cage || !bottomStop || !topStop) return;
            float? y = Net.RemoteAvatar.RiderY(bottomStop.position, 1.3f, bottomStop.position.y + 0.5f, topStop.position.y + 0.6f);
            // The cage sits 0.15 below the reported height and is clamped between the two stops.
            if (y.HasValue) cage.position = new Vector3(cage.position.x, Mathf.Clamp(y.Value - 0.15f, bottomStop.position.y, topStop.position.y), cage.position.z);
        }

        private IEnumerator Ride(PlayerController pc)
        {
            riding = true;
            ownsRide = true;
            Vector3 from = goesUp ? bottomStop.position : topStop.position;
            Vector3 to = goesUp ? topStop.position : bottomStop.position;
            AudioManager.PlayLocal("power_on", from + Vector3.up, 0.7f, 20f);
            var hum = LaunchSynth.PlayAt(LaunchSynth.Hum(), from, 0.5f, 25f, true, cage);
            float t = 0f;
            Vector3 offset = Vector3.up * 0.15f;
            // The player is placed 0.15 m above the start stop, and the same offset is kept each
            // frame.
            pc.Warp(from + offset);
            // Ends early if the player is destroyed. The cage is still snapped to the end stop
            // afterwards.
            while (t < seconds && pc)
            {
                t += Time.deltaTime;
                // SmoothStep eases the start and end. The snap below absorbs any overshoot of t
                // past seconds.
                float u = Mathf.SmoothStep(0, 1, t / seconds);
                Vector3 p = Vector3.Lerp(from, to, u);
                cage.position = p;
                pc.Warp(p + offset);
                yield return null;
            }
            cage.position = to;
            // Sets them down 2.2 m along the arrival stop's forward axis, clear of the platform.
            if (pc) pc.Warp(to + offset + (goesUp ? topStop.forward : bottomStop.forward) * 2.2f);
            if (hum) Destroy(hum.gameObject);
            AudioManager.PlayLocal("ui_click", to + Vector3.up, 0.8f, 15f);
            riding = false;
            ownsRide = false;
        }
    }
}
