/*
 * Builds and animates the body other players see for one networked player, driven by the
 * replicated values on its NetPlayer. Build creates a child object and runs Construct, which loads
 * the model or a primitive fallback, finds the head anchors, and adds the animator, a single
 * capsule collider, a name tag, the speaking icon, the cloak material and the target beam. Refresh
 * then dresses the body and keeps each renderer's materials for uncloaking. Each LateUpdate
 * derives speed and turn rate from how the transform moved, swaps the held gadget when the weapon
 * id changes, and swaps materials when the cloak flag flips. It also drives the laser and beam,
 * while PlayGunshot is called from outside and lazily creates the tracer, laser line and muzzle
 * light.
 */
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Weapons;
using Unity.Netcode;
using UnityEngine;

namespace AlienGame.Net {
    /// <summary>The alien as seen for another player, driven by replicated values.</summary>
    public class RemoteAvatar : MonoBehaviour {
        /// <summary>
        /// Applied uniformly to the visual only, so the collider, name tag and speaking icon
        /// heights on the root are not scaled by it.
        /// </summary>
        public const float ModelScale = 0.93f;
        NetPlayer owner;
        Transform visual, head, hatAnchor, glassesAnchor;
        Transform antennae;
        CharacterAnimator anim;
        GameObject hatGo, glassesGo;
        Transform propeller;          // spun while a hat with a propeller is worn
        TextMesh nameTag;

        // cloak: the original materials are kept so they can be put back
        Renderer[] renderers;
        /// <summary>
        /// Parallel to renderers index by index, and both are rebuilt together in Refresh.
        /// </summary>
        Material[][] originalMats;
        Material cloakMat;
        MaterialPropertyBlock mpb;

        // the beam drawn towards a target
        LineRenderer beam;

        /// <summary>
        /// Horizontal speed in units per second, smoothed and fed to the animator.
        /// </summary>
        Vector3 lastPos; float speed;
        /// <summary>
        /// The cloak state last applied to the renderers, so materials are swapped only when the
        /// replicated flag changes.
        /// </summary>
        bool cloakShown;

        /// <summary>
        /// Starts null, so the first LateUpdate always attaches whatever gadget the replicated
        /// weapon id names.
        /// </summary>
        string heldId;
        Transform muzzle;
        float lastYaw, yawLead;

        // the other half of the gun story: you should see WHERE someone is shooting and WHO they hit
        LineRenderer laserLine;        // their red dot, seen by you while they're still pointing it
        LineRenderer tracer;           // the snap of a shot that already happened, hits and misses alike
        Light muzzleLight;
        /// <summary>
        /// flashTime counts down the remaining muzzle flash in seconds, and the other two are
        /// repeat timers for laser sparks and hum.
        /// </summary>
        float flashTime, sparkTimer, laserHumTimer;
        public static int GunshotsSeen, LaserFramesSeen;  // counted so a log can prove the client heard and saw it

        /// <summary>
        /// Without a gadget muzzle, a point about chest height and slightly in front of the body is
        /// used instead.
        /// </summary>
        public Vector3 MuzzlePoint =>
            muzzle ? muzzle.position : transform.position + Vector3.up * 1.3f + transform.forward * 0.4f;

        /// <summary>The shooting half of the gun story: a bright tracer from the muzzle to where it landed,
        /// a flash, sparks at the end point, and the sound.</summary>
        public void PlayGunshot(Vector3 end, bool hitPerson) {
            GunshotsSeen++;
            // A shot can arrive before the laser was ever on, so the effects may not exist yet.
            EnsureShotFx();
            Vector3 from = MuzzlePoint;
            tracer.SetPosition(0, from);
            tracer.SetPosition(1, end);
            tracer.enabled = true;
            muzzleLight.transform.position = from;
            // The same 0.06 s countdown fades the light and then hides the tracer in UpdateShotFx.
            flashTime = 0.06f;
            Audio.AudioManager.PlayLocal("impact_metal", from, 0.9f, 30f);
            // The sparks point back toward the shooter, with 2 for a hit on a person and 4
            // otherwise.
            ImpactSparks.Emit(end, (from - end).normalized, hitPerson ? 2 : 4, new Color(1f, 0.82f, 0.45f));
        }

