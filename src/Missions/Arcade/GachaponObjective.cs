/*
 * Keeps a set of abduction targets locked, unbeamable and at their start positions until a spill
 * is triggered, then throws them out and counts abductions toward completion. Awake records each
 * target's home position and freezes it. Until the spill, Update polls every 0.15 s for a
 * GravityInstance within wellRange of the wall, or for a target that moved or was deactivated, and
 * calls Spill. After the spill, Update completes the objective only where Net.IsServer is true,
 * once enough targets report IsAbducted. Spill releases physics only where Net.IsRemoteClient is
 * false, but sets beamable and plays its effects on every instance.
 */
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Arcade
{
    // Gacha Rush: capsules are stuck behind the machine wall. Drop a Gravity Well at
    // the wall and the machine SPILLS them out onto the arcade floor (where they're
    // beamable). Beam up the capsules to finish.
    public class GachaponObjective : AbductObjective
    {
        [Tooltip("A Gravity Well this close to the wall spills the capsules")]
        public float wellRange = 8f;
        public Transform wall;
        public Light[] machineLights;

        /// <summary>
        /// Indexed in step with targets and filled only in Awake, so the targets list must keep its
        /// order and size afterwards; null slots keep a zero vector.
        /// </summary>
        private Vector3[] homes;
        private bool spilled, announced;
        /// <summary>
        /// Countdown that throttles the scene-wide search below to about seven scans a second.
        /// </summary>
        private float scan;

        public bool Spilled => spilled;

        public override string DisplayText => Completed
            ? base.DisplayText
            : (spilled ? base.DisplayText + " - beam them up!" : description + " (locked in: try a Gravity Well)");

        private void Awake()
        {
            homes = new Vector3[targets.Count];
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i])
                {
                    homes[i] = targets[i].transform.position;
                    var prop = targets[i].GetComponent<BeamableProp>();
                    if (prop) prop.beamable = false;            // sealed in the capsule until the spill
                    var rb = targets[i].GetComponent<Rigidbody>();
                    // Remote clients leave the body's kinematic state as it is.
                    if (rb && !AlienGame.Net.Net.IsRemoteClient) rb.isKinematic = true;  // held by the machine
                }
            }
        }

        private void Update()
        {
            if (!spilled)
            {
                scan -= Time.deltaTime;
                if (scan > 0f) return;
                scan = 0.15f;

                // a Gravity Well dropped right on the machine wall spills everything
                foreach (var w in Object.FindObjectsByType<GravityInstance>(FindObjectsSortMode.None))
                {
                    if (w && wall && Vector3.Distance(w.transform.position, wall.position) < wellRange)
                    {
                        Spill(w.transform.position);
                        return;
                    }
                }
                // ...or a capsule was knocked loose or switched off
                for (int i = 0; i < targets.Count; i++)
                {
                    var a = targets[i];
                    if (!a) continue;
                    // The 0.4 threshold is compared squared to skip a square root: moving 0.5
                    // units gives 0.25 > 0.16 and triggers the spill.
                    if (!a.gameObject.activeInHierarchy ||
                        (a.transform.position - homes[i]).sqrMagnitude > 0.4f * 0.4f)
                    {
                        // Without a wall, the target's own home becomes the spill point.
                        Spill(wall ? wall.position + wall.forward * 2f : homes[i]);
                        return;
                    }
                }
                return;
            }

            if (Completed || !AlienGame.Net.Net.IsServer || targets.Count == 0) return;
            int inPortal = 0;
            foreach (var a in targets) if (a && a.IsAbducted) inPortal++;
            // With required at 0, every entry in targets must be abducted; for example, 5 targets
            // with required 3 completes at 3.
            if (inPortal >= (required > 0 ? required : targets.Count)) Complete();
        }

        private void Spill(Vector3 well)
        {
            spilled = true;
            AudioManager.PlayLocal("impact_metal", wall ? wall.position : well, 0.9f, 30f);
            if (machineLights != null)
                foreach (var l in machineLights) if (l) l.color = new Color(1f, 0.35f, 0.9f);

            for (int i = 0; i < targets.Count; i++)
            {
                var a = targets[i];
                if (!a) continue;
                var prop = a.GetComponent<BeamableProp>();
                if (prop) prop.beamable = true;
                if (!AlienGame.Net.Net.IsRemoteClient)
                {
                    var rb = a.GetComponent<Rigidbody>();
                    // The isKinematic check moves only bodies still held by the machine, so a
                    // capsule that was already knocked loose is not snapped back.
                    if (rb && rb.isKinematic)
                    {
                        Vector3 start = homes[i] + (wall ? wall.forward : Vector3.forward) * 0.5f;
                        rb.position = start;
                        a.transform.position = start;
                        rb.isKinematic = false;
                        // This vector points from the start toward the spill point, flattened to
                        // the ground plane. It is capped at 4 units/s, and a random upward kick of
                        // 1.5–3 plus up to 0.6 of jitter is added.
                        Vector3 away = well - start; away.y = 0f;
                        rb.linearVelocity = Vector3.ClampMagnitude(away, 4f) + Vector3.up * Random.Range(1.5f, 3f)
                                            + Random.insideUnitSphere * 0.6f;
                        rb.angularVelocity = Random.insideUnitSphere * 6f;
                    }
                }
            }
            // announced keeps the toast to a single broadcast even if Spill runs again.
            if (AlienGame.Net.Net.IsServer && !announced)
            {
                announced = true;
                Toasts.All("KA-CHUNK KA-CHUNK! The gachapon machines spew out their capsules!");
            }
        }
    }
}
