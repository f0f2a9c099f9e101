using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Missions.Hollywood
{
    /// <summary>
    /// Completes once the flying saucer sits inside a rolling MovieCamera's
    /// frame for holdSeconds. A player caught in the shot together with the
    /// saucer ruins the take ("CUT!") and resets the progress; while the
    /// camera isn't rolling the saucer only earns a hint. Toasts are throttled.
    /// </summary>
    public class InFrameObjective : Objective
    {
        public MovieCamera shot;
        public Transform prop;              // the saucer
        public float holdSeconds = 4f;

        Rigidbody rb;
        float cutCooldown;
        float hintCooldown;
        float enterCooldown;
        bool inShot;

        public float Progress { get; private set; }   // 0..holdSeconds

        void Start()
        {
            if (prop) rb = prop.GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Uses the centre of mass when there is a Rigidbody, which may differ from the pivot.
        /// </summary>
        Vector3 PropCenter => !rb ? prop.position : rb.worldCenterOfMass;

        public override string DisplayText =>
            Completed || !shot || shot.Rolling ? description : $"{description} (needs ACTION first)";

        bool AlienInShot()
        {
            bool any = false;
            foreach (Vector3 foot in HollywoodSet.PlayerPositions())
                if (shot.InFrame(foot + Vector3.up * 1f) || shot.InFrame(foot + Vector3.up * 0.4f))
                { any = true; break; }
            return any;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            cutCooldown -= dt;
            hintCooldown -= dt;
            // Cooldowns run on every peer each frame, but only the server reads them.
            enterCooldown -= dt;
            if (Completed || !Net.Net.IsServer || !shot || !prop || !prop.gameObject.activeInHierarchy) return;

            bool propVisible = shot.InFrame(PropCenter);
            if (!shot.Rolling)
            {
                // Progress is dropped to zero while not rolling, so time in frame beforehand never
                // counts.
                Progress = 0f;                                  // nobody's rolling yet
                if (propVisible && hintCooldown <= 0f)
                {
                    hintCooldown = 15f;
                    Toasts.All("The saucer looks fabulous in the shot... but nobody's rolling. Get the director to call ACTION!");
                }
                return;
            }

            // a player in the shot with the saucer ruins the take
            if (propVisible && AlienInShot())
            {
                if (cutCooldown <= 0f)
                {
                    cutCooldown = 5f;
                    Toasts.All("CUT! CUT! There's a little green guy in the shot! (Beam it in from out of frame)");
                    Audio.AudioManager.Play("alarm_beep", shot.transform.position, 0.5f, 0.02f, 25f);
                }
                Progress = 0f;
                inShot = false;
                return;
            }

            if (propVisible)
            {
                if (!inShot && enterCooldown <= 0f)
                {
                    enterCooldown = 4f;
                    Toasts.All("The saucer is in the shot! Hold it steady...");
                }
                inShot = true;
                // Example: with holdSeconds 4, four steady seconds in frame completes.
                Progress += dt;
                if (Progress >= holdSeconds)
                {
                    Toasts.All("\"...AND CUT! PRINT IT!\" The flying-saucer shot is in the can, and the saucer is REAL.");
                    Complete();
                }
            }
            else
            {
                inShot = false;
                // Decay at half speed: 2 s out of frame costs 1 s of progress, never below zero.
                Progress = Mathf.Max(0f, Progress - dt * 0.5f);   // out of frame, progress slowly decays
            }
        }
    }
}
