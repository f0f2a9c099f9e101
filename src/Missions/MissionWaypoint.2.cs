/*
 * Builds a glowing three-cube arrow with a point light as a child of this object, keeps every
 * enabled instance in a static list, and each frame bobs, spins and fades the arrow by the
 * player's distance. Start creates the arrow and material that Update depends on, so Update
 * returns early until they exist.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Core;
using AlienGame.Player;

namespace AlienGame.Missions
{
    /// <summary>
    /// A floating green arrow that guides the player to a mission target.
    /// Auto-fades when the player gets close (they can see it themselves).
    /// Entirely code-built. Registers globally while enabled.
    /// </summary>
    public class MissionWaypoint : MonoBehaviour
    {
        /// <summary>
        /// OnEnable adds and OnDisable removes, so the list holds enabled instances only.
        /// </summary>
        public static readonly List<MissionWaypoint> All = new List<MissionWaypoint>();
        public string label = "TARGET";
        public float hideWithin = 12f;          // fully hidden when closer than this
        public Color color = new Color(0.45f, 1f, 0.6f);

        private Transform arrow;
        private Material mat;

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        void Start()
        {
            var a = new GameObject("WaypointArrow");
            arrow = a.transform;
            arrow.SetParent(transform, false);
            // Brightens the colour 1.6x with alpha 0.85; it must exist before Part runs, because
            // each part is given this shared material.
            mat = MaterialLibrary.BeamInstance(new Color(color.r * 1.6f, color.g * 1.6f, color.b * 1.6f, 0.85f),
                                               6f, 1.2f, 1.2f);
            mat.SetFloat("_VerticalFade", 0f);

            // The shaft sits at height 1.4 and the two cubes tilted by ±40° sit lower at 0.35,
            // forming the head, so the arrow points down at the target.
            Part(PrimitiveType.Cube, new Vector3(0f, 1.4f, 0f), new Vector3(0.5f, 1.8f, 0.5f), Vector3.zero);
            Part(PrimitiveType.Cube, new Vector3(-0.45f, 0.35f, 0f), new Vector3(0.45f, 1.4f, 0.45f), new Vector3(0, 0, -40f));
            Part(PrimitiveType.Cube, new Vector3(0.45f, 0.35f, 0f), new Vector3(0.45f, 1.4f, 0.45f), new Vector3(0, 0, 40f));

            var l = new GameObject("WaypointLight").AddComponent<Light>();
            l.transform.SetParent(arrow, false);
            l.transform.localPosition = Vector3.up;
            l.type = LightType.Point; l.color = color; l.range = 6f; l.intensity = 1.5f;
        }

        void Part(PrimitiveType t, Vector3 p, Vector3 s, Vector3 e)
        {
            var g = GameObject.CreatePrimitive(t);
            // Removes the primitive's collider, so the arrow has no collision.
            MaterialLibrary.SafeDestroy(g.GetComponent<Collider>());
            g.transform.SetParent(arrow, false);
            g.transform.localPosition = p; g.transform.localScale = s; g.transform.localEulerAngles = e;
            g.GetComponent<Renderer>().sharedMaterial = mat;
            g.layer = 13;
        }

        /// <summary>0 when the player is at/near the target → 1 when far away.</summary>
        public float Visibility
        {
            get
            {
                var p = PlayerController.Instance;
                if (!p) return 0f;
                float d = Vector3.Distance(p.transform.position, transform.position);
                // With hideWithin 12: d=15 gives (15-12)/6=0.5, d at or under 12 gives 0, d of 18
                // or more gives 1.
                return Mathf.Clamp01((d - hideWithin) / 6f);
            }
        }

        void Update()
        {
            if (!arrow) return;
            float v = Visibility;
            // Sets the height from scratch each frame instead of adding to it, so the bob stays
            // within ±0.4 with no drift.
            arrow.localPosition = Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.4f);
            arrow.Rotate(0f, 50f * Time.deltaTime, 0f);
            mat.SetFloat("_Intensity", 1.2f * v);
            // Deactivating the arrow also hides its child light.
            arrow.gameObject.SetActive(v > 0.01f);
        }
    }
}
