/*
 * Generates and runs an endless, floor-by-floor facility of 20 m rooms on a square grid around the
 * origin. A run seed is rolled by the server, or read from replicated session data by clients, and
 * it feeds System.Random instances that build each room's walls, doors, puzzle terminal, decor and
 * specimens the same way on every peer. Start waits for the seed, sets up the floor, builds the
 * foyer and bakes a NavMeshSurface over the rooms root, then waits for the local player and input
 * focus before the run clock starts. Update builds and toggles rooms near the crew every 0.25 s
 * and drives the downed/revive cycle on every peer, while only the server ticks police waves, door
 * opening, the lift hold and the end-of-run check. Server counters are pushed into NetGame
 * variables that remote clients read through the public properties and use to start their own
 * FloorTransition, which clears all rooms and rebuilds from the foyer of the next floor.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Minigames;
using AlienGame.Missions.Planets;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using AlienGame.Weapons;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace AlienGame.Missions.Endless
{
    /// <summary>
    /// INFINITE MODE. A procedurally generated facility: cells are 20x20m rooms on a grid within
    /// FloorRadius of the foyer, built around the crew as they move. A deterministic seed keeps every
    /// client's layout identical, and the server owns the gameplay state (score, puzzles, abductions,
    /// the police squad). Cracking enough terminals opens the lift on the grid's rim, which takes the
    /// crew up to the next floor.
    /// </summary>
    public class EndlessDirector : MonoBehaviour
    {
        /// <summary>
        /// Grid spacing in metres: the room for cell (x, z) sits at (x * 20, 0, z * 20) under
        /// roomsRoot, and CellOf divides positions by this value to find a player's cell.
        /// </summary>
        public const float Cell = 20f;
        public const float WallHeight = 4.2f;
        public const float DoorWidth = 4.2f;
        public const float WallThickness = 0.35f;
        /// <summary>
        /// Base points only; PuzzleScore picks this or HardPuzzlePoints by difficulty and then
        /// applies the floor modifier and depth factors from EndlessFloors.
        /// </summary>
        public const int PuzzlePoints = 300;
        public const int HardPuzzlePoints = 400;
        /// <summary>
        /// Base for an ordinary abduction; AbductScore scales it by the modifier's specimen factor,
        /// while OfficerPoints below gets no such factor.
        /// </summary>
        public const int SpecimenPoints = 150;
        public const int OfficerPoints = 200;
        /// <summary>
        /// Seconds a downed player waits before re-materializing; TickDowned pulls downedAt back by
        /// 3 s per second while a standing crewmate is near, so with company the whole time the
        /// wait is about 3 s instead of 12.
        /// </summary>
        public const float ReviveSeconds = 12f;

        /// <summary>Entity ids for room clones start here.</summary>
        const int EntityBase = 2000000;

        /// <summary>Inactive console with a MinigameStation; cloned for every room's puzzle.</summary>
        [Tooltip("Inactive console with a MinigameStation; cloned for every room's puzzle")]
        public GameObject stationTemplate;
        /// <summary>Where rooms are built.</summary>
        public Transform roomsRoot;
        public static EndlessDirector Instance { get; private set; }
        /// <summary>
        /// Index 0 is always the foyer's theme; SetupFloor only draws districts from index 1
        /// upward, and an empty list makes BuildRoom fall back to a default Theme.
        /// </summary>
        public List<Theme> themes = new List<Theme>();

        /// <summary>
        /// Per-district look: colours for floor, walls and lights, prefab pools for decor and
        /// specimens, and the floor finish picked in FloorPattern.
        /// </summary>
        [System.Serializable]
        public class Theme
        {
            public string name;
            public Color floor = new Color(0.30f, 0.30f, 0.35f);
            public Color wall = new Color(0.50f, 0.50f, 0.60f);
            public Color light = Color.white;
            /// <summary>Themed props cloned at free spots along the room's walls.</summary>
            public GameObject[] decor;
            /// <summary>NPCs cloned into each room to be abducted for points.</summary>
            public GameObject[] specimens;
            /// <summary>Floor finish: 0 tiles, 1 checkerboard, 2 stripes, 3 rug, 4 glowing grid.</summary>
            [Tooltip("Floor finish: 0 tiles, 1 checkerboard, 2 stripes, 3 rug, 4 glowing grid")]
            public int style;
        }

        /// <summary>
        /// Bookkeeping for one built cell; rooms are never destroyed individually, only toggled
        /// through active, until ClearRooms drops the whole floor.
        /// </summary>
        private class Room
        {
            public Vector2Int cell;
            public GameObject root;
            public MinigameStation station;
            public Theme theme;
            /// <summary>
            /// Mirrors root.activeSelf; UpdateRooms compares against it so SetActive and the
            /// navmesh refresh only happen when the state actually changes.
            /// </summary>
            public bool active = true;
            public readonly List<Abductable> specimens = new List<Abductable>();
        }

        // ------------------------------------------------------------ generation

        public const int FloorRadius = 3;      // rooms within +-3 in each axis; the rim holds the lift
        /// <summary>
        /// Radius of the foyer's beam pad; BuildLift also spaces its four posts 0.6 m beyond it, at
        /// 3.8 m from the lift's centre.
        /// </summary>
        private const float LiftPadRadius = 3.2f;
        /// <summary>
        /// Seconds every standing crew member must stay on the open lift before RideLift fires;
        /// LiftProgress divides the hold by this to get a 0 to 1 fraction.
        /// </summary>
        private const float LiftRideSeconds = 3f;

        /// <summary>The active floor - 1 is the first; each lift ride adds one.</summary>
        public int Floor => floor;
        /// <summary>
        /// Starts at 1 and only changes in SetupFloor, which clamps any value below 1 up to 1.
        /// </summary>
        private int floor = 1;
        /// <summary>
        /// Seed for everything on the current floor; floor 1 uses the run seed itself, later floors
        /// a hash of seed and floor number.
        /// </summary>
        private int floorSeed;
        /// <summary>
        /// Server-side count of terminals solved on this floor; RideLift and FloorTransition reset
        /// it, and AddScore copies it into EndlessFloorPuzzles for clients.
        /// </summary>
        private int floorPuzzles;
        private FloorModifier modifier;
        public FloorModifier Modifier => modifier;
        /// <summary>
        /// Up to three theme indices (never 0) that rooms on this floor draw from, or null when
        /// there are fewer than two themes.
        /// </summary>
        private int[] district;
        public string DistrictName { get; private set; } = "";

        // lift/exit
        private UnityEngine.Transform liftPad;
        private GameObject liftField;
        private GameObject liftGlow;
        /// <summary>
        /// Starts outside the grid, so no in-bounds cell can equal it before SetupFloor picks a rim
        /// cell.
        /// </summary>
        private Vector2Int liftCell = new Vector2Int(99, 99);
        /// <summary>
        /// Seconds the crew has stood on the open lift; the server accumulates it in TickLift and
        /// remote clients mirror it in Update only for the HUD.
        /// </summary>
        private float liftHold;
        /// <summary>
        /// True while FloorTransition runs; it stops a second transition from starting and pauses
        /// the server's police, door and lift ticks in Update.
        /// </summary>
        private bool changingFloor;
        // MULTIPLAYER: the puzzle count actually displayed/read (the crew shares one per floor).
        public int FloorPuzzles => AlienGame.Net.Net.IsRemoteClient && NetGame.Instance ? NetGame.Instance.EndlessFloorPuzzles.Value : floorPuzzles;
        /// <summary>
        /// EndlessFloors decides how many terminals each floor needs, so the requirement can change
        /// from floor to floor.
        /// </summary>
        public int LiftNeeded => EndlessFloors.LiftRequirement(floor);
        /// <summary>
        /// Reads FloorPuzzles rather than the field, so clients see the lift open as soon as the
        /// replicated count reaches the requirement.
        /// </summary>
        public bool LiftOpen => FloorPuzzles >= LiftNeeded;
        public Vector2Int LiftCell => liftCell;
        /// <summary>
        /// World position of the lift's cell centre; CrewOnLift measures player distances against
        /// this point.
        /// </summary>
        public Vector3 LiftPosition => new Vector3(liftCell.x * Cell, 0f, liftCell.y * Cell);
        /// <summary>
        /// For example a hold of 1.5 s gives 0.5; clients clamp their mirrored hold at 3 s, so they
        /// never exceed 1.
        /// </summary>
        public float LiftProgress => liftHold / LiftRideSeconds;

        /// <summary>
        /// Gathers every specimen cloned on the current floor; ClearRooms empties it along with the
        /// rooms.
        /// </summary>
        private HashSet<AlienGame.Weapons.Abductable> specimenSet = new HashSet<AlienGame.Weapons.Abductable>();

        /// <summary>
        /// Keyed by grid cell; UpdateRooms checks it before building so each cell is built once per
        /// floor.
        /// </summary>
        private readonly Dictionary<Vector2Int, Room> rooms = new Dictionary<Vector2Int, Room>();
        private int seed;
        /// <summary>
        /// Set in Start after SetupFloor; until then Update does nothing and BuildRoom seeds its
        /// random numbers with 0 and ignores the lift cell.
        /// </summary>
        private bool seeded;
        /// <summary>
        /// Becomes true once the local player has input focus, which gates scoring UI, police and
        /// lift logic in Update.
        /// </summary>
        private bool running;
        /// <summary>
        /// Latched once the run is over, either by EndRun or by MissionController reporting its
        /// end; scoring and the down/revive tick stop afterwards.
        /// </summary>
        private bool ended;
        /// <summary>
        /// Set whenever a room is built or toggled; UpdateRooms clears it only when it actually
        /// launches a navmesh update.
        /// </summary>
        private bool navDirty;
        private NavMeshSurface surface;
        /// <summary>
        /// In-flight asynchronous navmesh update; UpdateRooms waits for it to finish before
        /// starting another.
        /// </summary>
        private UnityEngine.AsyncOperation navOp;
        private float scanTimer;
        /// <summary>
        /// Counts down to the next police wave; the first wave comes after 35 s of running, and
        /// each new floor resets it to 30 s on the server.
        /// </summary>
        private float waveTimer = 35f;
        private float hudTimer;
        /// <summary>
        /// Negative until the run starts, which makes RunSeconds report 0.
        /// </summary>
        private float startedAt = -1f;

        // score / crew state
        private int score;
        /// <summary>
        /// Puzzle and abduction points are kept apart so EndRun can report them separately; score
        /// also includes floor-clear bonuses.
        /// </summary>
        private int puzzlePoints;
        private int abductPoints;
        private int puzzles;
        private int abducted;
        private PlayerHealth health;
        /// <summary>
        /// Local player's downed state in multiplayer; downedAt is the time the countdown runs
        /// from, and TickDowned moves it back to speed up revives.
        /// </summary>
        private bool downed;
        private float downedAt;

        // doors
        public const float DoorHeight = 3.3f;
        public const float DoorChance = 0.3f;
        /// <summary>
        /// Base for door entity ids; DoorEntityId packs floor, cell and side above it, well apart
        /// from the room clone ids.
        /// </summary>
        private const int DoorEntityBase = 40000000;
        /// <summary>
        /// Doors built on this floor; PoliceOpenDoors skips its scan entirely while this is 0.
        /// </summary>
        private int doorCount;
        private float doorScan;

        /// <summary>
        /// First part of the pool index space; indices from PuzzlePool.Length upward address
        /// EndlessPuzzleList.Classes instead.
        /// </summary>
        public static readonly MinigameType[] PuzzlePool = new[]
        {
            MinigameType.WifiHack, MinigameType.Probe, MinigameType.CropCircle, MinigameType.TapeSplice,
            MinigameType.CameraLoop, MinigameType.SignalTune, MinigameType.LensAlign, MinigameType.CodeBreaker,
            MinigameType.WireDefuse, MinigameType.ColorSort, MinigameType.GasPump, MinigameType.Sequence,
            MinigameType.LightsOut, MinigameType.SafeDial, MinigameType.SlidePuzzle,
            MinigameType.BreakerPanel, MinigameType.MemoryMatch, MinigameType.WordOrder, MinigameType.BurgerSwap
        };
        /// <summary>
        /// Ceiling heights a non-foyer room can get; BuildDoor uses the last entry plus 0.3 m as
        /// the top of every lintel so it reaches the tallest ceiling on either side.
        /// </summary>
        private static readonly float[] Heights = { 4.2f, 5f, 5.8f };
        /// <summary>
        /// Per-run permutation of pool indices, filled in Start; PuzzleFor maps its spread index
        /// through it.
        /// </summary>
        private int[] puzzleOrder;

        /// <summary>
        /// The grid is the 7 by 7 block of cells with both coordinates in -3..3, 49 rooms in all.
        /// </summary>
        public static bool InBounds(Vector2Int c) { return Mathf.Abs(c.x) <= FloorRadius && Mathf.Abs(c.y) <= FloorRadius; }

        /// <summary>
        /// As with FloorPuzzles, remote clients read the replicated values and everyone else reads
        /// the local counters.
        /// </summary>
        public int Score => AlienGame.Net.Net.IsRemoteClient && NetGame.Instance ? NetGame.Instance.EndlessScore.Value : score;
        public int Puzzles => AlienGame.Net.Net.IsRemoteClient && NetGame.Instance ? NetGame.Instance.EndlessPuzzles.Value : puzzles;
        public int Abducted => AlienGame.Net.Net.IsRemoteClient && NetGame.Instance ? NetGame.Instance.EndlessAbducted.Value : abducted;
        public int RoomCount => rooms.Count;
        public bool Seeded => seeded;
        /// <summary>
        /// Zero before the run starts; afterwards it prefers MissionController's elapsed time and
        /// only falls back to the local clock when there is no controller.
        /// </summary>
        public float RunSeconds
        {
            get
            {
                if (startedAt < 0f) return 0f;
                return MissionController.Instance ? MissionController.Instance.ElapsedTime : Time.time - startedAt;
            }
        }
        /// <summary>
        /// True while a standing crewmate is within 3 m of the downed local player; TickDowned
        /// recomputes it each frame.
        /// </summary>
        public bool BeingRevived { get; private set; }

        // ------------------------------------------------------------ lifecycle

        private void Awake()
        {
            // AlertManager stays suppressed for as long as this director exists; OnDestroy turns
            // it back on.
            Instance = this;
            AlertManager.Suppressed = true;
            if (!roomsRoot) roomsRoot = new GameObject("Rooms").transform;
            // This foyer is built before the seed is known; Start destroys it through ClearRooms
            // and rebuilds it with the real floor seed.
            BuildRoom(Vector2Int.zero); // the foyer is up before anyone looks around
        }

        /// <summary>
        /// Undoes every static hook this director set, so a later mission does not call into a
        /// destroyed instance or keep endless-mode heal and police settings.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            AlertManager.Suppressed = false;
            Abductable.OnAnyAbducted -= OnAnyAbducted;
            if (health) health.Died -= OnDied;
            // Cleared because it points at this instance's FootArrivals method.
            PoliceSquad.FootArrivalPoints = null;
            Medpack.HealScale = 1f;
            // Close the floor for anyone still connected (a menu return mid-run must not leave
            // joiners using the old seed's layout). Server only - clients never write session data.
            if (AlienGame.Net.Net.IsServer && NetGame.Instance && NetGame.Instance.IsSpawned) { NetGame.Instance.EndlessFloor.Value = 1; NetGame.Instance.EndlessFloorPuzzles.Value = 0; }
            // Cleared along with the floor, so the client wait loop in Start does not pick up this
            // run's seed.
            if (AlienGame.Net.Net.IsServer && NetGame.Instance && NetGame.Instance.IsSpawned) NetGame.Instance.EndlessSeed.Value = 0;
        }

        /// <summary>
        /// Coroutine: it may wait up to 15 s for the seed on clients and up to 15 s for the local
        /// player, then waits indefinitely for input focus before the run starts.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            // The host picks the facility and pins it in session data so all clients rebuild the
            // identical endless map.
            if (AlienGame.Net.Net.IsServer)
            {
                // Range excludes the upper bound, so seeds fall in 1..int.MaxValue-1 and are never
                // 0; the loop re-rolls until it differs from the last run's seed.
                do { seed = UnityEngine.Random.Range(1, int.MaxValue); } while (seed == lastSeed);
                // Offline, or before NetGame spawns, the seed stays local and nothing is
                // replicated.
                if (NetGame.Instance && NetGame.Instance.IsSpawned)
                {
                    NetGame.Instance.EndlessScore.Value = 0;
                    NetGame.Instance.EndlessPuzzles.Value = 0;
                    NetGame.Instance.EndlessAbducted.Value = 0;
                    NetGame.Instance.EndlessFloor.Value = 1;
                    NetGame.Instance.EndlessFloorPuzzles.Value = 0;
                    NetGame.Instance.EndlessSeed.Value = seed;
                }
            }
            else
            {
                float wait = 0f;
                // Polls every frame for up to 15 s until the host publishes a non-zero seed that
                // differs from the previous run's.
                while (wait < 15f && (!NetGame.Instance || NetGame.Instance.EndlessSeed.Value == 0 || NetGame.Instance.EndlessSeed.Value == lastSeed)) { wait += Time.deltaTime; yield return null; }
                // After a timeout this takes whatever value is there, or 1 when there is no
                // NetGame at all.
                seed = NetGame.Instance ? NetGame.Instance.EndlessSeed.Value : 1;
            }
            // Remember this seed so the next run re-rolls.
            lastSeed = seed;

            // Every peer builds this generator from the same seed and makes the same draws, so all
            // of them get the same puzzle order.
            var rng = new System.Random(seed);
            // The puzzle pool is shuffled once per run.
            puzzleOrder = new int[PoolSize];
            for (int i = 0; i < puzzleOrder.Length; i++) puzzleOrder[i] = i;
            // Fisher-Yates shuffle: each position swaps with a random index at or below it, giving
            // every permutation of the pool equal odds.
            for (int i = puzzleOrder.Length - 1; i > 0; --i) { int k = rng.Next(i + 1); int tmp = puzzleOrder[i]; puzzleOrder[i] = puzzleOrder[k]; puzzleOrder[k] = tmp; }

            int startFloor = AlienGame.Net.Net.IsRemoteClient && NetGame.Instance ? Mathf.Max(1, NetGame.Instance.EndlessFloor.Value) : 1; // a late joiner starts on the host's current lift floor.
            // SetupFloor must come before seeded is set and the foyer is rebuilt, because
            // BuildRoom reads floorSeed, district and liftCell.
            SetupFloor(startFloor);
            seeded = true;
            // Drops the unseeded Awake foyer and builds the real one with the floor seed.
            ClearRooms(); BuildRoom(Vector2Int.zero);

            surface = roomsRoot.gameObject.AddComponent<NavMeshSurface>();
            // Only the rooms' own colliders; layers 8-14 stay out of the bake.
            surface.collectObjects = CollectObjects.Children;
            // Only physics colliders are baked; Prim strips the colliders from purely decorative
            // pieces, so those never shape the navmesh.
            surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            surface.layerMask = (LayerMask)(~((1 << 8) | (1 << 9) | (1 << 10) | (1 << 11) | (1 << 12) | (1 << 13) | (1 << 14)));
            UpdateRooms(force: true); // sync bootstrap so the host's PoliceSquad placement sees every room (not just the origin)
            // A full synchronous bake so police can path from the first frame; navDirty is cleared
            // so the next UpdateRooms does not redo the same work.
            surface.BuildNavMesh();
            navDirty = false;
            // Runs on every peer with the run seed; abduction scoring and the foot-arrival
            // callback below are hooked up only on the server.
            PoliceSquad.CreateEndless(seed);
            if (AlienGame.Net.Net.IsServer)
            {
                Abductable.OnAnyAbducted += OnAnyAbducted;
                PoliceSquad.FootArrivalPoints = FootArrivals;
            }

            // Wait for the local player, then set up its health and the HUD.
            PlayerController pc = null;
            float t = 0f;
            // Waits up to 15 s for the local player controller; without one, no health or HUD is
            // set up and the run can still start.
            while ((pc = PlayerController.Instance) == null && t < 15f) { t += Time.deltaTime; yield return null; }
            if (pc)
            {
                health = pc.GetComponent<PlayerHealth>();
                if (!health) health = pc.gameObject.AddComponent<PlayerHealth>();
                // Endless mode overrides the player's health settings: 100 max, regenerating 4 per
                // second after 4 s without damage.
                health.max = 100f; health.regenPerSecond = 4f; health.regenDelay = 4f;
                health.Revive();
                health.Died += OnDied;
                var net0 = AlienGame.Net.Net.LocalPlayer;
                // Clears a replicated Downed flag that may still be set from an earlier run.
                if (net0 && net0.IsOwner) net0.Downed.Value = false;
                EndlessHUD.Create(this, health);
            }
            // The run clock starts once the player has input focus.
            while (!InputFocus.PlayerHasFocus) yield return null;
            startedAt = Time.time;
            running = true;
            { var gmx = GameManager.Instance; if (gmx && gmx.Save.endlessBestFloor < floor) { EndlessFloors.ReachFloor(gmx.Save, floor); gmx.SaveGame(); } }
            Toasts.All($"INFINITE MODE, FLOOR {floor}: crack {LiftNeeded} terminals to open the LIFT up, beam up everything... and survive!");
        }

        // ------------------------------------------------------------ generation

        static int Hash(int a, int b, int c) { unchecked { int h = (int)2166136261; h = (h ^ a) * 16777619; h = (h ^ b) * 16777619; h = (h ^ c) * 16777619; h = (h ^ (int)((uint)h >> 13)) * 0x5bd1e995; h = (h ^ (int)((uint)h >> 15)); return h & 0x7fffffff; } }

        /// <summary>
        /// Unique id per floor, cell and slot, with six slots per cell: slot 0 is the terminal and
        /// slots 1 onward the specimens. For floor 1, cell (0,1), slot 0: ((16 + 8) * 16 + 9) * 6 =
        /// 2358, so the id is 2002358; adding 8 keeps cell coordinates of -3..3 positive.
        /// </summary>
        int EntityId(Vector2Int c, int slot) { return EntityBase + ((floor * 16 + (c.x + 8)) * 16 + (c.y + 8)) * 6 + slot; }

        /// <summary>
        /// Resets everything floor-specific. Its random draws happen in a fixed order (theme
        /// shuffle, then lift cell), so peers with the same seed agree on districts and lift
        /// position.
        /// </summary>
        void SetupFloor(int f)
        {
            floor = Mathf.Max(1, f);
            // Hash mixes its three inputs by xor-and-multiply, runs two shift-xor finishing steps,
            // and masks the sign bit so the result is never negative.
            floorSeed = floor == 1 ? seed : Hash(seed, floor, 99991);
            modifier = EndlessFloors.ModifierFor(floor, floorSeed);
            // A separate generator from the room generators, so picking districts and the lift
            // never shifts the random numbers any room uses.
            var rs = new System.Random(Hash(floorSeed, 4242, floor));
            // Up to three themes per floor; each room picks one of them.
            var order = new List<int>();
            for (int i = 1; i < themes.Count; i++) order.Add(i);
            Shuffle(order, rs);
            // With five themes the indices 1..4 are shuffled and the first three become the
            // district; with a single theme the list is empty and district is null.
            district = order.Count > 0 ? order.GetRange(0, Mathf.Min(3, order.Count)).ToArray() : null;
            var names = new List<string>();
            if (district != null) foreach (int i in district) names.Add(themes[i].name);
            DistrictName = string.Join(" / ", names);
            // Lift: one rim cell.
            var rim = new List<Vector2Int>();
            for (int x = -FloorRadius; x <= FloorRadius; x++) for (int z = -FloorRadius; z <= FloorRadius; z++)
                    if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) == FloorRadius) rim.Add(new Vector2Int(x, z));
            liftCell = rim[rs.Next(rim.Count)];
            // A new floor starts with no progress towards the ride.
            liftHold = 0f;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, but the dictionary and lift references are
        /// dropped at once so the rebuild that follows starts empty.
        /// </summary>
        void ClearRooms()
        {
            foreach (var kv in rooms) if (kv.Value.root) Destroy(kv.Value.root);
            rooms.Clear(); specimenSet.Clear(); doorCount = 0; liftPad = null; liftField = null; liftGlow = null;
        }

        /// <summary>The FULL puzzle pool every room draws from: terminal types + scripted puzzle classes.</summary>
        public static int PoolSize { get { return PuzzlePool.Length + EndlessPuzzleList.Classes.Length; } }

        /// <summary>
        /// Spreads puzzles over the grid by cell and floor: x steps by 5, z by 9 and each floor by
        /// 7. With a pool of 20, cell (-3,-1) on floor 1 gives -24; -24 % 20 = -4, +20 = 16, and %
        /// 20 again leaves 16, so negative cells still land inside the pool.
        /// </summary>
        int PuzzleFor(Vector2Int c)
        {
            int size = PoolSize;
            int i = ((c.x * 5 + c.y * 9 + (floor - 1) * 7) % size + size) % size; // floor-seeded spread across the whole pool
            // puzzleOrder is null only before Start shuffles it; in that case the spread index is
            // used directly.
            return puzzleOrder != null ? puzzleOrder[i] : i; // the per-run shuffled order
        }

        /// <summary>
        /// A low index sets a terminal minigame type and clears any scripted class; a high index
        /// sets the scripted class and leaves the template's type unchanged.
        /// </summary>
        static void ApplyPuzzle(MinigameStation st, int i)
        {
            if (i < PuzzlePool.Length) { st.type = PuzzlePool[i]; st.puzzleClass = null; return; }
            st.puzzleClass = EndlessPuzzleList.Classes[i - PuzzlePool.Length];
        }

        /// <summary>
        /// Display name for the prompt, using the same split of the index space as ApplyPuzzle.
        /// </summary>
        static string PoolName(int i)
        {
            return i < PuzzlePool.Length ? PuzzleName(PuzzlePool[i]) : EndlessPuzzleList.NameOf(EndlessPuzzleList.Classes[i - PuzzlePool.Length]);
        }

        /// <summary>
        /// With force, the caller does a full synchronous bake itself; without it, a changed set of
        /// rooms triggers an incremental navmesh update.
        /// </summary>
        void UpdateRooms(bool force)
        {
            // Build the 3x3 block around every crew member; keep rooms within two cells active.
            var focus = PlayerPositions();
            var cells = new List<Vector2Int>();
            foreach (var fp in focus) cells.Add(CellOf(fp));
            // With no player positions, the origin stands in so the foyer's neighbours still get
            // built.
            if (cells.Count == 0) cells.Add(Vector2Int.zero);

            // Building covers only the eight neighbours of each crew cell plus the cell itself,
            // and skips anything outside the grid.
            foreach (var cc in cells) for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                    {
                        var n = new Vector2Int(cc.x + dx, cc.y + dz);
                        if (!InBounds(n)) continue;
                        if (!rooms.ContainsKey(n)) { BuildRoom(n); navDirty = true; }
                    }
            foreach (var kv in rooms)
            {
                var room = kv.Value;
                bool near = false;
                // Active radius is two cells (a 5 by 5 block) against a build radius of one, so a
                // room only switches off once the crew is at least three cells away, and rooms
                // just built are always within range.
                foreach (var cc in cells) if (Mathf.Abs(room.cell.x - cc.x) <= 2 && Mathf.Abs(room.cell.y - cc.y) <= 2) { near = true; break; }
                if (near != room.active) { room.active = near; room.root.SetActive(near); navDirty = true; }
            }
            if (force) return; // boot bootstrap: synchronous full bake below
            // Only one asynchronous update runs at a time; while one is in flight navDirty stays
            // set, so a later scan picks up the changes. Without existing navmesh data it falls
            // back to a full synchronous build.
            if (navDirty && surface && (navOp == null || navOp.isDone)) { navDirty = false; navOp = surface.navMeshData ? surface.UpdateNavMesh(surface.navMeshData) : null; if (navOp == null) surface.BuildNavMesh(); }
        }

        /// <summary>
        /// Static, so it keeps the previous run's seed across scene loads.
        /// </summary>
        static int lastSeed = 0;

        /// <summary>
        /// Rounds to the nearest room centre: x = 9.9 gives 0.495, so cell 0; x = 10.1 gives 0.505,
        /// so cell 1.
        /// </summary>
        public static Vector2Int CellOf(Vector3 p)
        {
            return new Vector2Int(Mathf.RoundToInt(p.x / Cell), Mathf.RoundToInt(p.z / Cell));
        }

        /// <summary>
        /// In a networked session every spawned, active NetPlayer counts; otherwise only the local
        /// controller. The list can be empty.
        /// </summary>
        static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            if (AlienGame.Net.Net.Active && AlienGame.Net.Net.Players.Count > 0)
            {
                foreach (NetPlayer p in AlienGame.Net.Net.Players)
                    if (p && p.IsSpawned && p.gameObject.activeInHierarchy) list.Add(p.transform.position);
            }
            else if (PlayerController.Instance) list.Add(PlayerController.Instance.transform.position);
            return list;
        }

        /// <summary>Side 0 is the door towards +z, side 1 towards +x.</summary>
        bool DoorAt(Vector2Int c, int side)
        {
            // Only sides 0 and 1 are ever asked, so each shared wall is decided once, by the cell
            // on its -z or -x side.
            Vector2Int other = side == 0 ? c + Vector2Int.up : c + Vector2Int.right;
            // Neither the foyer nor the lift room ever gets a door, and no door faces out of the
            // grid.
            if (c == Vector2Int.zero || other == Vector2Int.zero) return false;
            if (!InBounds(other) || c == liftCell || other == liftCell) return false;
            // The hash modulo 1000 is compared to the chance scaled to 1000: with a chance of 0.3,
            // values 0..299 place a door, about three walls in ten.
            return Hash(floorSeed, c.x * 2 + side, c.y + 7919) % 1000 < EndlessFloors.DoorChance(modifier) * 1000f;
        }

        /// <summary>
        /// Two ids per cell, one for each door side, packed the same way as EntityId.
        /// </summary>
        int DoorEntityId(Vector2Int c, int side) { return DoorEntityBase + ((floor * 16 + (c.x + 8)) * 16 + (c.y + 8)) * 2 + side; }

        /// <summary>
        /// Every random choice for a room comes from one generator seeded by the floor seed and the
        /// cell, so a room comes out the same whatever order the crew discovers cells in. Inserting
        /// or removing a draw changes every later choice for that room.
        /// </summary>
        void BuildRoom(Vector2Int c)
        {
            bool foyer = c == Vector2Int.zero;
            // The lift is only recognized once seeded, because liftCell is not chosen before that.
            bool lift = seeded && c == liftCell;
            var rng = new System.Random(Hash(seeded ? floorSeed : 0, c.x, c.y));
            // Foyer uses theme 0; other rooms draw from the district; the last fallback picks from
            // indices 1 and up, clamped so a single theme still resolves to index 0.
            Theme theme = themes.Count == 0 ? new Theme()
                : foyer ? themes[0]
                : district != null && district.Length != 0 ? themes[district[rng.Next(district.Length)]]
                : themes[Mathf.Min(themes.Count - 1, 1 + rng.Next(Mathf.Max(1, themes.Count - 1)))];
            var room = new Room { cell = c, theme = theme };
            var go = new GameObject($"Room_{c.x}_{c.y}");
            go.transform.SetParent(roomsRoot, false);
            go.transform.localPosition = new Vector3(c.x * Cell, 0f, c.y * Cell);
            room.root = go;
            // Registered first, so UpdateRooms and the queries see the room even though its
            // children are still being built below.
            rooms[c] = room;
            Transform t = go.transform;
            float height = foyer ? WallHeight : Heights[rng.Next(Heights.Length)];
            // Foyer and lift skip the draw because they return before Layout; other rooms get
            // 0..5, and 0 falls to Layout's default case.
            int layout = foyer || lift ? -1 : rng.Next(6);
            Color accent = Color.HSVToRGB((float)rng.NextDouble(), 0.55f, 0.95f);

            // A 0.3 m slab centred at -0.15, so its top is exactly at floor level.
            Prim(PrimitiveType.Cube, "Floor", t, new Vector3(0f, -0.15f, 0f), new Vector3(Cell, 0.3f, Cell), theme.floor, true, 0f);
            // The foyer always gets the plain tile finish, whatever its theme's style.
            FloorPattern(t, theme, rng, foyer ? 0 : theme.style);

            float wallZ = 9.825f;   // half a cell minus half a wall
            // Two 7.9 m segments plus the 4.2 m doorway make 20 m, exactly one cell.
            float segment = 7.9f;   // wall length either side of a doorway
            // Inner face of the wall; trim, windows and art sit a few centimetres in front of it
            // so they don't intersect it.
            float inner = wallZ - WallThickness / 2f;
            Material glow = MaterialLibrary.Toon(theme.light, 0f, theme.light * 1.6f);
            Color wainscot = Color.Lerp(theme.wall, Color.black, 0.25f + (float)rng.NextDouble() * 0.2f);
            Color frameColor = Color.Lerp(theme.wall, Color.black, 0.6f);

            // Rotating (0, 0, wallZ) by side * 90 degrees about y points side 0 to +z, 1 to +x, 2
            // to -z and 3 to -x, the same order as SideDir.
            for (int side = 0; side < 4; side++)
            {
                Quaternion rot = Quaternion.Euler(0f, side * 90f, 0f);
                // Walls facing out of the grid are solid; the rest get a doorway.
                if (!InBounds(c + SideDir(side)))
                {
                    // Outer wall: solid, with a city window.
                    var wall = Prim(PrimitiveType.Cube, "OuterWall", t, rot * new Vector3(0f, height / 2f, wallZ), Vector3.one, theme.wall, true, 0.006f);
                    wall.transform.localRotation = rot;
                    wall.transform.localScale = new Vector3(Cell, height, WallThickness);
                    var ws = Prim(PrimitiveType.Cube, "Wainscot", t, rot * new Vector3(0f, 0.55f, inner - 0.02f), Vector3.one, wainscot, false, 0f);
                    ws.transform.localRotation = rot;
                    ws.transform.localScale = new Vector3(19.6f, 1.1f, 0.03f);
                    var trim = Prim(PrimitiveType.Cube, "Trim", t, rot * new Vector3(0f, 1.12f, inner - 0.03f), Vector3.one, theme.light, false, 0f);
                    trim.transform.localRotation = rot;
                    trim.transform.localScale = new Vector3(19.6f, 0.06f, 0.03f);
                    trim.GetComponent<Renderer>().sharedMaterial = glow;
                    var frame = Prim(PrimitiveType.Cube, "CityWindowFrame", t, rot * new Vector3(0f, 2.5f, inner - 0.03f), Vector3.one, frameColor, false, 0f);
                    frame.transform.localRotation = rot;
                    frame.transform.localScale = new Vector3(8.4f, 2.2f, 0.04f);
                    var window = Prim(PrimitiveType.Cube, "CityWindow", t, rot * new Vector3(0f, 2.5f, inner - 0.055f), Vector3.one, new Color(0.1f, 0.14f, 0.3f), false, 0f);
                    window.transform.localRotation = rot;
                    window.transform.localScale = new Vector3(8f, 1.9f, 0.02f);
                    window.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(new Color(0.1f, 0.14f, 0.3f), 0f, new Color(0.12f, 0.18f, 0.4f));
                    for (int i = 0; i < 9; i++)
                    {
                        // i * 7 % 5 staggers the lit windows' heights: for i = 0..8 it gives 0, 2,
                        // 4, 1, 3, 0, 2, 4, 1 steps of 0.28 m, so i = 1 sits at 2.46 m.
                        var cityLight = Prim(PrimitiveType.Cube, "CityLight", t, rot * new Vector3(-3.4f + i * 0.85f, 1.9f + i * 7 % 5 * 0.28f, inner - 0.07f), Vector3.one, Color.white, false, 0f);
                        cityLight.transform.localRotation = rot;
                        cityLight.transform.localScale = new Vector3(0.22f, 0.16f, 0.01f);
                        cityLight.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(new Color(1f, 0.85f, 0.5f), 0f, new Color(1.2f, 1f, 0.55f));
                    }
                }
                else
                {
                    // Inner wall: two segments around a doorway, sometimes with art.
                    for (int dir = -1; dir <= 1; dir += 2)
                    {
                        // Segment centres at ±(2.1 + 3.95) = ±6.05 m, so each runs from the door
                        // edge at 2.1 m out to the cell edge at 10 m.
                        float x = dir * (DoorWidth / 2f + segment / 2f);
                        var wall = Prim(PrimitiveType.Cube, "Wall", t, rot * new Vector3(x, height / 2f, wallZ), Vector3.one, theme.wall, true, 0.006f);
                        wall.transform.localRotation = rot;
                        wall.transform.localScale = new Vector3(segment, height, WallThickness);
                        var ws = Prim(PrimitiveType.Cube, "Wainscot", t, rot * new Vector3(x, 0.55f, inner - 0.02f), Vector3.one, wainscot, false, 0f);
                        ws.transform.localRotation = rot;
                        ws.transform.localScale = new Vector3(segment, 1.1f, 0.03f);
                        var trim = Prim(PrimitiveType.Cube, "Trim", t, rot * new Vector3(x, 1.12f, inner - 0.03f), Vector3.one, theme.light, false, 0f);
                        trim.transform.localRotation = rot;
                        trim.transform.localScale = new Vector3(segment, 0.06f, 0.03f);
                        trim.GetComponent<Renderer>().sharedMaterial = glow;
                        // The 0.6 draw is only made outside the foyer, so foyer rooms consume
                        // fewer random numbers.
                        if (!foyer && rng.NextDouble() < 0.6)
                        {
                            // Shifts the art towards the outer end of its segment by up to (3.95 -
                            // 2.2) * 0.6 = 1.05 m.
                            float artX = x + dir * (segment / 2f - 2.2f) * (float)rng.NextDouble() * 0.6f;
                            bool wide = rng.NextDouble() < 0.4;
                            Color artColor = wide ? new Color(0.25f, 0.45f, 0.75f) : Color.HSVToRGB((float)rng.NextDouble(), 0.6f, 0.85f);
                            var artFrame = Prim(PrimitiveType.Cube, "ArtFrame", t, rot * new Vector3(artX, 2.25f, inner - 0.03f), Vector3.one, frameColor, false, 0f);
                            artFrame.transform.localRotation = rot;
                            artFrame.transform.localScale = new Vector3(wide ? 2.2f : 1.3f, wide ? 1.3f : 1.6f, 0.04f);
                            var art = Prim(PrimitiveType.Cube, "Art", t, rot * new Vector3(artX, 2.25f, inner - 0.055f), Vector3.one, artColor, false, 0f);
                            art.transform.localRotation = rot;
                            art.transform.localScale = new Vector3(wide ? 2f : 1.1f, wide ? 1.1f : 1.4f, 0.02f);
                            art.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(artColor, 0f, artColor * (wide ? 0.9f : 0.25f));
                        }
                    }
                    foreach (int dir in new[] { -1, 1 })
                    {
                        var doorGlow = Prim(PrimitiveType.Cube, "DoorGlow", t, rot * new Vector3(dir * DoorWidth / 2f, height / 2f, inner - 0.02f), Vector3.one, theme.light, false, 0f);
                        doorGlow.transform.localRotation = rot;
                        doorGlow.transform.localScale = new Vector3(0.08f, height, 0.04f);
                        doorGlow.GetComponent<Renderer>().sharedMaterial = glow;
                    }
                    // Both rooms draw doorway frames, but only the cell on the lower side builds
                    // the door, so each shared wall gets at most one.
                    if (side <= 1 && DoorAt(c, side)) BuildDoor(t, c, side, theme, accent);
                }
            }

            // The roof keeps its collider but is left out of the bake, so no walkable navmesh
            // forms on top of it.
            Prim(PrimitiveType.Cube, "Roof", t, new Vector3(0f, height + 0.15f, 0f), new Vector3(Cell, 0.3f, Cell), Color.Lerp(theme.wall, Color.black, 0.45f), true, 0f)
                .AddComponent<NavMeshModifier>().ignoreFromBuild = true;

            Color lightColor = Color.Lerp(theme.light, Color.white, 0.5f);
            int lightCount = foyer ? 1 : 1 + rng.Next(3);
            for (int i = 0; i < lightCount; i++)
            {
                // Lights are spread 6 m apart around the centre: two lights sit at -3 and 3, three
                // at -6, 0 and 6.
                Vector3 offset = lightCount == 1 ? Vector3.zero : new Vector3((i - (lightCount - 1) / 2f) * 6f, 0f, 0f);
                Prim(PrimitiveType.Cube, "LightPanel", t, offset + new Vector3(0f, height - 0.03f, 0f), new Vector3(2.4f, 0.06f, 1.2f), lightColor, false, 0f)
                    .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(lightColor, 0f, lightColor * 1.8f);
                var lamp = new GameObject("RoomLight").AddComponent<Light>();
                lamp.transform.SetParent(t, false);
                lamp.transform.localPosition = offset + new Vector3(0f, height - 0.4f, 0f);
                lamp.type = LightType.Point;
                lamp.color = lightColor;
                lamp.range = 15f + height;
                // A single light is brighter than each of several; the modifier's light scale dims
                // ordinary rooms but never the foyer or the lift.
                lamp.intensity = (lightCount == 1 ? 2.6f : 1.8f) * (foyer || lift ? 1f : EndlessFloors.LightScale(modifier));
                lamp.shadows = LightShadows.None;
                // The flicker draw happens even in the foyer, where it is then ignored, so the
                // number of draws stays the same.
                bool flicker = rng.NextDouble() < (modifier == FloorModifier.LightsOut ? 0.5 : 0.15);
                if (!foyer && flicker) lamp.gameObject.AddComponent<Flicker>();
            }

            string sign = foyer
                ? (floor == 1 ? "INFINITE MODE  -  FLOOR 1" : $"FLOOR {floor}  -  {EndlessFloors.Name(modifier)}")
                : lift ? $"LIFT TO FLOOR {floor + 1}"
                : $"F{floor} ROOM {Mathf.Abs(c.x) + Mathf.Abs(c.y):00}: {theme.name?.ToUpper()}";
            // The sign goes on one of the four walls, picked at random.
            Label(t, rng.Next(4), height, sign, theme.light);

            // The foyer has only its beam pad: no terminal, decor or specimens.
            if (foyer)
            {
                Prim(PrimitiveType.Cylinder, "BeamPad", t, new Vector3(0f, 0.02f, 0f), new Vector3(LiftPadRadius, 0.02f, LiftPadRadius), Color.white, false, 0f)
                    .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(new Color(0.4f, 1f, 0.8f), 0f, new Color(0.3f, 1.4f, 0.9f));
                return;
            }
            if (lift)
            {
                BuildLift(t, theme, height);
                return;
            }

            // Layout runs before the slots are shuffled, so its random draws come first and change
            // with the layout type.
            var spots = Layout(t, layout, theme, accent, rng);
            // Wall slots for the terminal and decor, two per wall, facing into the room.
            var slots = new List<(Vector3 pos, float yaw)>();
            for (int side = 0; side < 4; side++)
            {
                Quaternion rot = Quaternion.Euler(0f, side * 90f, 0f);
                // Two slots per wall at ±6.2 m, 8.4 m in from the centre; a yaw of side * 90 + 180
                // turns each prop to face the middle of the room.
                foreach (float x in new[] { -6.2f, 6.2f }) slots.Add((rot * new Vector3(x, 0f, 8.4f), side * 90f + 180f));
            }
            Shuffle(slots, rng);
            int next = 0;

            // The terminal always takes the first shuffled slot, leaving up to seven for decor.
            if (stationTemplate && next < slots.Count)
            {
                var (pos, yaw) = slots[next++];
                var clone = Clone(stationTemplate, t, pos, yaw, EntityId(c, 0));
                var st = clone.GetComponent<MinigameStation>();
                if (st)
                {
                    int puzzle = PuzzleFor(c);
                    ApplyPuzzle(st, puzzle);
                    // Hard difficulty on floor 3 and above, or in any rim room (largest coordinate
                    // 3) on lower floors.
                    st.difficulty = floor >= 3 || Mathf.Max(Mathf.Abs(c.x), Mathf.Abs(c.y)) >= 3 ? 2 : 1;
                    st.prompt = "Crack the terminal (" + PoolName(puzzle) + ")";
                    // The toast text is fixed at build time using the floor's current scoring
                    // factors.
                    st.solvedToast = $"Terminal cracked! +{PuzzleScore(st.difficulty)}";
                    st.failNoise = 0f;
                    room.station = st;
                    clone.AddComponent<EndlessTerminalLook>();
                    if (AlienGame.Net.Net.IsServer)
                    {
                        // Only the server counts solves; the local copy gives the lambda its own
                        // reference to this station.
                        var solved = st;
                        st.Solved += () => OnPuzzleSolved(solved);
                    }
                }
            }

            // Three to six decor props, limited by the remaining slots; passing -1 to Clone means
            // no network entity.
            int decorCount = theme.decor != null && theme.decor.Length != 0 ? 3 + rng.Next(4) : 0;
            for (int i = 0; i < decorCount && next < slots.Count; i++)
            {
                var (pos, yaw) = slots[next++];
                var prefab = theme.decor[rng.Next(theme.decor.Length)];
                if (prefab) Clone(prefab, t, pos, yaw, -1);
            }

            Shuffle(spots, rng);
            // Two or three specimens plus the modifier's extra ones, limited by the four to six
            // spots the layout returns.
            int specimenCount = theme.specimens != null && theme.specimens.Length != 0 ? 2 + rng.Next(2) + EndlessFloors.ExtraSpecimens(modifier) : 0;
            for (int i = 0; i < specimenCount && i < spots.Count; i++)
            {
                var prefab = theme.specimens[rng.Next(theme.specimens.Length)];
                if (!prefab) continue;
                // Lifted 5 cm so the clone does not spawn inside the floor; slots 1 onward follow
                // the terminal's slot 0 in EntityId.
                var specimen = Clone(prefab, t, spots[i] + Vector3.up * 0.05f, (float)rng.NextDouble() * 360f, EntityId(c, 1 + i)).GetComponent<Abductable>();
                if (specimen)
                {
                    room.specimens.Add(specimen);
                    specimenSet.Add(specimen);
                }
            }
        }

        /// <summary>
        /// Grid offset for a side index, in the same order as the wall rotations in BuildRoom.
        /// </summary>
        static Vector2Int SideDir(int side)
        {
            switch (side)
            {
                case 0: return Vector2Int.up;
                case 1: return Vector2Int.right;
                case 2: return Vector2Int.down;
                default: return Vector2Int.left;
            }
        }

        /// <summary>
        /// The deck keeps a collider to stand on; the glow, ring and field are visual only, and
        /// whether the lift works is decided by LiftOpen in TickLift.
        /// </summary>
        void BuildLift(Transform t, Theme theme, float H)
        {
            Color tint = EndlessFloors.Tint(modifier);
            var deck = Prim(PrimitiveType.Cylinder, "LiftDeck", t, new Vector3(0f, 0.08f, 0f), new Vector3(6.4f, 0.08f, 6.4f), new Color(0.3f, 0.32f, 0.38f), true, 0.006f);
            liftPad = deck.transform;
            liftGlow = Prim(PrimitiveType.Cylinder, "LiftGlow", t, new Vector3(0f, 0.17f, 0f), new Vector3(6f, 0.01f, 6f), Color.white, false, 0f);
            liftGlow.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(new Color(0.4f, 1f, 0.6f), 0f, new Color(0.4f, 1.8f, 0.7f));
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI / 2f + Mathf.PI / 4f;
                // Posts stand at 45, 135, 225 and 315 degrees, 3.8 m out, so they frame the deck
                // without blocking a straight walk onto it.
                Vector3 post = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (LiftPadRadius + 0.6f);
                Prim(PrimitiveType.Cube, "LiftPost", t, post + Vector3.up * H / 2f, new Vector3(WallThickness, H, WallThickness), Color.Lerp(theme.wall, Color.black, 0.4f), true, 0.006f);
                for (int k = 0; k < 3; k++)
                    Prim(PrimitiveType.Cube, "LiftChevron", t, post + Vector3.up * (1.2f + k * 0.9f), new Vector3(0.4f, 0.12f, 0.4f), tint, false, 0f)
                        .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(tint, 0f, tint * 1.6f);
            }
            Prim(PrimitiveType.Cylinder, "LiftRing", t, new Vector3(0f, H - 0.1f, 0f), new Vector3(6.4f, 0.05f, 6.4f), tint, false, 0f)
                .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(tint, 0f, tint * 1.4f);
            // A cylinder primitive is 2 m tall at unit scale, so a y scale of H/2 makes the field
            // exactly fill the room's height.
            liftField = Prim(PrimitiveType.Cylinder, "LiftField", t, new Vector3(0f, H / 2f, 0f), new Vector3(6.6f, H / 2f, 6.6f), Color.white, false, 0f);
            Material field = MaterialLibrary.BeamInstance(new Color(1f, 0.35f, 0.3f, 0.35f), 14f, 1.2f, 0.9f);
            field.SetFloat("_VerticalFade", 0f);
            liftField.GetComponent<Renderer>().sharedMaterial = field;
            Kit_Marker(t, new Vector3(0f, 2.6f, 0f));
            // Sets the field or glow straight away; Update keeps it in step afterwards.
            UpdateLiftLook();
        }

        static void Kit_Marker(Transform t, Vector3 at)
        {
            var marker = new GameObject("Glow");
            marker.transform.SetParent(t, false);
            marker.transform.localPosition = at;
            marker.AddComponent<ObjectiveMarker>();
        }

        /// <summary>A closed lift shows its force field; an open one its glowing deck.</summary>
        void UpdateLiftLook()
        {
            // Runs every frame on every peer, so a client's lift switches look as soon as the
            // replicated count reaches the requirement.
            bool open = LiftOpen;
            if (liftField) liftField.SetActive(!open);
            if (liftGlow) liftGlow.SetActive(open);
        }

        /// <summary>
        /// (base * puzzle scale + puzzle bonus) * score scale * depth scale, rounded. With all
        /// scales 1 and no bonus, difficulty 2 gives 400.
        /// </summary>
        public int PuzzleScore(int difficulty)
        {
            return Mathf.RoundToInt(((difficulty >= 2 ? HardPuzzlePoints : PuzzlePoints) * EndlessFloors.PuzzleScale(modifier) + EndlessFloors.PuzzleBonus(modifier))
                * EndlessFloors.ScoreScale(modifier) * EndlessFloors.DepthScale(floor));
        }

        /// <summary>
        /// Officers get the flat 200 before the shared scales; only ordinary specimens use the
        /// modifier's specimen factor.
        /// </summary>
        int AbductScore(bool officer)
        {
            return Mathf.RoundToInt((officer ? OfficerPoints : SpecimenPoints * EndlessFloors.SpecimenScale(modifier))
                * EndlessFloors.ScoreScale(modifier) * EndlessFloors.DepthScale(floor));
        }

        /// <summary>
        /// Overlays sit a few millimetres above the slab top; the rug at 0.006 lies over its 0.004
        /// border so the border shows only as a rim.
        /// </summary>
        static void FloorPattern(Transform t, Theme theme, System.Random rng, int style)
        {
            Color light = theme.floor * 1.12f;
            Color dark = Color.Lerp(theme.floor, Color.black, 0.35f);
            switch (style)
            {
                case 1:
                    // Tiles are 2.5 m across, so eight of them span the 20 m cell; centres run
                    // -8.75..8.75, and the dark ones are where x + z is even, 32 in all.
                    for (int x = 0; x < 8; x++) for (int z = 0; z < 8; z++)
                            if ((x + z) % 2 == 0)
                                Prim(PrimitiveType.Cube, "Check", t, new Vector3(-8.75f + x * 2.5f, 0.004f, -8.75f + z * 2.5f), new Vector3(2.5f, 0.01f, 2.5f), dark, false, 0f);
                    return;
                case 2:
                    // Four stripes at x = 0, 2, 4, 6, centred at -8.75, -3.75, 1.25 and 6.25 m.
                    for (int x = 0; x < 8; x += 2)
                        Prim(PrimitiveType.Cube, "Stripe", t, new Vector3(-8.75f + x * 2.5f, 0.004f, 0f), new Vector3(2.5f, 0.01f, 19.2f), dark, false, 0f);
                    return;
                case 3:
                    {
                        // Only this style makes a random draw, so the rest of the room's draws
                        // depend on the theme's style.
                        Color rug = Color.HSVToRGB((float)rng.NextDouble(), 0.55f, 0.55f);
                        Prim(PrimitiveType.Cube, "Rug", t, new Vector3(0f, 0.006f, 0f), new Vector3(11f, 0.012f, 8f), rug, false, 0f);
                        Prim(PrimitiveType.Cube, "RugBorder", t, new Vector3(0f, 0.004f, 0f), new Vector3(11.8f, 0.01f, 8.8f), Color.Lerp(rug, Color.white, 0.4f), false, 0f);
                        return;
                    }
                case 4:
                    // Seven lines each way, 2.5 m apart, from -7.5 to 7.5 m.
                    for (int i = 1; i < 8; i++)
                    {
                        Prim(PrimitiveType.Cube, "GridX", t, new Vector3(-10f + i * 2.5f, 0.004f, 0f), new Vector3(0.06f, 0.01f, 19.2f), theme.light, false, 0f)
                            .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(theme.light, 0f, theme.light * 0.8f);
                        Prim(PrimitiveType.Cube, "GridZ", t, new Vector3(0f, 0.004f, -10f + i * 2.5f), new Vector3(19.2f, 0.01f, 0.06f), theme.light, false, 0f)
                            .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(theme.light, 0f, theme.light * 0.8f);
                    }
                    return;
                // Style 0 and any style value outside 1..4 get the single lighter tile.
                default:
                    Prim(PrimitiveType.Cube, "FloorTile", t, new Vector3(0f, 0.004f, 0f), new Vector3(17f, 0.01f, 17f), light, false, 0f);
                    return;
            }
        }

        /// <summary>Builds the room's centre layout and returns the spots where specimens may stand.</summary>
        static List<Vector3> Layout(Transform t, int layout, Theme theme, Color accent, System.Random rng)
        {
            // Spots are in room-local coordinates; BuildRoom shuffles them and places specimens on
            // the first few.
            var spots = new List<Vector3>();
            Color solid = Color.Lerp(theme.wall, Color.black, 0.3f);
            switch (layout)
            {
                case 1:
                    foreach (var (x, z) in new[] { (-4.5f, -4.5f), (4.5f, -4.5f), (-4.5f, 4.5f), (4.5f, 4.5f) })
                    {
                        // Pillars keep their colliders so they end up in the navmesh bake as
                        // obstacles.
                        Prim(PrimitiveType.Cylinder, "Pillar", t, new Vector3(x, 3f, z), new Vector3(1.1f, 3f, 1.1f), solid, true, 0.006f);
                        Prim(PrimitiveType.Cylinder, "PillarRing", t, new Vector3(x, 1.2f, z), new Vector3(1.16f, 0.05f, 1.16f), accent, false, 0f)
                            .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(accent, 0f, accent * 1.4f);
                    }
                    spots.AddRange(new[] { new Vector3(-2.5f, 0f, -6.5f), new Vector3(2.5f, 0f, 6.5f), new Vector3(-6.5f, 0f, 2.5f), new Vector3(6.5f, 0f, -2.5f), new Vector3(2.5f, 0f, -2.5f) });
                    break;
                case 2:
                    Prim(PrimitiveType.Cylinder, "Dais", t, new Vector3(0f, 0.15f, 0f), new Vector3(6f, 0.15f, 6f), solid, true, 0.006f);
                    Prim(PrimitiveType.Cylinder, "DaisRim", t, new Vector3(0f, 0.31f, 0f), new Vector3(6.1f, 0.02f, 6.1f), accent, false, 0f)
                        .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(accent, 0f, accent * 1.4f);
                    for (int i = 0; i < 4; i++)
                    {
                        float angle = i * Mathf.PI / 2f + 0.6f;
                        // Spots stand on top of the dais at y 0.3, 1.6 m from its centre.
                        spots.Add(new Vector3(Mathf.Cos(angle) * 1.6f, 0.3f, Mathf.Sin(angle) * 1.6f));
                    }
                    break;
                case 3:
                    foreach (int dir in new[] { -1, 1 })
                    {
                        Prim(PrimitiveType.Cube, "Partition", t, new Vector3(dir * 4.2f, 0.8f, -4.5f), new Vector3(0.3f, 1.6f, 4f), solid, true, 0.006f);
                        Prim(PrimitiveType.Cube, "Partition", t, new Vector3(dir * 4.2f, 0.8f, 4.5f), new Vector3(0.3f, 1.6f, 4f), solid, true, 0.006f);
                    }
                    spots.AddRange(new[] { new Vector3(-6.5f, 0f, -4.5f), new Vector3(6.5f, 0f, 4.5f), new Vector3(-2.2f, 0f, 5f), new Vector3(2.2f, 0f, -5f), new Vector3(6.5f, 0f, -4.5f) });
                    break;
                case 4:
                    {
                        var crateColor = new Color(0.55f, 0.4f, 0.24f);
                        var placed = new List<Vector3>();
                        // Six attempts, each making four draws even when it is rejected; a crate
                        // closer than sqrt(2.6), about 1.6 m, to an earlier one is skipped, not
                        // retried, so a room can get fewer crates.
                        for (int i = 0; i < 6; i++)
                        {
                            // Each crate lands 2.5 to 6.5 m from the centre on both axes, one per
                            // random quadrant; every specimen spot below has one coordinate under
                            // 2.5 m, so it never falls inside a crate's area.
                            var pos = new Vector3(Mathf.Lerp(2.5f, 6.5f, (float)rng.NextDouble()) * (rng.Next(2) * 2 - 1), 0f,
                                                  Mathf.Lerp(2.5f, 6.5f, (float)rng.NextDouble()) * (rng.Next(2) * 2 - 1));
                            bool overlaps = false;
                            foreach (var other in placed) if ((other - pos).sqrMagnitude < 2.6f) overlaps = true;
                            if (overlaps) continue;
                            placed.Add(pos);
                            float size = 0.9f + (float)rng.NextDouble() * 0.5f;
                            Prim(PrimitiveType.Cube, "Crate", t, pos + Vector3.up * size / 2f, Vector3.one * size, crateColor, true, 0.008f)
                                .transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 40f - 20f, 0f);
                        }
                        spots.AddRange(new[] { new Vector3(-1.5f, 0f, -3f), new Vector3(1.5f, 0f, 3f), new Vector3(3f, 0f, -1.5f), new Vector3(-3f, 0f, 1.5f) });
                        break;
                    }
                case 5:
                    Prim(PrimitiveType.Cylinder, "FloorRing", t, new Vector3(0f, 0.006f, 0f), new Vector3(9f, 0.006f, 9f), accent, false, 0f)
                        .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(accent * 0.6f, 0f, accent * 0.9f);
                    Prim(PrimitiveType.Cylinder, "FloorRingInner", t, new Vector3(0f, 0.008f, 0f), new Vector3(8.4f, 0.006f, 8.4f), theme.floor, false, 0f);
                    foreach (var (x, z) in new[] { (-5.5f, -3f), (5.5f, 3f), (-3f, 5.5f), (3f, -5.5f) })
                    {
                        bool alongZ = Mathf.Abs(x) > 4f;
                        // Barriers at |x| = 5.5 run along z and the others along x, so each is
                        // tangent to the 4.5 m ring.
                        Prim(PrimitiveType.Cube, "Barrier", t, new Vector3(x, 0.45f, z), new Vector3(alongZ ? 0.4f : 2.4f, 0.9f, alongZ ? 2.4f : 0.4f), accent * 0.8f, true, 0.008f);
                    }
                    for (int i = 0; i < 5; i++)
                    {
                        float angle = i * Mathf.PI * 2f / 5f;
                        spots.Add(new Vector3(Mathf.Cos(angle) * 2.8f, 0f, Mathf.Sin(angle) * 2.8f));
                    }
                    break;
                default:
                    // Default layout: no props, just six random spots 2.5 to 7 m from the centre.
                    for (int i = 0; i < 6; i++)
                    {
                        float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                        float radius = 2.5f + (float)rng.NextDouble() * 4.5f;
                        spots.Add(new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
                    }
                    break;
            }
            return spots;
        }

        /// <summary>
        /// Places the door on the cell boundary of the given side, so it fills the doorway shared
        /// with the neighbour.
        /// </summary>
        void BuildDoor(Transform t, Vector2Int c, int side, Theme theme, Color accent)
        {
            doorCount++;
            Quaternion rot = Quaternion.Euler(0f, side * 90f, 0f);
            // The entity is set up on an inactive holder so it registers with its final id.
            var door = new GameObject("Door");
            var holder = new GameObject("DoorHolder");
            holder.SetActive(false);
            door.transform.SetParent(holder.transform, false);
            var entity = door.AddComponent<NetEntity>();
            // Set while the holder is inactive, before the entity becomes active, so it is
            // registered with this id from the start.
            entity.id = DoorEntityId(c, side);
            entity.kind = NetEntityKind.Static;
            door.transform.SetParent(t, false);
            // Destroy is deferred, but the door has already been moved to the room, so only the
            // empty holder goes.
            Destroy(holder);
            door.transform.localPosition = rot * new Vector3(0f, 0f, Cell / 2f);
            door.transform.localRotation = rot;

            // Top is 6.1 m, so the lintel is 2.8 m tall centred at 4.7 m and closes the gap above
            // the door whichever ceiling heights the two rooms drew.
            float top = Heights[Heights.Length - 1] + 0.3f;
            Prim(PrimitiveType.Cube, "Lintel", door.transform, new Vector3(0f, (DoorHeight + top) / 2f, 0f), new Vector3(DoorWidth + 0.1f, top - DoorHeight, WallThickness * 2f + 0.02f), Color.Lerp(theme.wall, Color.black, 0.2f), true, 0.006f)
                .AddComponent<NavMeshModifier>().ignoreFromBuild = true;
            var panel = Prim(PrimitiveType.Cube, "Panel", door.transform, new Vector3(0f, DoorHeight / 2f, 0f), new Vector3(DoorWidth - 0.05f, DoorHeight, 0.18f), new Color(0.32f, 0.34f, 0.4f), true, 0.008f);
            // Left out of the bake so the navmesh runs through the doorway whether the panel is
            // open or not; its collider still blocks while the door is closed.
            panel.AddComponent<NavMeshModifier>().ignoreFromBuild = true;
            // Children of the panel, so they take on its scale and move with it when it opens.
            foreach (float z in new[] { -0.1f, 0.1f })
                Prim(PrimitiveType.Cube, "DoorStripe", panel.transform, new Vector3(0f, 0.05f, z * 5.6f), new Vector3(0.9f, 0.04f, 0.1f), accent, false, 0f)
                    .GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(accent, 0f, accent * 1.6f);

            var endlessDoor = door.AddComponent<EndlessDoor>();
            endlessDoor.panel = panel.transform;
            // Stops 0.15 m below the doorway's top, so the raised panel stays out of sight behind
            // the lintel.
            endlessDoor.openHeight = DoorHeight - 0.15f;
            // On remote clients the door entity is switched to client mode after it is set up.
            if (AlienGame.Net.Net.IsRemoteClient) entity.EnterClientMode();
        }

        /// <summary>
        /// DestroyImmediate is needed because Destroy is deferred: Start bakes the navmesh in the
        /// same frame, and a collider still present then would be baked.
        /// </summary>
        static GameObject Prim(PrimitiveType type, string name, Transform parent, Vector3 pos, Vector3 scale, Color color, bool keepCollider, float outline)
        {
            var go = MaterialLibrary.Prim(type, name, parent, pos, scale, color, true, outline);
            if (!keepCollider)
                foreach (var col in go.GetComponents<Collider>()) DestroyImmediate(col);
            return go;
        }

        /// <summary>
        /// Fisher-Yates in place; the same generator state always gives the same order, which keeps
        /// peers in agreement.
        /// </summary>
        static void Shuffle<T>(List<T> list, System.Random rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int k = rng.Next(i + 1);
                T tmp = list[i]; list[i] = list[k]; list[k] = tmp;
            }
        }

        /// <summary>Instantiates under an inactive holder so the entity id is set before the clone wakes up.</summary>
        static GameObject Clone(GameObject template, Transform parent, Vector3 localPos, float yaw, int entityId)
        {
            // The clone is instantiated under an inactive holder, so it stays inactive while its
            // id and kind are set.
            var holder = new GameObject("CloneHolder");
            holder.SetActive(false);
            var clone = Instantiate(template, holder.transform);
            clone.name = template.name;
            var entity = clone.GetComponent<NetEntity>();
            // A non-negative id makes the clone a network entity: Static when it is a puzzle
            // station, Prop otherwise.
            if (entityId >= 0)
            {
                if (!entity) entity = clone.AddComponent<NetEntity>();
                entity.id = entityId;
                entity.kind = clone.GetComponent<MinigameStation>() ? NetEntityKind.Static : NetEntityKind.Prop;
            }
            else if (entity) DestroyImmediate(entity);
            clone.SetActive(true);
            // Moving under the active room is what actually activates the clone, after its entity
            // has its final id.
            clone.transform.SetParent(parent, false);
            Destroy(holder);
            clone.transform.localPosition = localPos;
            clone.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            if (entity && AlienGame.Net.Net.IsRemoteClient) entity.EnterClientMode();
            return clone;
        }

        /// <summary>
        /// Mounts the sign on one of four walls, 9.62 m out (just inside the 9.65 m inner face) and
        /// 0.55 m below the ceiling.
        /// </summary>
        static void Label(Transform room, int rot0, float height, string text, Color color)
        {
            var go = new GameObject("RoomSign");
            go.transform.SetParent(room, false);
            Quaternion rot = Quaternion.Euler(0f, rot0 * 90f, 0f);
            go.transform.localPosition = rot * new Vector3(0f, height - 0.55f, 9.62f);
            go.transform.localRotation = rot;
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.characterSize = 0.07f;
            tm.fontSize = 64;
            tm.color = Color.Lerp(color, Color.white, 0.4f);
            if (UIFactory.Font)
            {
                tm.font = UIFactory.Font;
                // When a UI font is set, the renderer also uses that font's material so the glyphs
                // draw correctly.
                go.GetComponent<MeshRenderer>().sharedMaterial = UIFactory.Font.material;
            }
            DepthText.Apply(tm);
        }

        /// <summary>
        /// Any type not listed falls back to the enum's own name.
        /// </summary>
        public static string PuzzleName(MinigameType t)
        {
            switch (t)
            {
                case MinigameType.WifiHack: return "Wi-Fi hack";
                case MinigameType.Probe: return "probe";
                case MinigameType.CropCircle: return "crop circle";
                case MinigameType.TapeSplice: return "tape splice";
                case MinigameType.CameraLoop: return "camera loop";
                case MinigameType.SignalTune: return "signal tuner";
                case MinigameType.LensAlign: return "lens rings";
                case MinigameType.CodeBreaker: return "ring lock";
                case MinigameType.WireDefuse: return "wire sabotage";
                case MinigameType.ColorSort: return "colour sort";
                case MinigameType.GasPump: return "gas pump";
                case MinigameType.Sequence: return "sequencer";
                case MinigameType.LightsOut: return "reel rigger";
                case MinigameType.SafeDial: return "safe dial";
                case MinigameType.SlidePuzzle: return "slide puzzle";
                case MinigameType.BreakerPanel: return "breakers";
                case MinigameType.MemoryMatch: return "memory match";
                case MinigameType.WordOrder: return "word order";
                case MinigameType.BurgerSwap: return "burger swap";
                default: return t.ToString();
            }
        }

        // ------------------------------------------------------------ scoring (server)

        void OnPuzzleSolved(MinigameStation st)
        {
            // Server only, since only the server subscribes to Solved; solves after the run has
            // ended score nothing.
            if (ended) return;
            int pts = PuzzleScore(st.difficulty);
            puzzles++;
            puzzlePoints += pts;
            floorPuzzles++;
            AddScore(pts);
            // The lift toast is shown only on the solve that reaches the requirement exactly;
            // later solves on the same floor add points with no floor toast. With 3 needed, the
            // third solve opens the lift.
            if (floorPuzzles == LiftNeeded)
            {
                Toasts.All($"THE LIFT IS OPEN! Get the whole crew onto it to go up to floor {floor + 1}. (Follow the arrow.)");
                return;
            }
            if (floorPuzzles < LiftNeeded)
                Toasts.All($"Terminal cracked! +{pts}   ({floorPuzzles}/{LiftNeeded} to open the lift)");
        }

        void OnAnyAbducted(Abductable a)
        {
            // Server only; an abduction counts as an officer only when its NPCBrain is in the
            // police squad's officer list.
            if (ended || !a) return;
            var brain = a.GetComponent<NPCBrain>();
            bool officer = brain && PoliceSquad.Instance && PoliceSquad.Instance.Officers.Contains(brain);
            int pts = AbductScore(officer);
            abducted++;
            abductPoints += pts;
            AddScore(pts);
            Toasts.All($"Abducted {a.displayName}! +{pts}");
        }

        /// <summary>
        /// Pushes every counter to NetGame, not just the score, so callers must update their
        /// counters before calling it.
        /// </summary>
        void AddScore(int pts)
        {
            score += pts;
            if (NetGame.Instance && NetGame.Instance.IsSpawned)
            {
                NetGame.Instance.EndlessScore.Value = score;
                NetGame.Instance.EndlessPuzzles.Value = puzzles;
                NetGame.Instance.EndlessAbducted.Value = abducted;
                NetGame.Instance.EndlessFloorPuzzles.Value = floorPuzzles;
            }
        }

        // ------------------------------------------------------------ police (server)

        /// <summary>NavMesh points in one active room next to the crew, where foot police arrive.</summary>
        List<Vector3> FootArrivals(int n)
        {
            // Cells next to any crew member that have an active room and no crew in them; with
            // none, the crew's own cells are used.
            var crewCells = new HashSet<Vector2Int>();
            foreach (var p in PlayerPositions()) crewCells.Add(CellOf(p));
            var candidates = new List<Vector2Int>();
            foreach (var cc in crewCells)
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        var cell = new Vector2Int(cc.x + dx, cc.y + dz);
                        if (!crewCells.Contains(cell) && rooms.TryGetValue(cell, out var room) && room.active && !candidates.Contains(cell)) candidates.Add(cell);
                    }
            if (candidates.Count == 0) foreach (var cc in crewCells) candidates.Add(cc);

            var points = new List<Vector3>();
            // The target cell is picked with UnityEngine.Random, not the seeded generators; only
            // the server runs this.
            var target = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            for (int i = 0; i < n; i++)
            {
                var probe = new Vector3(target.x * Cell, 0f, target.y * Cell) + new Vector3(UnityEngine.Random.Range(-5f, 5f), 0f, UnityEngine.Random.Range(-5f, 5f));
                // Each probe lands within 5 m of the cell centre and snaps to navmesh within 4 m;
                // probes that miss are dropped, so fewer than n points can come back.
                if (NavMesh.SamplePosition(probe, out NavMeshHit hit, 4f, NavMesh.AllAreas)) points.Add(hit.position);
            }
            return points;
        }

        /// <summary>
        /// Everything scales with run minutes. At 5 minutes with 2 players: shot damage min(9, 3.5
        /// + 3) = 6.5 times the modifier, cap min(10, 2 + 5 + 1) = 8 officers, next wave in max(22,
        /// 50 - 15) = 35 s times the modifier, and send min(3, 1 + 1) = 2, cut down to the room
        /// left under the cap.
        /// </summary>
        void TickPolice(float dt)
        {
            var squad = PoliceSquad.Instance;
            if (!squad) return;
            float minutes = RunSeconds / 60f;
            // Shot damage reaches its cap of 9 at about 9.2 minutes.
            squad.shotDamage = Mathf.Min(9f, 3.5f + minutes * 0.6f) * EndlessFloors.ShotScale(modifier);
            waveTimer -= dt;
            if (waveTimer > 0f) return;
            int crew = Mathf.Max(1, AlienGame.Net.Net.PlayerCount);
            int cap = Mathf.Min(10, 2 + Mathf.FloorToInt(minutes) + (crew - 1));
            int live = squad.LiveOfficers;
            // The timer resets even when no officers end up being sent because the cap is full.
            waveTimer = Mathf.Max(22f, 50f - minutes * 3f) * EndlessFloors.WaveScale(modifier);
            int send = Mathf.Min(3, 1 + Mathf.FloorToInt(minutes / 3f) + (crew > 2 ? 1 : 0));
            send = Mathf.Min(send, cap - live);
            if (send <= 0) return;
            squad.DispatchFoot(send);
            // The warning toast appears only when no officers were on scene before this wave.
            if (live == 0) Toasts.All(send == 1 ? "A cop is coming!" : $"{send} cops incoming!");
        }

        /// <summary>
        /// Rescanned at most every 0.2 s; a closed door opens when a free officer stands within 2.2
        /// m of it horizontally, and one officer per door is enough.
        /// </summary>
        void PoliceOpenDoors()
        {
            var squad = PoliceSquad.Instance;
            if (!squad || squad.Officers.Count == 0 || doorCount == 0) return;
            doorScan -= Time.deltaTime;
            if (doorScan > 0f) return;
            doorScan = 0.2f;
            foreach (var door in roomsRoot.GetComponentsInChildren<EndlessDoor>())
            {
                if (door.IsOpen) continue;
                Vector3 doorPos = door.transform.position;
                foreach (var officer in squad.Officers)
                {
                    if (!PoliceSquad.IsFree(officer)) continue;
                    Vector3 offset = officer.transform.position - doorPos;
                    offset.y = 0f;
                    if (offset.magnitude <= 2.2f)
                    {
                        door.OpenServer();
                        // The officer only speaks when not already saying something.
                        if (string.IsNullOrEmpty(officer.Speech)) officer.Say("Police! Open up! ...oh, it's automatic.", 2f);
                        break;
                    }
                }
            }
        }

        // ------------------------------------------------------------ down / revive

        void OnDied()
        {
            // Only in multiplayer does death become a timed down state; in solo play, EveryoneDown
            // sees the dead health and the server ends the run.
            if (ended) return;
            if (!AlienGame.Net.Net.IsMultiplayer) return;
            downed = true;
            downedAt = Time.time;
            var net = AlienGame.Net.Net.LocalPlayer;
            if (net && net.IsOwner) net.Downed.Value = true;
            // Takes input focus away from the player until TickDowned or FloorTransition pops it.
            InputFocus.Push(this, true);
            PlayerHUD.Instance?.ShowToast($"You were taken down! Re-materializing in {ReviveSeconds:0}s if your crew holds on...");
        }

        /// <summary>
        /// Waits ReviveSeconds from downedAt, then revives health, clears the replicated flag and
        /// returns input focus.
        /// </summary>
        void TickDowned()
        {
            if (!downed || ended) return;
            BeingRevived = false;
            var pc = PlayerController.Instance;
            if (pc && AlienGame.Net.Net.IsMultiplayer)
            {
                foreach (NetPlayer p in AlienGame.Net.Net.Players)
                {
                    // Only other, standing players within 3 m count; the local player's own object
                    // is excluded through IsOwner.
                    if (p && p.IsSpawned && !p.IsOwner && !p.Downed.Value && (p.transform.position - pc.transform.position).magnitude < 3f)
                    {
                        BeingRevived = true;
                        break;
                    }
                }
            }
            // A crewmate standing close speeds the revive up.
            if (BeingRevived) downedAt -= Time.deltaTime * 3f;
            if (Time.time - downedAt < ReviveSeconds) return;
            downed = false;
            if (health) health.Revive();
            var net = AlienGame.Net.Net.LocalPlayer;
            if (net && net.IsOwner) net.Downed.Value = false;
            InputFocus.Pop(this);
            PlayerHUD.Instance?.ShowToast("Re-materialized! Back in the fight.");
        }

        /// <summary>
        /// Multiplayer needs at least one spawned player and none standing; solo play looks only at
        /// local health.
        /// </summary>
        bool EveryoneDown()
        {
            if (AlienGame.Net.Net.IsMultiplayer)
            {
                int up = 0, total = 0;
                foreach (NetPlayer p in AlienGame.Net.Net.Players)
                {
                    if (!p || !p.IsSpawned) continue;
                    total++;
                    if (!p.Downed.Value) up++;
                }
                return total > 0 && up == 0;
            }
            return health && health.Dead;
        }

        /// <summary>
        /// Guarded so MissionController receives the final tally only once.
        /// </summary>
        void EndRun()
        {
            if (ended) return;
            ended = true;
            var squad = PoliceSquad.Instance;
            MissionController.Instance?.EndEndless(score, puzzlePoints, abductPoints, puzzles, abducted, squad ? squad.Downed : 0);
        }

        /// <summary>
        /// Room streaming, the down timer and the lift look run on every peer once seeded; scoring,
        /// HUD and the server ticks start only after the run begins and stop once it ends.
        /// </summary>
        private void Update()
        {
            if (!seeded) return;
            var mc = MissionController.Instance;
            // An end triggered elsewhere also latches ended here and gives back input focus held
            // by the down state.
            if (mc && mc.Ended)
            {
                ended = true;
                if (downed) { downed = false; InputFocus.Pop(this); }
            }
            scanTimer -= Time.deltaTime;
            // Rooms are rescanned four times a second, not every frame.
            if (scanTimer <= 0f) { scanTimer = 0.25f; UpdateRooms(false); }
            TickDowned();
            UpdateLiftLook();
            if (!running || ended) return;

            // A client follows the host up when the replicated floor passes its own;
            // FloorTransition ignores floors that aren't higher.
            if (AlienGame.Net.Net.IsRemoteClient && NetGame.Instance && !changingFloor && NetGame.Instance.EndlessFloor.Value > floor)
                StartCoroutine(FloorTransition(NetGame.Instance.EndlessFloor.Value));
            if (AlienGame.Net.Net.IsRemoteClient)
            {
                // Clients mirror the lift hold locally for the HUD.
                if (LiftOpen)
                {
                    CrewOnLift(out int on, out int standing);
                    // Mirrors the server's rule: the hold grows only while every standing player
                    // is aboard, capped at the ride time.
                    liftHold = standing > 0 && on == standing ? Mathf.Min(LiftRideSeconds, liftHold + Time.deltaTime) : 0f;
                }
                else liftHold = 0f;
            }
            AudioManager.SetMusicIntensity(PoliceSquad.Instance && PoliceSquad.Instance.Officers.Count > 0 ? 2f : 1f);
            hudTimer -= Time.deltaTime;
            // Objectives are refreshed twice a second.
            if (hudTimer <= 0f) { hudTimer = 0.5f; PushObjectives(); }

            if (!AlienGame.Net.Net.IsServer) return;
            // During a floor change the server pauses police, doors, the lift and the end check,
            // so the crew cannot lose or re-ride mid-transition.
            if (changingFloor) return;
            TickPolice(Time.deltaTime);
            PoliceOpenDoors();
            TickLift(Time.deltaTime);
            if (EveryoneDown()) EndRun();
        }

        // ------------- LIFT / FLOOR TRANSITION -------------

        /// <summary>How many standing crew members are on the lift, out of all standing.</summary>
        public void CrewOnLift(out int on, out int standing)
        {
            // A player counts as aboard within 3.5 m horizontally and 3 m vertically of the lift
            // cell's centre; downed players count as neither standing nor aboard, so they cannot
            // hold the ride back.
            on = 0;
            standing = 0;
            Vector3 lift = LiftPosition;
            if (AlienGame.Net.Net.IsMultiplayer)
            {
                foreach (NetPlayer p in AlienGame.Net.Net.Players)
                {
                    if (!p || !p.IsSpawned || p.Downed.Value) continue;
                    standing++;
                    Vector3 d = p.transform.position - lift;
                    if (Mathf.Abs(d.y) < 3f)
                    {
                        d.y = 0f;
                        if (d.magnitude < 3.5f) on++;
                    }
                }
            }
            else
            {
                var pc = PlayerController.Instance;
                // A dead solo player leaves standing at 0, which TickLift treats as no ride.
                if (!pc || (health && health.Dead)) return;
                standing = 1;
                Vector3 d = pc.transform.position - lift;
                if (Mathf.Abs(d.y) < 3f)
                {
                    d.y = 0f;
                    if (d.magnitude < 3.5f) on = 1;
                }
            }
        }

        /// <summary>
        /// Any frame where someone standing is off the lift resets the hold, so stepping off at 2.9
        /// s means starting again from zero.
        /// </summary>
        void TickLift(float dt)
        {
            if (!LiftOpen) { liftHold = 0f; return; }
            CrewOnLift(out int on, out int standing);
            if (standing > 0 && on == standing) liftHold += dt;
            else liftHold = 0f;
            if (liftHold < LiftRideSeconds) return;
            RideLift();
        }

        /// <summary>
        /// Awards the clear bonus and publishes the next floor before starting the transition;
        /// clients see the new floor value and run their own FloorTransition.
        /// </summary>
        void RideLift()
        {
            liftHold = 0f;
            int crew = Mathf.Max(1, AlienGame.Net.Net.PlayerCount);
            // The bonus depends on floor and crew size through EndlessFloors, then is scaled by
            // the modifier's score factor.
            int bonus = Mathf.RoundToInt(EndlessFloors.ClearBonus(floor, crew) * EndlessFloors.ScoreScale(modifier));
            AddScore(bonus);
            Toasts.All($"FLOOR {floor} CLEARED! +{bonus:N0}{(crew > 1 ? " (crew bonus)" : "")}");
            int next = floor + 1;
            floorPuzzles = 0;
            if (NetGame.Instance && NetGame.Instance.IsSpawned)
            {
                NetGame.Instance.EndlessFloorPuzzles.Value = 0;
                NetGame.Instance.EndlessFloor.Value = next;
            }
            StartCoroutine(FloorTransition(next));
        }

        public void DebugOpenLift()
        {
            // Raises the count only up to the requirement, never lowering it, so the lift opens
            // without changing the score.
            floorPuzzles = Mathf.Max(floorPuzzles, LiftNeeded);
            if (NetGame.Instance && NetGame.Instance.IsSpawned) NetGame.Instance.EndlessFloorPuzzles.Value = floorPuzzles;
        }

        public void DebugRideLift()
        {
            floorPuzzles = Mathf.Max(floorPuzzles, LiftNeeded);
            if (NetGame.Instance && NetGame.Instance.IsSpawned) NetGame.Instance.EndlessFloorPuzzles.Value = floorPuzzles;
            // Skipped during a transition so two floor changes cannot overlap.
            if (!changingFloor) RideLift();
        }

        /// <summary>
        /// Runs on every peer. The rebuild happens while the screen is faded to black, in the same
        /// order as Start: clear, set up the floor, foyer, streamed rooms, then a full bake.
        /// </summary>
        private System.Collections.IEnumerator FloorTransition(int next)
        {
            if (changingFloor || next <= floor) yield break;
            changingFloor = true;
            var pc = PlayerController.Instance;
            var hud = EndlessHUD.Instance;
            AudioManager.Play2D("beam_up", 0.8f, 0.03f);
            if (hud) yield return hud.Fade(1f, 0.45f);

            var weapons = pc ? pc.GetComponent<WeaponSystem>() : null;
            // The current weapon action is cancelled before the world around it is destroyed.
            if (weapons) weapons.CancelCurrent();
            PoliceSquad.Instance?.ClearForNewFloor();
            ClearRooms();
            SetupFloor(next);
            floorPuzzles = 0;
            BuildRoom(Vector2Int.zero);
            if (pc)
            {
                // The crew lands spread around the foyer's beam pad.
                float angle = (float)(AlienGame.Net.Net.LocalClientId % 5ul) * Mathf.PI * 2f / 5f;
                Vector3 offset = AlienGame.Net.Net.IsMultiplayer ? new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.6f : Vector3.zero;
                pc.Teleport(offset + Vector3.up * 0.1f, pc.Yaw);
            }
            UpdateRooms(true);
            // A full synchronous bake so police and NPCs have a navmesh on the new floor right
            // away.
            if (surface) { surface.BuildNavMesh(); navDirty = false; }
            if (AlienGame.Net.Net.IsServer) waveTimer = 30f;
            // A player who was downed during the ride comes back up on the new floor.
            if (downed)
            {
                downed = false;
                var net = AlienGame.Net.Net.LocalPlayer;
                if (net && net.IsOwner) net.Downed.Value = false;
                InputFocus.Pop(this);
            }
            if (health) health.Revive();
            // One frame is let pass before fading back in.
            yield return null;

            if (hud) yield return hud.Fade(0f, 0.6f);
            AudioManager.PlayStinger("stinger_objective", 0.8f);
            var card = TitleCard.Show($"FLOOR {floor}", EndlessFloors.Name(modifier), EndlessFloors.Blurb(modifier) + "   (" + DistrictName + ")");
            var gm = GameManager.Instance;
            string milestone = gm ? EndlessFloors.ReachFloor(gm.Save, floor) : null;
            if (milestone != null) gm.SaveGame();
            // Real-time wait, so the title card stays up for 2.8 s even if game time is scaled.
            yield return new WaitForSecondsRealtime(2.8f);
            if (card) card.Hide();
            if (milestone != null)
            {
                PlayerHUD.Instance?.ShowToast(milestone);
                AudioManager.PlayUI("purchase", 0.9f);
            }
            // Cleared before the perk picker opens, so server ticks resume while players are
            // choosing.
            changingFloor = false;
            if (pc && !ended)
            {
                // The offer depends on the floor seed and the local client id, so each player can
                // be offered different perks.
                EndlessPerkPicker.Show(EndlessFloors.Offer(floorSeed, AlienGame.Net.Net.LocalClientId), perk =>
                {
                    perk.apply?.Invoke(pc);
                    PlayerHUD.Instance?.ShowToast("PERK: " + perk.name + "  -  " + perk.desc);
                });
            }
        }

        // ------------------------------------------------------------ HUD / queries

        void PushObjectives()
        {
            // On remote clients any active officer counts as on scene; elsewhere only those
            // PoliceSquad reports as free.
            var hud = PlayerHUD.Instance;
            if (!hud) return;
            var squad = PoliceSquad.Instance;
            int police = 0;
            if (squad)
                foreach (var officer in squad.Officers)
                    if (PoliceSquad.IsFree(officer) || (officer && AlienGame.Net.Net.IsRemoteClient && officer.gameObject.activeInHierarchy)) police++;

            // Goes negative once extra terminals are solved, but the text then shows the open-lift
            // line instead.
            int left = LiftNeeded - FloorPuzzles;
            var list = new List<ObjectiveView>();
            list.Add(new ObjectiveView
            {
                text = LiftOpen
                    ? $"LIFT OPEN: get the whole crew onto it (floor {floor + 1} awaits)"
                    : $"Open the lift: crack {left} more terminal{(left == 1 ? "" : "s")} on this floor"
            });
            // Shows the value at difficulty 1 under the current floor's scales, not the harder rim
            // or deep-floor value.
            list.Add(new ObjectiveView { text = $"Puzzles cracked: {Puzzles}  (+{PuzzleScore(1)} each here)" });
            list.Add(new ObjectiveView { text = $"Things abducted: {Abducted}  (+{SpecimenPoints}, cops +{OfficerPoints})" });
            list.Add(new ObjectiveView { text = $"Police on scene: {police}", bonus = true });
            hud.SetObjectives(list);
        }

        /// <summary>
        /// Null for cells that have no room, or rooms that have no terminal, such as the foyer and
        /// the lift.
        /// </summary>
        public MinigameStation StationIn(Vector2Int cell)
        {
            return rooms.TryGetValue(cell, out var room) ? room.station : null;
        }

        public IEnumerable<Abductable> SpecimensIn(Vector2Int cell)
        {
            // Lazy: the room list is read while enumerating, and destroyed or inactive specimens
            // are skipped.
            if (!rooms.TryGetValue(cell, out var room)) yield break;
            foreach (var s in room.specimens)
                if (s && s.gameObject.activeInHierarchy) yield return s;
        }
    }
}
