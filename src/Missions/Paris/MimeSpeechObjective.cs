using AlienGame.AI;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Paris
{
    /// <summary>Make the silent mime talk: hypnotize him, then get him to the tiny stage. The
    /// objective watches him (server-side) while hypnotized and within range of the stage.</summary>
    public class MimeSpeechObjective : Objective
    {
        public NPCBrain mime;
        public Transform stage;
        public float radius = 1.6f;
        private float scan;

        private void Update()
        {
            if (Completed || !Net.Net.IsServer || !mime || !stage) return;
            scan -= Time.deltaTime;
            if (scan > 0f) return;
            // The check runs five times a second rather than every frame.
            scan = 0.2f;
            // He must be hypnotized at the moment he is in range.
            if (!mime.isActiveAndEnabled || !mime.IsHypnotized) return;
            Vector3 d = mime.transform.position - stage.position;
            // Only horizontal distance counts, so the stage's height doesn't matter.
            d.y = 0f;
            if (d.magnitude > radius) return;
            Complete();
        }

        public override string DisplayText
            => Completed || !mime
                ? description
                : description + (mime.IsHypnotized ? " (now send him to the stage!)" : " (hypnotize him first)");
    }
}
