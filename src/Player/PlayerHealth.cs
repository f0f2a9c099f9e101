/*
 * Tracks the local player's health. Damage scales each hit, clamps health at zero, fires events,
 * rumble and sound, kicks the view, and marks death once. Update regenerates health after
 * regenDelay seconds without a hit. Revive is the only way to clear Dead.
 */
using UnityEngine;
using AlienGame.Core;
using AlienGame.Audio;
using AlienGame.UI;

namespace AlienGame.Player
{
    public class PlayerHealth : MonoBehaviour
    {
        public float max = 100f;
        [Tooltip("Health regained per second once you haven't been hit for a moment")]
        public float regenPerSecond = 3f;
        public float regenDelay = 3f;
        public float damageScale = 1f;

        public float Current { get; private set; }
        public bool Dead { get; private set; }
        public float LastHitTime { get; private set; } = -10f;

        public event System.Action<float> Damaged;
        public event System.Action Died;

        // God-mode toggle. When on, Damage() does nothing — the player can't die.
        // Reset on domain reload so a stale on-state can't outlive the play session.
        public static bool Invulnerable;
        /// <summary>
        /// Runs on subsystem registration, so the flag starts false in each play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Invulnerable = false;

        static PlayerHealth cachedLocal;
        static PlayerController cachedFor;

        /// <summary>The local player's health, cached per player controller.</summary>
        public static PlayerHealth Local
        {
            get
            {
                var ctrl = PlayerController.Instance;
                if (!ctrl) return null;
                // The lookup is repeated when the controller instance changes or the cached
                // component has been destroyed. It returns null if no controller exists.
                if (ctrl != cachedFor || !cachedLocal) { cachedFor = ctrl; cachedLocal = ctrl.GetComponent<PlayerHealth>(); }
                return cachedLocal;
            }
        }

        void Awake() => Current = max;

        public void Damage(float amount)
        {
            if (Dead || amount <= 0f || Invulnerable) return;
            amount *= damageScale;
            // For example, 20 damage at scale 1 leaves 80 and kicks pitch by 2.4. The kick is
            // clamped between 0.5 and 4 degrees.
            Current = Mathf.Max(0f, Current - amount);
            LastHitTime = Time.time;
            Damaged?.Invoke(amount);
            Rumble.Pulse(low: 0.5f, high: 0.9f, duration: 0.18f);
            AudioManager.Play2D("impact_metal", 0.5f, 0.1f);

            // Head knock — the view kicks off-axis on a hit.
            var body = GetComponent<PlayerController>();
            if (body) body.AddLookKick(Mathf.Clamp(amount * 0.12f, 0.5f, 4f), Random.Range(-1f, 1f));

            // Dead is set before Died fires, and the early return prevents any second death event.
            if (Current <= 0f)
            {
                Dead = true;
                Died?.Invoke();
            }
        }

        void Update()
        {
            if (!Dead && Current < max && Time.time - LastHitTime > regenDelay)
                Current = Mathf.Min(max, Current + regenPerSecond * Time.deltaTime);
        }

        public void Heal(float amount)
        {
            // Healing is ignored while dead. Only Revive restores a dead player, and it refills
            // health to max.
            if (!Dead) Current = Mathf.Min(max, Current + amount);
        }

        public void Revive()
        {
            Dead = false;
            Current = max;
        }
    }
}
