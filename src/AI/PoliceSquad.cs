/*
 * Runs the police response: Dispatch (server) picks arrival spots around the players, then every
 * peer runs Spawn, which adds up to two cars that ease into their stops, flash and then unload
 * officers whose network ids come from a shared counter. Each frame Update animates the cars
 * everywhere, while only the server runs arrests or, in Endless mode, shooting, plus the shouts,
 * the all-down notice and reinforcements. Downed officers are tracked by their index in Officers,
 * and each one adds to an owed count that a timer pays out as new cars or foot spawns. Player
 * positions are gathered at most once per frame into a static list that every check reads.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace AlienGame.AI
{
    /// <summary>
    /// A police response squad, dispatched when the cover-up fails. Patrol cars roll up near the players
    /// with lights flashing, and officers step out to chase the nearest visible player - reaching arrest
    /// range fails the mission. Every downed officer is answered with reinforcements. In Endless mode
    /// officers arrive on foot and open fire instead of making arrests.
    /// </summary>
    public class PoliceSquad : MonoBehaviour
    {
        public static PoliceSquad Instance { get; private set; }
        public bool OfficersOut { get; private set; }
        /// <summary>
        /// Set just before the mission is failed by an arrest, so it keeps the text of the most
        /// recent bust.
        /// </summary>
        public static string LastBustReason { get; private set; }

        /// <summary>
        /// Officer network ids are this plus the officer's sequence number, so officer 3 gets id
        /// 6003.
        /// </summary>
        public const int FirstOfficerId = 6000;
        public const float ArrestRange = 1.4f;
        public const float DriveSeconds = 3f;
        public const float MaxDriveDistance = 25f;
        public const string ResourceDir = "Police/";

        /// <summary>
        /// Index in this list is the key used by the downed set; entries are never removed, so
        /// destroyed officers stay as dead references that IsDown counts as down.
        /// </summary>
        public readonly List<NPCBrain> Officers = new List<NPCBrain>();
        public readonly List<Transform> Cars = new List<Transform>();
        /// <summary>
        /// Per-car drive and unload state, kept in step with the public Cars list, which only
        /// exposes the transforms.
        /// </summary>
        readonly List<Car> cars = new List<Car>();
        /// <summary>
        /// Chooses which officer prefab each officer uses and which arrival line a car shouts, so
        /// it must match on every peer.
        /// </summary>
        int seed;
        int perCar;
        /// <summary>
        /// Next officer sequence number; a car reserves its whole block when it is added, before
        /// any officer steps out.
        /// </summary>
        int nextOfficer;
        float shoutTimer = 6f;

        public const int ReinforcementsPerDown = 2;
        public const int MaxLiveOfficers = 24;
        public const int EndlessReinforcementsPerDown = 1;
        public const int EndlessMaxLive = 10;

        /// <summary>
        /// Cached across squads; LoadPrefabs reloads the array when it is empty or its first entry
        /// has been destroyed.
        /// </summary>
        static GameObject[] officerPrefabs;
        static GameObject carPrefab;

        /// <summary>
        /// Tries Officer_0 to Officer_7 under Resources/Police and only falls back to a single
        /// "Officer" prefab when none of the numbered ones exist. The car prefab is optional, since
        /// AddCar builds a box car without it; only officers decide the result.
        /// </summary>
        static bool LoadPrefabs()
        {
            if (officerPrefabs == null || officerPrefabs.Length == 0 || officerPrefabs[0] == null)
            {
                var found = new List<GameObject>();
                for (int i = 0; i < 8; i++)
                {
                    var p = Resources.Load<GameObject>(ResourceDir + "Officer_" + i);
                    if (p) found.Add(p);
                }
                if (found.Count == 0)
                {
                    var single = Resources.Load<GameObject>(ResourceDir + "Officer");
                    if (single) found.Add(single);
                }
                officerPrefabs = found.ToArray();
            }
            if (!carPrefab) carPrefab = Resources.Load<GameObject>(ResourceDir + "PoliceCar");
            return officerPrefabs.Length > 0;
        }

        /// <summary>True when the officer prefabs are imported and the squad can be dispatched.</summary>
        public static bool Available => LoadPrefabs();

        /// <summary>Server: called by MissionController the moment the coverup fails. Returns false if the
        /// squad couldn't be built (no prefabs / no route) - the caller falls back to the old instant fail.</summary>
        public static bool Dispatch(int players)
        {
            // Clients never dispatch; a false here makes the caller use its instant fail instead.
            if (!Net.Net.IsServer) return false;
            // An existing squad or the no-police dev setting count as handled, so the caller does
            // not fail the mission.
            if (Instance) return true;
            if (DevSettings.NoPolice) return true; // test mode: the cover-up doesn't blow
            if (!LoadPrefabs())
            {
                Debug.LogWarning($"[{nameof(PoliceSquad)}] No officer prefab in Resources/Police - falling back to instant fail.");
                return false;
            }
            // FindArrivalPoints divides by the target count, so the zero-target case has to return
            // before it.
            CollectTargets();
            if (targets.Count == 0) return false;

            // One car for one or two players, two cars from three players. Officers per car is
            // players plus one, kept to 2–4: 1 player gives 2, 2 players give 3, 3 or more give 4.
            players = Mathf.Max(1, players);
            int carCount = players >= 3 ? 2 : 1;
            int officersPerCar = Mathf.Clamp(2 + (players - 1), 2, 4);

            // Always two slots, so the RPC and Spawn get a fixed argument list; the second slot
            // stays unused when only one car found a spot.
            var stops = new Vector3[2]; var drives = new Vector3[2];
            int okCars = FindArrivalPoints(carCount, stops, drives);
            if (okCars == 0)
            {
                Debug.LogWarning($"[{nameof(PoliceSquad)}] No reachable arrival point on the NavMesh - falling back to instant fail.");
                return false;
            }
            if (okCars < carCount) officersPerCar = Mathf.Min(4, officersPerCar + 1); // one far arrival spot? ride it harder

            Toasts.All("The cops are here! Stun, beam or outrun them - don't let them catch ANY of you!");
            // A nonzero random seed sent to every peer, so prefab picks and arrival lines come out
            // the same everywhere.
            int seed = Random.Range(1, int.MaxValue);
            // Multiplayer goes through the RPC so all peers, server included, run Spawn with
            // identical data; otherwise Spawn is called directly.
            if (Net.Net.IsMultiplayer && NetGame.Instance && NetGame.Instance.IsSpawned)
                NetGame.Instance.PoliceSquadRpc(seed, okCars, officersPerCar, stops[0], drives[0], stops[1], drives[1]);
            else
                Spawn(seed, okCars, officersPerCar, stops[0], drives[0], stops[1], drives[1]);
            return true;
        }

        /// <summary>Build the squad on every peer from the same data: each peer spawns the same officers with
        /// the same network ids, and only the server ticks the beat. Does nothing if a squad already exists
        /// or the prefabs are missing.</summary>
        public static void Spawn(int seed, int carCount, int officersPerCar,
            Vector3 stop0, Vector3 drive0, Vector3 stop1, Vector3 drive1)
        {
            // Guards against a duplicate RPC or a late call building a second squad; Awake sets
            // Instance on the new component right away.
            if (Instance || !LoadPrefabs()) return;
            var missions = MissionController.Instance;
            var go = new GameObject("PoliceSquad");
            if (missions) go.transform.SetParent(missions.transform, false);
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;
            var squad = go.AddComponent<PoliceSquad>();
            squad.seed = seed;
            // Clamped on the receiving side as well, because these values arrive over the network;
            // the second car is held back 0.6 s so the two don't arrive together.
            squad.perCar = Mathf.Clamp(officersPerCar, 1, 6);
            carCount = Mathf.Clamp(carCount, 1, 2);
            for (int i = 0; i < carCount; i++)
                squad.AddCar(i == 0 ? stop0 : stop1, i == 0 ? drive0 : drive1, i, squad.perCar, i * 0.6f);
        }

        void Awake()
        {
            // The squad is a singleton: Dispatch, Spawn, Reinforce and SpawnFoot all find it
            // through Instance.
            Instance = this;
        }

        /// <summary>
        /// Only the current instance resets the Endless flag and the foot arrival callback, so
        /// destroying a stray squad leaves them alone.
        /// </summary>
        void OnDestroy() { if (Instance == this) { Instance = null; Endless = false; FootArrivalPoints = null; } }

        /// <summary>True when the squad responds on foot from anywhere instead of the two-car street
        /// roll-up - CreateEndless sets it, OnDestroy clears it.</summary>
        public static bool Endless { get; private set; }
        /// <summary>
        /// Subtracted from the downed set's size so officers removed by ClearForNewFloor do not
        /// show up in Downed.
        /// </summary>
        int cleared;   // officers downed on purpose (floor beaten): ledger pruned, no reinforcement owed

        public int Downed => downed.Count - cleared;

        /// <summary>Moving to a new floor: every officer is removed and marked as handled without owing
        /// reinforcements, and any pending reinforcements are dropped.</summary>
        public void ClearForNewFloor()
        {
            // Each officer gets its index added to the downed set before it is destroyed, so
            // CheckReinforcements never sees it newly go down and owes nothing for it.
            for (int i = 0; i < Officers.Count; i++)
            {
                if (!downed.Contains(i)) { downed.Add(i); cleared++; }
                if (Officers[i]) Destroy(Officers[i].gameObject);
            }
            owed = 0;
        }

        /// <summary>
        /// Grows by 2 per downed officer (1 in Endless) and shrinks as CheckReinforcements sends
        /// cars or foot officers.
        /// </summary>
        int owed;          // reinforcements owed but not yet dispatched
        float reinforceTimer;
        bool stopped;

        public int ReinforcementsCalled { get; private set; }
        bool allDownAnnounced;

        /// <summary>How many officers are still up.</summary>
        public int LiveOfficers
        {
            // Counts officers for which IsDown is false, so stunned, abducted, knocked-out,
            // inactive and destroyed officers all count as out.
            get { int n = 0; foreach (var b in Officers) if (!IsDown(b)) n++; return n; }
        }

        /// <summary>Server: an empty, officer-less squad for Endless mode that exists only to run on-foot
        /// reinforcements. An existing squad is returned as it is.</summary>
        public static PoliceSquad CreateEndless(int seed)
        {
            if (Instance) return Instance;
            // The result is ignored here; SpawnFoot checks the prefabs again and does nothing when
            // none are loaded.
            LoadPrefabs();  // may still be unimported - SpawnFoot then skips on no prefabs
            Endless = true;
            var go = new GameObject("PoliceSquad");
            var missions = MissionController.Instance;
            if (missions) go.transform.SetParent(missions.transform, false);
            var squad = go.AddComponent<PoliceSquad>();
            squad.seed = seed;
            // No cars and no officers yet: the squad starts with nextOfficer at 0 and only gains
            // officers through DispatchFoot.
            squad.perCar = 0;
            return squad;
        }

        // Server: send up to four officers on foot to the points FootArrivalPoints supplies
        public void DispatchFoot(int n)
        {
            // Needs the FootArrivalPoints callback to be set by outside code; without it Endless
            // reinforcements are silently skipped.
            if (!Net.Net.IsServer || stopped || n <= 0 || FootArrivalPoints == null) return;
            n = Mathf.Min(n, 4);
            var pts = FootArrivalPoints(n);
            // Fills all four RPC slots by wrapping around the returned points, so with two points
            // the slots read p0, p1, p0, p1; it is only called after the empty check below.
            Vector3 P(int i) => i < pts.Count ? pts[i] : pts[i % pts.Count];
            if (pts == null || pts.Count == 0) return;
            if (Net.Net.IsMultiplayer && NetGame.Instance && NetGame.Instance.IsSpawned)
                NetGame.Instance.PoliceFootRpc(n, P(0), P(1), P(2), P(3));
            else
                SpawnFoot(n, P(0), P(1), P(2), P(3));
        }

        /// <summary>Spawn officers on foot at the given spots (up to four) - the response on every peer.</summary>
        public static void SpawnFoot(int n, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            var squad = Instance;
            if (!squad || squad.stopped || !LoadPrefabs()) return;
            var pts = new[] { p0, p1, p2, p3 };
            // Runs on every peer; each officer takes the next sequence number, so ids match across
            // peers as long as each peer gets the same spawn calls in the same order.
            for (int i = 0; i < n && i < 4; i++)
            {
                // Spreads officers that share a point into a 0.8 m grid: i=0 at (0,0), i=1 at
                // (0.8,0), i=2 at (0,0.8), i=3 at (0.8,0.8), then snaps to the NavMesh within 3 m.
                var at = pts[i] + new Vector3(i % 2 * 0.8f, 0f, i / 2 * 0.8f);
                if (NavMesh.SamplePosition(at, out var hit, 3f, NavMesh.AllAreas)) at = hit.position;
                // Faces each officer toward the first point; the first officer stands almost on
                // it, so a near-zero direction falls back to world forward.
                var fwd = pts[0] - at;
                fwd.y = 0f;
                var b = squad.SpawnOfficer(squad.nextOfficer++, at,
                    Quaternion.LookRotation(fwd.sqrMagnitude > 0.01f ? fwd : Vector3.forward));
                // Only the first officer of a wave speaks, and only on the server, 0.6 s after
                // spawning.
                if (b && Net.Net.IsServer && i == 0)
                    squad.StartCoroutine(squad.SayLater(b, ArrivalLines[Random.Range(0, ArrivalLines.Length)], 0.6f));
            }
            AudioManager.PlayLocal("siren_far", p0, 0.45f, 45f);
        }

        // --- Endless: officers open fire instead of making arrests ---
        public const float ShotRange = 18f;
        /// <summary>
        /// Per-officer time of the next allowed shot; an officer missing from the map gets a first
        /// delay instead of firing at once.
        /// </summary>
        readonly Dictionary<NPCBrain, float> nextShot = new Dictionary<NPCBrain, float>();
        public float shotDamage = 4f;

        /// <summary>
        /// Server-only Endless replacement for CheckArrests: each free officer whose timer is due
        /// shoots at the nearest visible, non-downed player within ShotRange.
        /// </summary>
        void CheckShooting()
        {
            var missions = MissionController.Instance;
            if (!missions || missions.Ended) return;
            CollectTargets();
            foreach (var b in Officers)
            {
                if (!IsFree(b)) continue;
                // A newly seen officer waits 2.2–3.6 s before its first shot.
                if (!nextShot.TryGetValue(b, out float at)) { nextShot[b] = Time.time + Random.Range(2.2f, 3.6f); continue; }
                if (Time.time < at) continue;

                var muzzle = b.transform.position + Vector3.up * 1.45f;
                // Starting the best distance at ShotRange squared makes the range limit and the
                // nearest-target search one comparison.
                int best = -1; float bestSq = ShotRange * ShotRange;
                for (int i = 0; i < targets.Count; i++)
                {
                    var t = targets[i];
                    if (t.downed) continue;
                    float sq = (t.pos - b.transform.position).sqrMagnitude;
                    // Cloaked players are only targetable within 6 m; the line of sight runs from
                    // 1.45 m up on the officer to 1.1 m up on the target against sight-blocker
                    // layers.
                    if (t.cloaked && sq > 6f * 6f) continue;
                    if (sq >= bestSq) continue;
                    if (Physics.Linecast(muzzle, t.pos + Vector3.up * 1.1f, Layers.SightBlockers, QueryTriggerInteraction.Ignore)) continue;
                    best = i; bestSq = sq;
                }
                // With no valid target the officer checks again in 0.4 s instead of waiting a full
                // shot cycle.
                if (best < 0) { nextShot[b] = Time.time + 0.4f; continue; }   // lost the guy; retick soon

                nextShot[b] = Time.time + Random.Range(2.6f, 4f);
                var tgt = targets[best];
                float dist = Mathf.Sqrt(bestSq);
                // Hit chance falls linearly with distance: 40% point-blank, 26% at 9 m, 12% at 18
                // m.
                bool hit = Random.value < Mathf.Lerp(0.4f, 0.12f, dist / ShotRange);
                var aim = tgt.pos + Vector3.up * 1.1f;
                // A miss scatters the tracer end up to 1.2 m sideways and -0.4 to 0.8 m
                // vertically, so misses still draw a visible shot.
                var end = hit ? aim : aim + new Vector3(Random.Range(-1.2f, 1.2f), Random.Range(-0.4f, 0.8f), Random.Range(-1.2f, 1.2f));
                var ne = b.GetComponent<NetEntity>();
                if (Net.Net.IsMultiplayer && NetGame.Instance && NetGame.Instance.IsSpawned)
                    NetGame.Instance.PoliceShotRpc(ne ? ne.id : -1, muzzle, end, tgt.clientId, hit ? shotDamage : 0f);
                else
                    ShotFx(ne ? ne.id : -1, muzzle, end, tgt.clientId, hit ? shotDamage : 0f);
                // A 15% chance per shot of a shout, and only when the officer is not already
                // speaking.
                if (string.IsNullOrEmpty(b.Speech) && Random.value < 0.15f) b.Say(Random.value < 0.5f ? "Shots fired! Shots fired!" : "Hold still, you little green menace!", 1.6f);
            }
        }

        /// <summary>Visual + audio for an officer shot - spawned identically on every peer; the hit is already
        /// decided server-side, so applying damage here only runs on the one client actually being shot at.</summary>
        public static void ShotFx(int officerId, Vector3 from, Vector3 to, ulong targetClient, float damage)
        {
            // Runs on every peer from the same arguments; the officer id is passed along but not
            // used here.
            var go = new GameObject("PoliceTracer");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.SetPosition(0, from);
            lr.SetPosition(1, to);
            lr.widthMultiplier = 0.035f;
            lr.sharedMaterial = MaterialLibrary.BeamInstance(new Color(2.2f, 1.8f, 0.6f, 0.9f), 1f, 0f, 1.5f);
            var flash = new GameObject("MuzzleFlash").AddComponent<Light>();
            flash.transform.SetParent(go.transform, false);
            flash.transform.position = from;
            flash.color = new Color(1f, 0.8f, 0.4f);
            flash.range = 5f;
            flash.intensity = 4f;
            // Destroying the root after 0.09 s also removes the muzzle-flash light parented under
            // it.
            Destroy(go, 0.09f);
            AudioManager.PlayLocal("impact_metal", from, 0.75f, 35f);
            AudioManager.PlayLocal(damage > 0f ? "zap_hit" : "impact_soft", to, 0.5f, 20f);
            // Damage is only applied on the peer whose local client id matches the target, so each
            // hit lands once, on the shot player's own machine.
            if (damage > 0f && targetClient == Net.Net.LocalClientId)
            {
                var lh = PlayerHealth.Local;
                if (lh) lh.Damage(damage);
            }
        }

        /// <summary>Roll another car up with the given number of officers - runs on every peer.</summary>
        public static void Reinforce(Vector3 stop, Vector3 drive, int officers)
        {
            var squad = Instance;
            if (!squad || squad.stopped) return;
            // Clearing this lets CheckAllDown announce again if the new officers are downed too.
            squad.allDownAnnounced = false;             // backup is coming - the "all down" window is over
            squad.AddCar(stop, drive, squad.cars.Count, Mathf.Clamp(officers, 1, 6), 0f);
        }

        /// <summary>
        /// Per-car state: from and to are the drive's end points, start is when driving begins
        /// (after any delay), and firstOfficer with count give the block of ids this car unloads.
        /// </summary>
        class Car
        {
            public Transform t;
            public Vector3 from, to;
            public float start;
            public bool parked, unloaded;
            public Light red, blue;
            public AudioSource siren;
            public Collider[] colliders;
            public int firstOfficer;
            public int count;
        }

        void AddCar(Vector3 stop, Vector3 drive, int index, int officers, float delay)
        {
            // The drive vector from PickDrive is flattened and the car starts at stop minus it, so
            // it rolls along the drive direction into the stop; a zero vector becomes a 1 cm
            // forward nudge so LookRotation has a direction.
            var fwd = new Vector3(drive.x, 0f, drive.z);
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward * 0.01f;
            var c = new Car
            {
                to = stop, from = stop - fwd,
                start = Time.time + delay, firstOfficer = nextOfficer, count = officers
            };
            // Reserves the ids now, which makes nextOfficer run ahead of Officers.Count until
            // Unload finishes; CheckAllDown relies on that gap.
            nextOfficer += officers;
            var rot = Quaternion.LookRotation(fwd.normalized);
            GameObject roof;
            var pPos = carPrefab
                ? Instantiate(carPrefab, c.from, rot, transform)
                : BuildFallbackCar(c.from, rot);
            roof = pPos;
            roof.name = $"PoliceCar_{index}";
            c.t = roof.transform;
            c.colliders = roof.GetComponentsInChildren<Collider>();
            foreach (var col in c.colliders) col.enabled = false;   // enabled again once parked

            // sit the beacons on the pack's actual roof whatever model or scale it ships with
            float flashHeight = 1.55f;
            // Flash height is the top of all renderers' combined bounds above the car root plus
            // 0.15 m, kept to 1–2.5 m; e.g. a roof at 1.4 m gives 1.55 m.
            var rends = roof.GetComponentsInChildren<Renderer>();
            if (rends.Length > 0)
            {
                var b = rends[0].bounds;
                foreach (var r in rends) b.Encapsulate(r.bounds);
                flashHeight = Mathf.Clamp(b.max.y - roof.transform.position.y + 0.15f, 1f, 2.5f);
            }
            // A child named LightBar, if present, sets the flasher position instead of the
            // measured height.
            var bar = roof.transform.Find("LightBar");
            var barT = bar ? (Vector3?)bar.localPosition : null;
            var flashPt = barT ?? new Vector3(0f, flashHeight, -0.2f);
            c.red = MakeLight(roof.transform, flashPt + Vector3.left * 0.4f, new Color(1f, 0.1f, 0.1f));
            c.blue = MakeLight(roof.transform, flashPt + Vector3.right * 0.4f, new Color(0.15f, 0.35f, 1f));
            c.siren = AudioManager.CreateLoop("siren_far", roof.transform, 0.9f, true);
            if (c.siren && c.siren.clip)
            {
                c.siren.maxDistance = 70f;
                c.siren.minDistance = 4f;
                // Each car gets a slightly different siren pitch: index 0 plays at 1.08, index 2
                // at 1.18, repeating every four cars.
                c.siren.pitch = 1.08f + index % 4 * 0.05f;
                c.siren.Play();
            }
            cars.Add(c);
            Cars.Add(c.t);
        }

        /// <summary>
        /// Makes a point light with a small unlit cube as the visible bulb; intensity starts at 0
        /// and TickCar sets it every frame.
        /// </summary>
        static Light MakeLight(Transform parent, Vector3 local, Color color)
        {
            var lobj = new GameObject("Flasher");
            lobj.transform.SetParent(parent, false);
            lobj.transform.localPosition = local;
            var light = lobj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 11f;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            var bulb = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(bulb.GetComponent<Collider>());
            bulb.name = "Bulb";
            bulb.transform.SetParent(lobj.transform, false);
            bulb.transform.localScale = new Vector3(0.45f, 0.12f, 0.22f);
            var r = bulb.GetComponent<Renderer>();
            r.material.color = color;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return light;
        }

        GameObject BuildFallbackCar(Vector3 pos, Quaternion rot)
        {
            var root = new GameObject("PoliceCar");
            root.transform.SetParent(transform, false);
            root.transform.SetPositionAndRotation(pos, rot);
            void Part(Vector3 p, Vector3 s, Color c)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(g.GetComponent<Collider>());
                g.transform.SetParent(root.transform, false);
                g.transform.localPosition = p;
                g.transform.localScale = s;
                g.GetComponent<Renderer>().material.color = c;
            }
            Part(new Vector3(0f, 0.6f, 0f), new Vector3(1.9f, 0.7f, 4.4f), new Color(0.1f, 0.1f, 0.12f));
            Part(new Vector3(0f, 1.15f, -0.2f), new Vector3(1.7f, 0.5f, 2.2f), new Color(0.95f, 0.95f, 0.95f));
            var col = root.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.75f, 0f);
            col.size = new Vector3(2f, 1.5f, 4.4f);
            return root;
        }

        /// <summary>
        /// Car movement and lights run on every peer; the gameplay checks below run only on the
        /// server once at least one officer exists.
        /// </summary>
        void Update()
        {
            var missions = MissionController.Instance;
            // A finished mission stops the squad once; cars keep flashing afterwards.
            if (missions && missions.Ended && !stopped) StopSquad();

            for (int i = 0; i < cars.Count; i++) TickCar(cars[i], i);

            // the beat is the server's; arrests and shots are decided there
            if (Net.Net.IsServer && !stopped && OfficersOut)
            {
                if (Endless) CheckShooting();
                else CheckArrests();
                Shouts();
                CheckAllDown();
                CheckReinforcements();
            }
        }

        void TickCar(Car c, int index)
        {
            if (!c.t) return;
            // pursuit-style alternating flashers (the index offset keeps each car's phase offbeat)
            bool flash = Mathf.Repeat(Time.time * 3.2f + index * 0.5f, 1f) < 0.5f;
            // The phase repeats 3.2 times a second, with red and blue taking turns; the index
            // offset of half a cycle puts car 1's red on when car 0's blue is on.
            if (c.red) c.red.intensity = flash ? 6f : 0.3f;
            if (c.blue) c.blue.intensity = flash ? 0.3f : 6f;

            if (c.parked)
            {
                // After 11 s from the drive start the siren fades toward 0.25 volume at 0.2 per
                // second.
                if (c.siren && Time.time - c.start > 11f)
                    c.siren.volume = Mathf.MoveTowards(c.siren.volume, 0.25f, Time.deltaTime * 0.2f);
                // Unloading begins 3.5 s after the drive start, half a second after the 3 s drive
                // parks the car; the flag makes sure the coroutine starts only once.
                if (!c.unloaded && Time.time - c.start >= 3.5f)
                {
                    c.unloaded = true;
                    StartCoroutine(Unload(c, index));
                }
                return;
            }

            // lt runs 0 to 1 over DriveSeconds; the ease-out means halfway through the time (lt
            // 0.5) the car is already 75% of the way there.
            float lt = Mathf.Clamp01((Time.time - c.start) / DriveSeconds);
            float smooth = 1f - (1f - lt) * (1f - lt);              // ease out, like it skidded to a stop
            var pos = Vector3.Lerp(c.from, c.to, smooth);
            // Snaps the car onto ground found by a downward ray from 3 m above, but ignores hits
            // more than 2.5 m away so rooftops and pits don't pull it.
            if (Physics.Raycast(pos + Vector3.up * 3f, Vector3.down, out var hit, 6f, Layers.SightBlockers, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.point.y - pos.y) < 2.5f) pos.y = hit.point.y;
            c.t.position = pos;

            // When parked the car is placed exactly on its stop and its colliders are turned back
            // on.
            if (lt >= 1f)
            {
                c.parked = true;
                c.t.position = c.to;
                foreach (var col in c.colliders) if (col) col.enabled = true;
                AudioManager.PlayLocal("land", c.to, 0.6f, MaxDriveDistance);
            }
        }

        /// <summary>
        /// Steps officers out one at a time, 0.35 s apart, and stops early if the squad is stopped
        /// or the car is gone.
        /// </summary>
        System.Collections.IEnumerator Unload(Car c, int carIndex)
        {
            for (int i = 0; i < c.count; i++)
            {
                if (stopped || !c.t) yield break;
                int id = c.firstOfficer + i;
                // Even officers exit on the car's right, odd ones on its left, 1.6 m out; each
                // pair stands 1.4 m further back: i=0,1 at 0.8 m forward, i=2,3 at -0.6 m, i=4,5
                // at -2 m.
                Vector3 side = (i % 2 == 0 ? c.t.right : -c.t.right);  // step out your side, alternating
                var pos = c.t.position + side * 1.6f + c.t.forward * (0.8f - (i / 2) * ArrestRange);
                // Falls back to any NavMesh point within 4 m of the car, then to the raw position
                // if neither sample finds one.
                if (NavMesh.SamplePosition(pos, out var hit, 3f, NavMesh.AllAreas)) pos = hit.position;
                else if (NavMesh.SamplePosition(c.t.position, out var hit2, 4f, NavMesh.AllAreas)) pos = hit2.position;

                var b = SpawnOfficer(id, pos, Quaternion.LookRotation(c.t.forward));
                // The arrival line comes from the shared seed plus car index, so the same line is
                // chosen on every peer.
                if (b && Net.Net.IsServer && i == 0)
                    StartCoroutine(SayLater(b, ArrivalLines[(seed + carIndex) % ArrivalLines.Length], 0.8f));

                yield return new WaitForSeconds(0.35f);
            }
        }

        /// <summary>
        /// Officer n gets id FirstOfficerId + n and a prefab picked from the seed; returns the
        /// brain, or null when the prefab is missing or has no NPCBrain.
        /// </summary>
        NPCBrain SpawnOfficer(int n, Vector3 pos, Quaternion rot)
        {
            // The uint cast keeps the index non-negative even when seed + n*7 overflows; e.g. seed
            // 10, n 2, three prefabs gives 24 % 3 = 0.
            var prefab = officerPrefabs[(int)((uint)(seed + n * 7) % (uint)officerPrefabs.Length)];
            if (!prefab) return null;

            // wire the entity before the behaviour runs by instantiating under an inactive holder,
            // then move it under the squad
            var holder = new GameObject("PoliceSpawnHolder");
            holder.SetActive(false);
            // Under an inactive parent the new object stays inactive in the hierarchy, so its
            // Awake and OnEnable wait until it is moved under the active squad, after the id is
            // set.
            var go = Instantiate(prefab, pos, rot, holder.transform);
            go.SetActive(true);
            go.name = $"{prefab.name}_{n}";

            var ne = go.GetComponent<NetEntity>();
            if (!ne) ne = go.AddComponent<NetEntity>();
            // The id must be set before the object becomes active so its network entity registers
            // with the shared id.
            ne.id = FirstOfficerId + n;
            ne.kind = NetEntityKind.Npc;

            var brain = go.GetComponent<NPCBrain>();
            go.transform.SetParent(transform, true);
            Destroy(holder);
            go.transform.SetPositionAndRotation(pos, rot);

            // Remote clients hand the officer to network-driven mode; the server and offline game
            // give it a chase callback instead.
            if (Net.Net.IsRemoteClient) ne.EnterClientMode();
            else if (brain) brain.ChaseTarget = () => ChaseTargetFor(brain);

            if (brain) Officers.Add(brain);
            OfficersOut = true;
            return brain;
        }

        /// <summary>
        /// Waits, then speaks only if the officer still exists, is enabled and is free.
        /// </summary>
        System.Collections.IEnumerator SayLater(NPCBrain b, string line, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (b && b.isActiveAndEnabled && IsFree(b)) b.Say(line, 2.8f);
        }

        /// <summary>
        /// Cutting the chase callbacks and setting the flag halts unloading, reinforcements, foot
        /// spawns and the server beat; sirens drop to 40% volume.
        /// </summary>
        void StopSquad()
        {
            stopped = true;
            foreach (var b in Officers) if (b) b.ChaseTarget = null;
            foreach (var c in cars) if (c.siren) c.siren.volume *= 0.4f;
        }

        /// <summary>Server: stop the squad and remove it.</summary>
        public void Despawn()
        {
            // StopSquad runs first so pending coroutines and callbacks see the stopped flag.
            StopSquad();
            Destroy(gameObject);
        }

        /// <summary>Free to take up the chase - not knocked out, shrunk or busy with anything else.</summary>
        public static bool IsFree(NPCBrain b)
        {
            // Free means active, not knocked out or shrunk, and in one of four states; arrests and
            // shots only come from free officers.
            if (!b || !b.isActiveAndEnabled || b.KnockedOut || b.IsShrunk) return false;
            var s = b.State;
            return s == BrainState.Routine || s == BrainState.Investigate || s == BrainState.Alerted || s == BrainState.Cower;
        }

        /// <summary>
        /// Fills the shared static list at most once per frame, so the arrest or shot check and
        /// every officer's chase callback read the same snapshot.
        /// </summary>
        static void CollectTargets()
        {
            if (targetsFrame == Time.frameCount) return;
            targetsFrame = Time.frameCount;
            targets.Clear();
            // Networked games list spawned, active player objects; otherwise the single local
            // PlayerController is the only target, named "you".
            if (Net.Net.Active && Net.Net.Players.Count > 0)
            {
                foreach (var p in Net.Net.Players)
                {
                    if (!p || !p.IsSpawned || !p.gameObject.activeInHierarchy) continue;
                    targets.Add(new Target
                    {
                        pos = p.transform.position, name = p.PlayerName.Value.ToString(),
                        cloaked = p.Cloaked.Value, downed = p.Downed.Value, clientId = p.OwnerClientId
                    });
                }
            }
            else if (PlayerController.Instance)
            {
                var pc = PlayerController.Instance;
                var cloak = pc.GetComponent<Cloak>();
                var health = pc.GetComponent<PlayerHealth>();
                targets.Add(new Target
                {
                    pos = pc.transform.position, name = "you",
                    cloaked = cloak && cloak.IsActive, downed = health && health.Dead,
                    clientId = Net.Net.LocalClientId
                });
            }
        }

        /// <summary>
        /// Returns the nearest non-downed player, skipping cloaked players further than 6 m; null
        /// makes the officer lose its chase target.
        /// </summary>
        Vector3? ChaseTargetFor(NPCBrain b)
        {
            if (stopped || !b) return null;
            CollectTargets();
            var me = b.transform.position;
            float bestSq = float.MaxValue;
            Vector3? best = null;
            foreach (var t in targets)
            {
                float sq = (t.pos - me).sqrMagnitude;
                if (t.downed) continue;
                if (!t.cloaked || sq <= 6f * 6f)
                {
                    if (sq < bestSq) { bestSq = sq; best = t.pos; }
                }
            }
            return best;
        }

        /// <summary>
        /// Dev switch read by CheckArrests; reset together with Endless at startup.
        /// </summary>
        public static bool NoArrests;

        /// <summary>
        /// Runs at subsystem registration when play starts, so these static flags don't carry over
        /// between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            NoArrests = false;
            Endless = false;
        }

        /// <summary>
        /// Server check in normal mode: any free officer within 1.4 m across the ground and 2 m
        /// vertically of a collected target ends the mission.
        /// </summary>
        void CheckArrests()
        {
            if (NoArrests) return;   // dev test mode: nobody gets arrested

            var missions = MissionController.Instance;
            if (!missions || missions.Ended) return;
            CollectTargets();
            foreach (var b in Officers)
            {
                if (!IsFree(b)) continue;
                var me = b.transform.position;
                foreach (var t in targets)
                {
                    var d = t.pos - me;
                    if (Mathf.Abs(d.y) > 2f) continue;
                    d.y = 0f;
                    if (d.sqrMagnitude > ArrestRange * ArrestRange) continue;
                    b.Say("GOTCHA! You're under arrest!", 3f);
                    // The crew message is used when the mission counts more than one player or
                    // more than one target was collected.
                    LastBustReason = missions.Players > 1 || targets.Count > 1
                        ? $"BUSTED! {b.displayName} slapped the cuffs on {t.name} - the whole crew got hauled downtown."
                        : $"BUSTED! {b.displayName} slapped the cuffs on you. Hands where we can see 'em... all six of them.";
                    // Failing and stopping happen together, then return, so one arrest ends the
                    // mission exactly once.
                    missions.Fail(LastBustReason);
                    StopSquad();
                    return;
                }
            }
        }

        /// <summary>
        /// Every 5–9 s (first after 6 s) a random officer shouts a chase line, if it is free and
        /// silent; a busy pick just skips that turn.
        /// </summary>
        void Shouts()
        {
            shoutTimer -= Time.deltaTime;
            if (shoutTimer > 0f || Officers.Count == 0) return;
            shoutTimer = Random.Range(5f, 9f);
            var b = Officers[Random.Range(0, Officers.Count)];
            if (IsFree(b) && string.IsNullOrEmpty(b.Speech))
                b.Say(ChaseLines[Random.Range(0, ChaseLines.Length)], 2.2f);
        }

        /// <summary>
        /// Announces once when all reserved officers are out, none are still to step out, and no
        /// reinforcements are owed.
        /// </summary>
        void CheckAllDown()
        {
            // Endless squads never announce that everyone is down
            if (Endless || allDownAnnounced || owed > 0 || Officers.Count < nextOfficer) return;
            // Any active officer that is not knocked out cancels the announcement; destroyed
            // officers do not block it.
            foreach (var b in Officers)
                if (b && b.gameObject.activeInHierarchy && !b.KnockedOut) return;
            allDownAnnounced = true;
            Toasts.All("The whole squad is down! Finish up before backup arrives!");
        }

        /// <summary>
        /// Broader than the reverse of IsFree: stunned and abducted officers also count as down,
        /// and a shrunk one does not.
        /// </summary>
        static bool IsDown(NPCBrain b)
            => !b || !b.gameObject.activeInHierarchy || b.KnockedOut || b.State == BrainState.Stunned || b.State == BrainState.Abducted;

        /// <summary>
        /// Officer indices already answered with reinforcements (or cleared for a new floor), so
        /// each officer is counted once.
        /// </summary>
        readonly HashSet<int> downed = new HashSet<int>();

        /// <summary>
        /// Each newly down officer adds to owed; once the timer runs out a batch is sent if there
        /// is room under the live cap.
        /// </summary>
        void CheckReinforcements()
        {
            for (int i = 0; i < Officers.Count; i++)
            {
                if (downed.Contains(i) || !IsDown(Officers[i])) continue;
                downed.Add(i);
                // Normal mode owes 2 per downed officer, Endless 1.
                int answer = Endless ? 1 : ReinforcementsPerDown;
                owed += answer;
                // The timer only starts when owed rises from zero, so later downs in the same
                // round don't push it back: two downed in one frame give owed 4 with the 2.5 s
                // timer from the first.
                if (owed == answer) reinforceTimer = Endless ? 8f : 2.5f;   // stagger a mass roundup
            }

            if (owed <= 0) return;
            reinforceTimer -= Time.deltaTime;
            if (reinforceTimer > 0f) return;

            // Cap the live squad so stunning everyone at once can't bury the scene in fresh squads.
            int live = 0;
            foreach (var b in Officers) if (!IsDown(b)) live++;
            int max = Endless ? EndlessMaxLive : MaxLiveOfficers;
            if (live >= max) { reinforceTimer = 2f; return; }
            // The batch is the smallest of what is owed, the per-wave limit (4, or 2 in Endless)
            // and room under the cap; e.g. owed 6 with 22 live gives min(6, 4, 2) = 2.
            int room = Mathf.Min(new[] { owed, Endless ? EndlessReinforcementsPerDown * 2 : 4, max - live });
            // Reset before the send so that a failed arrival search below simply retries after 3 s
            // with owed unchanged.
            reinforceTimer = Endless ? 10f : 3f;           // the radio keeps dispatching them one by one
            if (Endless)
            {
                owed -= room;
                ReinforcementsCalled += room;
                Toasts.All(room == 1 ? "Officer down! Backup is on the way!" : $"Officer down! {room} more cops are on the way!");
                DispatchFoot(room);
                return;
            }
            // same rule as the opener: reinforcements arrive at a reachable point around the players
            CollectTargets();
            // Refreshes the snapshot because FindArrivalPoints needs at least one target to
            // average.
            if (targets.Count == 0) return;
            var sp = new Vector3[2]; var dr = new Vector3[2];
            if (FindArrivalPoints(1, sp, dr) == 0) return;
            owed -= room;
            ReinforcementsCalled += room;
            Toasts.All(room == 1 ? "Officer down! Backup is on the way!" : $"Officer down! {room} more cops are on the way!");
            if (Net.Net.IsMultiplayer && NetGame.Instance && NetGame.Instance.IsSpawned)
                NetGame.Instance.PoliceReinforceRpc(sp[0], dr[0], room);
            else
                Reinforce(sp[0], dr[0], room);
        }

        /// <summary>
        /// Find up to two arrival spots around the players that can reach them on the NavMesh, preferring
        /// hidden ones at mid range; a second spot must lie at least 15 m from the first. Returns how many
        /// were found - fewer than wanted is fine.
        /// </summary>
        static int FindArrivalPoints(int wanted, Vector3[] stops, Vector3[] drives)
        {
            // Precondition: targets holds at least one entry, since the sum is divided by the
            // count.
            var center = Vector3.zero;
            foreach (var t in targets) center += t.pos;
            center /= targets.Count;

            // The players' average point must be within 6 m of the NavMesh; otherwise the first
            // player stands in as the center, and with neither the search finds nothing.
            if (!NavMesh.SamplePosition(center, out var ch, 6f, NavMesh.AllAreas))
            {
                // everyone's up a ramp or in an indoor pocket: arrive off the first player instead
                if (!NavMesh.SamplePosition(targets[0].pos, out ch, 6f, NavMesh.AllAreas)) return 0;
                center = targets[0].pos;
            }
            var navCenter = ch.position;

            var path = new NavMeshPath();
            // Candidates carry their drive vector and a score; at most 12 are gathered.
            var cand = new List<(Vector3 stop, Vector3 drive, float score)>();
            // A random starting angle keeps the search from always taking the same bearings.
            float start = Random.value * 360f;
            int blockers = Layers.SightBlockers;
            // Pass 1 only runs while fewer than max(wanted, 3) candidates came from pass 0.
            for (int pass = 0; pass < 2 && cand.Count < Mathf.Max(wanted, 3); pass++)
            {
                // pass 0: hidden spots on the mid-range rings. pass 1: anything reachable.
                var rings = pass == 0 ? new[] { 38f, 32f, 44f } : new[] { 26f, 50f, ShotRange, 60f };
                foreach (float ring in rings)
                {
                    // 24 bearings 15° apart cover a full circle on each ring; every sample must
                    // land within 5 m of the NavMesh.
                    for (int a = 0; a < 24; a++)
                    {
                        float rad = (start + a * 15f) * Mathf.Deg2Rad;
                        if (!NavMesh.SamplePosition(center + new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad)) * ring,
                                out var hit, 5f, NavMesh.AllAreas)) continue;
                        var s = hit.position;
                        float dh = Vector3.Distance(new Vector3(s.x, 0f, s.z), new Vector3(center.x, 0f, center.z));

                        if (pass == 0)
                        {
                            if (dh < 28f || dh > 48f) continue;                       // outside the mid-range band
                            if (Physics.Raycast(s + Vector3.up * 0.5f, Vector3.up, 30f, blockers, QueryTriggerInteraction.Ignore)) continue;  // indoors
                            if (Physics.CheckSphere(s + Vector3.up * 1.2f, 0.8f, blockers, QueryTriggerInteraction.Ignore)) continue;
                        }
                        else if (dh < 12f) continue;

                        bool taken = false;
                        // Samples within 4 m of an existing candidate are skipped.
                        foreach (var o in cand) if ((o.stop - s).sqrMagnitude < 16f) { taken = true; break; }
                        if (taken) continue;
                        // A spot is kept only if a complete NavMesh path reaches the nav center,
                        // so officers can walk to the players.
                        if (!NavMesh.CalculatePath(s, navCenter, NavMesh.AllAreas, path)
                            || path.status != NavMeshPathStatus.PathComplete) continue;

                        var drive = PickDrive(s, center, blockers);
                        // Pass 0 spots get a 100 bonus, so they always outrank pass 1; longer
                        // drives add and distance from 38 m subtracts, e.g. dh 34 and a 20 m drive
                        // gives 100 + 20 - 2 = 118.
                        float score = (pass == 0 ? 100f : 0f) + drive.magnitude - Mathf.Abs(dh - 38f) * 0.5f;
                        cand.Add((s, drive, score));
                        if (cand.Count >= 12) break;
                    }
                    if (cand.Count >= 12) break;
                }
            }
            if (cand.Count == 0) return 0;

            // Sorted best first; the first stop is the top score.
            cand.Sort((x, y) => y.score.CompareTo(x.score));
            int n = 0;
            stops[n] = cand[0].stop; drives[n] = cand[0].drive; n++;
            if (wanted > 1)
            {
                foreach (var c in cand)
                {
                    // The second stop is the best remaining candidate at least 15 m from the
                    // first; without one, only one is returned.
                    if ((c.stop - stops[0]).sqrMagnitude < 15f * 15f) continue;
                    stops[n] = c.stop; drives[n] = c.drive; n++;
                    break;
                }
            }
            return n;
        }

        /// <summary>
        /// Picks the road the car arrives along: straight toward the players or one of the two side
        /// directions, whichever has the longest clear stretch behind the stop.
        /// </summary>
        static Vector3 PickDrive(Vector3 stop, Vector3 center, int blockers)
        {
            var away = stop - center; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();
            var right = new Vector3(-away.z, 0f, away.x);
            // right is away turned 90° in the ground plane, so the three options are inward and
            // the two perpendiculars.
            Vector3[] dirs = { -away, right, -right };   // straight in first, then the side streets
            float best = -1f;
            var bestDir = -away * 6f;
            for (int i = 0; i < dirs.Length; i++)
            {
                var dir = dirs[i];
                // The sphere cast runs backward from the stop along the car's approach, 1.2 m up
                // with a 0.9 m radius, up to 25 m; no hit counts as the full 25 m.
                float dist = Physics.SphereCast(stop + Vector3.up * 1.2f, 0.9f, -dir, out var h,
                            MaxDriveDistance, blockers, QueryTriggerInteraction.Ignore)
                    ? h.distance : MaxDriveDistance;
                // The straight approach gets a 3 m bonus, so a side road must be clear over 3 m
                // longer to win; the drive length is one metre short of the hit, kept to 4–25 m.
                float score = dist + (i == 0 ? 3f : 0f);
                if (score > best) { best = score; bestDir = dir * Mathf.Clamp(dist - 1f, 4f, MaxDriveDistance); }
            }
            return bestDir;
        }

        static readonly string[] ArrivalLines =
        {
            "FREEZE, ALIEN!",
            "Hands where we can see 'em... all six of them!",
            "POLICE! Nobody move! Especially you, green guy!",
            "Dispatch, we have a confirmed 10-ALIEN!",
            "Stop right there, E.T.!"
        };

        static readonly string[] ChaseLines =
        {
            "Get back here!", "You have the right to remain... GREEN!", "Stop resisting! ...and floating!",
            "Suspect is fleeing on foot! ...feet?", "I'm too old for this!", "Somebody get a net!",
            "Take me to your LAWYER!", "STOP! In the name of the law!"
        };

        /// <summary>
        /// Snapshot of one player for the frame: position, display name, cloak and downed flags,
        /// and the network client id used to route shot damage.
        /// </summary>
        struct Target { public Vector3 pos; public string name; public bool cloaked, downed; public ulong clientId; }
        /// <summary>
        /// Static and shared by all callers; valid only for the frame stored in targetsFrame.
        /// </summary>
        static readonly List<Target> targets = new List<Target>();
        static int targetsFrame = -1;
        /// <summary>
        /// Set by outside code for Endless mode; DispatchFoot asks it for up to n points and wraps
        /// around when fewer come back, and OnDestroy clears it.
        /// </summary>
        public static System.Func<int, List<Vector3>> FootArrivalPoints;   // supplies up to n points the squad can reach on foot

    }
}
