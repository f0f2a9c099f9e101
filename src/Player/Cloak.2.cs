/*
 * Runs the cloak: a press of the cloak input turns it off if it is on, turns it on if the cooldown
 * has passed and the activation cost can be paid, and otherwise plays a deny sound. While the
 * cloak is on, each frame pays a drain scaled by frame time, and a refused payment switches it
 * off. SetActive is the one place where the state, the sounds, the hum loop and OnChanged change.
 */
using System;
using UnityEngine;

namespace AlienGame.Player
{
    /// <summary>
    /// Chameleon field. Costs energy to switch on, drains energy while active and
    /// switches off when the energy runs out.
    /// </summary>
    public class Cloak : MonoBehaviour
    {
        public float drainPerSecond = 9f;
        public float activateCost = 8f;
        public float cooldown = 1.2f;
        public Action<bool> OnChanged;

        PlayerEnergy energy;
        AudioSource hum;
        /// <summary>
        /// Starts at -10 so the first press passes the cooldown check at once (0 minus -10 is 10,
        /// which is more than 1.2).
        /// </summary>
        float lastToggle = -10f;
        public bool IsActive { get; private set; }

        void Awake() { energy = GetComponent<PlayerEnergy>(); }

        void Start()
        {
            hum = AlienGame.Audio.AudioManager.CreateLoop("cloak_loop", transform, 0.25f, false);
        }

        void Update()
        {
            if (Core.GameInput.GameplayEnabled && Core.GameInput.Cloak.WasPressedThisFrame())
            {
                if (IsActive) SetActive(false);
                else if (Time.time - lastToggle > cooldown && energy.TrySpend(activateCost)) SetActive(true);
                else Audio.AudioManager.PlayUI("ui_deny", 0.5f);
            }
            if (IsActive && !energy.TrySpend(drainPerSecond * Time.deltaTime))
                SetActive(false); // energy ran dry
        }

        public void Break() { if (IsActive) SetActive(false); }

        void SetActive(bool on)
        {
            if (IsActive == on) return;
            IsActive = on;
            lastToggle = Time.time;
            AlienGame.Audio.AudioManager.Play2D(on ? "cloak_on" : "cloak_off", 0.6f, 0.03f);
            if (hum && hum.clip)
            {
                if (on) hum.Play();
                else hum.Stop();
            }
            OnChanged?.Invoke(on);
        }
    }
}
