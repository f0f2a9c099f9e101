/*
 * Spawns boss attacks and pickups as short-lived scene objects, each driven by a coroutine on one
 * shared hidden host object that is created on demand. Orb, Shockwave, Beam, Meteor and Pickup
 * build their visuals, record the object in a shared list so ClearAll can remove it, and start a
 * routine that moves or grows it every frame. Each routine tests only the local player for a hit
 * and destroys its object when it ends. A routine also stops early once its object has been
 * destroyed, because its loop checks that object. Ground height and line of sight come from
 * raycasts against one layer mask.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Boss
{
    /// <summary>Local-only visual effects and attacks. Damage is applied to the local
    /// player only.</summary>
    public static class BossAttacks
    {
        /// <summary>
        /// Every coroutine in this class runs on this host, so destroying its GameObject stops
        /// every running attack routine at once.
        /// </summary>
        private static Runner R
        {
            get
            {
                // The bool test uses Unity's destroyed-object check, so a host destroyed by a
                // scene change is recreated on the next call.
                if (!runner)
                    runner = new GameObject("BossAttacks").AddComponent<Runner>();
                return runner;
            }
        }

        /// <summary>
        /// Created lazily by R. It is not assigned anywhere else.
        /// </summary>
        private static Runner runner;
        /// <summary>
        /// Objects spawned by the attack methods. Destroyed entries can linger here until the next
        /// Track or ClearAll call.
        /// </summary>
        private static readonly List<GameObject> live = new List<GameObject>();

        /// <summary>Destroys every attack effect left on screen.</summary>
        public static void ClearAll()
        {
            // Entries may already be destroyed, so each one is tested before Destroy is called.
            // Explosion spheres are not in this list and fade out on their own.
            foreach (var go in live)
                if (go)
                    Object.Destroy(go);
            live.Clear();
        }

        private static GameObject Track(GameObject go)
        {
            live.Add(go);
            // Pruning on every add keeps the list from growing with objects that have already been
            // destroyed.
            live.RemoveAll(x => !x);
            return go;
        }

        private static PlayerController LocalPlayer => PlayerController.Instance;

        /// <summary>
        /// Only the local player's health is touched. When PlayerHealth.Local is missing, the hit
        /// is silently dropped.
        /// </summary>
        private static void Hurt(float dmg)
        {
            var h = PlayerHealth.Local;
            if (h) h.Damage(dmg);
        }

        /// <summary>
        /// This is the mid-height of the controller. For example, a height of 1.8 gives a point 0.9
        /// above the feet. Without a controller, 0.85 is used.
        /// </summary>
        private static Vector3 PlayerCenter(PlayerController pc)
        {
            var cc = pc.GetComponent<CharacterController>();
            return pc.transform.position + Vector3.up * (cc ? cc.height * .5f : .85f);
        }

        /// <summary>Layers that block attacks and ground probes.</summary>
        private static int EnvMask => -30465;

        /// <summary>
        /// The emission is the base colour scaled by k, so k = 2.5 gives an emission 2.5 times
        /// brighter than the albedo.
        /// </summary>
        private static Material Glow(Color c, float k = 2f)
        {
            return MaterialLibrary.Toon(c, 0f, c * k);
        }

        // ------------------------------------------------------------------
        // Plasma orb.
        // ------------------------------------------------------------------

        /// <summary>A travelling orb that explodes on anything it touches.</summary>
        public static void Orb(Vector3 from, Vector3 dir, float speed, int homing,
            float damage = 5f, bool big = true)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The sphere's own collider is removed, so the orb is purely visual and its hits come
            // only from the raycast and distance checks in OrbRoutine.
            MaterialLibrary.SafeDestroy(go.GetComponent<Collider>());
            go.name = "PlasmaOrb";
            go.transform.position = from;
            go.transform.localScale = Vector3.one * (big ? .6f : .3f);
            var col = big ? new Color(1f, .25f, .9f) : new Color(1f, .2f, .15f);
            go.GetComponent<Renderer>().sharedMaterial = Glow(col, 2.5f);
            var l = new GameObject("Light").AddComponent<Light>();
            l.transform.SetParent(go.transform, false);
            l.type = LightType.Point;
            l.range = big ? 4f : 2.5f;
            l.intensity = 2.5f;
            l.color = col;
            Track(go);
            // dir is normalised here, so in the routine each frame's step length is exactly speed
            // times delta time.
            R.StartCoroutine(OrbRoutine(go.transform, dir.normalized, speed, false, damage));
            AudioManager.PlayLocal("zap", from, big ? .5f : .3f, 45f);
        }

        private static IEnumerator OrbRoutine(Transform t, Vector3 dir, float speed,
            bool homing, float damage)
        {
            // The orb lives at most 6 seconds before it is removed without exploding.
            float life = 0f;
            while (t && life < 6f)
            {
                float dt = Time.deltaTime;
                life += dt;

                var pc = LocalPlayer;

                // A weak turn towards the player once the orb is already flying.
                if (homing && pc && life > .35f)
                {
                    Vector3 want = (PlayerCenter(pc) - t.position).normalized;
                    dir = Vector3.RotateTowards(dir, want, 1.1f * dt, 0f).normalized;
                }

                // For example, speed 20 at 60 fps gives a step of about 0.33, and the ray below
                // then reaches about 0.53.
                Vector3 delta = dir * speed * dt;

                // Test the ray over the distance flown this frame, so a fast orb cannot
                // skip through geometry between frames.
                if (Physics.Raycast(t.position, dir, out var hit,
                        delta.magnitude + .2f, EnvMask, QueryTriggerInteraction.Ignore))
                {
                    Explosion(hit.point, 1.2f, false);
                    break;
                }

                t.position += delta;

                // The player test runs after the move and uses a 0.75 radius around the player's
                // mid-height.
                if (pc && (PlayerCenter(pc) - t.position).magnitude < .75f)
                {
                    Hurt(damage);
                    Explosion(t.position, 1f, false);
                    break;
                }

                yield return null;
            }

            // This is reached on timeout or after either hit. The guard covers the orb having been
            // destroyed by ClearAll.
            if (t)
                Object.Destroy(t.gameObject);
        }

        // ------------------------------------------------------------------
        // Shockwave.
        // ------------------------------------------------------------------

        /// <summary>A ring that expands until it passes the arena edge. Jumping over it
        /// is the intended counter; standing in it hurts.</summary>
        public static void Shockwave(Vector3 center, float speed)
        {
            var go = new GameObject("Shockwave");
            // The ring object is raised 0.15, but the ring points are set in world space from
            // center in ShockRoutine.
            go.transform.position = center + Vector3.up * .15f;
            var lr = go.AddComponent<LineRenderer>();
            lr.loop = true;
            lr.positionCount = 72;
            lr.useWorldSpace = true;
            lr.widthMultiplier = .55f;

            var m = MaterialLibrary.BeamInstance(new Color(1f, .4f, 1.6f, 1f), 1f);
            m.SetFloat("_VerticalFade", 0f);
            m.SetFloat("_BandSharpness", 0f);
            lr.sharedMaterial = m;
            Track(go);
            AudioManager.PlayLocal("impact_metal", center, 1f, 60f);
            Rumble.Pulse(.5f, .8f, .25f);

            // The burst at the centre is visual only, because its damages flag is false.
            Explosion(center + Vector3.up * .5f, 3f, false);
            R.StartCoroutine(ShockRoutine(go.transform, lr, center, speed, 25f));
        }

        private static IEnumerator ShockRoutine(Transform t, LineRenderer lr, Vector3 c,
            float speed, float damage)
        {
            // The radius grows from 0.5 to 40. At speed 10 the wave lasts about 4 seconds.
            float r = .5f;
            bool hit = false;
            while (t && r < 40f)
            {
                r += speed * Time.deltaTime;
                for (int i = 0; i < lr.positionCount; i++)
                {
                    // The 72 points are spread evenly around the circle. The y term adds a small
                    // ripple with six lobes that drifts as r grows.
                    float a = i / (float)lr.positionCount * Mathf.PI * 2f;
                    lr.SetPosition(i, c + new Vector3(Mathf.Cos(a) * r,
                        .25f + Mathf.Sin(a * 6f + r) * .08f, Mathf.Sin(a) * r));
                }

                var pc = LocalPlayer;
                if (!hit && pc)
                {
                    Vector3 d = pc.transform.position - c;
                    // Despite its name, horizontal holds the player's height above the wave
                    // centre, taken before d is flattened.
                    float horizontal = d.y;
                    d.y = 0f;
                    // A hit needs the player's flat distance within 0.7 of the ring and their feet
                    // less than 0.55 above the centre. For example, at r = 8 a player at distance
                    // 8.4 with feet 0.3 up is hit, while feet 0.6 up (mid-jump) is not.
                    if (Mathf.Abs(d.magnitude - r) < .7f && horizontal < .55f)
                    {
                        // The flag limits each wave to one hit, even though the ring overlaps the
                        // player for several frames.
                        hit = true;
                        Hurt(damage);
                        pc.AddLookKick(-3f, 0f);
                    }
                }

                yield return null;
            }

            if (t)
                Object.Destroy(t.gameObject);
        }

        // ------------------------------------------------------------------
        // Death beam.
        // ------------------------------------------------------------------

        /// <summary>A horizontal beam from the boss that sweeps, and hurts anyone it
        /// crosses - unless they are crouching under it or standing in cover.</summary>
        public static void Beam(Transform follow, Vector3 origin, float startAngle,
            float sweep, float duration, float dps)
        {
            var go = new GameObject("DeathBeam");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            // This is the starting width only. SetBeam resets the width on every frame.
            lr.widthMultiplier = .08f;
            var m = MaterialLibrary.BeamInstance(new Color(3f, .3f, .3f, 1f), 1f);
            m.SetFloat("_VerticalFade", 0f);
            m.SetFloat("_BandSharpness", 0f);
            lr.sharedMaterial = m;
            Track(go);
            R.StartCoroutine(BeamRoutine(go.transform, lr, follow, origin, startAngle, sweep, duration, dps));
        }

        // Height of the beam above the ground under its source.
        private const float BeamHeight = 1.3f;

        /// <summary>Height of whatever sits directly under <paramref name="o"/>, or zero
        /// when nothing is found.</summary>
        private static float GroundY(Vector3 o)
        {
            // The cast starts one unit above o, so ground up to one unit above the point is still
            // found. It reaches down 30 units.
            if (!Physics.Raycast(o + Vector3.up, Vector3.down, out var h,
                    30f, EnvMask, QueryTriggerInteraction.Ignore))
                return 0f;
            return h.point.y;
        }

        // Returns the position the beam is fired from, so the hit test uses the same
        // source as the drawn line.
        private static Vector3 SetBeam(LineRenderer lr, Transform follow, Vector3 origin,
            float angle, float width)
        {
            // A live follow transform overrides the fixed origin, so the beam moves with its
            // source.
            Vector3 o = follow ? follow.position : origin;
            float floor = GroundY(o);
            Vector3 src = new Vector3(o.x, floor + BeamHeight, o.z);
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            float len = 60f;

            // Walls and ground stop the drawn beam.
            if (Physics.Raycast(src + dir * 2.5f, dir, out var hit, len,
                    EnvMask, QueryTriggerInteraction.Ignore))
                len = hit.distance + 2.5f;

            // The visible line starts 1.5 out from the source.
            lr.SetPosition(0, src + dir * 1.5f);
            lr.SetPosition(1, src + dir * len);
            lr.widthMultiplier = width;
            return o;
        }

        private static IEnumerator BeamRoutine(Transform t, LineRenderer lr, Transform follow,
            Vector3 origin, float a0, float sweep, float dur, float dps)
        {
            // The ?. skips the toast when no HUD exists. The ?. test is a plain null check, not
            // Unity's destroyed-object check.
            PlayerHUD.Instance?.ShowToast("DEATH BEAM! Crouch under it or hide behind a rock!");

            // Warning flicker before it goes live.
            float t0 = 0f;
            // For one second the beam is drawn thin, at a width between 0.03 and 0.06 following
            // abs(sin(30t)), and deals no damage.
            while (t && t0 < 1f)
            {
                t0 += Time.deltaTime;
                SetBeam(lr, follow, origin, a0, .03f + Mathf.Abs(Mathf.Sin(t0 * 30f)) * .03f);
                yield return null;
            }
            // The sound plays at the fixed origin, even when the beam follows a transform.
            AudioManager.PlayLocal("beam_loop", origin, 1f, 80f);

            float time = 0f;
            float tick = 0f;
            while (t && time < dur)
            {
                time += Time.deltaTime;
                // The sweep is linear. For example, a0 = 0, sweep = 90 and dur = 3 give 45 degrees
                // after 1.5 seconds.
                float a = a0 + sweep * (time / dur);
                Vector3 pos = SetBeam(lr, follow, origin, a,
                    .55f + Mathf.Sin(time * 50f) * .08f);

                var pc = LocalPlayer;
                // tick is reset only by a hit, so the first frame of contact hurts at once.
                // Contact then deals dps × 0.25 every 0.25 s, which is dps per second.
                tick -= Time.deltaTime;
                if (pc && tick <= 0f)
                {
                    Vector3 pp = pc.transform.position;
                    Vector3 dir = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                    Vector3 d = pp - pos;
                    d.y = 0f;
                    // forward is the flat distance along the beam and across is the flat distance
                    // to its line. Height is handled separately below.
                    float forward = Vector3.Dot(d, dir);
                    float across = (d - dir * forward).magnitude;
                    var cc = pc.GetComponent<CharacterController>();
                    // head is the top of the controller above the feet. It falls back to 1.7
                    // without a controller.
                    float head = pp.y + (cc ? cc.height : 1.7f);

                    // Only where the beam can reach the player: anything between the
                    // source and the player at beam height shields them.
                    float y = GroundY(pos) + BeamHeight;
                    // The cast runs at beam height from the source to above the player, so cover
                    // must reach that height to shield them.
                    bool occluded = Physics.Linecast(
                        new Vector3(pos.x, y, pos.z),
                        new Vector3(pp.x, y, pp.z),
                        EnvMask, QueryTriggerInteraction.Ignore);
                    // Crouching low enough or standing in cover avoids the hit.
                    if (forward > 0f && across < .65f && head > y - .1f && pp.y < y + .2f && !occluded)
                    {
                        tick = .25f;
                        Hurt(dps * .25f);
                    }
                }
                yield return null;
            }

            if (t)
                Object.Destroy(t.gameObject);
        }

        // ------------------------------------------------------------------
        // Meteors.
        // ------------------------------------------------------------------

        /// <summary>A red dot that grows for <paramref name="delay"/> seconds, then a
        /// rock falls onto it.</summary>
        public static void Meteor(Vector3 target, float delay)
        {
            // The probe starts 10 above the target. When it finds nothing, the marker sits at y =
            // 0.
            target.y = GroundY(target + Vector3.up * 10f);
            var mark = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            MaterialLibrary.SafeDestroy(mark.GetComponent<Collider>());
            mark.name = "MeteorWarning";
            mark.transform.position = target + Vector3.up * .04f;
            mark.transform.localScale = new Vector3(6f, .01f, 6f);
            mark.GetComponent<Renderer>().sharedMaterial = Glow(new Color(1f, .15f, .1f), 1.5f);
            Track(mark);
            R.StartCoroutine(MeteorRoutine(mark.transform, target, delay));
        }

        private static IEnumerator MeteorRoutine(Transform mark, Vector3 target, float delay)
        {
            // The rock is created at once and hidden from nothing; its first position is set
            // inside the loop.
            var rock = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            MaterialLibrary.SafeDestroy(rock.GetComponent<Collider>());
            rock.transform.localScale = Vector3.one * BeamHeight;
            rock.GetComponent<Renderer>().sharedMaterial = Glow(new Color(1f, .45f, .1f), 1.8f);
            Track(rock);
            // The rock starts offset by (8, 45, 6) from the target, so it falls at a slant.
            Vector3 sky = target + new Vector3(8f, 45f, 6f);

            float t = 0f;
            // When delay is zero or less the loop is skipped, so the explosion happens on the
            // first frame. If the mark is destroyed early, the loop stops and the explosion still
            // follows.
            while (t < delay && mark)
            {
                t += Time.deltaTime;
                float k = t / delay;
                // The marker grows from 30% to full size over the delay.
                mark.localScale = new Vector3(6f, .01f, 6f) * (.3f + .7f * k);
                // Using k² makes the fall accelerate. For example, at half the delay the rock has
                // covered a quarter of the path.
                rock.transform.position = Vector3.Lerp(sky, target, k * k);
                yield return null;
            }
            if (mark) Object.Destroy(mark.gameObject);
            if (rock) Object.Destroy(rock);

            // The impact hurts a player whose mid-height is within 3.5 of the point (radius plus
            // 0.5), for 30 damage.
            Explosion(target + Vector3.up * .5f, 3f, true, 30f);
        }

        // ------------------------------------------------------------------
        // Explosion and pickups.
        // ------------------------------------------------------------------

        public static void Explosion(Vector3 at, float radius, bool damages, float damage = 0f)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            MaterialLibrary.SafeDestroy(go.GetComponent<Collider>());
            go.name = "Boom";
            go.transform.position = at;
            go.GetComponent<Renderer>().sharedMaterial = Glow(new Color(1f, .55f, .2f), 2.5f);
            var l = new GameObject("L").AddComponent<Light>();
            l.transform.SetParent(go.transform, false);
            l.type = LightType.Point;
            l.range = radius * 3f;
            l.intensity = 5f;
            l.color = new Color(1f, .6f, .3f);

            // The volume scales with radius. For example, 1.2 gives 0.3, 3 gives 0.75, and 4 or
            // more gives 1.
            AudioManager.PlayLocal("impact_metal", at, Mathf.Clamp01(radius / 4f), 60f);

            // Damage is checked once, when the explosion is created. The growing sphere afterwards
            // is visual only.
            if (damages)
            {
                var pc = LocalPlayer;
                if (pc && (PlayerCenter(pc) - at).magnitude < radius + .5f)
                    Hurt(damage);
            }

            R.StartCoroutine(Boom(go.transform, l, radius));
        }

        private static IEnumerator Boom(Transform t, Light l, float radius)
        {
            float k = 0f;
            while (t && k < 1f)
            {
                // The explosion lasts 0.45 seconds.
                k += Time.deltaTime / .45f;
                // The diameter reaches twice the radius. The square root makes most of the growth
                // happen early, for example 71% of full size at the halfway point.
                t.localScale = Vector3.one * radius * 2f * Mathf.Sqrt(k);
                l.intensity = 5f * (1f - k);
                yield return null;
            }
            if (t) Object.Destroy(t.gameObject);
        }

        /// <summary>An energy cell or a health pack that bobs until grabbed or for twenty
        /// seconds.</summary>
        public static void Pickup(Vector3 at, int kind)
        {
            // A kind of 0 makes an energy cell. Any other value makes a health pack.
            var go = GameObject.CreatePrimitive(kind == 0 ? PrimitiveType.Capsule : PrimitiveType.Cube);
            MaterialLibrary.SafeDestroy(go.GetComponent<Collider>());
            go.name = kind == 0 ? "EnergyCell" : "HealthPack";
            // The pickup floats 0.8 above the ground found within five units above at. When no
            // ground is found, it floats at y = 0.8.
            at.y = GroundY(at + Vector3.up * 5f) + .8f;
            go.transform.position = at;
            go.transform.localScale = kind == 0 ? new Vector3(.35f, .35f, .35f) : Vector3.one * .45f;
            var col = kind == 0 ? new Color(.3f, 1f, .6f) : new Color(1f, .3f, .35f);
            go.GetComponent<Renderer>().sharedMaterial = Glow(col, 2f);
            go.AddComponent<Spinner>().degreesPerSecond = new Vector3(0f, 120f, 0f);
            go.AddComponent<Bobber>();
            var l = new GameObject("L").AddComponent<Light>();
            l.transform.SetParent(go.transform, false);
            l.type = LightType.Point;
            l.range = 3f;
            l.intensity = 2f;
            l.color = col;
            Track(go);
            R.StartCoroutine(PickupRoutine(go.transform, kind));
        }

        private static IEnumerator PickupRoutine(Transform t, int kind)
        {
            float life = 0f;
            while (t && life < 20f)
            {
                life += Time.deltaTime;
                var pc = LocalPlayer;
                // The grab test compares a point 0.8 above the player's feet with the pickup's
                // position. It grabs within the BeamHeight value of 1.3.
                if (pc && ((pc.transform.position + Vector3.up * .8f) - t.position).magnitude < BeamHeight)
                {
                    if (kind == 0)
                    {
                        var e = pc.GetComponent<PlayerEnergy>();
                        if (e) e.Refill(50f);
                        PlayerHUD.Instance?.ShowToast("+50 energy");
                    }
                    else
                    {
                        var h = PlayerHealth.Local;
                        if (h) h.Heal(25f);
                        PlayerHUD.Instance?.ShowToast("+25 health");
                    }
                    // The loop exits right after a grab, so each pickup applies its effect once.
                    AudioManager.Play2D("pickup", .7f, .03f);
                    break;
                }
                yield return null;
            }
            if (t) Object.Destroy(t.gameObject);
        }

        /// <summary>
        /// Exists only so the static class has a MonoBehaviour on which to run coroutines.
        /// </summary>
        private class Runner : MonoBehaviour { }
    }
}
