using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Centrifuge rotors: spin by a shared clock (remote players see
    /// the same state), slow to a stop once the brake lever is pulled; hazards
    /// listed in <see cref="disableWhenStopped"/> switch off with them.</summary>
    public class CentrifugeRotor : MonoBehaviour
    {
        [Tooltip("Degrees per second")]
        public float speed = 24f;
        public float phaseDeg;
        public DungeonLever brake;                 // stops the rotor once pulled
        [Tooltip("Hazards to switch off once stopped")]
        public GameObject[] disableWhenStopped;

        float angle;
        float spin = 1f;                           // 0..1 spin-down multiplier
        bool stopped;

        void Update()
        {
            // Once the lever is done, spin falls to 0 in about 2.9 s.
            if (brake && brake.Done) spin = Mathf.MoveTowards(spin, 0f, Time.deltaTime * 0.35f);
            // At full speed the angle comes from level time, so clients agree. During spin-down it
            // continues from the last angle, so there is no jump.
            if (spin >= 0.999f)
                angle = Time.timeSinceLevelLoad * speed + phaseDeg; // frame-rate-independent
            else
                angle += speed * spin * Time.deltaTime;
            transform.localRotation = Quaternion.Euler(0f, angle, 0f);
            // The stopped flag makes hazards switch off and the sound play only once.
            if (!stopped && spin <= 0.001f)
            {
                stopped = true;
                if (disableWhenStopped != null)
                    foreach (var g in disableWhenStopped) if (g) g.SetActive(false);
                AlienGame.Audio.AudioManager.PlayLocal("gravity_end", transform.position, 0.8f, 50f);
            }
        }
    }
}
