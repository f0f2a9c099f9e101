/*
 * Energy pool: TrySpend deducts only when enough energy remains and records the time of any
 * failure, while Update regenerates energy once regenDelay seconds pass without a successful
 * spend.
 */
using UnityEngine;

namespace AlienGame.Player
{
    // Hover-fuel pool that drains while the hover boost is held and refills when idle.
    public class PlayerEnergy : MonoBehaviour
    {
        public float max = 100f;
        public float regenPerSecond = 14f;
        public float regenDelay = 1f;
        /// <summary>
        /// Starting at -10 lets regeneration begin right away.
        /// </summary>
        float lastSpendTime = -10f;
        public float Current { get; private set; }
        public float LastFailTime { get; private set; } = -10f;
        public float Normalized => Current / max;

        void Awake() => Current = max;

        public bool Has(float amount) => Current >= amount;

        public bool TrySpend(float amount)
        {
            // A failed spend deducts nothing and does not delay regeneration.
            if (Current < amount) { LastFailTime = Time.time; return false; }
            Current -= amount; lastSpendTime = Time.time;
            return true;
        }

        public void Refill(float amount) => Current = Mathf.Min(max, Current + amount);

        void Update()
        {
            if (Time.time - lastSpendTime > regenDelay)
                Current = Mathf.Min(max, Current + regenPerSecond * Time.deltaTime);
        }
    }
}
