/*
 * Drives a dressed alien character that walks around an orbit point on the navmesh and aims its
 * held gadget at a target point supplied by callbacks. Spawn sets the orbit and a per-crewmate
 * seed, Build creates the model, name tag and beam, and registers the object as an extra boss
 * target until it is destroyed. Each Update advances the orbit, picks a goal, moves the feet along
 * a navmesh path with Walk, adds hops, turns the body and head, then UseGadget draws the beam or
 * fires stun bolts. The effects reach the game only through the dealDamage, onStun and onBeam
 * callbacks.
 */
using System;
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Boss;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.AI;

namespace AlienGame.Core
{
    /// <summary>
    /// Cutscene crewmate that walks on the navmesh around an orbit point (or toward its target),
    /// opens doors in its way, and fires its held gadget (laser, stun or tractor) at a target it
    /// can see.
    /// </summary>
    public class VideoCrewmate : MonoBehaviour
    {
        public struct Look { public string name, hat, glasses, outfit, face; public int skin; }

        public bool armed = true;
        /// <summary>
        /// Used only when target is null; a Vector3 here always counts as a target, whereas target
        /// can return null for none.
        /// </summary>
        public Func<Vector3> aimPoint;       // fallback WORLD point to aim at
        /// <summary>The WORLD point the crewmate engages; takes precedence over aimPoint.</summary>
        public Func<Vector3?> target;
        /// <summary>Which gadget to use on the target ("laser" / "stun" / "tractor").</summary>
        public Func<string> gadget;
        /// <summary>
        /// When set, the orbit centre eases toward this point each frame and the orbit radius goal
        /// shrinks to 3–7 instead of 13–24.
        /// </summary>
        public Func<Vector3> follow;
        /// <summary>
        /// Called every frame a laser beam is on target, with the frame's delta time, so the
        /// receiver can scale damage by time.
        /// </summary>
        public Action<float> dealDamage;
        public Action<VideoCrewmate> onStun;         // a stun bolt was fired
        /// <summary>
        /// Called with the frame's delta time each frame the tractor beam is engaged.
        /// </summary>
        public Action<VideoCrewmate, float> onBeam;
        public Vector3 orbitCentre;          // centre of the orbit walk
        public float orbitRadius = 18f;

        Transform visual, muzzle;
        CharacterAnimator anim;
        TextMesh nameTag;
        LineRenderer beam;
        /// <summary>
        /// angle is the orbit angle in radians, angVel its smoothed rate, dirFlip the time of the
        /// next direction change, seed offsets noise and sines so crewmates differ, nextBolt the
        /// earliest time for the next stun bolt, and speed the smoothed ground speed fed to the
        /// animator.
        /// </summary>
        float angle, angVel, dirFlip, radiusGoal, seed, nextBolt, speed;
        Vector3 lastPos;

        public static VideoCrewmate Spawn(Look look, Vector3 centre, float startAngle, float radius, int seedN)
        {
            var go = new GameObject("Crew_" + look.name);
            var c = go.AddComponent<VideoCrewmate>();
            c.orbitCentre = centre; c.angle = startAngle; c.orbitRadius = c.radiusGoal = radius;
            // Even seed numbers orbit one way and odd ones the other, so neighbouring crewmates
            // start in opposite directions.
            c.seed = seedN * 13.7f; c.dir = seedN % 2 == 0 ? 1 : -1;
            c.Build(look);
            // The start position is the orbit point for the start angle, grounded on the navmesh
            // or floor.
            go.transform.position = c.GroundAt(c.OrbitPos());
            c.lastPos = go.transform.position;
            // Register as an extra target for the boss.
            BossArena.ExtraTargets.Add(go.transform);
            return c;
        }
        /// <summary>
        /// Removes the transform from the boss target list that Spawn added it to.
        /// </summary>
        void OnDestroy() => BossArena.ExtraTargets.Remove(transform);

