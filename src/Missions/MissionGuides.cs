using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using AlienGame.Core;
using AlienGame.AI;
using AlienGame.Minigames;
using AlienGame.Player;
using AlienGame.Weapons;

namespace AlienGame.Missions
{
    /// <summary>
    /// The mission's signposts: shining pillar-beams with a spinning gem over the
    /// current targets. Primary objectives come before bonus ones, the extraction
    /// point only shows once every primary is done, and a beam fades once its
    /// target is close enough to be plainly visible. Settings: missionGuides.
    /// </summary>
    public class MissionGuides : MonoBehaviour
    {
        // Distance fade: nothing inside HideWithin, ramping in over the next 1.5 m,
        // then fading out again between FadeNear and FadeFar.
        public const float HideWithin = 3f;
        public const float FadeNear = 7f;
        public const float FadeFar = 30f;
        /// <summary>
        /// Worked example: at 4 m the ramp is (4 - 3) / 1.5 = 0.67 and the far fade is 0, so alpha
        /// is 0.67. At 18.5 m the ramp is 1 and InverseLerp(7, 30) is 0.5, which SmoothStep leaves
        /// at 0.5, so alpha is 0.5. From 30 m on, alpha is 0.
        /// </summary>
        public static float ProximityAlpha(float distance) =>
            distance < HideWithin ? 0f
            : Mathf.Clamp01((distance - HideWithin) / 1.5f)
              * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FadeNear, FadeFar, distance)));

        /// <summary>ProximityAlpha for the local player's distance to a point (0 without a player).</summary>
        public static float AlphaAt(Vector3 pos)
        {
            // Unity's overloaded bool test, so a destroyed player also counts as missing.
            var player = PlayerController.Instance;
            if (!player) return 0f;
            return ProximityAlpha(Vector3.Distance(player.transform.position, pos));
        }

        public const int MaxShown = 5;

        static readonly Dictionary<System.Type, System.Reflection.FieldInfo[]> fieldCache = new();

        /// <summary>Candidate target positions for an active objective, nearest wins.</summary>
        public static IEnumerable<Vector3> Targets(Objective o)
        {
            if (o is MinigameObjective m)
            {
                if (m.station && !m.station.IsSolved)
                    yield return m.station.transform.position;
            }
            else if (o is CollectObjective c)
            {
                if (c.item && !c.item.IsCollected && c.item.gameObject.activeInHierarchy)
                    yield return c.item.transform.position;
            }
            else if (o is AbductObjective a)
            {
                foreach (var t in a.targets)
                    if (t && t.gameObject.activeInHierarchy)
                        yield return t.transform.position;
            }
            else if (o is HypnotizeObjective h)
            {
                foreach (var t in h.targets)
                    if (t && t.gameObject.activeInHierarchy && !t.IsHypnotized)
                        yield return t.transform.position;
            }
            else if (o is TaskObjective tk)
            {
                if (tk.task) yield return tk.task.StandPoint;
            }
            else if (o is ExtractObjective x)
            {
                if (x.zone && x.zone.Active)
                    yield return x.zone.transform.position;
            }
            else
                // Custom objectives: follow a Transform/Component their own fields hold.
                foreach (var t in ReferencedPositions(o))
                    yield return t;
        }

        /// <summary>Positions of the Components and GameObjects held by the
        /// objective's own public or serialized fields (at most 8), which are
        /// usually exactly its targets.</summary>
        static IEnumerable<Vector3> ReferencedPositions(Objective o)
        {
            if (!fieldCache.TryGetValue(o.GetType(), out var fields))
            {
                var list = new List<System.Reflection.FieldInfo>();
                foreach (var f in o.GetType().GetFields(System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                {
                    // Fields declared by Objective or MonoBehaviour itself are skipped, so only
                    // the subclass's own references become targets.
                    if (f.DeclaringType == typeof(Objective) || f.DeclaringType == typeof(MonoBehaviour))
                        continue;
                    // Private fields count only with [SerializeField], matching what Unity
                    // serializes.
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                        continue;
                    var t = f.FieldType;
                    // Arrays and List<T> are matched by element type. Other generic collections
                    // are matched by their own type, so they never qualify.
                    var elem = t.IsArray ? t.GetElementType()
                        : (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : t);
                    if (typeof(Component).IsAssignableFrom(elem) || elem == typeof(GameObject))
                        list.Add(f);
                }
                fields = list.ToArray();
                // Reflection runs once per concrete type. Later calls only read field values.
                fieldCache[o.GetType()] = fields;
            }
            int yielded = 0;
            foreach (var f in fields)
            {
                object v = f.GetValue(o);
                // Transform is IEnumerable over its children, so Components and GameObjects are
                // excluded here and handled as single targets instead.
                if (v is System.Collections.IEnumerable many && v is not Component && v is not GameObject)
                {
                    foreach (var item in many)
                        if (TryPos(item, o, out var pos) && yielded++ < 8)
                            yield return pos;
                }
                else if (TryPos(v, o, out var p) && yielded++ < 8)
                    yield return p;
            }
        }

        static bool TryPos(object v, Objective owner, out Vector3 p)
        {
            p = default;
            // `as` plus Unity's bool test treats destroyed objects as null, so stale references
            // drop out.
            var t = (v as Component) ? ((Component)v).transform : (v as GameObject) ? ((GameObject)v).transform : null;
            // The objective's own transform is never its own target.
            if (t == null || !t.gameObject.activeInHierarchy || t == owner.transform) return false;
            // Lights, cameras, sounds and effects are never targets of their own.
            if (v is Light || v is Camera || v is AudioSource || v is ParticleSystem) return false;
            p = t.position;
            return true;
        }

        public struct Guide
        {
            public Objective objective;
            public Vector3 position;
            public string label;
            public Color color;
            public bool bonus;
        }

        public static readonly List<Guide> Current = new();
        public static MissionGuides Instance { get; private set; }
        public static bool Enabled => !GameManager.Instance || GameManager.Instance.Save.settings.missionGuides;

        public static readonly Color PrimaryColor = new(1f, 0.82f, 0.25f);
        public static readonly Color BonusColor = new(0.85f, 0.5f, 1f);
        public static readonly Color ExtractColor = new(0.45f, 1f, 0.6f);

        // Created on demand while a mission exists; nothing here is saved.
        public static void Ensure()
        {
            if (Instance || !MissionController.Instance) return;
            Instance = new GameObject("MissionGuides").AddComponent<MissionGuides>();
        }

        void OnDestroy()
        {
            // Current is static, so it is cleared here; otherwise the next instance would start
            // with stale guides.
            if (Instance == this) { Instance = null; Current.Clear(); }
        }

        float refreshAt;
        readonly List<Beacon> beacons = new();

        void Update()
        {
            var mc = MissionController.Instance;
            // The guides live only as long as a mission does. Ensure creates a new one for the
            // next mission.
            if (!mc) { Destroy(gameObject); return; }

            // Target re-validation at ~4 Hz.
            if (Time.time >= refreshAt)
            {
                refreshAt = Time.time + 0.25f;
                Refresh(mc);
            }

            int used = 0;
            if (Enabled)
                // Beams fade once the target is close enough to be plainly
                // visible — for moving targets too, not just at the pick above
                // (this loop also owns their per-frame repositioning).
                foreach (var g in Current)
                {
                    // Beacons are pooled and grown on demand but never destroyed. Extra ones are
                    // hidden below.
                    if (used >= beacons.Count) beacons.Add(Beacon.Create(transform));
                    beacons[used++].Show(g);
                }
            for (int i = used; i < beacons.Count; i++) beacons[i].Hide();
        }

        void Refresh(MissionController mc)
        {
            Current.Clear();
            // Clearing first means guides switched off, or an ended mission, show nothing on the
            // next frame.
            if (!Enabled || mc.Ended) return;
            var player = PlayerController.Instance;
            // Without a player, distances are measured from the world origin.
            Vector3 me = player ? player.transform.position : Vector3.zero;

            bool primesDone = true;
            foreach (var o in mc.Objectives)
                if (o && !o.isBonus && !o.Completed && o is not ExtractObjective) primesDone = false;

            var found = new List<Guide>();
            foreach (var o in mc.Objectives)
            {
                if (!o || o.Completed || o.Failed) continue;
                bool isExtract = o is ExtractObjective;
                if (isExtract && !primesDone) continue;

                float best = float.MaxValue;
                Vector3 pos = default;
                bool any = false;
                foreach (var t in Targets(o))
                {
                    // Squared distances avoid a square root per candidate. Only the winner gets
                    // one.
                    float d = (t - me).sqrMagnitude;
                    if (d < best) { best = d; pos = t; any = true; }
                }
                if (!any) continue;
                float dist = Mathf.Sqrt(best);
                // Past 30 m ProximityAlpha is already 0, so targets out to 32 m only produce
                // invisible beams.
                if (dist < HideWithin || dist > 32f) continue;   // too close or too far for a beam

                var desc = o.DisplayText ?? "";
                // Text of 34 characters or fewer stays whole. A 40-character text becomes 32
                // characters plus "...", 35 in all.
                if (desc.Length > 34) desc = desc.Substring(0, 32) + "...";
                found.Add(new Guide
                {
                    objective = o,
                    position = pos,
                    bonus = o.isBonus,
                    label = isExtract ? "BEAM UP HERE"
                        : (o.isBonus ? "BONUS: " : "") + desc,
                    color = isExtract ? ExtractColor
                        : o.isBonus ? BonusColor
                        : PrimaryColor
                });
            }

            // Primaries over bonus, nearest first, capped so the sky can't fill up.
            found.Sort((a, b) =>
            {
                // Bonus guides always sort after primaries. The extraction guide counts as a
                // primary unless its objective is a bonus.
                if (a.bonus != b.bonus) return a.bonus ? 1 : -1;
                return (a.position - me).sqrMagnitude.CompareTo((b.position - me).sqrMagnitude);
            });
            // Only the first MaxShown (5) survive, so distant bonus targets are the first to be
            // dropped.
            for (int i = 0; i < found.Count && i < MaxShown; i++) Current.Add(found[i]);
        }

        // ------------------------------------------------------------

        class Beacon
        {
            Transform root;
            Transform gem;
            Material pillarMat, gemMat;
            Light light;

            // The spinning gem bobs around (0, 2.3, 0) and the colored light sits
            // at (0, 2.4, 0); hiding the root hides all of it.

            public static Beacon Create(Transform parent)
            {
                var b = new Beacon();
                b.root = new GameObject("GuideBeacon").transform;
                b.root.SetParent(parent, false);

                var pillar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // Without the collider, the beam doesn't block movement or raycasts.
                MaterialLibrary.SafeDestroy(pillar.GetComponent<Collider>());
                pillar.name = "Pillar";
                pillar.layer = 13; // Beams
                pillar.transform.SetParent(b.root, false);
                pillar.transform.localPosition = new Vector3(0, 3.2f, 0);
                pillar.transform.localScale = new Vector3(0.32f, 3.2f, 0.32f);
                b.pillarMat = MaterialLibrary.BeamInstance(
                    new Color(1f, 0.9f, 0.4f, 0.35f), 8f, 1.5f, 0.9f);
                pillar.GetComponent<Renderer>().sharedMaterial = b.pillarMat;
                pillar.GetComponent<Renderer>().shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;

                var gemObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
                MaterialLibrary.SafeDestroy(gemObj.GetComponent<Collider>());
                gemObj.name = "Gem";
                gemObj.layer = 13;
                b.gem = gemObj.transform;
                b.gem.SetParent(b.root, false);
                b.gem.localScale = Vector3.one * 0.34f;
                // A copy per beacon, so recoloring one gem leaves the shared toon material and the
                // other beacons unchanged.
                b.gemMat = new Material(MaterialLibrary.Toon(Color.white, 0f, Color.white));
                gemObj.GetComponent<Renderer>().sharedMaterial = b.gemMat;
                gemObj.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // A real (if tiny) point light so it reads at night.
                b.light = new GameObject("GuideLight").AddComponent<Light>();
                b.light.transform.SetParent(b.root, false);
                b.light.transform.localPosition = Vector3.up * 2.4f;
                b.light.type = LightType.Point;
                b.light.range = 4f;
                b.light.intensity = 1.2f;
                b.light.shadows = LightShadows.None;
                return b;
            }

            public void Show(Guide g)
            {
                if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
                root.position = g.position;
                // shown starts as Color.clear, so the first Show always applies the guide's color.
                if (shown != g.color)
                {
                    shown = g.color;
                    pillarMat.SetColor("_Color", new Color(g.color.r * 1.4f, g.color.g * 1.4f, g.color.b * 1.4f, 0.32f));
                    gemMat.SetColor("_BaseColor", g.color);
                    gemMat.SetColor("_EmissionColor", g.color * 2.2f);
                    light.color = g.color;
                }
                // Pillar, gem and light all follow the same proximity fade.
                float a = AlphaAt(g.position);
                // Overwritten every frame with the faded alpha. At a = 0.5 the pillar alpha is
                // 0.16.
                pillarMat.SetColor("_Color", new Color(g.color.r * 1.4f, g.color.g * 1.4f, g.color.b * 1.4f, 0.32f * a));
                light.intensity = 1.2f * a;
                // The gem shrinks to nothing as alpha reaches 0.
                gem.localScale = Vector3.one * 0.34f * a;
                // Bobs ±0.15 around 2.3, one cycle about every 2.4 s.
                gem.localPosition = new Vector3(0, 2.3f + Mathf.Sin(Time.time * 2.6f) * 0.15f, 0);
                gem.rotation = Quaternion.Euler(45f, Time.time * 110f, 45f);
            }

            public void Hide()
            {
                if (root.gameObject.activeSelf) root.gameObject.SetActive(false);
            }

            Color shown = Color.clear;
        }
    }

    /// <summary>
    /// A small spinning gold marker over a minigame station or a collectible. It
    /// switches itself off once the station is solved or the item collected, and
    /// fades with the same proximity rule as the mission beacons.
    /// </summary>
    public class ObjectiveMarker : MonoBehaviour
    {
        public float height = 0.55f;
        Transform diamond;
        AlienGame.Minigames.MinigameStation station;
        Collectible collectible;

        void Start()
        {
            // GetComponentInParent also checks this object itself.
            station = GetComponentInParent<AlienGame.Minigames.MinigameStation>();
            collectible = GetComponentInParent<Collectible>();
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            MaterialLibrary.SafeDestroy(go.GetComponent<Collider>());
            go.name = "Diamond";
            go.layer = 13; // Beams
            diamond = go.transform;
            diamond.SetParent(transform, false);
            diamond.localScale = new Vector3(0.12f, 0.12f, 0.12f);
            go.GetComponent<Renderer>().sharedMaterial =
                MaterialLibrary.Toon(new Color(1f, 0.85f, 0.2f), 0, new Color(2f, 1.6f, 0.3f));
            // Read once, so changing height after Start has no effect.
            basePos = Vector3.up * height;
        }

        // Local anchor the diamond bobs around.
        Vector3 basePos;

        void Update()
        {
            // Done with once its station is solved or its item collected.
            if ((station && station.IsSolved) || (collectible && collectible.IsCollected))
            {
                // Deactivating the object also stops this Update, so the marker stays off for good
                // unless something else re-enables it.
                gameObject.SetActive(false);
                return;
            }
            // Faded by the same proximity rule as the mission beacons.
            float a = MissionGuides.Enabled ? MissionGuides.AlphaAt(transform.position) : 0f;
            // Below 1% alpha the diamond is deactivated rather than drawn at near-zero size.
            bool show = a > 0.01f;
            if (diamond.gameObject.activeSelf != show) diamond.gameObject.SetActive(show);
            diamond.localScale = Vector3.one * 0.12f * a;
            diamond.localPosition = basePos + Vector3.up
                * (Mathf.Sin(Time.time * 2.5f) * 0.05f);
            diamond.rotation = Quaternion.Euler(45f, Time.time * 90f, 45f);
        }
    }
}
