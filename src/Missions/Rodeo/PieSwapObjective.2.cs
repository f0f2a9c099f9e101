using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// "Judges will sample the pies - make sure they're all filled with GOO!":
    /// every plate needs its contest pie swapped for a goo pie.
    ///
    /// A plate still missing goo, or still topped with a contest pie, shows its
    /// need ring; once goo is up and no contest pie remains on it, that ring
    /// swaps to the done ring. When every plate is swapped the objective
    /// completes, and the judge tastes the pies once near the plates.
    /// </summary>
    public class PieSwapObjective : Objective
    {
        public List<Transform> plates = new List<Transform>();       // the judge plates
        public List<Rigidbody> contestPies = new List<Rigidbody>();
        public List<Rigidbody> gooPies = new List<Rigidbody>();
        public AI.NPCBrain judge;
        [Tooltip("Horizontal distance from a plate centre that counts as 'on the plate'")]
        public float plateRadius = 0.42f;
        [Tooltip("How far above/below the plate top a pie may be and still count")]
        public float plateHeight = 0.35f;
        [Tooltip("Ring shown while a plate still needs goo (one per plate)")]
        public List<GameObject> needRings = new List<GameObject>();
        [Tooltip("Ring shown once a plate holds goo and no contest pie (one per plate)")]
        public List<GameObject> doneRings = new List<GameObject>();
        public GameObject[] showOnComplete;
        public GameObject[] hideOnComplete;

        static readonly string[] JudgeLines =
        {
            "Mmm... tangy? And... wriggly?", "Why is the filling LOOKING at me?",
            "BLEGH! I mean... BLUE RIBBON! All of them!"
        };

        int satisfied;          // count of plates in the goo + no-contest state
        float scan;
        bool judgeReacted;
        bool shown;

        public override string DisplayText =>
            Completed ? description : $"{description} ({satisfied}/{plates.Count})";

        void Update()
        {
            scan -= Time.deltaTime;
            if (scan > 0f) return;
            scan = 0.25f;
            // Recounted from scratch each scan, so pies moved off a plate drop the count.
            satisfied = 0;
            for (int i = 0; i < plates.Count; i++)
            {
                bool ok = PlateOk(i);
                if (ok) satisfied++;
                // Rings are updated on every peer from local pie positions; past Completed only
                // done rings show.
                if (i < needRings.Count && needRings[i]) needRings[i].SetActive(!ok && !Completed);
                if (i < doneRings.Count && doneRings[i]) doneRings[i].SetActive(ok || Completed);
            }

            if (Completed && !shown)
            {
                shown = true;
                if (showOnComplete != null) foreach (GameObject g in showOnComplete) if (g) g.SetActive(true);
                if (hideOnComplete != null) foreach (GameObject g in hideOnComplete) if (g) g.SetActive(false);
            }

            if (!Net.Net.IsServer) return;

            // Count check keeps an empty plate list from completing at once.
            if (!Completed && plates.Count > 0 && satisfied >= plates.Count)
            {
                Toasts.All("Pies swapped! The judges are in for a SLIMY surprise.");
                Complete();
            }

            // once complete, the judge reacts when near the plates
            if (Completed && !judgeReacted && judge && judge.isActiveAndEnabled &&
                judge.State == AI.NPCState.Idle && plates.Count > 0)
            {
                // Distance is measured to the middle plate, so plate order sets where the judge
                // must stand.
                Vector3 d = judge.transform.position - plates[plates.Count / 2].position;
                d.y = 0;
                if (d.magnitude < 2.6f)
                {
                    judgeReacted = true;
                    StartCoroutine(JudgeTastes());
                }
            }
        }

        IEnumerator JudgeTastes()
        {
            foreach (string line in JudgeLines)
            {
                // Rechecked each line, since the judge may be disabled during the 2.8 s waits.
                if (!judge || !judge.isActiveAndEnabled) yield break;
                judge.Say(line, 2.6f);
                yield return new WaitForSeconds(2.8f);
            }
        }

        bool PlateOk(int i)
        {
            Transform plate = plates[i];
            if (!plate) return false;
            bool haveGoo = false;
            foreach (Rigidbody pie in gooPies)
            {
                // One goo pie can sit across two close plates and count for both.
                if (On(pie, plate)) { haveGoo = true; break; }
            }
            if (!haveGoo) return false;
            foreach (Rigidbody pie in contestPies)
                if (On(pie, plate)) return false;
            return true;
        }

        bool On(Rigidbody pie, Transform plate)
        {
            if (!pie || !pie.gameObject.activeInHierarchy) return false;
            var ab = pie.GetComponent<Weapons.Abductable>();
            // Pies being beamed never count, either as goo or as a blocking contest pie.
            if (ab && (ab.IsAbducted || ab.IsAbducting)) return false;
            Vector3 d = pie.position - plate.position;
            // Height is checked separately from the flat radius, so a pie stacked or hovering too
            // high is not on the plate.
            if (Mathf.Abs(d.y) > plateHeight) return false;
            d.y = 0;
            return d.magnitude <= plateRadius;
        }

        public bool IsPlateSwapped(int i)
        {
            return i >= 0 && i < plates.Count && PlateOk(i);
        }
    }
}
