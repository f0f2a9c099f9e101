/*
 * Keeps the potato shrunk to 12% of its authored scale, kinematic and unbeamable until the
 * greenhouse station is solved. It then grows over growSeconds with a fading wobble, and at full
 * size it gets physics and becomes beamable. Separately, only the server checks targets and
 * completes the objective once all of them are abducted.
 */
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Weapons;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// The giant mutant potato: a small, unbeamable prop in its planter until the greenhouse station is solved; then it swells
    /// to full size over <see cref="growSeconds"/>, gets physics and becomes beamable. The objective completes once every target
    /// has been abducted.
    /// </summary>
    public class MutantPotatoObjective : AbductObjective
    {
        public MinigameStation greenhouse;
        public Transform potato;
        public Rigidbody body;
        public BeamableProp prop;
        public float growSeconds = 6f;

        Vector3 fullScale;
        bool grown;
        float t = -1f;

        public bool Grown => grown;

        void Awake()
        {
            // The scale set in the scene is taken as the full size, so the potato must be authored
            // at its final scale.
            if (potato) { fullScale = potato.localScale; potato.localScale = fullScale * 0.12f; }
            if (prop) prop.beamable = false;
            // Remote clients never touch isKinematic, here or when the potato is grown.
            if (body && !Net.Net.IsRemoteClient) body.isKinematic = true;
        }

        void Update()
        {
            if (!grown && potato)
            {
                if (t < 0f && greenhouse && greenhouse.IsSolved) t = 0f;
                if (t >= 0f)
                {
                    t += Time.deltaTime;
                    float g = Mathf.Clamp01(t / growSeconds);
                    // The wobble shrinks from 4% to zero as g reaches 1; g*g*(3-2g) is a
                    // smoothstep, so at g=0.5 the scale is 0.12+0.88*0.5=0.56 of full.
                    float wobble = 1f + Mathf.Sin(t * 9f) * 0.04f * (1f - g);
                    potato.localScale = fullScale * Mathf.Lerp(0.12f, 1f, g * g * (3f - 2f * g)) * wobble;
                    if (g >= 1f)
                    {
                        grown = true;
                        potato.localScale = fullScale;
                        if (prop) prop.beamable = true;
                        if (body && !Net.Net.IsRemoteClient) body.isKinematic = false;
                        AudioManager.PlayLocal("impact_soft", potato.position, 1f, 40f);
                        if (Net.Net.IsServer) Toasts.All("A GIANT MUTANT POTATO burst out of the planter. Harvest time!");
                    }
                }
            }

            if (Completed || !Net.Net.IsServer || targets.Count == 0) return;
            // One null or unabducted target skips completion for this frame; an empty list returns
            // on the line above, so it never completes.
            foreach (var a in targets) if (!a || !a.IsAbducted) return;
            Complete();
        }

        public override string DisplayText => Completed ? description : description + (grown ? " (beam it up!)" : " (sabotage the greenhouse first)");
    }
}
