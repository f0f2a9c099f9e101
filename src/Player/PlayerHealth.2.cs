/*
 * Keeps player health between zero and max: Damage subtracts and plays hit feedback, and at zero
 * it marks Dead and raises Died. Update regenerates health once regenDelay seconds pass without a
 * hit.
 */
using System;
using AlienGame.Audio;
using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Player
{
    public class PlayerHealth : MonoBehaviour
    {
        public event Action<float> Damaged;
        public event Action Died;
        public float max = 100f;
        [Tooltip("Health regained per second once you haven't been hit for a moment")]
        public float regenPerSecond = 3f;
        public float regenDelay = 3f;

        public float Current { get; private set; }
        public float LastHitTime { get; private set; } = -10f;
        public bool Dead { get; private set; }

        /// <summary>Dev/story switch: when set, incoming damage is ignored.</summary>
        public static bool Invulnerable;

        /// <summary>
        /// Resets the static flag at startup, so invulnerability does not carry over between play
        /// sessions.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Invulnerable = false;

        public static PlayerHealth Local => PlayerController.Instance ? PlayerController.Instance.GetComponent<PlayerHealth>() : null;

        private void Awake() => Current = max;

        public void Damage(float amount)
        {
            // Once Dead, further hits return early, so Died is raised only once per life.
            if (Dead || amount <= 0) return;
            if (Invulnerable) return;
            Current = Mathf.Max(0f, Current - amount);
            LastHitTime = Time.time;
            Damaged?.Invoke(amount);
            Rumble.Pulse(0.5f, 0.9f, 0.18f);
            AudioManager.Play2D("impact_metal", 0.5f, 0.1f);
            var pc = GetComponent<PlayerController>();
            // The kick is 0.12 per point of damage, clamped to 0.5..4: 10 damage gives 1.2, 2
            // gives 0.5, 50 gives 4.
            if (pc) pc.AddLookKick(Mathf.Clamp(amount * 0.12f, 0.5f, 4f), UnityEngine.Random.Range(-1f, 1f));
            if (Current <= 0f) { Dead = true; Died?.Invoke(); }
        }

        private void Update()
        {
            // A hit at t=5 with the 3 s delay starts regen after t=8, at 3 per second, capped at
            // max.
            if (!Dead && Current < max && Time.time - LastHitTime > regenDelay)
                Current = Mathf.Min(max, Current + regenPerSecond * Time.deltaTime);
        }

        public void Heal(float amount) { if (!Dead) Current = Mathf.Min(max, Current + amount); }

        /// <summary>
        /// LastHitTime is left as it was, so regen timing continues from the last hit.
        /// </summary>
        public void Revive() { Dead = false; Current = max; }
    }
}
