/*
 * Ghosts a hierarchy by swapping renderer materials. The constructor collects the renderers under
 * the root once, including inactive ones, so renderers added later are not affected. One material
 * instance is built per GhostLook and placed in every slot, so Alpha fades all of them together.
 * Set swaps between ghost and original materials; Hide toggles the renderers' enabled flag
 * separately, so a hidden actor keeps whichever look it had.
 */
using UnityEngine;
using AlienGame.Core;

namespace AlienGame.Missions.Dungeon.Levels
{
    // Swaps an actor's renderers to one shared translucent ghost material and
    // back. The original materials are kept so Set(true) restores them;
    // particle systems and TextMeshes are left alone.
    public class GhostLook
    {
        readonly Material ghost;
        /// <summary>
        /// Starts solid and visible, matching the renderers as found.
        /// </summary>
        bool solid = true, hidden;
        readonly System.Collections.Generic.List<Renderer> renderers = new System.Collections.Generic.List<Renderer>();
        /// <summary>
        /// Kept index-aligned with renderers, so entry i holds renderer i's original materials.
        /// </summary>
        readonly System.Collections.Generic.List<Material[]> solidMats = new System.Collections.Generic.List<Material[]>();

        public GhostLook(Transform root, Color glow, float alpha = 0.55f)
        {
            // With no root, ghost stays null and the lists stay empty, so Set, Hide and Alpha have
            // nothing to act on.
            if (!root) return;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer) && !r.GetComponent<TextMesh>()) { renderers.Add(r); solidMats.Add(r.sharedMaterials); }
            // The glow colour is brightened by 1.3, and the requested opacity goes in the alpha
            // channel.
            ghost = MaterialLibrary.BeamInstance(new Color(glow.r * 1.3f, glow.g * 1.3f, glow.b * 1.3f, alpha), 7f, 0.7f, 1.1f);
            ghost.SetFloat("_Fresnel", 1.6f);
            ghost.SetFloat("_VerticalFade", 0.15f);
            ghost.SetFloat("_Flicker", 0.35f);
            ghost.SetFloat("_BandSharpness", 0.3f);
        }

        public bool Solid { get { return solid; } }

        public void Set(bool beSolid)
        {
            if (beSolid == solid || ghost == null) return;
            solid = beSolid;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer r = renderers[i];
                if (!r) continue;
                if (solid) r.sharedMaterials = solidMats[i];
                else
                {
                    // The slot count is kept, so every sub-mesh of the renderer shows the ghost.
                    Material[] m = new Material[solidMats[i].Length];
                    for (int j = 0; j < m.Length; j++) m[j] = ghost;
                    r.sharedMaterials = m;
                }
            }
        }

        public void Hide(bool hide)
        {
            if (hide == hidden) return;
            hidden = hide;
            foreach (Renderer r in renderers) if (r) r.enabled = !hide;
        }

        public void Alpha(float a)
        {
            if (ghost == null) return;
            // Only the alpha changes; the tint chosen at construction stays.
            Color c = ghost.GetColor("_Color");
            c.a = a;
            ghost.SetColor("_Color", c);
        }
    }
}
