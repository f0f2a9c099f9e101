/*
 * Builds and runs a three-section mission map: pins on an Earth globe, planets orbiting a sun, and
 * a descending spiral around a black hole. Start builds every pin and the Earth path lines once.
 * Open glides a separate camera to the viewpoint, refreshes pin state from the save, rebuilds the
 * briefing canvas and picks a section. Select sets the rotation targets that Update eases toward
 * each frame, and Update also handles tabs, browsing, submit, cancel and mouse picking. Every
 * section shares one flat pins list, so selection, browsing and the reveal animation depend on the
 * order in which BuildPins appends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Save;
using AlienGame.UI;

namespace AlienGame.Hub
{
    /// <summary>Interactive world map. Players pick missions; the host launches.</summary>
    public class GlobeMap : MonoBehaviour
    {
        /// <summary>
        /// Earth sphere that the Earth pins and path lines are parented to. Update rotates it: an
        /// idle spin while closed, and easing toward targetRot while open.
        /// </summary>
        public Transform globe;
        /// <summary>
        /// Where the map camera ends up on Open. Select also uses it to find the direction toward
        /// the player.
        /// </summary>
        public Transform viewPoint;
        public float radius = 1.2f;

        /// <summary>
        /// Local-space orbit radius for planets. Select and the orbit rings reuse the per-planet
        /// value derived from it.
        /// </summary>
        const float OrbitRadius = 0.36f;

        /// <summary>
        /// mapCam is created on the first Open and reused afterwards. playerCam only supplies the
        /// starting pose for the camera glide.
        /// </summary>
        Camera mapCam, playerCam;
        /// <summary>
        /// Guards Open and Close against running twice and switches Update between idle and
        /// interactive mode.
        /// </summary>
        bool open;
        /// <summary>
        /// Index into pins, which spans every section, not an index within the current section.
        /// </summary>
        int selected;
        /// <summary>
        /// World rotation the globe slerps toward while open. Select sets it for Earth and secret
        /// pins.
        /// </summary>
        Quaternion targetRot;
        /// <summary>
        /// Filled in build order: main missions, then secret missions, then planets, then dungeon
        /// entries. Main missions come first, so a main mission's index here equals its index in
        /// MissionCatalog.All.
        /// </summary>
        readonly List<Pin> pins = new();
        /// <summary>
        /// paths[k] joins All[k] to All[k+1]. RevealRoutine relies on this to find the line leading
        /// into a pin.
        /// </summary>
        readonly List<LineRenderer> paths = new();

        /// <summary>
        /// 0 = Earth, 1 = Deep Space, 2 = Deeper Space. It decides which pins InSection accepts.
        /// </summary>
        int section;
        /// <summary>
        /// Containers built in BuildSpace and BuildDungeon. They stay inactive until their section
        /// is shown.
        /// </summary>
        Transform spaceRoot, dungeonRoot;
        /// <summary>
        /// spaceYaw is the eased current yaw and spaceTargetYaw is set by Select. Both space
        /// containers share the same yaw.
        /// </summary>
        float spaceYaw, spaceTargetYaw;
        /// <summary>
        /// Created in BuildUI. dungeonTab stays null unless Deeper Space was open when the UI was
        /// built, so every use checks it.
        /// </summary>
        Button earthTab, spaceTab, dungeonTab;
        Text progText;

        /// <summary>
        /// Per-mission view state: the catalog entry, its scene objects and the flags that ColorPin
        /// and navigation read.
        /// </summary>
        class Pin
        {
            public MissionInfo info;
            public Transform t;
            public Renderer head;
            public Transform beam;
            /// <summary>
            /// secret marks SideB missions. space marks both planet and dungeon pins, which get
            /// planet-style colouring and yaw-based focusing.
            /// </summary>
            public bool unlocked, completed, secret, space;
            /// <summary>
            /// Earth and secret pins keep the default 0, so both belong to the Earth section.
            /// </summary>
            public int sect;
            /// <summary>
            /// Size that AnimatePins pulses from every frame. Earth and secret pins keep 0.035,
            /// which matches the head scale MakePin gives them.
            /// </summary>
            public float baseScale = 0.035f;
        }

        void Start()
        {
            // Builds pins from the save as it stands at Start. Open later calls RefreshPins to
            // catch changes.
            BuildPins();
            BuildPaths();
            // Gives targetRot a defined value before any Select runs.
            targetRot = globe.rotation;
        }

        /// <summary>
        /// Builds the locked-text for a secret pin from its prerequisite mission, named by
        /// b.requires. It falls back to generic text when the catalog lookup yields null.
        /// </summary>
        static string SecretHint(MissionInfo b)
        {
            MissionInfo prev = MissionCatalog.Get(b.requires);
            return prev == null ? "Unlock this secret mission with an S rank."
                                : $"Get an S rank on Level {prev.Code} ({prev.title}) to unlock this secret mission.";
        }

        /// <summary>
        /// Unit direction from latitude and longitude, halved so it lies at radius 0.5 in the
        /// globe's local space. Callers normalize it again when they only need the direction.
        /// </summary>
        Vector3 LocalPos(MissionInfo m) => MissionCatalog.LatLongToUnitVector(m.latitude, m.longitude) * 0.5f;

        /// <summary>
        /// Append order is load-bearing: main Earth missions, secret missions, planets, dungeon.
        /// Index arithmetic in RevealRoutine and NextVisible depends on this order.
        /// </summary>
        void BuildPins()
        {
            var save = GameManager.Instance.Save;
            foreach (var m in MissionCatalog.All)
            {
                var p = new Pin { info = m };
                p.unlocked = MissionCatalog.IsUnlocked(m, save);
                p.completed = save.IsCompleted(m.id);
                // RefreshPins skips this same id, so the pin stays locked until RevealRoutine
                // finishes its animation.
                if (save.pendingUnlockReveal == m.id) p.unlocked = false; // reveal animation flips it
                // Main pins stand 0.06 above the surface with no lean.
                MakePin(p, height: 0.06f);
            }
            foreach (var m in MissionCatalog.SideB)
            {
                var p = new Pin { info = m, secret = true };
                p.unlocked = MissionCatalog.IsUnlocked(m, save);
                p.completed = save.IsCompleted(m.id);
                // Secret pylons are taller (0.10) and lean 0.07 so they can be picked out from the
                // main pins. They have no pending-reveal check.
                MakePin(p, height: 0.10f, lean: 0.07f);
            }
            // Built after the Earth pins, so planet and dungeon pins get the higher indices.
            BuildSpace(save);
            BuildDungeon(save);
        }

        /// <summary>
        /// Builds the Deeper Space scene: a dark sphere with a glowing ring, and one node per
        /// dungeon mission laid on a descending spiral and joined by straight lines. The root is
        /// centred on the globe and scaled from its world scale so local sizes match the Earth
        /// view. It starts inactive.
        /// </summary>
        void BuildDungeon(SaveData save)
        {
            var root = new GameObject("DeeperSpace");
            root.transform.SetParent(transform, false);
            root.transform.position = globe.position;
            root.transform.localScale = globe.lossyScale;
            dungeonRoot = root.transform;

            // Black hole
            var hole = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Decorations lose their colliders so mouse raycasts only ever hit pin heads.
            MaterialLibrary.SafeDestroy(hole.GetComponent<Collider>());
            hole.name = "Void";
            hole.transform.SetParent(dungeonRoot, false);
            hole.transform.localScale = Vector3.one * 0.09f;
            hole.GetComponent<Renderer>().sharedMaterial =
                MaterialLibrary.Toon(new Color(0.02f, 0.01f, 0.05f), 0.01f);
            var ring = new GameObject("Accretion").AddComponent<LineRenderer>();
            ring.transform.SetParent(dungeonRoot, false);
            ring.transform.localRotation = Quaternion.Euler(12, 0, 0);
            ring.useWorldSpace = false;
            ring.loop = true;
            // 64 points on a circle of radius 0.085 around a sphere of radius 0.045. loop closes
            // the last segment back to the first.
            ring.positionCount = 64;
            ring.widthMultiplier = 0.02f;
            for (int i = 0; i < 64; i++)
            {
                float a = i * Mathf.PI * 2f / 64;
                ring.SetPosition(i, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.085f);
            }
            ring.sharedMaterial = MaterialLibrary.Beam(new Color(2.0f, 0.8f, 2.2f, 0.9f), 6f, 1.5f, 1.4f);

            // Descending skulls: a slow spiral going down and in.
            var list = MissionCatalog.Dungeon;
            Vector3 prevLocal = Vector3.zero;
            for (int i = 0; i < list.Count; i++)
            {
                var d = list[i];
                float a = i * 1.05f;                    // ~60 degrees per step
                // The radius shrinks 0.012 per step: entry 0 sits at 0.33 and entry 5 at 0.27.
                float radiusXZ = 0.33f - i * 0.012f;    // tightening spiral
                var loc = new Vector3(Mathf.Sin(a) * radiusXZ,
                                      0.26f - i * 0.055f,   // descending stairs
                                      -Mathf.Cos(a) * radiusXZ);
                var p = new Pin { info = d, space = true, sect = 2 };
                p.unlocked = MissionCatalog.IsUnlocked(d, save);
                p.completed = save.IsCompleted(d.id);

                var t = new GameObject($"Dungeon_{d.id}");
                t.transform.SetParent(dungeonRoot, false);
                t.transform.localPosition = loc;
                // The final entry is drawn as a larger cube (0.07) instead of a sphere (0.05).
                var head = GameObject.CreatePrimitive(i == list.Count - 1
                    ? PrimitiveType.Cube : PrimitiveType.Sphere);
                head.name = "Head";
                head.transform.SetParent(t.transform, false);
                p.baseScale = i == list.Count - 1 ? 0.07f : 0.05f;
                head.transform.localScale = Vector3.one * p.baseScale;
                head.transform.localRotation = Quaternion.Euler(20, 45, 10);
                var hc = head.GetComponent<Collider>();
                // Enlarges the click target beyond the default primitive collider (sphere radius
                // 0.5, box size 1) so small nodes are easier to hit.
                if (hc is SphereCollider hsc) hsc.radius = 0.8f;
                else if (hc is BoxCollider hbc) hbc.size = Vector3.one * 1.5f;
                var bm = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                MaterialLibrary.SafeDestroy(bm.GetComponent<Collider>());
                bm.transform.SetParent(t.transform, false);
                // Beam sits just above the head: half the head's size plus 0.045.
                bm.transform.localPosition = Vector3.up * (p.baseScale * 0.5f + 0.045f);
                bm.transform.localScale = new Vector3(0.005f, 0.035f, 0.005f);
                bm.GetComponent<Renderer>().sharedMaterial =
                    MaterialLibrary.Beam(new Color(2.0f, 0.9f, 2.2f, 0.8f), 4f, 1f, 1.2f);
                // References are assigned before ColorPin, which reads head and beam.
                p.t = t.transform; p.head = head.GetComponent<Renderer>(); p.beam = bm.transform;
                pins.Add(p); ColorPin(p);

                // token connectors
                if (i > 0)
                {
                    var lr = new GameObject("Path").AddComponent<LineRenderer>();
                    lr.transform.SetParent(dungeonRoot, false);
                    lr.useWorldSpace = false;
                    lr.positionCount = 2;
                    lr.widthMultiplier = 0.004f;
                    lr.SetPosition(0, prevLocal);
                    lr.SetPosition(1, loc);
                    lr.sharedMaterial = MaterialLibrary.Beam(
                        p.unlocked || p.completed ? new Color(1.6f, 0.8f, 2.0f, 0.7f)
                                                  : new Color(0.4f, 0.3f, 0.5f, 0.35f),
                        2f, 0.5f, 0.8f);
                }
                prevLocal = loc;
            }
            // Hidden until ShowSection(2). Update still rotates it while the map is open.
            root.SetActive(false);
        }

        /// <summary>
        /// Re-read from the save on every access, so it reflects progress made since the UI was
        /// built.
        /// </summary>
        static bool DungeonOpen => MissionCatalog.DungeonUnlocked(GameManager.Instance.Save);

        /// <summary>
        /// Builds the Deep Space scene: a glowing sun with planets placed evenly around it, each
        /// with its own orbit ring, optional planet ring, beam and click collider. The root is
        /// centred and scaled like the dungeon root and starts inactive.
        /// </summary>
        void BuildSpace(SaveData save)
        {
            var root = new GameObject("DeepSpace");
            root.transform.SetParent(transform, false);
            root.transform.position = globe.position;
            root.transform.localScale = globe.lossyScale;
            spaceRoot = root.transform;

            // A small sun at the centre.
            var sun = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            MaterialLibrary.SafeDestroy(sun.GetComponent<Collider>());
            sun.name = "Sun";
            sun.transform.SetParent(spaceRoot, false);
            sun.transform.localScale = Vector3.one * 0.10f;
            sun.GetComponent<Renderer>().sharedMaterial =
                MaterialLibrary.Toon(new Color(1f, 0.8f, 0.3f), 0f, new Color(2.2f, 1.5f, 0.4f));

            var planets = MissionCatalog.Planets;
            for (int i = 0; i < planets.Count; i++)
            {
                var d = planets[i];
                // For the Mower entry the orbit is 0.42 × 0.36 ≈ 0.151; every other planet uses
                // 0.36.
                bool outer = d == MissionCatalog.Mower;
                // Planets are spread evenly by index: with six entries they sit 60° apart,
                // starting at -Z.
                float a = i * Mathf.PI * 2f / planets.Count;
                float orbit = OrbitRadius * (outer ? 0.42f : 1f);
                // Heights alternate ±0.04 by index so neighbouring planets are staggered.
                var pos = new Vector3(Mathf.Sin(a) * orbit, (i % 2 == 0 ? 0.04f : -0.04f), -Mathf.Cos(a) * orbit);

                var p = new Pin { info = d, space = true, sect = 1 };
                p.unlocked = MissionCatalog.IsUnlocked(d, save);
                p.completed = save.IsCompleted(d.id);

                var t = new GameObject($"Planet_{d.id}");
                t.transform.SetParent(spaceRoot, false);
                t.transform.localPosition = pos;
                var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                head.name = "Head";
                head.transform.SetParent(t.transform, false);
                // Head size scales with planetSize. A collider radius of 0.75 instead of the
                // default 0.5 makes the click target 1.5× the visible sphere.
                p.baseScale = 0.075f * d.planetSize;
                head.transform.localScale = Vector3.one * p.baseScale;
                head.GetComponent<SphereCollider>().radius = 0.75f;
                if (d.planetRings)
                {
                    var ringLr = new GameObject("Rings").AddComponent<LineRenderer>();
                    ringLr.transform.SetParent(t.transform, false);
                    ringLr.transform.localRotation = Quaternion.Euler(18, 0, 12);
                    ringLr.useWorldSpace = false;
                    ringLr.loop = true;
                    ringLr.positionCount = 48;
                    ringLr.widthMultiplier = 0.012f;
                    for (int s = 0; s < 48; s++)
                    {
                        float ra = s * Mathf.PI * 2f / 48;
                        // Ring radius is 0.95 × baseScale, about 1.9× the planet's visual radius
                        // of baseScale / 2.
                        ringLr.SetPosition(s, new Vector3(Mathf.Cos(ra), 0, Mathf.Sin(ra)) * p.baseScale * 0.95f);
                    }
                    ringLr.sharedMaterial = MaterialLibrary.Beam(new Color(1.2f, 1.0f, 1.6f, 0.7f), 4f, 0f, 1f);
                }
                var bm = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                MaterialLibrary.SafeDestroy(bm.GetComponent<Collider>());
                bm.transform.SetParent(t.transform, false);
                bm.transform.localPosition = Vector3.up * (p.baseScale * 0.5f + 0.05f);
                bm.transform.localScale = new Vector3(0.006f, 0.04f, 0.006f);
                bm.GetComponent<Renderer>().sharedMaterial =
                    MaterialLibrary.Beam(new Color(1.6f, 1.2f, 2.0f, 0.8f), 4f, 1f, 1.2f);
                p.t = t.transform; p.head = head.GetComponent<Renderer>(); p.beam = bm.transform;
                pins.Add(p); ColorPin(p);

                // Orbit ring
                var ring = new GameObject("Orbit").AddComponent<LineRenderer>();
                ring.transform.SetParent(spaceRoot, false);
                ring.useWorldSpace = false;
                ring.loop = true;
                ring.positionCount = 64;
                ring.widthMultiplier = 0.003f;
                for (int s = 0; s < 64; s++)
                {
                    float ra = s * Mathf.PI * 2f / 64;
                    // Each orbit ring is drawn at its planet's own height, so the ring passes
                    // through the planet.
                    ring.SetPosition(s, new Vector3(Mathf.Sin(ra) * orbit, p.t.localPosition.y, -Mathf.Cos(ra) * orbit));
                }
                ring.sharedMaterial = MaterialLibrary.Beam(new Color(0.5f, 0.8f, 1.4f, 0.35f), 1f, 0f, 0.6f);
            }
            root.SetActive(false);
        }

        static bool SpaceOpen => MissionCatalog.DeepSpaceUnlocked(GameManager.Instance.Save);

        /// <summary>0 = Earth, 1 = Deep Space, 2 = Deeper Space.
        /// selectDefault=false keeps the current selection.</summary>
        void ShowSection(int s, bool selectDefault = true)
        {
            // A locked Deeper Space request is ignored silently.
            if (s == 2 && !DungeonOpen) return;
            if (s == 1 && !SpaceOpen)
            {
                // QA shortcuts and tab-spam shouldn't let players skip the story.
                AudioManager.PlayUI("ui_back", 0.5f);
                // The locked message only shows when the briefing UI exists and the map is open.
                // It replaces the current briefing without changing the selection.
                if (bText != null && open)
                {
                    bTitle.text = "DEEP SPACE";
                    bLoc.text = "Signal locked";
                    bText.text = "Beat secret mission 10B to open the way to other planets.";
                    bObjectives.text = "";
                    bBest.text = "";
                    launchBtn.interactable = false;
                    launchBtn.GetComponentInChildren<Text>().text = "LOCKED";
                }
                return;
            }
            section = s;
            // Only the chosen section's scene is active. This also keeps raycasts from reaching
            // the other sections.
            globe.gameObject.SetActive(s == 0);
            if (spaceRoot) spaceRoot.gameObject.SetActive(s == 1);
            if (dungeonRoot) dungeonRoot.gameObject.SetActive(s == 2);
            var tabs = new[] { earthTab, spaceTab, dungeonTab };
            for (int i = 0; i < tabs.Length; i++)
                if (tabs[i]) tabs[i].GetComponent<Image>().color =
                    i == s ? (i == 2 ? new Color(0.6f, 0.3f, 0.85f, 0.95f) : new Color(0.2f, 0.75f, 0.45f, 0.95f)) : new Color(0.15f, 0.2f, 0.28f, 0.9f);
            if (progText) progText.text = ProgressLine();
            if (!selectDefault) return;
            // Default selection is the first unfinished, unlocked pin in the section, then the
            // first pin in the section. If the section has no pins, Select(-1) does nothing.
            int first = pins.FindIndex(p => InSection(p) && p.unlocked && !p.completed);
            if (first < 0) first = pins.FindIndex(InSection);
            Select(first);
        }

        /// <summary>
        /// Re-reads unlock and completion from the save and recolours only the pins whose state
        /// changed. The pending reveal pin is left for RevealRoutine to flip.
        /// </summary>
        void RefreshPins()
        {
            var save = GameManager.Instance.Save;
            foreach (var pin in pins)
            {
                if (save.pendingUnlockReveal == pin.info.id) continue;
                bool unlocked = MissionCatalog.IsUnlocked(pin.info, save);
                bool completed = save.IsCompleted(pin.info.id);
                if (unlocked != pin.unlocked || completed != pin.completed)
                {
                    pin.unlocked = unlocked; pin.completed = completed;
                    ColorPin(pin);
                }
            }
        }

        /// <summary>
        /// Method-group form lets it be passed straight to FindIndex.
        /// </summary>
        bool InSection(Pin p) => p.sect == section;

        // --- external control (used by QA auto-play) ------------------------
        public int Section => section;
        /// <summary>
        /// Always picks the default selection, like pressing a tab.
        /// </summary>
        public void SetSection(int s) => ShowSection(s);
        public void QASelectNext() => Select(NextVisible(1));

        /// <summary>
        /// Builds the header line for the current section, plus credits formatted with thousands
        /// separators.
        /// </summary>
        string ProgressLine()
        {
            var save = GameManager.Instance.Save;
            if (section == 2)
            {
                int n = 0;
                foreach (var d in MissionCatalog.Dungeon) if (save.IsCompleted(d.id)) n++;
                return $"Deeper Space cleared: {n}/{MissionCatalog.Dungeon.Count}   -   {save.credits:N0} \u00a2";
            }
            if (section == 1)
            {
                int n = 0;
                foreach (var d in MissionCatalog.Planets) if (save.IsCompleted(d.id)) n++;
                return $"Deep Space conquered: {n}/{MissionCatalog.Planets.Count}   -   {save.credits:N0} \u00a2";
            }
            // Counts completed main Earth pins only (not secret, not space), shown as ten percent
            // each: seven completions display "70%".
            int done = pins.FindAll(p => p.completed && !p.secret && !p.space).Count;
            return $"Earth conquered: {done * 10}%   -   {save.credits:N0} \u00a2";
        }

        /// <summary>
        /// Creates an Earth or secret pin parented to the globe. The pin sits on the surface at
        /// radius 0.5, with its local up rotated to the surface normal. The head sits `height` up
        /// the normal, optionally leaned, and the beam joins the surface to the head.
        /// </summary>
        void MakePin(Pin p, float height, float lean = 0)
        {
            var info = p.info;
            var go = new GameObject($"Pin_{info.id}");
            go.transform.SetParent(globe, false);
            Vector3 local = LocalPos(info).normalized;
            go.transform.localPosition = local * 0.5f;
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, local);

            Vector3 up = Vector3.up * height; // in pin-local space after rotation
            if (lean > 0)
            {
                // Secret pylons lean toward the player so they're visible past Earth's limb.
                Vector3 globalUp = Vector3.up - local * local.y;   // player direction, tangential
                // Near the poles the tangent shrinks toward zero and has no usable direction, so
                // the lean is skipped there.
                if (globalUp.sqrMagnitude > 1e-6f)
                    up += Quaternion.Inverse(go.transform.localRotation) * globalUp.normalized * lean;
            }
            var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head";
            head.transform.SetParent(go.transform, false);
            head.transform.localPosition = up;
            head.transform.localScale = Vector3.one * 0.035f;
            // Collider radius 1.2 on a 0.035 sphere gives a click target 2.4× the visible radius.
            head.GetComponent<SphereCollider>().radius = 1.2f;
            var beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            MaterialLibrary.SafeDestroy(beam.GetComponent<Collider>());
            beam.transform.SetParent(go.transform, false);
            beam.transform.localPosition = up * 0.5f;
            beam.transform.localRotation = Quaternion.FromToRotation(Vector3.up, up);
            // Unity's cylinder primitive is 2 units tall. A Y scale of half the offset length,
            // centred at half the offset, makes the beam span exactly from the surface to the
            // head.
            beam.transform.localScale = new Vector3(0.008f, up.magnitude * 0.5f, 0.008f);

            p.t = go.transform;
            p.head = head.GetComponent<Renderer>();
            p.beam = beam.transform;
            // Secret beams are amber and main beams green, set once here. ColorPin only toggles
            // their visibility.
            beam.GetComponent<Renderer>().sharedMaterial = p.secret
                ? MaterialLibrary.Beam(new Color(2.0f, 0.9f, 0.3f, 0.8f), 4f, 1f, 1.2f)
                : MaterialLibrary.Beam(new Color(0.5f, 2.0f, 1.0f, 0.8f), 4f, 1f, 1.2f);
            pins.Add(p);
            ColorPin(p);
        }

        /// <summary>
        /// Maps pin state to materials. Base colour is completed green, else unlocked yellow, else
        /// locked grey. Mission 10 and secret pins override that. Space pins take a separate branch
        /// and return early. Emission is strong when the pin is known and faint when locked.
        /// </summary>
        void ColorPin(Pin p)
        {
            var c = p.completed ? new Color(0.35f, 1f, 0.45f)
                 : p.unlocked ? new Color(1f, 0.85f, 0.25f)
                 : new Color(0.4f, 0.4f, 0.45f);
            // Mission 10 shows its own pin colour while it's open.
            if (p.info.number == 10 && p.unlocked && !p.completed) c = p.info.pinColor;
            if (p.secret)
                c = p.completed ? new Color(0.75f, 0.45f, 1f)
                  : p.unlocked  ? p.info.pinColor
                  : new Color(0.35f, 0.25f, 0.45f);
            if (p.space)
            {
                // Known planets show their colour; undiscovered planets are dark.
                var wc = (p.unlocked || p.completed) ? p.info.planetColor : new Color(0.12f, 0.12f, 0.16f);
                // Space pins use planetColor when known and near-black when not, with mild
                // emission (0.35×) instead of the Earth pins' 1.2×.
                p.head.sharedMaterial = MaterialLibrary.Toon(wc, 0.002f,
                    wc * ((p.unlocked || p.completed) ? 0.35f : 0.05f));
                // A space beam marks only an unlocked, unfinished target.
                p.beam.gameObject.SetActive(p.unlocked && !p.completed);
                return;
            }
            p.head.sharedMaterial = MaterialLibrary.Toon(c, 0.002f,
                c * ((p.unlocked || p.completed) ? 1.2f : 0.1f));
            // Secret beams always show. Main beams show only while the mission is unlocked and
            // unfinished.
            p.beam.gameObject.SetActive(p.secret || (p.unlocked && !p.completed));
        }

        /// <summary>
        /// Draws one arc between each consecutive pair in MissionCatalog.All, parented to the
        /// globe. Each arc has 32 points along the great circle, lifted in the middle. Only arcs
        /// whose start mission is completed are enabled and animated.
        /// </summary>
        void BuildPaths()
        {
            for (int i = 1; i < MissionCatalog.All.Count; i++)
            {
                var a = MissionCatalog.All[i - 1];
                var b = MissionCatalog.All[i];
                var go = new GameObject($"Path_{i}");
                go.transform.SetParent(globe, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = 32;
                lr.widthMultiplier = 0.006f;
                Vector3 a0 = LocalPos(a).normalized, b0 = LocalPos(b).normalized;
                for (int j = 0; j < 32; j++)
                {
                    // Dividing by 31 makes the first and last samples land exactly on the two
                    // pins.
                    float t = j / 31f;
                    Vector3 dir = Vector3.Slerp(a0, b0, t).normalized;
                    // Slight lift so the line doesn't z-fight the sphere surface.
                    float r = 0.525f + Mathf.Sin(t * Mathf.PI) * 0.06f;
                    lr.SetPosition(j, dir * r);
                }
                // Animated energy stream: dashes only flow along earned paths.
                var save = GameManager.Instance.Save;
                // An arc counts as earned once the mission it starts from is completed.
                bool earned = save.IsCompleted(a.id);
                var pathMat = MaterialLibrary.BeamInstance(
                    earned ? new Color(0.5f, 2.0f, 1.0f, 0.9f) : new Color(0.6f, 0.6f, 0.7f, 0.35f),
                    20f, earned ? -2f : 0f, 1f);
                pathMat.SetFloat("_UVAxis", 1);
                pathMat.SetFloat("_VerticalFade", 0f);   // never blank horizontal lines
                pathMat.SetFloat("_BandSharpness", 0.9f);   // more territory visible between dashes
                lr.sharedMaterial = pathMat;
                lr.textureMode = LineTextureMode.Stretch;
                bool visible = earned || save.IsCompleted(MissionCatalog.All[Mathf.Max(0, i - 2)].id) || i == 1;
                // Only earned arcs start visible. RevealRoutine enables the arc into a newly
                // unlocked pin later.
                lr.enabled = visible && earned;
                paths.Add(lr);
            }
        }

        public bool IsOpen => open;

        /// <summary>
        /// Open sequence: push input focus, hide the HUD, glide the camera, refresh pins, build the
        /// UI, then choose a section. RefreshPins runs before BuildUI and ShowSection so colours,
        /// progress text and default selection use the latest save.
        /// </summary>
        public void Open(Camera playerCamera)
        {
            // A second Open while open would push input focus twice and build a second canvas, so
            // it returns early.
            if (open) return;
            open = true;
            playerCam = playerCamera;
            InputFocus.Push(this);
            PlayerHUD.Instance?.SetHidden(true);

            if (!mapCam)
            {
                var camGo = new GameObject("GlobeCamera", typeof(Camera));
                mapCam = camGo.GetComponent<Camera>();
                mapCam.fieldOfView = 40;
                mapCam.nearClipPlane = 0.05f;
                // Created once and kept for later opens. Post-processing is turned on for this
                // camera.
                mapCam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            }
            // The glide starts from the player's exact view, so the move into the map is
            // continuous.
            mapCam.transform.SetPositionAndRotation(playerCam.transform.position, playerCam.transform.rotation);
            mapCam.enabled = true;
            // Depth 10 makes this camera render after lower-depth cameras, so it draws over the
            // player view.
            mapCam.depth = 10;
            StartCoroutine(MoveCam(viewPoint.position, Quaternion.LookRotation(globe.position - viewPoint.position)));

            RefreshPins();
            BuildUI();
            // Open where the player shouldn't get lost: Earth, Deep Space if they've
            // graduated, otherwise the Dungeon.
            bool earthLeft = pins.Exists(p => !p.space && p.unlocked && !p.completed);
            bool spaceLeft = SpaceOpen && pins.Exists(p => p.sect == 1 && p.unlocked && !p.completed);
            bool dungLeft = DungeonOpen && pins.Exists(p => p.sect == 2 && p.unlocked && !p.completed);
            // Deeper Space is chosen only when Earth and Deep Space have nothing unlocked and
            // unfinished but the dungeon does. Deep Space is chosen when Earth is done and Deep
            // Space has work. Anything else opens Earth.
            ShowSection(!earthLeft && !spaceLeft && dungLeft ? 2 :
                        (!earthLeft && spaceLeft) ? 1 : 0);
            AudioManager.PlayUI("globe_open", 0.7f);

            var save = GameManager.Instance.Save;
            // Runs after ShowSection, so the reveal's Select calls override the default selection.
            if (!string.IsNullOrEmpty(save.pendingUnlockReveal))
                StartCoroutine(RevealRoutine(save.pendingUnlockReveal));
        }

        /// <summary>
        /// Eases the map camera over 0.8 s of unscaled time, so it still moves while the game is
        /// paused. SmoothStep clamps its input, so the last frame lands exactly on the target even
        /// if t overshoots 0.8.
        /// </summary>
        IEnumerator MoveCam(Vector3 pos, Quaternion rot)
        {
            Vector3 p0 = mapCam.transform.position; Quaternion r0 = mapCam.transform.rotation;
            for (float t = 0; t < 0.8f;)
            {
                t += Time.unscaledDeltaTime;
                float k = Mathf.SmoothStep(0, 1, t / 0.8f);
                mapCam.transform.SetPositionAndRotation(Vector3.Lerp(p0, pos, k), Quaternion.Slerp(r0, rot, k));
                yield return null;
            }
        }

        /// <summary>Focuses the previous pin, then draws the path to the newly unlocked one.</summary>
        IEnumerator RevealRoutine(string missionId)
        {
            // For a main mission, pin index equals catalog index. paths[idx - 1] is therefore the
            // arc from All[idx - 1] into this pin.
            int idx = pins.FindIndex(p => p.info.id == missionId);
            if (idx < 0) yield break;
            yield return new WaitForSecondsRealtime(1f);
            // Focuses the mission before this one first, so the camera is turned toward where the
            // new arc starts.
            Select(idx - 1);
            yield return new WaitForSecondsRealtime(0.8f);

            var lr = paths[idx - 1];                 // path from the previous pin leads here
            lr.enabled = true;
            // Forces the earned colour, since the arc was built with the dim one.
            lr.sharedMaterial.SetColor("_Color", new Color(0.5f, 2.0f, 1.0f, 0.9f));
            AudioManager.PlayUI("path_draw", 0.8f);
            // Draw animation: grow the line point by point.
            int total = lr.positionCount;
            var full = new Vector3[total];
            lr.GetPositions(full);
            for (float t = 0; t < 1.6f;)
            {
                t += Time.unscaledDeltaTime;
                // The visible point count follows elapsed time, with at least two points so the
                // line always renders. At t = 0.4 s, ceil(0.25 × 32) gives 8 points.
                int n = Mathf.Clamp(Mathf.CeilToInt(t / 1.6f * total), 2, total);
                lr.positionCount = n;
                for (int i = 0; i < n; i++) lr.SetPosition(i, full[i]);
                yield return null;
            }
            // Restores the full arc after the loop, whatever the last frame's count was.
            lr.positionCount = total;
            lr.SetPositions(full);

            pins[idx].unlocked = true;
            ColorPin(pins[idx]);
            AudioManager.PlayStinger("stinger_unlock", 0.8f);
            Select(idx);
            // The pending id is cleared and saved only at the end. If Close stops this coroutine
            // early, the reveal plays again on the next Open.
            GameManager.Instance.Save.pendingUnlockReveal = null;
            GameManager.Instance.SaveGame();
        }

        // --- briefing UI -----------------------------------------------------

        Canvas canvas;
        /// <summary>
        /// These briefing fields are null until the first BuildUI. Select checks bTitle before
        /// touching them.
        /// </summary>
        RectTransform briefing;
        Text bTitle, bLoc, bText, bObjectives, bBest;
        Button launchBtn;
        Text hintText;

        /// <summary>
        /// Accumulated degrees for the idle spin. It keeps growing while the map is closed.
        /// </summary>
        float idleSpin;

        /// <summary>
        /// Creates a fresh canvas under this object on each Open; Close destroys it. It lays out
        /// the header, progress line, section tabs, briefing panel, launch and back buttons, and
        /// hint line. The tab set and the Deep Space label reflect unlock state at build time.
        /// </summary>
        void BuildUI()
        {
            canvas = UIFactory.CreateCanvas("GlobeUI", 40, transform);
            var header = UIFactory.Panel("HeaderBg", canvas.transform, new Color(0.03f, 0.06f, 0.08f, 0.95f));
            UIFactory.Place(header.rectTransform, new Vector2(0, 1), new Vector2(40, -24), new Vector2(760, 230), new Vector2(0, 1));
            header.raycastTarget = false;
            var head = UIFactory.Text("Header", canvas.transform, "INVASION MAP", 56,
                TextAnchor.UpperLeft, UIFactory.AlienGreen);
            head.fontStyle = FontStyle.Bold;
            UIFactory.Place(head.rectTransform, new Vector2(0, 1), new Vector2(60, -40), new Vector2(900, 70), new Vector2(0, 1));
            progText = UIFactory.Text("Prog", canvas.transform, ProgressLine(), 28,
                TextAnchor.UpperLeft, new Color(0.8f, 1f, 0.85f));
            UIFactory.Place(progText.rectTransform, new Vector2(0, 1), new Vector2(64, -115), new Vector2(900, 40), new Vector2(0, 1));
            // Section tabs: Earth / Deep Space / Deeper Space
            earthTab = UIFactory.Button("EarthTab", canvas.transform, "EARTH",
                () => ShowSection(0), new Color(0.2f, 0.75f, 0.45f, 0.95f), 26);
            UIFactory.Place(earthTab.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(64, -165), new Vector2(200, 54), new Vector2(0, 1));
            spaceTab = UIFactory.Button("SpaceTab", canvas.transform,
                SpaceOpen ? "DEEP SPACE" : "DEEP SPACE (LOCKED)",
                () => ShowSection(1), new Color(0.15f, 0.2f, 0.28f, 0.9f), 26);
            UIFactory.Place(spaceTab.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(276, -165),
                new Vector2(SpaceOpen ? 240 : 360, 54), new Vector2(0, 1));
            if (DungeonOpen)
            {
                dungeonTab = UIFactory.Button("DungeonTab", canvas.transform, "DEEPER SPACE",
                    () => ShowSection(2), new Color(0.15f, 0.2f, 0.28f, 0.9f), 26);
                UIFactory.Place(dungeonTab.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(528, -165),
                    new Vector2(270, 54), new Vector2(0, 1));
            }

            var briefingPanel = UIFactory.Panel("Briefing", canvas.transform, new Color(0.03f, 0.06f, 0.08f, 0.9f));
            briefing = UIFactory.Place(briefingPanel.rectTransform, new Vector2(1, 0.5f),
                new Vector2(-50, 0), new Vector2(640, 860), new Vector2(1, 0.5f));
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
            launchBtn = UIFactory.Button("Launch", briefing, "BEAM DOWN", Launch,
                new Color(0.2f, 0.75f, 0.35f, 0.95f), 36);
            UIFactory.Place(launchBtn.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(560, 84), new Vector2(0.5f, 0));

            var back = UIFactory.Button("Back", canvas.transform, "BACK", Close,
                new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(60, 50), new Vector2(260, 66), new Vector2(0, 0));

            hintText = UIFactory.Text("Hint", canvas.transform, "", 24, TextAnchor.LowerLeft,
                new Color(1, 1, 1, 0.7f));
            var h = hintText;
            // Arrows drive the map here, not the buttons below it.
            foreach (var b in new[] { launchBtn, back, earthTab, spaceTab, dungeonTab })
                if (b)
                {
                    var nav = b.navigation;
                    nav.mode = Navigation.Mode.None;
                    b.navigation = nav;
                }
            UIFactory.Place(h.rectTransform, new Vector2(0, 0), new Vector2(350, 70), new Vector2(1100, 30), new Vector2(0, 0));
            // Gives the launch button initial UI focus. Update reasserts this while a gamepad is
            // in use.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(launchBtn.gameObject);
        }

        /// <summary>
        /// Focuses pin i: it sets the rotation target for its section, then fills the briefing if
        /// it exists. Out-of-range indices, including -1 from an empty search, are ignored.
        /// </summary>
        void Select(int i)
        {
            if (i < 0 || i >= pins.Count) return;
            selected = i;
            var pin = pins[i];
            // With no viewPoint, the player is assumed to be along -Z from the globe.
            Vector3 toPlayer = (viewPoint ? viewPoint.position : globe.position + Vector3.back) - globe.position;
            toPlayer = toPlayer.normalized;
            if (pin.space)
            {
                // Yaw the solar system so the world faces the player.
                var lp = pin.t.localPosition; lp.y = 0;
                // Yaw is the difference between the camera's and the pin's horizontal bearings,
                // both in this object's local frame. Rotating the container by that much swings
                // the pin toward the camera.
                Vector3 cameraLocal = Quaternion.Inverse(transform.rotation) * new Vector3(toPlayer.x, 0, toPlayer.z);
                spaceTargetYaw = (Mathf.Atan2(cameraLocal.x, cameraLocal.z) -
                                  Mathf.Atan2(lp.x, lp.z)) * Mathf.Rad2Deg;
            }
            else
            {
                Vector3 pinDir = LocalPos(pin.info).normalized;
                // With this rotation, globe.rotation × pinDir becomes LookRotation(toPlayer) ×
                // forward, which is toPlayer. The selected pin faces the player, and up stays near
                // world up.
                targetRot = Quaternion.LookRotation(toPlayer, Vector3.up) *
                            Quaternion.Inverse(Quaternion.LookRotation(pinDir, Vector3.up));
            }

            // The camera still turns when Select runs before the briefing UI exists.
            if (bTitle == null) return;
            var save = GameManager.Instance.Save;
            // Locked, unfinished pins hide their title, location and briefing, and show a hint for
            // how to unlock them.
            bool know = pin.unlocked || pin.completed;
            bTitle.text = know ? $"{pin.info.Code}. {pin.info.title}"
                        : pin.secret ? $"{pin.info.Code}. ??? (SECRET)" : $"{pin.info.Code}. ???";
            bLoc.text = know ? (pin.secret ? pin.info.location + "  -  SECRET MISSION"
                              : pin.sect == 2 ? pin.info.location + "  -  DEEPER SPACE"
                              : pin.space ? pin.info.location + "  -  DEEP SPACE"
                              : pin.info.location)
                     : pin.secret ? $"Faint signal: {pin.info.location}"
                     : pin.sect == 2 ? "Somewhere deeper"
                     : pin.space ? "Unknown world" : "Location classified";
            bText.text = know ? pin.info.briefing :
                         pin.secret ? SecretHint(pin.info) :
                         pin.sect == 2 ? "Clear the Deeper Space mission before this one to find the way down." :
                         pin.space ? (pin.info == MissionCatalog.Mower
                             ? "Conquer all five planets of Deep Space to find this one."
                             : "Beat secret mission 10B to open the way to this world.")
                             : "Complete the previous invasion to decode this signal.";
            bObjectives.text = "";
            if (know)
            {
                var sb = new System.Text.StringBuilder("<b>Objectives</b>\n");
                // Objectives are listed only for known missions. Otherwise the field stays empty
                // from the line above.
                foreach (var o in pin.info.objectivePreview) sb.Append("  •  ").Append(o).Append('\n');
                bObjectives.text = sb.ToString();
            }
            var rec = save.GetRecord(pin.info.id);
            // A best-score line appears only for completed records. Dungeon entries show a dungeon
            // rating; other missions add the stored rating.
            bBest.text = (rec != null && rec.completed)
                ? (MissionCatalog.IsDungeon(pin.info)
                    ? $"Best score {rec.bestScore:N0}  -  Dungeon rating {Scoring.RankFor(rec.bestScore)}"
                    : $"Best score {rec.bestScore:N0}  -  Rank {Scoring.RankFor(rec.bestScore)}  -  {rec.bestRating}")
                : "";
            // Launching needs all three conditions. The label names the first one that fails, in
            // the same order.
            bool can = pin.unlocked && pin.info.implemented && Net.Net.IsServer;
            launchBtn.interactable = can;
            launchBtn.GetComponentInChildren<Text>().text =
                !pin.unlocked ? "LOCKED"
                : !pin.info.implemented ? "SIGNAL TOO WEAK (COMING SOON)"
                : !Net.Net.IsServer ? "WAITING FOR HOST TO LAUNCH"
                : pin.completed ? "REPLAY MISSION" : "BEAM DOWN";
            AudioManager.PlayUI("ui_tick", 0.4f);
        }

        /// <summary>
        /// Re-checks the launch conditions because Update's submit path and the button can both
        /// call this. Unlike Close, it leaves the canvas, camera and section as they are.
        /// </summary>
        void Launch()
        {
            var pin = pins[selected];
            if (!pin.unlocked || !pin.info.implemented || !Net.Net.IsServer) return;
            AudioManager.PlayUI("launch", 0.9f);
            open = false;
            InputFocus.Pop(this);
            GameManager.Instance.StartMission(pin.info);
        }

        public void Close()
        {
            if (!open) return;
            open = false;
            // Stops MoveCam and any reveal in progress.
            StopAllCoroutines();
            if (canvas) Destroy(canvas.gameObject);
            if (mapCam) mapCam.enabled = false;
            // Restores the Earth view so the idle spin shows the globe next time.
            section = 0;
            globe.gameObject.SetActive(true);
            if (spaceRoot) spaceRoot.gameObject.SetActive(false);
            if (dungeonRoot) dungeonRoot.gameObject.SetActive(false);
            PlayerHUD.Instance?.SetHidden(false);
            InputFocus.Pop(this);
            AudioManager.PlayUI("ui_back", 0.6f);
        }

        /// <summary>
        /// Closed: spins the globe on scaled time and pulses the pins. Open: eases the rotations
        /// toward their targets on unscaled time, then handles section tabs, cancel, hint text,
        /// submit, browsing and mouse picking. Several branches return early so one frame acts on
        /// only one input.
        /// </summary>
        void Update()
        {
            if (!globe) return;
            if (!open)
            {
                // Idle spin showpiece
                idleSpin += Time.deltaTime * 8f;
                // 8°/s about Y, applied after a fixed -15° tilt about X.
                globe.rotation = Quaternion.Euler(0, idleSpin, 0) * Quaternion.Euler(-15, 0, 0);
                AnimatePins();
                return;
            }

            // Exponential easing at rate 4, independent of pause.
            globe.rotation = Quaternion.Slerp(globe.rotation, targetRot, Time.unscaledDeltaTime * 4f);

            if (spaceRoot)
            {
                spaceYaw = Mathf.LerpAngle(spaceYaw, spaceTargetYaw, Time.unscaledDeltaTime * 4f);
                spaceRoot.rotation = transform.rotation * Quaternion.Euler(14, 0, 0) *
                                     Quaternion.Euler(0, spaceYaw, 0);
                // Planet and dungeon heads also spin in place at 20°/s.
                foreach (var p in pins) if (p.space) p.head.transform.Rotate(0, 20 * Time.unscaledDeltaTime, 0, Space.Self);
            }
            if (dungeonRoot)
                dungeonRoot.rotation = transform.rotation * Quaternion.Euler(10, 0, 0) *
                                       Quaternion.Euler(0, spaceYaw, 0);
            AnimatePins();
            var pad = Gamepad.current; var kb = Keyboard.current;
            bool tabLeft = (pad != null && pad.leftShoulder.wasPressedThisFrame) ||
                           (kb != null && kb.qKey.wasPressedThisFrame);
            bool tabRight = (pad != null && pad.rightShoulder.wasPressedThisFrame) ||
                            (kb != null && (kb.eKey.wasPressedThisFrame || kb.tabKey.wasPressedThisFrame));
            if (tabLeft || tabRight)
            {
                int n = DungeonOpen ? 3 : 2;
                // Adding n - 1 steps back by one modulo n. For example, with three sections, going
                // left from Earth (0) gives (0 + 2) % 3 = 2.
                ShowSection((section + (tabRight ? 1 : n - 1)) % n);
                return;
            }
            if (GameInput.UICancel.WasPressedThisFrame()) { Close(); return; }

            if (hintText) hintText.text = InputHints.UsingGamepad
                ? $"D-Pad / Stick: browse   LB/RB: {(DungeonOpen ? "Earth / Deep Space / Deeper Space" : "Earth / Deep Space")}   {InputHints.Glyph(HintAction.Confirm)} {(Net.Net.IsServer ? "Beam down" : "(host launches)")}   {InputHints.Glyph(HintAction.Back)} Back"
                : $"Click a location or [A]/[D] to browse   [Q]/[E]: {(DungeonOpen ? "Earth / Deep Space / Deeper Space" : "Earth / Deep Space")}   {InputHints.Glyph(HintAction.Confirm)} {(Net.Net.IsServer ? "Beam down" : "(host launches)")}   {InputHints.Glyph(HintAction.Back)} Back";

            var es = UnityEngine.EventSystems.EventSystem.current;
            // On gamepad, focus is pinned to the launch button every frame because navigation is
            // taken over for browsing.
            if (InputHints.UsingGamepad && es && launchBtn &&
                es.currentSelectedGameObject != launchBtn.gameObject)
                es.SetSelectedGameObject(launchBtn.gameObject);
            if (GameInput.UISubmit.WasPressedThisFrame() && launchBtn && launchBtn.interactable)
            { Launch(); return; }
            var nav = GameInput.UINavigate.ReadValue<Vector2>();
            // Only the press frame counts, so holding the stick moves one step per press. The 0.5
            // threshold ignores mostly vertical input.
            if (GameInput.UINavigate.WasPressedThisFrame())
            {
                if (nav.x > 0.5f) Select(NextVisible(1));
                else if (nav.x < -0.5f) Select(NextVisible(-1));
            }

            // Mouse click to select a pin
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame && mapCam)
            {
                // Clicks on UI elements don't also pick a pin.
                if (UnityEngine.EventSystems.EventSystem.current && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) return;
                var ray = mapCam.ScreenPointToRay(Mouse.current.position.ReadValue());
                if (Physics.Raycast(ray, out var hit, 20f))
                {
                    // A hit counts for a pin when the collider is the pin's transform or below it,
                    // limited to the current section.
                    int idx = pins.FindIndex(p => InSection(p) && hit.collider.transform.IsChildOf(p.t));
                    if (idx >= 0) Select(idx);
                }
            }
        }

        /// <summary>Next mission in the current section the player may browse to.</summary>
        int NextVisible(int dir)
        {
            int i = selected;
            for (int n = 0; n < pins.Count; n++)
            {
                // Adding pins.Count keeps the index non-negative when dir is -1.
                i = (i + dir + pins.Count) % pins.Count;
                if (!InSection(pins[i])) continue;
                if (pins[i].sect == 2)
                {
                    if (pins[i].unlocked || pins[i].completed ||
                        (i > 0 && pins[i - 1].sect == 2 && pins[i - 1].completed)) return i;
                    continue;
                }
                if (pins[i].space || pins[i].unlocked || pins[i].completed || pins[i].secret ||
                    (i > 0 && pins[i - 1].completed)) return i;
            }
            return selected;
        }

        /// <summary>
        /// Sets each head's scale every frame from baseScale. Unlocked, unfinished pins pulse ±25%
        /// at 5 rad/s, and the selected pin is enlarged 1.6× while the map is open.
        /// </summary>
        void AnimatePins()
        {
            float t = Time.unscaledTime;
            for (int i = 0; i < pins.Count; i++)
            {
                var p = pins[i];
                float s = p.baseScale;
                if (p.unlocked && !p.completed) s *= 1f + Mathf.Sin(t * 5f) * 0.25f; // beckon
                if (open && i == selected) s *= 1.6f;
                p.head.transform.localScale = Vector3.one * s;
            }
        }
    }
}
