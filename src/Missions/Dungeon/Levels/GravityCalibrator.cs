/*
 * Runs a room task that can only be finished while its gravity zone is light. A local press in
 * heavy gravity plays a deny sound and stops there. A press in light gravity goes through
 * GameActions to the host's InteractServer, which checks the gravity again before CompleteServer
 * sets bit 2 of the NetEntity flags. Done reads that bit on every peer, and Update uses it to
 * float, lock and spin the plates and to show the completion effects once.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // A console whose plates can only be calibrated in light gravity; completing it
    // finishes the room task. Host-authoritative; plates are pure render
    public class GravityCalibrator : MonoBehaviour, IInteractable, IServerInteractable, IRoomTask
    {
        public GravityZone zone;
        [Tooltip("Plates that float in light gravity")]
        public Transform[] plates;
        public Renderer statusLight;
        public string verb = "Calibrate the gravity plates";

        private NetEntity entity;
        private bool done;   // server only (flags carry it to clients)
        /// <summary>
        /// Each plate's starting local position, which its float and lock offsets are added to.
        /// </summary>
        private Vector3[] rest;
        private float denyAt;
        private bool shown;

        public bool Done => done || (entity && (entity.flags & 2) != 0);
        public Vector3 Position => transform.position;

        /// <summary>
        /// A missing zone counts as light.
        /// </summary>
        private bool Light => !zone || !zone.Heavy;

        private void Awake()
        {
            entity = GetComponent<NetEntity>();
            rest = new Vector3[plates != null ? plates.Length : 0];
            for (int i = 0; i < rest.Length; i++) if (plates[i]) rest[i] = plates[i].localPosition;
        }

        public string GetPrompt(PlayerInteractor who)
        {
            if (Done) return null;
            return Light ? verb : "Too heavy! Wait for LIGHT gravity";
        }

        public bool CanInteract(PlayerInteractor who) => !Done;

        public void Interact(PlayerInteractor who)
        {
            if (!Light)   // local deny sound, no round-trip
            {
                // The deny sound plays at most once every 0.6 seconds.
                if (Time.time > denyAt) { denyAt = Time.time + 0.6f; AudioManager.PlayLocal("ui_deny", transform.position, 0.6f, 15f); }
                return;
            }
            GameActions.InteractEntity(this);
        }

        public void InteractServer(ulong byClient)
        {
            // The host rechecks the gravity
            if (zone && zone.Heavy && zone.UntilFlip < zone.heavySeconds - 0.4f) return;   // flipped between prompt and press
            // A press is still accepted while the zone is heavy if UntilFlip is within 0.4 of
            // heavySeconds. Otherwise heavy gravity rejects it.
            CompleteServer();
        }

        public void CompleteServer()
        {
            // Repeated calls do nothing once the task is done.
            if (Done) return;
            done = true;
            if (entity) entity.flags |= 2;
        }

        private void Update()
        {
            bool light = Light;
            for (int i = 0; i < rest.Length; i++)
            {
                if (!plates[i]) continue;
                Vector3 target = rest[i];
                if (Done) target += Vector3.up * 0.55f;                       // all locked on
                else if (light) target += Vector3.up * (0.45f + Mathf.Sin(Time.time * 2f + i * 1.7f) * 0.18f);   // floating
                // Plates ease up at rate 3 in light gravity and drop back at rate 14 in heavy
                // gravity.
                plates[i].localPosition = Vector3.Lerp(plates[i].localPosition, target,
                    Time.deltaTime * (light ? 3f : 14f));                      // heavy: they slam back down
                plates[i].Rotate(0f, (Done ? 120f : light ? 30f : 0f) * Time.deltaTime, 0f, Space.Self);
            }
            // shown makes the sound, light and toast fire once per instance, on the host and on
            // clients when the flag arrives.
            if (Done && !shown)
            {
                shown = true;
                AudioManager.PlayLocal("power_on", transform.position, 0.7f, 25f);
                if (statusLight) statusLight.sharedMaterial = MaterialLibrary.Toon(new Color(0.3f, 1f, 0.45f), 0f, new Color(0.4f, 1.6f, 0.6f));
                PlayerHUD.Instance?.ShowToast("Calibrator locked!");
            }
        }
    }
}
