using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Boss.Mower;
using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// What Dungeon Crawl enemies shoot to hurt you (1.9.voyage-two): thrown shots, ground slams
    /// and beams, each with its own cheap visuals, kept apart from the boss fight's attack code.
    /// </summary>
    public static class DungeonAttacks
    {
        /// <summary>
        /// Everything spawned is kept here so ClearAll can remove it.
        /// </summary>
        static readonly List<GameObject> live = new List<GameObject>();
        static Runner runner;
        // Listeners can react to a hit on the player and to an attack being launched.
        public static System.Action<float, string> Hurted;            // damage, warning
        public static System.Action<Vector3, bool, float> Fired;      // (from | target, slam, delay)

        // Every spawned visual owns its material, so it's released with the shot. Leaking one a
        // fight was how the poison beam ended up 40 materials deep (29.5s Update).
        static void Own(GameObject g, Material m) { g.AddComponent<OwnedMaterial>().mat = m; }

        /// <summary>
        /// One lazily made host runs every coroutine, so ClearAll's StopAllCoroutines halts all
        /// attacks in flight. If the host is destroyed, the Unity null check makes a fresh one.
        /// </summary>
        static Runner R
        {
            get
            {
                if (!runner)
                {
                    var go = new GameObject("DungeonAttacks");
                    runner = go.AddComponent<Runner>();
                }
                return runner;
            }
        }

        /// What a thrown shot stops on: the default raycast layers minus the game's own layers
        /// 8-14, so throws stop on a rock or a wall.
        public static int EnvMask => Physics.DefaultRaycastLayers & ~(0x7F << 8);

        public static void ClearAll()
        {
            // Child point lights go with their parent shot. Stopping coroutines afterwards leaves
            // no routine waiting to land a slam or tick a beam.
            foreach (var g in live) if (g) Object.Destroy(g);
            live.Clear();
            if (runner) runner.StopAllCoroutines();
        }

        /// <summary>
        /// Destroyed entries are pruned on every add, so the list doesn't grow across a long fight.
        /// </summary>
        static GameObject Track(GameObject g) { live.RemoveAll(x => !x); live.Add(g); return g; }

        public static Color ColorOf(ShotStyle s)
        {
            switch (s)
            {
                case ShotStyle.Rock:    return new Color(0.55f, 0.45f, 0.35f);
                case ShotStyle.Ice:     return new Color(0.6f, 0.95f, 1f);
                case ShotStyle.Spore:   return new Color(0.75f, 1f, 0.35f);
                case ShotStyle.Fire:    return new Color(1f, 0.45f, 0.1f);
                case ShotStyle.Torpedo: return new Color(0.4f, 0.8f, 1f);
                case ShotStyle.Wisp:    return new Color(0.6f, 1f, 0.75f);
                case ShotStyle.Bolt:    return new Color(1f, 0.25f, 0.25f);
                case ShotStyle.Gear:    return new Color(0.85f, 0.7f, 0.35f);
                case ShotStyle.Chip:    return new Color(1f, 0.3f, 0.9f);
                // Any style not listed gets pink.
                default:                return new Color(1f, 0.35f, 0.6f);
            }
        }

        static PlayerController LocalPlayer => PlayerController.Instance;
        static bool CanHurt
        {
            get
            {
                var ph = PlayerHealth.Local;
                var mc = MissionController.Instance;
                // InputFocus.PlayerHasFocus, not just the ride: a shot landing while the dungeon
                // crawl, a ride, or an endless perk picker has the player's input would chip them
                // out from under the menu the player is having trouble with (1.9.games-again).
                return ph && !ph.Dead && InputFocus.PlayerHasFocus && (!mc || !mc.Ended);
            }
        }

        public static void Hurt(float dmg, string warn = null)
        {
            if (!CanHurt) return;
            // Listeners get the damage before the 1.3 bump and the boss multiplier.
            Hurted?.Invoke(dmg, warn);
            dmg *= 1.3f;                      // crawl damage bumped up (1.9.the-lever)
            // For example, 10 damage becomes 13, then is multiplied again while a DungeonBoss is
            // fighting.
            PlayerHealth.Local.Damage(DungeonBoss.AnyFighting ? dmg * AlienGame.Boss.BossScaling.DamageMul() : dmg);
            if (warn != null) AlienGame.Missions.Planets.HealthHUD.Warn(warn);
        }

        /// Chest height, so a throw or a beam lands where the player is standing rather than
        /// at their boots.
        public static Vector3 Chest(PlayerController pc)
        {
            var cc = pc.GetComponent<CharacterController>();
            // A 2 m controller gives a point 1.2 m up. Without a controller, 1 m is used.
            return pc.transform.position + Vector3.up * (cc ? cc.height * 0.6f : 1f);
        }

        public static Material Glow(Color c, float k = 2f)
            => MaterialLibrary.Toon(c, 0f, c * k);

        // -------------------------------------------------------------- throwables

        /// A chip, a rock, a torpedo: a blob flown at the player and Destroyed on a surface.
        public static void Shot(Vector3 from, Vector3 velocity, ShotStyle style, float damage)
        {
            Fired?.Invoke(from, false, 0f);
            var col = ColorOf(style);
            // Rock and Gear are opaque and unlit by a light. Every other style glows and carries
            // its own point light.
            bool solid = style == ShotStyle.Rock || style == ShotStyle.Gear;
            var go = GameObject.CreatePrimitive(style == ShotStyle.Rock || style == ShotStyle.Ice || style == ShotStyle.Gear
                ? PrimitiveType.Cube : PrimitiveType.Sphere);
            // Hits come from the raycast and chest distance in Fly, so the shot needs no collider.
            MaterialLibrary.SafeDestroy(go.GetComponent<Collider>());
            go.name = "DungeonShot";
            go.transform.position = from;
            // The size also sets hitRadius as 0.6 + radius * 0.3. A rock gives 0.75, the default
            // style 0.696.
            float radius = style == ShotStyle.Rock ? 0.5f : style == ShotStyle.Ice ? 0.3f : style == ShotStyle.Torpedo ? 0.35f : 0.32f;
            go.transform.localScale = style == ShotStyle.Gear ? new Vector3(0.5f, 0.5f, 0.12f)
                                    : style == ShotStyle.Torpedo ? new Vector3(0.22f, 0.22f, 0.6f)
                                    : style == ShotStyle.Ice ? new Vector3(0.12f, 0.12f, 0.6f)
                                    : Vector3.one * radius;
            // LookRotation warns on a zero vector, so a still shot faces world forward.
            go.transform.rotation = Quaternion.LookRotation(velocity.sqrMagnitude > 0.01f ? velocity : Vector3.forward);
            go.GetComponent<Renderer>().sharedMaterial = solid ? MaterialLibrary.Toon(col, 0.006f) : Glow(col, 2.5f);
            go.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (!solid)
            {
                // One point light won't tell a hundred spores apart, but ten will drown the floor.
                var lg = new GameObject("L");
                lg.transform.SetParent(go.transform, false);
                var pl = lg.AddComponent<Light>(); pl.type = LightType.Point; pl.range = 3f; pl.intensity = 2f; pl.color = col;
            }
            Track(go);
            AudioManager.PlayLocal(solid ? "throw" : "zap", from, 0.45f, 40f);
            R.StartCoroutine(Fly(go.transform, velocity, style, damage, 0.6f + radius * 0.3f));
        }

        static IEnumerator Fly(Transform t, Vector3 v, ShotStyle style, float damage, float hitRadius)
        {
            float life = 0f;
            bool spin = style == ShotStyle.Rock || style == ShotStyle.Gear;
            // Whatever happens, a shot is removed after 6 seconds.
            while (t && life < 6f)
            {
                float dt = Time.deltaTime;
                life += dt;
                // Rocks lob under their own weight; chips, torpedoes and spores don't bother.
                if (style == ShotStyle.Rock) v += Vector3.down * 6f * dt;
                Vector3 step = v * dt;
                // The ray reaches 0.15 past this frame's step so a fast shot can't slip through a
                // thin wall. Enemies and the boss are ignored by the checks below, but anything
                // behind them within the step is only caught next frame.
                if (Physics.Raycast(t.position, v.normalized, out var hit, step.magnitude + 0.15f, EnvMask, QueryTriggerInteraction.Ignore)
                    && !hit.collider.GetComponentInParent<DungeonEnemy>()
                    && !hit.collider.GetComponentInParent<DungeonBoss>())
                {
                    Splash(hit.point, style, 0.5f);
                    break;
                }
                // The shot moves only after the wall check, so its splash sits on the hit point
                // rather than past it.
                t.position += step;
                if (spin) t.Rotate(500f * dt, 300f * dt, 0f);
                else if (v.sqrMagnitude > 0.01f) t.rotation = Quaternion.LookRotation(v);

                var pc = LocalPlayer;
                // The loop breaks after a hit, so one shot hurts at most once.
                if (pc && (Chest(pc) - t.position).magnitude < hitRadius)
                {
                    Hurt(damage);
                    Splash(t.position, style, 0.4f);
                    break;
                }
                yield return null;
            }
            if (t) Object.Destroy(t.gameObject);
        }

        /// A soft puff in the shot's colour where it lands.
        public static void Splash(Vector3 at, ShotStyle style, float size)
        {
            MowerAttacks.Puff(at, size, Color.Lerp(ColorOf(style), Color.white, 0.3f), 0.6f);
        }

        // -------------------------------------------------------------- slam / beam

        /// A flat warning ring at `centre` that grows to `radius` over `delay`, and THEN lands.
        public static void Slam(Vector3 centre, float radius, float damage, float delay, ShotStyle style)
        {
            Fired?.Invoke(centre, true, delay);
            var col = ColorOf(style);
            // A flat warning disc only; the burst comes when the slam lands.
            var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            MaterialLibrary.SafeDestroy(ring.GetComponent<Collider>());
            ring.name = "SlamWarning";
            ring.transform.position = centre + Vector3.up * 0.05f;
            ring.transform.localScale = new Vector3(radius * 2f, 0.01f, radius * 2f);
            // Each slam gets its own material instance, freed with the ring through Own.
            var mat = MaterialLibrary.BeamInstance(new Color(col.r * 2f, col.g * 2f, col.b * 2f, 0.45f), 8f, 1.5f);
            mat.SetFloat("_VerticalFade", 0f);
            ring.GetComponent<Renderer>().sharedMaterial = mat;
            Own(ring, mat);
            Track(ring);
            R.StartCoroutine(SlamRoutine(ring.transform, centre, radius, damage, delay, style));
        }

        static IEnumerator SlamRoutine(Transform ring, Vector3 centre, float radius, float damage, float delay, ShotStyle style)
        {
            float t = 0f;
            while (ring && t < delay)
            {
                t += Time.deltaTime;
                // The Max guards against division by zero. With delay 0 the loop is skipped and
                // the slam lands at once.
                float k = t / Mathf.Max(0.01f, delay);
                // Grows from 30% to full width. With radius 3 at halfway, the diameter is 6 * 0.65
                // = 3.9.
                ring.localScale = new Vector3(radius * 2f * Mathf.Lerp(0.3f, 1f, k), 0.01f, radius * 2f * Mathf.Lerp(0.3f, 1f, k));
                yield return null;
            }
            // If the ring is destroyed early by something other than ClearAll, the loop ends and
            // the slam lands at that moment.
            if (ring) Object.Destroy(ring.gameObject);
            MowerAttacks.Explosion(centre + Vector3.up * 0.4f, radius * 0.6f);
            var pc = LocalPlayer;
            if (pc)
            {
                // Only a player on roughly the same floor is caught.
                var d = pc.transform.position - centre;
                // Uses the player's feet, not Chest. Height is checked first, then the flat
                // distance.
                if (Mathf.Abs(d.y) < 2.5f)
                {
                    d.y = 0f;
                    if (d.magnitude < radius)
                    {
                        Hurt(damage, "SLAM!");
                        // A player exactly at the centre gets a zero horizontal direction, so only
                        // the upward shove applies.
                        pc.Shove(d.normalized * 7f + Vector3.up * 5f);
                    }
                }
            }
            // The rumble fires whether or not the player was caught.
            Rumble.Pulse(0.4f, 0.6f, 0.2f);
        }

        /// A thin warning line between two points that thickens after 0.7s and then hurts, in
        /// quarter-second ticks, for `duration`.
        public static void Beam(Vector3 from, Vector3 to, float dps, float duration, ShotStyle style)
        {
            var col = ColorOf(style);
            var go = new GameObject("DungeonBeam");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.SetPosition(0, from);
            lr.SetPosition(1, to);
            var mat = MaterialLibrary.BeamInstance(new Color(col.r * 3f, col.g * 3f, col.b * 3f, 0.9f), 1f, 0f, 2f);
            mat.SetFloat("_BandSharpness", 0f);
            mat.SetFloat("_VerticalFade", 0f);
            lr.sharedMaterial = mat;
            Own(go, mat);
            // Stays thin for the 0.7 s warning, then widens once it starts to hurt.
            lr.widthMultiplier = 0.04f;
            Track(go);
            R.StartCoroutine(BeamRoutine(lr, from, to, dps, duration));
        }

        static IEnumerator BeamRoutine(LineRenderer lr, Vector3 from, Vector3 to, float dps, float duration)
        {
            float t = 0f;
            float tick = 0f;
            while (lr && t < 0.7f + duration)
            {
                t += Time.deltaTime;
                bool hurting = t > 0.7f;
                lr.widthMultiplier = hurting ? 0.35f + Mathf.Sin(t * 40f) * 0.05f : 0.04f;
                if (hurting)
                {
                    // tick starts at 0, so the first touch hurts at once. It keeps counting down
                    // while the player is out of the beam, so stepping back in after 0.25 s also
                    // hurts at once.
                    tick -= Time.deltaTime;
                    var pc = LocalPlayer;
                    if (pc && tick <= 0f)
                    {
                        var chest = Chest(pc);
                        // Distance from the chest to the segment, not to an endpoint.
                        var ab = to - from;
                        // The projection is clamped to the segment. The Max keeps a zero-length
                        // beam from dividing by zero, and measures from its start point instead.
                        float k = Mathf.Clamp01(Vector3.Dot(chest - from, ab) / Mathf.Max(0.01f, ab.sqrMagnitude));
                        if ((from + ab * k - chest).magnitude < 0.9f)
                        {
                            tick = 0.25f;
                            // Each tick deals a quarter second of damage. At dps 20 that is 5 per
                            // tick.
                            Hurt(dps * 0.25f, "BEAM!");
                        }
                    }
                }
                yield return null;
            }
            if (lr) Object.Destroy(lr.gameObject);
        }

        /// <summary>
        /// An empty component that only hosts coroutines.
        /// </summary>
        class Runner : MonoBehaviour { }

        /// Frees the per-shot material (see Own).
        class OwnedMaterial : MonoBehaviour
        {
            public Material mat;
            void OnDestroy() { if (mat) Object.Destroy(mat); }
        }
    }
}
