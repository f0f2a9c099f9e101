using AlienGame.Audio;
using AlienGame.Minigames;
using UnityEngine;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// The casino vault door: when its lock minigame is solved the door swings open (and the vault's
    /// lights stay on). Purely cosmetic, every peer runs it off MinigameStation.IsSolved.
    /// </summary>
    public class VaultDoorSwing : MonoBehaviour
    {
        public MinigameStation station;
        public float openYaw = -105f;     // local Y rotation of the opened door
        public float seconds = 2.6f;
        [Tooltip("Lights that switch on inside the vault when it opens")]
        public Light[] vaultLights;

        /// <summary>
        /// -1 means waiting for the solve. 0..1 is the progress of the swing.
        /// </summary>
        float k = -1f;
        Quaternion closed;

        void Start()
        {
            // openYaw is applied relative to the rotation captured here.
            closed = transform.localRotation;
            if (vaultLights != null) foreach (var l in vaultLights) if (l) l.enabled = false;
        }

        void Update()
        {
            if (k < 0f)
            {
                if (!station || !station.IsSolved) return;
                k = 0f;
                AudioManager.PlayLocal("wheel_open", transform.position + Vector3.up, 1f, 30f);
                if (vaultLights != null) foreach (var l in vaultLights) if (l) l.enabled = true;
            }
            if (k >= 1f) return;
            // With seconds = 2.6 the swing ends about 2.6s after the solve. seconds must be above
            // zero.
            k = Mathf.Min(1f, k + Time.deltaTime / seconds);
            transform.localRotation = closed * Quaternion.Euler(0f, openYaw * Mathf.SmoothStep(0f, 1f, k), 0f);
        }
    }
}
