// Stand-in for the Input System's low-level state structs: only the members the game calls.
namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Marks a struct that InputSystem.QueueStateEvent accepts.</summary>
    public interface IInputStateTypeInfo
    {
    }

    public enum MouseButton
    {
        Left, Right, Middle, Forward, Back,
    }

    public enum GamepadButton
    {
        DpadUp, DpadDown, DpadLeft, DpadRight, North, East, South, West,
        LeftStick, RightStick, LeftShoulder, RightShoulder, Start, Select,
        LeftTrigger = 32, RightTrigger = 33,
    }

    /// <summary>The full set of keys held down.</summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        ulong low, high;

        public KeyboardState(params Key[] pressedKeys)
        {
            low = high = 0;
            if (pressedKeys != null) foreach (var k in pressedKeys) Set(k, true);
        }

        public void Set(Key key, bool state)
        {
            int i = (int)key;
            ulong bit = 1UL << (i & 63);
            if (i < 64) low = state ? low | bit : low & ~bit;
            else high = state ? high | bit : high & ~bit;
        }

        internal bool Has(Key key)
        {
            int i = (int)key;
            return ((i < 64 ? low : high) & (1UL << (i & 63))) != 0;
        }
    }

    /// <summary>Mouse state: position is absolute; delta and scroll are this event's motion.</summary>
    public struct MouseState : IInputStateTypeInfo
    {
        /// <summary>
        /// This stub's MouseState has only position, delta, scroll and buttons. Unity's also
        /// carries fields such as pressure and clickCount.
        /// </summary>
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            ushort bit = (ushort)(1 << (int)button);
            buttons = state ? (ushort)(buttons | bit) : (ushort)(buttons & ~bit);
            return this;
        }

        internal bool Has(MouseButton b) => (buttons & (1 << (int)b)) != 0;
    }

    /// <summary>Gamepad state: sticks and triggers as values, buttons as bits.</summary>
    public struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (button == GamepadButton.LeftTrigger) { leftTrigger = value ? 1f : 0f; return this; }
            if (button == GamepadButton.RightTrigger) { rightTrigger = value ? 1f : 0f; return this; }
            uint bit = 1u << (int)button;
            buttons = value ? buttons | bit : buttons & ~bit;
            return this;
        }

        internal bool Has(GamepadButton b) => (int)b < 32 && (buttons & (1u << (int)b)) != 0;
    }
}
