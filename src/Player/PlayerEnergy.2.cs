/*
 * Holds an energy pool that starts full in Awake, is drawn down by TrySpend and refills at
 * regenPerSecond once regenDelay seconds have passed since the last successful spend.
 */
using UnityEngine;

namespace AlienGame.Player
{
    /// <summary>Energy meter spent by hovering. Regenerates after a short delay.</summary>
    public class PlayerEnergy : MonoBehaviour
    {
        public float max = 100f;
        public float regenPerSecond = 14f;
        public float regenDelay = 1f;

        public float Current { get; private set; }
        public float Normalized => Current / max;

        /// <summary>Time of the last failed spend attempt.</summary>
        public float LastFailTime { get; private set; } = -10f;
        private float lastSpendTime = -10f;

        private void Awake() { Current = max; }

        public bool Has(float amount) => Current >= amount;

        public bool TrySpend(float amount)
        {
            if (Current < amount) { LastFailTime = Time.time; return false; }
            Current -= amount;
            lastSpendTime = Time.time;
            return true;
        }

        public void Refill(float amount) => Current = Mathf.Min(max, Current + amount);

        private void Update()
        {
            // Only successful spends restart the delay; a failed one just stamps LastFailTime.
            // With the defaults the meter regains 14 per second a second after the last spend,
            // about 7 s from empty.
            if (Time.time - lastSpendTime > regenDelay)
                Current = Mathf.Min(max, Current + regenPerSecond * Time.deltaTime);
        }
    }
}
