/*
 * Gels, floods and lens renderers are paired by list index. Each frame, every newly collected gel
 * turns its own flood and lens green exactly once. When all gels are in, or the objective is
 * already completed, the tower's materials are swapped once. Only the server announces progress
 * and completes the objective.
 */
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Core;

namespace AlienGame.Missions.Paris
{
    /// <summary>Each floodlight whose gel has been collected turns alien-green. When every light has been hit the
    /// tower's own materials flip to Martian green - visible from all over Paris (well, from the HUD of it).</summary>
    public class TowerPaintObjective : Objective
    {
        public UnityEngine.Light[] floods;
        public UnityEngine.Renderer[] floodLenses;
        public UnityEngine.Material lensGreen;
        [Tooltip("Renderers of the tower model (their materials are swapped for green ones once every flood is green)")]
        public UnityEngine.Renderer[] tower;
        public UnityEngine.Material towerGreen, towerGreenDark;
        public System.Collections.Generic.List<Collectible> gels = new System.Collections.Generic.List<Collectible>();
        public Color green = new Color(0.35f, 1f, 0.35f);
        /// <summary>
        /// Indices of gels already handled; IsCollected stays true, so without this set the flood
        /// brightening would repeat every frame.
        /// </summary>
        private System.Collections.Generic.HashSet<int> done = new System.Collections.Generic.HashSet<int>();
        private bool painted;

        public bool Painted => painted;
        public int Done => done.Count;
        public override string DisplayText => Completed ? description : $"{description} ({done.Count}/{gels.Count})";

        private void Update()
        {
            for (int i = 0; i < gels.Count; i++)
            {
                if (!done.Contains(i) && gels[i] && gels[i].IsCollected)
                {
                    done.Add(i);
                    // The flood and lens arrays may be shorter than the gel list; gels with no
                    // matching entry change no light.
                    if (floods != null && i < floods.Length && floods[i])
                    {
                        floods[i].color = green;
                        floods[i].intensity *= 1.3f;
                        AudioManager.PlayLocal("power_on", floods[i].transform.position, 0.7f, 40f);
                    }
                    if (floodLenses != null && i < floodLenses.Length && floodLenses[i] && lensGreen) floodLenses[i].sharedMaterial = lensGreen;
                    // The last gel gets no count toast, because the completion message below
                    // replaces it.
                    if (Net.Net.IsServer && done.Count < gels.Count) Net.Toasts.All($"Floodlight switched to Martian green! ({done.Count}/{gels.Count})");
                }
            }
            // An empty gel list never counts as done, so in that case painting waits for
            // completion through some other route.
            if (!painted && ((done.Count >= gels.Count && gels.Count > 0) || Completed)) Paint();
            if (Net.Net.IsServer && !Completed && gels.Count > 0 && done.Count >= gels.Count)
            {
                Net.Toasts.All("La Tour Eiffel is GREEN! Visible from every rooftop in Paris.");
                Complete();
            }
        }

        private void Paint()
        {
            painted = true;
            if (tower == null) return;
            foreach (var r in tower)
            {
                if (!r) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Materials whose names start with "EM_" keep their look.
                    if (mats[i] && mats[i].name.StartsWith("EM_")) continue; // keep the emissive lamp materials
                    // With a dark material set, odd slots alternate, e.g. four slots become green,
                    // dark, green, dark.
                    mats[i] = (i % 2 == 1 && towerGreenDark) ? towerGreenDark : towerGreen;
                }
                // The edited array must be assigned back before the renderer uses it.
                r.sharedMaterials = mats;
            }
        }
    }
}
