using System.Collections.Generic;
using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>Capes that are REAL cloth [not vertex-waved cards].
    /// The plane is cut into a small grid mesh skinned to a single bone, with a
    /// Unity Cloth driving the lower rows: pinned across the shoulders, it hangs off the back
    /// and is kept off the body by a capsule around the torso [and a pair of spheres on each
    /// thigh keeps it from riding up through the crotch].</summary>
    public static class ClothCape
    {
        /// <summary>
        /// 8 × 12 gives 96 vertices and 7 × 11 × 2 = 154 triangles per cape.
        /// </summary>
        const int Cols = 8, Rows = 12;
        /// <summary>Height of the pinned top edge on the back rig.</summary>
        const float TopY = 0.47f, TopZ = -0.09f, BackZ = -0.215f;
        const float TopHalfWidth = 0.19f;
        const float BottomHalfWidthExtra = 0.07f;   // a cape flares out toward its hem

        /// <summary>
        /// Meshes are shared by every cape of the same length, keyed to three decimals.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        public static GameObject Build(Transform parent, string name, Color color, float length,
                                       Texture2D tex = null, Vector2? tiles = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            // mesh & a 1-bone skin onto the back rig
            var mesh = GetMesh(length);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = new[] { go.transform };
            smr.rootBone = go.transform;
            // Bounds come from the mesh, which was expanded by 0.8, so simulated swinging stays
            // inside them.
            smr.localBounds = mesh.bounds;          // keep it rendered whatever state it is in
            smr.sharedMaterial = GetMaterial(color, tex, tiles ?? Vector2.one);
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            smr.receiveShadows = true;

            // the cloth driving the lower rows
            var cloth = go.AddComponent<Cloth>();
            cloth.useGravity = true;
            cloth.damping = 0.2f;
            cloth.stretchingStiffness = 0.95f;
            cloth.bendingStiffness = 0.5f;
            cloth.friction = 0.4f;
            cloth.useTethers = true;
            cloth.worldVelocityScale = 0.6f;
            cloth.worldAccelerationScale = 0.9f;
            cloth.sleepThreshold = 0.02f;
            cloth.randomAcceleration = new Vector3(1.2f, 0.4f, 1.2f);

            // pin the top row, let the lower rows swing farther the nearer they are to the hem
            var coeffs = cloth.coefficients;
            var cvs = mesh.vertices;
            // maxDistance comes from height below the pinned top: a vertex at 0.02 of the length
            // or closer is fixed; lower ones may move from 0.03 up to 0.42 at the hem. With length
            // 0.6, a vertex 0.3 below the top has frac 0.5, about 0.19 of travel.
            if (coeffs.Length == cvs.Length)
            {
                for (int i = 0; i < coeffs.Length; i++)
                {
                    // Max of 0.01 keeps a zero or negative length from dividing by zero.
                    float frac = Mathf.Clamp01((TopY - cvs[i].y) / Mathf.Max(0.01f, length));
                    coeffs[i].maxDistance = frac < 0.02f ? 0f : Mathf.Lerp(0.03f, 0.42f, Mathf.Pow(frac, 1.15f));
                }
            }
            else
            {   // vertex counts differ: use the simulation's own vertices instead
                // This branch is a linear ramp, with no 1.15 power.
                var cvs2 = cloth.vertices;
                for (int i = 0; i < coeffs.Length && i < cvs2.Length; i++)
                {
                    float frac = Mathf.Clamp01((TopY - cvs2[i].y) / Mathf.Max(0.01f, length));
                    coeffs[i].maxDistance = frac < 0.02f ? 0f : Mathf.Lerp(0.03f, 0.42f, frac);
                }
            }
            cloth.coefficients = coeffs;

            // one capsule around the torso, on its own child, keeps the cloth off the body
            var body = new GameObject(name + "Body");
            body.transform.SetParent(parent, false);
            body.transform.localPosition = new Vector3(0f, 0.20f, 0.01f);
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.direction = 1;          // along Y: the torso, shoulders to hips
            capsule.radius = 0.215f;
            capsule.height = 0.80f;         // shoulders down to the hips, nothing more
            // Cloth still collides with trigger colliders; as triggers they never push the
            // character.
            capsule.isTrigger = true;       // only the cloth collides with it, it never pushes the player
            cloth.capsuleColliders = new[] { capsule };

            // Assumes the parent is two levels below the player root; when the hierarchy is
            // shallower no leg spheres are added and only the capsule is used.
            var playerRoot = parent.parent;                                  // CapeBack -> torso/pelvis -> player root
            var hipsOfPlayer = playerRoot ? playerRoot.parent : null;
            var sphereList = new List<ClothSphereColliderPair>();
            // A sphere at the top of EACH thigh, where the gap between the thighs opens,
            // keeps the cape from riding up between them.
            foreach (var legName in new[] { "LegUpper_L", "LegUpper_R" })
            {
                var leg = hipsOfPlayer ? FindDeep(hipsOfPlayer, legName) : null;
                if (!leg) continue;
                var lower = LegSphere(leg, name + legName + "Top", new Vector3(0f, -0.03f, 0f), 0.100f);
                // and a second one further down at the knee
                var knee = LegSphere(leg, name + legName + "Knee", new Vector3(0f, -0.32f, 0f), 0.085f);
                // The pair forms a tapered capsule from thigh top to knee.
                sphereList.Add(new ClothSphereColliderPair(lower, knee));
            }
            cloth.sphereColliders = sphereList.ToArray();
            // Without this, the first step would treat the move from origin to the spawn point as
            // motion and fling the cloth.
            cloth.ClearTransformMotion(); // no jerk on spawn
            return go;
        }

        private static SphereCollider LegSphere(Transform leg, string name, Vector3 local, float radius)
        {
            var go = new GameObject(name);
            go.transform.SetParent(leg, false);
            go.transform.localPosition = local;
            var sphere = go.AddComponent<SphereCollider>();
            sphere.radius = radius;     // like the torso: damps the cloth, never pushes the player
            sphere.isTrigger = true;
            return sphere;
        }

        /// <summary>One bone of a (possibly numbered) rig, anywhere under the root.</summary>
        private static Transform FindDeep(Transform t, string n)
        {
            // Also matches numbered copies like "LegUpper_L.001"; the first match in depth-first
            // order wins.
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t)
            {
                var f = FindDeep(c, n);
                if (f) return f;
            }
            return null;
        }

        static Mesh GetMesh(float length)
        {
            string key = length.ToString("F3");
            // The cache check also tests the mesh, so a destroyed mesh is rebuilt.
            if (meshes.TryGetValue(key, out var cached) && cached) return cached;

            var verts = new Vector3[Cols * Rows];
            var uvs = new Vector2[Cols * Rows];
            var weights = new BoneWeight[Cols * Rows];
            for (int r = 0; r < Rows; r++)
            {
                float tr = r / (float)(Rows - 1);
                float halfW = TopHalfWidth + BottomHalfWidthExtra * tr;       // widens toward the hem
                // Rows move back from TopZ to BackZ over the top 30% of the length, then stay
                // there.
                float rowZ = Mathf.Lerp(TopZ, BackZ, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(tr / 0.3f)));
                for (int c = 0; c < Cols; c++)
                {
                    float tc = c / (float)(Cols - 1);
                    float x = (tc * 2f - 1f) * halfW;
                    // Side offset grows with the square of distance from centre: edge columns move
                    // by the full 0.07, the middle almost none.
                    float z = rowZ + (tc * 2f - 1f) * (tc * 2f - 1f) * BottomHalfWidthExtra;   // sides curve forward around the body
                    int i = r * Cols + c;
                    // The top row sits at TopY and the hem at TopY − length.
                    verts[i] = new Vector3(x, TopY - tr * length, z);         // everything rides the single back bone
                    // V runs from 1 at the top edge to 0 at the hem.
                    uvs[i] = new Vector2(tc, 1f - tr);
                    weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
                }
            }
            var tris = new int[(Cols - 1) * (Rows - 1) * 6];
            int k = 0;
            for (int r = 0; r < Rows - 1; r++)
                for (int c = 0; c < Cols - 1; c++)
                {
                    int i0 = r * Cols + c, i1 = i0 + 1, i2 = i0 + Cols, i3 = i2 + 1;
                    tris[k++] = i0; tris[k++] = i1; tris[k++] = i2;
                    // Two triangles per grid cell, both wound the same way; the material's cull
                    // setting makes both faces visible.
                    tris[k++] = i1; tris[k++] = i3; tris[k++] = i2;
                }

            var mesh = new Mesh { name = "COS_CapeMesh_" + key };
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.boneWeights = weights;
            mesh.bindposes = new[] { Matrix4x4.identity };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var b = mesh.bounds; b.Expand(0.8f); mesh.bounds = b;          // skinned-mesh culling headroom
            meshes[key] = mesh;
            return mesh;
        }

        static Material GetMaterial(Color color, Texture2D tex, Vector2 tiles)
        {
            // Materials are shared per colour, texture name and tiling; two textures with the same
            // name share one material.
            string key = ColorUtility.ToHtmlStringRGBA(color) + "_" + (tex ? tex.name : "-") + "_" + tiles.x.ToString("F2") + "x" + tiles.y.ToString("F2");
            if (materials.TryGetValue(key, out var m) && m) return m;

            m = new Material(MaterialLibrary.ToonShader ? MaterialLibrary.ToonShader : Shader.Find("Universal Render Pipeline/Lit"))
            { name = "CapeCloth_" + key };
            m.SetColor("_BaseColor", color);
            m.SetFloat("_OutlineWidth", 0f);
            m.SetFloat("_Cull", 0f);                    // cloth: see it from both sides
            if (tex) { m.SetTexture("_BaseMap", tex); m.SetTextureScale("_BaseMap", tiles); }
            Color.RGBToHSV(color, out float hh, out float ss, out float vv);
            // The shade tint takes a shifted hue at reduced saturation, then is blended 35% into a
            // fixed violet-grey.
            var trimShade = Color.HSVToRGB((hh + 0.62f) % 1f, Mathf.Clamp01(ss * 0.5f + 0.2f), 0.55f);
            m.SetColor("_ShadeColor", Color.Lerp(new Color(0.55f, 0.5f, 0.75f), trimShade, 0.35f));
            materials[key] = m;
            return m;
        }
    }
}
