/*
 * Builds the trophy room when the scene starts, from the trophy list in the current save; with no
 * GameManager or save it does nothing. Start sets the counter text and arranges the trophies in a
 * grid centred on this object, filling rows from the back (+z) forward. Spawn builds each slot: a
 * plinth and gold rim, then the trophy model or a green cube if none loads. It then scales and
 * centres the model on the plinth, spins it, adds a beam and bobbing for living trophies, and
 * finishes with a light and a name plate. Bounds supplies the world-space size used for fitting
 * and placement.
 */
using AlienGame.Core;
using AlienGame.Save;
using UnityEngine;

namespace AlienGame.Hub
{
    /// <summary>
    /// The player's trophy room. Every trophy stored in the save data is
    /// laid out in a grid, each on its own plinth with a light and a
    /// name plate.
    /// </summary>
    public class TrophyRoom : MonoBehaviour
    {
        public Vector2 area = new Vector2(20, 18); // x width, y depth
        public TextMesh counter;

        public int columns = 6;

        void Start()
        {
            var d = GameManager.Instance ? GameManager.Instance.Save : null;
            if (d == null) return;
            var list = d.trophies;
            if (counter)
                counter.text = list.Count == 0
                    ? "NO TROPHIES YET\nGo beam something up!"
                    : $"{list.Count} TROPHIES COLLECTED";

            // For example, 8 trophies with 6 columns give 2 rows, cellX ≈ 3.33 and cellZ =
            // min(3.4, 9) = 3.4. Index 7 is column 1, row 1, at x = -10 + 3.33·1.5 = -5 and z = 9
            // - 3.4·1.5 = 3.9.
            int rows = Mathf.Max(1, Mathf.CeilToInt(list.Count / (float)columns));
            float cellX = area.x / columns;
            // The 3.4 cap keeps rows close together at the back instead of spreading them across
            // the full depth.
            float cellZ = Mathf.Min(3.4f, area.y / Mathf.Max(1, rows));
            for (int i = 0; i < list.Count; i++)
            {
                int col = i % columns, row = i / columns;
                var p = new Vector3(-area.x / 2 + cellX * (col + 0.5f), 0,
                    area.y / 2 - cellZ * (row + 0.5f));
                Spawn(list[i], p);
            }
        }

        void Spawn(TrophyEntry t, Vector3 local)
        {
            var slot = new GameObject("Trophy_" + t.id).transform;
            slot.SetParent(transform, false);
            slot.localPosition = local;

            Color gold = new Color(1f, 0.82f, 0.3f);
            MaterialLibrary.Prim(PrimitiveType.Cylinder, "Plinth", slot, new Vector3(0, 0.3f, 0),
                new Vector3(1.5f, 0.3f, 1.5f), new Color(0.3f, 0.28f, 0.45f));
            var rim = MaterialLibrary.Prim(PrimitiveType.Cylinder, "Rim", slot, new Vector3(0, 0.61f, 0), new Vector3(1.55f, 0.02f, 1.55f), gold, false, 0f);
            rim.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(gold, 0, gold * 1.5f);

            // The caught target. If its model can't be found, stand in with a cube.
            var model = Trophies.LoadModel(t.id);
            GameObject item;
            bool alive = false;
            if (model)
            {
                item = Instantiate(model, slot);
                // A model counts as living when it has a direct child named "LivingTag"; this adds
                // lift, slower spin, a beam tube and bobbing.
                alive = item.transform.Find("LivingTag") != null;
            }
            else item = MaterialLibrary.Prim(PrimitiveType.Cube, "Mystery", slot,
                Vector3.zero, Vector3.one * 0.6f, new Color(0.4f, 1f, 0.6f), false);

            // Strip colliders so the display piece is visual only.
            foreach (var c in item.GetComponentsInChildren<Collider>()) Destroy(c);
            // Size it to fit the pod, sit it on top of the plinth, spin it gently.
            var b = Bounds(item);
            float s = Mathf.Max(b.size.x, b.size.y, b.size.z);
            // The largest side is scaled to fit 0.45–1.7: s = 3.4 gives 0.5, s = 0.3 gives 1.5,
            // and a tiny s = 0.01 divides by the 0.05 floor, giving 9.
            float fit = s > 1.7f ? 1.7f / s : s < 0.45f ? 0.45f / Mathf.Max(0.05f, s) : 1f;
            item.transform.localScale *= fit;
            // Bounds are measured again after scaling, because placement needs the new size.
            b = Bounds(item);
            // Centres the piece over the slot and puts its lowest point 0.65 above the slot
            // origin, 0.15 higher for living trophies.
            item.transform.position += new Vector3(slot.position.x - b.center.x,
                slot.position.y + 0.65f - b.min.y + (alive ? 0.15f : 0), slot.position.z - b.center.z);
            var spinRoot = new GameObject("Spin").transform;
            spinRoot.SetParent(slot, false);
            // worldPositionStays keeps the placement just computed; the spin root sits at the slot
            // centre, so the piece turns about its own centred axis.
            item.transform.SetParent(spinRoot, true);
            spinRoot.gameObject.AddComponent<Spinner>().degreesPerSecond = new Vector3(0, alive ? 12 : 20, 0);
            // Moves the whole hierarchy to layer 0.
            Layers.SetLayerRecursive(item, 0);

            if (alive)
            {
                // Held up by a tractor-ish hologram beam.
                MaterialLibrary.Prim(PrimitiveType.Cylinder, "Tube", slot, new Vector3(0, 1.65f, 0),
                    new Vector3(1.3f, 1.05f, 1.3f), Color.white, false, 0f).GetComponent<Renderer>().sharedMaterial =
                    MaterialLibrary.Beam(new Color(0.3f, 1.2f, 0.8f, 0.3f));
                spinRoot.gameObject.AddComponent<Bobber>().amplitude = 0.06f;
            }

            // Light + plaque.
            var light = new GameObject("Spot").AddComponent<Light>();
            light.transform.SetParent(slot, false);
            light.transform.localPosition = new Vector3(0, 3.2f, -0.6f);
            light.type = LightType.Point;
            light.range = 4;
            light.intensity = 1.6f;
            light.color = new Color(1f, 0.92f, 0.75f);

            var plate = new GameObject("Plate").AddComponent<TextMesh>();
            plate.transform.SetParent(slot, false);
            plate.transform.localPosition = new Vector3(0, 0.35f, -0.78f);
            // When a mission is recorded, it is shown as a smaller second line using rich-text
            // size.
            plate.text = string.IsNullOrEmpty(t.mission) ? t.name : $"{t.name}\n<size=40>{t.mission}</size>";
            plate.characterSize = 0.035f;
            plate.fontSize = 56;
            plate.anchor = TextAnchor.MiddleCenter;
            plate.alignment = TextAlignment.Center;
            plate.color = gold;
            plate.richText = true;
            var f = Resources.Load<Font>("Fonts/UIFont");
            // The font's own material is assigned so the mesh renders with that font's glyph
            // texture.
            if (f) { plate.font = f; plate.GetComponent<MeshRenderer>().sharedMaterial = f.material; }
            DepthText.Apply(plate);
        }

        /// <summary>
        /// Returns the union of all child renderer bounds in world space. With no renderers it
        /// returns a 0.5 box at the object's position; a size of 0.5 gives a fit of 1.
        /// </summary>
        static Bounds Bounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one * 0.5f);
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }
    }
}
