/*
 * Owns the player's weapon components. Init adds one component per id that is both registered and
 * owned in the save, in SlotOrder; it then builds the weapon wheel and equips the first weapon.
 * Update reads the wheel key, number keys, scroll and fire buttons each frame and routes them to
 * the current weapon, and every weapon ticks on every frame, even when input is blocked. Opening
 * the wheel cancels the current weapon, blocks look, lowers the hands and, in single player, slows
 * time to 20%. Closing it restores time and equips the wheel's pick, and OnDisable restores time
 * and look if the wheel was open.
 */
using System;
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlienGame.Weapons
{
    public class WeaponSystem : MonoBehaviour
    {
        /// <summary>
        /// This order sets the weapon list order, and with it the number keys and scroll cycle; ids
        /// with no Registry entry are skipped.
        /// </summary>
        public static readonly string[] SlotOrder =
            { "tractor", "stun", "hypno", "decoy", "emp", "shrink", "gravity", "etherwarp", "blower", "laser", "pistol" };

        private static readonly Dictionary<string, System.Type> Registry = new()
        {
            { "tractor", typeof(TractorBeam) },
            { "stun",    typeof(StunRay) },
            { "hypno",   typeof(HypnoRay) },
            { "decoy",   typeof(HologramDecoy) },
            { "emp",     typeof(EmpPulse) },
            { "shrink",  typeof(ShrinkRay) },
            { "gravity", typeof(GravityWell) },
            { "etherwarp", typeof(Etherwarp) },
            { "blower",  typeof(LeafBlower) },
            { "laser",   typeof(LaserGun) },
            { "pistol",  typeof(EarthlingPistol) },
        };

        public static bool IsImplemented(string id) => Registry.ContainsKey(id);

        public readonly List<WeaponBase> Weapons = new();
        public WeaponBase Current { get; private set; }
        public bool WheelOpen { get; private set; }
        public static bool DebugForceWheel;

        PlayerController pc;
        FirstPersonHands hands;
        WeaponWheelUI wheel;
        float savedFixedDelta;

        public event Action<WeaponBase> OnEquipped;
        public event Action<bool> OnWheelToggled;

        public void Init(PlayerController controller, Camera cam, FirstPersonHands h)
        {
            pc = controller;
            hands = h;
            // Without a GameManager a new save is used, so only the weapons a fresh save owns are
            // added.
            var save = GameManager.Instance ? GameManager.Instance.Save : SaveSystem.CreateNew();
            foreach (var id in SlotOrder)
            {
                if (!Registry.TryGetValue(id, out var t)) continue;
                if (!save.HasWeapon(id)) continue;
                var w = (WeaponBase)gameObject.AddComponent(t);
                w.Init(controller, cam, h);
                Weapons.Add(w);
            }
            wheel = new GameObject("WeaponWheel").AddComponent<WeaponWheelUI>();
            wheel.transform.SetParent(transform, false);
            wheel.Init(this);
            if (Weapons.Count > 0) Equip(Weapons[0]);
            // Baseline that the wheel's slow motion scales and later restores.
            savedFixedDelta = Time.fixedDeltaTime;
        }

        public bool Has(string id) => Weapons.Exists(w => w.Id == id);
        public WeaponBase Get(string id) => Weapons.Find(w => w.Id == id);

        public void Equip(WeaponBase w)
        {
            // Null or re-equipping the current weapon does nothing, so OnEquip and OnUnequip never
            // run for the same weapon twice in a row.
            if (w == null || w == Current) return;
            if (Current) Current.OnUnequip();
            Current = w;
            Current.OnEquip();
            Audio.AudioManager.Play2D("equip", 0.5f, 0.03f);
            hands.AddRecoil(new Vector3(0, -0.04f, 0), -0.5f);
            OnEquipped?.Invoke(w);
        }

        public void CancelCurrent()
        {
            if (Current) Current.Cancel();
        }

        void Update()
        {
            float dt = Time.deltaTime;

            bool focused = GameInput.GameplayEnabled && InputFocus.PlayerHasFocus;
            bool prevWheel = WheelOpen;
            // The wheel key only counts with more than one weapon; DebugForceWheel opens it
            // regardless of focus.
            bool wheelKey = focused && (GameInput.Wheel.IsPressed() && Weapons.Count > 1);
            bool wheelOpen = wheelKey || DebugForceWheel;
            if (wheelOpen != WheelOpen) SetWheel(wheelOpen);

            // While unfocused or with the wheel open, weapons still tick without input, so
            // time-based work such as beam drain keeps running.
            if (!focused || WheelOpen)
            {
                foreach (var w in Weapons) w.Tick(dt);
                return;
            }

            var keyboard = Keyboard.current;
            if (keyboard != null)
                for (int i = 0; i < Mathf.Min(Weapons.Count, 9); i++)
                    if (keyboard[Key.Digit1 + i].wasPressedThisFrame) Equip(Weapons[i]);

            float scroll = GameInput.Scroll.ReadValue<float>();
            if (Mathf.Abs(scroll) > 0.01f && Current)
            {
                // While the tractor beam carries something, scroll changes hold distance instead
                // of switching weapons.
                if (Current is TractorBeam tb && tb.IsCarrying)
                    Current.Scroll(scroll);
                else if (Weapons.Count > 1)
                {
                    int i = Weapons.IndexOf(Current);
                    // Scroll down moves to the next weapon and up to the previous, wrapping. With
                    // 3 weapons at index 0, scrolling up gives (0 − 1 + 3) % 3 = 2.
                    i = (i + (scroll < 0 ? 1 : -1) + Weapons.Count) % Weapons.Count;
                    Equip(Weapons[i]);
                }
            }

            if (Current)
            {
                // Press, hold, release and alt fire can all reach the weapon within one frame, in
                // this order.
                if (GameInput.Fire.WasPressedThisFrame()) Current.FireDown();
                if (GameInput.Fire.IsPressed()) Current.FireHeld(dt);
                if (GameInput.Fire.WasReleasedThisFrame()) Current.FireUp();
                if (GameInput.AltFire.WasPressedThisFrame()) Current.AltFireDown();
            }

            foreach (var w in Weapons) w.Tick(dt);
        }

        void SetWheel(bool open)
        {
            WheelOpen = open;
            pc.BlockLook = open;
            hands.SetLowered(open);
            if (open)
            {
                // Cancelling drops anything the tractor beam holds before the wheel takes over.
                CancelCurrent();
                if (!Net.Net.IsMultiplayer)
                {
                    Time.timeScale = 0.2f;
                    // Scaling fixedDeltaTime with timeScale keeps the number of physics steps per
                    // real second unchanged: 0.2 game seconds per real second divided by 0.2 × the
                    // base step.
                    Time.fixedDeltaTime = savedFixedDelta * 0.2f;
                }
                Audio.AudioManager.PlayUI("wheel_open", 0.5f);
                wheel.Open();
            }
            else
            {
                // Restored even in multiplayer, where the values were never changed, which leaves
                // them at their baseline.
                Time.timeScale = 1f;
                Time.fixedDeltaTime = savedFixedDelta;
                var pick = wheel.Close();
                if (pick != null) Equip(pick);
            }
            OnWheelToggled?.Invoke(open);
        }

        void OnDisable()
        {
            // Only time and look are restored here; the wheel is neither closed nor asked for a
            // pick.
            if (WheelOpen)
            {
                Time.timeScale = 1f;
                Time.fixedDeltaTime = savedFixedDelta;
                WheelOpen = false;
                if (pc) pc.BlockLook = false;
            }
        }
    }
}
