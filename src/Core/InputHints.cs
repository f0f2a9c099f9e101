/*
 * Decides whether the player is on a gamepad or on keyboard and mouse, and turns abstract actions
 * into button labels for that device. Tick stamps the real time of the latest significant input
 * from each device family, and the newer stamp wins. UsingGamepad and DeviceChanged only change
 * when Tick runs. Label, Glyph and PadColor all look the action up in the per-device label tables,
 * so editing one table changes every hint that reads it.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlienGame.Core
{
    /// <summary>
    /// Abstract actions that UI asks labels for. Several share a physical button on one device, so
    /// the labels alone do not tell actions apart.
    /// </summary>
    public enum HintAction
    {
        Interact, Fire, AltFire, Wheel, Cloak, Crouch, Jump, Sprint, Pause, Back, Confirm,
        Move, Look, TabPrev, TabNext, Scroll, View
    }

    /// <summary>Tracks whether the player last used a gamepad or keyboard and mouse.
    /// Button labels everywhere read from one place so the wording stays consistent.</summary>
    public static class InputHints
    {
        public static bool UsingGamepad { get; private set; }
        /// <summary>
        /// Raised only when the winning device flips, with true meaning gamepad, so listeners can
        /// redraw hints without polling.
        /// </summary>
        public static event Action<bool> DeviceChanged;

        /// <summary>
        /// Real-time stamps ignore time scale, so a paused game still detects device changes. Both
        /// start at zero, so keyboard and mouse is assumed until gamepad input arrives.
        /// </summary>
        private static double lastPadInput;
        private static double lastKbmInput;

        public static void Tick()
        {
            var gp = Gamepad.current;
            // Stick checks compare squared magnitude, so 0.09 means a deflection above 0.3; this
            // dead zone keeps a resting or drifting stick from claiming the gamepad.
            if (gp != null && (gp.leftStick.ReadValue().sqrMagnitude > 0.09f
                || gp.rightStick.ReadValue().sqrMagnitude > 0.09f
                || gp.buttonSouth.isPressed || gp.buttonEast.isPressed
                || gp.buttonWest.isPressed || gp.buttonNorth.isPressed
                || gp.dpad.ReadValue().sqrMagnitude > 0.1f
                || gp.leftTrigger.ReadValue() > 0.3f || gp.rightTrigger.ReadValue() > 0.3f
                || gp.leftShoulder.isPressed || gp.rightShoulder.isPressed
                || gp.startButton.isPressed))
            {
                lastPadInput = Time.realtimeSinceStartupAsDouble;
            }

            var kb = Keyboard.current;
            var mouse = Mouse.current;
            // Mouse delta must exceed 4 squared, meaning movement of more than 2 units in a frame;
            // smaller jitter does not switch back to keyboard and mouse.
            if ((kb != null && kb.anyKey.isPressed)
                || (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 4 || mouse.leftButton.isPressed || mouse.rightButton.isPressed)))
            {
                lastKbmInput = Time.realtimeSinceStartupAsDouble;
            }

            // The comparison is strict: if both families give input in the same Tick, they get the
            // same stamp and keyboard and mouse wins.
            bool now = lastPadInput > lastKbmInput;
            if (now != UsingGamepad)
            {
                UsingGamepad = now;
                DeviceChanged?.Invoke(now);
            }
        }

        public static string Label(HintAction a) => UsingGamepad ? PadLabel(a) : KbmLabel(a);

        public static string Glyph(HintAction a)
        {
            // Returns rich-text tags. Keyboard labels sit in square brackets in one fixed color.
            // Gamepad labels sit in round brackets, colored by face-button letter, and other
            // gamepad labels get a neutral color. For example, Jump on a gamepad gives (A) in the
            // A color.
            if (!UsingGamepad) return $"<color=#7CFF8A>[{KbmLabel(a)}]</color>";
            string p = PadLabel(a);
            string c = p == "A" ? "#5BD35B" : p == "B" ? "#FF5B5B" : p == "X" ? "#5B9BFF" : p == "Y" ? "#FFD84A" : "#E0E0FF";
            return $"<color={c}>({p})</color>";
        }

        public static Color PadColor(HintAction a)
        {
            // Color counterpart of Glyph's gamepad colors for non-text UI. It ignores UsingGamepad
            // and always reads the gamepad table.
            return PadLabel(a) switch
            {
                "A" => new Color(0.36f, 0.83f, 0.36f),
                "B" => new Color(1f, 0.36f, 0.36f),
                "X" => new Color(0.36f, 0.6f, 1f),
                "Y" => new Color(1f, 0.85f, 0.29f),
                _ => new Color(0.85f, 0.85f, 1f)
            };
        }

        private static string KbmLabel(HintAction a)
        {
            // Interact and TabNext both map to E, and Pause and Back both map to ESC. Values
            // outside the enum fall through to ?.
            switch (a)
            {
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

        private static string PadLabel(HintAction a)
        {
            // Buttons shared here: Crouch and Back on B, Jump and Confirm on A, Wheel and TabNext
            // on RB, and Look and Scroll on R-STICK.
            switch (a)
            {
                case HintAction.Interact: return "X";
                case HintAction.Fire: return "RT";
                case HintAction.AltFire: return "LT";
                case HintAction.Wheel: return "RB";
                case HintAction.Cloak: return "Y";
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
