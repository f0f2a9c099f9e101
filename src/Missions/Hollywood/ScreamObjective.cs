/*
 * On the server, every 0.2 s while the actress can react, all decoys in the scene are scanned; the
 * first within radius on the flat and 3 m vertically triggers a single scream that speaks, plays
 * audio, emits noise and completes the objective.
 */
using UnityEngine;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Stealth;
using AlienGame.Weapons;

namespace AlienGame.Missions.Hollywood
{
    /// <summary>
    /// Dolores' scream: land a decoy near the actress while she is free to react and she
    /// lets out the scream of her career, which completes the objective.
    /// </summary>
    public class ScreamObjective : Objective
    {
        public NPCBrain actress;
        public float radius = 6f;
        private float scan;

        bool CanScream
        {
            get
            {
                if (!actress || !actress.isActiveAndEnabled || actress.KnockedOut) return false;
                switch (actress.State)
                {
                    // In any of these states she is not free to react, so no decoy counts.
                    case BrainState.Abducted: case BrainState.Stunned: case BrainState.Hypnotized:
                    case BrainState.Commanded: case BrainState.Carried: case BrainState.Falling: return false;
                    default: return true;
                }
            }
        }

        void Update()
        {
            // Completed stops further scans, which makes the scream one-shot.
            if (Completed || !Net.Net.IsServer || !CanScream) return;
            scan -= Time.deltaTime;
            if (scan > 0f) return;
            // Throttles the scene-wide FindObjectsByType scan to five times a second.
            scan = 0.2f;
            var p = actress.transform.position;
            foreach (var d in Object.FindObjectsByType<DecoyInstance>(FindObjectsSortMode.None))
            {
                var rb = d.GetComponent<Rigidbody>();
                // A decoy with no Rigidbody at all still counts.
                if (rb && !rb.isKinematic) continue;                    // thrown, not yet in orbit
                if (HollywoodSet.FlatDistance(d.transform.position, p) > radius) continue;
                if (Mathf.Abs(d.transform.position.y - p.y) > 3f) continue;
                Scream();
                return;
            }
        }

        void Scream()
        {
            actress.Say("AAAAAAAAAHHHHHH!!! ...was that okay?", 3.5f);
            AudioManager.Play("scream", actress.transform.position, 1f, 0.03f, 40f);
            // The scream is also emitted as a Voice noise for the stealth system.
            NoiseSystem.Emit(actress.transform.position, 9f, NoiseKind.Voice, actress.gameObject);
            Toasts.All("Dolores let out the scream of her career - and the second unit got it all on film!");
            Complete();
        }
    }
}
