using System.Collections;
using UnityEngine;
using AlienGame.Core;
using AlienGame.AI;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Stealth;
using AlienGame.Audio;

namespace AlienGame.Weapons
{
    /// <summary>
    /// Shared disintegration logic, used by both the hand-held zap (client-local prediction + server authority)
    /// and the UFO's tractor beam. Decides what is zappable, and makes it melt.
    /// </summary>
    public static class Disintegrator
    {
        /// <summary>
        /// Largest bounding-box side, in world units, that can still be zapped; anything bigger
        /// counts as structure.
        /// </summary>
        const float MaxSize = 16f;

        /// <summary>Resolves a hit collider to the GameObject that should melt, or null if it can't be zapped.</summary>
        public static GameObject Resolve(Collider c)
        {
            if (!c) return null;
            // Players, damageables and NPCs are rejected before anything else, so a hit on any
            // child of them never melts part of a character.
            if (c.GetComponentInParent<PlayerController>() || c.GetComponentInParent<NetPlayer>()) return null;
            if (c.GetComponentInParent<IDamageable>() != null) return null;
            if (c.GetComponentInParent<NPCBrain>()) return null;
            // Everything inside the alien craft is set dressing; don't let the beam eat it.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Hub_UFO") return null;

            // Everything the game or an event uses is off limits outright, by component rather than by name, so the whole
            // class is protected and nothing a level author adds as an interactable can slip through.
            if (c.GetComponentInParent<Minigames.MinigameStation>() || c.GetComponentInParent<Missions.Collectible>()
                || c.GetComponentInParent<Abductable>() || c.GetComponentInParent<Missions.HypnoTask>()
                || c.GetComponentInParent<Missions.ExtractionZone>() || c.GetComponentInParent<Stealth.SecurityCamera>()
                || c.GetComponentInParent<Stealth.LaserTripwire>() || c.GetComponentInParent<Missions.KaraokeStage>()
                || c.GetComponentInParent<Missions.BounceSurface>()) return null;

            // With a rigidbody the whole body melts as one piece, not the single child collider
            // that was hit.
            var go = c.attachedRigidbody ? c.attachedRigidbody.gameObject : c.gameObject;

            // Walk up to the replicated content root (e.g. the hit piece's "Unit" parent) if it's not the object itself.
            for (int up = 0; up < 3 && go.GetComponentsInChildren<Renderer>().Length == 0 && go.transform.parent; up++)
                go = go.transform.parent.gameObject;

            // Renderers are read again after the walk, because the three-level walk can stop on an
            // object that still has none.
            var rs = go.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return null;
            string n = go.name;
            // Name checks only see the resolved object itself, so terrain pieces named otherwise
            // fall to the size check below.
            if (n == "Ground" || n.StartsWith("Hill") || n.Contains("Terrain") || n.StartsWith("Boundary")) return null;
            // Starting from the first renderer's bounds, not a default Bounds, keeps the world
            // origin out of the union.
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            if (Mathf.Max(b.size.x, b.size.y, b.size.z) > MaxSize) return null;   // houses/walls are off limits
            return go;
        }

        /// <summary>How long melting should last, scaled by the object's size.</summary>
        public static float MeltTime(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return 0.5f;
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            // Example: a 2 m crate gives 0.3 + 2 * 0.12 = 0.54 s; anything past about 14 m hits
            // the 2 s cap.
            return Mathf.Clamp(0.3f + Mathf.Max(b.size.x, b.size.y, b.size.z) * 0.12f, 0.35f, 2f);
        }

        // ----- Scene-unique paths, e.g. "2/14/3": the root's index in the scene, then the sibling index per level. -----
        public static string PathOf(GameObject go)
        {
            // Indices are gathered leaf to root, then reversed, so the path reads root first.
            var parts = new System.Collections.Generic.List<int>();
            var t = go.transform;
            while (t.parent)
            {
                parts.Add(t.GetSiblingIndex());
                t = t.parent;
            }
            // The root index is taken from the object's own scene, while FindByPath reads the
            // active scene, so paths only match for objects in the active scene.
            var roots = go.scene.GetRootGameObjects();
            parts.Add(System.Array.IndexOf(roots, t.gameObject));
            parts.Reverse();
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < parts.Count; i++) { if (i > 0) sb.Append('/'); sb.Append(parts[i]); }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null on any index that is out of range or not a number, so a path from a changed
        /// hierarchy fails instead of throwing.
        /// </summary>
        public static GameObject FindByPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var s = path.Split('/');
            var roots = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();
            if (!int.TryParse(s[0], out int ri) || ri < 0 || ri >= roots.Length) return null;
            var t = roots[ri].transform;
            for (int i = 1; i < s.Length; i++)
            {
                if (!int.TryParse(s[i], out int idx) || idx < 0 || idx >= t.childCount) return null;
                t = t.GetChild(idx);
            }
            return t.gameObject;
        }

