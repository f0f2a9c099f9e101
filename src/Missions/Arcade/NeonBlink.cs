/*
 * Every stepSeconds, reassigns each bulb's shared material to on or off, either as a chase pattern
 * or as random flicker. It does nothing while either material or the bulb array is unset.
 */
using UnityEngine;

namespace AlienGame.Missions.Arcade
{
    // Neon Alley's sign: bulbs swap between its two materials in a chase (or flicker
    // at random).
    public class NeonBlink : MonoBehaviour
    {
        public Renderer[] bulbs;
        public Material on, off;
        [Tooltip("0 = chase (every third bulb dark), 1 = random flicker")]
        public int mode;
        public float stepSeconds = 0.18f;

        private float t;
        private int step;

        private void Update()
        {
            t += Time.deltaTime;
            if (t < stepSeconds || bulbs == null || !on || !off) return;
            // Resetting to zero rather than subtracting drops any overshoot, so steps drift
            // slightly longer than stepSeconds.
            t = 0f;
            step++;
            for (int i = 0; i < bulbs.Length; i++)
            {
                if (!bulbs[i]) continue;
                // In chase mode with step 1, bulbs 2, 5 and 8 go dark; at step 2 it is bulbs 1, 4
                // and 7, so the gap moves one bulb per step. Flicker darkens each bulb with about
                // 8% chance.
                bool dark = mode == 0 ? ((i + step) % 3 == 0) : (Random.value <= 0.08f);
                bulbs[i].sharedMaterial = dark ? off : on;
            }
        }
    }
}