        void Build(Look look)
        {
            var prefab = Resources.Load<GameObject>("Models/AlienPlayer");
            visual = Instantiate(prefab, transform).transform; visual.name = "Visual";
            visual.localScale = Vector3.one * 0.93f;
            // Colliders of the model are removed so the visual does not collide or block raycasts.
            foreach (var c in visual.GetComponentsInChildren<Collider>()) Destroy(c);
            // The skin index is clamped, so an out-of-range value picks the first or last skin
            // colour instead of throwing.
            var skin = Cosmetics.SkinColors[Mathf.Clamp(look.skin, 0, Cosmetics.SkinColors.Length - 1)].Item2;
            CosmeticDresser.Dress(visual, skin, look.outfit, look.face, Layers.Player);
            var head = Find(visual, "Head");
            var hatGo = string.IsNullOrEmpty(look.hat) ? null : Cosmetics.Attach("Hat_" + look.hat, Find(visual, "HatAnchor") ?? head);
            if (!string.IsNullOrEmpty(look.glasses)) Cosmetics.Attach("Glasses_" + look.glasses, Find(visual, "GlassesAnchor") ?? head);
            var ant = Find(visual, "Antennae");
            // The antennae are hidden only when a hat was attached and that hat does not keep
            // them.
            if (ant && hatGo && !Cosmetics.KeepsAntennae(look.hat)) ant.gameObject.SetActive(false);

            // Walk cycle.
            anim = visual.gameObject.AddComponent<CharacterAnimator>();
            anim.visualRoot = visual; anim.Setup();
            // At this point the beam does not exist yet, so Hold only attaches the gadget and
            // leaves the beam unstyled; UseGadget notices the missing material and restyles it on
            // the first frame.
            Hold("laser");

            Layers.SetLayerRecursive(gameObject, Layers.Player);
            var tagGo = new GameObject("NameTag");
            tagGo.transform.SetParent(transform, false);
            tagGo.transform.localPosition = new Vector3(0, 2.15f, 0);
            nameTag = tagGo.AddComponent<TextMesh>();
            nameTag.text = look.name; nameTag.anchor = TextAnchor.MiddleCenter;
            nameTag.alignment = TextAlignment.Center; nameTag.characterSize = 0.035f; nameTag.fontSize = 64;
            nameTag.color = Color.Lerp(skin, Color.white, 0.4f);
            // The bold font is preferred, then the regular one; if neither loads, the TextMesh
            // keeps its default font and material.
            var tf = Resources.Load<Font>("Fonts/UIFontBold") ?? Resources.Load<Font>("Fonts/UIFont");
            if (tf) { nameTag.font = tf; tagGo.GetComponent<MeshRenderer>().sharedMaterial = tf.material; }

            beam = gameObject.AddComponent<LineRenderer>();
            beam.positionCount = 12; beam.enabled = false;
            // Random first times spread the first hop, firing burst and glance, so crewmates
            // spawned together do not act in step.
            nextHop = Time.time + UnityEngine.Random.Range(2f, 5f);
            restUntil = Time.time + UnityEngine.Random.Range(0.5f, 2f);
            nextGlance = Time.time + UnityEngine.Random.Range(1f, 4f);
        }

        // Swaps the held gadget and restyles the beam to match it.
        string heldGadget = "";
        void Hold(string id)
        {
            // Returns early when the gadget is unchanged, so the gadget model and beam material
            // are rebuilt only when the id changes.
            if (heldGadget == id) return;
            heldGadget = id;
            muzzle = HeldGadget.Attach(visual, id, Layers.Player);
            if (!beam) return;
            // Any id other than "tractor" gets the red bolt style with a constant 0.09 width; the
            // tractor gets a green band beam that widens from 0.05 at the muzzle to 0.45 at the
            // target.
            var tractor = id == "tractor";
            var mat = MaterialLibrary.BeamInstance(tractor
                ? new Color(0.4f, 2f, 0.9f, 0.55f) : new Color(3f, 0.6f, 0.4f, 0.9f),
                tractor ? HoloFX.BandBeam : HoloFX.Bolt, tractor ? -3f : 0f, tractor ? 1f : 2f);
            mat.SetFloat("_VerticalFade", 0f);
            if (!tractor) mat.SetFloat("_BandSharpness", 0f); else mat.SetFloat("_UVAxis", 1f);
            beam.sharedMaterial = mat;
            beam.widthCurve = tractor
                ? new AnimationCurve(new Keyframe(0f, 0.05f), new Keyframe(1f, 0.45f))
                : AnimationCurve.Constant(0f, 1f, 0.09f);
        }

