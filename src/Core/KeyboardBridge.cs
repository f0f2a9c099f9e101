/*
 * Keeps keyboard bindings working when the Input System stops hearing the keyboard, by rebuilding
 * key state each frame from classic Input and feeding it to an added keyboard device. Boot runs
 * after the first scene loads and creates a persistent object with this component, but only on
 * macOS players or with the -keyboard-bridge argument. Before activation, Update compares classic
 * key presses with what Input System keyboards report, and activates after two misses in a row. A
 * forced start activates at once. Once active, every frame queues a full key state from the key
 * map plus any typed characters.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace AlienGame.Core
{
    /// <summary>Fallback: if the Input System stops receiving keyboard events,
    /// switch to classic input and feed the Input System a keyboard device from
    /// Input.GetKey, so every binding keeps working. Mouse, gamepad and clicks stay
    /// on the Input System. Runs automatically on macOS players, or anywhere when
    /// forced from the command line.</summary>
    public class KeyboardBridge : MonoBehaviour
    {
        /// <summary>
        /// Static mirror of the instance flag for other code; OnDestroy sets it back to false.
        /// </summary>
        public static bool Active { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            bool forced = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-keyboard-bridge") >= 0;
            // Returning here means no bridge object exists, so Active stays false for the whole
            // run.
            if (Application.platform != RuntimePlatform.OSXPlayer && !forced) return;
            var go = new GameObject(nameof(KeyboardBridge));
            // Kept across scene loads, so detection and the added device survive level changes.
            DontDestroyOnLoad(go);
            var bridge = go.AddComponent<KeyboardBridge>();
            if (forced) bridge.Activate("forced by command line");
        }
        private static readonly Dictionary<KeyCode, Key> Map = BuildMap();
        private readonly List<Key> pressed = new List<Key>(16);

        private Keyboard virtualKeyboard;
        private bool active;
        /// <summary>
        /// Counts consecutive key presses that no Input System keyboard saw. One seen press resets
        /// it to zero, so a single dropped event does not trigger the switch.
        /// </summary>
        private int strikes;

        private void Activate(string why)
        {
            if (active) return;
            active = Active = true;
            virtualKeyboard = InputSystem.AddDevice<Keyboard>("BridgedKeyboard");
            Debug.Log($"[KeyboardBridge] Using classic keyboard input ({why})");
        }

        private void Update()
        {
            if (!active)
            {
                // a classic key went down; check whether any Input System keyboard saw it too
                if (Input.anyKeyDown && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) && !Input.GetMouseButtonDown(2) && !JoystickButtonDown())
                {
                    // Mouse and joystick buttons also raise anyKeyDown, so they are filtered out
                    // above. Only a real key press is tested against every Input System keyboard.
                    bool seen = false;
                    foreach (var d in InputSystem.devices)
                    {
                        if (d is Keyboard kb && kb.anyKey.isPressed) { seen = true; break; }
                    }
                    strikes = seen ? 0 : strikes + 1;
                    if (strikes >= 2) Activate("the Input System is not receiving key events");
                }
                if (!active) return;
            }

            // The list is refilled each frame and sent as a complete state, so any mapped key not
            // held reads as released. Keys missing from Map never reach the device.
            pressed.Clear();
            foreach (var kv in Map)
            {
                if (Input.GetKey(kv.Key)) pressed.Add(kv.Value);
            }
            InputSystem.QueueStateEvent(virtualKeyboard, new KeyboardState(pressed.ToArray()));

            // typed characters
            string typed = Input.inputString;
            for (int i = 0; i < typed.Length; i++)
            {
                char c = typed[i];
                // Backspace, newline and carriage return are left out of text events. Backspace
                // and Return still arrive as key presses through the state queued above.
                if (c != '\b' && c != '\n' && c != '\r')
                    InputSystem.QueueTextEvent(virtualKeyboard, c);
            }
        }

        private void OnDestroy()
        {
            // Removes the device only if activation added it and it is still registered.
            if (virtualKeyboard != null && virtualKeyboard.added)
                InputSystem.RemoveDevice(virtualKeyboard);
            Active = false;
        }

        private static bool JoystickButtonDown()
        {
            // Walks every KeyCode value from the first to the last joystick button, relying on
            // those values being contiguous.
            for (var k = KeyCode.JoystickButton0; k <= KeyCode.Joystick8Button19; k++)
                if (Input.GetKeyDown(k)) return true;
            return false;
        }

        private static Dictionary<KeyCode, Key> BuildMap()
        {
            var m = new Dictionary<KeyCode, Key>();
            // Classic letter KeyCodes equal lowercase ASCII codes, and Key.A to Key.Z run in
            // order. So i = 4 maps KeyCode 'e' to Key.A + 4, which is Key.E.
            for (int i = 0; i < 26; i++) m[(KeyCode)('a' + i)] = (Key)((int)Key.A + i);
            // Set on its own because Key.Digit0 comes after Key.Digit9 in the Input System enum,
            // not before Digit1.
            m[KeyCode.Alpha0] = Key.Digit0;
            // Alpha1 to Alpha9 equal the characters '1' to '9'. For i = 3 the key is '3' and the
            // value is Key.Digit1 + 2, which is Key.Digit3.
            for (int i = 1; i <= 9; i++) m[(KeyCode)('1' + (i - 1))] = (Key)((int)Key.Digit1 + (i - 1));
            // F1 to F12 are contiguous in both enums.
            for (int i = 0; i < 12; i++) m[(KeyCode)((int)KeyCode.F1 + i)] = (Key)((int)Key.F1 + i);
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
            m[KeyCode.LeftCommand] = Key.LeftMeta;
            m[KeyCode.RightCommand] = Key.RightMeta;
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
