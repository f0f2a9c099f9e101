using UnityEngine;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Missions.Launch
{
    /// <summary>Pick up ALL the lucky peanuts hidden around the launch site. Picking them up wakes the rocket's
    /// director, who panics: "MY LUCKY PEANUTS?!".</summary>
    public class LuckyPeanutsObjective : CollectObjective
    {
        public NPCBrain director;
        private bool reacted;

        private static readonly string[] Lines = { "My... my PEANUTS?!", "Nobody launches without the lucky peanuts!", "Check the vending machine! Check EVERYWHERE!" };

        private void Update()
        {
            // Server only. reacted is set even when there is no director, so the reaction is never
            // retried.
            if (!Completed || reacted || !Net.Net.IsServer) return;
            reacted = true;
            if (director && director.isActiveAndEnabled) StartCoroutine(Panic());
        }

        private System.Collections.IEnumerator Panic()
        {
            // Each line shows for 2.6 s and lines are 2.8 s apart, so they never overlap.
            yield return new WaitForSeconds(1.5f);
            foreach (var l in Lines)
            {
                // Stops if the director is gone, disabled, or hypnotized mid-speech.
                if (!director || !director.isActiveAndEnabled || director.IsHypnotized) yield break;
                director.Say(l, 2.6f);
                yield return new WaitForSeconds(2.8f);
            }
        }
    }
}