        /// <summary>
        /// Depth-first search that matches the exact name or the name followed by a dot suffix, so
        /// looking for "Head" also finds "Head.001"; returns null when nothing matches.
        /// </summary>
        Transform Find(Transform t, string n)
        {
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t) { var r = Find(c, n); if (r) return r; }
            return null;
        }

        /// <summary>
        /// Angle 0 gives the point orbitRadius units along +Z from the centre, and the angle grows
        /// toward +X.
        /// </summary>
        Vector3 OrbitPos() => orbitCentre + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * orbitRadius;

        // Snap to the navmesh when it is close in height; while following, keep the last feet
        // position; otherwise drop onto the floor below.
        Vector3 GroundAt(Vector3 p)
        {
            // A navmesh point within 3 units counts only if its height differs by less than 1.2,
            // so a floor above or below is not picked.
            if (NavMesh.SamplePosition(p, out var h, 3f, NavMesh.AllAreas)
                && Mathf.Abs(h.position.y - p.y) < 1.2f) return h.position;
            // The whole current feet position is returned, not just its height, so in follow mode
            // an off-navmesh point becomes a goal where the crewmate already stands.
            if (follow != null)
                return feetSet ? feet : transform.position;
            // Casts down from 20 units above the point over 60 units, so it finds floors down to
            // 40 units below it; if nothing is hit, the point is returned unchanged.
            if (Physics.Raycast(p + Vector3.up * 20, Vector3.down, out var r, 60f, FloorMask, QueryTriggerInteraction.Ignore))
                p.y = r.point.y;
            return p;
        }
        // Every layer except 8, 9 and 12.
        const int FloorMask = ~((1 << Layers.Player) | (1 << Layers.NPC) | (1 << Layers.Trigger));
        // Every layer except 2 and 8–14.
        static int WallMask => ~0x7F04;

        /// <summary>
        /// True when nothing on the wall layers, triggers excluded, lies between the muzzle (or
        /// chest height without one) and the point.
        /// </summary>
        bool LineOfSight(Vector3 p) =>
            !Physics.Linecast(muzzle ? muzzle.position : transform.position + Vector3.up * 1.3f, p, WallMask, QueryTriggerInteraction.Ignore);

