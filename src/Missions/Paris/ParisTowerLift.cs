using System;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.UI;

namespace AlienGame.Missions.Paris
{
    /// <summary>Paris: the tower's lift car. Rides the local player between its two stops, moving the
    /// car and warping the rider along; while idle, the car follows a remote player riding it.</summary>
    public class ParisTowerLift : MonoBehaviour, IInteractable
    {
        [Tooltip("The car's position at this stop (the rider is put in the car here)")]
        public Transform here;
        [Tooltip("The car's position at the other stop (the ride ends here)")]
        public Transform destination;
        [Tooltip("Where the rider steps out at the other end")]
        public Transform exit;
        [Tooltip("The car (moves with the ride, purely visual)")]
        public Transform car;
        public float carYHere;
        public float carYThere;
        public float rideSeconds = 6f;
        public string prompt = "Ride the lift to the summit";

        /// <summary>Fired once when a ride ends.</summary>
        public static Action<ParisTowerLift> Arrived;

        /// <summary>Is a lift ride running right now?</summary>
        public static bool Riding { get; private set; }

        private PlayerController rider;
        private float t = -1f;

        /// <summary>
        /// Riding is static, so while any lift is running, every lift hides its prompt and refuses
        /// rides.
        /// </summary>
        public string GetPrompt(PlayerInteractor who) => Riding ? null : prompt;
        public bool CanInteract(PlayerInteractor who) => !Riding;

        public void Interact(PlayerInteractor who) => Ride();

        /// <summary>Step into the car and ride to the other stop.</summary>
        public void Ride()
        {
            var pc = PlayerController.Instance;
            // Only the local player can ride. t is -1 whenever no ride is running here.
            if (Riding || !pc || !destination || !here) return; // one ride at a time
            Riding = true;
            rider = pc;
            t = 0f;
            AudioManager.Play2D("power_on", 0.5f, 0.03f);
            AudioManager.Play2D("beam_up", 0.3f, 0.03f);
            PlayerHUD.Instance?.ShowToast(carYThere > carYHere ? "Going up! Please keep your tentacles inside the car." : "Going down. Mind the gap, monsieur.");
        }

        private void Update()
        {
            if (t < 0f)
            {
                // The idle branch follows remote riders, and only when the lift goes upward.
                if (Riding || !car || !here || !destination || carYThere <= carYHere ) return; // only upward lifts follow remote riders
                // a remote player is riding: move the car to their height
                float yDock = here.position.y, yTop = destination.position.y;
                float? remote = RemoteAvatar.RiderY(here.position, 1.6f, yDock + 0.5f, yTop + 0.6f);
                if (remote.HasValue)
                {
                    // Rider height is mapped onto the car's travel. With the dock at 0, the top at
                    // 100 and a rider at 50.05, f is 0.5 and the car sits halfway. The 0.05
                    // offsets the lift applied by the ride warp.
                    float f = Mathf.InverseLerp(yDock, yTop, remote.Value - 0.05f);
                    car.position = new Vector3(car.position.x, Mathf.Lerp(carYHere, carYThere, f),
                                               car.position.z);
                }
                return;
            }
            if (!rider) { Stop(); return; } // the rider is gone
            // rideSeconds is floored at 0.5, so a zero or negative value can't divide by zero or
            // make the ride instant. At the default, t reaches 1 after 6 s.
            t += Time.deltaTime / Mathf.Max(0.5f, rideSeconds);
            // Smoothstep eases the start and the end. Car and rider share k, so they stay aligned.
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));
            Vector3 p = Vector3.Lerp(here.position, destination.position, k);
            if (car) car.position = new Vector3(car.position.x, Mathf.Lerp(carYHere, carYThere, k),
                                                car.position.z);
            // The rider is re-warped every frame, so the player can't leave the car mid-ride.
            rider.Warp(p + Vector3.up * 0.05f); // keep the rider in the car
            if (t >= 1f)
            {
                // Without an exit, the rider steps out at the destination.
                rider.Warp((exit ? exit.position : destination.position) + Vector3.up * 0.1f);
                AudioManager.Play2D("ui_hint", 0.6f, 0.03f); // a little "ding"
                // Stop runs before Arrived, so handlers already see Riding false and may start
                // another ride.
                Stop();
                Arrived?.Invoke(this);
            }
        }

        private void Stop()
        {
            t = -1f; Riding = false;
            rider = null;
        }

        // don't leave the ride flag set if disabled mid-ride
        private void OnDisable() { if (t >= 0f) Stop(); }
    }
}
