/*
 * Shows up to eight pooled world-space prompts above the nearest usable objects each frame. Init
 * must run first: it stores the interactor and camera and builds the pool, and until then
 * LateUpdate returns early. LateUpdate rescans the scene for IInteractable components once a
 * second, keeps those within Range that return a prompt, sorts them by distance and gives pool
 * entries to the closest in order. Anchor heights are cached per object as offsets and rebuilt
 * every 30th frame. Entries left over are hidden at the end of the frame.
 */
using System.Collections.Generic;
using AlienGame.Player;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>
    /// Floating interaction holograms: whenever something is close enough to use, an energy ring with a glowing
    /// action glyph bobs above it - green (or the gamepad button colour) when it can be used now, grey when
    /// it can't. The one aimed at, and any close by, get the full prompt text.
    /// </summary>
    public class InteractHolograms : MonoBehaviour
    {
        /// <summary>
        /// Measured from the interactor's position to the object's transform position, not to the
        /// anchor.
        /// </summary>
        private const float Range = 7f;          // max distance a prompt is even shown
        private const float LabelRange = 3.2f;   // text only when this close (or aimed at)
        private PlayerInteractor interactor;
        private Camera cam;
        private float scanTimer;
        /// <summary>
        /// Rebuilt only by Rescan, so between scans it can hold destroyed or disabled objects;
        /// LateUpdate checks each one again.
        /// </summary>
        private readonly List<MonoBehaviour> interactables = new List<MonoBehaviour>();
        private class Holo { public Canvas canvas; public CanvasGroup group; public Image ring, disc; public Text glyph, label; public Transform target; }
        private readonly List<Holo> pool = new List<Holo>();
        /// <summary>
        /// Candidates past this count get no hologram, and the farthest are the ones dropped
        /// because the list is sorted.
        /// </summary>
        private const int PoolSize = 8;

        /// <summary>
        /// Each call appends PoolSize more entries.
        /// </summary>
        public void Init(PlayerInteractor who, Camera camera)
        {
            interactor = who; cam = camera;
            for (int i = 0; i < PoolSize; i++) pool.Add(CreateHolo(i));
        }

        private Holo CreateHolo(int i)
        {
            var go = new GameObject("InteractHolo_" + i, typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 5;
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(420, 220);
            // At this scale the 420x220 canvas is about 1.18 by 0.62 world units; LateUpdate
            // overwrites the scale every frame.
            rt.localScale = Vector3.one * 0.0028f;
            var h = new Holo { canvas = canvas, group = go.GetComponent<CanvasGroup>() };
            h.disc = UIFactory.Image("Disc", go.transform, new Color(0.03f, 0.1f, 0.12f, 0.75f), UIFactory.CircleSprite);
            UIFactory.Place(h.disc.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -60f), new Vector2(110f, 110f));
            h.ring = UIFactory.Image("Ring", h.disc.transform, new Color(0.4f, 1f, 0.9f), UIFactory.RingSprite);
            UIFactory.Stretch(h.ring.rectTransform, -6f);
            h.glyph = UIFactory.Text("Glyph", h.disc.transform, "E", 54, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(h.glyph.rectTransform); h.glyph.fontStyle = FontStyle.Bold;
            h.label = UIFactory.Text("Label", go.transform, "", 34, TextAnchor.UpperCenter, new Color(0.75f, 1f, 0.95f));
            UIFactory.Place(h.label.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -122f), new Vector2(420f, 90f), new Vector2(0.5f, 1f));
            go.SetActive(false);
            return h;
        }

        /// <summary>
        /// Excludes interactables under the player's own hierarchy and those inactive at scan time.
        /// </summary>
        private void Rescan()
        {
            interactables.Clear();
            // Searching every MonoBehaviour in the scene is why this runs on a one-second timer
            // rather than every frame.
            var all = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (var mb in all)
                if (mb is IInteractable && mb.isActiveAndEnabled && !mb.transform.IsChildOf(interactor.transform))
                    interactables.Add(mb);
        }

        // anchor: top-centre of the interactable's renderers
        private readonly Dictionary<MonoBehaviour, Vector3> anchorCache = new Dictionary<MonoBehaviour, Vector3>();
        /// <summary>
        /// On a cache hit outside every 30th frame, adds the cached offset to the current position,
        /// so moving objects keep their hologram. Otherwise it rebuilds from renderer bounds, e.g.
        /// centre (2,0,5) with max y 1.5 gives (2,1.8,5). With no renderers it uses 0.5 above the
        /// transform.
        /// </summary>
        private Vector3 Anchor(MonoBehaviour mb)
        {
            if (anchorCache.TryGetValue(mb, out var rel) && Time.frameCount % 30 != 0) return rel + mb.transform.position;
            var rends = mb.GetComponentsInChildren<Renderer>();
            Vector3 pos = mb.transform.position + Vector3.up * 0.5f;
            if (rends.Length > 0)
            {
                var b = rends[0].bounds;
                // The first renderer seeds the bounds even if it is a LineRenderer; later
                // LineRenderers are skipped.
                foreach (var r in rends) if (!(r is LineRenderer)) b.Encapsulate(r.bounds);
                pos = new Vector3(b.center.x, b.max.y + 0.3f, b.center.z);
            }
            anchorCache[mb] = pos - mb.transform.position;
            return pos;
        }

        private void LateUpdate()
        {
            if (!interactor || !cam) return;
            // When false, no entry is claimed and the loop at the end hides every hologram.
            bool active = Core.InputFocus.PlayerHasFocus && Core.GameInput.GameplayEnabled;
            scanTimer -= Time.unscaledDeltaTime;
            // Unscaled time keeps rescans going while the game is paused.
            if (scanTimer <= 0f) { scanTimer = 1f; Rescan(); }

            int used = 0;
            if (active)
            {
                Vector3 origin = interactor.transform.position;
                var candidates = new List<(float d, MonoBehaviour mb, string prompt)>();
                foreach (var mb in interactables)
                {
                    if (!mb || !mb.isActiveAndEnabled) continue;
                    float d = Vector3.Distance(origin, mb.transform.position);
                    if (d > Range) continue;
                    var prompt = ((IInteractable)mb).GetPrompt(interactor);
                    if (prompt != null) candidates.Add((d, mb, prompt));
                }
                candidates.Sort((a, b) => a.d.CompareTo(b.d));

                foreach (var c in candidates)
                {
                    if (used >= pool.Count) break;
                    var h = pool[used++];
                    // The object the interactor currently targets is drawn largest and fully
                    // opaque.
                    bool primary = interactor.Current != null && interactor.Current == c.mb;
                    bool showLabel = primary || c.d < LabelRange;
                    var go = h.canvas.gameObject;
                    if (!go.activeSelf) go.SetActive(true);

                    var anchor = Anchor(c.mb);
                    // gentle bob, unique phase per holo
                    Vector3 pos = anchor + Vector3.up * (Mathf.Sin(Time.time * 2.2f + used) * 0.04f);
                    h.canvas.transform.position = pos;
                    // Points the canvas's forward away from the camera, which turns its readable
                    // face toward the viewer.
                    h.canvas.transform.rotation = Quaternion.LookRotation(pos - cam.transform.position);
                    float camDist = Vector3.Distance(cam.transform.position, pos);
                    // Grows with distance so it stays legible. At camDist 10 the base is 0.0057;
                    // primary gives about 0.0066 and unlabelled about 0.0040.
                    h.canvas.transform.localScale = Vector3.one * (0.0022f + camDist * 0.00035f) * (primary ? 1.15f : (showLabel ? 1f : 0.7f));

                    bool can = ((IInteractable)c.mb).CanInteract(interactor);
                    // Set every frame so the glyph follows a switch between keyboard and gamepad.
                    h.glyph.text = Core.InputHints.Label(Core.HintAction.Interact);
                    Color ringCol = Core.InputHints.UsingGamepad
                        ? Core.InputHints.PadColor(Core.HintAction.Interact)
                        : new Color(0.45f, 1f, 0.6f);
                    // An object that cannot be used now is shown grey whatever the input device.
                    if (!can) ringCol = new Color(0.55f, 0.55f, 0.6f);
                    float pulse = 0.9f + Mathf.PerlinNoise(Time.time * 9f, used) * 0.1f;
                    // Multiplying by (1,1,1,pulse) scales only the alpha.
                    h.ring.color = ringCol * new Color(1, 1, 1, pulse);
                    h.label.text = showLabel ? c.prompt : "";
                    // Unlabelled prompts fade out with distance. At d = 5.1 the ratio is 1.9/3.8 =
                    // 0.5, which gives alpha 0.275; at Range it reaches 0.
                    float alpha = primary ? 1f : (showLabel ? 0.85f : Mathf.Clamp01(1f - (c.d - LabelRange) / (Range - LabelRange)) * 0.55f);
                    // Eases toward the target at 6 per second. Hidden entries are reset to 0, so a
                    // reused entry fades in.
                    h.group.alpha = Mathf.MoveTowards(h.group.alpha, alpha * pulse, Time.unscaledDeltaTime * 6f);
                }
            }
            // hide unused
            for (int i = used; i < pool.Count; i++)
                if (pool[i].canvas.gameObject.activeSelf) { pool[i].group.alpha = 0f; pool[i].canvas.gameObject.SetActive(false); }
        }
    }
}
