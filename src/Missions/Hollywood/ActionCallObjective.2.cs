using UnityEngine;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Missions.Hollywood
{
    /// <summary>
    /// Get the hypnotized director over to the cue's stand point by the camera
    /// crane: once they're there, they shout ACTION and the objective completes.
    /// Finishing the cue without the director there only earns a hint.
    /// </summary>
    public class ActionCallObjective : Objective
    {
        public NPCBrain director;
        public HypnoTask cue;
        public float radius = 2.6f;          // "standing on / near the crane"

        float hintCooldown;

        void Start()
        {
            if (cue)
            {
                // Turns off the cue's own proximity completion, leaving completion to this
                // objective.
                cue.proximityComplete = -1f;
                cue.Finished += OnTaskFinished;
            }
        }

        void OnDestroy()
        {
            if (cue) cue.Finished -= OnTaskFinished;
        }

        bool DirectorThere => director && director.isActiveAndEnabled && director.IsHypnotized &&
                              cue && HollywoodSet.FlatDistance(director.transform.position, cue.StandPoint) < radius;

        void OnTaskFinished()
        {
            // The hint is only for finishing the cue without the director there, at most every 6
            // s.
            if (Completed || !Net.Net.IsServer || DirectorThere || hintCooldown > 0f) return;
            hintCooldown = 6f;
            Toasts.All("Nobody listens to a hypnotized crew member yelling ACTION. Get the DIRECTOR up on that crane!");
        }

        void Update()
        {
            // The cooldown keeps falling past zero; only its sign is read.
            hintCooldown -= Time.deltaTime;
            if (Completed || !Net.Net.IsServer) return;
            // Completes from Update, so the director walking in after the cue also counts.
            if (!DirectorThere) return;
            director.Say("Aaaaand... ACTION!!", 3.5f);
            Complete();
        }
    }
}
