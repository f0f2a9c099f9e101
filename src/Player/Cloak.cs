/*
 * Runs an energy-funded cloak. A press drops an active cloak. Otherwise it raises the cloak if the
 * cooldown has passed and the activation cost can be spent, and plays a deny sound if not. While
 * active, each frame spends drain times frame time and drops the cloak when that spend fails.
 * SetActive is the one path for state changes; it stamps the toggle time, plays sounds, drives the
 * hum loop and raises OnChanged.
 */
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Core;

namespace AlienGame.Player
{
    /// <summary>Active cloak. Costs energy to switch on, drains energy while active and
    /// drops when the energy runs out.</summary>
    public class Cloak : MonoBehaviour
    {
        public bool IsActive { get; private set; }
        public float drainPerSecond = 9f;
        public float activateCost = 8f;

        PlayerEnergy energy;
        AudioSource hum;
        public System.Action<bool> OnChanged;
        /// <summary>
        /// Starting at -10 lets the first activation pass the 1.2 s cooldown at once; the cooldown
        /// only gates switching on.
        /// </summary>
        float lastToggle = -10f;
        public float cooldown = 1.2f;

        void Awake() { energy = GetComponent<PlayerEnergy>(); }
        void Start() { hum = AudioManager.CreateLoop("cloak_loop", transform, 0.25f, false); }

        void Update()
        {
            if (GameInput.GameplayEnabled && GameInput.Cloak.WasPressedThisFrame())
            {
                if (IsActive) SetActive(false);
                else if (Time.time - lastToggle > cooldown && energy.TrySpend(activateCost)) SetActive(true);
                else AudioManager.PlayUI("ui_deny", 0.5f);
            }
            if (IsActive && !energy.TrySpend(drainPerSecond * Time.deltaTime)) SetActive(false);
        }

        public void Break()
        {
            if (IsActive) SetActive(false);
        }

        void SetActive(bool on)
        {
            // Returning early on no change stops repeated Break calls from replaying sounds or
            // events.
            if (IsActive == on) return;
            IsActive = on;
            lastToggle = Time.time;
            AudioManager.Play2D(on ? "cloak_on" : "cloak_off", 0.6f, 0.03f);
            if (hum && hum.clip)
            {
                if (on) hum.Play(); else hum.Stop();
            }
            OnChanged?.Invoke(on);
        }
    }
}
