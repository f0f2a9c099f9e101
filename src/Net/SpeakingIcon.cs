using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Net {
    /// <summary>A little microphone with sound waves coming off it, set just above someone,
    /// so you can see who is talking even across a noisy room. It appears while <see cref="VoiceChat.IsSpeaking"/>
    /// is true for them and they are not cloaked, and turns toward you.</summary>
    public class SpeakingIcon : MonoBehaviour {
        NetPlayer owner;
        Transform icon;
        Transform[] waves;
        /// <summary>
        /// Ramps at 6 per second, so a full fade in or out takes about 1/6 s.
        /// </summary>
        float show;                 // 0..1, smoothed so it pops in rather than flashing on word edges
        float phase;

        public static SpeakingIcon Build(Transform parent, NetPlayer owner, float height, int layer) {
            var go = new GameObject("SpeakingIcon");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, height, 0);
            var s = go.AddComponent<SpeakingIcon>();
            s.owner = owner;
            s.Create(layer);
            return s;
        }

        void Create(int layer) {
            var m = MaterialLibrary.Toon(new Color(0.55f, 1f, 0.6f), 0.008f, new Color(0.4f, 1.6f, 0.6f));
            var dark = MaterialLibrary.Toon(new Color(0.15f, 0.2f, 0.18f), 0.006f);

            icon = new GameObject("Mic").transform;
            icon.SetParent(transform, false);

            Part(PrimitiveType.Capsule, "Head", new Vector3(0, 0.07f, 0), new Vector3(0.09f, 0.075f, 0.09f), m);
            Part(PrimitiveType.Cylinder, "Grille", new Vector3(0, 0.07f, 0), new Vector3(0.095f, 0.004f, 0.095f), dark);
            Part(PrimitiveType.Cylinder, "Stem", new Vector3(0, -0.035f, 0), new Vector3(0.018f, 0.03f, 0.018f), m);
            Part(PrimitiveType.Cylinder, "Base", new Vector3(0, -0.065f, 0), new Vector3(0.08f, 0.006f, 0.08f), m);

            // two arcs of rays either side, a little further out each: the classic wifi/speech mark
            waves = new Transform[2];
            for (int w = 0; w < 2; w++) {
                var wave = new GameObject("Wave" + w).transform;
                wave.SetParent(icon, false);
                foreach (float side in new[] { -1f, 1f }) {
                    var ray = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Destroy(ray.GetComponent<Collider>());
                    ray.transform.SetParent(wave, false);
                    ray.transform.localPosition = new Vector3(side * (0.09f + w * 0.045f), 0.06f, 0);
                    ray.transform.localScale = new Vector3(0.012f, 0.05f + w * 0.03f, 0.012f);
                    ray.GetComponent<Renderer>().sharedMaterial = m;
                }
                waves[w] = wave;
            }
            Layers.SetLayerRecursive(gameObject, layer);
            // Starts at zero size, so nothing shows until someone speaks.
            icon.localScale = Vector3.zero;
        }

        void Part(PrimitiveType type, string name, Vector3 pos, Vector3 scale, Material m) {
            var g = GameObject.CreatePrimitive(type);
            g.name = name;
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(icon, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            var r = g.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void LateUpdate() {
            // Speaking is looked up by the player's name, so the name must match the one the voice
            // chat reports.
            bool speaking = owner && !owner.Cloaked.Value && VoiceChat.IsSpeaking(owner.PlayerName.Value.ToString());
            // Brief gaps between words only dip the value a little instead of hiding the icon.
            show = Mathf.MoveTowards(show, speaking ? 1f : 0f, Time.deltaTime * 6f);
            phase += Time.deltaTime * 9f;

            // a small swell so it reads as alive rather than as a sprite
            float pop = show > 0
                ? Mathf.SmoothStep(0, 1, show) * (1f + Mathf.Sin(phase) * 0.06f)
                : 0f;
            // At full show, the size pulses between about 1.5 and 1.7.
            icon.localScale = Vector3.one * pop * 1.6f;
            icon.localPosition = new Vector3(0, Mathf.Sin(phase * 0.4f) * 0.02f, 0);

            // waves pulse outward and fade, so the symbol says "sound is travelling"
            for (int w = 0; w < waves.Length; w++) {
                // The two waves are half a cycle apart. The cycle takes about 0.44 s (phase runs
                // at 9/s times 0.25).
                float t = Mathf.Repeat(phase * 0.25f - w * 0.5f, 1f);
                waves[w].localScale = new Vector3(0.8f + t * 0.5f, 1f, 1f);
                // Each wave is hidden for the last fifth of its cycle, at its widest, so it reads
                // as fading out.
                waves[w].gameObject.SetActive(t < 0.8f);
            }

            // face the camera while shown
            var cam = Camera.main;
            // The icon turns only while it is visible. A hidden icon keeps its last rotation.
            if (cam && show > 0)
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }
}
