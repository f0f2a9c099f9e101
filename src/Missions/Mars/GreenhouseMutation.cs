using UnityEngine;
using AlienGame.Audio;
using AlienGame.Minigames;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// Once the greenhouse station is solved, tentacle vines grow over a few seconds, the plants' materials are swapped
    /// for the mutant material, and the grow lights turn pink-violet.
    /// </summary>
    public class GreenhouseMutation : MonoBehaviour
    {
        public MinigameStation station;
        public Transform[] vines;          // the tentacle bundle props (start tiny + hidden, grow on command)
        public Renderer[] plants;          // plant renderers to swap onto the mutant material
        [Tooltip("Only swap materials whose name starts with this (empty = all)")]
        public string onlyMaterialsNamed = ""; // eg. "Flower" if only the flowers should go mutant
        public Material mutantMaterial;
        public Light[] growLights;
        public float growSeconds = 5f;

        /// <summary>
        /// Authored vine scales, captured before Awake shrinks the vines, so the growth lerps back
        /// to the scene's size.
        /// </summary>
        Vector3[] full;
        float t = -1f;

        /// <summary>
        /// True once the mutation has run.
        /// </summary>
        public bool Mutated => t >= 0f;

        void Awake()
        {
            full = new Vector3[vines.Length];
            // Vines start at 1% scale and inactive, so nothing shows before the station is solved.
            for (int i = 0; i < vines.Length; i++)
                if (vines[i]) { full[i] = vines[i].localScale; vines[i].localScale = Vector3.one * 0.01f; vines[i].gameObject.SetActive(false); }
        }

        void Update()
        {
            if (t < 0f)
            {
                // There is no network check, so every machine runs the mutation itself once it
                // sees the station solved.
                if (!station || !station.IsSolved) return;
                t = 0f;
                foreach (var v in vines) if (v) v.gameObject.SetActive(true);
                if (mutantMaterial)
                    foreach (var pr in plants)
                    {
                        if (!pr) continue;
                        var mats = pr.sharedMaterials;
                        // With an empty filter every slot is replaced. With a filter, only slots
                        // whose material name starts with it are replaced, and empty slots are
                        // left alone.
                        for (int i = 0; i < mats.Length; i++)
                            if (string.IsNullOrEmpty(onlyMaterialsNamed) || (mats[i] && mats[i].name.StartsWith(onlyMaterialsNamed))) mats[i] = mutantMaterial;
                        // The material changes take effect only when the edited array is assigned
                        // back.
                        pr.sharedMaterials = mats;
                    }
                foreach (var lt in growLights) if (lt) lt.color = new Color(0.9f, 0.3f, 1f);
                AudioManager.PlayLocal("shrink", transform.position + Vector3.up * 2, 0.9f, 40f);
            }
            // The 2 s beyond growSeconds leaves room for the stagger. With 5 s, vine 4 starts at
            // 0.6 s, is full at 5.6 s, and updates stop after 7 s.
            if (t > growSeconds + 2f) return;

            t += Time.deltaTime;
            for (int i = 0; i < vines.Length; i++)
            {
                if (!vines[i]) continue;
                // Each vine starts 0.15 s after the one before it.
                float w = Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - i * 0.15f) / growSeconds));
                vines[i].localScale = Vector3.Lerp(Vector3.one * 0.01f, full[i], w);
            }
        }
    }
}