        // Moves the feet along a navmesh path toward the goal, pausing to open doors on the way.
        Vector3 feet; bool feetSet; int corner; float repath;
        float doorPause;
        Missions.Endless.EndlessDoor doorAhead;
        Vector3 Walk(Vector3 goal, float dt)
        {
            // The feet start from the transform the first time, and after that are tracked apart
            // from the transform so hops do not change the path.
            if (!feetSet) { feet = transform.position; feetSet = true; }
            // While a door pause runs, the feet stay put and no repath or door check happens.
            if (doorPause > 0f) { doorPause -= dt; return feet; }
            if (Time.time >= repath)
            {
                repath = Time.time + 0.35f;
                // The path is recomputed at most every 0.35 seconds; if the feet are off the
                // navmesh or no path is found, the goal itself becomes the only corner and the
                // crewmate heads straight for it.
                if (NavMesh.SamplePosition(feet, out var start, 2f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(start.position, goal, NavMesh.AllAreas, path)
                    && path.corners.Length != 0)
                { corners = path.corners; corner = 0; }
                else
                { corners = new[] { goal }; corner = 0; }
            }
            if (corners.Length == 0) return feet;
            var to = corners[Mathf.Min(corner, corners.Length - 1)] - feet;
            // Moves on to the next corner once within 0.3 units, but never past the last one,
            // which is the goal.
            if (to.magnitude < 0.3f && corner < corners.Length - 1) { corner++; to = corners[corner] - feet; }
            doorAhead = null;
            if (to.sqrMagnitude > 0.01f)
                foreach (var d in FindObjectsByType<Missions.Endless.EndlessDoor>(FindObjectsSortMode.None))
                {
                    if (!d || d.IsOpen) continue;
                    var toDoor = d.transform.position - feet; toDoor.y = 0f;
                    // A closed door counts as ahead when it is less than 2.4 units away on the
                    // flat and the dot product of the two directions is above 0.2, roughly within
                    // 78 degrees of the walking direction.
                    if (toDoor.magnitude < 2.4f && Vector3.Dot(toDoor.normalized, to.normalized) > 0.2f)
                    { doorAhead = d; break; }
                }
            if (doorAhead)
            {
                // Only the server opens the door; other peers still pause 0.7 seconds and glance
                // at it for 0.9 seconds.
                if (Net.Net.IsServer) doorAhead.OpenServer();
                doorPause = 0.7f;
                glanceAt = doorAhead.transform.position + Vector3.up * 1.4f;
                glanceUntil = Time.time + 0.9f;
                return feet;
            }
            float remain = (goal - feet).magnitude;
            // For example, a goal 10 units away gives 6.4 units per second, and at a 0.02 second
            // frame the step is clamped to 0.128 units.
            float speed = remain > 9f ? 6.4f : remain > 2f ? 4.2f : 2f;   // faster when far, slow near the goal
            var step = Vector3.ClampMagnitude(to, speed * dt);
            // Stop at the navmesh edge rather than stepping off it.
            if (NavMesh.Raycast(feet, feet + step, out var hit, NavMesh.AllAreas)) step = hit.position - feet;
            feet += step;
            return feet;
        }

        /// <summary>Idle gaze: occasional quick glances at the player or a random point around,
        /// otherwise a slow sweeping head scan.</summary>
        Vector3 glanceAt; float glanceUntil, nextGlance, scanYaw;
        Vector3 IdleLook(Vector3 moveDir)
        {
            float t = Time.time;
            if (t > nextGlance)
            {
                // Each glance starts 2.5–6 seconds after the previous one and lasts 0.8–1.8
                // seconds.
                nextGlance = t + UnityEngine.Random.Range(2.5f, 6f);
                glanceUntil = t + UnityEngine.Random.Range(0.8f, 1.8f);
                var pc = PlayerController.Instance;
                // There is a 60 percent chance to look at the player's head height when a player
                // exists; otherwise it picks a point 8 units out within 120 degrees of forward,
                // 0.5–3 units up.
                glanceAt = pc && UnityEngine.Random.value < 0.6f
                    ? pc.transform.position + Vector3.up * 1.4f
                    : transform.position + Quaternion.Euler(0, UnityEngine.Random.Range(-120f, 120f), 0) * transform.forward * 8f
                      + Vector3.up * UnityEngine.Random.Range(0.5f, 3f);
            }
            if (t < glanceUntil) return glanceAt;
            // Sweeping scan; narrower while walking.
            scanYaw = Mathf.Sin(t * 0.45f + seed) * 55f + Mathf.Sin(t * 1.3f + seed * 2f) * 15f;
            var fwd = moveDir.sqrMagnitude > 0.02f ? moveDir.normalized : transform.forward;
            return transform.position + Quaternion.Euler(0, scanYaw * (moveDir.sqrMagnitude > 0.02f ? 0.35f : 1f), 0) * fwd * 8f
                   + Vector3.up * (1.3f + Mathf.Sin(t * 0.7f + seed) * 0.6f);
        }

        void Update()
        {
            float dt = Time.deltaTime, now = Time.time;
            if (follow != null) orbitCentre = Vector3.Lerp(orbitCentre, follow(), dt * 2.5f);
            // Now and then reverse the orbit direction and pick a new radius.
            if (now > dirFlip)
            {
                // Each flip check reverses the direction with a 75 percent chance, so the crewmate
                // sometimes keeps its direction.
                dir = UnityEngine.Random.value < 0.75f ? -dir : dir;
                dirFlip = now + UnityEngine.Random.Range(1.2f, 3.2f);
                radiusGoal = follow != null ? UnityEngine.Random.Range(3f, 7f) : UnityEngine.Random.Range(13f, 24f);
            }
            // Angular rate is a linear pace of 2.6–5.2 divided by the radius; for example noise
            // 0.5 and radius 18 give 3.9 / 18, about 0.22 radians per second, and radii below 6
            // are treated as 6.
            float orbitRate = dir * Mathf.Lerp(2.6f, 5.2f, Mathf.PerlinNoise(seed, now * 0.3f)) / Mathf.Max(6f, orbitRadius);
            // Angular velocity and radius change at limited rates, so a direction flip slows,
            // stops and reverses instead of snapping.
            angVel = Mathf.MoveTowards(angVel, orbitRate, dt * 0.6f); angle += angVel * dt;
            orbitRadius = Mathf.MoveTowards(orbitRadius, radiusGoal, dt * 1.8f);
            // target wins when set; with neither callback set there is no target, and the crewmate
            // walks its orbit with the laser.
            var targetPoint = target != null ? target() : aimPoint?.Invoke();
            // Only engage a target in line of sight; an armed crewmate walks toward one it can't see.
            bool see          = targetPoint.HasValue && LineOfSight(targetPoint.Value);
            // An armed crewmate that cannot see its target walks toward the target's ground point;
            // in every other case it walks to its orbit point.
            Vector3 look      = targetPoint != null && !see && armed
                ? GroundAt(targetPoint.Value) : GroundAt(OrbitPos());
            var pos           = Walk(look, dt);
            // Any gadget name other than "stun" or "tractor" is treated as the laser, as is having
            // no target or being unarmed.
            string g          = armed && targetPoint != null ? gadget != null ? gadget() : "laser" : "laser";
            Hold(g == "stun" ? "stun" : g == "tractor" ? "tractor" : "laser");

            // Occasional small hop.
            if (hopT < 0 && now > nextHop && doorPause <= 0f) { hopT = 0f; nextHop = now + UnityEngine.Random.Range(2.5f, 6f); }
            float hop = 0f;
            if (hopT >= 0f)
            {
                hopT += dt;
                // The arc starts and ends at zero at 0 and 0.56 seconds and peaks at 0.28 seconds
                // with 5.6 × 0.28 − 10 × 0.0784 = 0.784 units.
                hop = Mathf.Max(0f, 5.6f * hopT - 10f * hopT * hopT); // 0.56s parabola, ~0.8u apex
                if (hopT > 0.56f) hopT = -1f;
            }
            transform.position = pos + Vector3.up * hop;

            // The flat per-frame movement, which includes the hop height change only in y, is
            // zeroed vertically before facing and speed use it.
            var move = transform.position - lastPos; move.y = 0;
            bool engaged = see && armed;
            Vector3 faceTo = engaged ? targetPoint.Value : IdleLook(move);
            // face the target while engaged, otherwise the walking direction
            Vector3 toT = faceTo - transform.position; toT.y = 0;
            Vector3 faceDir = engaged ? toT
                : move.sqrMagnitude > 0.0004f ? move : toT;
            if (faceDir.sqrMagnitude > 0.0001f)
                // Turns faster while engaged.
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(faceDir), dt * (engaged ? 8f : 5f));
            // Converts the per-frame move into units per second, guarding against a zero delta
            // time, and smooths it for the walk animation.
            speed = Mathf.Lerp(speed, move.magnitude / Mathf.Max(dt, 0.0001f), dt * 10f);
            lastPos = transform.position;
            anim.Speed = speed;
            anim.Pose = CharPose.Idle;
            anim.AimRight = armed;
            var l = faceTo - (muzzle ? muzzle.position : transform.position + Vector3.up * 1.3f);
            // Pitch is the negated elevation angle to the look point from the muzzle, so a point
            // above gives a negative pitch, clamped to ±55 degrees.
            anim.LookPitch = Mathf.Clamp(-Mathf.Atan2(l.y, new Vector2(l.x, l.z).magnitude) * Mathf.Rad2Deg, -55f, 55f);
            // The head turns toward the look point within limits.
            anim.LookYaw = Mathf.Clamp(Vector3.SignedAngle(transform.forward, toT, Vector3.up), -40f, 40f);
            // With no target, the gadget aims at the idle look point, though firing only happens
            // while engaged.
            UseGadget(engaged, targetPoint ?? faceTo, g, dt);

            var cam = Camera.main;
            // The tag's forward is set along the direction from the camera to the tag, so the text
            // turns with the camera.
            if (cam && nameTag) nameTag.transform.rotation = Quaternion.LookRotation(nameTag.transform.position - cam.transform.position);
        }

