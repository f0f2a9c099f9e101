/*
 * Shows floating world-space prompts over nearby interactables. Init must run first: it stores the
 * interactor and camera and builds a fixed pool of hidden holograms, and LateUpdate does nothing
 * until both are set. Every 2.5 unscaled seconds Rescan refreshes the list of IInteractable
 * components. Each frame, LateUpdate filters that list by range and prompt, sorts it by distance,
 * and gives pool slots to the nearest ones in order. Any slot left over is deactivated. Because
 * slots are handed out by sort order, a hologram can switch to a different interactable when the
 * order changes, and its current alpha carries over.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Player;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    // 3D world-space prompts floating above interactables. A small pool of
    // reusable holograms follows the nearest interactables and hides the rest.
    public class InteractHolograms : MonoBehaviour
    {
        /// <summary>
        /// Interactables farther than this from the interactor get no hologram.
        /// </summary>
        const float Range = 7f;
        /// <summary>
        /// Within this distance, or when focused, the prompt text is shown and the hologram reaches
        /// near-full alpha.
        /// </summary>
        const float LabelRange = 3.2f;
        /// <summary>
        /// Caps visible holograms; candidates beyond the eighth nearest are dropped.
        /// </summary>
        const int PoolSize = 8;

        PlayerInteractor interactor;
        Camera cam;
        readonly List<MonoBehaviour> interactables = new List<MonoBehaviour>();
        readonly List<Holo> pool = new List<Holo>();
        float scanTimer;
        /// <summary>
        /// Offset from each interactable's position to its hologram point, so moving objects are
        /// followed without recomputing bounds every frame.
        /// </summary>
        readonly Dictionary<MonoBehaviour, Vector3> anchorCache = new Dictionary<MonoBehaviour, Vector3>();

        class Holo
        {
            public Canvas canvas;
            public CanvasGroup group;
            public Image ring;
            public Image disc;
            public Text glyph;
            public Text label;
            public Transform target;
        }

        public void Init(PlayerInteractor who, Camera camera)
        {
            interactor = who;
            cam = camera;
            for (int i = 0; i < PoolSize; i++) pool.Add(CreateHolo(i));
        }

        Holo CreateHolo(int i)
        {
            var go = new GameObject("InteractHolo_" + i, typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 5;
            var rt = (RectTransform)go.transform;
            // 420×220 canvas units at 0.0028 come to about 1.18 by 0.62 world units; LateUpdate
            // replaces this scale every frame.
            rt.sizeDelta = new Vector2(420, 220);
            rt.localScale = Vector3.one * 0.0028f;   // world size, small enough not to block

            var glow = new Color(0.4f, 1f, 0.9f, 1f);
            var holo = new Holo { canvas = canvas, group = go.GetComponent<CanvasGroup>() };
            holo.disc = UIFactory.Image("Disc", go.transform, new Color(0.03f, 0.1f, 0.12f, 0.75f), UIFactory.CircleSprite);
            UIFactory.Place(holo.disc.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -60), new Vector2(110, 110));
            holo.ring = UIFactory.Image("Ring", holo.disc.transform, glow, UIFactory.RingSprite);
            UIFactory.Stretch(holo.ring.rectTransform, -6);
            holo.glyph = UIFactory.Text("Glyph", holo.disc.transform, "E", 54, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(holo.glyph.rectTransform);
            holo.glyph.fontStyle = FontStyle.Bold;

            holo.label = UIFactory.Text("Label", go.transform, "", 34, TextAnchor.UpperCenter,
                new Color(0.75f, 1f, 0.95f));
            UIFactory.Place(holo.label.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -122), new Vector2(420, 90), new Vector2(0.5f, 1));

            // Starts hidden; LateUpdate activates it when the slot is assigned.
            go.SetActive(false);
            return holo;
        }

        void Rescan()
        {
            interactables.Clear();
            // This is a whole-scene search, so it runs on the timer rather than every frame.
            // Components under the player's own transform are excluded, and objects that appear
            // between scans are missed until the next one.
            foreach (var mb in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (mb is IInteractable && mb.isActiveAndEnabled && !mb.transform.IsChildOf(interactor.transform))
                    interactables.Add(mb);
        }

        Vector3 Anchor(MonoBehaviour mb)
        {
            // Cached local offset; refreshed every 30 frames.
            if (anchorCache.TryGetValue(mb, out var off) && Time.frameCount % 30 != 0) return off + mb.transform.position;
            Vector3 world;
            var renderers = mb.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                Bounds b = renderers[0].bounds;
                foreach (var r in renderers) if (!(r is LineRenderer)) b.Encapsulate(r.bounds);
                // Example: combined bounds centred at (2,1,5) with top 1.8 and the transform at
                // (2,0,5) give the point (2,2.1,5) and a cached offset of (0,2.1,0).
                world = new Vector3(b.center.x, b.max.y + 0.30f, b.center.z);
            }
            else world = mb.transform.position + Vector3.up * 0.5f;
            anchorCache[mb] = world - mb.transform.position;
            return world;
        }

        void LateUpdate()
        {
            if (!interactor || !cam) return;
            // When unfocused, nothing is assigned and the loop below hides every slot.
            bool focused = InputFocus.PlayerHasFocus && GameInput.GameplayEnabled;
            // Scan on a fixed timer.
            scanTimer -= Time.unscaledDeltaTime;
            // scanTimer starts at zero, so the first frame scans at once.
            if (scanTimer <= 0f) { scanTimer = 2.5f; Rescan(); }
            int used = 0;
            if (focused)
            {
                Vector3 me = interactor.transform.position;
                // Gather candidates inside range and with something to say.
                candidates.Clear();
                foreach (var mb in interactables)
                {
                    if (!mb || !mb.isActiveAndEnabled) continue;
                    float d = Vector3.Distance(me, mb.transform.position);
                    if (d > Range) continue;
                    string prompt = ((IInteractable)mb).GetPrompt(interactor);
                    // Only null means no prompt; an empty string still gets a hologram.
                    if (prompt == null) continue;
                    candidates.Add((d, mb, prompt));
                }
                // Ascending distance, so the nearest candidates take the slots. The list and
                // comparer are reused each frame.
                candidates.Sort(ByDistance);
                foreach (var c in candidates)
                {
                    if (used >= pool.Count) break;
                    var h = pool[used++];
                    float d = c.d; var mb = c.mb; string prompt = c.prompt;
                    bool hasFocus = interactor.Current != null && interactor.Current == mb;
                    bool isNear = hasFocus || d < LabelRange;
                    var go = h.canvas.gameObject;
                    if (!go.activeSelf) go.SetActive(true);
                    // Bob of ±0.04 units, with the phase shifted by slot number (used is already
                    // incremented) so neighbours move out of step.
                    Vector3 target = Anchor(mb) + Vector3.up * (Mathf.Sin(Time.time * 2.2f + used) * 0.04f);
                    h.canvas.transform.position = target;
                    // Points the canvas forward away from the camera, which is the direction that
                    // turns a world-space canvas's face towards the viewer.
                    h.canvas.transform.rotation = Quaternion.LookRotation(target - cam.transform.position);
                    float camDist = Vector3.Distance(cam.transform.position, target);
                    // Scale grows with camera distance. At 5 units: 0.0022 + 0.00175 = 0.00395;
                    // ×1.15 when focused gives about 0.00454, and ×0.7 when far gives about
                    // 0.00277.
                    h.canvas.transform.localScale = Vector3.one * (0.0022f + camDist * 0.00035f) * (hasFocus ? 1.15f : isNear ? 1f : 0.7f);

                    bool can = ((IInteractable)mb).CanInteract(interactor);
                    h.glyph.text = InputHints.Label(HintAction.Interact);
                    Color c0 = InputHints.UsingGamepad ? InputHints.PadColor(HintAction.Interact) : new Color(0.45f, 1f, 0.6f);
                    // Grey overrides the input colour whenever CanInteract is false.
                    if (!can) c0 = new Color(0.55f, 0.55f, 0.6f);
                    // Flicker between 0.9 and 1.0; the slot number is the noise y-coordinate, so
                    // slots flicker differently. It scales both the ring alpha and the target
                    // alpha.
                    float pulse = 0.9f + Mathf.PerlinNoise(Time.time * 9f, used) * 0.1f;
                    h.ring.color = c0 * new Color(1, 1, 1, pulse);
                    h.label.text = isNear ? prompt : "";
                    // Far fade: d=3.2 gives 0.55, d=5 gives about 0.29, and d=7 gives 0, so it
                    // reaches zero exactly at Range.
                    float wantAlpha = hasFocus ? 1f : isNear ? 0.85f : Mathf.Clamp01(1f - (d - LabelRange) / 3.8f) * 0.55f;
                    // At 6 per unscaled second, a full fade takes about 0.17 s, and it still runs
                    // while timeScale is zero.
                    h.group.alpha = Mathf.MoveTowards(h.group.alpha, wantAlpha * pulse, Time.unscaledDeltaTime * 6f);
                }
            }
            // Hide unused pool entries.
            for (int i = used; i < pool.Count; i++)
            {
                // Alpha is reset so a slot fades in from zero when it is reused.
                if (pool[i].canvas.gameObject.activeSelf) { pool[i].group.alpha = 0; pool[i].canvas.gameObject.SetActive(false); }
            }
        }

        static readonly System.Comparison<(float d, MonoBehaviour mb, string prompt)> ByDistance = (a, b) => a.d.CompareTo(b.d);
        readonly List<(float d, MonoBehaviour mb, string prompt)> candidates = new List<(float, MonoBehaviour, string)>();
    }
}
