/*
 * Builds and animates the on-screen body of another networked player, and shows a floating
 * microphone while that player talks. RemoteAvatar.Build adds an "Avatar" child to the NetPlayer
 * and loads the model or a primitive fallback. It then sets up the animator, a single capsule
 * collider, a name tag, the speaking icon and the beam line, and Refresh dresses the body from the
 * replicated profile. Each LateUpdate derives speed and turn lead from the transform's own motion,
 * then drives the animator, cloak, laser and beam from replicated values. PlayGunshot shares the
 * tracer, light and flash timer with that per-frame update, and the static list of enabled avatars
 * answers RiderY's height queries.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Weapons;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>
    /// A teammate's avatar: same model, colored and dressed from the replicated
    /// profile, excluded from the owner's camera via layer culling, posed from
    /// replicated speed. No rigidbody, no scripts that would fight the mirror.
    /// </summary>
    public class RemoteAvatar : MonoBehaviour
    {
        /// <summary>Single source of truth for the visible model's size. Every
        /// avatar builder reads this; nothing scales the visual elsewhere.</summary>
        public const float ModelScale = 0.93f;
        /// <summary>Live client avatars, for rider-platform hit tests. Static so
        /// the puzzle can ask “who's standing on the elevator” without
        /// scene-searching objects per physics tick.</summary>
        public static readonly List<RemoteAvatar> All = new();
        /// <summary>Height of the first avatar found standing in an xz column
        /// between yMin and yMax. Null when nobody stands there.</summary>
        public static float? RiderY(Vector3 column, float radius, float yMin, float yMax)
        {
            // Returns the first match in list order, not the highest or lowest avatar in the
            // column.
            foreach (var a in All)
            {
                // Skips entries whose Unity object is already destroyed but still in the list.
                if (!a) continue;
                Vector3 p = a.transform.position;
                float dx = p.x - column.x, dz = p.z - column.z;
                // Squared distances avoid a square root, and the edge counts as inside: with
                // radius 0.5, an avatar at dx 0.3, dz 0.4 gives 0.25, which is not greater than
                // 0.25, so it is kept.
                if (dx * dx + dz * dz > radius * radius) continue;
                // Both height bounds are exclusive, so an avatar exactly at yMin or yMax is
                // ignored.
                if (p.y <= yMin || p.y >= yMax) continue;
                return p.y;
            }
            return null;
        }
        private NetPlayer owner;
        private Transform visual;
        private Transform head;
        private Transform hatAnchor;
        private Transform glassesAnchor;
        private Transform antennae;
        private CharacterAnimator anim;
        private GameObject hatGo;
        private GameObject glassesGo;
        private Transform propeller;
        private TextMesh nameTag;
        /// <summary>
        /// Parallel to originalMats: index i in one must be the same renderer as index i in the
        /// other, because the cloak restore relies on it.
        /// </summary>
        private Renderer[] renderers;
        private Material[][] originalMats;
        private Material cloakMat;
        private MaterialPropertyBlock mpb;
        private LineRenderer beam;
        /// <summary>
        /// Frame-to-frame position, used to estimate walking speed because there is no rigidbody to
        /// read a velocity from.
        /// </summary>
        private Vector3 lastPos;
        private float speed;
        /// <summary>
        /// Cloak state last applied to the materials; LateUpdate swaps materials only when the
        /// replicated state differs from this.
        /// </summary>
        private bool cloakShown;

        /// <summary>
        /// Null means no gadget has been attached yet, which forces the first attach even when the
        /// replicated weapon value is empty.
        /// </summary>
        private string heldId;
        private FixedString32Bytes heldRaw;
        private Transform muzzle;
        /// <summary>
        /// Yaw from the previous frame, used to get the turn rate that becomes yawLead.
        /// </summary>
        private float lastYaw;
        private float yawLead;
        private LineRenderer laserLine; // propagated from the replicated LaserOn/LaserEnd
        private LineRenderer tracer;
        private Light muzzleLight;
        /// <summary>
        /// Counts down from 0.06 after a gunshot; the tracer and muzzle light stay visible while it
        /// is positive.
        /// </summary>
        private float flashTime;
        private float sparkTimer;
        private float laserHumTimer;
        private float swimBlend; // replicated-side swim (spawn, ghosts and beam players were walking)
        /// <summary>Team x-ray state machine; done here (not as a component looked up
        /// from scripts) so every avatar has it no matter how the scene was authored.</summary>
        public TeammateXray Xray { get; private set; }
        /// <summary>Test/telemetry: the muzzle we resolved, and what we drew from replication.</summary>
        public Vector3 MuzzlePoint => muzzle ? muzzle.position : transform.position + Vector3.up * 1.3f + transform.forward * 0.4f;
        /// <summary>
        /// Incremented per received gunshot and per drawn laser frame; nothing in this class resets
        /// them.
        /// </summary>
        public static int GunshotsSeen, LaserFramesSeen;

        /// <summary>
        /// Membership follows the enabled state, so disabled avatars drop out of RiderY. This also
        /// runs during AddComponent in Build, before owner is assigned.
        /// </summary>
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        public NetPlayer Owner => owner;

        /// <summary>Creates the avatar under the player's object and builds its body.</summary>
        public static RemoteAvatar Build(NetPlayer p)
        {
            var go = new GameObject("Avatar");
            go.transform.SetParent(p.transform, false);
            var ra = go.AddComponent<RemoteAvatar>();
            // The owner must be set before Construct, because Construct calls Refresh and
            // SpeakingIcon.Build, and both read it.
            ra.owner = p;
            ra.Construct();
            return ra;
        }

        /// <summary>
        /// Depth-first search returning the first hit. It matches the exact name or the name plus a
        /// dot suffix, so "Head" matches "Head.001" but not "HeadMesh".
        /// </summary>
        private static Transform Find(Transform t, string n)
        {
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t)
            {
                Transform r = Find(c, n);
                if (r) return r;
            }
            return null;
        }

        private void Construct()
        {
            // Same prefab the local player's body shows; a primitive stand-in when it's missing.
            var prefab = Resources.Load<GameObject>("Models/AlienPlayer");
            if (prefab)
            {
                visual = Instantiate(prefab, transform).transform;
                visual.name = "Visual";
            }
            else
            {
                visual = BuildFallback(transform);
            }
            // Only the visual is scaled; the root, collider and name tag heights below are in
            // unscaled units.
            visual.localScale = Vector3.one * ModelScale;
            Xray = TeammateXray.Build(gameObject, visual);
            head = Find(visual, "Head");
            // Falls back to the head when the model has no dedicated anchor. The head itself can
            // be null if no "Head" node exists.
            hatAnchor = Find(visual, "HatAnchor") ?? head;
            glassesAnchor = Find(visual, "GlassesAnchor") ?? head;
            antennae = Find(visual, "Antennae");
            anim = visual.gameObject.AddComponent<CharacterAnimator>();
            anim.visualRoot = visual;
            anim.Setup();
            // Puts the whole hierarchy on the player layer. Hats and glasses attached later get
            // the same layer in Refresh.
            Core.Layers.SetLayerRecursive(gameObject, Layers.Player);

            // replace the model's colliders with a single capsule
            var legacy = GetComponentsInChildren<Collider>();
            // The model's colliders are gathered before the capsule is added, so the new capsule
            // is never in this list.
            for (int i = 0; i < legacy.Length; i++) Destroy(legacy[i]);
            var col = gameObject.AddComponent<CapsuleCollider>();
            // Center 0.85 with height 1.7 spans from the root up to 1.7 units, with a 0.32 radius.
            col.center = new Vector3(0, 0.85f, 0); col.height = 1.7f; col.radius = 0.32f;

            // floating name above the head
            var tagGo = new GameObject("NameTag");
            tagGo.transform.SetParent(transform, false);
            // Sits at 2.15 above the root, under the speaking icon placed at 2.5.
            tagGo.transform.localPosition = new Vector3(0f, 2.15f, 0f);
            nameTag = tagGo.AddComponent<TextMesh>();
            nameTag.anchor = TextAnchor.MiddleCenter;
            nameTag.alignment = TextAlignment.Center;
            nameTag.characterSize = 0.035f;
            nameTag.fontSize = 64;
            var font = Resources.Load<Font>("Fonts/UIFontBold") ?? Resources.Load<Font>("Fonts/UIFont");
            if (font)
            {
                nameTag.font = font;
                // Uses the font's own material so the glyphs come from that font's atlas.
                tagGo.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            }

            SpeakingIcon.Build(transform, owner, 2.5f, Layers.Player);

            mpb = new MaterialPropertyBlock();
            // One material instance shared by every slot of every renderer while cloaked.
            cloakMat = MaterialLibrary.BeamInstance(new Color(0.5f, 1.2f, 1.5f, 0.35f), 40f, 0.6f, 0.8f);
            cloakMat.SetFloat("_VerticalFade", 0f);

            // beam visual: cosmetic LineRenderer from the muzzle to the entity
            // named by the replicated BeamTargetId
            beam = gameObject.AddComponent<LineRenderer>();
            // Ten points give the beam enough segments to trace the arc computed in LateUpdate.
            beam.positionCount = 10;
            beam.widthCurve = new AnimationCurve(new Keyframe(0, 0.05f), new Keyframe(1, 0.4f));
            var bm = MaterialLibrary.BeamInstance(new Color(0.4f, 2f, 0.9f, 0.55f), 6f, -3f, 1f);
            bm.SetFloat("_UVAxis", 1f); bm.SetFloat("_VerticalFade", 0f);
            beam.sharedMaterial = bm;
            beam.enabled = false;

            // Runs last because it needs the name tag, anchors and Xray already built. Seeding
            // lastPos afterwards keeps the first frame's speed from measuring a jump from the
            // origin.
            Refresh();
            lastPos = transform.position;
        }

        /// <summary>
        /// Re-applies every replicated cosmetic. It can be called again after a profile change
        /// because it destroys the previous hat and glasses first.
        /// </summary>
        public void Refresh()
        {
            if (!owner) return;
            nameTag.text = owner.PlayerName.Value.ToString();
            // Tints the tag 40% toward white: a pure green skin (0,1,0) gives (0.4,1,0.4).
            nameTag.color = Color.Lerp(owner.SkinColor.Value, Color.white, 0.4f);
            CosmeticDresser.Dress(visual, owner.SkinColor.Value, owner.Outfit.Value.ToString(), owner.Face.Value.ToString(), Layers.Player);
            // Collected after dressing, including inactive children. Xray ghost renderers are
            // excluded so the cloak swap never touches their materials.
            renderers = System.Array.FindAll(
                visual.GetComponentsInChildren<Renderer>(true), r => !TeammateXray.IsGhost(r));
            if (Xray) Xray.MarkDirty(); // new body, new ghost
            // Snapshot of each renderer's materials, taken before any cloak swap so there is
            // something to restore.
            originalMats = new Material[renderers.Length][];
            for (int i = 0; i < renderers.Length; i++) originalMats[i] = renderers[i].sharedMaterials;

            if (hatGo) Destroy(hatGo);
            if (glassesGo) Destroy(glassesGo);
            propeller = null;
            var hat = owner.Hat.Value.ToString();
            var glasses = owner.Glasses.Value.ToString();
            hatGo = Cosmetics.Attach("Hat_" + hat, hatAnchor);
            glassesGo = Cosmetics.Attach("Glasses_" + glasses, glassesAnchor);
            if (hatGo) propeller = Find(hatGo.transform, "Propeller");
            // Antennae stay visible when there is no hat or when the chosen hat keeps them.
            if (antennae) antennae.gameObject.SetActive(hatGo == null || Cosmetics.KeepsAntennae(hat));
            if (hatGo) Layers.SetLayerRecursive(hatGo, Layers.Player);
            if (glassesGo) Layers.SetLayerRecursive(glassesGo, Layers.Player);
            // Resetting this forces the next LateUpdate to reapply the cloak to the freshly
            // collected renderers if the owner is cloaked.
            cloakShown = false;
        }

        private void LateUpdate()
        {
            if (!owner) return;
            // The floor prevents division by zero in the speed and turn-rate calculations.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 d = transform.position - lastPos; d.y = 0;
            // Horizontal speed only, since d.y was zeroed. Moving 0.1 in a 0.02 s frame reads 5
            // units/s, and with a lerp factor of 0.2 a speed of 0 rises to 1.0 that frame.
            speed = Mathf.Lerp(speed, d.magnitude / dt, dt * 10f);
            lastPos = transform.position;
            anim.Speed = speed;
            anim.Pose = owner.Crouching.Value ? CharPose.Crouch : CharPose.Idle;
            // The count check skips the submerged query when no water volumes exist. The sample
            // point is 1 unit above the root.
            bool submerged = Missions.Dungeon.WaterVolume.All.Count > 0
                             && Missions.Dungeon.WaterVolume.Submerged(transform.position + Vector3.up);
            // Moves at 3 per second, so a full switch between walking and swimming takes about a
            // third of a second.
            swimBlend = Mathf.MoveTowards(swimBlend, submerged ? 1f : 0f, dt * 3f);
            anim.SwimBlend = swimBlend;
            // Once mostly swimming, a replicated crouch is overridden.
            if (swimBlend > 0.5f) anim.Pose = CharPose.Idle;

            FixedString32Bytes wid = owner.Weapon.Value;
            // Compares the fixed string directly so the string conversion and gadget attach happen
            // only when the weapon changes.
            if (heldId == null || !wid.Equals(heldRaw))
            {
                heldRaw = wid;
                string w = wid.ToString();
                heldId = w;
                muzzle = HeldGadget.Attach(visual, w, Layers.Player);
            }
            anim.AimRight = muzzle && !owner.Cloaked.Value;

            // Look direction (pitch) and body lead (yaw, from the turn rate).
            float yaw = transform.eulerAngles.y, yawRate = Mathf.DeltaAngle(lastYaw, yaw) / dt;
            lastYaw = yaw;
            // At 200 deg/s the target is 24 degrees; at 400 deg/s it would be 48, clamped to 35.
            // The result is then eased at dt*6.
            yawLead = Mathf.Lerp(yawLead, Mathf.Clamp(yawRate * 0.12f, -35f, 35f), dt * 6f);
            // Damped and clamped: a replicated pitch of 80 becomes 64, then 55.
            anim.LookPitch = Mathf.Clamp(owner.Pitch.Value * 0.8f, -55f, 55f);
            anim.LookYaw = yawLead;
            // Hides the object holding the muzzle while cloaked.
            if (muzzle) muzzle.parent.gameObject.SetActive(!owner.Cloaked.Value);

            bool cloaked = owner.Cloaked.Value;
            // Materials are swapped only on transitions. Each renderer gets a new array of the
            // same length filled with the cloak material.
            if (cloaked != cloakShown)
            {
                cloakShown = cloaked;
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i])
                    {
                        if (cloaked)
                        {
                            var ghost = new Material[renderers[i].sharedMaterials.Length];
                            for (int m = 0; m < ghost.Length; m++) ghost[m] = cloakMat;
                            renderers[i].sharedMaterials = ghost;
                        }
                        else
                        {
                            renderers[i].sharedMaterials = originalMats[i];
                        }
                    }
                }
                nameTag.gameObject.SetActive(!cloaked);
                if (hatGo) hatGo.SetActive(!cloaked);
                if (glassesGo) glassesGo.SetActive(!cloaked);
            }
            // Runs after the cloak update so the laser sees the current cloak state.
            UpdateShotFx(dt);
            // 720 degrees per second is two turns per second.
            if (propeller) propeller.Rotate(0f, 720f * Time.deltaTime, 0f, Space.Self);

            // name tag faces the local camera
            var cam = Camera.main;
            if (cam && nameTag)
                nameTag.transform.rotation = Quaternion.LookRotation(nameTag.transform.position - cam.transform.position);

            // beam toward the replicated beam target (cosmetic)
            var tgt = NetEntity.Get(owner.BeamTargetId.Value);
            // Needs both a found entity and a non-negative id.
            beam.enabled = tgt != null && owner.BeamTargetId.Value >= 0;
            if (beam.enabled)
            {
                // Without a muzzle, the beam starts right of, above and in front of the root.
                Vector3 from = muzzle ? muzzle.position : transform.position + transform.right * 0.3f + Vector3.up * 1.1f + transform.forward * 0.4f;
                Vector3 to = tgt.transform.position + Vector3.up * 0.4f;
                for (int i = 0; i < beam.positionCount; i++)
                {
                    float t = i / (float)(beam.positionCount - 1);
                    // Straight line plus a sine lift that is zero at both ends. With 10 points the
                    // two middle samples (t 4/9 and 5/9) rise about 0.197.
                    beam.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.2f);
                }
            }
        }

        // ---------- replicated weapon presentation (the cosmetic view of the host's hit) ----------

        private void EnsureShotFx()
        {
            // The tracer's existence stands for all three effects, so creation happens only once.
            if (tracer) return;
            // Tracer, laser and muzzle light bound to the avatar, created the first time they're needed.
            // Additive glow so a short-lived remote tracer stays readable against the bright/dark sky.
            tracer = NewLine("RemoteTracer", new Color(3f, 2.4f, 1.2f, 1f), 0.025f);
            laserLine = NewLine("RemoteLaser", new Color(3f, 0.6f, 0.4f, 1f), 0.06f);
            // Parented to the avatar with intensity 0, so it is dark until a gunshot sets
            // flashTime.
            muzzleLight = new GameObject("RemoteMuzzleLight").AddComponent<Light>();
            muzzleLight.transform.SetParent(transform, false);
            muzzleLight.type = LightType.Point; muzzleLight.range = 5f;
            muzzleLight.color = new Color(1f, 0.8f, 0.4f); muzzleLight.intensity = 0f;
        }

        private LineRenderer NewLine(string name, Color c, float width)
        {
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // World-space two-point lines; their endpoints are rewritten each time they are shown.
            lr.positionCount = 2; lr.widthMultiplier = width; lr.useWorldSpace = true;
            var m = MaterialLibrary.BeamInstance(c, 1f, 0f, 2f); // hyper-bright additive, reads on dark stone and blue sky alike
            m.SetFloat("_VerticalFade", 0f); m.SetFloat("_BandSharpness", 0f);
            lr.sharedMaterial = m; lr.enabled = false;
            return lr;
        }

        private void UpdateShotFx(float dt)
        {
            // Stays idle until the laser first turns on or a gunshot has created the effects.
            if (!tracer && !owner.LaserOn.Value) return; // nothing ever propagated to this peer — leave it costless
            EnsureShotFx();
            if (flashTime > 0f)
            {
                flashTime -= dt;
                // Fades linearly from 6 to 0 over 0.06 s: with 0.03 s left, intensity is 3.
                muzzleLight.intensity = Mathf.Max(0f, flashTime / 0.06f) * 6f;
                if (flashTime <= 0f) { tracer.enabled = false; muzzleLight.intensity = 0f; }
            }
            // A cloaked player's laser is hidden even while the replicated LaserOn stays true.
            bool on = owner.LaserOn.Value && !owner.Cloaked.Value;
            laserLine.enabled = on;
            if (!on) return;
            LaserFramesSeen++;
            Vector3 from = MuzzlePoint, end = owner.LaserEnd.Value;
            laserLine.SetPosition(0, from); laserLine.SetPosition(1, end);
            // Flickers the width between 0.045 and 0.075.
            laserLine.widthMultiplier = 0.06f + Mathf.Sin(Time.time * 60f) * 0.015f;
            sparkTimer -= dt;
            // At most one burst of 3 sparks every 0.05 s, about 20 per second, directed back
            // toward the muzzle.
            if (sparkTimer <= 0f)
            {
                sparkTimer = 0.05f;
                ImpactSparks.Emit(end, (from - end).normalized, 3, new Color(1f, 0.35f, 0.25f));
            }
            laserHumTimer -= dt;
            if (laserHumTimer <= 0f)
            {
                // The hum replays every 0.35 s while the laser stays on.
                laserHumTimer = 0.35f;
                Audio.AudioManager.PlayLocal("zap", from, 0.35f, 30f); // his zap, heard by the viewer
            }
        }

        /// <summary>Tracer + spark burst + metal ping of HIS shot, fanned out from HIS muzzle by every peer alike.</summary>
        public void PlayGunshot(Vector3 end, bool hitPerson)
        {
            GunshotsSeen++;
            // Works even if the laser never fired, since it creates the effects on demand.
            // UpdateShotFx then counts flashTime down and hides the tracer when it ends.
            EnsureShotFx();
            Vector3 muzzlePt = MuzzlePoint;
            tracer.SetPosition(0, muzzlePt); tracer.SetPosition(1, end);
            tracer.enabled = true;
            muzzleLight.transform.position = muzzlePt;
            flashTime = 0.06f;
            Audio.AudioManager.PlayLocal("impact_metal", muzzlePt, 0.9f, 30f);
            // A hit on a person emits 2 sparks instead of 4.
            ImpactSparks.Emit(end, (muzzlePt - end).normalized, hitPerson ? 2 : 4, new Color(1f, 0.82f, 0.45f));
        }

        /// <summary>
        /// Uses the node names Find looks for (Head, HatAnchor, GlassesAnchor). It has no Antennae
        /// node, so antennae stays null with this body.
        /// </summary>
        private static Transform BuildFallback(Transform parent)
        {
            var root = new GameObject("Visual").transform;
            root.SetParent(parent, false);
            var skin = new Color(0.45f, 0.9f, 0.35f);
            var suit = new Color(0.35f, 0.25f, 0.6f);
            var hips = new GameObject("Hips").transform; hips.SetParent(root, false); hips.localPosition = new Vector3(0, 0.72f, 0);
            var torso = new GameObject("Torso").transform; torso.SetParent(hips, false);
            torso.localPosition = new Vector3(0, 0.06f, 0);
            MaterialLibrary.Prim(PrimitiveType.Capsule, "Body", torso, new Vector3(0, 0.25f, 0), new Vector3(0.5f, 0.32f, 0.38f), suit, false, 0.012f);
            var headT = new GameObject("Head").transform; headT.SetParent(torso, false);
            headT.localPosition = new Vector3(0, 0.56f, 0);
            MaterialLibrary.Prim(PrimitiveType.Sphere, "HeadMesh", headT, new Vector3(0, 0.24f, 0), new Vector3(0.52f, 0.5f, 0.5f), skin, false, 0.012f);
            var hatT = new GameObject("HatAnchor").transform; hatT.SetParent(headT, false); hatT.localPosition = new Vector3(0, 0.4f, -0.02f);
            var glT = new GameObject("GlassesAnchor").transform; glT.SetParent(headT, false); glT.localPosition = new Vector3(0, 0.24f, 0.24f);
            // s is -1 for the left limbs and +1 for the right, mirroring their x offsets.
            foreach (int s in new[] { -1, 1 })
            {
                string side = s < 0 ? "L" : "R";
                var up = new GameObject("LegUpper_" + side).transform; up.SetParent(hips, false);
                up.localPosition = new Vector3(0.1f * s, -0.02f, 0);
                MaterialLibrary.Prim(PrimitiveType.Capsule, "M", up, new Vector3(0, -0.17f, 0), new Vector3(0.15f, 0.19f, 0.15f), suit, false, 0.012f);
                var lo = new GameObject("LegLower_" + side).transform; lo.SetParent(up, false); lo.localPosition = new Vector3(0, -0.34f, 0);
                MaterialLibrary.Prim(PrimitiveType.Capsule, "M", lo, new Vector3(0, -0.17f, 0), new Vector3(0.14f, 0.19f, 0.14f), suit, false, 0.012f);
                var au = new GameObject("ArmUpper_" + side).transform; au.SetParent(torso, false);
                au.localPosition = new Vector3(0.25f * s, 0.46f, 0);
                MaterialLibrary.Prim(PrimitiveType.Capsule, "M", au, new Vector3(0, -0.13f, 0), new Vector3(0.11f, 0.15f, 0.11f), suit, false, 0.012f);
                var al = new GameObject("ArmLower_" + side).transform; al.SetParent(au, false); al.localPosition = new Vector3(0, -0.27f, 0);
                MaterialLibrary.Prim(PrimitiveType.Capsule, "M", al, new Vector3(0, -0.13f, 0), new Vector3(0.1f, 0.14f, 0.1f), skin, false, 0.012f);
            }
            return root;
        }
    }

    /// <summary>Little microphone that appears over a teammate's head while he talks — a panel on Discord
    /// lights his avatar when he talks, but an alien running around can't be watching a Discord panel, so the speaker
    /// gets one here too. Built from primitives (no bought model): a capsule head, a dark grille and a small stem,
    /// in the game's own small-head-cartoon language, with two tiny pulses curving out to the sides while he's live.</summary>
    public class SpeakingIcon : MonoBehaviour
    {
        private NetPlayer owner;     // the avatar we belong to
        private Transform icon;      // the mic itself
        private Transform[] waves;   // two spreading arcs around it
        /// <summary>
        /// Eased visibility, driven toward 1 while the owner speaks and toward 0 otherwise.
        /// </summary>
        private float show;          // 0..1 eased toward VoiceChat.IsSpeaking(owner)
        /// <summary>
        /// Free-running time accumulator for the wobble, bob and wave sweeps.
        /// </summary>
        private float phase;

        public static SpeakingIcon Build(Transform parent, NetPlayer owner, float height, int layer)
        {
            var go = new GameObject("SpeakingIcon");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, height, 0);
            var s = go.AddComponent<SpeakingIcon>();
            // The owner is set before Create, so LateUpdate never runs without it having been
            // assigned.
            s.owner = owner;
            s.Create(layer);
            return s;
        }

        private void Create(int layer)
        {
            // The head material is reused for the stem, base and wave bars.
            var head = MaterialLibrary.Toon(new Color(0.55f, 1f, 0.6f), 0.008f, new Color(0.4f, 1.6f, 0.6f));
            var grille = MaterialLibrary.Toon(new Color(0.15f, 0.2f, 0.18f), 0.006f);
            icon = new GameObject("Mic").transform;
            icon.SetParent(transform, false);
            Part(PrimitiveType.Capsule, "Head", new Vector3(0, 0.07f, 0), new Vector3(0.09f, 0.075f, 0.09f), head);
            Part(PrimitiveType.Cylinder, "Grille", new Vector3(0, 0.07f, 0), new Vector3(0.095f, 0.004f, 0.095f), grille);
            Part(PrimitiveType.Cylinder, "Stem", new Vector3(0, -0.035f, 0), new Vector3(0.018f, 0.03f, 0.018f), head);
            Part(PrimitiveType.Cylinder, "Base", new Vector3(0, -0.065f, 0), new Vector3(0.08f, 0.006f, 0.08f), head);
            waves = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                var arc = new GameObject("Wave" + i).transform;
                arc.SetParent(icon, false);
                foreach (float x in new[] { -1f, 1f })
                {
                    var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Destroy(bar.GetComponent<Collider>());
                    bar.transform.SetParent(arc, false);
                    // Inner bars sit at ±0.09 and are 0.05 tall; outer bars sit at ±0.135 and are
                    // 0.08 tall.
                    bar.transform.localPosition = new Vector3(x * (0.09f + i * 0.045f), 0.06f, 0);
                    bar.transform.localScale = new Vector3(0.012f, 0.05f + i * 0.03f, 0.012f);
                    bar.GetComponent<Renderer>().sharedMaterial = head;
                }
                waves[i] = arc;
            }
            // Applied after all parts exist so each one inherits the layer.
            Layers.SetLayerRecursive(gameObject, layer);
            // Starts at zero scale, so nothing shows until speech is detected.
            icon.localScale = Vector3.zero;
        }

        private void Part(PrimitiveType type, string name, Vector3 pos, Vector3 scale, Material m)
        {
            var p = GameObject.CreatePrimitive(type);
            p.name = name;
            Destroy(p.GetComponent<Collider>());
            p.transform.SetParent(icon, false);
            p.transform.localPosition = pos;
            p.transform.localScale = scale;
            var r = p.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void LateUpdate()
        {
            // False when the owner is missing, cloaked or not speaking under that player name.
            bool target = owner && !owner.Cloaked.Value && VoiceChat.IsSpeaking(owner.PlayerName.Value.ToString());
            // At 6 per second, a full fade in or out takes about 0.17 s.
            show = Mathf.MoveTowards(show, target ? 1f : 0f, Time.deltaTime * 6f);
            phase += Time.deltaTime * 9f;
            // Smoothstep eases the pop, and a ±6% sine wobble pulses it while visible.
            float pop = show > 0f ? Mathf.SmoothStep(0, 1, show) * (1f + Mathf.Sin(phase) * 0.06f) : 0f;
            icon.localScale = Vector3.one * pop * 1.6f;
            icon.localPosition = new Vector3(0, Mathf.Sin(phase * 0.4f) * 0.02f, 0);
            for (int i = 0; i < waves.Length; i++)
            {
                // The offset puts the two waves half a cycle apart. One cycle lasts about 0.44 s,
                // since phase*0.25 advances 2.25 per second.
                float t = Mathf.Repeat(phase * 0.25f - i * 0.5f, 1f); // each wave sweeps out, then resets
                waves[i].localScale = new Vector3(0.8f + t * 0.5f, 1f, 1f);
                // Each wave is hidden during the last 20% of its sweep, before it resets.
                waves[i].gameObject.SetActive(t < 0.8f);
            }
            var cam = Camera.main; // face the player's camera, same as the name tag under it
            // Rotates only while visible, so hidden icons skip the camera lookup.
            if (cam && show > 0f) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }
}
