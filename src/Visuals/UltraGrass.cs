/*
 * Scatters instanced grass clumps around a moving center, only on ground whose rendered material
 * passes a lawn test. The XZ plane is split into square cells keyed by floored coordinates. Update
 * or BuildAll drops cells that are far away, gathers missing ones nearest first, and BuildCell
 * casts a jittered grid of downward rays as one job batch. BuildCell keeps flat lawn hits and
 * stores instance matrices per ground material, each with a property block copied from that
 * ground. Draw culls cells by distance and frustum and renders a distance-scaled prefix of each
 * shuffled batch with one shared clump mesh. When the material could not be made, building and
 * drawing do nothing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace AlienGame.Visuals
{
    /// <summary>
    /// Instanced grass clumps on lawn-like ground around a moving center, built
    /// per cell from batched downward raycasts and thinned out with distance.
    /// </summary>
    public class UltraGrass
    {
        /// <summary>
        /// Ray samples are spaced CellSize / PerSide apart, so 8 / 31 ≈ 0.258 m.
        /// </summary>
        public const float CellSize = 8f;

        /// <summary>
        /// Used for gathering cells, as the draw cutoff, and as the second component sent in
        /// _GrassParams.
        /// </summary>
        public const float Radius = 50f;
        /// <summary>
        /// Cells whose edge-adjusted flat distance is within this draw every instance; beyond it
        /// density falls linearly toward Radius.
        /// </summary>
        const float FullDensityDist = 18f;
        /// <summary>
        /// Samples per cell side, so each cell casts 31 × 31 = 961 rays; also sent as the first
        /// _GrassParams component.
        /// </summary>
        const int PerSide = 31;

        static readonly int IdBaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int IdDetailMap = Shader.PropertyToID("_DetailMap");
        static readonly int IdDetailScale = Shader.PropertyToID("_DetailScale");
        static readonly int IdDetailStrength = Shader.PropertyToID("_DetailStrength");
        static readonly int IdParams = Shader.PropertyToID("_GrassParams");
        readonly Dictionary<Vector2Int, Cell> cells = new Dictionary<Vector2Int, Cell>();
        /// <summary>
        /// Keyed by collider instance id; a null value caches a "not grass" answer, so each
        /// collider's renderer lookup and name test run once until Reset.
        /// </summary>
        readonly Dictionary<int, Material> grassColliders = new Dictionary<int, Material>();
        /// <summary>
        /// Refilled by CollectMissing and sorted nearest first; Update may consume only part of it.
        /// </summary>
        readonly List<Vector2Int> toBuild = new List<Vector2Int>();
        /// <summary>
        /// Far keys are gathered here first because the dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        readonly List<Vector2Int> scratch = new List<Vector2Int>();
        readonly Plane[] planes = new Plane[6];
        Mesh mesh;
        Material mat;
        /// <summary>
        /// BuildCell reads its height to choose where rays start.
        /// </summary>
        Vector3 lastCenter;
        int raycastMask;
        public int CellCount => cells.Count;
        /// <summary>
        /// Sums stored clumps, not the density-reduced counts Draw submits.
        /// </summary>
        public int ClumpCount { get { int n = 0; foreach (var c in cells.Values) n += c.clumps; return n; } }
        public int DrawnLastFrame { get; private set; }

        public UltraGrass()
        {
            var template = Resources.Load<Material>("Ultra/UltraGrass");
            var shader = template ? template.shader : Resources.Load<Shader>("Shaders/UltraGrass");
            // Instancing and the runtime name are set on a new copy, so the loaded template asset
            // is left untouched.
            if (shader && shader.isSupported)
                mat = new Material(template ? template : new Material(shader)) { enableInstancing = true,
                    name = "UltraGrass (runtime)", hideFlags = HideFlags.DontSave };
            else Debug.LogWarning("[Ultra] grass shader missing/unsupported: no grass");
            mesh = BuildClumpMesh();
            // every layer except Ignore Raycast (2) and layers 8..14
            raycastMask = ~0x7F04;
        }

        public void Dispose()
        {
            cells.Clear();
            if (mesh) Object.Destroy(mesh);
            if (mat) Object.Destroy(mat);
        }

        /// <summary>
        /// Clearing the collider cache makes materials be re-tested on the next build; the mesh and
        /// material are kept.
        /// </summary>
        public void Reset() { cells.Clear(); grassColliders.Clear(); toBuild.Clear(); }

        /// <summary>Drops far cells and builds missing ones, nearest first, within
        /// a small per-call budget.</summary>
        public void Update(Vector3 center)
        {
            if (!mat) return;
            lastCenter = center;
            scratch.Clear();
            foreach (var kv in cells)
                if (FlatDist(kv.Value.bounds.center, center) > Radius + 3f * CellSize) scratch.Add(kv.Key);
            foreach (var k in scratch) cells.Remove(k);
            CollectMissing(center);
            var sw = Stopwatch.StartNew(); int built = 0;
            foreach (var key in toBuild)
            {
                BuildCell(key);
                built++;
                // The budget is checked after each build, so at least one cell is built per call.
                // It stops past 2.5 ms or at 6 cells, and the rest are gathered again on the next
                // call.
                if (sw.Elapsed.TotalMilliseconds > 2.5) break;
                if (built >= 6) return;
            }
        }

        /// <summary>Builds every missing cell in range at once.</summary>
        public void BuildAll(Vector3 center)
        {
            if (!mat) return;
            lastCenter = center;
            CollectMissing(center);
            // There is no time budget here, and far cells are not evicted.
            foreach (var key in toBuild) BuildCell(key);
            toBuild.Clear();
        }

        void CollectMissing(Vector3 center)
        {
            toBuild.Clear();
            // n = ceil(50 / 8) = 7, so a 15 × 15 block of keys around the center cell is scanned.
            int n = Mathf.CeilToInt(Radius / CellSize);
            int cx0 = Mathf.FloorToInt(center.x / CellSize), cz0 = Mathf.FloorToInt(center.z / CellSize);
            for (int dz = -n; dz <= n; dz++)
                for (int dx = -n; dx <= n; dx++)
                {
                    var key = new Vector2Int(cx0 + dx, cz0 + dz);
                    if (cells.ContainsKey(key)) continue;
                    var c = new Vector3((key.x + .5f) * CellSize, center.y, (key.y + .5f) * CellSize);
                    // Example: with the center at (4, y, 4), key (6, 0) has its center 52 m away
                    // and is kept, while key (7, 0) at 60 m is skipped.
                    if (FlatDist(c, center) > Radius + 6f) continue;
                    toBuild.Add(key);
                }
            // Squared distances order the keys the same way as real distances, without a square
            // root.
            toBuild.Sort((a, b) => Dist2(a, center).CompareTo(Dist2(b, center)));
        }

        static float Dist2(Vector2Int k, Vector3 c)
        {
            float dx = (k.x + .5f) * CellSize - c.x, dz = (k.y + .5f) * CellSize - c.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Height is zeroed so only horizontal distance counts.
        /// </summary>
        static float FlatDist(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }

        void BuildCell(Vector2Int key)
        {
            var cell = new Cell();
            // The cell is registered before raycasting, so a cell with no grass still counts as
            // built and is not gathered again.
            cells[key] = cell;
            const int n = PerSide * PerSide;
            // Rays start 80 m above the center height, which is clamped to at least 0. With length
            // startY + 200 they reach down to y = −200.
            float startY = Mathf.Max(lastCenter.y, 0f) + 80f;
            var cmds = new NativeArray<RaycastCommand>(n, Allocator.TempJob);
            var hits = new NativeArray<RaycastHit>(n, Allocator.TempJob);
            // The seed comes only from the key, so a rebuilt cell gets the same sample positions.
            var rnd = new System.Random(key.x * 73856093 ^ key.y * 19349663);
            // Uses the layer mask, a single face per ray, ignored triggers and no backface hits.
            var qp = new QueryParameters(raycastMask, false, QueryTriggerInteraction.Ignore, false);
            const float spacing = CellSize / PerSide;
            for (int gz = 0; gz < PerSide; gz++)
                for (int gx = 0; gx < PerSide; gx++)
                {
                    // Each sample is jittered within its own grid square. Index gx + gz * PerSide
                    // is row-major, which the neighbor checks below rely on.
                    float cx = key.x * CellSize + (gx + (float)rnd.NextDouble()) * spacing;
                    float cz = key.y * CellSize + (gz + (float)rnd.NextDouble()) * spacing;
                    cmds[gx + gz * PerSide] = new RaycastCommand(new Vector3(cx, startY, cz), Vector3.down, qp, startY + 200f);
                }

            // Raycasts run on worker threads as one batch instead of 961
            // serialized queries on the main thread.
            JobHandle handle = default;
            // The batch uses 64 commands per job and at most one hit per ray; Complete blocks
            // until results are readable.
            handle = RaycastCommand.ScheduleBatch(cmds, hits, 64, 1, handle);
            handle.Complete();

            var batches = new Dictionary<Material, List<Matrix4x4>>();
            float minY = float.MaxValue, maxY = float.MinValue;
            var grassHit = new bool[n];
            var grassMats = new Material[n];
            // Every sample is classified in a first pass so the second pass can look at all four
            // neighbors. A normal y of at least 0.75 allows slopes up to about 41°.
            for (int i = 0; i < n; i++)
            {
                var hit = hits[i];
                var col = hit.collider;
                grassHit[i] = col && hit.normal.y >= 0.75f && IsGrass(col, out grassMats[i]);
            }
            for (int i = 0; i < n; i++)
            {
                if (!grassHit[i]) continue;
                var hit = hits[i];
                var m = grassMats[i];
                int gx = i % PerSide, gz = i / PerSide;
                // Counts up, down, left and right neighbors that are not grass; neighbors outside
                // the cell are not counted. Example: one missing neighbor makes an edge clump, two
                // or more drop the sample.
                int dims = 0;
                if (gx > 0 && !grassHit[i - 1]) dims++;
                if (gx < PerSide - 1 && !grassHit[i + 1]) dims++;
                if (gz > 0 && !grassHit[i - PerSide]) dims++;
                if (gz < PerSide - 1 && !grassHit[i + PerSide]) dims++;
                if (dims >= 2) continue; // lone spots and thin slivers get no grass
                bool detailSpot = dims > 0; // edge of a grass patch: smaller clumps
                if (!batches.TryGetValue(m, out var list)) batches[m] = list = new List<Matrix4x4>();
                float yaw = (float)rnd.NextDouble() * 360f;
                // Scale lies in 0.8–1.25 and height is scale × taper. Edge clumps shrink both by
                // 0.6, so a 1.0 / 1.0 clump becomes 0.6 wide and 0.36 tall.
                float scale = 0.8f + (float)rnd.NextDouble() * 0.45f;
                float taper = 0.7f + (float)rnd.NextDouble() * 0.6f;
                if (detailSpot) { scale *= 0.6f; taper *= 0.6f; }
                // Clumps are sunk 1 cm below the hit point and turned to a random yaw.
                list.Add(Matrix4x4.TRS(hit.point - Vector3.up * 0.01f, Quaternion.Euler(0, yaw, 0),
                    new Vector3(scale, scale * taper, scale)));
                minY = Mathf.Min(minY, hit.point.y);
                maxY = Mathf.Max(maxY, hit.point.y);
            }
            // TempJob native arrays must be disposed by hand once the hits are copied out.
            cmds.Dispose(); hits.Dispose();

            if (batches.Count == 0)
            {
                // An empty cell still gets unit bounds on its center so Update can evict it; Draw
                // skips it because it has no batches.
                cell.bounds = new Bounds(new Vector3((key.x + .5f) * CellSize, 0, (key.y + .5f) * CellSize), Vector3.one);
                return;
            }
            // The bounds pad each side by 1 m horizontally and stretch from the lowest to the
            // highest hit plus room for clump height.
            cell.bounds = new Bounds(new Vector3((key.x + .5f) * CellSize, (minY + maxY) * .5f + .5f, (key.y + .5f) * CellSize),
                new Vector3(CellSize + 2f, maxY - minY + 2.5f, CellSize + 2f));
            // one batch per ground material, tinted like that ground
            foreach (var kv in batches)
            {
                var arr = kv.Value;
                // Fisher–Yates shuffle. Draw submits only the first count matrices, so shuffling
                // makes thinning remove clumps evenly rather than whole rows in scan order.
                for (int i = arr.Count - 1; i > 0; i--)
                {
                    int j = rnd.Next(i + 1);
                    (arr[i], arr[j]) = (arr[j], arr[i]);
                }
                // Copies the ground material's base color, and its detail map, scale and strength
                // when present, so the clumps match that ground.
                var mpb = new MaterialPropertyBlock();
                mpb.SetColor(IdBaseColor, kv.Key.GetColor(IdBaseColor));
                var baseDetail = kv.Key.HasProperty(IdDetailMap) ? kv.Key.GetTexture(IdDetailMap) : null;
                if (baseDetail)
                {
                    mpb.SetTexture(IdDetailMap, baseDetail);
                    mpb.SetFloat(IdDetailScale, kv.Key.GetFloat(IdDetailScale));
                    mpb.SetFloat(IdDetailStrength, kv.Key.GetFloat(IdDetailStrength));
                }
                else mpb.SetFloat(IdDetailStrength, 0f);
                cell.batches.Add(new Batch { m = arr.ToArray(), count = arr.Count, mpb = mpb });
                cell.clumps += arr.Count;
            }
        }

        /// <summary>True when the collider's enabled renderer wears a lawn
        /// material; the answer is cached per collider.</summary>
        bool IsGrass(Collider col, out Material grassMat)
        {
            int id = col.GetInstanceID();
            if (!grassColliders.TryGetValue(id, out grassMat))
            {
                grassMat = null;
                var r = col.GetComponent<Renderer>();
                // Only the renderer's first shared material is tested and cached.
                if (r && r.enabled && IsLawnMaterial(r.sharedMaterial, r)) grassMat = r.sharedMaterial;
                grassColliders[id] = grassMat;
            }
            return grassMat != null;
        }

        public static bool IsLawnMaterial(Material m, Renderer r)
        {
            if (!m || !m.HasProperty("_BaseColor")) return false;
            Color.RGBToHSV(m.GetColor("_BaseColor"), out var h, out var s, out var v);
            // Requires hue strictly between 0.15 and 0.46, saturation above 0.2 and value above
            // 0.1, roughly yellow-green to green.
            if (h <= 0.15f || h >= 0.46f || s <= 0.2f || v <= 0.1f) return false;
            var detail = m.HasProperty("_DetailMap") ? m.GetTexture("_DetailMap") : null;
            // A detail texture named "grass" accepts the material at once; otherwise the
            // lowercased material, renderer and parent names are searched for keywords.
            if (detail && detail.name == "grass") return true;
            var p = r.transform.parent ? r.transform.parent.name : "";
            var hay = (m.name + " " + r.name + " " + p).ToLowerInvariant();
            return hay.Contains("lawn") || hay.Contains("grass") || hay.Contains("yard") || hay.Contains("park")
                || hay.Contains("pasture") || hay.Contains("meadow") || hay.Contains("golf") || hay.Contains("turf");
        }

        /// <summary>
        /// The shared RenderParams is reused for every draw, with worldBounds and property block
        /// swapped per cell and per batch.
        /// </summary>
        public void Draw(Camera cam)
        {
            DrawnLastFrame = 0;
            if (!mat || cells.Count == 0) return;
            // The ring thins out (full -> 0.3x density over 18..50 m); cells
            // beyond it or outside the frustum are skipped.
            GeometryUtility.CalculateFrustumPlanes(cam, planes);
            var camPos = cam.transform.position;
            var rp = new RenderParams(mat)
            {
                camera = cam, layer = 0, receiveShadows = true, shadowCastingMode = ShadowCastingMode.Off,
                lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.BlendProbes, motionVectorMode = MotionVectorGenerationMode.Camera
            };
            foreach (var cell in cells.Values)
            {
                if (cell.batches.Count == 0) continue;
                // Subtracting 4 m, half a cell, measures roughly to the cell's nearer edge.
                float nearest = FlatDist(cell.bounds.center, camPos) - 4f;
                if (nearest > Radius || !GeometryUtility.TestPlanesAABB(planes, cell.bounds)) continue;
                float density = nearest <= FullDensityDist ? 1f
                    : Mathf.Lerp(1f, 0.3f, (nearest - FullDensityDist) / (Radius - FullDensityDist));
                float maskSharpen = Mathf.Min(1.9f, 1f / Mathf.Sqrt(density));
                rp.worldBounds = cell.bounds;
                foreach (var b in cell.batches)
                {
                    // Example: a 400-clump batch at density 0.65 draws 260; the clamp keeps at
                    // least one.
                    int count = Mathf.Clamp(Mathf.CeilToInt(b.count * density), 1, b.count);
                    // Each batch's own block is overwritten every frame before it is bound.
                    b.mpb.SetVector(IdParams, new Vector4(PerSide, Radius, maskSharpen, 1f));
                    rp.matProps = b.mpb;
                    Graphics.RenderMeshInstanced(rp, mesh, 0, b.m, count);
                    DrawnLastFrame += count;
                }
            }
        }

        /// <summary>One clump: 12 tapered, drooping blades rooted within r=0.13
        /// of the pivot, each leaning its own way.</summary>
        static Mesh BuildClumpMesh()
        {
            // A fixed seed yields the same clump mesh on every run.
            var rnd = new System.Random(1234);
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs0 = new List<Vector2>();
            var uvs1 = new List<Vector2>();
            var colors = new List<Color>();
            var tris = new List<int>();
            // Each blade has four two-vertex rows plus a tip vertex, 9 vertices, and three quads
            // plus a tip triangle, 7 triangles.
            const int blades = 12, segs = 4;
            for (int b = 0; b < blades; b++)
            {
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float r = Mathf.Sqrt((float)rnd.NextDouble()) * 0.13f; // sqrt: roots spread evenly over the disc
                var root = new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                float dir = (float)rnd.NextDouble() * Mathf.PI * 2f;
                var lean = new Vector3(Mathf.Cos(dir), 0, Mathf.Sin(dir));
                var side = new Vector3(-lean.z, 0, lean.x);
                float len = 0.13f + (float)rnd.NextDouble() * 0.17f;
                float width = 0.042f + (float)rnd.NextDouble() * 0.024f;
                float droop = 0.03f + (float)rnd.NextDouble() * 0.09f;
                float tint = (float)rnd.NextDouble();
                int start = verts.Count;
                for (int s = 0; s <= segs; s++)
                {
                    float v = s / (float)segs;
                    // The blade rises len × v and bends sideways droop × v², so the lean grows
                    // toward the tip.
                    var p = root + lean * (droop * v * v) + Vector3.up * (len * v);
                    // The derivative of the position is lean × 2·droop·v + up × len; this vector
                    // dots to zero with it, so it is perpendicular to the curve.
                    var n = (lean - Vector3.up * (2f * droop * v / len)).normalized;
                    if (s == segs)
                    {
                        verts.Add(p);
                        normals.Add(n);
                        uvs0.Add(new Vector2(.5f, 1f));
                        // Every vertex of a blade carries the blade's root XZ in UV1 and its
                        // random tint in the red channel.
                        uvs1.Add(new Vector2(root.x, root.z));
                        colors.Add(new Color(tint, 0, 0));
                        break;
                    }
                    // Half-width narrows linearly to 20% of full width at v = 1; the tip itself is
                    // one vertex.
                    float h = width * (1f - v * 0.8f) * .5f;
                    verts.Add(p - side * h);
                    normals.Add(n);
                    uvs0.Add(new Vector2(0, v));
                    uvs1.Add(new Vector2(root.x, root.z));
                    colors.Add(new Color(tint, 0, 0));
                    verts.Add(p + side * h);
                    normals.Add(n);
                    uvs0.Add(new Vector2(1, v));
                    uvs1.Add(new Vector2(root.x, root.z));
                    colors.Add(new Color(tint, 0, 0));
                }
                for (int s = 0; s < segs - 1; s++)
                {
                    int i = start + s * 2;
                    tris.AddRange(new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3 });
                }
                int top = start + (segs - 1) * 2;
                // The tip triangle joins the last row's two vertices to the single tip vertex.
                tris.AddRange(new[] { top, start + segs * 2, top + 1 });
            }
            var mesh = new Mesh { name = "UltraGrassClump", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs0);
            mesh.SetUVs(1, uvs1);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            // Bounds are set by hand rather than calculated from the vertices.
            mesh.bounds = new Bounds(new Vector3(0, .3f, 0), new Vector3(1.2f, 1f, 1.2f));
            return mesh;
        }

        class Cell
        {
            public Bounds bounds;
            public int clumps;
            public readonly List<Batch> batches = new List<Batch>();
        }

        class Batch
        {
            public Matrix4x4[] m;
            /// <summary>
            /// Always equals m.Length; Draw submits a prefix of m based on it.
            /// </summary>
            public int count;
            public MaterialPropertyBlock mpb;
        }
    }
}