        public static void Melt(GameObject go)
        {
            // Inactive objects are skipped, so a repeated melt of an object already hidden does
            // nothing.
            if (!go || !go.activeInHierarchy) return;
            // Runs on the shared runner, so the melt keeps going even if the weapon that fired it
            // is disabled.
            Runner.Instance.StartCoroutine(MeltRoutine(go));
        }

        static IEnumerator MeltRoutine(GameObject go)
        {
            // Disable physics first, so the object can't wobble while it dissolves.
            foreach (var col in go.GetComponentsInChildren<Collider>()) col.enabled = false;
            // Renderers are read after colliders are disabled; with none, a 1 m box at the
            // object's position stands in for sparks and light.
            var rs = go.GetComponentsInChildren<Renderer>();
            var b = rs.Length > 0 ? rs[0].bounds : new Bounds(go.transform.position, Vector3.one);
            foreach (var r in rs) b.Encapsulate(r.bounds);

            AudioManager.PlayLocal("zap_hit", b.center, 0.9f, 40f);
            // Only the server emits AI noise, so every client playing the melt doesn't raise it
            // again.
            if (Net.Net.IsServer) NoiseSystem.EmitLocal(b.center, 10f, NoiseKind.Impact);

            var light = new GameObject("MeltLight").AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.45f, 0.2f);
            light.range = Mathf.Max(4f, b.extents.magnitude * 2.5f);
            light.transform.position = b.center;
            // Example: a bounds diagonal of 3 gives 18 + 18 = 36 sparks; the count never passes
            // 58.
            Sparks(b, 18 + Mathf.Min(40, (int)(b.size.magnitude * 6f)));

            var mpb = new MaterialPropertyBlock();
            // The dissolve always runs 0.7 s; MeltTime isn't used here.
            float t = 0f, dur = 0.7f;
            while (t < dur)
            {
                t += Time.deltaTime;
                float k = t / dur;
                light.intensity = Mathf.Sin(k * Mathf.PI) * 5f;
                foreach (var r in rs)
                {
                    // A renderer destroyed mid-melt is skipped instead of throwing.
                    if (!r) continue;
                    r.GetPropertyBlock(mpb);
                    mpb.SetFloat("_Dissolve", k);
                    r.SetPropertyBlock(mpb);
                }
                yield return null;
            }
            Object.Destroy(light.gameObject);
            // Hidden, not destroyed, so scene paths of its siblings stay valid for later path
            // lookups.
            if (go) go.SetActive(false);
        }

        static void Sparks(Bounds b, int count)
        {
            var mat = MaterialLibrary.Toon(new Color(1f, 0.5f, 0.15f), emission: new Color(3f, 1.2f, 0.3f));
            for (int i = 0; i < count; i++)
            {
                var s = GameObject.CreatePrimitive(i % 3 == 0 ? PrimitiveType.Cube : PrimitiveType.Sphere);
                // Sparks carry no collider, so they can't hit the player or trigger anything.
                MaterialLibrary.SafeDestroy(s.GetComponent<Collider>());
                s.name = "Spark";
                s.transform.position = b.center + Vector3.Scale(Random.insideUnitSphere, b.extents);
                s.transform.localScale = Vector3.one * Random.Range(0.05f, 0.14f);
                s.GetComponent<Renderer>().sharedMaterial = mat;
                Runner.Instance.StartCoroutine(Fly(s.transform, Random.insideUnitSphere * 4f + Vector3.up * Random.Range(2f, 5f),
                    Random.Range(0.5f, 1.1f)));
            }
        }

        static IEnumerator Fly(Transform s, Vector3 v, float life)
        {
            float t = 0;
            var start = s.localScale;
            // The loop also ends if the spark is destroyed elsewhere.
            while (t < life && s)
            {
                t += Time.deltaTime;
                // Gravity is scaled to 0.6 so sparks arc slower than real falling objects.
                v += Physics.gravity * Time.deltaTime * 0.6f;
                s.position += v * Time.deltaTime;
                s.localScale = start * (1f - t / life);
                yield return null;
            }
            if (s) Object.Destroy(s.gameObject);
        }

        /// <summary>Server melt: tell every client (and the host) to play it. Path is from the scene-fixed root to the object.</summary>
        public static void MeltServer(GameObject go)
        {
            if (!go || !go.activeInHierarchy) return;
            // In multiplayer the server doesn't melt directly; the RPC carries the scene path and
            // every peer, host included, melts its own copy.
            if (Net.Net.IsMultiplayer && NetGame.Instance) NetGame.Instance.MeltRpc(PathOf(go));
            else Melt(go);
        }

        class Runner : MonoBehaviour
        {
            static Runner instance;
            public static Runner Instance
            {
                get
                {
                    // Created on first use, so the coroutine host exists without being placed in a
                    // scene.
                    if (!instance) instance = new GameObject("DisintegratorFx").AddComponent<Runner>();
                    return instance;
                }
            }
        }
    }
}