        /// <summary>
        /// Starts at 1, but Spawn sets it from the seed number.
        /// </summary>
        int dir = 1;                             // orbit direction, flips at random intervals
        float hopT = -1f, nextHop = 0f;          // passing hop: arc until 0.56s done
        /// <summary>
        /// A laser burst lasts 1–2.6 seconds and is followed by a rest of 0.5–1.6 seconds before
        /// the next burst can start.
        /// </summary>
        float burstUntil = 0f, restUntil = 0f;   // sometimes he pauses the firing too
        float sparkTimer;
        readonly NavMeshPath path = new NavMeshPath();
        Vector3[] corners = new Vector3[0];

        void UseGadget(bool engaged, Vector3 tp, string g, float dt)
        {
            float t = Time.time;
            bool shooting = t < burstUntil;
            // The burst cycle runs whether or not the crewmate is engaged; only the laser case
            // checks it.
            if (!shooting && t > restUntil)
            {
                burstUntil = t + UnityEngine.Random.Range(1.0f, 2.6f);
                restUntil = burstUntil + UnityEngine.Random.Range(0.5f, 1.6f);
            }
            // A beam without a material, as left by Build, clears the held id so Hold does not
            // skip and restyles the beam for the current gadget.
            if (beam && !beam.sharedMaterial) { heldGadget = ""; Hold(g); }

            Vector3 from = muzzle ? muzzle.position : transform.position + Vector3.up * 1.2f;
            switch (g)
            {
                case "stun":
                    beam.enabled = false;
                    // Stun bolts fire only while engaged and at most every 0.9–1.5 seconds, each
                    // aimed within 0.15 units of the target.
                    if (engaged && t >= nextBolt)
                    {
                        nextBolt = t + UnityEngine.Random.Range(0.9f, 1.5f);
                        Bolt(from, tp + UnityEngine.Random.insideUnitSphere * 0.15f);
                        Audio.AudioManager.PlayLocal("zap", from, 0.6f, 40f);
                        onStun?.Invoke(this);
                    }
                    break;
                case "tractor":
                {
                    beam.enabled = engaged;
                    if (!engaged) break;
                    // Slightly arched beam with a small sideways wobble.
                    for (int i = 0; i < beam.positionCount; i++)
                    {
                        // With 12 points, f runs from 0 to 1; the arch is highest, 0.25 units up,
                        // at the middle, and the wobble moves points up to 0.05 units along world
                        // X.
                        float f = (float)i / (beam.positionCount - 1);
                        Vector3 spine = Vector3.Lerp(from, tp, f)
                            + Vector3.up * Mathf.Sin(f * Mathf.PI) * 0.25f
                            + Vector3.right * Mathf.Sin(t * 9f + f * 6f) * 0.05f;
                        beam.SetPosition(i, spine);
                    }
                    onBeam?.Invoke(this, dt);
                    break;
                }
                default:
                {
                    beam.enabled = engaged && shooting;
                    if (!(engaged && shooting)) break;
                    // The beam end jitters within 0.25 units of the target each frame, and sparks
                    // are emitted there every 0.06 seconds, three at a time.
                    var tip = tp + UnityEngine.Random.insideUnitSphere * 0.25f;
                    for (int i = 0; i < beam.positionCount; i++) beam.SetPosition(i, Vector3.Lerp(from, tip, i / (float)(beam.positionCount - 1)));
                    sparkTimer -= dt;
                    if (sparkTimer <= 0f)
                    {
                        sparkTimer = 0.06f;
                        ImpactSparks.Emit(tip, (from - tip).normalized, 3, new Color(1f, 0.35f, 0.25f));
                    }
                    dealDamage?.Invoke(dt);
                    break;
                }
            }
        }

        /// <summary>Spawns a stun bolt that travels from the muzzle to the target.</summary>
        static void Bolt(Vector3 from, Vector3 to)
        {
            var go = new GameObject("CrewBolt");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 10; lr.widthMultiplier = 0.06f;
            // Each bolt gets its own material instance and is handed to BoltFader with its start
            // and end points.
            var mat = MaterialLibrary.BeamInstance(new Color(0.6f, 1.6f, 3f, 1f), HoloFX.Bolt, 0f, 2f);
            mat.SetFloat("_BandSharpness", 0f); mat.SetFloat("_VerticalFade", 0f);
            lr.sharedMaterial = mat;
            go.AddComponent<BoltFader>().Init(lr, from, to);
        }
    }
}
