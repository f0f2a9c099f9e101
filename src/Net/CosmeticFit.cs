/*
 * Computes a per-key offset that nudges a worn cosmetic away from the head's eyes, and caches it.
 * FitCached looks first in the cache, then in Manual, and for non-hat items with no manual entry
 * asks EyeClearance to measure how much of the item's sampled vertices fall inside ellipsoids
 * fitted around the eye meshes. EyeClearance then steps the item forward along anchor-local +Z
 * until little overlap remains. The shift is stored under the key alone, so later calls reuse the
 * first result whatever item or anchor they pass.
 */
using System.Collections.Generic;
using UnityEngine;
namespace AlienGame.Net
{
    public static class CosmeticFit
    {
        /// <summary>
        /// Manual entries take precedence over measurement; a zero entry for a non-hat item still
        /// falls through to auto-fitting.
        /// </summary>
        public static readonly Dictionary<string, Vector3> Manual = new()
        {
            ["Hat_fishbowl_helmet"] = new Vector3(0f, -0.20f, 0.01f),
        };
        /// <summary>
        /// Axis-aligned ellipsoid in anchor-local space: c is the center and r the semi-axis radii.
        /// </summary>
        struct Ellipsoid { public Vector3 c, r; }
        /// <summary>
        /// Entries are never removed, so a shift computed once stays for the key.
        /// </summary>
        static readonly Dictionary<string, Vector3> cache = new();
        public static bool AutoFitEnabled = true;
        /// <summary>
        /// With Step 0.003 and MaxShift 0.05, the forward search tries about 16 offsets (0.003,
        /// 0.006, … 0.048).
        /// </summary>
        const float AllowedInside = 0.02f, Step = 0.003f, MaxShift = 0.05f;
        public static Vector3 LastShift { get; private set; }
        /// <summary>
        /// The shift is added to localPosition, not assigned, so calling this twice on the same
        /// object moves it twice.
        /// </summary>
        public static void FitCached(string key, GameObject item, Transform anchor, bool isHat)
        {
            LastShift = Vector3.zero;
            if (!AutoFitEnabled || !item || !anchor) return;
            if (!cache.TryGetValue(key, out Vector3 shift))
            {
                if (!Manual.TryGetValue(key, out shift)) shift = Vector3.zero;
                // Hats are never measured; only non-hats without a non-zero manual shift are.
                if (!isHat && shift == Vector3.zero) shift = EyeClearance(item, anchor);
                // Zero results are cached too, so a measurement that found no eyes or no overlap
                // is not repeated.
                cache[key] = shift;
            }
            item.transform.localPosition += shift;
            LastShift = shift;
        }
        static Vector3 EyeClearance(GameObject item, Transform anchor)
        {
            var head = FindHead(anchor);
            if (!head) return Vector3.zero;
            var solids = new List<Ellipsoid>();
            foreach (var mf in head.GetComponentsInChildren<MeshFilter>(true))
            {
                // Vertices can only be read from readable meshes; cosmetic objects under the head
                // are excluded so they are not mistaken for eyes.
                if (!mf.sharedMesh || !mf.sharedMesh.isReadable || IsCosmetic(mf.transform)) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                if (!mr) continue;
                var mats = mr.sharedMaterials; var verts = mf.sharedMesh.vertices;
                for (int s = 0; s < mats.Length && s < mf.sharedMesh.subMeshCount; s++)
                {
                    if (!mats[s]) continue;
                    // A submesh counts as an eye if its material name contains "AlienEye" or the
                    // mesh object's name contains "Eye".
                    if (!mats[s].name.Contains("AlienEye") && !mf.name.Contains("Eye")) continue;
                    var left = new List<Vector3>(); var right = new List<Vector3>();
                    foreach (int i in mf.sharedMesh.GetTriangles(s))
                    {
                        // Each triangle index maps to a vertex in anchor space; the sign of x
                        // splits the points into left and right eye groups.
                        var p = anchor.InverseTransformPoint(mf.transform.TransformPoint(verts[i]));
                        (p.x < 0f ? left : right).Add(p);
                    }
                    // The 0.9 shrink makes each ellipsoid slightly smaller than its bounding box.
                    if (left.Count > 0) solids.Add(FitPoints(left, 0.9f));
                    if (right.Count > 0) solids.Add(FitPoints(right, 0.9f));
                }
            }
            if (solids.Count == 0) return Vector3.zero;
            var pts = ItemPoints(item, anchor);
            // Searching starts only above 2% overlap but stops at 1% or less; e.g. 5% inside
            // triggers the search, and the first shift reaching 1% wins.
            if (pts.Count == 0 || InsideFraction(pts, solids, Vector3.zero) <= AllowedInside) return Vector3.zero;
            for (float z = Step; z <= MaxShift; z += Step)
            {
                Vector3 shift = Vector3.forward * z;
                if (InsideFraction(pts, solids, shift) <= 0.01f) return shift;
            }
            // If no offset gets under 1%, the full MaxShift is used.
            return Vector3.forward * MaxShift;
        }
        /// <summary>
        /// Falls back to anchor.parent when no ancestor is named Head, which may be null; the
        /// caller checks for that.
        /// </summary>
        static Transform FindHead(Transform anchor)
        {
            for (var t = anchor; t; t = t.parent)
                if (t.name == "Head" || t.name.StartsWith("Head.")) return t;
            return anchor.parent;
        }
        static bool IsCosmetic(Transform t)
        {
            for (; t; t = t.parent)
                if (t.name.StartsWith("Hat_") || t.name.StartsWith("Glasses_") || t.name.StartsWith("COS_")) return true;
            return false;
        }
        static Ellipsoid FitPoints(List<Vector3> pts, float shrink)
        {
            // The 0.005 floor on radii keeps InsideFraction from dividing by zero for flat point
            // sets, e.g. extents (0.02, 0.01, 0) give radii (0.018, 0.009, 0.005).
            var b = new Bounds(pts[0], Vector3.zero);
            foreach (var p in pts) b.Encapsulate(p);
            return new Ellipsoid
            {
                c = b.center,
                r = Vector3.Max(b.extents * shrink, Vector3.one * 0.005f),
            };
        }
        static List<Vector3> ItemPoints(GameObject item, Transform anchor)
        {
            var pts = new List<Vector3>();
            var mfs = item.GetComponentsInChildren<MeshFilter>(true);
            int total = 0;
            foreach (var mf in mfs) if (mf.sharedMesh) total += mf.sharedMesh.vertexCount;
            // Sampling targets about 1500 points: 4500 total vertices gives stride 3, and under
            // 3000 gives stride 1. The total includes unreadable meshes that are skipped below.
            int stride = Mathf.Max(1, total / 1500);
            foreach (var mf in mfs)
            {
                if (!mf.sharedMesh || !mf.sharedMesh.isReadable) continue;
                var verts = mf.sharedMesh.vertices;
                for (int i = 0; i < verts.Length; i += stride)
                    pts.Add(anchor.InverseTransformPoint(mf.transform.TransformPoint(verts[i])));
            }
            return pts;
        }
        static float InsideFraction(List<Vector3> pts, List<Ellipsoid> solids, Vector3 shift)
        {
            int inside = 0;
            foreach (var p0 in pts)
            {
                var p = p0 + shift;
                foreach (var e in solids)
                {
                    // Normalized offset from the center; squared length under 1 means inside, and
                    // each point counts once even if it is inside both eyes.
                    var d = new Vector3((p.x - e.c.x) / e.r.x, (p.y - e.c.y) / e.r.y, (p.z - e.c.z) / e.r.z);
                    if (d.sqrMagnitude < 1f) { inside++; break; }
                }
            }
            // The caller guarantees pts is non-empty, so the division is defined.
            return (float)inside / pts.Count;
        }
    }
}
