using UnityEngine;
using AlienGame.Minigames;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// Planet Vegas's vault door: its OWN hack target. Crack the station and the heavy door
    /// swings open and the lights come up inside.
    /// </summary>
    public class VaultDoorSwing : MonoBehaviour
    {
        public MinigameStation station;
        public float openYaw = -105f;
        public float seconds = 2.6f;
        [Tooltip("Lights that switch on inside the vault when it opens")]
        public Light[] vaultLights;

        Quaternion closed;
        /// <summary>
        /// A value of -1 means waiting for the hack; 0 to 1 is swing progress; 1 means open and
        /// idle.
        /// </summary>
        float k = -1f;

        void Start()
        {
            // The closed pose is captured at Start, so openYaw is relative to the door's placed
            // rotation.
            closed = transform.localRotation;
            if (vaultLights != null)
                foreach (Light l in vaultLights) if (l) l.enabled = false;
        }

        void Update()
        {
            if (k < 0f)
            {
                if (!station || !station.IsSolved) return;
                k = 0f;
                Audio.AudioManager.PlayLocal("wheel_open", transform.position + Vector3.up, 1f, 30f);
                if (vaultLights != null) foreach (Light l in vaultLights) if (l) l.enabled = true;
            }
            if (k >= 1f) return;
            // With seconds at 2.6 the door needs 2.6 seconds to swing the full -105 degrees; a
            // seconds of zero would divide by zero.
            k = Mathf.Min(1f, k + Time.deltaTime / seconds);
            transform.localRotation = closed * Quaternion.Euler(0f, openYaw * Mathf.SmoothStep(0f, 1f, k), 0f);
        }
    }
}
