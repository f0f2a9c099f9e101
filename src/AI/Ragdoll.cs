using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Net;
using UnityEngine;
using UnityEngine.AI;

namespace AlienGame.AI
{
    /// <summary>
    /// Bone-and-joint ragdoll applied to a visual character at runtime. Each bone
    /// is a named transform under visualRoot (Hips/Torso/Head/Upper-Lower arms and
    /// legs for humans, Body/Head/Tail/Legs for dogs). We add a Rigidbody and a
    /// collider to every bone, CharacterJoints along the hierarchy, and launch.
    ///
    /// Play(root, seconds): 'permanent' leaves the body in place after (dead NPC);
    /// otherwise the visual returns to standing pose and the root is moved to
    /// where the pelvis landed.
    /// </summary>
    public class Ragdoll : MonoBehaviour
    {
        static readonly string[] Human = { "Hips", "Torso", "Head", "ArmUpper_L", "ArmLower_L", "ArmUpper_R", "ArmLower_R",
                                           "LegUpper_L", "LegLower_L", "LegUpper_R", "LegLower_R" };
        static readonly string[] Dog = { "Body", "Head", "Tail", "Leg_FL", "Leg_FR", "Leg_BL", "Leg_BR" };

        struct Bone { public Transform t; public Vector3 pos; public Quaternion rot; }

        /// <summary>
        /// The Ragdoll component doubles as the "falling" flag: Play adds it and Run destroys it on
        /// every exit path, so this is true for the whole fall.
        /// </summary>
        public static bool IsActive(Transform root) => root && root.GetComponent<Ragdoll>();

        public static bool Play(Transform root, Vector3 blastCenter, float seconds, float force = 4f, bool permanent = false)
        {
            // A second Play while one is running is refused, because the component is still on the
            // root; false tells the caller nothing happened.
            if (!root || root.GetComponent<Ragdoll>()) return false;
            var anim = root.GetComponentInChildren<CharacterAnimator>();
            // Bones are looked up under visualRoot, so without an animator and its visual there is
            // nothing to ragdoll.
            if (!anim || !anim.visualRoot) return false;
            var r = root.gameObject.AddComponent<Ragdoll>();
            // The coroutine runs on the new component, so destroying the component at the end of
            // Run also ends the coroutine.
            r.StartCoroutine(r.Run(anim, blastCenter, seconds, force, permanent));
            return true;
        }

