/*
 * Grounds lightning rods with spikes dropped on their sockets, and completes once all rods are
 * grounded. Each frame, every ungrounded rod that has a socket takes the first active, unused
 * spike in range. The server also demands a resting spike and pins it in place, while clients
 * match by position only. Toasts and completion run on the server alone.
 */
using System.Collections.Generic;
using AlienGame.Missions.Volcano;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Storm
{
    /// <summary>
    /// s15b BRACE FOR IMPACT: counts grounded lightning rods. A resting spike dropped onto a rod's
    /// socket is seated there and grounds the rod; completes when every rod is grounded.
    /// </summary>
    public class LightningRodObjective : Objective
    {
        public List<GroundingRod> rods = new List<GroundingRod>();
        public List<Rigidbody> spikes = new List<Rigidbody>();

        public int Grounded
        {
            get
            {
                int n = 0;
                foreach (var r in rods) if (r && r.Grounded) n++;
                return n;
            }
        }

        public override string DisplayText =>
            Completed ? description : $"{description} ({Grounded}/{rods.Count})";

        private void Update()
        {
            foreach (var rod in rods)
            {
                if (!rod || rod.Grounded || !rod.socket) continue;
                foreach (var sp in spikes)
                {
                    if (!sp || !sp.gameObject.activeInHierarchy || Used(sp)) continue;
                    // The server measures from the centre of mass and uses the rod's own radius;
                    // clients use the body position with a fixed 0.3 radius.
                    var refPos = Net.Net.IsServer ? sp.worldCenterOfMass : sp.position;
                    var d = refPos - rod.socket.position;
                    // Example: a spike 0.3 to the side and 0.8 above the socket gives d = (0.3,
                    // 0.4, 0), a distance of 0.5.
                    d.y *= 0.5f; // vertical distance counts half
                    float r = Net.Net.IsServer ? rod.socketRadius : 0.3f;
                    if (d.magnitude > r) continue;
                    if (Net.Net.IsServer)
                    {
                        if (!sp.useGravity) continue; // held spikes are gravity-off while beamed
                        if (sp.linearVelocity.magnitude > 2f) continue;
                        // The spike is made kinematic first so physics stops moving it; both the
                        // body and the transform are set so the new pose applies at once.
                        sp.isKinematic = true;
                        sp.position = rod.socket.position;
                        sp.rotation = Quaternion.identity;
                        sp.transform.SetPositionAndRotation(rod.socket.position, Quaternion.identity);
                        // a seated spike can no longer be beamed
                        var bp = sp.GetComponent<BeamableProp>();
                        if (bp) bp.beamable = false;
                        var ph = sp.GetComponent<PropHome>();
                        if (ph) ph.locked = true;
                    }
                    rod.Ground(sp);
                    // The last rod gets the completion toast below instead of this one.
                    if (Net.Net.IsServer && !Completed && Grounded < rods.Count)
                        Toasts.All($"Lightning rod grounded! ({Grounded}/{rods.Count})");
                    break;
                }
            }
            // The count check keeps an empty rod list from completing at once, since 0 >= 0.
            if (Net.Net.IsServer && !Completed && rods.Count > 0 && Grounded >= rods.Count)
            {
                Toasts.All("Every rod grounded! The spire's storm shield just shorted out.");
                Complete();
            }
        }

        /// <summary>
        /// A spike already recorded as any rod's Spike is skipped, so one spike cannot ground two
        /// rods.
        /// </summary>
        private bool Used(Rigidbody sp)
        {
            foreach (var r in rods) if (r && r.Spike == sp) return true;
            return false;
        }
    }
}
