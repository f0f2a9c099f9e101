/*
 * Counts player positions inside a box in the booth's local space. Once playersNeeded are inside
 * for holdSeconds in a row, it completes, with countdown toasts along the way. Counting and
 * completion run only where Net.IsServer is true, and any dip below the needed count resets the
 * hold. The flash and photo reveal are keyed to Completed, so they play on every instance.
 */
using AlienGame.Audio;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Arcade
{
    // Purikura Photo Booth: enough aliens together inside the booth for a few
    // seconds - the flash fires and the sticker prints out of the slot.
    public class PhotoBoothObjective : Objective
    {
        [Tooltip("Inside of the booth, in the booth's local space (floor at y = 0)")]
        public Vector3 halfExtents = new Vector3(0.95f, 1.2f, 0.75f);
        public Transform booth;
        public int playersNeeded = 2;
        public float holdSeconds = 3f;
        public Light flash;
        public GameObject photo;

        private float hold, cue, flashT;
        private bool shown;
        /// <summary>
        /// Starts at -1 so the first count always differs and can raise the toast.
        /// </summary>
        private int lastCount = -1;

        public int Inside { get; private set; }

        public override string DisplayText =>
            Completed ? description :
            Inside <= 0 ? description : $"{description} ({Inside}/{playersNeeded} in the booth)";

        private void Start()
        {
            if (photo) photo.SetActive(false);
            if (flash) flash.enabled = false;
        }

        /// <summary>
        /// Tests a point against a box with half-widths in x and z, and a height from -0.5 up to
        /// twice halfExtents.y, because the floor sits at local y = 0. It needs booth to be set;
        /// Update checks this before calling.
        /// </summary>
        public bool In(Vector3 p)
        {
            Vector3 lp = booth.InverseTransformPoint(p);
            return Mathf.Abs(lp.x) < halfExtents.x && Mathf.Abs(lp.z) < halfExtents.z
                && lp.y > -0.5f && lp.y < halfExtents.y * 2f;
        }

        private void Update()
        {
            if (flashT > 0f && flash)
            {
                flashT -= Time.deltaTime;
                // Fades linearly from 10.5 to 0 over the 0.35 s set at completion.
                flash.intensity = flashT * 30f;
                if (flashT <= 0f) flash.enabled = false;
            }
            if (Completed && !shown)
            {
                shown = true;
                if (photo) photo.SetActive(true);
                if (flash) { flash.enabled = true; flashT = 0.35f; }
                AudioManager.PlayLocal("power_on", booth ? booth.position : transform.position, 1f, 20f);
            }
            if (Completed || !booth || !AlienGame.Net.Net.IsServer) return;

            var positions = ArcadeKit.PlayerPositions();
            int count = 0;
            foreach (var v in positions) if (In(v)) count++;
            Inside = count;
            // Toasts only when a partial count changes, not on every frame.
            if (count != lastCount && count > 0 && count < playersNeeded)
                Toasts.All($"Purikura booth: \"Need more friends! Two aliens per photo!\"");
            lastCount = count;

            if (count < playersNeeded) { hold = 0f; cue = 0f; return; }
            hold += Time.deltaTime;
            cue -= Time.deltaTime;
            if (cue <= 0f)
            {
                cue = 1f;
                // With holdSeconds at 3, the toasts read 3, 2 and 1 about a second apart; once
                // left reaches 0, nothing is announced.
                int left = Mathf.CeilToInt(holdSeconds - hold);
                if (left > 0) Toasts.All($"Purikura booth: \"Strike a pose! {left}...\"");
            }
            if (hold >= holdSeconds)
            {
                Toasts.All("*FLASH!* \"KAWAII!!\" The booth prints a sparkly sticker of two little green tourists.");
                Complete();
            }
        }
    }
}
