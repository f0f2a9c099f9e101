/*
 * Every 0.25 s, on every peer, counts the plates holding a goo pie and no contest pie, and toggles
 * each plate's need and done rings to match. Only the server completes the objective once all
 * plates count. After that, the server starts the judge's lines the first time the judge, in
 * Routine state, comes within 2.6 of the middle plate. The show and hide lists switch once after
 * completion on each peer.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Rodeo
{
    // PIE SWAP: replace the contest pies on the judging plates with goo pies. A plate
    // counts as SWAPPED when a goo pie is sitting on it and no contest pie is. Once all
    // plates are swapped, the judge reacts on walking up to the table.
    public class PieSwapObjective : Objective
    {
        static readonly string[] JudgeLines =
        {
            "Mmm... tangy? And... wriggly?",
            "Why is the filling LOOKING at me?",
            "BLEGH! I mean... BLUE RIBBON! All of them!",
        };

        public List<Transform> plates = new List<Transform>();
        public List<Rigidbody> contestPies = new List<Rigidbody>();
        public List<Rigidbody> gooPies = new List<Rigidbody>();
        [Tooltip("Horizontal distance from a plate centre that counts as 'on the plate'")]
        public float plateRadius = 0.42f;
        [Tooltip("How far above/below the plate top a pie may be and still count")]
        public float plateHeight = 0.35f;
        [Tooltip("Ring shown while a plate still needs goo (one per plate)")]
        public List<GameObject> needRings = new List<GameObject>();
        [Tooltip("Ring shown once a plate holds goo and no contest pie (one per plate)")]
        public List<GameObject> doneRings = new List<GameObject>();

        public AI.NPCBrain judge;
        public GameObject[] showOnComplete;
        public GameObject[] hideOnComplete;

        int satisfied;
        float scan;
        bool judgeReacted;
        bool shown;

        public override string DisplayText => Completed ? description
            : $"{description} ({satisfied}/{plates.Count})";

        void Update()
        {
            scan -= Time.deltaTime;
            if (scan > 0f) return;
            scan = 0.25f;

            satisfied = 0;
            for (int i = 0; i < plates.Count; i++)
            {
                bool s = PlateOk(i);
                if (s) satisfied++;
                // After completion every need ring stays off and every done ring stays on,
                // whatever happens to the pies later.
                if (i < needRings.Count && needRings[i]) needRings[i].SetActive(!s && !Completed);
                if (i < doneRings.Count && doneRings[i]) doneRings[i].SetActive(s || Completed);
            }

            if (Completed && !shown)                  // visible for non-servers too
            {
                shown = true;
                if (showOnComplete != null) foreach (var o in showOnComplete) if (o) o.SetActive(true);
                if (hideOnComplete != null) foreach (var o in hideOnComplete) if (o) o.SetActive(false);
            }

            if (!Net.Net.IsServer) return;

            // Once Completed is true this block is skipped, so moving pies afterwards does not
            // re-trigger completion or the toast.
            if (!Completed && plates.Count > 0 && satisfied >= plates.Count)
            {
                Toasts.All("Pies swapped! The judges are in for a SLIMY surprise.");
                Complete();
            }

            // server-side and once: the judge tastes the pies when near the middle plate
            if (Completed && !judgeReacted && judge != null && judge.isActiveAndEnabled
                && judge.State == BrainState.Routine && plates.Count > 0)
            {
                // Count / 2 picks the middle plate for odd counts (index 1 of 3) and the upper of
                // the two middle plates for even counts (index 2 of 4).
                Vector3 d = judge.transform.position - plates[plates.Count / 2].position;
                d.y = 0f;
                if (d.magnitude < 2.6f)
                {
                    judgeReacted = true;
                    StartCoroutine(JudgeTastes());
                }
            }
        }

        IEnumerator JudgeTastes()
        {
            foreach (var line in JudgeLines)
            {
                // Each line shows for 2.6 s on a 2.8 s step, and the sequence stops early if the
                // judge is destroyed or disabled.
                if (judge == null || !judge.isActiveAndEnabled) yield break;
                judge.Say(line, 2.6f);
                yield return new WaitForSeconds(2.8f);
            }
        }

        // A plate is swapped when SOME goo pie is sitting on it and NO contest pie is.
        bool PlateOk(int i)
        {
            Transform plate = plates[i];
            if (!plate) return false;
            bool goo = false;
            foreach (var pie in gooPies) if (On(pie, plate)) { goo = true; break; }
            if (!goo) return false;
            foreach (var pie in contestPies) if (On(pie, plate)) return false;
            return true;
        }

        bool On(Rigidbody pie, Transform plate)
        {
            // Missing, inactive, beaming or beamed pies never count, so beaming a contest pie away
            // clears its plate.
            if (!pie || !pie.gameObject.activeInHierarchy) return false;
            var ab = pie.GetComponent<Weapons.Abductable>();
            if (ab != null && (ab.IsAbducted || ab.IsAbducting)) return false;   // being beamed or already beamed
            Vector3 d = pie.position - plate.position;
            // Height is checked before horizontal distance: with the defaults a pie 0.3 above and
            // 0.4 to the side counts, but one 0.4 above does not, however close.
            if (Mathf.Abs(d.y) > plateHeight) return false;
            d.y = 0f;
            return d.magnitude <= plateRadius;
        }

        /// <summary>
        /// Out-of-range indices return false rather than throwing.
        /// </summary>
        public bool IsPlateSwapped(int i) => i >= 0 && i < plates.Count && PlateOk(i);
    }
}
