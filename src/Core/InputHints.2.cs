/*
 * Decides whether the HUD shows gamepad or keyboard-and-mouse prompts by timestamping the last
 * meaningful input from each and comparing the two. Tick has to be called every frame. It reads
 * the current gamepad, keyboard and mouse, updates the timestamps, and raises DeviceChanged only
 * when the winning device flips. Label, Glyph and PadColor then turn a HintAction into text or a
 * colour for whichever device currently wins.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlienGame.Core
{
    // Tracks which device was touched last and hands the HUD the right label for the
    // current device.
    public static class InputHints
    {
        /// <summary>
        /// Stays false until a gamepad input is newer than the last keyboard or mouse input.
        /// </summary>
        public static bool UsingGamepad { get; private set; }
        public static event Action<bool> DeviceChanged;

        /// <summary>
        /// The stamps use real time, so a zero timeScale does not freeze switching. Both start at
        /// 0, so keyboard wins until a pad is touched.
        /// </summary>
        static double lastPadInput, lastKbmInput;

        public static void Tick()
        {
            var pad = Gamepad.current;
            if (pad != null)
            {
                // The thresholds act as dead zones: stick magnitude above 0.3 (0.09 squared) and
                // triggers past 0.3. This keeps a drifting stick or resting trigger from claiming
                // the device.
                bool padActive = pad.leftStick.ReadValue().sqrMagnitude > 0.09f ||
                                 pad.rightStick.ReadValue().sqrMagnitude > 0.09f ||
                                 pad.buttonSouth.isPressed || pad.buttonEast.isPressed ||
                                 pad.buttonWest.isPressed || pad.buttonNorth.isPressed ||
                                 pad.dpad.ReadValue().sqrMagnitude > 0.1f ||
                                 pad.leftTrigger.ReadValue() > 0.3f ||
                                 pad.rightTrigger.ReadValue() > 0.3f ||
                                 pad.leftShoulder.isPressed || pad.rightShoulder.isPressed ||
                                 pad.startButton.isPressed;
                if (padActive) lastPadInput = Time.realtimeSinceStartupAsDouble;
            }

            var kb = Keyboard.current;
            var mouse = Mouse.current;
            // Mouse movement counts only above 2 units per frame (4 squared), so a slight nudge
            // does not switch the prompts back.
            if ((kb != null && kb.anyKey.isPressed) ||
                (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 4f ||
                                   mouse.leftButton.isPressed || mouse.rightButton.isPressed)))
                lastKbmInput = Time.realtimeSinceStartupAsDouble;

            // A tie keeps keyboard prompts, including the case where neither device has been
            // touched.
            bool pad2 = lastPadInput > lastKbmInput;
            if (pad2 != UsingGamepad)
            {
                UsingGamepad = pad2;
                DeviceChanged?.Invoke(pad2);
            }
        }

        public static string Label(HintAction a) => UsingGamepad ? PadLabel(a) : KbmLabel(a);

        // Short rich-text glyph for prompts.
        public static string Glyph(HintAction a)
        {
            // Keyboard glyphs all share one colour inside square brackets. Pad glyphs use round
            // brackets and a colour per face button.
            if (!UsingGamepad) return "<color=#7CFF8A>[" + KbmLabel(a) + "]</color>";
            string s = PadLabel(a);
            // Any label other than the four face buttons, such as RT or L-STICK, gets the neutral
            // tint.
            string col = s == "A" ? "#5BD35B" : s == "B" ? "#FF5B5B" : s == "X" ? "#5B9BFF" : s == "Y" ? "#FFD84A" : "#E0E0FF";
            return "<color=" + col + ">(" + s + ")</color>";
        }

        // Colour to use for a prompt action when rendering it as a glyph.
        public static Color PadColor(HintAction a)
        {
            // The face-button colours closely match the hex values Glyph uses for the same label,
            // so text and coloured prompts agree.
            switch (PadLabel(a))
            {
                case "A": return new Color(0.36f, 0.83f, 0.36f);
                case "B": return new Color(1f, 0.36f, 0.36f);
                case "X": return new Color(0.36f, 0.6f, 1f);
                case "Y": return new Color(1f, 0.85f, 0.29f);
                default: return new Color(0.85f, 0.85f, 1f);
            }
        }

        /// <summary>
        /// Any action without a case returns "?". A new HintAction therefore shows a question mark
        /// until it is mapped both here and in PadLabel.
        /// </summary>
        static string KbmLabel(HintAction a)
        {
            switch (a)
            {
                // Some keys serve two actions: E for Interact and TabNext, and ESC for Pause and
                // Back. The label alone does not say which is meant.
                case HintAction.Interact: return "E";
                case HintAction.Fire: return "LMB";
                case HintAction.AltFire: return "RMB";
                case HintAction.Wheel: return "TAB";
                case HintAction.Cloak: return "F";
                case HintAction.Crouch: return "CTRL";
                case HintAction.Jump: return "SPACE";
                case HintAction.Sprint: return "SHIFT";
                case HintAction.Pause: return "ESC";
                case HintAction.Back: return "ESC";
                case HintAction.Confirm: return "ENTER";
                case HintAction.Move: return "WASD";
                case HintAction.Look: return "MOUSE";
                case HintAction.TabPrev: return "Q";
                case HintAction.TabNext: return "E";
                case HintAction.Scroll: return "WHEEL";
                case HintAction.View: return "V";
            }
            return "?";
        }

        static string PadLabel(HintAction a)
        {
            switch (a)
            {
                case HintAction.Interact: return "X";
                case HintAction.Fire: return "RT";
                case HintAction.AltFire: return "LT";
                case HintAction.Wheel: return "RB";
                case HintAction.Cloak: return "Y";
                // Some buttons serve two actions: B for Crouch and Back, A for Jump and Confirm,
                // and RB for Wheel and TabNext. Their glyph colour follows the shared button.
                case HintAction.Crouch: return "B";
                case HintAction.Jump: return "A";
                case HintAction.Sprint: return "L3";
                case HintAction.Pause: return "MENU";
                case HintAction.Back: return "B";
                case HintAction.Confirm: return "A";
                case HintAction.Move: return "L-STICK";
                case HintAction.Look: return "R-STICK";
                case HintAction.TabPrev: return "LB";
                case HintAction.TabNext: return "RB";
                case HintAction.Scroll: return "R-STICK";
                case HintAction.View: return "VIEW";
            }
            return "?";
        }
    }
}
