/*
 * Dresses a character visual with a chosen outfit and face. Dress first destroys every descendant
 * whose name carries the COS_ tag, then recolours the model's own renderers slot by slot through
 * property blocks chosen by material-name prefix, then builds extra primitive pieces under new
 * COS_Root groups on the torso and glasses anchor. Every generated piece goes through Make, which
 * applies the tag, so the next Dress call can strip it again. Fabric looks come from SetFabric,
 * which loads artwork through OutfitTexture's name-keyed cache; when no texture is found, callers
 * fall back to flat colours.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using AlienGame.Core;

namespace AlienGame.Net
{
    public static partial class CosmeticDresser
    {
        /// <summary>
        /// Prefix that marks generated objects: Dress deletes tagged children and skips tagged
        /// renderers when recolouring, so anything built without it would survive a redress and
        /// pile up.
        /// </summary>
        private const string Tag = "COS_";

        /// <summary>
        /// Colours and artwork for the suit slots; main and dark are used only when the matching
        /// texture is absent or not found.
        /// </summary>
        public class Outfit
        {
            public Color main, dark, trim;
            /// <summary>
            /// Called by Dress with a fresh root under the torso; the hips transform may be
            /// missing, so builders must check it as Angel does.
            /// </summary>
            public System.Action<Transform, Transform> extras;   // extras root on the torso, hips
            // Outfit artwork from Resources/Textures/Outfits, tiled in object space over the suit materials.
            public string tex;
            /// <summary>
            /// Same role as tex but for SuitDark slots; null or empty means the flat dark colour.
            /// </summary>
            public string texDark;
            /// <summary>
            /// Ends up as _DetailScale, clamped to at least 0.01 by SetFabric.
            /// </summary>
            public float tile = 0.4f, tileDark = 0.4f;
            /// <summary>
            /// Becomes the base colour under the artwork, converted to linear and halved by
            /// SetFabric.
            /// </summary>
            public Color tint = Color.white, tintDark = Color.white;
        }

        /// <summary>
        /// A face builder receives a root near the glasses anchor and the skin colour.
        /// </summary>
        public class Face
        {
            public System.Action<Transform, Color> build;
            /// <summary>
            /// When true, Dress paints default eye, shine and mouth slots with skin and deactivates
            /// DefaultFace; no face at all counts as false.
            /// </summary>
            public bool hideDefault = true;
        }

        /// <summary>
        /// Extras of the angel outfit: layered feather wings, a gold cord with sparkles, and a linen robe from the hips.
        /// </summary>
        static void Angel(Transform t, Transform h)
        {
            // Hero: layered feather wings (graded shingles, white coverts) + gold cord, sparkles.
            foreach (float side in new[] { -1f, 1f })
            {
                // Wing root, mirrored on x by side and placed at negative z.
                Vector3 anchor = new Vector3(0.09f * side, 0.42f, -0.21f);
                for (int i = 0; i < 7; i++)
                {
                    // Seven feathers fan from 20° to 20 + 6·17 = 122° away from straight up.
                    float ang = (20f + i * 17f) * Mathf.Deg2Rad;
                    // Longest at i = 2 (0.46) and shorter by 0.04 per step away: i = 0 gives 0.38,
                    // i = 6 gives 0.30.
                    float len = 0.46f - Mathf.Abs(i - 2) * 0.04f;
                    Vector3 dir = new Vector3(Mathf.Sin(ang) * side, Mathf.Cos(ang), -0.25f).normalized;
                    Color fc = (i % 2 == 0) ? White : new Color(0.9f, 0.92f, 1f);
                    // Each feather is centred half its length along dir and stepped back 0.01 per
                    // index so the shingles overlap in order; the z angle -atan2(dir.x, dir.y)
                    // turns the local y axis onto dir's direction in the XY plane.
                    Fabric(Rot(Ball(t, "Feather", anchor + dir * len * 0.5f + new Vector3(0, 0, -0.01f * i), new Vector3(0.08f, len, 0.025f), fc),
                               new Vector3(0f, 0f, -Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg)), "feathers", 1f, fc);
                }
                // A wider covert sits over the feather roots, rolled 25° outward per side with a
                // coarser 1.4 tile.
                Fabric(Rot(Ball(t, "Covert", anchor + new Vector3(0.13f * side, 0.1f, -0.03f), new Vector3(0.26f, 0.16f, 0.05f), White),
                           new Vector3(0f, 0f, 25f * side)), "feathers", 1.4f, White);
            }
            Box(t, "Cord", new Vector3(0f, 0.03f, 0.012f), new Vector3(0.42f, 0.03f, 0.4f), Gold);
            foreach (float side in new[] { -1f, 1f })
                Box(t, "CordTail", new Vector3(0.05f * side, -0.06f, 0.2f), new Vector3(0.02f, 0.16f, 0.02f), Gold, 8f * side);
            // Four glowing sparkles spaced 0.06 apart from x = -0.09, alternating between heights
            // 0.38 and 0.33.
            for (int s = 0; s < 4; s++)
                Ball(t, "Sparkle", new Vector3(-0.09f + s * 0.06f, 0.38f - (s % 2) * 0.05f, 0.18f), 0.022f, new Color(1f, 0.92f, 0.5f), true);
            // Linen robe hanging from the hips.
            Transform hp = On(h);
            // The robe is built only when a transform is obtained from the hips; Cyl halves the
            // height, so 0.4 becomes a y scale of 0.2.
            if (hp)
                Fabric(Cyl(hp, "Robe", new Vector3(0, -0.15f, 0), 0.46f, 0.4f, Color.white), "linen", 0.8f, White);
        }

        public static void Dress(Transform visual, Color skin, string outfitId, string faceId, int layer)
        {
            // A null or destroyed visual leaves everything untouched.
            if (!visual) return;

            // Clear anything a previous dressing added.
            foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
            {
                // Object.Destroy is deferred to the end of the frame, so tagged objects still
                // exist for the rest of this call; that is why the renderer loop skips tagged
                // names.
                if (child && child.name.StartsWith(Tag))
                    Object.Destroy(child.gameObject);
            }

            Outfit outfit;
            Face face;
            // A null id is looked up as an empty string; an unknown id leaves outfit or face null,
            // and only skin and default-face handling apply.
            Outfits.TryGetValue(outfitId ?? "", out outfit);
            Faces.TryGetValue(faceId ?? "", out face);
            bool hideDefault = face != null && face.hideDefault;

            // One block is reused and cleared for each slot so values set for one slot do not
            // carry into the next.
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name.StartsWith(Tag)) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    string matName = mats[i].name;
                    mpb.Clear();
                    // The order of these branches sets priority: a SKIN_ slot never takes outfit
                    // colours.
                    if (matName.StartsWith("SKIN_"))
                    {
                        ApplySkin(mpb, skin, mats[i]);
                    }
                    else if (hideDefault && (matName.StartsWith("AlienEye") || matName.StartsWith("NOOUT_Shine") || matName.StartsWith("NOOUT_Mouth")))
                    {
                        // Default face parts blend into the skin when a custom face replaces them.
                        ApplySkin(mpb, skin, null);
                        // Zero outline keeps the hidden face parts from showing as drawn shapes
                        // against the skin.
                        mpb.SetFloat("_OutlineWidth", 0f);
                    }
                    else if (outfit != null && matName.StartsWith("SUIT_Main"))
                    {
                        // Artwork wins; the flat colour applies only when SetFabric finds no
                        // texture.
                        if (!SetFabric(mpb, outfit.tex, outfit.tile, outfit.tint))
                            mpb.SetColor("_BaseColor", outfit.main);
                    }
                    else if (outfit != null && matName.StartsWith("SuitDark"))
                    {
                        if (!SetFabric(mpb, outfit.texDark, outfit.tileDark, outfit.tintDark))
                            mpb.SetColor("_BaseColor", outfit.dark);
                    }
                    else if (outfit != null && (matName.StartsWith("EM_Trim") || matName.StartsWith("EM_Emblem")))
                    {
                        mpb.SetColor("_BaseColor", outfit.trim);
                        // Trim glows at 60% of its own colour.
                        mpb.SetColor("_EmissionColor", outfit.trim * 0.6f);
                    }
                    // Slots matching no branch still receive the empty block, resetting overrides
                    // from an earlier dressing, so switching to no outfit lets suit slots show
                    // their material values again.
                    r.SetPropertyBlock(mpb, i);
                }
            }

            Transform defaultFace = Find(visual, "DefaultFace");
            // Reactivated when hideDefault is false, undoing an earlier hide.
            if (defaultFace) defaultFace.gameObject.SetActive(!hideDefault);

            Transform torso = Find(visual, "Torso");
            Transform hips = Find(visual, "Hips");
            if (outfit != null && outfit.extras != null && torso)
            {
                Transform root = Group(torso, Vector3.zero);
                Random.State saved = Random.state;
                // Seeding from the id's hash gives the same random layout each time this outfit is
                // built; the saved global state is put back so other users of Random are not
                // shifted.
                Random.InitState(outfitId.GetHashCode());
                outfit.extras(root, hips);
                Random.state = saved;
            }

            Transform glassesAnchor = Find(visual, "GlassesAnchor");
            if (face != null && face.build != null && glassesAnchor)
            {
                // The face root sits 0.015 in front of the anchor on z.
                Transform root = Group(glassesAnchor, new Vector3(0f, 0f, -0.015f));
                Random.State saved = Random.state;
                Random.InitState(faceId.GetHashCode());
                face.build(root, skin);
                Random.state = saved;
            }

            CosmeticFx.ForSkin(visual, skin);
            // Sets the layer on the whole visual first; the loop below then moves tagged objects
            // that have a collider but no renderer onto layer 12 instead.
            Layers.SetLayerRecursive(visual.gameObject, layer);
            foreach (Collider col in visual.GetComponentsInChildren<Collider>(true))
            {
                if (col.name.StartsWith(Tag) && !col.GetComponent<Renderer>())
                    col.gameObject.layer = 12;
            }
        }

        private static Transform Group(Transform parent, Vector3 pos)
        {
            Transform root = new GameObject("COS_Root").transform;
            root.SetParent(parent, false);
            root.localPosition = pos;
            return root;
        }

        public static void ApplySkin(MaterialPropertyBlock mpb, Color skin, Material mat)
        {
            // The finish is derived from the skin colour itself.
            Cosmetics.SkinFinish finish = Cosmetics.FinishOf(skin);
            Color baseColor = new Color(skin.r, skin.g, skin.b, 1f);
            // Null for hidden default-face parts, which then take only the finish values below.
            if (mat)
            {
                // Carry the source material's shading settings into the block.
                if (mat.HasProperty("_SpecSize")) mpb.SetFloat("_SpecSize", mat.GetFloat("_SpecSize"));
                if (mat.HasProperty("_RimStrength")) mpb.SetFloat("_RimStrength", mat.GetFloat("_RimStrength"));
                if (mat.HasProperty("_RimPower")) mpb.SetFloat("_RimPower", mat.GetFloat("_RimPower"));
                if (mat.HasProperty("_Smoothness")) mpb.SetFloat("_Smoothness", mat.GetFloat("_Smoothness"));
                if (mat.HasProperty("_Metallic")) mpb.SetFloat("_Metallic", mat.GetFloat("_Metallic"));
                if (mat.HasProperty("_EmissionColor")) mpb.SetColor("_EmissionColor", mat.GetColor("_EmissionColor"));
                if (mat.HasProperty("_DetailStrength")) mpb.SetFloat("_DetailStrength", mat.GetFloat("_DetailStrength"));
            }

            switch (finish)
            {
                case Cosmetics.SkinFinish.Metallic:
                    // Metallic darkens the base to 85% and forces a tight, smooth, highly metallic
                    // look, replacing any copied shading.
                    mpb.SetColor("_BaseColor", baseColor * 0.85f);
                    mpb.SetFloat("_SpecSize", 0.55f);
                    mpb.SetFloat("_RimStrength", 0.9f);
                    mpb.SetFloat("_RimPower", 2f);
                    mpb.SetFloat("_Smoothness", 0.85f);
                    mpb.SetFloat("_Metallic", 0.9f);
                    return;
                case Cosmetics.SkinFinish.Glow:
                    mpb.SetColor("_BaseColor", baseColor);
                    // Glow emits at 85% of the skin colour.
                    mpb.SetColor("_EmissionColor", baseColor * 0.85f);
                    mpb.SetFloat("_RimStrength", 0.6f);
                    return;
                case Cosmetics.SkinFinish.Plain:
                    mpb.SetColor("_BaseColor", baseColor);
                    return;
                default:
                    // Remaining finishes use artwork: Scales tiles at 0.12, the others at 0.35,
                    // with a flat skin colour if the texture is not found; Lava then adds a fixed
                    // dark orange emission, Holo a stronger rim and smaller highlight.
                    if (!SetFabric(mpb, Cosmetics.FinishTexture(finish), finish == Cosmetics.SkinFinish.Scales ? 0.12f : 0.35f, baseColor))
                        mpb.SetColor("_BaseColor", baseColor);
                    if (finish == Cosmetics.SkinFinish.Lava)
                        mpb.SetColor("_EmissionColor", new Color(0.45f, 0.12f, 0.02f));
                    if (finish == Cosmetics.SkinFinish.Holo)
                    {
                        mpb.SetFloat("_RimStrength", 0.8f);
                        mpb.SetFloat("_SpecSize", 0.35f);
                    }
                    return;
            }
        }

        public static Texture2D OutfitTexture(string name)
        {
            // Null or empty names return null without warning or caching.
            if (string.IsNullOrEmpty(name)) return null;
            Texture2D tex;
            // A cached entry counts only while the texture is alive; a stored null falls through,
            // so a missing file is retried and warned about on each request.
            if (textures.TryGetValue(name, out tex) && tex) return tex;

            tex = Resources.Load<Texture2D>("Textures/Outfits/" + name);
            if (tex)
            {
                // Repeat wrapping lets object-space tiling run past one tile; anisotropy is raised
                // to at least 4 and never lowered.
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.anisoLevel = Mathf.Max(tex.anisoLevel, 4);
            }
            else
            {
                Debug.LogWarning("[CosmeticDresser] Missing outfit texture Textures/Outfits/" + name);
            }
            textures[name] = tex;
            return tex;
        }

        private static bool SetFabric(MaterialPropertyBlock mpb, string texName, float tile, Color tint)
        {
            Texture2D tex = OutfitTexture(texName);
            if (!tex) return false;
            Color lin = tint.linear;
            // Tint is converted to linear by hand and halved, then written with SetVector so no
            // further conversion applies; white gives (0.5, 0.5, 0.5, 1).
            mpb.SetVector("_BaseColor", new Vector4(0.5f * lin.r, 0.5f * lin.g, 0.5f * lin.b, 1f));
            mpb.SetTexture("_DetailMap", tex);
            mpb.SetFloat("_DetailStrength", 1f);
            mpb.SetFloat("_DetailScale", Mathf.Max(0.01f, tile));
            mpb.SetFloat("_DetailObjectSpace", 1f);
            // True tells callers the artwork is in place; false sends them to their flat-colour
            // fallback.
            return true;
        }

        private static void Fabric(GameObject go, string texName, float tile, Color tint)
        {
            // Leaves Make's toon colour in place when the object is missing or the texture is not
            // found; the object must carry a Renderer.
            if (!go) return;
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            if (SetFabric(mpb, texName, tile, tint))
                go.GetComponent<Renderer>().SetPropertyBlock(mpb);
        }

        // ---------------------------------------------------------------- primitives
        private static GameObject Make(PrimitiveType type, Transform p, string name, Vector3 pos, Vector3 scale, Color c, bool glow, float outline = 0.006f)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            // Generated pieces carry no collider, and the name gets the tag Dress uses to strip
            // them later.
            MaterialLibrary.SafeDestroy(go.GetComponent<Collider>());
            go.name = Tag + name;
            go.transform.SetParent(p, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            Renderer r = go.GetComponent<Renderer>();
            // Glowing pieces emit at 1.6 times their colour.
            Color? emission = glow ? c * 1.6f : (Color?)null;
            r.sharedMaterial = MaterialLibrary.Toon(c, outline, emission);
            r.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        private static GameObject Box(Transform p, string n, Vector3 pos, Vector3 size, Color c, float z = 0f, float x = 0f, bool emissive = false, float zRoll = 0f)
        {
            GameObject go = Make(PrimitiveType.Cube, p, n, pos, size, c, emissive);
            // x pitches; z and zRoll add into one roll angle.
            go.transform.localRotation = Quaternion.Euler(x, 0f, z + zRoll);
            return go;
        }

        private static GameObject Ball(Transform p, string n, Vector3 pos, float d, Color c, bool emission = false, bool emissive = false)
        {
            // Either flag makes the ball glow.
            return Make(PrimitiveType.Sphere, p, n, pos, Vector3.one * d, c, emission || emissive);
        }

        private static GameObject Ball(Transform p, string n, Vector3 pos, Vector3 size, Color c)
        {
            return Make(PrimitiveType.Sphere, p, n, pos, size, c, false);
        }

        private static GameObject Cyl(Transform p, string n, Vector3 pos, float diameter, float height, Color c, Vector3 euler = default(Vector3), bool glow = false)
        {
            // Unity's cylinder primitive is two units tall and one wide, so halving the height
            // gives the requested size.
            GameObject go = Make(PrimitiveType.Cylinder, p, n, pos, new Vector3(diameter, height * 0.5f, diameter), c, glow);
            go.transform.localRotation = Quaternion.Euler(euler);
            return go;
        }

        private static void Cape(Transform t, Color c, float length, string tex = null,
            UnityEngine.Vector2? tiles = null)
        {
            // A null tex name gives a null texture, so the cape is built without artwork.
            ClothCape.Build(t, "COS_Cape", c, length, OutfitTexture(tex), tiles);
            Box(t, "CapeClasp", new Vector3(0f, 0.47f, 0.08f), new Vector3(0.05f, 0.05f, 0.03f), Gold, 45);
            foreach (float side in new[] { -1f, 1f })
                Box(t, "CapeStrap", new Vector3(0.1f * side, 0.5f, -0.01f), new Vector3(0.05f, 0.025f, 0.2f), c * 0.8f, 0, -10);
        }

        private static void Bowtie(Transform t, Color c)
        {
            // The two wings roll ±15° in opposite directions around a knot placed slightly
            // forward.
            Box(t, "BowL", new Vector3(-0.035f, 0.47f, 0.11f), new Vector3(0.06f, 0.045f, 0.025f), c, 15);
            Box(t, "BowR", new Vector3(0.035f, 0.47f, 0.11f), new Vector3(0.06f, 0.045f, 0.025f), c, -15);
            Ball(t, "BowKnot", new Vector3(0f, 0.47f, 0.125f), 0.03f, c);
        }

        private static void DogTags(Transform t)
        {
            for (int i = 0; i < 9; i++)
            {
                // Nine beads sweep a from -0.45π to 0.45π; the arc is lowest (y = 0.35) and
                // furthest forward at a = 0, forming a hanging chain.
                float a = (i / 8f - 0.5f) * Mathf.PI * 0.9f;
                Ball(t, "TagChain", new Vector3(Mathf.Sin(a) * 0.09f, 0.45f - Mathf.Cos(a) * 0.1f, 0.11f + Mathf.Cos(a) * 0.05f), 0.014f, Silver);
            }
            // Two tags hang below the chain, rolled opposite ways so they do not align.
            Box(t, "DogTag", new Vector3(-0.012f, 0.33f, 0.172f), new Vector3(0.032f, 0.05f, 0.006f), Silver, 8);
            Box(t, "DogTag2", new Vector3(0.014f, 0.325f, 0.176f), new Vector3(0.032f, 0.05f, 0.006f), new Color(0.7f, 0.72f, 0.78f), -12);
        }

        // ---------------------------------------------------------------- faces
        // Eye/mouth sockets sit on the head shell's surface so the shell reads as a chin-strap helmet and stays
        // readable when the camera orbits behind the player's head.
        private static void Eye(Transform f, Vector3 pos, float w, float h, bool round = false, bool white = true)
        {
            // x = along the surface (left/right), y = height, z = depth INTO the shell: the socket sits below
            // centre so stalks hanging up from the head line still clear it and faces read from any skin mesh.
            Ball(f, "Eye", pos, new Vector3(w * 2f, h * 2f, round ? w * 2f : 0.05f), Black);
            // Round eyes are as deep as they are wide, with the shine pushed forward w·0.9; flat
            // eyes are 0.05 deep with the shine at 0.026.
            if (white) Ball(f, "Shine", pos + new Vector3(-w * 0.35f, h * 0.35f, round ? w * 0.9f : 0.026f),
                new Vector3(w * 0.45f, h * 0.4f, 0.01f), White);
        }

        private static void Mouth(Transform f, float w)
        {
            // The mouth has a fixed height and position below centre; only its width varies.
            Ball(f, "Mouth", new Vector3(0f, -0.11f, -0.01f), new Vector3(w, 0.014f, 0.015f), new Color(0.12f, 0.3f, 0.1f));
        }
    }
}
