// Stand-in for Unity's legacy Input and KeyCode: only the members the game calls.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44,
        Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End,
        PageUp, PageDown, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        JoystickButton0 = 330, Joystick8Button19 = 509,
    }

    /// <summary>
    /// Legacy input, read from the same device state as the Input System: the first keyboard and
    /// mouse added (the desktop's own, which the host drives).
    /// </summary>
    public static class Input
    {
        static Keyboard Keys
        {
            get { foreach (var d in InputSystem.InputSystem.All) if (d is Keyboard k) return k; return null; }
        }

        static Mouse Pointer
        {
            get { foreach (var d in InputSystem.InputSystem.All) if (d is Mouse m) return m; return null; }
        }

        public static bool GetKey(KeyCode key) => Control(key)?.isPressed ?? false;

        public static bool GetKeyDown(KeyCode key) => Control(key)?.wasPressedThisFrame ?? false;

        public static bool GetMouseButtonDown(int button) => MouseButton(button)?.wasPressedThisFrame ?? false;

        public static bool anyKeyDown
        {
            get
            {
                var m = Pointer;
                return (Keys?.anyKey.wasPressedThisFrame ?? false)
                    || (m != null && (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame || m.middleButton.wasPressedThisFrame));
            }
        }

        /// <summary>Characters typed this frame.</summary>
        public static string inputString => Keys?.typedThisFrame.ToString() ?? "";

        static InputSystem.Controls.ButtonControl MouseButton(int button)
        {
            var m = Pointer;
            return m == null ? null : button == 0 ? m.leftButton : button == 1 ? m.rightButton : button == 2 ? m.middleButton : null;
        }

        static InputSystem.Controls.ButtonControl Control(KeyCode code)
        {
            var kb = Keys;
            if (kb == null) return null;
            Key k = Key.None;
            if (code >= KeyCode.A && code <= KeyCode.Z) k = Key.A + (code - KeyCode.A);
            else if (code == KeyCode.Alpha0) k = Key.Digit0;
            else if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9) k = Key.Digit1 + (code - KeyCode.Alpha1);
            else if (code >= KeyCode.F1 && code <= KeyCode.F12) k = Key.F1 + (code - KeyCode.F1);
            else
                switch (code)
                {
                    case KeyCode.Backspace: k = Key.Backspace; break;
                    case KeyCode.Tab: k = Key.Tab; break;
                    case KeyCode.Return: k = Key.Enter; break;
                    case KeyCode.Escape: k = Key.Escape; break;
                    case KeyCode.Space: k = Key.Space; break;
                    case KeyCode.Quote: k = Key.Quote; break;
                    case KeyCode.Comma: k = Key.Comma; break;
                    case KeyCode.Minus: k = Key.Minus; break;
                    case KeyCode.Period: k = Key.Period; break;
                    case KeyCode.Slash: k = Key.Slash; break;
                    case KeyCode.Semicolon: k = Key.Semicolon; break;
                    case KeyCode.Equals: k = Key.Equals; break;
                    case KeyCode.LeftBracket: k = Key.LeftBracket; break;
                    case KeyCode.Backslash: k = Key.Backslash; break;
                    case KeyCode.RightBracket: k = Key.RightBracket; break;
                    case KeyCode.BackQuote: k = Key.Backquote; break;
                    case KeyCode.Delete: k = Key.Delete; break;
                    case KeyCode.KeypadEnter: k = Key.NumpadEnter; break;
                    case KeyCode.UpArrow: k = Key.UpArrow; break;
                    case KeyCode.DownArrow: k = Key.DownArrow; break;
                    case KeyCode.RightArrow: k = Key.RightArrow; break;
                    case KeyCode.LeftArrow: k = Key.LeftArrow; break;
                    case KeyCode.Home: k = Key.Home; break;
                    case KeyCode.End: k = Key.End; break;
                    case KeyCode.PageUp: k = Key.PageUp; break;
                    case KeyCode.PageDown: k = Key.PageDown; break;
                    case KeyCode.RightShift: k = Key.RightShift; break;
                    case KeyCode.LeftShift: k = Key.LeftShift; break;
                    case KeyCode.RightControl: k = Key.RightCtrl; break;
                    case KeyCode.LeftControl: k = Key.LeftCtrl; break;
                    case KeyCode.RightAlt: k = Key.RightAlt; break;
                    case KeyCode.LeftAlt: k = Key.LeftAlt; break;
                    case KeyCode.RightCommand: k = Key.RightMeta; break;
                    case KeyCode.LeftCommand: k = Key.LeftMeta; break;
                }
            // Codes with no case above, such as Insert or the joystick buttons, get no control
            // here, so GetKey and GetKeyDown return false for them, while Unity's legacy Input
            // reports those keys and buttons.
            return k == Key.None ? null : kb[k];
        }
    }
}