        void EnsureShotFx() {
            // All three effects are created together, so the tracer alone shows whether they
            // exist.
            if (tracer) return;
            tracer = NewLine("RemoteTracer", new Color(3f, 2.4f, 1.2f, 1f), 0.025f);
            laserLine = NewLine("RemoteLaser", new Color(3f, 0.6f, 0.4f, 1f), 0.06f);
            muzzleLight = new GameObject("RemoteMuzzleLight").AddComponent<Light>();
            muzzleLight.transform.SetParent(transform, false);
            muzzleLight.type = LightType.Point;
            // Intensity starts at zero, so the light only shows while a flash is counting down.
            muzzleLight.range = 5f; muzzleLight.color = new Color(1f, 0.8f, 0.4f); muzzleLight.intensity = 0f;
        }

        /// <summary>
        /// A two-point world-space line parented to the avatar and hidden until used.
        /// </summary>
        LineRenderer NewLine(string name, Color c, float width) {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2; lr.widthMultiplier = width; lr.useWorldSpace = true;
            var mat = MaterialLibrary.BeamInstance(c, 1f, 0f, 2f);
            mat.SetFloat("_VerticalFade", 0f);
            mat.SetFloat("_BandSharpness", 0f);
            lr.sharedMaterial = mat;
            lr.enabled = false;
            return lr;
        }

        void UpdateShotFx(float dt) {
            // Players who have never shot or lit a laser create no effect objects.
            if (!tracer && !owner.LaserOn.Value) return;
            EnsureShotFx();
            if (flashTime > 0f) {
                flashTime -= dt;
                // A linear fade from 6 to 0 over the flash; for example, with 0.03 s left the
                // intensity is 3.
                muzzleLight.intensity = Mathf.Max(0f, flashTime / 0.06f) * 6f;
                // The tracer is therefore visible only for about 0.06 s after a shot.
                if (flashTime <= 0f) { tracer.enabled = false; muzzleLight.intensity = 0f; }
            }

            // A cloaked player's laser is hidden even while it is on.
            bool wantLaser = owner.LaserOn.Value && !owner.Cloaked.Value;
            laserLine.enabled = wantLaser;
            if (!wantLaser) return;

            LaserFramesSeen++;
            Vector3 start = MuzzlePoint;
            Vector3 end = owner.LaserEnd.Value;
            laserLine.SetPosition(0, start);
            laserLine.SetPosition(1, end);
            // The width swings between 0.045 and 0.075.
            laserLine.widthMultiplier = 0.06f + Mathf.Sin(Time.time * 60f) * 0.015f;   // a flickering width so it reads as live

            // Steady sparks where the laser lands while it is held, and a periodic hum.
            sparkTimer -= dt;
            // Sparks come about every 0.05 s. The timer is reset rather than accumulated, so a
            // long frame still emits one burst.
            if (sparkTimer <= 0f) {
                sparkTimer = 0.05f;
                ImpactSparks.Emit(end, (start - end).normalized, 3, new Color(1f, 0.35f, 0.25f));
            }
            laserHumTimer -= dt;
            // A quiet zap replays every 0.35 s for as long as the laser stays on.
            if (laserHumTimer <= 0f) { laserHumTimer = 0.35f; Audio.AudioManager.PlayLocal("zap", start, 0.35f, 30f); }
        }

        /// <summary>
        /// owner must be set before Construct, because Construct ends in Refresh, which reads the
        /// owner's values.
        /// </summary>
        public static RemoteAvatar Build(NetPlayer p) {
            var go = new GameObject("Avatar");
            go.transform.SetParent(p.transform, false);
            var ra = go.AddComponent<RemoteAvatar>();
            ra.owner = p;
            ra.Construct();
            return ra;
        }

        static Transform Find(Transform t, string n) {
            // Depth-first search that matches the exact name or the name followed by a dot, so
            // "Head.001" matches "Head". The first match in pre-order wins, and it returns null if
            // nothing matches.
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t) { var f = Find(c, n); if (f) return f; }
            return null;
        }

