using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace AlienGame.Core
{
    // Fallback bridge from classic UnityEngine.Input.GetKey/inputString onto the New Input System.
    // Installed on macOS players (or when -keyboard-bridge is passed); it activates once the
    // Input System is seen missing key presses (probed at runtime), or at once when forced.
    public class KeyboardBridge : MonoBehaviour
    {
        public static bool Active { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // The exact argument "-keyboard-bridge" forces the bridge on any platform and
            // activates it straight away.
            bool forced = Array.IndexOf(Environment.GetCommandLineArgs(), "-keyboard-bridge") >= 0;
            if (Application.platform != RuntimePlatform.OSXPlayer && !forced) return;

            var go = new GameObject("KeyboardBridge");
            DontDestroyOnLoad(go);
            var b = go.AddComponent<KeyboardBridge>();
            // Not forced: the component waits in Update until it sees that the Input System is
            // missing key presses.
            if (forced) b.Activate("forced by command line");
        }

        void Activate(string why)
        {
            if (active) return;
            Active = active = true;
            // A separate virtual keyboard device is added; the real keyboard device is left alone.
            virtualKeyboard = InputSystem.AddDevice<Keyboard>("BridgedKeyboard");
            Debug.Log("[KeyboardBridge] Using classic keyboard input (" + why + ")");
        }

        // Maps the legacy KeyCodes our scripts actually read to new-system Keys.
        static readonly Dictionary<KeyCode, Key> Map = BuildMap();

        Keyboard virtualKeyboard;
        bool active;
        int strikes; // consecutive key presses that the Input System did not see

        void Update()
        {
            if (!active)
            {
                // Detect silent Input System keyboard death: key pressed, no ISX event arrived.
                if (Input.anyKeyDown && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) && !Input.GetMouseButtonDown(2) && !JoystickButtonDown())
                {
                    bool isxSaw = false;
                    foreach (var d in InputSystem.devices) if (d is Keyboard kb && kb.anyKey.isPressed) { isxSaw = true; break; }
                    // Two keyboard presses in a row that no Input System keyboard saw are needed;
                    // any press it does see resets the count, so a single dropped event does not
                    // switch over.
                    strikes = isxSaw ? 0 : strikes + 1;
                    if (strikes >= 2) Activate("the Input System is not receiving key events");
                }
                if (!active) return;
            }

            // Queue full state every frame: our scripts poll IsPressed, and queued state events
            // update 'current' when the input update runs - before Update/FixedUpdate/UI.
            pressed.Clear();
            foreach (var kv in Map)
                if (Input.GetKey(kv.Key)) pressed.Add(kv.Value);
            // The full set of pressed keys is sent each frame, so released keys drop out with no
            // separate key-up event. Only keys in Map get through.
            InputSystem.QueueStateEvent(virtualKeyboard, new KeyboardState(pressed.ToArray()));

            // Forward typed characters for text entry widgets.
            foreach (char c in Input.inputString)
                if (c != '\b' && c != '\n' && c != '\r')
                    InputSystem.QueueTextEvent(virtualKeyboard, c);
        }

        void OnDestroy()
        {
            // Clearing Active lets other code see the bridge is gone once its object is destroyed.
            if (virtualKeyboard != null && virtualKeyboard.added) InputSystem.RemoveDevice(virtualKeyboard);
            Active = false;
        }

        readonly List<Key> pressed = new List<Key>(16);

        static bool JoystickButtonDown()
        {
            for (var k = KeyCode.JoystickButton0; k <= KeyCode.Joystick8Button19; k++)
                if (Input.GetKeyDown(k)) return true;
            return false;
        }

        static Dictionary<KeyCode, Key> BuildMap()
        {
            var m = new Dictionary<KeyCode, Key>();
            for (int i = 0; i < 26; i++)
                m[(KeyCode)('a' + i)] = Key.A + i;
            m[KeyCode.Alpha0] = Key.Digit0;
            for (int i = 1; i <= 9; i++) m[KeyCode.Alpha1 + (i - 1)] = Key.Digit1 + (i - 1); // legacy codes 49..57
            for (int i = 0; i < 12; i++) m[KeyCode.F1 + i] = Key.F1 + i;                     // legacy f1=282

            m[KeyCode.Space] = Key.Space;
            m[KeyCode.Return] = Key.Enter;
            m[KeyCode.KeypadEnter] = Key.NumpadEnter;
            m[KeyCode.Escape] = Key.Escape;
            m[KeyCode.Tab] = Key.Tab;
            m[KeyCode.Backspace] = Key.Backspace;
            m[KeyCode.Delete] = Key.Delete;
            m[KeyCode.LeftShift] = Key.LeftShift;
            m[KeyCode.RightShift] = Key.RightShift;
            m[KeyCode.LeftControl] = Key.LeftCtrl;
            m[KeyCode.RightControl] = Key.RightCtrl;
            m[KeyCode.LeftAlt] = Key.LeftAlt;
            m[KeyCode.RightAlt] = Key.RightAlt;
            m[KeyCode.LeftCommand] = Key.LeftCommand;
            m[KeyCode.RightCommand] = Key.RightCommand;
            m[KeyCode.UpArrow] = Key.UpArrow;
            m[KeyCode.DownArrow] = Key.DownArrow;
            m[KeyCode.LeftArrow] = Key.LeftArrow;
            m[KeyCode.RightArrow] = Key.RightArrow;
            m[KeyCode.Minus] = Key.Minus;
            m[KeyCode.Equals] = Key.Equals;
            m[KeyCode.Comma] = Key.Comma;
            m[KeyCode.Period] = Key.Period;
            m[KeyCode.Slash] = Key.Slash;
            m[KeyCode.Semicolon] = Key.Semicolon;
            m[KeyCode.Quote] = Key.Quote;
            m[KeyCode.BackQuote] = Key.Backquote;
            m[KeyCode.LeftBracket] = Key.LeftBracket;
            m[KeyCode.RightBracket] = Key.RightBracket;
            m[KeyCode.Backslash] = Key.Backslash;
            m[KeyCode.Home] = Key.Home;
            m[KeyCode.End] = Key.End;
            m[KeyCode.PageUp] = Key.PageUp;
            m[KeyCode.PageDown] = Key.PageDown;
            return m;
        }
    }
}
