using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Jungle
{
    /// <summary>"Feed the giant flytrap": completes once the flytrap has eaten the required number of people.</summary>
    public class FlytrapFeedObjective : Objective
    {
        public int required = 2;
        public JungleFlytrap flytrap;

        /// <summary>
        /// The count is capped at required, so extra meals still show 2/2, not 3/2.
        /// </summary>
        public override string DisplayText => Completed ? description : $"{description} ({(flytrap ? Mathf.Min(flytrap.Fed, required) : 0)}/{required})";

        private void Update()
        {
            if (Completed || !Net.Net.IsServer || !flytrap || flytrap.Fed < required) return;
            Toasts.All("The giant flytrap is FULL. It purrs. Plants shouldn't purr.");
            Complete();
        }
    }

    /// <summary>The giant flytrap: animates its jaws, eats food rigidbodies that stand in its mouth
    /// and counts the ones that vanished near it as fed.</summary>
    public class JungleFlytrap : MonoBehaviour
    {
        public Transform mouth;           // the opening: the two people land here
        public Transform upperJaw, lowerJaw, head;
        public float mouthRadius = 2.2f;
        public System.Collections.Generic.List<Rigidbody> foods = new System.Collections.Generic.List<Rigidbody>();

        public int Fed { get; private set; }
        public event System.Action<Rigidbody> Ate;

        private readonly System.Collections.Generic.HashSet<Rigidbody> gone = new System.Collections.Generic.HashSet<Rigidbody>();
        private readonly System.Collections.Generic.Dictionary<Rigidbody, Vector3> lastSeen = new System.Collections.Generic.Dictionary<Rigidbody, Vector3>();
        /// <summary>
        /// chomp 1 = jaws fully open, 0 = just snapped shut. It climbs 0.6 per second, so a full
        /// bite takes about 1.7 s.
        /// </summary>
        private float chomp = 1f, scan;

        private bool InMouth(Rigidbody rb)
            => rb && (rb.position - mouth.position).sqrMagnitude <= mouthRadius * mouthRadius;

        private static readonly string[] Burps = { "*BURRRP*", "*GULP* ...*smack smack*", "*CHOMP* nom nom nom" };

        private void Update()
        {
            // remember where each food was while active, so one that vanishes near the mouth counts as eaten
            foreach (var f in foods)
            {
                if (!f || gone.Contains(f)) continue;
                // activeSelf, not activeInHierarchy: food hidden only through a parent still looks
                // active here.
                if (f.gameObject.activeSelf) lastSeen[f] = f.transform.position;
                else
                {
                    gone.Add(f);
                    // The 6 m radius (36 = 6²) is wider than mouthRadius. Food this flytrap hides
                    // counts, and so does any food that goes inactive within 6 m of the mouth.
                    if (lastSeen.TryGetValue(f, out var where) && (where - mouth.position).sqrMagnitude < 36f)
                    {
                        // This detection runs on every peer, remote clients included, whoever hid
                        // the food. A food in gone is never counted again, even if it is
                        // reactivated.
                        Fed++; chomp = 0f;
                        Audio.AudioManager.PlayLocal("impact_soft", mouth.position, 1f, 40f);
                        Audio.AudioManager.PlayLocal("grandma_snort", mouth.position, 0.8f, 40f);
                        Ate?.Invoke(f);
                    }
                }
            }

            // CHOMP: jaws snap shut and open again (and again, while people keep being fed to it)
            chomp = Mathf.Min(1f, chomp + Time.deltaTime * 0.6f);
            // 0–0.15 slams from 40° to 0 (about 0.25 s), 0.15–0.6 stays shut and chews, 0.6–1
            // reopens. For example, chomp 0.8 gives 20°.
            float snap = chomp < 0.15f ? Mathf.Lerp(40f, 0f, chomp / 0.15f)   // smash shut
                       : chomp < 0.6f ? 0f
                       : Mathf.Lerp(0f, 40f, (chomp - 0.6f) / 0.4f);         // reopen
            float quiver = chomp > 0.15f && chomp < 0.6f ? Mathf.Abs(Mathf.Sin(chomp * 40f)) * 6f : 0f; // busy chewing
            if (upperJaw) upperJaw.localRotation = Quaternion.Euler(-(snap + quiver + Mathf.Sin(Time.time * 0.9f) * 3f), 0f, 0f);
            if (lowerJaw) lowerJaw.localRotation = Quaternion.Euler((snap + quiver) * 0.35f, 0f, 0f);
            if (head) head.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 0.6f) * 3f, Mathf.Sin(Time.time * 0.37f) * 8f, 0f);

            // Remote clients only animate and count; eating is done elsewhere.
            if (Net.Net.IsRemoteClient) return;
            scan -= Time.deltaTime;
            if (scan > 0f) return;
            scan = 0.15f;
            // From a fresh snap, 0 to 0.9 at 0.6 per second is 1.5 s before anything else can be
            // eaten.
            if (chomp < 0.9f) return;   // jaws not fully reopened yet: nothing gets eaten
            // someone standing in the jaws gets EATEN — snap shut on them (the mouth's open enough)
            foreach (var f in foods)
            {
                if (!f || !f.gameObject.activeSelf) continue;
                if (!InMouth(f)) continue;
                var a = f.GetComponent<Abductable>();
                // Anyone being beamed up or already abducted is left alone.
                if (a && (a.IsAbducting || a.IsAbducted)) continue;
                // Recorded just before hiding, so the next Update finds it inside 6 m and counts
                // it. Fed is not raised here.
                lastSeen[f] = f.transform.position;
                f.gameObject.SetActive(false);
                // At most one meal per 0.15 s scan.
                if (!Net.Net.IsServer) break;          // only the host announces it
                // Fed hasn't counted this meal yet, so the first meal uses Burps[0]. The third
                // meal and later repeat the last line.
                Toasts.All(Burps[Mathf.Min(Fed, Burps.Length - 1)]);
                break;
            }
        }
    }
}