        void Construct() {
            var alienPrefab = Resources.Load<GameObject>("Models/AlienPlayer");
            if (alienPrefab) { visual = Object.Instantiate(alienPrefab, transform).transform; visual.name = "Visual"; }
            else visual = BuildFallback(transform);
            visual.localScale = Vector3.one * ModelScale;

            head = Find(visual, "Head");
            // Anchors fall back to the head, and to null if the head is missing too.
            hatAnchor = Find(visual, "HatAnchor") ?? head;
            glassesAnchor = Find(visual, "GlassesAnchor") ?? head;
            antennae = Find(visual, "Antennae");

            anim = visual.gameObject.AddComponent<CharacterAnimator>();
            anim.visualRoot = visual; anim.Setup();

            Layers.SetLayerRecursive(gameObject, 8);

            // one capsule for the whole body: animated pieces don't match any sensible collider
            foreach (var c in GetComponentsInChildren<Collider>()) Destroy(c);
            // With a height of 1.7 and a centre at 0.85, the capsule spans from the root up to 1.7
            // local units.
            var col = gameObject.AddComponent<CapsuleCollider>();
            col.center = new Vector3(0, 0.85f, 0); col.height = 1.7f; col.radius = 0.32f;

            var tagGo = new GameObject("NameTag"); tagGo.transform.SetParent(transform, false);
            // Sits at 2.15, below the speaking icon placed at 2.5.
            tagGo.transform.localPosition = new Vector3(0, 2.15f, 0);
            nameTag = tagGo.AddComponent<TextMesh>();
            nameTag.anchor = TextAnchor.MiddleCenter; nameTag.alignment = TextAlignment.Center;
            nameTag.characterSize = 0.035f; nameTag.fontSize = 64;
            var nf = Resources.Load<Font>("Fonts/UIFont");
            // Without the font, the TextMesh keeps its default font and material.
            if (nf) { nameTag.font = nf; tagGo.GetComponent<MeshRenderer>().sharedMaterial = nf.material; }

            SpeakingIcon.Build(transform, owner, 2.5f, 8);
            mpb = new MaterialPropertyBlock();
            // One shared material is put into every material slot while cloaked.
            cloakMat = MaterialLibrary.BeamInstance(new Color(0.5f, 1.2f, 1.5f, 0.35f), 40f, 0.6f, 0.8f);
            cloakMat.SetFloat("_VerticalFade", 0f);

            // the beam line towards a target, hidden until there is one
            beam = gameObject.AddComponent<LineRenderer>();
            // Ten points are resampled along an arc each LateUpdate, and the width grows from 0.05
            // at the avatar to 0.4 at the target.
            beam.positionCount = 10;
            beam.widthCurve = new AnimationCurve(new Keyframe(0, .05f), new Keyframe(1, .4f));
            var beamMat = MaterialLibrary.BeamInstance(new Color(0.4f, 2f, 0.9f, 0.55f), 6f, -3f, 1f);
            beamMat.SetFloat("_UVAxis", 1f);
            beamMat.SetFloat("_VerticalFade", 0f);
            beam.sharedMaterial = beamMat;
            beam.enabled = false;
            // lastPos is set after setup, so the first speed sample starts from the current
            // position.
            Refresh();
            lastPos = transform.position;
        }

