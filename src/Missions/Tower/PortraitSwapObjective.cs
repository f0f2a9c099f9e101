using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Tower
{
    /// <summary>
    /// Swap the King's portrait: beam the (hung) portrait off the wall, then RELEASE the alien portrait
    /// within snapRadius of its empty hook for it to snap into place - at which moment the gallery's
    /// lights turn green and Long Live King Zorp. Two-stage so players can't "hang it from across the
    /// gallery": it has to come within arm's reach again.
    /// </summary>
    public class PortraitSwapObjective : Objective
    {
        public Transform hook;                 // empty wall frame, where the alien portrait belongs
        public Rigidbody alienPortrait;        // the portrait ON the ground you carry over (beamable)
        public Rigidbody royalPortrait;        // the King's portrait hanging on the wall
        [Tooltip("Release the alien portrait within this distance of the hook to hang it")]
        public float snapRadius = 1.6f;
        [Tooltip("The King counts as taken down once he's this far from his hook")]
        public float clearRadius = 1.2f;
        public Light galleryLight;             // turns to a warm green when done

        float scan, nag;

        /// <summary>
        /// Counts as down when the portrait is missing, inactive, or more than clearRadius (1.2m)
        /// from the hook.
        /// </summary>
        public bool RoyalDown => !royalPortrait || !royalPortrait.gameObject.activeInHierarchy || (royalPortrait.position - hook.position).magnitude > clearRadius;

        /// <summary>
        /// Held here means dynamic with gravity off. A released portrait has gravity on or is
        /// kinematic.
        /// </summary>
        bool Carried(Rigidbody rb) => rb && !rb.isKinematic && !rb.useGravity;

        public override string DisplayText
        {
            get
            {
                if (Completed) return description;
                return description + (RoyalDown ? " (now hang ours!)" : " (beam the King off the wall)");
            }
        }

        void Update()
        {
            // Only the server checks the swap and completes it.
            if (Completed || !Net.Net.IsServer || !hook || !alienPortrait) return;
            scan -= Time.deltaTime; nag -= Time.deltaTime;
            if (scan > 0f) return;
            // Checks run every 0.1s.
            scan = 0.1f;
            if (Carried(alienPortrait)) return;           // still in the Beamer's hand - wait for the release
            if (!alienPortrait.gameObject.activeInHierarchy) return;
            // The portrait must be released within snapRadius (1.6m) of the hook.
            if ((alienPortrait.position - hook.position).magnitude > snapRadius) return;
            if (!RoyalDown)
            {
                // The hint repeats at most every 6s while the King is still up.
                if (nag <= 0f) { Toasts.All("There's already a king on that wall. Beam him off first!"); nag = 6f; }
                return;
            }
            // snap the ALIEN portrait onto the hook and leave it un-beamable (it's a mounted exhibit now)
            alienPortrait.linearVelocity = Vector3.zero;
            alienPortrait.isKinematic = true;
            alienPortrait.position = hook.position;
            alienPortrait.rotation = hook.rotation;
            alienPortrait.transform.SetPositionAndRotation(hook.position, hook.rotation);
            var pr = alienPortrait.GetComponent<BeamableProp>();
            // Stops the mounted portrait from being beamed off again.
            if (pr) pr.beamable = false;
            AudioManager.Play("beam_arrive", hook.position, 0.8f, 0.06f, 30f);
            Toasts.All("Long live King Zorp the First! The portrait has been... updated.");
            Complete();
        }

        void LateUpdate()
        {
            // Blends deltaTime of the gap each frame, so the light eases toward green on every
            // peer that sees Completed.
            if (Completed && galleryLight) galleryLight.color = Color.Lerp(galleryLight.color, new Color(0.55f, 1f, 0.6f), Time.deltaTime);
        }
    }
}
