using UnityEngine;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Weapons;

namespace AlienGame.Missions.Launch
{
    /// <summary>Swap the rocket's ferry probe for the party gift: the PROBE is still seated on the adapter - beam it
    /// off first, then place the gift on the adapter. Done when the probe is clear and the gift is down. The lights
    /// turn green then.</summary>
    public class PayloadSwapObjective : Objective
    {
        public Transform adapter;          // where SEEKER-1 was cradled
        public Rigidbody gift;             // the crane's new payload
        public Rigidbody probe;            // the rocket's own ferry probe, seated on the adapter
        public float snapRadius = 1.4f;    // gift within this of the adapter = placed
        public float clearRadius = 1.3f;   // probe counts as "off the adapter" once it's this far away (or gone)
        [Tooltip("Lights that turn alien-green once the swap is done (every machine)")]
        public Light[] lights;
        private float scan, nag; private bool shown;

        public bool ProbeRemoved
        {
            get
            {
                // A destroyed or inactive probe counts as removed, and so does one being abducted.
                if (!probe || !probe.gameObject.activeInHierarchy) return true;
                var ab = probe.GetComponent<Abductable>();
                if (ab && (ab.IsAbducted || ab.IsAbducting)) return true;
                return (probe.position - adapter.position).magnitude > clearRadius;
            }
        }
        /// <summary>
        /// A dynamic body with gravity off is treated as held, so placement waits until the gift is
        /// let go.
        /// </summary>
        private static bool Carried(Rigidbody rb) { return rb && !rb.isKinematic && !rb.useGravity; }
        public override string DisplayText => Completed ? description : description + (ProbeRemoved ? " (now place our gift!)" : " (remove the probe first)");

        private void Update()
        {
            // Runs on every machine before the server-only gate, so all players see the green
            // lights.
            if (Completed && !shown) { shown = true; if (lights != null) foreach (var l in lights) if (l) l.color = new Color(0.5f, 1f, 0.55f); }
            if (Completed || !Net.Net.IsServer || !adapter || !gift) return;
            scan -= Time.deltaTime; nag -= Time.deltaTime;
            // Checked every 0.1 s rather than every frame.
            if (scan > 0f) return; scan = 0.1f;
            if (Carried(gift) || !gift.gameObject.activeInHierarchy) return;
            if ((gift.position - adapter.position).magnitude > snapRadius) return;
            // Nags at most once every 6 s while the gift sits at the adapter with the probe still
            // on.
            if (!ProbeRemoved) { if (nag <= 0f) { Toasts.All("The probe's still on the adapter. Beam it off first!"); nag = 6f; } return; }
            // swapped: settle the gift onto the adapter
            gift.linearVelocity = Vector3.zero; gift.angularVelocity = Vector3.zero;
            // Made kinematic before the snap so physics can't move it off the adapter.
            gift.isKinematic = true; // sits in place from now on
            gift.position = adapter.position; gift.rotation = adapter.rotation;
            // The transform is set too, so the snap shows this frame.
            gift.transform.SetPositionAndRotation(adapter.position, adapter.rotation);
            // No longer beamable, so it stays seated.
            var b = gift.GetComponent<BeamableProp>(); if (b) b.beamable = false;
            AudioManager.Play("beam_arrive", adapter.position, 0.8f, 0.06f, 30f);
            Toasts.All("Payload swapped! Whoever finds SEEKER-1 out there gets a lovely present instead.");
            Complete();
        }
    }
}