        /// <summary>
        /// Can be called again when cosmetics change. It re-dresses, re-snapshots materials and
        /// replaces the hat and glasses.
        /// </summary>
        public void Refresh() {
            if (!owner) return;
            nameTag.text = owner.PlayerName.Value.ToString();
            nameTag.color = Color.Lerp(owner.SkinColor.Value, Color.white, 0.4f);
            CosmeticDresser.Dress(visual, owner.SkinColor.Value, owner.Outfit.Value.ToString(), owner.Face.Value.ToString(), 8);
            renderers = visual.GetComponentsInChildren<Renderer>(true);
            originalMats = new Material[renderers.Length][];
            for (int i = 0; i < renderers.Length; i++) originalMats[i] = renderers[i].sharedMaterials;
            // Old cosmetics are destroyed so repeated calls don't stack hats.
            if (hatGo) Destroy(hatGo);
            if (glassesGo) Destroy(glassesGo);
            propeller = null;
            string hat = owner.Hat.Value.ToString(), glasses = owner.Glasses.Value.ToString();
            hatGo = Cosmetics.Attach("Hat_" + hat, hatAnchor);
            glassesGo = Cosmetics.Attach("Glasses_" + glasses, glassesAnchor);
            if (hatGo) propeller = Find(hatGo.transform, "Propeller");
            // Antennae stay visible with no hat or with the propeller cap, and are hidden under
            // any other hat.
            if (antennae) antennae.gameObject.SetActive(!hatGo || hat == "propeller_cap");
            if (hatGo) Layers.SetLayerRecursive(hatGo, 8);
            if (glassesGo) Layers.SetLayerRecursive(glassesGo, 8);
            // Forces the next LateUpdate to reapply the cloak to the freshly collected renderers
            // if the player is cloaked.
            cloakShown = false;
        }

