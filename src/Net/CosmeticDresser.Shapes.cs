namespace AlienGame.Net
{
    using UnityEngine;

    /// <summary>
    /// Builds visible worn cosmetics as plain Unity primitives, parented to a part of
    /// the avatar (Head or Torso). The parent's scale folds in automatically, so a
    /// small local size gives the right size relative to the body.
    /// </summary>
    public static partial class CosmeticDresser
    {
        /// <summary>
        /// The cosmetic holder sits directly under the torso, so the holder's parent is the torso.
        /// </summary>
        static Transform Torso(Transform group) { return group.parent; }
        /// <summary>
        /// Searches from the torso's parent, or from the torso itself when it has no parent.
        /// Returns null when the holder has no parent.
        /// </summary>
        static Transform Part(Transform group, string n) { Transform t = Torso(group); if (t == null) return null; return Find(t.parent != null ? t.parent : t, n); }

        /// <summary>Sphere with optional glow.</summary>
        static GameObject Ball(Transform p, string n, Vector3 pos, Vector3 size, Color c, bool emissive)
        {
            return Make(PrimitiveType.Sphere, p, n, pos, size, c, emissive, 0.006f);
        }

        /// <summary>Create the worn-cosmetic holder on a part.</summary>
        static Transform On(Transform part)
        {
            // A null part gives a null holder, which Tail and other callers check for.
            if (part == null) return null;
            Transform g = (new GameObject("COS_Root")).transform;
            // Passing false keeps the holder at the part's origin in local space, so the part's
            // scale applies to everything built under it.
            g.SetParent(part, false);
            return g;
        }

        static GameObject Rot(GameObject go, Vector3 euler)
        {
            go.transform.localRotation = Quaternion.Euler(euler);
            return go;
        }

        /// <summary>Tail of balls shrinking or growing from d0 to d1, alternating colors in pairs and bending by <paramref name="bend"/> each step.</summary>
        static void Tail(Transform hg, Vector3 start, Vector3 dir, int n, float d0, float d1,
                           Color a, Color b, Vector3 bend, float step = 0.06f)
        {
            if (hg == null) return;
            Vector3 p = start;
            for (int i = 0; i < n; i++)
            {
                // A single ball uses d0, and this also avoids dividing by zero.
                float f = n > 1 ? (float)i / (n - 1) : 0f;
                // Colors change every two balls: 0 and 1 use a, 2 and 3 use b.
                Ball(hg, "Tail", p, Mathf.Lerp(d0, d1, f), ((i / 2) % 2 == 0) ? a : b, false);
                // The direction is renormalized after each bend so every step is the same length.
                dir = (dir + bend).normalized;
                p += dir * step;
            }
        }

        /// <summary>
        /// Blocky 7-segment digit built from thin plates, offset by <paramref name="z"/>.
        /// </summary>
        static void Digit(Transform t, int d, Vector3 c, float h, Color col, float z = 0f)
        {
            // Indexed by the digit value, so d must be 0 to 9.
            string[] seg = new string[] { "abcdef", "bc", "abged", "abgcd", "fgbc", "afgcd", "afgedc", "abc", "abcdefg", "abcdfg" };
            // With h = 0.1, plates are 0.055 wide and 0.016 thick.
            float w = h * 0.55f, th = h * 0.16f;
            string s = seg[d];
            for (int i = 0; i < s.Length; i++)
            {
                Vector3 off, sz;
                switch (s[i])
                {
                    case 'a': off = new Vector3(0f, h / 2f, 0f); sz = new Vector3(w, th, 0.012f); break;
                    case 'g': off = new Vector3(0f, 0f, 0f); sz = new Vector3(w, th, 0.012f); break;
                    case 'd': off = new Vector3(0f, -h / 2f, 0f); sz = new Vector3(w, th, 0.012f); break;
                    case 'b': off = new Vector3(w / 2f, h / 4f, 0f); sz = new Vector3(th, h / 2f, 0.012f); break;
                    case 'c': off = new Vector3(w / 2f, -h / 4f, 0f); sz = new Vector3(th, h / 2f, 0.012f); break;
                    case 'e': off = new Vector3(-w / 2f, -h / 4f, 0f); sz = new Vector3(th, h / 2f, 0.012f); break;
                    // Only 'f', the upper-left plate, reaches this case.
                    default: off = new Vector3(-w / 2f, h / 4f, 0f); sz = new Vector3(th, h / 2f, 0.012f); break;
                }
                Box(t, "Digit", c + off + new Vector3(0f, 0f, z), sz, col, 0f, 0f, false);
            }
        }

        /// <summary>Fur collar ring around the neck in alternating colors; <paramref name="zFront"/> lowers the front of the ring.</summary>
        static void Collar(Transform t, int n, float r, float y, float d, Color a, Color b, float zFront = 0f)
        {
            for (int i = 0; i < n; i++)
            {
                // The front dip applies only where Cos(ph) > 0 and is deepest at i = 0. With n =
                // 8, i = 2 has no dip.
                float ph = (i / (float)n) * Mathf.PI * 2;
                Vector3 q = new Vector3(Mathf.Sin(ph) * r,
                    y - Mathf.Max(0f, Mathf.Cos(ph)) * zFront,
                    Mathf.Cos(ph) * r * 0.92f);
                Ball(t, "Collar", q, d, (i % 2 == 0) ? a : b, false);
            }
        }

        /// <summary>
        /// Row of plates along the back from localY y0 to y1, largest near the first
        /// third, bowed slightly backward in the middle and rolled by <paramref name="roll"/>.
        /// </summary>
            static void Spine(Transform t, Color c, int n, float y0, float y1, float size, float z = -0.165f, float roll = 45f)
        {
            for (int i = 0; i < n; i++)
            {
                // Expects n of at least 2 so that f runs from 0 to 1.
                float f = i / (n - 1f);
                float y = Mathf.Lerp(y0, y1, f);
                // Size peaks at f = 0.35, falls to 0.84 of size at the start and 0.71 at the end.
                float s = size * (1f - 0.45f * Mathf.Abs(f - 0.35f));
                // The bow peaks at 0.03 at mid-spine and is zero at both ends.
                float zc = z - 0.03f * Mathf.Sin(f * Mathf.PI);
                Box(t, "Spike", new Vector3(0f, y, zc - s * 0.3f),
                    new Vector3(0.025f, s, s), c, 0f, roll, false);
            }
        }
        /// <summary>
        /// Front surface of the face (Head center origin) at (x,y): the max of the
        /// overlapping ellipsoids — nose, chin and the two cheeks — plus a small
        /// standoff.
        /// </summary>
        static float FaceSurfaceZ(float x, float y)
        {
            float Ell(float cx, float cy, float cz, float rx, float ry, float rz)
            {
                float q = 1f - Mathf.Pow((x - cx) / rx, 2f) - Mathf.Pow((y - cy) / ry, 2f);
                // Outside the ellipse footprint this returns -1, which lies below every bump's
                // real surface, so Max ignores it.
                return q <= 0 ? -1f : cz + rz * Mathf.Sqrt(q);
            }
            float z = Ell(0f, 0f, -0.24f, 0.26f, 0.25f, 0.24f);          // nose bump
            float c = Ell(0f, -0.13f, -0.205f, 0.17f, 0.11f, 0.17f);     // chin bump
            float cy = Ell(0.105f, 0f, -0.028f, 0.11f, 0.066f, 0.047f) >
                       Ell(-0.105f, 0f, -0.028f, 0.11f, 0.066f, 0.047f)
                ? Ell(0.105f, 0f, -0.028f, 0.11f, 0.066f, 0.047f)
                : Ell(-0.105f, 0f, -0.028f, 0.11f, 0.066f, 0.047f);     // cheek bumps
            // At (0,0), the nose gives 0, the chin misses, and the cheeks give about -0.014, so
            // the result is 0.015.
            return Mathf.Max(z, Mathf.Max(c, cy)) + 0.015f;              // glasses standoff
        }

        /// <summary>
        /// Pushes a just-built eyewear set outward onto the face: every child from
        /// index <paramref name="first"/> on is moved forward in z so that it clears
        /// <see cref="FaceSurfaceZ"/> plus a quarter of its own depth (capped at 0.06).
        /// The upper and lower bands each get one shared lift, clamped to 0.05.
        /// </summary>
        static void LiftOntoFace(Transform f, int first)
        {
            // Both lifts start at 0, so a set is never pushed back into the face.
            float liftUp = 0f, liftLow = 0f;          // clamp is per vertical band
            for (int i = first; i < f.childCount; i++)
            {
                Transform tr = f.GetChild(i);
                Vector3 p = tr.localPosition;
                // The depth allowance adds at most 0.015.
                float surf = FaceSurfaceZ(p.x, p.y) + Mathf.Min(tr.localScale.z, 0.06f) * 0.25f;
                float lift = surf - p.z;
                // Each vertical band gets its own lift, so the upper and lower parts
                // of the set move together without lifting each other.
                if (p.y > -0.065f)
                    liftUp = Mathf.Max(liftUp, lift);
                else
                    liftLow = Mathf.Max(liftLow, lift);
            }
            // Parts needing more than 0.05 still move only 0.05.
            liftUp = Mathf.Clamp(liftUp, 0f, 0.05f);
            liftLow = Mathf.Clamp(liftLow, 0f, 0.05f);
            // The lift changes only z, so each child stays in the band it was measured in.
            for (int i = first; i < f.childCount; i++)
            {
                Transform tr = f.GetChild(i);
                tr.localPosition += new Vector3(0f, 0f, tr.localPosition.y > -0.065f ? liftUp : liftLow);
            }
        }
    }
}
