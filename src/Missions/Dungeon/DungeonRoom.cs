/*
 * Runs a numbered chamber on the server: each frame it checks the current player positions, and
 * the first time one falls inside the room it engages it. Engaging starts the boss, wakes the
 * first wave, can shut the entry door and sends RoomEngaged. A second wave wakes once the first is
 * down. When no hostiles or tasks remain, it reopens both doors and sends RoomCleared. The Engaged
 * and Cleared properties change only through OnEngaged and OnCleared, so the private Sent flags
 * stop the server repeating an event before those callbacks run.
 */
using System.Collections.Generic;
using AlienGame.Boss;
using AlienGame.Minigames;
using AlienGame.Missions.Planets;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// One numbered chamber of the run. Engaging it (anyone steps in) starts its
    /// enemies and its boss; clearing everything inside it opens the door onward,
    /// pays the crew a heal, and leaves a checkpoint. Dormant until engaged.
    /// </summary>
    public class DungeonRoom : MonoBehaviour
    {
        public int index;
        public string roomName = "Room";
        [Tooltip("World-space box the room covers (players inside it engage the room)")]
        public Bounds area;
        public List<DungeonEnemy> enemies = new List<DungeonEnemy>();
        public DungeonDoor entryDoor;   // you came in here; it shuts when we engage
        public DungeonDoor exitDoor;    // opens when the room is cleared
        // A room can hold a lab like a colony does: terminals and live specimens.
        public List<MinigameStation> terminals = new List<MinigameStation>();
        public List<Abductable> specimens = new List<Abductable>();
        [Tooltip("Components implementing IRoomTask")]
        public List<MonoBehaviour> tasks = new List<MonoBehaviour>();
        [Tooltip("The boss room's boss (it must be defeated too; engaging the room starts the fight)")]
        public DungeonBoss boss;
        [Tooltip("Shut the entry door behind the crew while the room is being fought (boss rooms)")]
        public bool lockIn;
        [Tooltip("Optional: a second wave of dormant enemies that wake when the first wave is down")]
        public List<DungeonEnemy> secondWave = new List<DungeonEnemy>();
        [Tooltip("Respawn point once this room is cleared")]
        public Transform checkpoint;
        public float healOnClear = 35f;

        /// <summary>
        /// Set only by OnEngaged or OnCleared, not by EngageServer itself.
        /// </summary>
        public bool Engaged { get; private set; }
        public bool Cleared { get; private set; }
        public float Floor => area.min.y;

        /// <summary>
        /// Set true when the second wave is woken, and also by DebugClear; Update's clear test
        /// needs it whenever a second wave exists.
        /// </summary>
        private bool secondWaveSent;
        /// <summary>
        /// Stops EngageServer sending twice in the gap before OnEngaged sets Engaged.
        /// </summary>
        private bool engageSent;
        private bool clearSent;

        private void Awake()
        {
            // Back-links every assigned enemy, including dormant second-wave ones, to this room;
            // empty list slots are skipped.
            foreach (var e in enemies) if (e) e.room = this;
            foreach (var e in secondWave) if (e) e.room = this;
        }

        public bool Contains(Vector3 p)
        {
            // Horizontal limits are exact, but the vertical range gets 2 units of slack each way:
            // with area.min.y 0 and max.y 5, a player at y -1.5 or 6.9 still counts as inside.
            return p.x >= area.min.x && p.x <= area.max.x
                && p.z >= area.min.z && p.z <= area.max.z
                && p.y >= area.min.y - 2f && p.y <= area.max.y + 2f;
        }

        // Keep a retreating boss/enemy inside its chamber.
        public Vector3 ClampInside(Vector3 p, float margin)
        {
            // Sides and ceiling are pulled in by margin, while the floor keeps a fixed 0.2
            // clearance whatever the margin.
            p.x = Mathf.Clamp(p.x, area.min.x + margin, area.max.x - margin);
            p.z = Mathf.Clamp(p.z, area.min.z + margin, area.max.z - margin);
            p.y = Mathf.Clamp(p.y, area.min.y + 0.2f, area.max.y - margin);
            return p;
        }

        public int EnemiesLeft
        {
            get
            {
                int n = 0;
                foreach (var e in enemies) if (e && !e.Dead) n++;
                // Second-wave enemies count even while still dormant, so a room with a pending
                // wave never reads zero hostiles.
                foreach (var e in secondWave) if (e && !e.Dead) n++;
                // A living boss counts as one hostile.
                if (boss && !boss.Dead) n++;
                return n;
            }
        }

        public int TasksLeft
        {
            get
            {
                int n = 0;
                foreach (var t in terminals) if (t && !t.IsSolved) n++;
                foreach (var a in specimens) if (a && !a.IsAbducted) n++;
                // Entries in tasks that do not implement IRoomTask are ignored rather than
                // counted.
                foreach (var m in tasks) if (m is IRoomTask t && !t.Done) n++;
                return n;
            }
        }

        /// <summary>
        /// With one hostile and no tasks this reads "1 hostile, 0 tasks left".
        /// </summary>
        public string Status => Cleared ? "CLEARED"
            : $"{EnemiesLeft} hostile{(EnemiesLeft == 1 ? "" : "s")}, {TasksLeft} task{(TasksLeft == 1 ? "" : "s")} left";

        private void Update()
        {
            // Only the server drives engage and clear. A director that exists but is not running
            // pauses the room, and with no director the room runs anyway.
            if (!Net.Net.IsServer || Cleared) return;
            var d = DungeonDirector.Instance;
            if (d && !d.Running) return;

            if (!Engaged)
            {
                // One player inside is enough, and the loop stops after the first engage.
                foreach (var p in BossArena.PlayerPositionsThisFrame())
                    if (Contains(p)) { EngageServer(); break; }
                return;
            }

            if (!secondWaveSent && secondWave.Count > 0)
            {
                bool first = true;
                // If enemies is empty or holds only destroyed slots, the first wave counts as down
                // and the second wave wakes on the first engaged frame.
                foreach (var e in enemies) if (e && !e.Dead) first = false;
                if (first)
                {
                    secondWaveSent = true;
                    foreach (var e in secondWave) if (e) e.WakeServer();
                    Toasts.All("More of them!");
                }
            }

            // The secondWaveSent test keeps a room with an unwoken wave from clearing.
            if (EnemiesLeft == 0 && TasksLeft == 0 && (secondWave.Count == 0 || secondWaveSent))
                ClearServer();
        }

        public void EngageServer()
        {
            if (Engaged || engageSent) return;
            engageSent = true;
            if (boss) boss.BeginServer();
            DungeonNet.Send(DungeonEvent.RoomEngaged, transform.position, Vector3.zero, index, 0f);
            foreach (var e in enemies) if (e) e.WakeServer();
            // Only lockIn rooms shut the entry door. ClearServer reopens it.
            if (lockIn && entryDoor) entryDoor.SetOpenServer(false);
        }

        private void ClearServer()
        {
            if (Cleared || clearSent) return;
            clearSent = true;
            if (exitDoor) exitDoor.SetOpenServer(true);
            // The entry door is reopened unconditionally, which undoes a lockIn shut.
            if (entryDoor) entryDoor.SetOpenServer(true);
            DungeonNet.Send(DungeonEvent.RoomCleared, transform.position, Vector3.zero, index, 0f);
        }

        public void OnEngaged() { Engaged = true; }

        public void OnCleared()
        {
            if (Cleared) return;
            Cleared = true;
            Engaged = true;
            // A zero or negative healOnClear skips the heal. The early return above keeps it from
            // being paid twice.
            if (healOnClear > 0f) Medpack.Give(healOnClear, "Room cleared");
        }

        public void OnEnemyDown(DungeonEnemy e) { }

        /// <summary>Debug: kill everything left in the room (server only).</summary>
        public void DebugClear()
        {
            // Engaging first makes sure the boss has begun and the RoomEngaged event has gone out
            // before everything is killed.
            EngageServer();
            foreach (var e in enemies) if (e && !e.Dead) e.DebugKill();
            foreach (var e in secondWave) if (e && !e.Dead) e.DebugKill();
            // Marked as sent, so Update can clear the room without waiting to wake a wave that is
            // already dead.
            secondWaveSent = true;
            foreach (var t in terminals) if (t && !t.IsSolved) t.ApplyOutcomeServer(Minigames.MinigameOutcome.Success, "debug");
            foreach (var a in specimens) if (a && !a.IsAbducted) a.Abduct();
            foreach (var m in tasks) if (m is IRoomTask t && !t.Done) t.CompleteServer();
            if (boss && !boss.Dead) boss.DebugKill();
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.cyan;
            // Drawn from the exact bounds, without the 2-unit vertical slack Contains allows.
            Gizmos.DrawWireCube(area.center, area.size);
        }
    }
}
