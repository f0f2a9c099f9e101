/*
 * Spawns and animates the mower boss's attacks as short-lived GameObjects, each moved frame by
 * frame by a coroutine on one hidden runner object that the R property creates on demand. Each
 * public attack builds its telegraph and effect objects, registers them through Track in a shared
 * list, and starts a coroutine. Most of these coroutines test the local player's position against
 * a simple shape (ring band, lane box, disc or cone) and call Hurt, which applies scaled damage
 * only while CanHurt allows it. Most routines destroy their own objects when they finish. ClearAll
 * destroys every tracked object, stops every running coroutine and empties the puff pool in one
 * go. Puffs are recycled through a stack pool, and a live counter caps how many can run at once.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Boss.Mower
{
    /// <summary>
    /// Geometry and choreography for the mower's attacks. Telegraphs read as red/yellow marks on the ground, every hit is damage + shove.
    /// </summary>
    public static class MowerAttacks
    {
        /// <summary>
        /// Empty MonoBehaviour whose only job is to host coroutines, because a static class cannot
        /// start them itself.
        /// </summary>
        class Runner : MonoBehaviour { }
        /// <summary>
        /// Backing field for R. Unity's overloaded null check makes it read as false once the
        /// runner's GameObject has been destroyed.
        /// </summary>
        static Runner runner;
        /// <summary>
        /// Every coroutine in this class is started through this property, so all of them share one
        /// host and one StopAllCoroutines call can halt them.
        /// </summary>
        static Runner R
        {
            get
            {
                // When the old runner is gone, its coroutines died with it, so no PuffRoutine will
                // ever decrement livePuffs or push its puff back. The counter and pool are reset
                // before a fresh runner is built.
                if (!runner) { livePuffs = 0; puffPool.Clear(); runner = new GameObject("MowerAttacks").AddComponent<Runner>(); }
                return runner;
            }
        }

        // ---- bookkeeping -----------------------------------------------------
        static readonly List<GameObject> live = new List<GameObject>();
        /// <summary>
        /// Tears down every attack at once: tracked objects, running coroutines and pooled puffs.
        /// Puff state is reset here for the same reason as in R, since stopped PuffRoutines never
        /// release their count.
        /// </summary>
        public static void ClearAll()
        {
            // Entries already destroyed by their own routine are skipped by the Unity null check.
            foreach (var g in live) if (g) Object.Destroy(g);
            live.Clear();
            // Kill in-flight coroutines too, otherwise chargers keep charging after the boss dies.
            if (runner) runner.StopAllCoroutines();
            livePuffs = 0;
            foreach (var p in puffPool) if (p) Object.Destroy(p.gameObject);
            puffPool.Clear();
        }
        /// <summary>
        /// Prunes destroyed entries on every call so the list only grows with objects that are
        /// still alive, then adds g. It returns g so calls can be chained inline.
        /// </summary>
        static GameObject Track(GameObject g) { live.RemoveAll(x => !x); live.Add(g); return g; }

        static PlayerController LocalPlayer => PlayerController.Instance;
        static PlayerHealth LocalHealth => PlayerHealth.Local;
        /// <summary>
        /// Gate for every damage source: a local health component must exist and be alive, the
        /// player must hold input focus, and any running mission must not have ended.
        /// </summary>
        static bool CanHurt
        {
            get
            {
                var h = LocalHealth;
                var m = Missions.MissionController.Instance;
                // A missing MissionController counts as not ended, so damage still applies outside
                // missions.
                return h && !h.Dead && InputFocus.PlayerHasFocus && (!m || !m.Ended);
            }
        }
        /// <summary>
        /// Global multiplier on every attack's base damage. Hurt also divides by 1.15 and applies
        /// the boss scaling factor.
        /// </summary>
        const float DamageScale = 1.3f;

        /// <summary>
        /// Single damage path. It silently does nothing when CanHurt is false, and shows the
        /// optional warning text only when damage was actually applied.
        /// </summary>
        static void Hurt(float dmg, string warn = null)
        {
            if (!CanHurt) return;
            var h = LocalHealth;
            // Worked example: a base of 20 gives 20 × 1.3 / 1.15 ≈ 22.6 before
            // BossScaling.DamageMul().
            h.Damage(dmg * DamageScale * BossScaling.DamageMul() / 1.15f);
            if (warn != null) Missions.Planets.HealthHUD.Warn(warn);
        }

        /// <summary>
        /// Point at 55% of the CharacterController height above the player's feet, used as the
        /// target for projectile and explosion checks.
        /// </summary>
        static Vector3 Chest(PlayerController pc)
        {
            var cc = pc.GetComponent<CharacterController>();
            // Example: a controller height of 2 gives a chest 1.1 above the feet. Without a
            // controller, a fixed 0.9 is used.
            return pc.transform.position + Vector3.up * (cc ? cc.height * 0.55f : 0.9f);
        }

        static Material Glow(Color c, float k = 2)
        {
            return MaterialLibrary.Toon(c, 0, c * k);
        }

        /// <summary>
        /// Raycast mask that excludes layer 2 and the player, NPC, first-person hands, trigger,
        /// hologram and local-body layers, so rays only hit scenery and other solid objects.
        /// </summary>
        static int EnvMask => ~(1 << 2 | 1 << Layers.Player | 1 << Layers.NPC | 1 << Layers.FPHands | 1 << Layers.Trigger | 1 << Layers.Hologram | 1 << Layers.LocalBody);
        /// <summary>
        /// Ground height under a point, used to place telegraph marks on the floor.
        /// </summary>
        static float GroundY(Vector3 p)
        {
            // Casts from 3 units above p, down 40 units. A hit on the boss's own colliders is
            // rejected rather than skipped past, and that case falls through to 0, the same as no
            // hit at all.
            if (Physics.Raycast(p + Vector3.up * 3, Vector3.down, out var hit, 40, EnvMask, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<MowerBoss>() == null)
                return hit.point.y;
            return 0;
        }

        /// <summary>
        /// Flat glowing disc used as a landing telegraph, with no collider so it never blocks
        /// raycasts or the player.
        /// </summary>
        static GameObject Disc(string name, Vector3 at, float radius, Color c, float k = 1.6f)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            MaterialLibrary.SafeDestroy(g.GetComponent<Collider>());
            g.name = name;
            // Lifted 0.05 so the disc sits just above the ground surface.
            g.transform.position = at + Vector3.up * 0.05f;
            // Unity's cylinder primitive is 1 wide and 2 tall, so this scale gives the requested
            // radius and a thickness of 0.02.
            g.transform.localScale = new Vector3(radius * 2, 0.01f, radius * 2);
            g.GetComponent<Renderer>().sharedMaterial = Glow(c, k);
            g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return Track(g);
        }

        /// <summary>A glowing ring that can be scaled over time via positions array.</summary>
        static LineRenderer Ring(string name, Color c, float width, int points = 72)
        {
            // The ring's GameObject is tracked so ClearAll removes it. Callers receive the
            // LineRenderer and destroy its gameObject themselves.
            var g = new GameObject(name);
            var lr = g.AddComponent<LineRenderer>();
            lr.loop = true;
            lr.positionCount = points;
            lr.useWorldSpace = true;
            lr.widthMultiplier = width;
            // A fresh beam material per ring, with its vertical fade and band sharpening switched
            // off.
            lr.sharedMaterial = MaterialLibrary.BeamInstance(c, 1, 0, 2);
            lr.sharedMaterial.SetFloat("_VerticalFade", 0);
            lr.sharedMaterial.SetFloat("_BandSharpness", 0);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Track(g);
            return lr;
        }
        /// <summary>
        /// Rewrites every point of lr as a horizontal circle around c at height y. The loop flag
        /// closes the last point back to the first.
        /// </summary>
        static void SetRing(LineRenderer lr, Vector3 c, float r, float y = 0.25f, float wobble = 0)
        {
            int n = lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                // Points are spread evenly: with 72 points they sit 5° apart.
                float a = i / (float)n * Mathf.PI * 2;
                // The wobble term makes 7 vertical ripples around the ring. Adding r to the phase
                // makes the ripples move as the radius changes.
                lr.SetPosition(i, c + new Vector3(Mathf.Cos(a) * r, y + Mathf.Sin(a * 7 + r) * wobble, Mathf.Sin(a) * r));
            }
        }

        // -------------------------------------------------------------------------------
        // Blade Ring: expanding rings of spinning blades radiate out from the boss.
        // Jump over them.
        // -------------------------------------------------------------------------------
        public static void BladeRing(MowerBoss boss, Vector3 center, float delay, float speed, int rings)
        {
            // The boss's spin-up and pose are timed to the telegraph; a null boss still gets the
            // attack, just without animation.
            if (boss) boss.SpinUp(delay);
            if (boss) boss.Pose(-70, -25, -70, -25, delay + 0.4f, -10, 10);
            // Returns at once. Telegraph, toast and waves all run on the runner coroutine.
            R.StartCoroutine(BladeRoutine(boss, center, delay, speed, rings));
        }
        /// <summary>
        /// Telegraph phase, then launches the staggered waves. Each wave runs in its own RingWave
        /// coroutine, so waves overlap.
        /// </summary>
        static IEnumerator BladeRoutine(MowerBoss boss, Vector3 c, float delay, float speed, int rings)
        {
            var warn = Ring("BladeWarning", new Color(3, 0.4f, 0.2f), 0.35f);
            float t = 0;
            AlienGame.Audio.AudioManager.PlayLocal("mower_loop", c, 1, 70);
            // Stops early if the warning ring is destroyed (for example by ClearAll), and then
            // moves on to the waves immediately.
            while (t < delay && warn)
            {
                t += Time.deltaTime;
                float k = t / delay;
                // Radius 5.2 jitters by ±0.15 at 30 rad/s, and the width grows from 0.2 to 0.7 as
                // k goes from 0 to 1.
                SetRing(warn, c, 5.2f + Mathf.Sin(t * 30) * 0.15f, 0.12f);
                warn.widthMultiplier = 0.2f + k * 0.5f;
                yield return null;
            }
            if (warn) Object.Destroy(warn.gameObject);

            // The toast only shows when this boss is the arena's current boss and the player is
            // within 24 units of the centre.
            if (MowerArena.Instance && MowerArena.Instance.boss == boss && LocalPlayer &&
                (LocalPlayer.transform.position - c).magnitude < 24)
                AlienGame.UI.PlayerHUD.Instance?.ShowToast("BLADE RING! JUMP!");

            // Each later wave is 2 faster than the one before, and waves start 0.75 s apart with
            // no wait after the last. Example: speed 10 with 3 rings gives waves at 10, 12 and 14.
            for (int ci = 0; ci < rings; ci++)
            {
                // Started through R so it keeps running independently of this coroutine.
                R.StartCoroutine(RingWave(c, speed + ci * 2));
                if (ci < rings - 1) yield return new WaitForSeconds(0.75f);
            }
        }

        /// <summary>
        /// Expanding ring from radius 4.5 out to 48, carrying 40 blade cubes. It can hurt the
        /// player at most once.
        /// </summary>
        static IEnumerator RingWave(Vector3 center, float speed)
        {
            var lr = Ring("BladeRing", new Color(1.2f, 2.6f, 0.4f), 0.55f, 96);
            var t = lr.transform;

            // Make the spinning blades along the ring
            const int k = 40;
            // The blades are parented to the ring object, so destroying the ring at the end also
            // removes them.
            var bits = new List<Transform>();
            var matBlade = MaterialLibrary.Toon(new Color(0.35f, 0.75f, 0.2f), 0.004f);
            for (int i = 0; i < k; i++)
            {
                var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                MaterialLibrary.SafeDestroy(b.GetComponent<Collider>());
                // worldPositionStays is true, but positions are rewritten every frame anyway.
                b.transform.SetParent(t, true);
                b.transform.localScale = new Vector3(0.12f, 0.45f, 0.04f);
                b.GetComponent<Renderer>().sharedMaterial = matBlade;
                b.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                bits.Add(b.transform);
            }
            AlienGame.Audio.AudioManager.PlayLocal("launch", center, 1, 60);
            AlienGame.Core.Rumble.Pulse(0.4f, 0.7f, 0.2f);
            // Example: at speed 12 the ring takes (48 − 4.5) / 12 ≈ 3.6 s to reach its limit.
            float r = 4.5f;
            bool hit = false;
            // Checking t ends the wave if the ring was destroyed externally.
            while (t && r < 48)
            {
                r += speed * Time.deltaTime;
                SetRing(lr, center, r, 0.3f, 0.12f);
                for (int i = 0; i < k; i++)
                {
                    // Adding r × 0.02 to each blade's angle makes the whole set rotate as the ring
                    // expands.
                    float ang = i / (float)k * Mathf.PI * 2 + r * 0.02f;
                    bits[i].position = center + new Vector3(Mathf.Cos(ang) * r, 0.25f + Mathf.Abs(Mathf.Sin(r * 1.7f + i)) * 0.35f, Mathf.Sin(ang) * r);
                    bits[i].rotation = Quaternion.Euler(r * 90 + i * 40, ang * Mathf.Rad2Deg, r * 60);
                }
                var pc = LocalPlayer;
                if (!hit && pc)
                {
                    Vector3 to = pc.transform.position - center; float hy = to.y; to.y = 0;
                    // The player is hit when their horizontal distance is within 0.8 of the
                    // current radius and their feet are less than 0.65 above the centre height.
                    // Jumping high enough clears the blades.
                    if (Mathf.Abs(to.magnitude - r) < 0.8f && hy < 0.65f && CanHurt)
                    {
                        hit = true;
                        Hurt(20, "BLADE RING!");
                        // The shove pushes outward along the horizontal direction away from the
                        // centre, plus upward.
                        pc.Shove(to.normalized * 6 + Vector3.up * 4);
                    }
                }
                yield return null;
            }
            // Destroying the ring also destroys the blade children.
            if (t) Object.Destroy(t.gameObject);
        }

        // -------------------------------------------------------------------------------
        // Rock: tumbling hunk thrown out of the chute
        // -------------------------------------------------------------------------------
        public static void Rock(Vector3 from, Vector3 dir, float speed, int first)
        {
            var boss = MowerArena.Instance ? MowerArena.Instance.boss : null;
            // Only the first rock of a volley turns the chute, so later rocks in the same volley
            // don't re-aim it.
            if (boss && first == 1) boss.AimChute(dir);
            // About 40% of rocks become brown dirt cubes and the rest grey spheres, each with its
            // own size and colour.
            bool dirt = UnityEngine.Random.value < 0.4f;
            var prim = dirt ? PrimitiveType.Cube : PrimitiveType.Sphere;
            var rock = GameObject.CreatePrimitive(prim);
            MaterialLibrary.SafeDestroy(rock.GetComponent<Collider>());
            rock.name = "MowerRock";
            rock.transform.position = from;
            rock.transform.localScale = dirt ? new Vector3(0.45f, 0.35f, 0.4f) : new Vector3(0.55f, 0.45f, 0.5f);
            rock.transform.rotation = UnityEngine.Random.rotation;
            rock.GetComponent<Renderer>().sharedMaterial = dirt
                ? MaterialLibrary.Toon(new Color(0.42f, 0.3f, 0.18f), 0.006f)
                : MaterialLibrary.Toon(new Color(0.55f, 0.52f, 0.5f), 0.006f);
            Track(rock);

            // Rocks do 7 base damage within a 0.75 chest radius, warn with "ROCKS!", and tumble in
            // flight.
            R.StartCoroutine(Projectile(rock.transform, dir.normalized, speed, 7, 0.75f, "ROCKS!", true));
            AlienGame.Audio.AudioManager.PlayLocal("throw", from, 0.6f, 50);
            Puff(from, 0.5f, new Color(0.45f, 0.75f, 0.3f), 0.5f);
        }

        // -------------------------------------------------------------------------------
        // Seed pellet: fast glowing orange bead
        // -------------------------------------------------------------------------------
        public static void Pellet(Vector3 from, Vector3 dir, float speed)
        {
            var pellet = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            MaterialLibrary.SafeDestroy(pellet.GetComponent<Collider>());
            pellet.name = "SeedPellet";
            pellet.transform.position = from;
            pellet.transform.localScale = Vector3.one * 0.32f;
            var c = new Color(1, 0.55f, 0.15f);
            pellet.GetComponent<Renderer>().sharedMaterial = Glow(c, 2.5f);
            // A point light parented to the pellet, so it is destroyed along with it.
            var l = new GameObject("L").AddComponent<Light>();
            l.transform.SetParent(pellet.transform, false);
            l.type = LightType.Point; l.range = 2.5f; l.intensity = 2; l.color = c;
            Track(pellet);
            // Pellets do 4 base damage within a 0.6 radius, with no warning text and no tumbling.
            R.StartCoroutine(Projectile(pellet.transform, dir.normalized, speed, 4, 0.6f, null, false));
        }

        // Straight-line flight: stops on scenery, hurts the player on contact.
        static IEnumerator Projectile(Transform t, Vector3 dir, float speed, float damage, float hitRadius, string warn, bool tumble)
        {
            // Each projectile lives at most 5 s, then is removed even if it hit nothing.
            float life = 0;
            // The loop ends early if the object was destroyed elsewhere, for example by ClearAll.
            while (t && life < 5)
            {
                float dt = Time.deltaTime; life += dt;
                Vector3 delta = dir * speed * dt;
                // Looks ahead this frame's step plus 0.2. Colliders belonging to the boss or a
                // GnomeCopter are ignored, so shots are not stopped by them. Example: speed 30 at
                // 60 fps checks 0.5 + 0.2 = 0.7 ahead.
                if (Physics.Raycast(t.position, dir, out var hit, delta.magnitude + 0.2f, EnvMask, QueryTriggerInteraction.Ignore)
                    && !hit.collider.GetComponentInParent<MowerBoss>() && !hit.collider.GetComponentInParent<GnomeCopter>())
                {
                    Puff(hit.point, 0.6f, new Color(0.5f, 0.42f, 0.32f), 0.6f);
                    break;
                }
                // The move happens only after the scenery check, so a projectile never passes
                // through a wall within one frame.
                t.position += delta;
                if (tumble) t.Rotate(400 * dt, 250 * dt, 0);
                var pc = LocalPlayer;
                if (pc)
                {
                    // Squared distances avoid a square root. A 0.75 radius compares against
                    // 0.5625.
                    float distSq = (Chest(pc) - t.position).sqrMagnitude;
                    if (distSq < hitRadius * hitRadius)
                    {
                        // The projectile stops and puffs on contact even when CanHurt blocks the
                        // damage inside Hurt.
                        Hurt(damage, warn);
                        Puff(t.position, 0.5f, new Color(0.6f, 0.55f, 0.45f), 0.5f);
                        break;
                    }
                }
                yield return null;
            }
            if (t) Object.Destroy(t.gameObject);
        }

        // -------------------------------------------------------------------------------
        // Trimmer charge: red lane telegraph, then a hitbox that sweeps along the lane.
        // -------------------------------------------------------------------------------
        public const float ChargeHalfWidth = 4.8f;
        /// <summary>
        /// Starts a telegraphed charge from start to end. Units per second come from speed, which
        /// is clamped to at least 1.
        /// </summary>
        public static void ChargeLane(MowerBoss boss, Vector3 start, Vector3 end, float tele, int speed)
        {
            // The Max keeps the len / speed divisions in ChargeRoutine away from zero.
            R.StartCoroutine(ChargeRoutine(boss, start, end, tele, Mathf.Max(1, speed)));
        }
        static IEnumerator ChargeRoutine(MowerBoss boss, Vector3 start, Vector3 end, float tele, float speed)
        {
            // The lane is flattened to the horizontal plane. A near-zero length falls back to
            // world forward so LookRotation and the side axis stay valid.
            Vector3 dir = end - start; dir.y = 0;
            float len = dir.magnitude;
            dir = len > 0.01f ? dir / len : Vector3.forward;
            // Horizontal axis to the lane's right, used for the chevron offsets, the side test and
            // the shove direction.
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            // The whole lane uses the ground height under its start point.
            float y = GroundY(start);

            var mark = GameObject.CreatePrimitive(PrimitiveType.Cube);
            MaterialLibrary.SafeDestroy(mark.GetComponent<Collider>());
            mark.name = "ChargeLane";
            // The red lane is centred on the midpoint of start and end.
            mark.transform.position = new Vector3((start.x + end.x) * 0.5f, y + 0.04f, (start.z + end.z) * 0.5f);
            mark.transform.rotation = Quaternion.LookRotation(dir);
            // The width of 9.6 is twice ChargeHalfWidth, matching the hit test. The length len + 7
            // extends the mark 3.5 past each end.
            mark.transform.localScale = new Vector3(9.6f, 0.02f, len + 7);
            var laneColor = new Color(0.9f, 0.12f, 0.08f);
            mark.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(laneColor, 0, laneColor * 0.8f);
            mark.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Track(mark);

            // Yellow chevrons pointing along the lane
            var stripes = new List<GameObject>();
            var bm = Glow(new Color(1, 0.85f, 0.2f), 1.8f);
            // Chevron pairs every 4 units, from 6 along the lane up to len + 2. Example: len 20
            // gives rows at 6, 10, 14, 18 and 22.
            for (float along = 6; along < len + 2; along += 4)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    MaterialLibrary.SafeDestroy(s.GetComponent<Collider>());
                    // The y offset cancels start.y, so chevrons sit at ground height + 0.07, just
                    // above the red lane at +0.04.
                    s.transform.position = start + dir * along + right * (side * 0.9f) + Vector3.up * (y - start.y + 0.07f);
                    // Each side is yawed 40° toward the centre line, so the pair forms a chevron
                    // pointing along the lane.
                    s.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0, side * -40, 0);
                    s.transform.localScale = new Vector3(0.45f, 0.02f, 2.4f);
                    s.GetComponent<Renderer>().sharedMaterial = bm;
                    stripes.Add(Track(s));
                }
            }
            // The pose lasts for the telegraph, the charge (len / speed) and 0.3 s more.
            if (boss) boss.Pose(-38, 12, 10, 0, tele + len / speed + 0.3f, 0, 0);

            var pc = LocalPlayer;
            // Warns only when the player is within 7.8 of the lane's centre-line segment.
            if (pc && DistToLane(pc.transform.position, start, dir, len) < 7.8f)
                AlienGame.UI.PlayerHUD.Instance?.ShowToast("TRIMMER CHARGE! Get out of the red lane!");

            AlienGame.Audio.AudioManager.PlayLocal("alarm_beep", start, 0.8f, 60);
            float t = 0;
            // This loop has no boss check: the charge runs to completion even if the boss is gone,
            // unless ClearAll stops it.
            while (t < tele)
            {
                t += Time.deltaTime;
                // Square-wave flash, three times a second, between full emission and 35%.
                float pulse = Mathf.Repeat(t * 6, 1) > 0.5f ? 1 : 0.35f;
                // Renderer.material gives this renderer its own material instance, so the shared
                // lane material is left unchanged.
                if (mark) mark.GetComponent<Renderer>().material.SetColor("_EmissionColor", new Color(0.9f, 0.12f, 0.08f) * pulse);
                yield return null;
            }

            // Charge
            AlienGame.Audio.AudioManager.PlayLocal("mower_loop", start, 1, 80);
            AlienGame.Core.Rumble.Pulse(0.3f, 0.6f, 0.3f);
            // Example: a 30-unit lane at speed 15 lasts 2 s. The extra 0.1 s in the loop holds the
            // sweep at the end point briefly.
            float dur = len / speed;
            t = 0; bool hit = false;
            // The sweep point pos moves linearly along the lane, clamped at the end.
            while (t < dur + 0.1f)
            {
                t += Time.deltaTime;
                // Clamp01 pins pos to end during the extra 0.1 s.
                Vector3 pos = start + dir * (Mathf.Clamp01(t / dur) * len);
                var pc2 = LocalPlayer;
                if (!hit && pc2 && CanHurt)
                {
                    Vector3 d = pc2.transform.position - pos; d.y = 0;
                    float along = Vector3.Dot(d, dir), side = Vector3.Dot(d, right);
                    // Box hitbox relative to the sweep point: from 4.5 behind to 8 ahead, 4.8 to
                    // either side, and less than 3 above the lane's ground height. It triggers at
                    // most once per charge.
                    if (along > -4.5f && along < 8 && Mathf.Abs(side) < ChargeHalfWidth && pc2.transform.position.y - y < 3)
                    {
                        hit = true;
                        Hurt(28, "TRIMMED!");
                        // The player is thrown 13 sideways away from the centre line (a player
                        // exactly on it goes right), plus 6 forward and 6 up.
                        pc2.Shove(right * (side >= 0 ? 13 : -13) + dir * 6 + Vector3.up * 6);
                    }
                }
                // On about 40% of frames a grass puff spawns 7 ahead of the sweep point, scattered
                // up to 4 to either side.
                if (UnityEngine.Random.value < 0.4f) Puff(pos + dir * 7 + right * UnityEngine.Random.Range(-4f, 4f), 0.35f, new Color(0.35f, 0.72f, 0.2f), 1.2f);
                yield return null;
            }
            // The lane and chevrons are destroyed here; they are also tracked for ClearAll.
            if (mark) Object.Destroy(mark);
            foreach (var s in stripes) if (s) Object.Destroy(s);
        }
        /// <summary>
        /// Horizontal distance from p to the segment from s along unit direction d for len units.
        /// </summary>
        static float DistToLane(Vector3 p, Vector3 s, Vector3 d, float len)
        {
            Vector3 r = p - s; r.y = 0;
            // Clamping the projection to [0, len] measures to the nearest end beyond the segment.
            // Example: s at the origin, d = +z, len 20 and p = (3, 0, 25) give a = 20 and a
            // distance √(9 + 25) ≈ 5.83.
            float a = Mathf.Clamp(Vector3.Dot(r, d), 0, len);
            return (r - d * a).magnitude;
        }

        // -------------------------------------------------------------------------------
        // Crash into a hiding spot
        // -------------------------------------------------------------------------------
        public static void Crash(Vector3 at, Vector3 dir)
        {
            // Uses the default damage of 0, so the crash explosion is purely visual.
            Explosion(at + Vector3.up * 2, 2.5f);
            for (int i = 0; i < 10; i++) Puff(at + UnityEngine.Random.insideUnitSphere * 3f + Vector3.up * 2, 1, new Color(0.55f, 0.5f, 0.4f), 1.5f);
            // Every collider within 6 whose parent has a MowerCover shakes it. A cover with
            // several colliders is shaken once per collider.
            foreach (var co in Physics.OverlapSphere(at, 6))
            {
                var cover = co.GetComponentInParent<MowerCover>(); if (cover) cover.Shake(1.2f);
            }
            AlienGame.Audio.AudioManager.PlayLocal("impact_ceramic", at, 1, 80);
        }

        // -------------------------------------------------------------------------------
        // Water balloon lob: arcing blob -> blue splash
        // -------------------------------------------------------------------------------
        public static void Lob(Vector3 from, Vector3 target, float flight)
        {
            // The boss pose lasts the flight time plus 0.6 s.
            var boss = MowerArena.Instance ? MowerArena.Instance.boss : null;
            if (boss) boss.Pose(5, 0, -75, -20, flight + 0.6f, 0, 0);
            // Snaps the landing point to the ground so the disc, splash and hit test share that
            // height.
            target.y = GroundY(target);
            R.StartCoroutine(LobRoutine(from, target, flight));
        }
        /// <summary>
        /// Arcs a water blob onto target over flight seconds, then splashes and tests the player
        /// once on landing.
        /// </summary>
        static IEnumerator LobRoutine(Vector3 from, Vector3 target, float flight)
        {
            // The disc and edge ring both have radius 3.2. The hit test at landing uses 3.6.
            var mark = Disc("LobTarget", target, 3.2f, new Color(0.2f, 0.55f, 1f), 1.4f);
            // Blue ring around the landing spot
            var edge = Ring("LobEdge", new Color(0.4f, 1.2f, 2.6f), 0.15f, 48);
            SetRing(edge, target, 3.2f, 0.08f);
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            MaterialLibrary.SafeDestroy(ball.GetComponent<Collider>());
            ball.name = "WaterBlob";
            ball.transform.localScale = Vector3.one * 1.3f;
            ball.GetComponent<Renderer>().sharedMaterial = Glow(new Color(0.35f, 0.7f, 1f), 1.2f);
            Track(ball);
            AlienGame.Audio.AudioManager.PlayLocal("throw", from, 0.8f, 60);
            float t = 0;
            while (t < flight && ball)
            {
                t += Time.deltaTime; float d = t / flight;
                // Linear ground track plus a sine arc that peaks 14 above the straight line at the
                // halfway point.
                ball.transform.position = Vector3.Lerp(from, target, d) + Vector3.up * (Mathf.Sin(d * Mathf.PI) * 14);
                ball.transform.localScale = new Vector3(1.3f, 1.3f + Mathf.Sin(t * 20) * 0.15f, 1.3f);
                // 6.4 is the full disc diameter. The disc grows from 35% to 100% as the blob
                // falls.
                if (mark) mark.transform.localScale = new Vector3(6.4f, 0.01f, 6.4f) * (0.35f + 0.65f * d);
                yield return null;
            }
            if (mark) Object.Destroy(mark);
            if (edge) Object.Destroy(edge.gameObject);
            if (ball) Object.Destroy(ball);
            // Splash runs even if the blob was destroyed early, because the loop also ends when
            // ball is gone.
            Splash(target, 3.2f);
            // Wet, not explode
            var pc = LocalPlayer;
            if (pc)
            {
                Vector3 d = pc.transform.position - target;
                // The height check runs before y is zeroed: the player must be less than 3 above
                // the landing point, and any height below passes.
                if (d.y < 3)
                {
                    d.y = 0;
                    // Hit within 3.6 horizontally, pushed 8 away from the centre and 5 up.
                    if (d.magnitude < 3.6f) { Hurt(16, "SOAKED!"); pc.Shove(d.normalized * 8 + Vector3.up * 5); }
                }
            }
        }
        /// <summary>
        /// Visual-only water burst: an expanding ring plus 14 droplets. It never damages.
        /// </summary>
        public static void Splash(Vector3 at, float radius)
        {
            AlienGame.Audio.AudioManager.PlayLocal("impact_soft", at, 1, 60);
            var lr = Ring("Splash", new Color(0.5f, 1.4f, 2.8f), 0.4f, 48);
            R.StartCoroutine(SplashRing(lr, at, radius));
            var m = MaterialLibrary.Toon(new Color(0.45f, 0.75f, 1f), 0, new Color(0.2f, 0.4f, 0.8f));
            // All droplets share one material created per call.
            for (int i = 0; i < 14; i++)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                MaterialLibrary.SafeDestroy(d.GetComponent<Collider>());
                d.transform.position = at + Vector3.up * 0.3f;
                d.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.25f, 0.5f);
                d.GetComponent<Renderer>().sharedMaterial = m;
                Track(d);
                // A random horizontal direction, scaled separately on x and z (3–6 each) with 5–9
                // upward, so the spread is not perfectly circular.
                var a = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 v = new Vector3(a.x * UnityEngine.Random.Range(3f, 6f), UnityEngine.Random.Range(5f, 9f), a.y * UnityEngine.Random.Range(3f, 6f));
                R.StartCoroutine(Ballistic(d.transform, v, 1.1f));
            }
        }
        /// <summary>
        /// The ring grows from 0.5 to radius + 1 over 0.5 s while its width shrinks to zero.
        /// </summary>
        static IEnumerator SplashRing(LineRenderer lr, Vector3 at, float radius)
        {
            float t = 0;
            while (lr && t < 0.5f)
            {
                t += Time.deltaTime; float k = t / 0.5f;
                // Example: radius 3.2 halfway through (k = 0.5) gives a ring radius of 2.1 and a
                // width of 0.2.
                SetRing(lr, at, Mathf.Lerp(0.5f, radius + 1f, k), 0.15f);
                lr.widthMultiplier = 0.4f * (1 - k);
                yield return null;
            }
            if (lr) Object.Destroy(lr.gameObject);
        }
        /// <summary>
        /// Simple per-frame integration with gravity 18. There is no ground collision; the object
        /// is destroyed after life seconds.
        /// </summary>
        static IEnumerator Ballistic(Transform t, Vector3 v, float life)
        {
            float a = 0;
            // Velocity is updated before position, so each frame's move already includes that
            // frame's gravity.
            while (t && a < life) { float dt = Time.deltaTime; a += dt; v += Vector3.down * 18 * dt; t.position += v * dt; yield return null; }
            if (t) Object.Destroy(t.gameObject);
        }

        // -------------------------------------------------------------------------------
        // Leaf blower cone / whirlwind
        // -------------------------------------------------------------------------------
        public static void Wind(MowerBoss boss, float duration, int mode, float tele)
        {
            // A destroyed boss gets no attack, since the whole routine is positioned around it.
            if (!boss) return;
            R.StartCoroutine(WindRoutine(boss, duration, mode, tele));
        }
        /// <summary>
        /// Mode 1 is a whirlwind that pulls the player toward the boss; any other mode is a forward
        /// leaf-blower gust. The first tele seconds are a warning, and the effect is active for dur
        /// seconds after that.
        /// </summary>
        static IEnumerator WindRoutine(MowerBoss boss, float dur, int mode, float tele)
        {
            // Both modes share the timers, the leaf list and hurtTick below, but a given run only
            // ever uses one mode.
            bool pull = mode == 1;
            if (pull) boss.Pose(-60, -30, -60, -30, tele + dur, -30, 30);
            else boss.Pose(5, 0, -22, 8, tele + dur, 0, 0);
            if (LocalPlayer) AlienGame.UI.PlayerHUD.Instance?.ShowToast(
                pull ? "WHIRLWIND! Sprint AWAY from the blades!" : "LEAF BLOWER! Get out of the gust (or behind a gnome)!");
            AlienGame.Audio.AudioManager.PlayLocal("emp", boss.transform.position, 0.6f, 70);

            float t = 0;
            var leaves = new List<(Transform t, Vector3 v, float age)>();
            GameObject cone = null; Material coneM = null;
            // Engine hum for the whole attack, pitched down for the whirlwind.
            var hum = AlienGame.Audio.AudioManager.CreateLoop("mower_loop", boss.transform, 0.9f, true);
            // The hum is tracked so ClearAll removes it if the routine is stopped early.
            if (hum) { Track(hum.gameObject); hum.pitch = pull ? 0.7f : 1.6f; hum.maxDistance = 60; hum.Play(); }
            float hurtTick = 0;
            // Ends early if the boss is destroyed or dies, and the cleanup below still runs.
            while (t < tele + dur && boss && !boss.Dead)
            {
                var dt = Time.deltaTime;
                t += dt;
                bool blowing = t >= tele;
                // Falls back to the boss transform when no muzzle is assigned.
                var muz = boss.muzzle ? boss.muzzle : boss.transform;
                Vector3 origin = pull ? boss.transform.position + Vector3.up * 1.5f : muz.position;
                // The gust direction is flattened. If the muzzle points nearly straight up or
                // down, the boss's forward is used instead.
                Vector3 fwd = muz.forward; fwd.y = 0; fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : boss.transform.forward;

                // One leaf per frame during the warning and three per frame while active, so the
                // leaf count depends on frame rate.
                int n = blowing ? 3 : 1;
                for (int i = 0; i < n; i++)
                {
                    var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    MaterialLibrary.SafeDestroy(g.GetComponent<Collider>());
                    g.name = "Leaf";
                    g.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.25f, 0.45f);
                    g.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(LeafColors[UnityEngine.Random.Range(0, LeafColors.Length)]);
                    g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    Track(g);
                    Vector3 pos, v;
                    if (pull)
                    {
                        // Whirlwind leaves spawn anywhere on a ring 8–26 from the boss, at heights
                        // 0.3–3.
                        float a = UnityEngine.Random.value * Mathf.PI * 2, rr = UnityEngine.Random.Range(8f, 26f);
                        pos = boss.transform.position + new Vector3(Mathf.Cos(a) * rr, UnityEngine.Random.Range(0.3f, 3f), Mathf.Sin(a) * rr);
                        Vector3 toB = boss.transform.position - pos; toB.y = 0;
                        // The velocity combines an inward component with a tangential one, so
                        // leaves spiral toward the boss. Both are larger once the effect is
                        // active.
                        v = toB.normalized * (blowing ? 10 : 4) + Vector3.Cross(Vector3.up, toB.normalized) * (blowing ? 14 : 6);
                    }
                    else
                    {
                        pos = origin;
                        // Blower leaves leave the muzzle along fwd with random spread. They are
                        // fast (18–26) while blowing and slow (3–6) during the warning.
                        v = (fwd + UnityEngine.Random.insideUnitSphere * 0.25f).normalized * (blowing ? UnityEngine.Random.Range(18f, 26f) : UnityEngine.Random.Range(3f, 6f));
                    }
                    g.transform.position = pos;
                    leaves.Add((g.transform, v, 0));
                }
                // Iterates backwards so RemoveAt does not skip the next entry.
                for (int i = leaves.Count - 1; i >= 0; i--)
                {
                    // Tuples are values, so the updated velocity and age are written back at the
                    // end of the iteration.
                    var (lt, v, age) = leaves[i];
                    age += dt;
                    // Leaves expire after 2.2 s or if they were destroyed elsewhere.
                    if (!lt || age > 2.2f) { if (lt) Object.Destroy(lt.gameObject); leaves.RemoveAt(i); continue; }
                    if (pull)
                    {
                        Vector3 toB = boss.transform.position - lt.position; toB.y = 0;
                        // Whirlwind leaves accelerate toward the boss at 12 units/s², and their
                        // vertical speed eases toward 2.
                        v += toB.normalized * 12 * dt;
                        v.y = Mathf.Lerp(v.y, 2, dt);
                    }
                    else v += Vector3.down * (blowing ? 1 : 6) * dt;
                    lt.position += v * dt; lt.Rotate(500 * dt, 300 * dt, 200 * dt);
                    leaves[i] = (lt, v, age);
                }

                // The cone is created once, on the first active frame, and only in blower mode.
                if (blowing && !pull && !cone)
                {
                    // One cone for the whole gust.
                    cone = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    MaterialLibrary.SafeDestroy(cone.GetComponent<Collider>()); cone.name = "GustCone";
                    // The alpha of 0.25 makes the cone a faint translucent volume.
                    coneM = MaterialLibrary.BeamInstance(new Color(0.9f, 1.2f, 1.1f, 0.25f), 8, -4, 0.6f);
                    coneM.SetFloat("_VerticalFade", 0.2f);
                    cone.GetComponent<Renderer>().sharedMaterial = coneM;
                    Track(cone);
                }
                if (cone)
                {
                    // The cylinder's length axis is aimed along fwd. With a y scale of 16 it is 32
                    // long, so centring it 16 ahead spans from the muzzle to 32 out, with a radius
                    // of 4.5.
                    cone.transform.position = origin + fwd * 16;
                    cone.transform.rotation = Quaternion.FromToRotation(Vector3.up, fwd);
                    cone.transform.localScale = new Vector3(9, 16, 9);
                }

                var pc = LocalPlayer;
                if (blowing && pc && CanHurt)
                {
                    var cc = pc.GetComponent<CharacterController>();
                    Vector3 to = pc.transform.position - origin; to.y = 0;
                    // Player effects apply only while active, while the player exists and while
                    // CanHurt holds.
                    if (pull)
                    {
                        float dist = to.magnitude;
                        // Within 32 of the boss, the player is dragged toward it at 4.6 units/s
                        // through CharacterController.Move, which still respects collisions.
                        if (dist < 32 && cc && cc.enabled)
                        {
                            // to points from the boss to the player, so -to moves the player
                            // toward the boss.
                            cc.Move(-to.normalized * 4.6f * dt);
                            Missions.Planets.HealthHUD.Warn("WHIRLWIND!");
                        }
                        hurtTick -= dt;
                        // Within 8.5, 8 base damage every 0.25 s (32 per second before scaling).
                        // The tick counts down every active frame, so the first hit in range comes
                        // at once.
                        if (dist < 8.5f && hurtTick <= 0) { hurtTick = 0.25f; Hurt(8, "THE BLADES!"); }
                    }
                    else
                    {
                        // The gust cone for damage is up to 34 away and within 24° of fwd,
                        // measured on the horizontal plane.
                        float dist = to.magnitude, ang = Vector3.Angle(fwd, to);
                        // Line of sight is tested to 1 above the player's feet with props removed
                        // from the mask, so props never block the gust; MowerCover blocks through
                        // BehindCover instead.
                        if (dist < 34 && ang < 24 && !Physics.Linecast(origin, pc.transform.position + Vector3.up, EnvMask & ~(1 << Layers.Props), QueryTriggerInteraction.Ignore)
                            && !BehindCover(origin, pc.transform.position))
                        {
                            // Pushes the player 7.2 units/s downwind and slightly up while they
                            // are in the gust.
                            if (cc && cc.enabled) cc.Move((fwd * 7.2f + Vector3.up * 0.4f) * dt);
                            hurtTick -= dt;
                            // 1.25 base damage every 0.25 s, 5 per second before scaling. The tick
                            // only counts down while the player is in the gust.
                            if (hurtTick <= 0) { hurtTick = 0.25f; Hurt(1.25f, "LEAF BLOWER!"); }
                        }
                    }
                }
                yield return null;
            }
            // Cleanup for both normal completion and an early exit on boss death.
            if (cone) Object.Destroy(cone); if (hum) Object.Destroy(hum.gameObject);
            foreach (var g in leaves) if (g.t) Object.Destroy(g.t.gameObject);
        }
        /// <summary>
        /// True if any collider on any layer along the ray from the origin to 1 above the player
        /// belongs to a MowerCover, whatever else lies in between.
        /// </summary>
        static bool BehindCover(Vector3 from, Vector3 to)
        {
            Vector3 d = to + Vector3.up - from;
            // RaycastAll returns every hit along the ray, not just the first, so cover behind
            // other geometry still counts.
            var hits = Physics.RaycastAll(from, d.normalized, d.magnitude, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits) if (h.collider.GetComponentInParent<MowerCover>()) return true;
            return false;
        }

        // -------------------------------------------------------------------------------
        // Gas cans: weed-killer canister, green gas cloud
        // -------------------------------------------------------------------------------
        public static void Gas(Vector3 from, Vector3 target, float duration)
        {
            // A fixed 1-second pose, independent of the cloud duration.
            var boss = MowerArena.Instance ? MowerArena.Instance.boss : null;
            if (boss) boss.Pose(-20, -40, -20, -40, 1, -25, 25);
            // The canister lands and the cloud forms at ground height.
            target.y = GroundY(target);
            R.StartCoroutine(GasRoutine(from, target, duration));
        }
        /// <summary>
        /// Throws a canister in an arc, waits 0.7 s, then keeps a damaging gas cloud at target for
        /// duration seconds.
        /// </summary>
        static IEnumerator GasRoutine(Vector3 from, Vector3 target, float duration)
        {
            // Uses the canister model if it loads, and otherwise a plain capsule.
            var prefab = Resources.Load<GameObject>("Models/B16B_WeedCan");
            var can = prefab ? Object.Instantiate(prefab) : GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // All colliders on the model are removed, so the canister cannot block rays or the
            // player.
            foreach (var co in can.GetComponentsInChildren<Collider>()) Object.Destroy(co);
            can.name = "WeedCan";
            Track(can);
            // The disc radius of 4.6 matches the damage radius used below.
            var mark = Disc("GasTarget", target, 4.6f, new Color(0.5f, 0.9f, 0.1f), 0.9f);

            float t = 0, flight = 1.1f;
            while (t < flight && can)
            {
                t += Time.deltaTime; float d = t / flight;
                // The arc peaks 9 above the straight line at the midpoint of a 1.1 s flight. The
                // disc grows from 30% to 100% of its 9.2 diameter.
                can.transform.position = Vector3.Lerp(from, target, d) + Vector3.up * Mathf.Sin(d * Mathf.PI) * 9;
                can.transform.Rotate(300 * Time.deltaTime, 0, 180 * Time.deltaTime);
                if (mark) mark.transform.localScale = new Vector3(9.2f, 0.01f, 9.2f) * (0.3f + 0.7f * d);
                yield return null;
            }
            // Snaps to the exact target and tips 75° onto its side at a random yaw.
            if (can) { can.transform.position = target; can.transform.rotation = Quaternion.Euler(0, UnityEngine.Random.value * 360, 75); }
            AlienGame.Audio.AudioManager.PlayLocal("cloak_on", target, 0.8f, 40);
            // A 0.7 s pause before the cloud appears and damage starts.
            yield return new WaitForSeconds(0.7f);
            if (mark) mark.GetComponent<Renderer>().sharedMaterial = Glow(new Color(0.45f, 0.95f, 0.1f), 1.2f);

            var puffs = new List<Transform>();
            var gm = MaterialLibrary.BeamInstance(new Color(0.55f, 1.4f, 0.2f, 0.5f), 0, 0.3f, 0.9f);
            gm.SetFloat("_VerticalFade", 0);
            // Puff 0 is a large central sphere. Puffs 1–8 sit on a radius of 2.53 at 40° steps,
            // and the whole set rotates at 0.3 rad/s.
            for (int i = 0; i < 9; i++)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                MaterialLibrary.SafeDestroy(d.GetComponent<Collider>());
                d.name = "GasPuff";
                d.GetComponent<Renderer>().sharedMaterial = gm;
                d.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Track(d);
                puffs.Add(d.transform);
            }
            float life = 0, tick = 0;
            while (life < duration)
            {
                float dt = Time.deltaTime;
                life += dt;
                // Fades in over 0.8 s, and during the last second is scaled by the time remaining.
                // Example: with duration 6, at life 5.5 grow = 1 × 0.5.
                float grow = Mathf.Clamp01(life / 0.8f) * (life > duration - 1 ? duration - life : 1);
                for (int i = 0; i < puffs.Count; i++)
                {
                    if (puffs[i])
                    {
                        // i = 0 is included in the angle spacing, so the 8 outer puffs leave one
                        // 40° slot empty.
                        float a = i / (float)puffs.Count * Mathf.PI * 2 + life * 0.3f;
                        // The centre puff stays on the axis.
                        float rr = i == 0 ? 0f : 2.53f;
                        puffs[i].position = target + new Vector3(Mathf.Cos(a) * rr, 1 + Mathf.Sin(life * 1.3f + i) * 0.3f, Mathf.Sin(a) * rr);
                        puffs[i].localScale = Vector3.one * (i == 0 ? 4.5f : 3.4f) * grow;
                    }
                }
                var pc = LocalPlayer;
                tick -= dt;
                if (pc && tick <= 0)
                {
                    Vector3 dtg = pc.transform.position - target; float yd = dtg.y; dtg.y = 0;
                    // Inside 4.6 horizontally and less than 3.5 above the target, 3.5 base damage
                    // every 0.25 s. The tick resets only on a hit, so entering the cloud hurts at
                    // once.
                    if (dtg.magnitude < 4.6f && yd < 3.5f) { tick = 0.25f; Hurt(3.5f, "WEED KILLER!"); }
                }
                yield return null;
            }
            // The loop runs for the full duration regardless of whether the mark or can still
            // exist.
            foreach (var p in puffs) if (p) Object.Destroy(p.gameObject);
            if (mark) Object.Destroy(mark);
            if (can) Object.Destroy(can);
        }

        // -------------------------------------------------------------------------------
        // Gnome bomb drop near player
        // -------------------------------------------------------------------------------
        public static void GnomeBomb(Vector3 target, float delay)
        {
            // Ground-snapped target for the disc, the fall and the blast.
            target.y = GroundY(target);
            R.StartCoroutine(BombRoutine(target, delay));
        }
        /// <summary>
        /// Drops a spinning gnome from the sky onto the target over delay seconds, then explodes it
        /// for damage and sprays confetti.
        /// </summary>
        static IEnumerator BombRoutine(Vector3 target, float delay)
        {
            var mark = Disc("BombTarget", target, 3.6f, new Color(1f, 0.2f, 0.1f), 1.5f);
            // Gnome model spinning its way down from the sky.
            var prefab = Resources.Load<GameObject>("Models/B16B_GnomeBomb");
            var gnome = prefab ? Object.Instantiate(prefab) : GameObject.CreatePrimitive(PrimitiveType.Capsule);
            foreach (var co in gnome.GetComponentsInChildren<Collider>()) Object.Destroy(co);
            gnome.name = "GnomeBomb";
            Track(gnome);
            // The fall starts 50 above the target, offset 5 on x and 4 on z so it comes in at a
            // slant.
            var sky = target + new Vector3(5, 50, 4);
            float t = 0;
            while (t < delay && gnome)
            {
                t += Time.deltaTime; float d = t / delay;
                // d squared eases the fall in: at half time the gnome has covered only a quarter
                // of the distance.
                gnome.transform.position = Vector3.Lerp(sky, target, d * d);
                // Points the model's nose along the fall direction and spins it 300° per second
                // about that axis.
                gnome.transform.rotation = Quaternion.LookRotation((target - sky).normalized) * Quaternion.Euler(90, t * 300, 0);
                if (mark) mark.transform.localScale = new Vector3(7.2f, 0.01f, 7.2f) * (0.3f + 0.7f * d);
                // A white smoke trail spawns above the gnome on about 30% of frames.
                if (UnityEngine.Random.value < 0.3f) Puff(gnome.transform.position + Vector3.up * 1.5f, 0.35f, new Color(0.9f, 0.9f, 0.9f), 0.5f);
                yield return null;
            }
            if (mark) Object.Destroy(mark);
            if (gnome) Object.Destroy(gnome);
            // Radius 3.6 matches the telegraph disc, with 24 base damage.
            Explosion(target + Vector3.up * 0.6f, 3.6f, 24, "GNOME BOMB!");
            Confetti(target + Vector3.up, 18);
        }

        // -------------------------------------------------------------------------------
        // Generic explosion (bomb, boom car). Damages player inside radius.
        // -------------------------------------------------------------------------------
        public static void Explosion(Vector3 at, float radius, float damage = 0, string warn = null)
        {
            // Fireball sphere with an inner glowing core and a point light. Boom expands it and
            // removes it after about 0.45 s.
            var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            MaterialLibrary.SafeDestroy(g.GetComponent<Collider>());
            g.name = "Boom";
            g.transform.position = at;
            g.GetComponent<Renderer>().sharedMaterial = FireMat;
            g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The core is parented to the fireball, so it scales and is destroyed with it.
            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            MaterialLibrary.SafeDestroy(core.GetComponent<Collider>());
            core.transform.SetParent(g.transform, false);
            core.transform.localScale = Vector3.one * 0.45f;
            core.GetComponent<Renderer>().sharedMaterial = Glow(new Color(1, 0.75f, 0.3f), 2.2f);
            core.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var l = new GameObject("L").AddComponent<Light>();
            l.transform.SetParent(g.transform, false);
            // Light range is three times the radius. Boom fades the intensity from 5 to 0.
            l.type = LightType.Point; l.range = radius * 3; l.intensity = 5; l.color = new Color(1, 0.6f, 0.3f);
            Track(g);

            // Volume scales with size up to radius 4. Example: radius 2.5 plays at 0.625.
            AlienGame.Audio.AudioManager.PlayLocal("impact_ceramic", at, Mathf.Clamp01(radius / 4), 70);
            if (damage > 0)
            {
                var pc = LocalPlayer;
                if (pc)
                {
                    // Damage is checked once, at the instant of the explosion. The chest must be
                    // within radius + 0.5 of the centre.
                    if ((Chest(pc) - at).magnitude < radius + 0.5f)
                    {
                        Hurt(damage, warn);
                        Vector3 s = pc.transform.position - at; s.y = 0;
                        // The shove goes horizontally away from the blast centre, 6 outward and 5
                        // up.
                        pc.Shove(s.normalized * 6 + Vector3.up * 5);
                    }
                }
            }
            // The fireball starts at its primitive size and is resized by Boom from the first
            // frame.
            R.StartCoroutine(Boom(g.transform, l, radius));
            // Smoke puff size is 0.22 × radius, capped at 1.2. Example: radius 3.6 gives 0.792.
            Puff(at + Vector3.up * radius * 0.5f, Mathf.Min(1.2f, radius * 0.22f), new Color(0.55f, 0.53f, 0.5f), 3.5f);
        }
        /// <summary>
        /// Cached fireball material shared by all explosions.
        /// </summary>
        static Material fireMat;
        static Material FireMat
        {
            get
            {
                // Rebuilt if the cached material was destroyed, as Unity's null check reports.
                if (fireMat) return fireMat;
                fireMat = MaterialLibrary.BeamInstance(new Color(2.4f, 0.9f, 0.25f, 0.9f), 0, 0, 1.3f);
                fireMat.SetFloat("_VerticalFade", 0);
                fireMat.SetFloat("_BandSharpness", 0);
                return fireMat;
            }
        }
        /// <summary>
        /// Over 0.45 s, grows the fireball to a diameter of 2 × radius with a square-root ease
        /// (fast start) and fades the light.
        /// </summary>
        static IEnumerator Boom(Transform t, Light l, float radius)
        {
            float k = 0;
            while (t && k < 1)
            {
                k += Time.deltaTime / 0.45f;
                // Example: at k = 0.25 the scale is radius × 2 × 0.5, so the diameter equals the
                // radius.
                t.localScale = Vector3.one * radius * 2 * Mathf.Sqrt(k);
                l.intensity = 5 * (1 - k);
                yield return null;
            }
            if (t) Object.Destroy(t.gameObject);
        }

        /// <summary>
        /// Autumn palette picked at random for whirlwind and gust leaves.
        /// </summary>
        static readonly Color[] LeafColors = { new Color(0.95f, 0.55f, 0.1f), new Color(0.85f, 0.3f, 0.08f), new Color(0.95f, 0.8f, 0.2f), new Color(0.5f, 0.7f, 0.2f) };

        // -------------------------------------------------------------------------------
        // Confetti burst
        // -------------------------------------------------------------------------------
        public static void Confetti(Vector3 at, int n)
        {
            // Spawns n tumbling cubes at one point, cycling through ConfettiColors in order.
            for (int i = 0; i < n; i++)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                MaterialLibrary.SafeDestroy(g.GetComponent<Collider>());
                g.transform.position = at;
                g.transform.localScale = new Vector3(0.22f, 0.14f, 0.05f);
                g.transform.rotation = UnityEngine.Random.rotation;
                // Colours repeat every five pieces.
                g.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(ConfettiColors[i % ConfettiColors.Length]);
                Track(g);
                // Random velocity up to 7 in any direction.
                Vector3 v = UnityEngine.Random.insideUnitSphere * 7f;
                // The vertical part is forced upward with at least 5, so every piece pops up
                // before falling.
                v.y = Mathf.Abs(v.y) + 5;
                R.StartCoroutine(Tumble(g.transform, v, 1.6f));
            }
        }
        static readonly Color[] ConfettiColors =
        {
            new Color(1f, 0.2f, 0.2f), new Color(0.2f, 0.4f, 1f), new Color(1f, 0.85f, 0.2f),
            new Color(0.97f, 0.97f, 0.97f), new Color(0.3f, 0.85f, 0.3f),
        };
        /// <summary>
        /// Falls under gravity 16 and lands at world y = 0.05, not the ground under the piece.
        /// Pieces spin only while airborne and are removed after life seconds.
        /// </summary>
        static IEnumerator Tumble(Transform t, Vector3 v, float life)
        {
            float a = 0; Vector3 spin = UnityEngine.Random.insideUnitSphere * 720;
            while (t && a < life)
            {
                a += Time.deltaTime;
                float dt = Time.deltaTime;
                v += Vector3.down * 16 * dt;
                t.position += v * dt;
                // On reaching the floor height the piece is clamped and stops, and then rests for
                // the remainder of its life.
                if (t.position.y < 0.05f)
                {
                    t.position = new Vector3(t.position.x, 0.05f, t.position.z);
                    v = Vector3.zero;
                }
                else t.Rotate(spin * dt);
                yield return null;
            }
            if (t) Object.Destroy(t.gameObject);
        }

        // -------------------------------------------------------------------------------
        // Puff graphics — simple growing spheres, pooled and capped
        // -------------------------------------------------------------------------------
        static readonly System.Collections.Generic.Stack<Transform> puffPool = new System.Collections.Generic.Stack<Transform>();
        /// <summary>
        /// Puffs currently animating. Incremented in Puff and decremented when a PuffRoutine ends.
        /// </summary>
        static int livePuffs;
        /// <summary>
        /// Short rising smoke sphere. Reuses a pooled sphere when one is available; pooled and new
        /// puffs are tracked, so ClearAll removes them.
        /// </summary>
        public static void Puff(Vector3 at, float size, Color c, float rise = 1f)
        {
            // Above 140 live puffs the request is dropped silently.
            if (livePuffs > 140) return;
            Transform t = null;
            while (puffPool.Count > 0 && !t) t = puffPool.Pop();
            // Pops past any pooled entries that were destroyed. If the pool runs dry, a new sphere
            // is built.
            if (!t)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                MaterialLibrary.SafeDestroy(g.GetComponent<Collider>());
                g.name = "Puff";
                g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // New puffs are tracked so ClearAll can destroy them; reused ones are already in
                // the list unless pruned.
                t = Track(g).transform;
            }
            t.gameObject.SetActive(true);
            t.position = at;
            t.localScale = Vector3.one * 0.01f;
            // The colour is reapplied on every reuse because pooled spheres keep the last caller's
            // material.
            t.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(c, 0.004f);
            // Paired with the decrement at the end of PuffRoutine. If the coroutine is stopped, R
            // or ClearAll resets the count instead.
            livePuffs++;
            R.StartCoroutine(PuffRoutine(t, size, rise));
        }
        /// <summary>
        /// Drifts upward at rise per second with small sideways wander over 1.1 s, then deactivates
        /// and returns to the pool.
        /// </summary>
        static IEnumerator PuffRoutine(Transform t, float size, float rise)
        {
            float a = 0, life = 1.1f;
            Vector3 drift = new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), rise, UnityEngine.Random.Range(-0.4f, 0.4f));
            while (t && a < life)
            {
                float dt = Time.deltaTime;
                a += dt;
                float k = a / life;
                t.position += drift * dt;
                // Scale follows a sine hump over k × 1.15, so it reaches zero at about k = 0.87
                // and stays hidden for the rest of the life. Example: at k ≈ 0.435 the size is
                // size × 1.035.
                t.localScale = Vector3.one * size * Mathf.Sin(Mathf.Min(1, k * 1.15f) * Mathf.PI) * (0.6f + k);
                yield return null;
            }
            // The count is released even if the transform was destroyed mid-flight.
            livePuffs--;
            if (t)
            {
                t.gameObject.SetActive(false);
                // Only surviving puffs go back to the pool, already deactivated.
                puffPool.Push(t);
            }
        }
    }
}
