using System.Collections.Generic;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Storm
{
    /// <summary>
    /// s15b THE HUMAN FLEET (side mission): steal the star-chart disks. The count shows on the HUD
    /// and a globe's light turns red as its chart is taken.
    /// </summary>
    public class StarChartObjective : Objective
    {
        public List<Collectible> discs = new List<Collectible>();
        public List<Light> globeLights = new List<Light>();

        /// <summary>
        /// Holds indexes into discs, so each disc is counted once. Reordering discs at runtime
        /// would pair counts and lights with the wrong entries.
        /// </summary>
        private readonly HashSet<int> taken = new HashSet<int>();

        public int Done => taken.Count;

        public override string DisplayText =>
            Completed ? description : $"{description} ({taken.Count}/{discs.Count})";

        private void Update()
        {
            for (int i = 0; i < discs.Count; i++)
            {
                // Runs on every peer so the globe lights change everywhere. Toasts and completion
                // stay on the server.
                if (taken.Contains(i) || !discs[i]) continue;
                if (!discs[i].IsCollected) continue;
                taken.Add(i);
                // Lights pair with discs by index. A missing light is skipped.
                if (i < globeLights.Count && globeLights[i]) globeLights[i].color = new Color(1f, 0.3f, 0.25f);
                // Per-disc toast only before the last one. The last gets the completion toast.
                if (Net.Net.IsServer && !Completed && taken.Count < discs.Count)
                    Toasts.All($"Star chart stolen! ({taken.Count}/{discs.Count})");
            }
            // An empty disc list never completes.
            if (Net.Net.IsServer && !Completed && discs.Count > 0 && taken.Count >= discs.Count)
            {
                Toasts.All("All the star charts! The human fleet can't find its way home now.");
                Complete();
            }
        }
    }
}
