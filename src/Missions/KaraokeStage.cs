using UnityEngine;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Missions
{
    // M02 BONUS KARAOKE STAGE.
    // USAGE: place on the karaoke stage. Flying Barb onto the stage and LETTING GO on it counts
    // for Karaoke Starring Barb. A landing still counts for a short grace time after the beam
    // lets go, because the singer is usually still falling when released.
    public class KaraokeStage : MonoBehaviour
    {
        public NPCBrain singer;
        public HypnoTask sing;
        [Tooltip("Horizontal distance from this point that counts as 'on the stage'")]
        public float radius = 2.4f;
        [Tooltip("How long after the beam lets go a landing still counts")]
        public float graceSeconds = 4f;

        bool wasCarried;
        float lastCarried = -100f;

        void Update()
        {
            // Only the server decides, so the objective is completed exactly once.
            if (!singer || !sing || sing.IsDone || !Net.Net.IsServer) return;

            // Carried or Falling refreshes the grace timer every frame, so the grace time is
            // measured from the last frame the singer was held or still falling, not from the
            // moment of release.
            if (singer.State == BrainState.Carried || singer.State == BrainState.Falling)
            {
                lastCarried = Time.time;
                wasCarried = true;
                return;
            }
            // Without a recent carry, nothing counts: a singer who walks onto the stage on her own
            // never completes the objective.
            if (!wasCarried) return;
            // Once the grace time runs out the carry is forgotten; a later landing needs a fresh
            // carry.
            if (Time.time - lastCarried > graceSeconds) { wasCarried = false; return; }

            // Only horizontal distance counts, so a singer standing on a raised stage floor is
            // still inside the radius.
            Vector3 d = singer.transform.position - transform.position; d.y = 0f;
            if (d.magnitude > radius) return;
            // The carry is still remembered here, so a singer who is abducted or disabled inside
            // the radius can still count if she comes back within the grace time.
            if (singer.State == BrainState.Abducted || !singer.isActiveAndEnabled) return;
            // Cleared before completing so this landing cannot be counted again.
            wasCarried = false;

            // The performance is the point - Barb came to sing, so SHE is sent to the stage,
            // hypnotized so she stays there.
            if (!singer.IsHypnotized) singer.Hypnotize(90f);
            singer.Command(sing.StandPoint, sing);
            singer.Say("♪ Fly me to the mothership... ♪", 4f);
            sing.ForceComplete(singer.displayName + " took the stage: " + sing.taskName + "!");
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.4f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
