/*
 * Counts how many bottles have left the spots recorded at Start and completes the objective once
 * all of them are down. Only the server does the counting, every quarter second, keeping the
 * displayed tally current, playing a clatter when it changes, then the win sound, toast and
 * Complete. The show and hide swap runs once on any instance that sees Completed.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Weapons;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// Knock every bottle off its spot. When the last one goes down: a little
    /// win jingle, the showOnComplete objects appear and the mission completes.
    /// </summary>
    public class BottleKnockObjective : Objective
    {
        public List<Rigidbody> bottles = new List<Rigidbody>();
        public float knockDistance = 0.45f;
        [Tooltip("Where a player stands to work the booth (in front of the counter)")]
        public Transform throwSpot;
        public GameObject[] showOnComplete;
        public GameObject[] hideOnComplete;

        Vector3[] homes;
        int down;
        float scan;
        bool shown;

        public override string DisplayText => Completed ? description : $"{description} ({down}/{bottles.Count})";

        void Start()
        {
            // homes is parallel to bottles by index, and IsDown measures each bottle against its
            // slot here.
            homes = new Vector3[bottles.Count];
            for (int i = 0; i < bottles.Count; i++) if (bottles[i]) homes[i] = bottles[i].position;
        }

        /// <summary>A bottle is down if it's been moved off its spot, fallen away, or been carried off.</summary>
        public bool IsDown(int i)
        {
            var b = bottles[i];
            if (!b || !b.gameObject.activeInHierarchy) return true;     // removed = counted
            var ab = b.GetComponent<Abductable>();
            if (ab && (ab.IsAbducted || ab.IsAbducting)) return true;   // being beamed away = down
            var off = b.position - homes[i];
            // With knockDistance 0.45, a bottle shifted 0.3 sideways and dropped 0.3 is only about
            // 0.42 away, but y of -0.3 is below -0.25, so it counts as down.
            return off.magnitude > knockDistance || off.y < -0.25f;
        }

        void Update()
        {
            if (Completed && !shown)
            {
                shown = true;
                if (showOnComplete != null) foreach (GameObject g in showOnComplete) if (g) g.SetActive(true);
                if (hideOnComplete != null) foreach (GameObject g in hideOnComplete) if (g) g.SetActive(false);
            }
            if (Completed || !Net.Net.IsServer || homes == null) return;

            scan -= Time.deltaTime;
            if (scan > 0) return;
            scan = 0.25f;

            int d = 0;
            for (int i = 0; i < bottles.Count; i++) if (IsDown(i)) d++;
            // Going from 1 to 2 of 3 plays the clatter; reaching 3 skips it so only the win jingle
            // sounds.
            if (d != down && d > 0 && d < bottles.Count)
                AudioManager.Play("impact_ceramic", homes[0], 0.6f, 0.06f, 30f);
            down = d;

            // An empty bottle list never completes.
            if (bottles.Count > 0 && down >= bottles.Count)
            {
                AudioManager.Play("minigame_win", homes[0], 0.9f, 0.06f, 30f);
                Toasts.All("CLANG-A-LANG! Every bottle down. WE HAVE A WINNER!");
                Complete();
            }
        }
    }
}
