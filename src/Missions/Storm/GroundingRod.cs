/*
 * Latches a grounded state the first time Ground is called with a spike body. That call records
 * the spike and disables the linked strike hazard: its component, its child colliders, and its
 * active and warning visuals. It then turns the cable glow and status light green and plays a zap
 * at the socket.
 */
using AlienGame.Missions.Planets;
using UnityEngine;

namespace AlienGame.Missions.Storm
{
    public class GroundingRod : MonoBehaviour
    {
        public Transform socket;
        public float socketRadius = 1.1f;
        public HazardZone strikeZone;
        public Renderer cableGlow;
        public Light statusLight;

        public Rigidbody Spike { get; private set; }
        public bool Grounded { get; private set; }

        public void Ground(Rigidbody spike)
        {
            // Later calls return here, so the first spike stays recorded and the zap plays only
            // once.
            if (Grounded) return;
            Grounded = true;
            Spike = spike;
            if (strikeZone)
            {
                strikeZone.enabled = false;
                foreach (var c in strikeZone.GetComponentsInChildren<Collider>()) c.enabled = false;
                foreach (var v in strikeZone.activeVisuals ?? new GameObject[0]) if (v) v.SetActive(false);
                foreach (var v in strikeZone.warnVisuals ?? new GameObject[0]) if (v) v.SetActive(false);
            }
            // Components above 1 give an emission brighter than plain white in the green channel.
            if (cableGlow) cableGlow.material.SetColor("_EmissionColor", new Color(0.4f, 2.2f, 0.6f));
            if (statusLight) { statusLight.color = new Color(0.4f, 1f, 0.5f); statusLight.intensity = 3f; }
            StormSynth.PlayAt(StormSynth.Zap(), socket ? socket.position : transform.position, 0.9f, 35f);
        }
    }
}
