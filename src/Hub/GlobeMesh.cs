/*
 * Generates a UV sphere of radius 0.5 from a latitude/longitude grid, placing each vertex with the
 * same conversion the mission pins use, so pin coordinates line up with the mesh. It then checks
 * one triangle and, if that triangle faces inward, reverses the winding of all of them.
 */
using AlienGame.Missions;
using UnityEngine;

namespace AlienGame.Hub
{
    /// <summary>Latitude/longitude sphere mesh (UV-wrapped).</summary>
    public static class GlobeMesh
    {
        public static Mesh Create(int lonSegments = 96, int latSegments = 48)
        {
            var mesh = new Mesh { name = "Globe" };
            // One extra column and row repeat the seam and pole positions with different UVs, so
            // the texture wraps from u = 0 to u = 1 without a stretched strip. The defaults give
            // 97 × 49 = 4753 vertices.
            int verts = (lonSegments + 1) * (latSegments + 1);
            var v = new Vector3[verts];
            var n = new Vector3[verts];
            var uv = new Vector2[verts];
            int vi = 0;

            for (int lat = 0; lat <= latSegments; lat++)
            {
                float vStep = lat / (float)latSegments;
                float latitude = Mathf.Lerp(-90f, 90f, vStep);
                for (int lon = 0; lon <= lonSegments; lon++)
                {
                    float uStep = lon / (float)lonSegments;
                    float longitude = Mathf.Lerp(-180f, 180f, uStep);
                    var unit = MissionCatalog.LatLongToUnitVector(latitude, longitude);
                    v[vi] = unit * 0.5f;
                    n[vi] = unit;
                    uv[vi] = new Vector2(uStep, vStep);
                    vi++;
                }
            }

            // Each grid cell is split into two triangles of three indices each, so a cell takes
            // six indices.
            var thin = new int[lonSegments * latSegments * 6];
            int ti = 0;
            for (int lat = 0; lat < latSegments; lat++)
            {
                for (int lon = 0; lon < lonSegments; lon++)
                {
                    int i0 = lat * (lonSegments + 1) + lon;
                    // The same column one latitude ring higher, since each ring holds lonSegments
                    // + 1 vertices.
                    int i1 = i0 + lonSegments + 1;
                    thin[ti++] = i0;
                    thin[ti++] = i0 + 1;
                    thin[ti++] = i1;
                    thin[ti++] = i0 + 1;
                    thin[ti++] = i1 + 1;
                    thin[ti++] = i1;
                }
            }

            mesh.vertices = v;
            mesh.normals = n;
            mesh.uv = uv;
            mesh.triangles = thin;
            mesh.RecalculateBounds();

            // Ensure outward-facing winding.
            int mid = thin.Length / 2;
            var a = v[thin[mid]]; var bb = v[thin[mid + 1]]; var c = v[thin[mid + 2]];
            var tri = Vector3.Cross(bb - a, c - a);
            var center = (a + bb + c) / 3f;
            // A triangle facing outward has a normal pointing roughly along its centre's direction
            // from the origin. A negative dot product means it faces inward, so two indices of
            // every triangle are swapped.
            if (Vector3.Dot(tri, center) < 0f)
            {
                for (int i = 0; i < thin.Length; i += 3) { int t = thin[i + 1]; thin[i + 1] = thin[i + 2]; thin[i + 2] = t; }
                mesh.triangles = thin;
            }
            return mesh;
        }
    }
}
