/*
 * Fills a hall with one plinth per saved trophy entry and hides the whole hall when the camera
 * can't see into it. Start creates a Content child and computes two boxes in the parent's local
 * space. It then reads the save's trophy list, sets the counter text, and calls Layout, which
 * picks a grid and calls Spawn for each entry, and then AddHallLights. Spawn builds the plinth, a
 * scaled and centred replica on a spinning pivot, and a name plate. Update polls Visible a few
 * times a second and toggles Content on or off.
 */
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.Save;
using UnityEngine;

namespace AlienGame.Hub
{
    // Builds a walk-through room in front of the hub: every beamed enemy gets a
    // labelled plinth with a spinning 3D replica (mystery box fallback).
    // Built in Start(), after the scene has loaded.
    public class TrophyRoom : MonoBehaviour
    {
        /// <summary>
        /// Layout spends area.x on the x offsets of both walls, aisle included, and area.y on the z
        /// rows.
        /// </summary>
        public Vector2 area = new Vector2(20f, 18f); // x = depth, y = span
        public int columns = 6;
        /// <summary>
        /// This is the central gap along z, kept free between the two walls and subtracted from
        /// area.x.
        /// </summary>
        public float aisle = 3.2f;
        public TextMesh counter;
        Transform content;
        Bounds hallLocal;    // visibility box: whole hall + a margin
        Bounds doorLocal;    // slab at the doorway
        /// <summary>
        /// Update skips its visibility check until unscaled time passes this value.
        /// </summary>
        float nextCheck;

        void Start()
        {
            // Every plinth and light is parented here, so Update can hide the whole hall by
            // toggling one object.
            content = new GameObject("Content").transform;
            content.SetParent(transform, false);
            // Both boxes are in the same space that Visible later uses. With area.y 18 the door
            // sits at lp.z minus 13, inside the hall box, which spans from lp.z minus 15.45 to
            // lp.z plus 13.05.
            Vector3 lp = (transform.parent ? transform.parent : transform)
                .InverseTransformPoint(transform.position);
            hallLocal = new Bounds(lp + new Vector3(0f, 3f, -1.2f),
                new Vector3(area.x + 4f, 7f, area.y + 10.5f));
            doorLocal = new Bounds(new Vector3(0f, 1.6f, lp.z - area.y / 2f - 4f),
                new Vector3(2.4f, 3.2f, 0.6f));
            var save = GameManager.Instance ? GameManager.Instance.Save : null;
            // If there is no manager or save, the room stays empty and the counter keeps its text,
            // but Update still runs on the empty Content.
            if (save == null) return;
            var list = save.trophies;
            if (counter)
                counter.text = list.Count == 0
                    ? "NO TROPHIES YET\nGo beam something up!"
                    : $"{list.Count} TROPHIES COLLECTED";
            Layout(list);
            AddHallLights();
        }

        // Trophies alternate between the two walls; the cell size shrinks
        // until everything fits.
        void Layout(List<TrophyEntry> list)
        {
            if (list.Count == 0) return;
            // With the defaults this is (20 - 3.2) / 2 = 8.4.
            float sideWidth = (area.x - aisle) / 2f; // per-wall width available
            float cell = 2.4f;
            int columnsByWidth = 1, rowsFit = 1;
            // This shrinks the cell by 0.05 until both walls together hold the list. For 20
            // entries at cell 2.4 there are 3 columns and 7 rows, and 3 × 7 × 2 = 42 ≥ 20, so the
            // loop stops at once. If the cell reaches 0.7 first, the last grid is kept and the
            // extra rows run past the far end of the area.
            while (cell > 0.7f)
            {
                columnsByWidth = Mathf.Max(1, Mathf.FloorToInt(sideWidth / cell));
                rowsFit = Mathf.Max(1, Mathf.FloorToInt(area.y / cell));
                if (columnsByWidth * rowsFit * 2 >= list.Count) break;
                cell -= 0.05f;
            }
            // (sideWidth - wall) / 2 centres the column block on its side: 8.4 - 7.2 leaves a
            // margin of 0.6.
            float wall = columnsByWidth * cell;
            for (int i = 0; i < list.Count; i++)
            {
                // Consecutive entries share a slot on opposite walls.
                int side = i % 2 == 0 ? -1 : 1;
                int slot = i / 2;
                int column = slot % columnsByWidth;
                int row = slot / columnsByWidth;
                // For i = 0 this gives x = -(1.6 + 0.6 + 1.2) = -3.4 and z = 9 - 1.2 = 7.8. Rows
                // fill from the +z end towards -z.
                float x = side * (aisle / 2f + (sideWidth - wall) / 2f
                                  + cell * (column + 0.5f));
                float z = (area.y / 2f) - cell * (row + 0.5f);
                Spawn(list[i], new Vector3(x, 0, z), cell);
            }
        }