        IEnumerator Run(CharacterAnimator anim, Vector3 blast, float seconds, float force, bool permanent)
        {
            var vis = anim.visualRoot;
            // Rest pose of the visual root, restored when the fall is not permanent.
            var visPos = vis.localPosition; var visRot = vis.localRotation;
            var bones = new List<Bone>();
            foreach (var n in anim.isDog ? Dog : Human)
            {
                var t = Find(vis, n);
                // Missing bones are skipped and table order is kept, so bones[0] is the first name
                // found, normally Hips or Body.
                if (t) bones.Add(new Bone { t = t, pos = t.localPosition, rot = t.localRotation });
            }
            // Fewer than three bones counts as no rig: the component removes itself and nothing
            // moves, although Play has already returned true.
            if (bones.Count < 3) { Destroy(this); yield break; }

            // The animator is turned off first so it cannot overwrite bones that physics now
            // drives.
            anim.enabled = false;
            var mainCol = GetComponent<Collider>();      // CC or body trigger
            bool mainOn = mainCol && mainCol.enabled;
            // The main collider is disabled so it doesn't fight the limb bodies; its previous
            // enabled state is put back at the end.
            if (mainCol) mainCol.enabled = false;

            var rbs = new Dictionary<Transform, Rigidbody>();
            var added = new List<Component>();
            float s = vis.lossyScale.y;
            foreach (var b in bones)
            {
                var rb = b.t.gameObject.AddComponent<Rigidbody>();
                // Trunk bones weigh 12 and limbs 4, so the limbs trail the body.
                rb.mass = b.t.name.StartsWith("Hips") || b.t.name.StartsWith("Torso") || b.t.name.StartsWith("Body") ? 12f : 4f;
                rb.linearDamping = 0.2f; rb.angularDamping = 0.6f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                // Bones are handled in table order, so a parent's Rigidbody must already be in rbs
                // before its children look for it; tables must list parents first.
                added.Add(AddCollider(b.t, bones, s));
                rbs[b.t] = rb;
                // joint to nearest ancestor bone
                for (Transform a = b.t.parent; a && a != transform; a = a.parent)
                    if (rbs.TryGetValue(a, out var pr))
                    {
                        var j = b.t.gameObject.AddComponent<CharacterJoint>();
                        j.connectedBody = pr;
                        j.enableProjection = true;
                        j.lowTwistLimit = new SoftJointLimit { limit = -40f };
                        j.highTwistLimit = new SoftJointLimit { limit = 60f };
                        j.swing1Limit = new SoftJointLimit { limit = 50f };
                        j.swing2Limit = new SoftJointLimit { limit = 40f };
                        // Joints sit at the front of 'added'; a CharacterJoint needs its
                        // Rigidbody, so teardown destroys joints a frame before the bodies.
                        added.Insert(0, j); break;
                    }
                added.Add(rb);
            }

            // bodies overlap at joints — let neighbours pass through each other
            var cols = new List<Collider>();
            foreach (var c in added) if (c is Collider cc) cols.Add(cc);
            // Every collider pair is ignored, not just neighbours: 11 human bones give 55 pairs.
            for (int i = 0; i < cols.Count; i++)
                for (int j = i + 1; j < cols.Count; j++)
                    Physics.IgnoreCollision(cols[i], cols[j]);

            // The push is horizontal and away from the blast; a blast closer than 0.1 m
            // (sqrMagnitude 0.01) falls back to pushing backwards.
            var dir = (transform.position - blast); dir.y = 0;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : -transform.forward;
            foreach (var kv in rbs)
            {
                // VelocityChange ignores mass, so every bone gets the same kick: force 4 gives 4
                // m/s outward and 2.4 m/s up.
                kv.Value.AddForce(dir * force + Vector3.up * force * 0.6f, ForceMode.VelocityChange);
                kv.Value.AddTorque(Random.insideUnitSphere * 2f, ForceMode.VelocityChange);
            }
            AudioManager.PlayLocal("impact_metal", transform.position, 0.35f, 20f);

            yield return new WaitForSeconds(seconds);

            var landed = bones[0].t.position;   // pelvis — ground it, not a limb

            if (permanent)
            {
                // Dead NPC: strip the physics, move the root under the lying pelvis
                // and keep the body exactly as it fell.
                var poses = new List<(Transform t, Vector3 p, Quaternion r)>();
                // World poses are captured before teardown, because moving the root later would
                // drag all the children with it.
                foreach (var b in bones) poses.Add((b.t, b.t.position, b.t.rotation));
                var visWorld = vis.position; var visRot0 = vis.rotation;

                foreach (var c in added) if (c is Joint) Destroy(c);
                // This one-frame wait lets the joint destroys finish before the bodies they depend
                // on are removed.
                yield return null;
                foreach (var c in added) if (c) Destroy(c);
                yield return null;

                // The height stays unchanged unless the ray, starting 1.5 m above the pelvis and 6
                // m long, finds ground within 4.5 m below it.
                var pp = new Vector3(landed.x, transform.position.y, landed.z);
                if (Physics.Raycast(landed + Vector3.up * 1.5f, Vector3.down, out var hit, 6f, -769, QueryTriggerInteraction.Ignore))
                    pp.y = hit.point.y;
                transform.position = pp;
                // After the root moves, the visual and every bone are put back to their saved
                // world poses so the body stays exactly where it lay.
                vis.position = visWorld; vis.rotation = visRot0;
                foreach (var (bone, pos, rot) in poses) { bone.position = pos; bone.rotation = rot; }
                if (mainCol) mainCol.enabled = mainOn;

                Destroy(this);
                yield break;
            }

            // strip ragdoll, ground the pelvis, snap body back upright
            foreach (var c in added) if (c is Joint) Destroy(c);
            yield return null;
            foreach (var c in added) if (c) Destroy(c);   // colliders off before CC returns
            yield return null;

            // ground the position when there's terrain in range; otherwise trust
            // where the ragdoll actually came to rest
            var p = new Vector3(landed.x, transform.position.y, landed.z);
            if (Physics.Raycast(new Vector3(landed.x, landed.y + 1.5f, landed.z), Vector3.down,
                    out var g, 6f, -769, QueryTriggerInteraction.Ignore))
                p.y = g.point.y;
            // Snapping to the navmesh within 2 m keeps the NPC able to path; outside that range
            // the raycast point stands.
            if (NavMesh.SamplePosition(p, out var navHit, 2f, NavMesh.AllAreas))
                p = navHit.position;
            // On clients only the pose below resets; the position is left to whatever the server
            // sends.
            if (Net.Net.IsServer) transform.position = p;   // the server owns position

            // Local rest poses captured before the fall, so the character stands up in its
            // original pose.
            foreach (var b in bones) { b.t.localPosition = b.pos; b.t.localRotation = b.rot; }
            vis.localPosition = visPos; vis.localRotation = visRot;
            if (mainCol) mainCol.enabled = mainOn;   // capsule back ON so they're collidable
            anim.enabled = true;
            Destroy(this);
        }

        static Collider AddCollider(Transform bone, List<Bone> all, float scale)
        {
            string n = bone.name;
            // The head gets a sphere offset 0.22 m up from the bone pivot instead of a capsule.
            if (n.StartsWith("Head"))
            {
                var s = bone.gameObject.AddComponent<SphereCollider>();
                s.center = new Vector3(0, 0.22f, 0); s.radius = 0.2f;
                return s;
            }
            // find child along -Y for length/direction
            Transform child = null;
            foreach (var b in all) if (b.t.parent == bone) { child = b.t; break; }
            // A bone with no child bone gets a 0.35 m downward segment; the torso always uses 0.55
            // m upward.
            Vector3 toChild = child ? child.localPosition : new Vector3(0, -0.35f, 0);
            if (n.StartsWith("Torso")) toChild = new Vector3(0, 0.55f, 0);

            var c = bone.gameObject.AddComponent<CapsuleCollider>();
            var a = new Vector3(Mathf.Abs(toChild.x), Mathf.Abs(toChild.y), Mathf.Abs(toChild.z));
            // The capsule axis is the largest component of the segment, e.g. (0, -0.4, 0.1) gives
            // Y.
            c.direction = (a.x > a.y && a.x > a.z) ? 0 : (a.y > a.z ? 1 : 2);
            c.center = toChild * 0.5f;
            // The capsule is centred halfway to the child and is at least 0.15 long, so short
            // segments still get a body.
            c.height = Mathf.Max(0.15f, toChild.magnitude);
            c.radius = n.StartsWith("Hips") || n.StartsWith("Torso") || n.StartsWith("Body") ? 0.17f : 0.07f;
            return c;
        }

        static Transform Find(Transform t, string name)
        {
            // Matches the exact name or the name plus a "." suffix such as "Head.001"; the search
            // is depth-first, the first match wins, and the start transform itself can match.
            if (t.name == name || t.name.StartsWith(name + ".")) return t;
            foreach (Transform c in t) { var f = Find(c, name); if (f) return f; }
            return null;
        }
    }
}
