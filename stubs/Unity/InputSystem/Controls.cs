// Stand-in for the Input System's controls: only the members the game calls.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A named part of a device; children are found by lower-case path ("leftStick/x").</summary>
    public abstract class InputControl
    {
        internal readonly Dictionary<string, InputControl> children = new Dictionary<string, InputControl>();
        internal string controlName;
        internal string display;

        public InputDevice device { get; internal set; }
        public string name => controlName;
        public virtual string displayName => display ?? controlName;

        internal T Add<T>(string childName, T control) where T : InputControl
        {
            control.controlName = childName;
            control.Adopt(device);
            children[childName.ToLowerInvariant()] = control;
            foreach (var kv in control.children) children[childName.ToLowerInvariant() + "/" + kv.Key] = kv.Value;
            return control;
        }

        internal InputControl Child(string path) => children.TryGetValue(path.ToLowerInvariant(), out var c) ? c : null;

        /// <summary>Strength of the control's current value (absolute value or vector length).</summary>
        internal abstract float Actuation();
        internal abstract Vector2 AsVector2();
        internal virtual float AsFloat() => Actuation();

        /// <summary>Sets all child controls' device once the device is built.</summary>
        internal void Adopt(InputDevice d)
        {
            device = d;
            foreach (var c in children.Values) c.device = d;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;

        /// <summary>
        /// Returns the stored value unchanged, whereas Unity's AxisControl applies its clamp,
        /// normalize, scale and invert settings and any processors when it reads.
        /// </summary>
        public override float ReadValue() => value;
        internal override float Actuation() => Mathf.Abs(value);
        internal override Vector2 AsVector2() => new Vector2(value, 0f);
        internal override float AsFloat() => value;

        internal virtual void Set(float v) => value = v;
    }

    /// <summary>A button: pressed at or above 0.5; a press and a release are stamped with the input frame they happened in.</summary>
    public class ButtonControl : AxisControl
    {
        /// <summary>
        /// Fixed in this stub, whereas Unity's ButtonControl uses its own pressPoint or, when that
        /// is unset, InputSettings.defaultButtonPressPoint, which a project can change.
        /// </summary>
        internal const float PressPoint = 0.5f;
        int pressedFrame = -1, releasedFrame = -1;

        public bool isPressed => value >= PressPoint;
        public bool wasPressedThisFrame => pressedFrame == InputSystem.frame;
        public bool wasReleasedThisFrame => releasedFrame == InputSystem.frame;

        internal override void Set(float v)
        {
            bool was = isPressed;
            value = v;
            if (!was && isPressed) pressedFrame = InputSystem.frame;
            if (was && !isPressed) releasedFrame = InputSystem.frame;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Pressed while any key of its keyboard is down.</summary>
    public class AnyKeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; protected set; }
        public AxisControl y { get; protected set; }

        public Vector2Control()
        {
            x = Add("x", new AxisControl());
            y = Add("y", new AxisControl());
        }

        public override Vector2 ReadValue() => new Vector2(x.value, y.value);
        internal override float Actuation() => ReadValue().magnitude;
        internal override Vector2 AsVector2() => ReadValue();

        internal virtual void Set(Vector2 v)
        {
            x.Set(v.x);
            y.Set(v.y);
        }
    }

    /// <summary>A two-axis control with up/down/left/right half-axes as buttons.</summary>
    public class DirectionalControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public DirectionalControl()
        {
            up = Add("up", new ButtonControl());
            down = Add("down", new ButtonControl());
            left = Add("left", new ButtonControl());
            right = Add("right", new ButtonControl());
        }

        internal override void Set(Vector2 v)
        {
            base.Set(v);
            up.Set(Mathf.Max(0f, v.y));
            down.Set(Mathf.Max(0f, -v.y));
            left.Set(Mathf.Max(0f, -v.x));
            right.Set(Mathf.Max(0f, v.x));
        }
    }

    public class StickControl : DirectionalControl
    {
    }

    public class DpadControl : DirectionalControl
    {
    }
}