        void AddHallLights()
        {
            // There are four lights, two per wall at a quarter of the length from the centre. Each
            // light sits mid-wall, at x = ±(1.6 + 4.2) = ±5.8 with the defaults.
            foreach (float side in new[] { -1f, 1f })
                foreach (float z in new[] { -area.y / 4f, area.y / 4f })
                {
                    var go = new GameObject("BlockLight");
                    var l = go.AddComponent<Light>();
                    go.transform.SetParent(content, false);
                    go.transform.localPosition = new Vector3(
                        side * (aisle / 2f + (area.x - aisle) / 4f), 4.6f, z);
                    l.type = LightType.Point; l.range = 9f; l.intensity = 1.4f;
                    l.color = new Color(1f, 0.92f, 0.75f);
                    l.shadows = LightShadows.None;
                }
        }

        void Spawn(TrophyEntry t, Vector3 local, float cell)
        {
            var t3 = new GameObject("Trophy_" + t.id).transform;
            t3.SetParent(content, false);
            t3.localPosition = local;
            Color gold = new Color(1f, 0.82f, 0.3f);

            // The diameter is capped at 1.5, so a 2.4 cell gives min(1.5, 1.872) = 1.5.
            float diam = Mathf.Min(1.5f, cell * 0.78f);
            MaterialLibrary.Prim(PrimitiveType.Cylinder, "Plinth", t3,
                new Vector3(0, 0.3f, 0), new Vector3(diam, 0.3f, diam),
                new Color(0.3f, 0.28f, 0.45f), true, 0.012f);
            var rim = MaterialLibrary.Prim(PrimitiveType.Cylinder, "Rim", t3,
                new Vector3(0, 0.61f, 0), new Vector3(diam * 1.03f, 0.02f, diam * 1.03f),
                gold, false, 0f);
            // The rim's primitive material is replaced by a gold toon material.
            rim.GetComponent<Renderer>().sharedMaterial =
                MaterialLibrary.Toon(gold, 0f, gold * 1.5f);

            const float figureY = 0.65f; // figure stands on the plinth
            var model = Trophies.LoadModel(t.id);
            GameObject root;
            bool living = false;
            if (model)
            {
                root = Object.Instantiate(model, t3);
                // A child named LivingTag switches on the slower spin, the 0.15 lift, the tube and
                // the bobbing.
                living = root.transform.Find("LivingTag") != null;
            }
            else // last-ditch mystery box
            {
                root = MaterialLibrary.Prim(PrimitiveType.Cube, "Mystery", t3,
                    Vector3.zero, Vector3.one * 0.6f, new Color(0.4f, 1f, 0.6f), false, 0.012f);
            }
            // Replicas keep no colliders, and shadow casting is turned off for all their
            // renderers.
            foreach (var c in root.GetComponentsInChildren<Collider>()) Destroy(c);
            foreach (var r in root.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var b = Bounds(root);
            float target = Mathf.Min(1.7f, cell * 0.95f);
            float maxXZ = Mathf.Max(b.size.x, b.size.z);
            float maxY = Mathf.Max(maxXZ, b.size.y);
            // The rules apply in order, and each later one overrides the earlier ones. For a model
            // 3 tall and 1 wide with cell 2.4, f = 1.7 / 3 ≈ 0.567, the footprint 0.567 fits the
            // target of 1.7, so the final height is 1.7.
            float f = 1f;
            if (b.size.y > 1.7f) f = 1.7f / b.size.y;  // not too tall
            if (maxXZ * f > target) f = target / maxXZ; // must fit its plinth
            if (maxY < 0.45f) f = 0.45f / Mathf.Max(0.05f, maxY); // and not invisible
            root.transform.localScale *= f;
            // The bounds are measured again after scaling. The figure is then shifted so its
            // footprint centre is over the plinth and its lowest point rests figureY above it.
            b = Bounds(root);
            root.transform.position += new Vector3(
                t3.position.x - b.center.x,
                t3.position.y + figureY - b.min.y + (living ? 0.15f : 0f),
                t3.position.z - b.center.z);

            // Inner pivot spins around the world figure centre.
            var spin = new GameObject("Spin").transform;
            // Spin sits at the plinth origin, which the centring above aligned with the figure.
            // Reparenting with world position kept preserves that placement.
            spin.SetParent(t3, false);
            root.transform.SetParent(spin, true);
            spin.gameObject.AddComponent<Spinner>().degreesPerSecond =
                new Vector3(0f, living ? 12f : 20f, 0f);
            Layers.SetLayerRecursive(root, 0);

            if (living)
            {
                // A Unity cylinder is 2 units tall at scale 1, so the tube spans y 0.6 to 2.7
                // around the figure.
                var tube = MaterialLibrary.Prim(PrimitiveType.Cylinder, "Tube", t3,
                    new Vector3(0, 1.65f, 0), new Vector3(diam * 0.87f, 1.05f, diam * 0.87f),
                    Color.white, false, 0f).GetComponent<Renderer>();
                tube.sharedMaterial = MaterialLibrary.Beam(
                    new Color(0.3f, 1.2f, 0.8f, 0.3f), 8f, 0.3f, 0.8f);
                tube.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                spin.gameObject.AddComponent<Bobber>().amplitude = 0.06f;
            }

            // Name + mission plate on the plinth front.
            var textGo = new GameObject("Plate");
            var label = textGo.AddComponent<TextMesh>();
            label.transform.SetParent(t3, false);
            // The plate sits just past the plinth's front face on -z.
            label.transform.localPosition = new Vector3(0, 0.35f, -diam / 2f - 0.03f);
            label.text = string.IsNullOrEmpty(t.mission)
                ? t.name : $"{t.name}\n<size=40>{t.mission}</size>";
            // The text scales with the plinth: diam 1.5 clamps to 1, giving 0.035, while diam
            // 0.546 gives 0.605 × 0.035 ≈ 0.021.
            label.characterSize = 0.035f * Mathf.Clamp01(diam / 1.2f + 0.15f);
            label.fontSize = 56; label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center; label.color = gold;
            label.richText = true;
            // If neither font loads, the TextMesh keeps its default font and material.
            var font = Resources.Load<Font>("Fonts/UIFontBold") ?? Resources.Load<Font>("Fonts/UIFont");
            if (font) { label.font = font; label.GetComponent<MeshRenderer>().sharedMaterial = font.material; }
            DepthText.Apply(label);
        }

        // Whole-hall visibility: inside = always; outside = only when the
        // doorway is in view.
        void Update()
        {
            if (!content || Time.unscaledTime < nextCheck) return;
            // Unscaled time keeps the 0.15 s polling running while the game is paused.
            nextCheck = Time.unscaledTime + 0.15f;
            var cam = Camera.main;
            if (!cam) return;
            bool vis = Visible(cam);
            // SetActive is called only when the state changes.
            if (content.gameObject.activeSelf != vis) content.gameObject.SetActive(vis);
        }

        bool Visible(Camera cam)
        {
            Transform p = transform.parent ? transform.parent : transform;
            // A camera inside the hall box always sees the hall, whatever direction it faces.
            if (hallLocal.Contains(p.InverseTransformPoint(cam.transform.position)))
                return true;
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            // World AABB of the local door box, built from its eight corners.
            Vector3 c = p.TransformPoint(doorLocal.center);
            Vector3 e = doorLocal.extents;
            var box = new Bounds(c, Vector3.zero);
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 gives corner (+x, -y,
            // +z). The corners are transformed one by one because the parent may be rotated or
            // scaled.
            for (int i = 0; i < 8; i++)
                box.Encapsulate(p.TransformPoint(doorLocal.center + Vector3.Scale(e,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return GeometryUtility.TestPlanesAABB(planes, box);
        }

        static Bounds Bounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            // With no renderers this falls back to a half-unit box at the object's position.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one * 0.5f);
            // Seeding with the first renderer keeps the world origin out of the union.
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }
    }
}
