using System.Collections.Generic;
using UnityEngine;
using AlienGame.Core;

namespace AlienGame.Missions
{
    /// <summary>
    /// A glowing, bobbing, spinning marker over something the player should head
    /// to. It fades in past hideWithin and out again between showWithin and
    /// fadeFrom, and stays hidden while mission guides are switched off.
    /// </summary>
    public class MissionWaypoint : MonoBehaviour
    {
        // Every enabled waypoint, in registration order.
        public static readonly List<MissionWaypoint> All = new();

        public string label = "TARGET";

        // Visibility window: no arrow inside hideWithin, ramping in over the next
        // 6 m, then fading out again between showWithin and fadeFrom.
        public float hideWithin = 12f;        // inside this: you can already see it — no arrow
        [Tooltip("Invisible beyond this distance; fully visible at showWithin")]
        public float fadeFrom = 75f;          // beyond this: no arrow at all (never lit on screen)
        public float showWithin = 35f;        // fully visible at/within this distance

        public Color color = new Color(0.45f, 1f, 0.6f);

        Transform arrow;   // bobbing/spinning marker
        Material mat;

        /// <summary>
        /// All holds only enabled waypoints. Disabling removes the entry and re-enabling appends it
        /// at the end.
        /// </summary>
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        void Start()
        {
            arrow = new GameObject("WaypointArrow").transform;
            arrow.SetParent(transform, false);

            // Three stretched, glowing cubes floating above the target.
            Color c = color;
            mat = AlienGame.Core.MaterialLibrary.BeamInstance(new Color(c.r * 1.6f, c.g * 1.6f, c.b * 1.6f, 0.85f), 6f, 1.2f, 1.2f);
            mat.SetFloat("_VerticalFade", 0f);

            // All parts share one material, so the single _Intensity write in Update fades every
            // cube together.
            Part(PrimitiveType.Cube, new Vector3(0f, 1.4f, 0f), new Vector3(0.5f, 1.8f, 0.5f), Vector3.zero);
            // Two tilted side wings
            Part(PrimitiveType.Cube, new Vector3(-0.45f, 0.35f, 0f), new Vector3(0.45f, 1.4f, 0.45f), new Vector3(0, 0, -40f));
            Part(PrimitiveType.Cube, new Vector3(0.45f, 0.35f, 0f), new Vector3(0.45f, 1.4f, 0.45f), new Vector3(0, 0, 40f));

            // A point light so it reads in the dark.
            var l = new GameObject("WaypointLight").AddComponent<Light>();
            l.transform.SetParent(arrow, false);
            l.transform.localPosition = Vector3.up * 1f;
            l.type = LightType.Point;
            l.color = color;
            l.range = 6f;
            l.intensity = 1.5f;
        }

        void Part(PrimitiveType t, Vector3 p, Vector3 s, Vector3 e)
        {
            var go = GameObject.CreatePrimitive(t);
            AlienGame.Core.MaterialLibrary.SafeDestroy(go.GetComponent<Collider>());
            go.transform.SetParent(arrow, false);
            go.transform.localPosition = p;
            go.transform.localScale = s;
            go.transform.localEulerAngles = e;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            go.layer = 13; // Beams
        }

        // Fades out both when you're on top of the target and when it's far away.
        public float Visibility
        {
            get
            {
                var pc = AlienGame.Player.PlayerController.Instance;
                if (!pc) return 0f;
                float d = Vector3.Distance(pc.transform.position, transform.position);
                // Worked example with the defaults: the ramp runs from 12 m to full at 18 m. At 55
                // m, InverseLerp(35, 75) is 0.5, so visibility is 0.5. From 75 m on, it is 0.
                return Mathf.Clamp01((d - hideWithin) / 6f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(showWithin, fadeFrom, d)));
            }
        }

        void Update()
        {
            // arrow is built in Start, so any frame before that is skipped.
            if (!arrow) return;
            float vis = MissionGuides.Enabled ? Visibility : 0f;
            arrow.localPosition = Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.4f);
            // Degrees per second, so the spin speed doesn't depend on frame rate.
            arrow.Rotate(0f, 50f * Time.deltaTime, 0f);
            mat.SetFloat("_Intensity", 1.2f * vis);
            // Hidden entirely out of range / inside, rather than just dimmed.
            arrow.gameObject.SetActive(vis > 0.01f);
        }
    }
}
