/*
 * Drives tutorial visuals around the stealth systems and holds tutorial objective data. NoiseRings
 * subscribes to NoiseSystem.OnNoise, keeps only player noises inside its named TutorialZones, and
 * runs one coroutine per noise that grows and fades a ring before destroying it. SightConeViz
 * builds a fan mesh for the NPCPerception beside it, recolors it every frame from suspicion and
 * rebuilds its rim every 0.05 seconds with raycasts. TutorialConsole counts uses, flashes its
 * screen through a property block and raises a static Used event. TutorialStep is a plain data
 * holder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AlienGame.Core;
using AlienGame.Stealth;
using AlienGame.Player;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.UI;

namespace AlienGame.Tutorial
{
    /// <summary>
    /// Holographic ring markers that flare in response to player noise inside the
    /// listed tutorial zones. The ring size and color follow the noise radius.
    /// </summary>
    public class NoiseRings : MonoBehaviour
    {
        /// <summary>
        /// Built lazily on first access and shared by every ring object across all NoiseRings
        /// instances.
        /// </summary>
        static Mesh ringMesh;
        static Mesh RingMesh
        {
            get
            {
                // Unity's bool conversion treats a destroyed mesh as false, so a destroyed mesh is
                // rebuilt here rather than returned.
                if (ringMesh) return ringMesh;
                const int seg = 48;
                // Each of the 48 segments has an inner vertex at 0.86 and an outer vertex at 1,
                // giving a flat band with outer radius 1. Two triangles per segment need six
                // indices.
                var v = new Vector3[seg * 2];
                var uv = new Vector2[seg * 2];
                var tri = new int[seg * 6];
                for (int i = 0; i < seg; i++)
                {
                    float a = i * Mathf.PI * 2f / seg;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    v[i * 2] = dir * 0.86f; v[i * 2 + 1] = dir;
                    uv[i * 2] = new Vector2(i / (float)seg, 0f); uv[i * 2 + 1] = new Vector2(i / (float)seg, 1f);
                    // Wraps the last segment back to the first, so for i = 47, n = 0 and the band
                    // closes.
                    int n = (i + 1) % seg;
                    tri[i * 6] = i * 2; tri[i * 6 + 1] = n * 2; tri[i * 6 + 2] = i * 2 + 1;
                    tri[i * 6 + 3] = n * 2; tri[i * 6 + 4] = n * 2 + 1; tri[i * 6 + 5] = i * 2 + 1;
                }
                ringMesh = new Mesh { name = "NoiseRing", vertices = v, uv = uv, triangles = tri };
                ringMesh.RecalculateNormals();
                ringMesh.RecalculateBounds();
                return ringMesh;
            }
        }

        /// <summary>
        /// Zone ids are looked up through TutorialZone.Get. With an empty list InZone is false, so
        /// no ring ever spawns.
        /// </summary>
        public List<string> zones = new List<string>();

        void OnEnable() { NoiseSystem.OnNoise += OnNoise; }
        void OnDisable() { NoiseSystem.OnNoise -= OnNoise; }

        bool InZone(Vector3 p)
        {
            foreach (var z in zones)
            {
                var t = TutorialZone.Get(z);
                // Ids with no zone are skipped. The test point is half a unit above the noise
                // position, not the position itself.
                if (t && t.Contains(p + Vector3.up * 0.5f)) return true;
            }
            return false;
        }

        void OnNoise(NoiseEvent n)
        {
            // Handlers stay subscribed while the component is enabled, but a disabled object still
            // gets filtered here.
            if (!n.fromPlayer || !isActiveAndEnabled || !InZone(n.position)) return;
            StartCoroutine(Ring(n.position, n.radius));
        }

        IEnumerator Ring(Vector3 at, float radius)
        {
            var go = new GameObject("NoiseRing", typeof(MeshFilter), typeof(MeshRenderer)) { layer = 13 };
            go.GetComponent<MeshFilter>().sharedMesh = RingMesh;

            // Color band by noise radius: below 3 is green, below 8 is amber, otherwise red. A
            // radius of 5 gives amber. Components above 1 are HDR values.
            Color c = radius < 3 ? new Color(0.4f, 1.8f, 0.6f, 0.5f) : radius < 8 ? new Color(2f, 1.6f, 0.3f, 0.55f) : new Color(2.4f, 0.4f, 0.3f, 0.65f);
            var mat = MaterialLibrary.BeamInstance(c, 1f, 0f, 1.2f);
            mat.SetFloat("_VerticalFade", 0f);
            mat.SetFloat("_Fresnel", 0.01f);
            mat.SetFloat("_BandSharpness", 0f);
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.position = new Vector3(at.x, at.y + 0.04f, at.z);

            // Louder noises last longer: a radius of 10 gives 0.55 + 0.3 = 0.85 seconds.
            float t = 0f, dur = 0.55f + radius * 0.03f;
            while (t < dur)
            {
                t += Time.deltaTime;
                float k = t / dur;
                // The diameter follows the square root of progress, so the ring expands fast and
                // then slows. At k = 0.25 it already spans the radius.
                float d = radius * 2f * Mathf.Sqrt(k);
                // The mesh's outer radius is 1, so halving the diameter makes the final ring's
                // outer radius equal the noise radius.
                go.transform.localScale = new Vector3(d * 0.5f, 1f, d * 0.5f);
                mat.SetFloat("_Intensity", 1.2f * (1f - k));
                yield return null;
            }
            Destroy(go);
        }
    }

    /// <summary>
    /// Soft holographic sight cone drawn at runtime for an NPC's perception,
    /// tinted by its suspicion and trimmed at sight blockers.
    /// </summary>
    public class SightConeViz : MonoBehaviour
    {
        /// <summary>
        /// Rays fan segments need Rays + 1 rim vertices plus the apex, which explains the Rays + 2
        /// vertex array.
        /// </summary>
        const int Rays = 28;
        NPCPerception per;
        Mesh mesh;
        Material mat;
        Transform viz;
        float timer;
        /// <summary>
        /// Reused on every rebuild to avoid per-frame allocation.
        /// </summary>
        readonly Vector3[] verts = new Vector3[Rays + 2];

        void Start()
        {
            per = GetComponent<NPCPerception>();
            // Created unparented at the origin, so the vertices written later act as world
            // coordinates.
            var go = new GameObject("SightCone") { layer = 13 };
            viz = go.transform;
            mesh = new Mesh { name = "SightCone" }; mesh.MarkDynamic();
            int[] tri = new int[Rays * 3];
            // Each triangle joins the apex (index 0) to two neighbouring rim vertices.
            for (int i = 0; i < Rays; i++) { tri[i * 3] = 0; tri[i * 3 + 1] = i + 1; tri[i * 3 + 2] = i + 2; }
            mesh.vertices = verts;
            var uv = new Vector2[Rays + 2];
            uv[0] = new Vector2(0.5f, 0f);
            // U runs across the fan from 0 to 1 and V is 1 at the rim. The apex sits at (0.5, 0).
            for (int i = 1; i <= Rays + 1; i++) uv[i] = new Vector2((i - 1) / (float)Rays, 1f);
            mesh.uv = uv; mesh.triangles = tri;
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mat = MaterialLibrary.BeamInstance(new Color(0.4f, 1.6f, 0.6f, 0.35f), 5f, 0.7f, 0.8f);
            mat.SetFloat("_VerticalFade", 0f);
            mat.SetFloat("_UVAxis", 0f);
            mat.SetFloat("_BandSharpness", 0.45f);
            mat.SetFloat("_Fresnel", 0.01f);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        void OnDestroy() { if (viz) Destroy(viz.gameObject); }
        void OnDisable() { if (viz) viz.gameObject.SetActive(false); }
        void OnEnable() { if (viz) viz.gameObject.SetActive(true); }

        void LateUpdate()
        {
            if (!per || !viz) return;
            // The cone hides when perception is disabled or inactive. The next frame re-enables it
            // once perception recovers.
            bool on = !per.IsDisabled && per.isActiveAndEnabled;
            viz.gameObject.SetActive(on);
            if (!on) return;

            float s = per.Suspicion;
            // Alerted is always red. Otherwise the color blends from green to amber and is fully
            // amber at suspicion 0.6, so 0.3 lands halfway.
            Color c = per.State == AwarenessState.Alerted
                ? new Color(2.2f, 0.25f, 0.2f, 0.45f)
                : Color.Lerp(new Color(0.4f, 1.6f, 0.6f, 0.28f), new Color(2f, 1.6f, 0.2f, 0.42f), Mathf.Clamp01(s / 0.6f));
            mat.SetColor("_Color", c);

            // The color above updates every frame, but the geometry waits for the timer.
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = 0.05f; // 20 Hz is plenty

            Vector3 fwd = per.eye ? per.eye.forward : transform.forward;
            fwd.y = 0f;
            // Falls back to the body's forward when the eye looks nearly straight up or down and
            // the flattened vector almost vanishes.
            if (fwd.sqrMagnitude < 0.01f) fwd = transform.forward;
            fwd.Normalize();
            Vector3 eye = transform.position + Vector3.up * 0.06f;
            Vector3 head = per.HeadPosition;
            // Alerted or Searching stretches the range by 1.3, so a view distance of 10 reaches
            // 13.
            float rng = per.viewDistance * (per.State == AwarenessState.Alerted || per.State == AwarenessState.Searching ? 1.3f : 1f);

            verts[0] = eye;
            for (int i = 0; i <= Rays; i++)
            {
                // Sweeps from -fov/2 to +fov/2 in Rays steps. With fov 90, i = 0 gives -45° and i
                // = 28 gives +45°.
                float ang = -per.fov * 0.5f + per.fov * i / Rays;
                Vector3 d = Quaternion.Euler(0f, ang, 0f) * fwd;
                float len = rng;
                // trim to the first wall so the cone doesn't poke through cover
                if (Physics.Raycast(new Vector3(eye.x, head.y - 0.6f, eye.z), d, out var h, rng, Layers.SightBlockers, QueryTriggerInteraction.Ignore))
                    len = h.distance;
                verts[i + 1] = eye + d * len;
            }
            mesh.vertices = verts;
            // The bounds must follow the new vertices or the renderer may be culled wrongly.
            mesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// Training console that uses the shared <see cref="IInteractable"/> contract.
    /// Using it flashes the screen, plays a sound, shows a toast on first use
    /// and raises <see cref="Used"/>.
    /// </summary>
    public class TutorialConsole : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Cleared at subsystem registration so handlers from an earlier play session don't persist
        /// when domain reload is skipped.
        /// </summary>
        public static event Action<TutorialConsole> Used;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Used = null; }

        public string prompt = "Boot the training console";
        public string toast = "Console online! Interact works on doors, puzzles, items and hypnotized humans too.";
        public Renderer screen;
        public int Uses { get; private set; }
        float flash;
        MaterialPropertyBlock mpb;

        public string GetPrompt(PlayerInteractor who) => prompt;
        /// <summary>
        /// Always interactable, so repeated uses keep incrementing Uses and raising Used.
        /// </summary>
        public bool CanInteract(PlayerInteractor who) => true;

        public void Interact(PlayerInteractor who)
        {
            Uses++;
            flash = 1f;
            AudioManager.PlayUI("minigame_win", 0.6f);
            // The toast appears only on the first use. Later uses still flash, play the sound and
            // raise the event.
            if (Uses == 1 && !string.IsNullOrEmpty(toast)) PlayerHUD.Instance?.ShowToast(toast);
            Used?.Invoke(this);
        }

        void Update()
        {
            if (!screen || flash <= 0f) return;
            // Flash decays at 1.5 per second, so a full flash lasts about 0.67 seconds while the
            // emission blends back to the idle cyan.
            flash = Mathf.Max(0f, flash - Time.deltaTime * 1.5f);
            // The property block changes emission per renderer without touching the shared
            // material.
            if (mpb == null) mpb = new MaterialPropertyBlock();
            screen.GetPropertyBlock(mpb);
            mpb.SetColor("_EmissionColor", Color.Lerp(new Color(0.2f, 0.9f, 1f) * 1.6f, new Color(0.5f, 3f, 1f), flash));
            screen.SetPropertyBlock(mpb);
        }
    }

    /// <summary>
    /// One tutorial objective with its text, zone, gadget and completion check.
    /// </summary>
    public class TutorialStep
    {
        public string id;
        public int section;
        public string title, howTo, zone, gadget;
        /// <summary>
        /// Nothing here assigns a default, so check is null until a step is configured.
        /// </summary>
        public Func<bool> check;
        public bool Done;
        public float doneAt;
    }
}
