/*
 * Builds an interactive mission map on a globe transform and runs it as a modal screen. Start
 * creates one pin per main mission and per secret mission, in catalog order, plus an arc between
 * each consecutive pair of main missions. Open takes input focus, moves a dedicated camera to the
 * view point, builds the briefing canvas and selects a pin. Update then turns the globe toward the
 * selected pin and handles browsing, clicking and launching. A pending unlock stays hidden until
 * RevealRoutine draws its arc, flips the pin to unlocked, clears the pending id and saves the
 * game.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Save;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace AlienGame.Hub
{
    /// <summary>The invasion map: mission pins linked by signal paths on a rotating globe, a
    /// reveal animation when a new mission unlocks, and a briefing panel on the right with
    /// objectives, best result, and a big BEAM DOWN button.</summary>
    public class GlobeMap : MonoBehaviour
    {
        public Transform globe;
        public Transform viewPoint;
        public float radius = 1.2f;

        /// <summary>
        /// Main missions come first in MissionCatalog.All order, followed by the secret missions,
        /// so an index below All.Count is also that mission's position in the catalog.
        /// </summary>
        private readonly List<Pin> pins = new List<Pin>();
        /// <summary>
        /// Entry k is the arc from main mission k to main mission k+1, so paths[idx - 1] is the arc
        /// that ends at pin idx.
        /// </summary>
        private readonly List<LineRenderer> paths = new List<LineRenderer>();
        /// <summary>
        /// The flags are copied from the save when the pins are built and are only changed
        /// afterwards by RevealRoutine.
        /// </summary>
        private class Pin
        {
            public MissionInfo info;
            public Transform t;
            public Renderer head;
            public Transform beam;
            public bool unlocked, completed, secret;
        }

        private Camera mapCam;
        private Camera playerCam;
        private bool open;
        /// <summary>
        /// Index into pins; Launch and NextVisible both read it, so it must always point at an
        /// existing pin.
        /// </summary>
        private int selected;
        /// <summary>
        /// Set by Select and approached gradually in Update while the map is open; Start seeds it
        /// with the current rotation so the globe does not jump.
        /// </summary>
        private Quaternion targetRot;
        private Canvas canvas;
        private RectTransform briefing;
        private Text bTitle, bLoc, bText, bObjectives, bBest;
        private Button launchBtn;
        /// <summary>
        /// Accumulated yaw in degrees, growing by 8 per second of scaled time while the map is
        /// closed.
        /// </summary>
        private float idleSpin;
        private Text hintText;

        void Start()
        {
            BuildPins();
            BuildPaths();
            targetRot = globe.rotation;
        }

        /// <summary>
        /// Falls back to a generic sentence when the required parent mission id is not found in the
        /// catalog.
        /// </summary>
        static string SecretHint(MissionInfo b)
        {
            var parent = MissionCatalog.Get(b.requires);
            return parent == null ? "Unlock this secret mission with an S rank."
                                  : $"Get an S rank on Level {parent.Code} ({parent.title}) to unlock this secret mission.";
        }

        /// <summary>
        /// The unit direction is scaled by 0.5, which puts the point on the surface of the
        /// 0.5-radius sphere that GlobeMesh builds, in globe-local space.
        /// </summary>
        Vector3 LocalPos(MissionInfo m)
            => MissionCatalog.LatLongToUnitVector(m.latitude, m.longitude) * 0.5f;

        void BuildPins()
        {
            var save = GameManager.Instance.Save;
            foreach (var m in MissionCatalog.All)
            {
                var unlocked = MissionCatalog.IsUnlocked(m, save);
                var pin = new Pin { info = m, unlocked = unlocked, completed = save.IsCompleted(m.id) };
                // Keeps a just-unlocked mission looking locked so RevealRoutine can unlock it on
                // screen once its arc has been drawn.
                if (save.pendingUnlockReveal == m.id) pin.unlocked = false;   // reveal animation flips it
                MakePin(pin, 0.06f);
            }
            foreach (var b in MissionCatalog.SideB)
            {
                var unlocked = MissionCatalog.IsUnlocked(b, save);
                // Secret pins stand taller (0.10 instead of 0.06) and lean 0.07 sideways, which
                // separates them from a main pin at a nearby coordinate.
                MakePin(new Pin { info = b, secret = true, unlocked = unlocked,
                                  completed = save.IsCompleted(b.id) }, 0.10f, 0.07f);
            }
        }

        /// <summary>
        /// Pin root sits on the surface with its local up along the surface normal, so height is
        /// measured straight out from the globe. The head and beam are children of the root, which
        /// lets a raycast hit be traced back to its pin with IsChildOf.
        /// </summary>
        void MakePin(Pin p, float height, float lean = 0f)
        {
            var m = p.info;
            var go = new GameObject($"Pin_{m.id}");
            go.transform.SetParent(globe, false);
            var n = LocalPos(m).normalized;
            go.transform.localPosition = n * 0.5f;
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, n);
            var dir = Vector3.up * height;
            if (lean > 0f)
            {
                // Projects globe-up onto the plane tangent to the surface at n, giving a direction
                // toward the north pole; the result is then rotated into the pin's own frame.
                var tangent = Vector3.up - n * n.y;
                // At the poles the projection shrinks to nearly zero, and normalizing it would
                // give a meaningless direction, so the lean is skipped there.
                if (tangent.sqrMagnitude > 1e-6f)
                    dir += (Quaternion.Inverse(go.transform.localRotation) * tangent.normalized) * lean;
            }
            var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head"; head.transform.SetParent(go.transform, false);
            head.transform.localPosition = dir; head.transform.localScale = Vector3.one * 0.035f;
            // The collider radius is in the sphere's unscaled units. At 1.2 against the
            // primitive's 0.5, the click target is 2.4 times wider than the visible head.
            head.GetComponent<SphereCollider>().radius = 1.2f;
            var beam2 = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            MaterialLibrary.SafeDestroy(beam2.GetComponent<Collider>());
            beam2.transform.SetParent(go.transform, false);
            // The cylinder primitive is two units tall, so a Y scale of half the length makes it
            // span exactly from the root to the head. For example, height 0.06 gives a 0.06-long
            // beam centred at 0.03.
            beam2.transform.localPosition = dir * 0.5f;
            beam2.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
            beam2.transform.localScale = new Vector3(0.008f, dir.magnitude * 0.5f, 0.008f);
            beam2.GetComponent<Renderer>().sharedMaterial = p.secret
                ? MaterialLibrary.Beam(new Color(2f, 0.9f, 0.3f, 0.8f), 4f, 1f, 1.2f)
                : MaterialLibrary.Beam(new Color(0.5f, 2f, 1f, 0.8f), 4f, 1f, 1.2f);

            p.t = go.transform;
            p.head = head.GetComponent<Renderer>();
            p.beam = beam2.transform;
            pins.Add(p);
            ColorPin(p);
        }

        /// <summary>
        /// Picks a colour by state: green when completed, yellow when unlocked, grey otherwise.
        /// Mission number 10 uses its own pin colour while it is open, and secret pins override
        /// everything with their own scheme. Locked pins glow at 0.1 emission instead of 1.2.
        /// </summary>
        void ColorPin(Pin p)
        {
            Color c = p.completed ? new Color(0.35f, 1f, 0.45f)
                : p.unlocked ? new Color(1f, 0.85f, 0.25f) : new Color(0.4f, 0.4f, 0.45f);
            if (p.info.number == 10 && p.unlocked && !p.completed) c = p.info.pinColor;   // gold planet
            if (p.secret) c = p.completed ? new Color(0.75f, 0.45f, 1f)
                : p.unlocked ? p.info.pinColor : new Color(0.35f, 0.25f, 0.45f);
            p.head.sharedMaterial = MaterialLibrary.Toon(c, 0.002f, emission: c * (p.unlocked || p.completed ? 1.2f : 0.1f));
            // Beams mark what is still to be played: a main pin shows one only while it is
            // unlocked and not yet completed, while a secret pin always shows one.
            p.beam.gameObject.SetActive(p.secret || (p.unlocked && !p.completed));
        }

        // ------------------------------------------------------------------ signal paths

        // One beaded arc segment per consecutive pair of invasions (1-2, 2-3, ... 9-10).
        void BuildPaths()
        {
            for (int i = 1; i < MissionCatalog.All.Count; i++)
            {
                var from = MissionCatalog.All[i - 1], to = MissionCatalog.All[i];
                var go = new GameObject($"Path_{i}");
                go.transform.SetParent(globe, false);
                var lr = go.AddComponent<LineRenderer>();
                // Positions are in the globe's local space, so the arcs turn with the globe
                // without being updated.
                lr.useWorldSpace = false; lr.positionCount = 32; lr.widthMultiplier = 0.006f;
                var a = LocalPos(from).normalized;
                var b = LocalPos(to).normalized;
                for (int s = 0; s < 32; s++)
                {
                    // Dividing by 31 makes the 32 samples reach both ends exactly, at t = 0 and t
                    // = 1.
                    var t = s / 31f;
                    var dir = Vector3.Slerp(a, b, t).normalized;
                    // Lifts the arc off the surface: 0.525 at both ends, rising to 0.585 at the
                    // midpoint, where sin(π/2) = 1.
                    float elevate = 0.525f + Mathf.Sin(t * Mathf.PI) * 0.06f;
                    lr.SetPosition(s, dir * elevate);
                }
                var save = GameManager.Instance.Save;
                bool done = save.IsCompleted(from.id);
                var mat = MaterialLibrary.BeamInstance(
                    done ? new Color(0.5f, 2f, 1f, 0.9f) : new Color(0.6f, 0.6f, 0.7f, 0.35f),
                    20f, done ? -2f : 0f, 1f);
                // These shader properties are set on this path's own material; RevealRoutine later
                // sets _Color on it to light the arc.
                mat.SetFloat("_UVAxis", 1f);
                mat.SetFloat("_VerticalFade", 0f);
                mat.SetFloat("_BandSharpness", 0.9f);
                lr.sharedMaterial = mat;
                lr.textureMode = LineTextureMode.Stretch;
                bool show = done || save.IsCompleted(MissionCatalog.All[Mathf.Max(0, i - 2)].id) || i == 1;
                // An arc is drawn only once the mission it starts from is completed; RevealRoutine
                // enables the newest one itself.
                lr.enabled = show && done;
                paths.Add(lr);
            }
        }

        // ------------------------------------------------------------------ open / close

        public bool IsOpen => open;

        public void Open(Camera playerCamera)
        {
            if (open) return;
            open = true;
            playerCam = playerCamera;
            // Must be matched by InputFocus.Pop; Launch and Close are the two places that pop it.
            InputFocus.Push(this, false);
            PlayerHUD.Instance?.SetHidden(true);

            // The globe is its own stage, so it gets its own camera, anchored where the player
            // was standing.
            if (!mapCam)
            {
                // Created the first time the map opens and reused afterwards. Close only disables
                // it.
                var go = new GameObject("GlobeCamera", typeof(Camera));
                mapCam = go.GetComponent<Camera>();
                mapCam.fieldOfView = 40f;
                mapCam.nearClipPlane = 0.05f;
                mapCam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            }
            // Starts from the player's exact view so that MoveCam flies from there to the view
            // point.
            mapCam.transform.SetPositionAndRotation(playerCam.transform.position, playerCam.transform.rotation);
            mapCam.enabled = true;
            // Depth 10 makes this camera draw after cameras with lower depth values, such as a
            // player camera left at the default of 0.
            mapCam.depth = 10f;
            StartCoroutine(MoveCam(viewPoint.position, Quaternion.LookRotation(globe.position - viewPoint.position)));
            // Must run before Select below, because Select fills the briefing only when bTitle
            // exists.
            BuildUI();

            // Start on the mission you came to fight next; the reveal animation takes over if pending.
            int next = pins.FindIndex(p => p.unlocked && !p.completed);
            // If no pin is unlocked but unfinished, for example when every unlocked mission is
            // completed, the first pin is selected.
            selected = next >= 0 ? next : 0;
            Select(selected);
            AudioManager.PlayUI("globe_open", 0.7f);

            var save = GameManager.Instance.Save;
            if (!string.IsNullOrEmpty(save.pendingUnlockReveal))
                StartCoroutine(RevealRoutine(save.pendingUnlockReveal));
        }

        IEnumerator MoveCam(Vector3 pos, Quaternion rot)
        {
            var p0 = mapCam.transform.position; var r0 = mapCam.transform.rotation;
            float t = 0f;
            // Uses unscaled time, so the move still plays when timeScale is zero. SmoothStep
            // clamps its input, so the frame that passes 0.8 s lands exactly on the target.
            while (t < 0.8f)
            {
                t += Time.unscaledDeltaTime;
                float k = Mathf.SmoothStep(0, 1, t / 0.8f);
                mapCam.transform.SetPositionAndRotation(Vector3.Lerp(p0, pos, k), Quaternion.Slerp(r0, rot, k));
                yield return null;
            }
        }

        IEnumerator RevealRoutine(string missionId)
        {
            // Returns quietly if the pending id has no pin.
            int idx = pins.FindIndex(p => p.info.id == missionId);
            if (idx < 0) yield break;
            yield return new WaitForSecondsRealtime(1f);
            // Centres the previous mission first, so the arc is seen growing out of it toward the
            // new pin.
            Select(idx - 1);
            yield return new WaitForSecondsRealtime(0.8f);
            var lr = paths[idx - 1];
            lr.enabled = true;
            lr.sharedMaterial.SetColor("_Color", new Color(0.5f, 2f, 1f, 0.9f));
            AudioManager.PlayUI("path_draw", 0.8f);
            int segs = lr.positionCount;
            var full = new Vector3[segs];
            lr.GetPositions(full);
            float t = 0f;
            while (t < 1.6f)
            {
                t += Time.unscaledDeltaTime;
                // Reveals the arc point by point over 1.6 s with at least two points. For example,
                // at t = 0.8 with 32 points, ceil(0.5 × 32) gives 16 visible points.
                int n = Mathf.Clamp(Mathf.CeilToInt(t / 1.6f * segs), 2, segs);
                lr.positionCount = n;
                for (int i = 0; i < n; i++) lr.SetPosition(i, full[i]);
                yield return null;
            }
            // Restores the full point array so the arc is exact whatever the last frame's count
            // was.
            lr.positionCount = segs;
            lr.SetPositions(full);
            pins[idx].unlocked = true;
            ColorPin(pins[idx]);
            AudioManager.PlayStinger("stinger_unlock", 0.8f);
            Select(idx);
            // Cleared and saved only after the animation, so a reveal that is interrupted is not
            // lost.
            GameManager.Instance.Save.pendingUnlockReveal = null;
            GameManager.Instance.SaveGame();
        }

        void BuildUI()
        {
            // Built anew on every Open and destroyed by Close; the briefing text fields point into
            // it.
            canvas = UIFactory.CreateCanvas("GlobeUI", 40, transform);
            var header = UIFactory.Text("Header", canvas.transform, "INVASION MAP", 56, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            header.fontStyle = FontStyle.Bold;
            UIFactory.Place(header.rectTransform, new Vector2(0, 1), new Vector2(60, -40), new Vector2(900, 70), new Vector2(0, 1));
            // Each completed main mission adds 10 percent; secret missions are not counted.
            int done = pins.FindAll(p => p.completed && !p.secret).Count;
            var prog = UIFactory.Text("Prog", canvas.transform, $"Earth conquered: {done * 10}%   -   {GameManager.Instance.Save.credits:N0} ¢",
                28, TextAnchor.UpperLeft, new Color(0.8f, 1f, 0.85f));
            UIFactory.Place(prog.rectTransform, new Vector2(0, 1), new Vector2(64, -115), new Vector2(900, 40), new Vector2(0, 1));

            // Right-side briefing panel.
            briefing = UIFactory.Place(UIFactory.Panel("Briefing", canvas.transform, new Color(0.03f, 0.06f, 0.08f, 0.90f)).rectTransform,
                new Vector2(1, 0.5f), new Vector2(-50, 0), new Vector2(640, 860), new Vector2(1, 0.5f));
            bTitle = UIFactory.Text("Title", briefing, "", 46, TextAnchor.UpperLeft, Color.white);
            bTitle.fontStyle = FontStyle.Bold;
            UIFactory.Place(bTitle.rectTransform, new Vector2(0, 1), new Vector2(36, -30), new Vector2(570, 120), new Vector2(0, 1));
            bLoc = UIFactory.Text("Loc", briefing, "", 28, TextAnchor.UpperLeft, UIFactory.AlienCyan);
            UIFactory.Place(bLoc.rectTransform, new Vector2(0, 1), new Vector2(36, -150), new Vector2(570, 40), new Vector2(0, 1));
            bText = UIFactory.Text("Text", briefing, "", 26, TextAnchor.UpperLeft, new Color(0.88f, 0.92f, 1f));
            UIFactory.Place(bText.rectTransform, new Vector2(0, 1), new Vector2(36, -205), new Vector2(570, 220), new Vector2(0, 1));
            bObjectives = UIFactory.Text("Obj", briefing, "", 26, TextAnchor.UpperLeft, Color.white);
            UIFactory.Place(bObjectives.rectTransform, new Vector2(0, 1), new Vector2(36, -440), new Vector2(570, 220), new Vector2(0, 1));
            bBest = UIFactory.Text("Best", briefing, "", 26, TextAnchor.UpperLeft, UIFactory.Warning);
            UIFactory.Place(bBest.rectTransform, new Vector2(0, 0), new Vector2(36, 140), new Vector2(570, 40), new Vector2(0, 0));
            launchBtn = UIFactory.Button("Launch", briefing, "BEAM DOWN", Launch, new Color(0.2f, 0.75f, 0.35f, 0.95f), 36);
            UIFactory.Place(launchBtn.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(560, 84), new Vector2(0.5f, 0));

            var back = UIFactory.Button("Back", canvas.transform, "BACK", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(60, 50), new Vector2(260, 66), new Vector2(0, 0));

            hintText = UIFactory.Text("Hint", canvas.transform, "", 24, TextAnchor.LowerLeft, new Color(1f, 1f, 1f, 0.7f));

            // No grid navigation on these buttons — Automatic mode would let D-pad Down
            // walk off one button into the Back button.
            foreach (var b in new[] { launchBtn, back })
            {
                var sel = b.GetComponent<Selectable>();
                // The D-pad browses pins through Update instead, so these buttons do not use UI
                // navigation.
                var nav = sel.navigation; nav.mode = Navigation.Mode.None; sel.navigation = nav;
            }
            UIFactory.Place(hintText.rectTransform, new Vector2(0, 0), new Vector2(350, 70), new Vector2(1100, 30), new Vector2(0, 0));
            // Gives a gamepad a selected button from the first frame; Update keeps the selection
            // pinned to this button afterwards.
            EventSystem.current?.SetSelectedGameObject(launchBtn.gameObject);
        }

        void Select(int i)
        {
            // Out-of-range indices are ignored. This includes idx - 1 = -1 in RevealRoutine.
            if (i < 0 || i >= pins.Count) return;
            selected = i;
            var p = pins[i];
            // Turn the globe so the selected pin faces the view point.
            var toView = ((viewPoint ? viewPoint.position : globe.position + Vector3.back) - globe.position).normalized;
            var pinDir = LocalPos(p.info).normalized;
            // Rotates the pin's local direction onto the direction to the view point. For example,
            // a pin at local forward (0,0,1) makes the inverse term the identity, so targetRot is
            // simply LookRotation(toView).
            targetRot = Quaternion.LookRotation(toView, Vector3.up) * Quaternion.Inverse(Quaternion.LookRotation(pinDir, Vector3.up));

            // Without a canvas, only the globe rotation is updated. This is the case after Close
            // has destroyed it, which Unity's null check reports as null.
            if (bTitle == null) return;
            var save = GameManager.Instance.Save;
            // Title, location, text and objectives are hidden for locked pins; secret pins show a
            // hint about how to unlock them.
            bool shownDetail = p.unlocked || p.completed;
            bTitle.text = shownDetail ? $"{p.info.Code}. {p.info.title}" : (p.secret ? $"{p.info.Code}. ??? (SECRET)" : $"{p.info.Code}. ???");
            bLoc.text = shownDetail
                ? (p.secret ? p.info.location + "  -  SECRET MISSION" : p.info.location)
                : (p.secret ? "Faint signal: " + p.info.location : "Location classified");
            bText.text = shownDetail ? p.info.briefing : (p.secret ? SecretHint(p.info) : "Complete the previous invasion to decode this signal.");
            if (shownDetail)
            {
                var sb = new System.Text.StringBuilder("<b>Objectives</b>\n");
                foreach (var o in p.info.objectivePreview) sb.Append("  •  ").Append(o).Append('\n');
                bObjectives.text = sb.ToString();
            }
            else bObjectives.text = "";

            var rec = save.GetRecord(p.info.id, false);
            bBest.text = rec != null && rec.completed
                ? $"Best score {rec.bestScore:N0}  -  Rank {Scoring.RankFor(rec.bestScore)}  -  {rec.bestRating}"
                : "";

            // Only the host may launch. The button label lists the first blocking reason in order:
            // locked, not implemented, not host.
            bool canLaunch = p.unlocked && p.info.implemented && Net.Net.IsServer;
            launchBtn.interactable = canLaunch;
            launchBtn.GetComponentInChildren<Text>().text = !p.unlocked ? "LOCKED"
                : !p.info.implemented ? "SIGNAL TOO WEAK (COMING SOON)"
                : !Net.Net.IsServer ? "WAITING FOR HOST TO LAUNCH"
                : p.completed ? "REPLAY MISSION" : "BEAM DOWN";
            AudioManager.PlayUI("ui_tick", 0.4f);
        }

        void Launch()
        {
            var p = pins[selected];
            // Repeats the button's checks, because Update also calls Launch on Submit.
            if (!p.unlocked || !p.info.implemented || !Net.Net.IsServer) return;
            AudioManager.PlayUI("launch", 0.9f);
            // Clears the open flag and releases input focus. Unlike Close, it does not destroy the
            // canvas or disable the map camera.
            open = false;
            InputFocus.Pop(this);
            GameManager.Instance.StartMission(p.info);
        }

        public void Close()
        {
            if (!open) return;
            open = false;
            // Also stops an unfinished MoveCam or RevealRoutine.
            StopAllCoroutines();
            if (canvas) Destroy(canvas.gameObject);
            if (mapCam) mapCam.enabled = false;
            PlayerHUD.Instance?.SetHidden(false);
            InputFocus.Pop(this);
            AudioManager.PlayUI("ui_back", 0.6f);
        }

        void Update()
        {
            if (!globe) return;
            if (!open)
            {
                // Slow idle spin so the station feels alive.
                idleSpin += Time.deltaTime * 8f;
                // While closed, the globe spins about world Y at 8 degrees per second with a fixed
                // 15-degree tilt, and any selection rotation is discarded.
                globe.rotation = Quaternion.Euler(0, idleSpin, 0) * Quaternion.Euler(-15, 0, 0);
                AnimatePins();
                return;
            }
            // Eases toward targetRot: each frame it covers about 4 × Δt of the remaining angle, so
            // the turn slows as it closes in, and it keeps working when timeScale is zero.
            globe.rotation = Quaternion.Slerp(globe.rotation, targetRot, Time.unscaledDeltaTime * 4f);
            AnimatePins();
            // Returns straight after Close, so no further input is handled in the frame the map
            // shuts.
            if (GameInput.UICancel.WasPressedThisFrame()) { Close(); return; }
            bool pad = InputHints.UsingGamepad;
            if (hintText)
                hintText.text = pad
                    ? "D-Pad / Stick: browse   " + InputHints.Glyph(HintAction.Confirm) + " "
                      + (Net.Net.IsServer ? "Beam down" : "(host launches)")
                      + "   " + InputHints.Glyph(HintAction.Back) + " Back"
                    : "Click a location or [A]/[D] to browse   " + InputHints.Glyph(HintAction.Confirm) + " " + (Net.Net.IsServer ? "Beam down" : "(host launches)") + "   " + InputHints.Glyph(HintAction.Back) + " Back";
            var es = EventSystem.current;
            // With a gamepad, focus is forced back onto the launch button every frame, so Submit
            // and the button's highlight always agree.
            if (pad && es && launchBtn && es.currentSelectedGameObject != launchBtn.gameObject)
                es.SetSelectedGameObject(launchBtn.gameObject);
            if (GameInput.UISubmit.WasPressedThisFrame() && launchBtn && launchBtn.interactable) { Launch(); return; }
            var nav = GameInput.UINavigate.ReadValue<Vector2>();
            // Reacts only on the frame the input is pressed, and only to the horizontal part past
            // 0.5, so holding a direction moves one pin per press.
            if (GameInput.UINavigate.WasPressedThisFrame())
            {
                if (nav.x > 0.5f) Select(NextVisible(1));
                else if (nav.x < -0.5f) Select(NextVisible(-1));
            }

            // Click a pin to select it.
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame && mapCam
                && (!EventSystem.current || !EventSystem.current.IsPointerOverGameObject()))
            {
                var ray = mapCam.ScreenPointToRay(Mouse.current.position.ReadValue());
                // Only colliders within 20 units of the map camera are tested.
                if (Physics.Raycast(ray, out var hit, 20f))
                {
                    // The head is the only child of a pin root that keeps a collider, so a hit on
                    // it resolves to its pin; hits on anything else give -1 and are ignored.
                    int i = pins.FindIndex(p => hit.collider.transform.IsChildOf(p.t));
                    if (i >= 0) Select(i);
                }
            }
        }

        /// <summary>
        /// Walks in the given direction, wrapping around the list. It skips pins that are locked,
        /// not completed, not secret, and whose previous pin is not completed. If no other pin
        /// qualifies, the loop comes back to the current one, and if even that one fails the test
        /// the selection stays where it was.
        /// </summary>
        int NextVisible(int dir)
        {
            int i = selected;
            for (int k = 0; k < pins.Count; k++)
            {
                i = (i + dir + pins.Count) % pins.Count;
                if (pins[i].unlocked || pins[i].completed || pins[i].secret || (i > 0 && pins[i - 1].completed))
                    return i;
            }
            return selected;
        }

        void AnimatePins()
        {
            float t = Time.unscaledTime;
            for (int i = 0; i < pins.Count; i++)
            {
                var p = pins[i];
                float baseScale = 0.035f;
                // Unfinished unlocked pins pulse by ±25% at 5 radians per second; the selected pin
                // is a further 1.6 times larger, so it peaks at 0.035 × 1.25 × 1.6 = 0.07.
                if (p.unlocked && !p.completed) baseScale *= 1f + Mathf.Sin(t * 5f) * 0.25f;
                if (open && i == selected) baseScale *= 1.6f;
                p.head.transform.localScale = Vector3.one * baseScale;
            }
        }
    }
}
