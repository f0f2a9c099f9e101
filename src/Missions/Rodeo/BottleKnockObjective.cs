/*
 * Records each bottle's starting position in Start. On the server it then polls every 0.25 s how
 * many bottles IsDown reports, plays a clatter when the partial count changes, and completes once
 * all are down. After completion, the show and hide lists are switched once on every peer.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// Knock every bottle off the carnival booth counter. A bottle counts as DOWN once
    /// it's moved from its spot, fallen off the counter, been beamed, or been removed.
    /// </summary>
    public class BottleKnockObjective : Objective
    {
        public List<Rigidbody> bottles = new List<Rigidbody>();
        [Tooltip("Where a player stands to work the booth (in front of the counter)")]
        public Transform throwSpot;
        public float knockDistance = 0.45f;
        public GameObject[] showOnComplete;
        public GameObject[] hideOnComplete;
        Vector3[] homes;
        int down;
        float scan;
        bool shown;

        public override string DisplayText => Completed ? description
            : $"{description} ({down}/{bottles.Count})";

        void Start()
        {
            homes = new Vector3[bottles.Count];
            for (int i = 0; i < bottles.Count; i++)
                if (bottles[i]) homes[i] = bottles[i].position;
        }

        public bool IsDown(int i)
        {
            var b = bottles[i];
            if (!b || !b.gameObject.activeInHierarchy) return true;      // beamed off / removed
            var ab = b.GetComponent<Weapons.Abductable>();
            if (ab != null && (ab.IsAbducted || ab.IsAbducting)) return true;
            Vector3 d = b.position - homes[i];
            // Distance is measured in 3D with a separate drop test: a bottle shifted 0.3 sideways
            // and 0.3 down is only about 0.42 from home, under the default 0.45, yet counts
            // because its y fell more than 0.25.
            return d.magnitude > knockDistance || d.y < -0.25f;
        }

        void Update()
        {
            if (Completed && !shown)
            {
                shown = true;
                if (showOnComplete != null)
                    foreach (var o in showOnComplete) if (o) o.SetActive(true);
                if (hideOnComplete != null)
                    foreach (var o in hideOnComplete) if (o) o.SetActive(false);
            }
            if (Completed || !Net.Net.IsServer || homes == null) return;
            scan -= Time.deltaTime;
            if (scan > 0f) return;
            scan = 0.25f;

            int d = 0;
            for (int i = 0; i < bottles.Count; i++) if (IsDown(i)) d++;
            // The clatter is skipped at zero and at the full count, where the win sound plays
            // instead; a bottle set back in place lowers the count and also triggers it.
            if (d != down && d > 0 && d < bottles.Count)
                AudioManager.Play("impact_ceramic", homes[0], 0.6f, 0.06f, 30f);
            down = d;

            if (bottles.Count > 0 && down >= bottles.Count)
            {
                AudioManager.Play("minigame_win", homes[0], 0.9f, 0.06f, 30f);
                Toasts.All("CLANG-A-LANG! Every bottle down. WE HAVE A WINNER!");
                Complete();
            }
        }
    }
}
