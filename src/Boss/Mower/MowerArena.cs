/*
 * Runs the mower boss fight's arena. On start it waits for the local player, guarantees the laser,
 * builds the HUD and plays the intro, and then the server begins the boss. Every attack and state
 * change goes through Send: the server broadcasts it through NetGame's RPC, or, without a spawned
 * network object, hands it straight to Handle. Awake registers Handle as NetGame's arena event
 * handler, so broadcast events reach it on each machine. Handle counts each event kind and
 * dispatches it to MowerAttacks, the boss, or the gnome-copter table keyed by id, while the server
 * also polls for EMP blasts.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Boss.Mower
{
    /// <summary>The mower fight's stage setup: the lawn, the shed, the crop-circle and the Lawn Committee behind the fence.</summary>
    public class MowerArena : MonoBehaviour
    {
        public MowerBoss boss;
        public WaterMain[] valves;
        public Transform center;
        [Tooltip("Shed doors that swing open in the intro (hinge pivots), left then right")]
        public Transform[] shedDoors;
        public Transform shedInside;
        [Tooltip("Revealed by the victory cutscene")]
        public GameObject cropCircle;
        [Tooltip("The Lawn Committee behind the fence (heckle the aliens when the fight turns)")]
        public NPCBrain[] committee;
        public bool skipIntro;
        public float arenaRadius = 36f;

        public static MowerArena Instance { get; private set; }
        public float StartedAt { get; private set; } = -1f;
        public int CoptersDestroyed { get; private set; }
        public bool IntroPlaying { get; private set; }

        readonly Dictionary<int, GnomeCopter> copters = new Dictionary<int, GnomeCopter>();
        /// <summary>
        /// Indexed directly by the MowerEvent value, so Count assumes every kind is below 17;
        /// Handle checks the bound before incrementing.
        /// </summary>
        readonly int[] counts = new int[17];
        public int Count(MowerEvent e) => counts[(int)e];
        readonly HashSet<EmpInstance> seenEmps = new HashSet<EmpInstance>();
        MowerHUD hud;
        float empScan;

        void Awake()
        {
            Instance = this;
            // Converts the raw byte kind and payload that NetGame delivers back into a MowerEvent
            // and routes it into Handle.
            NetGame.ArenaEventHandler = (k, a, b, i, f) => Handle((MowerEvent)k, a, b, i, f);
            if (cropCircle) cropCircle.SetActive(false);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            NetGame.ArenaEventHandler = null;
            // Clears lingering attack objects so none outlive the arena.
            MowerAttacks.ClearAll();
        }

        IEnumerator Start()
        {
            float wait = 0f;
            // Gives up after about 15 seconds of frame time; StartedAt then stays -1, so Update
            // and LateUpdate stay idle and the fight never starts.
            while (PlayerController.Instance == null && wait < 15f)
            {
                wait += Time.deltaTime;
                yield return null;
            }
            var pc = PlayerController.Instance;
            if (!pc) yield break;
            // Wait briefly for the player's health component, then make sure the laser is equipped.
            wait = 0f;
            // Moves on after 5 seconds even if PlayerHealth never appears.
            while (!pc.GetComponent<PlayerHealth>() && wait < 5f) { wait += Time.deltaTime; yield return null; }
            BossArena.EnsureLaser(pc);

            hud = MowerHUD.Create(this);
            while (!InputFocus.PlayerHasFocus) yield return null;
            // The intro plays only while the boss has not begun (Asleep or Intro), or when there is
            // no boss.
            if (!skipIntro && (!boss || boss.Stage <= MowerStage.Intro))
                yield return MowerIntro.Play(this);

            // Set only after the intro finishes, which is what opens the gate in Update and
            // LateUpdate.
            StartedAt = Time.time;
            // Only the server starts the boss; clients follow through the State events it sends.
            if (Net.Net.IsServer && boss) boss.Begin();
        }

        public void SetIntroPlaying(bool on) => IntroPlaying = on;

        void Update()
        {
            if (StartedAt <= 0f) return;
            var pc = PlayerController.Instance;
            var ws = pc ? pc.GetComponent<WeaponSystem>() : null;
            if (ws && !ws.Get("laser")) BossArena.EnsureLaser(pc); // keep the laser guaranteed through the fight
            if (Net.Net.IsServer) ScanEmps();
        }

        void ScanEmps()
        {
            empScan -= Time.deltaTime;
            if (empScan > 0f) return;
            // Throttles the scene-wide object search to once every 0.25 seconds.
            empScan = 0.25f;
            foreach (var e in Object.FindObjectsByType<EmpInstance>(FindObjectsSortMode.None))
            {
                // HashSet.Add returns false for an EMP already seen, so each blast fries copters
                // and hits the boss exactly once.
                if (!e || !seenEmps.Add(e)) continue;
                var at = e.transform.position;
                // Collects targets first, so the lazy Copters enumeration over the dictionary
                // finishes before any damage is applied.
                var hit = new List<GnomeCopter>();
                // Straight-line distance under 16 units; a copter 10 units from the blast is hit,
                // one at 20 is not.
                foreach (var c in Copters) if ((c.transform.position - at).magnitude < 16f) hit.Add(c);
                foreach (var c in hit) c.TakeDamage(999f); // robot snipers: EMP's perfect
                if (hit.Count > 0) Toasts.All($"EMP! {hit.Count} Gnome-Copter{(hit.Count > 1 ? "s" : "")} fried!");
                if (boss) boss.EmpHit(at);
            }
            // Drops destroyed EMPs so the set only tracks live ones.
            seenEmps.RemoveWhere(e => !e);
        }

        void LateUpdate()
        {
            // The mower's engine drives the stage music up; the intro gets a calmer level.
            if (StartedAt > 0f && boss && !boss.Dead)
                AudioManager.SetMusicIntensity(boss.Stage == MowerStage.P1 ? 1.6f : 2.0f);
            else if (IntroPlaying)
                AudioManager.SetMusicIntensity(1f);
        }

        // ---------------- attack choreography ----------------

        /// <summary>Boss → everyone: one director command. Live in solo too.</summary>
        public static void Send(MowerEvent kind, Vector3 a, Vector3 b, int i, float f)
        {
            // Clients never originate events; in solo play or before NetGame spawns, the event
            // runs locally.
            if (!Net.Net.IsServer) return;
            if (Net.Net.IsMultiplayer && NetGame.Instance && NetGame.Instance.IsSpawned)
                NetGame.Instance.ArenaEventRpc((byte)kind, a, b, i, f);
            else Instance?.Handle(kind, a, b, i, f);
        }

        public void Handle(MowerEvent kind, Vector3 a, Vector3 b, int i, float f)
        {
            if ((int)kind < counts.Length) counts[(int)kind]++;
            switch (kind)
            {
                case MowerEvent.State:
                    if (boss) boss.ApplyState(a, b, i, f);
                    break;
                case MowerEvent.BladeRing:
                    // b packs two floats into its x and y components.
                    MowerAttacks.BladeRing(boss, a, b.x, b.y, i);
                    break;
                case MowerEvent.Rocks:
                    MowerAttacks.Rock(a, b, f, i);
                    break;
                case MowerEvent.Charge:
                    MowerAttacks.ChargeLane(boss, a, b, f, i);
                    break;
                case MowerEvent.Lob:
                    MowerAttacks.Lob(a, b, f);
                    break;
                case MowerEvent.Wind:
                    MowerAttacks.Wind(boss, f, i, b.x);
                    break;
                case MowerEvent.Gas:
                    MowerAttacks.Gas(a, b, f);
                    break;
                case MowerEvent.GnomeBomb:
                    MowerAttacks.GnomeBomb(a, f);
                    break;
                case MowerEvent.Vent:
                    if (boss) boss.VentFx(f);
                    break;
                case MowerEvent.CopterSpawn:
                    // A repeated spawn id is ignored, so a duplicate event cannot create a second
                    // copter.
                    if (!copters.ContainsKey(i)) copters[i] = GnomeCopter.Spawn(this, i, a, f);
                    break;
                case MowerEvent.CopterShot:
                    if (copters.TryGetValue(i, out var c) && c)
                    {
                        c.Recoil();
                        // Aims the pellet from the muzzle along the normalized direction toward
                        // point a.
                        MowerAttacks.Pellet(c.Muzzle, (a - c.Muzzle).normalized, 16f);
                    }
                    break;
                case MowerEvent.CopterDie:
                    if (copters.TryGetValue(i, out var d) && d)
                    {
                        d.Explode();
                        copters.Remove(i);
                    }
                    // Counted even when this machine never knew the copter, so the tally follows
                    // the number of events received.
                    CoptersDestroyed++;
                    break;
                case MowerEvent.Pickup:
                    BossAttacks.Pickup(a, i);
                    break;
                case MowerEvent.ValveHp:
                    // The x, y and z of a carry the health fractions of up to three valves; b and
                    // f are passed to the wheels.
                    for (int v = 0; v < valves.Length && v < 3; v++)
                        if (valves[v]) valves[v].SetClientFraction(a[v]);
                    if (boss) boss.SetClientWheels(b, f);
                    break;
                case MowerEvent.Crash:
                    MowerAttacks.Crash(a, b);
                    if (boss) boss.CrashFx();
                    break;
                case MowerEvent.Break:
                    if (boss) boss.BreakFx(i);
                    break;
                case MowerEvent.Defeated:
                    // Defeat clears every copter and attack before the death and victory sequences
                    // play.
                    foreach (var kv in copters) if (kv.Value) kv.Value.Explode();
                    copters.Clear();
                    MowerAttacks.ClearAll();
                    if (boss) boss.PlayDeath();
                    MowerVictory.Play(this);
                    break;
            }
        }

        public int AliveCopters
        {
            // Counts only entries whose Unity object has not been destroyed, since the dictionary
            // keeps stale ones.
            get { int n = 0; foreach (var kv in copters) if (kv.Value) n++; return n; }
        }

        public IEnumerable<GnomeCopter> Copters
        {
            get { foreach (var kv in copters) if (kv.Value) yield return kv.Value; }
        }

        /// <summary>
        /// Falls back to the world origin when no center transform is assigned.
        /// </summary>
        public Vector3 Center => center ? center.position : Vector3.zero;

        public void Heckle(string line)
        {
            // Only the server heckles; a randomly picked member speaks, and an empty slot stays
            // silent.
            if (committee == null || committee.Length == 0 || !Net.Net.IsServer) return;
            var npc = committee[Random.Range(0, committee.Length)];
            if (npc) npc.Say(line, 4f);
        }
    }
}