        void LateUpdate() {
            if (!owner) return;
            // The floor keeps the speed and turn divisions finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            Vector3 delta = transform.position - lastPos; delta.y = 0;
            // The blend factor is dt*10, about 0.17 per frame at 60 fps, and reaches 1 (no
            // smoothing) once dt is 0.1 s or more.
            speed = Mathf.Lerp(speed, delta.magnitude / dt, dt * 10f);
            lastPos = transform.position;

            anim.Speed = speed;
            anim.Pose = owner.Crouching.Value ? CharPose.Crouch : CharPose.Neutral;

            string held = owner.Weapon.Value.ToString();
            if (held != heldId) {
                heldId = held;
                muzzle = HeldGadget.Attach(visual, held, 8);
            }
            // The aiming arm pose is used only while a gadget with a muzzle is held and the player
            // is visible.
            anim.AimRight = muzzle && !owner.Cloaked.Value;

            float yaw = transform.eulerAngles.y;
            // Turn rate in degrees per second. For example, 90°/s × 0.12 gives a 10.8° look lead,
            // and the clamp of ±35° is reached near 292°/s.
            float turn = Mathf.DeltaAngle(lastYaw, yaw) / dt;
            lastYaw = yaw;
            yawLead = Mathf.Lerp(yawLead, Mathf.Clamp(turn * 0.12f, -35f, 35f), dt * 6f);
            anim.LookPitch = Mathf.Clamp(owner.Pitch.Value * 0.8f, -55f, 55f);
            anim.LookYaw = yawLead;
            // Hides the whole gadget (the muzzle's parent) while cloaked.
            if (muzzle) muzzle.parent.gameObject.SetActive(!owner.Cloaked.Value);

            bool c = owner.Cloaked.Value;
            if (c != cloakShown) {
                cloakShown = c;
                for (int i = 0; i < renderers.Length; i++) {
                    // Renderers destroyed since the last Refresh are skipped.
                    if (!renderers[i]) continue;
                    if (c) {
                        // The new array matches the renderer's slot count, so every slot gets the
                        // cloak material.
                        var mats = new Material[renderers[i].sharedMaterials.Length];
                        for (int m = 0; m < mats.Length; m++) mats[m] = cloakMat;
                        renderers[i].sharedMaterials = mats;
                    } else renderers[i].sharedMaterials = originalMats[i];
                }
                nameTag.gameObject.SetActive(!c);
                if (hatGo) hatGo.SetActive(!c);
                if (glassesGo) glassesGo.SetActive(!c);
            }
            UpdateShotFx(dt);

            if (propeller) propeller.Rotate(0, 720f * Time.deltaTime, 0, Space.Self);

            var cam = Camera.main;
            // Points the tag's forward axis from the camera through the tag, so it keeps facing
            // the viewer.
            if (cam && nameTag) nameTag.transform.rotation = Quaternion.LookRotation(nameTag.transform.position - cam.transform.position);

            var tgt = NetEntity.Get(owner.BeamTargetId.Value);
            // The beam shows only for a non-negative target id that resolves to an entity.
            beam.enabled = tgt != null && owner.BeamTargetId.Value >= 0;
            if (beam.enabled) {
                Vector3 from = muzzle ? muzzle.position : transform.position + transform.right * 0.3f + Vector3.up * 1.1f + transform.forward * 0.4f;
                // Aims 0.4 above the target's pivot.
                Vector3 to = tgt.transform.position + Vector3.up * 0.4f;
                for (int i = 0; i < beam.positionCount; i++) {
                    float t = i / (float)(beam.positionCount - 1);
                    // The sine lift peaks at 0.2 mid-span. With 10 points, t = 4/9 gives about
                    // 0.197.
                    beam.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.2f);
                }
            }
        }

        /// <summary>A stand-in body built from primitives, used when the model can't be loaded.</summary>
        static Transform BuildFallback(Transform parent) {
            // Uses the same names that Construct searches for. It has no Antennae object, so
            // antennae stays null with this body.
            var root = new GameObject("Visual").transform;
            root.SetParent(parent, false);
            // head attachment points need to sit where HatAnchor in the model: top of head, facing forward
            Color skin = new Color(0.45f, 0.9f, 0.35f), suit = new Color(0.35f, 0.25f, 0.6f);
            var hips = new GameObject("Hips").transform; hips.SetParent(root, false); hips.localPosition = new Vector3(0, .72f, 0);
            var torso = new GameObject("Torso").transform; torso.SetParent(hips, false); torso.localPosition = new Vector3(0, .06f, 0);
            MaterialLibrary.Prim(PrimitiveType.Capsule, "Body", torso, new Vector3(0, .25f, 0), new Vector3(.5f, .32f, .38f), suit);
            var headT = new GameObject("Head").transform; headT.SetParent(torso, false); headT.localPosition = new Vector3(0, .56f, 0);
            MaterialLibrary.Prim(PrimitiveType.Sphere, "HeadMesh", headT, new Vector3(0, .24f, 0), new Vector3(.52f, .5f, .5f), skin);
            var hatA = new GameObject("HatAnchor").transform; hatA.SetParent(headT, false); hatA.localPosition = new Vector3(0, .4f, -.02f);
            var glassA = new GameObject("GlassesAnchor").transform; glassA.SetParent(headT, false); glassA.localPosition = new Vector3(0, .24f, .24f);
            // Builds the left (-1) and right (+1) limbs as mirror images in x.
            foreach (int sgn in new[] { -1, 1 }) {
                string sd = sgn < 0 ? "L" : "R";
                var upper = new GameObject("LegUpper_" + sd).transform; upper.SetParent(hips, false); upper.localPosition = new Vector3(.1f * sgn, -.02f, 0);
                MaterialLibrary.Prim(PrimitiveType.Capsule, "M", upper, new Vector3(0, -.17f, 0), new Vector3(.15f, .19f, .15f), suit);
                var lower = new GameObject("LegLower_" + sd).transform; lower.SetParent(upper, false); lower.localPosition = new Vector3(0, -.34f, 0);
                MaterialLibrary.Prim(PrimitiveType.Capsule, "M", lower, new Vector3(0, -.17f, 0), new Vector3(.14f, .19f, .14f), suit);
                var au = new GameObject("ArmUpper_" + sd).transform; au.SetParent(torso, false); au.localPosition = new Vector3(.25f * sgn, .46f, 0);
                MaterialLibrary.Prim(PrimitiveType.Capsule, "M", au, new Vector3(0, -.13f, 0), new Vector3(.11f, .15f, .11f), suit);
                var al = new GameObject("ArmLower_" + sd).transform; al.SetParent(au, false); al.localPosition = new Vector3(0, -.27f, 0);
                MaterialLibrary.Prim(PrimitiveType.Capsule, "M", al, new Vector3(0, -.13f, 0), new Vector3(.1f, .14f, .1f), skin);
            }
            return root;
        }
    }
}
