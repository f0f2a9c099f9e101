// Stand-in for the Input System's devices (Keyboard, Mouse, Gamepad): only the members the game calls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp,
        Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftCommand = LeftMeta, RightCommand = RightMeta,
    }

    /// <summary>A device added to the Input System; its controls hold the state applied at frame start.</summary>
    public abstract class InputDevice : InputControl
    {
        protected InputDevice()
        {
            device = this;
        }

        public bool added { get; internal set; }
        public int deviceId { get; internal set; }

        /// <summary>Applies one queued state struct; returns false when the struct does not fit this device.</summary>
        internal abstract bool Apply(object state);

        /// <summary>Clears per-frame accumulating controls (mouse delta and scroll).</summary>
        internal virtual void BeginFrame() { }

        /// <summary>Stamp of the last add or applied event; the latest device of a type is its current one.</summary>
        internal long lastUsed;

        internal override float Actuation() => 0f;
        internal override Vector2 AsVector2() => Vector2.zero;
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputSystem.Current<Keyboard>();

        readonly KeyControl[] keys = new KeyControl[(int)Key.F12 + 1];

        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        /// <summary>Raised for each character of a queued text event.</summary>
        public event Action<char> onTextInput;

        /// <summary>Characters typed in the current input frame.</summary>
        internal readonly System.Text.StringBuilder typedThisFrame = new System.Text.StringBuilder();

        public Keyboard()
        {
            controlName = display = "Keyboard";
            // Control names: "a", "1" (also "digit1"), "leftShift", "numpadEnter", "leftMeta"/"leftCommand" ...
            foreach (string n in Enum.GetNames(typeof(Key)))
            {
                var key = (Key)Enum.Parse(typeof(Key), n);
                if (key == Key.None) continue;
                string path = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                if (keys[(int)key] == null) keys[(int)key] = Add(path, new KeyControl { keyCode = key });
                else children[path.ToLowerInvariant()] = keys[(int)key];
                children[n.ToLowerInvariant()] = keys[(int)key];
            }
            anyKey = Add("anyKey", new AnyKeyControl());
            shiftKey = Add("shift", new ButtonControl());
            ctrlKey = Add("ctrl", new ButtonControl());
            altKey = Add("alt", new ButtonControl());
        }

        public KeyControl this[Key key] => keys[(int)key];

        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];

        internal override bool Apply(object state)
        {
            if (!(state is KeyboardState ks)) return false;
            bool any = false;
            for (int k = 1; k < keys.Length; k++)
            {
                bool down = ks.Has((Key)k);
                keys[k].Set(down ? 1f : 0f);
                any |= down;
            }
            anyKey.Set(any ? 1f : 0f);
            shiftKey.Set(Mathf.Max(this[Key.LeftShift].value, this[Key.RightShift].value));
            ctrlKey.Set(Mathf.Max(this[Key.LeftCtrl].value, this[Key.RightCtrl].value));
            altKey.Set(Mathf.Max(this[Key.LeftAlt].value, this[Key.RightAlt].value));
            return true;
        }

        internal override void BeginFrame() => typedThisFrame.Clear();

        internal void Type(char c)
        {
            typedThisFrame.Append(c);
            onTextInput?.Invoke(c);
        }

    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public Vector2Control delta { get; }

        public Pointer()
        {
            position = Add("position", new Vector2Control());
            delta = Add("delta", new Vector2Control());
        }

        internal override bool Apply(object state) => false;

    }

    public class Mouse : Pointer
    {
        public static Mouse current => InputSystem.Current<Mouse>();

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        public Mouse()
        {
            controlName = display = "Mouse";
            scroll = Add("scroll", new Vector2Control());
            leftButton = Add("leftButton", new ButtonControl());
            rightButton = Add("rightButton", new ButtonControl());
            middleButton = Add("middleButton", new ButtonControl());
            forwardButton = Add("forwardButton", new ButtonControl());
            backButton = Add("backButton", new ButtonControl());
            children["press"] = leftButton;
        }

        internal ButtonControl Button(MouseButton b) =>
            b == MouseButton.Left ? leftButton : b == MouseButton.Right ? rightButton :
            b == MouseButton.Middle ? middleButton : b == MouseButton.Forward ? forwardButton : backButton;

        /// <summary>Position is set; delta and scroll add up over the frame's events.</summary>
        internal override bool Apply(object state)
        {
            if (!(state is MouseState ms)) return false;
            position.Set(ms.position);
            delta.Set(delta.ReadValue() + ms.delta);
            scroll.Set(scroll.ReadValue() + ms.scroll);
            foreach (MouseButton b in Enum.GetValues(typeof(MouseButton))) Button(b).Set(ms.Has(b) ? 1f : 0f);
            return true;
        }

        internal override void BeginFrame()
        {
            delta.Set(Vector2.zero);
            scroll.Set(Vector2.zero);
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current => InputSystem.Current<Gamepad>();

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        /// <summary>Last motor speeds set (rumble is not felt here).</summary>
        internal Vector2 motors;

        public Gamepad()
        {
            controlName = display = "Gamepad";
            buttonSouth = Add("buttonSouth", new ButtonControl());
            buttonEast = Add("buttonEast", new ButtonControl());
            buttonWest = Add("buttonWest", new ButtonControl());
            buttonNorth = Add("buttonNorth", new ButtonControl());
            leftShoulder = Add("leftShoulder", new ButtonControl());
            rightShoulder = Add("rightShoulder", new ButtonControl());
            leftTrigger = Add("leftTrigger", new ButtonControl());
            rightTrigger = Add("rightTrigger", new ButtonControl());
            startButton = Add("start", new ButtonControl());
            selectButton = Add("select", new ButtonControl());
            leftStickButton = Add("leftStickPress", new ButtonControl());
            rightStickButton = Add("rightStickPress", new ButtonControl());
            dpad = Add("dpad", new DpadControl());
            leftStick = Add("leftStick", new StickControl());
            rightStick = Add("rightStick", new StickControl());
        }

        /// <summary>
        /// Only stores the speeds, whereas Unity's Gamepad sends them to the device as a rumble
        /// command.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) => motors = new Vector2(lowFrequency, highFrequency);

        internal override bool Apply(object state)
        {
            if (!(state is GamepadState gs)) return false;
            buttonSouth.Set(gs.Has(GamepadButton.South) ? 1f : 0f);
            buttonEast.Set(gs.Has(GamepadButton.East) ? 1f : 0f);
            buttonWest.Set(gs.Has(GamepadButton.West) ? 1f : 0f);
            buttonNorth.Set(gs.Has(GamepadButton.North) ? 1f : 0f);
            leftShoulder.Set(gs.Has(GamepadButton.LeftShoulder) ? 1f : 0f);
            rightShoulder.Set(gs.Has(GamepadButton.RightShoulder) ? 1f : 0f);
            startButton.Set(gs.Has(GamepadButton.Start) ? 1f : 0f);
            selectButton.Set(gs.Has(GamepadButton.Select) ? 1f : 0f);
            leftStickButton.Set(gs.Has(GamepadButton.LeftStick) ? 1f : 0f);
            rightStickButton.Set(gs.Has(GamepadButton.RightStick) ? 1f : 0f);
            leftTrigger.Set(gs.leftTrigger);
            rightTrigger.Set(gs.rightTrigger);
            float Bit(GamepadButton b) => gs.Has(b) ? 1f : 0f;
            dpad.Set(new Vector2(Bit(GamepadButton.DpadRight) - Bit(GamepadButton.DpadLeft), Bit(GamepadButton.DpadUp) - Bit(GamepadButton.DpadDown)));
            // The stick vectors are stored as given, whereas Unity's Gamepad layout runs each
            // stick through a deadzone processor, so small deflections read as zero there.
            leftStick.Set(gs.leftStick);
            rightStick.Set(gs.rightStick);
            return true;
        }

    }
}
