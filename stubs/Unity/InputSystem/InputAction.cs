// Stand-in for the Input System's InputAction with bindings and composites: only the members the game calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value, Button, PassThrough,
    }

    /// <summary>
    /// An action read from its bindings over every added device that matches them. Binding paths:
    /// "&lt;Keyboard&gt;/w", "&lt;Mouse&gt;/delta", "&lt;Gamepad&gt;/leftStick", "&lt;Gamepad&gt;/dpad/up", "*/{Submit}" ...;
    /// composites "2DVector"/"Dpad" (Up, Down, Left, Right), "1DAxis" (Negative, Positive),
    /// "ButtonWithOneModifier"/"OneModifier" (Modifier, Button/Binding); processors invert,
    /// invertVector2, scale, scaleVector2, normalizeVector2. Edges are taken at the start of each frame.
    /// </summary>
    public class InputAction
    {
        static readonly List<InputAction> enabledActions = new List<InputAction>();

        internal class Binding
        {
            public string path, composite, processors;
            public readonly List<KeyValuePair<string, string>> parts = new List<KeyValuePair<string, string>>();
        }

        struct Reading
        {
            public Vector2 vector;
            public float value, actuation;
            public InputControl control;
            public bool tapped;
        }

        internal readonly List<Binding> bindingList = new List<Binding>();
        readonly string actionProcessors;
        bool wasActuated;
        int pressedFrame = -1, releasedFrame = -1;

        /// <summary>
        /// The interactions and expectedControlType arguments are ignored in this stub. Unity
        /// applies an action's interactions, such as hold or tap, to decide when it counts as
        /// pressed.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            actionProcessors = processors;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            wasActuated = Evaluate().actuation >= ButtonControl.PressPoint;
            enabledActions.Add(this);
        }

        /// <summary>
        /// Only the path and processors are kept here, and the interactions and groups arguments
        /// are ignored, unlike Unity, which applies them. The returned BindingSyntax is empty,
        /// whereas Unity's can go on to modify the binding it names.
        /// </summary>
        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            var b = new Binding { path = path, processors = processors };
            bindingList.Add(b);
            return new BindingSyntax();
        }

        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            int paren = composite.IndexOf('(');
            // Parameters in parentheses after the composite name are dropped here, so a
            // composite's settings, such as its mode, have no effect, unlike in Unity.
            var b = new Binding { composite = (paren >= 0 ? composite.Substring(0, paren) : composite).Trim(), processors = processors };
            bindingList.Add(b);
            return new CompositeSyntax(b);
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            var r = Evaluate();
            // In this stub, any type other than Vector2, float or bool reads as default. Unity
            // throws when TValue does not match the value type of the bound control.
            object v = typeof(TValue) == typeof(Vector2) ? r.vector
                : typeof(TValue) == typeof(float) ? r.value
                : typeof(TValue) == typeof(bool) ? r.actuation >= ButtonControl.PressPoint
                : (object)default(TValue);
            return (TValue)v;
        }

        public bool IsPressed() => enabled && Evaluate().actuation >= ButtonControl.PressPoint;
        public bool WasPressedThisFrame() => enabled && pressedFrame == InputSystem.frame;
        public bool WasReleasedThisFrame() => enabled && releasedFrame == InputSystem.frame;

        /// <summary>Takes every enabled action's press and release edges for the new frame.</summary>
        internal static void EngineUpdateAll()
        {
            foreach (var a in enabledActions.ToArray()) a.UpdateEdges();
        }

        /// <summary>Clears every enabled action's state; they stay enabled, as the game's static actions outlive a reset.</summary>
        internal static void EngineResetAll()
        {
            foreach (var a in enabledActions) { a.wasActuated = false; a.pressedFrame = a.releasedFrame = -1; }
        }

        void UpdateEdges()
        {
            var r = Evaluate();
            bool now = r.actuation >= ButtonControl.PressPoint;
            if (!wasActuated && now) pressedFrame = InputSystem.frame;
            if (wasActuated && !now) releasedFrame = InputSystem.frame;
            if (!wasActuated && !now && r.tapped) pressedFrame = releasedFrame = InputSystem.frame;
            wasActuated = now;
        }

        Reading Evaluate()
        {
            var best = new Reading();
            foreach (var b in bindingList)
            {
                var r = b.composite == null ? ReadPath(b.path) : ReadComposite(b);
                r = Process(Process(r, b.processors), actionProcessors);
                best.tapped |= r.tapped;
                if (r.actuation > best.actuation) { bool t = best.tapped; best = r; best.tapped = t; }
            }
            return best;
        }

        static Reading ReadPath(string path)
        {
            var best = new Reading();
            foreach (var c in Resolve(path))
            {
                float act = c.Actuation();
                best.tapped |= c is ButtonControl bc && bc.wasPressedThisFrame;
                if (act > best.actuation || best.control == null)
                {
                    bool t = best.tapped;
                    best = new Reading { vector = c.AsVector2(), value = c.AsFloat(), actuation = act, control = c, tapped = t };
                }
            }
            return best;
        }

        static Reading ReadComposite(Binding b)
        {
            var parts = new Dictionary<string, Reading>(StringComparer.OrdinalIgnoreCase);
            bool tapped = false;
            InputControl control = null;
            foreach (var p in b.parts)
            {
                var r = ReadPath(p.Value);
                tapped |= r.tapped;
                if (!parts.TryGetValue(p.Key, out var have) || r.actuation > have.actuation) parts[p.Key] = r;
                if (r.actuation > 0 && control == null) control = r.control;
            }
            float Part(string n) => parts.TryGetValue(n, out var r) ? r.actuation : 0f;
            var result = new Reading { control = control, tapped = tapped };
            switch (b.composite.ToLowerInvariant())
            {
                case "2dvector":
                case "dpad":
                    var v = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
                    if (v.sqrMagnitude > 1f) v = v.normalized;
                    result.vector = v;
                    result.value = result.actuation = v.magnitude;
                    break;
                case "1daxis":
                case "axis":
                    result.value = Part("positive") - Part("negative");
                    result.vector = new Vector2(result.value, 0f);
                    result.actuation = Mathf.Abs(result.value);
                    break;
                default:
                    if (Part("modifier") < ButtonControl.PressPoint) return new Reading();
                    string main = parts.ContainsKey("button") ? "button" : "binding";
                    if (parts.TryGetValue(main, out var m)) { m.tapped = tapped; return m; }
                    break;
            }
            return result;
        }

        static Reading Process(Reading r, string processors)
        {
            if (string.IsNullOrEmpty(processors)) return r;
            foreach (var raw in processors.Split(';'))
            {
                string p = raw.Trim();
                int paren = p.IndexOf('(');
                string pname = (paren >= 0 ? p.Substring(0, paren) : p).Trim().ToLowerInvariant();
                var args = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                if (paren >= 0)
                    foreach (var kv in p.Substring(paren + 1).TrimEnd(')').Split(','))
                    {
                        var pair = kv.Split('=');
                        if (pair.Length != 2) continue;
                        string val = pair[1].Trim();
                        args[pair[0].Trim()] = val == "true" ? 1f : val == "false" ? 0f
                            : float.Parse(val, CultureInfo.InvariantCulture);
                    }
                float Arg(string n, float d) => args.TryGetValue(n, out var f) ? f : d;
                switch (pname)
                {
                    case "invert": r.value = -r.value; r.vector = -r.vector; break;
                    case "invertvector2":
                        r.vector = new Vector2(Arg("invertX", 1f) != 0 ? -r.vector.x : r.vector.x, Arg("invertY", 1f) != 0 ? -r.vector.y : r.vector.y);
                        break;
                    case "scale": r.value *= Arg("factor", 1f); r.vector *= Arg("factor", 1f); break;
                    case "scalevector2": r.vector = new Vector2(r.vector.x * Arg("x", 1f), r.vector.y * Arg("y", 1f)); break;
                    case "normalizevector2": r.vector = r.vector.normalized; break;
                }
            }
            return r;
        }

        /// <summary>Controls of every added device that a binding path names.</summary>
        internal static IEnumerable<InputControl> Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) yield break;
            int slash = path.IndexOf('/');
            if (slash < 0) yield break;
            string layout = path.Substring(0, slash).Trim('<', '>').ToLowerInvariant();
            string rest = path.Substring(slash + 1);
            foreach (var d in InputSystem.All)
            {
                bool match = layout == "*" || (layout == "keyboard" && d is Keyboard) || (layout == "mouse" && d is Mouse)
                    || (layout == "pointer" && d is Pointer) || ((layout == "gamepad" || layout == "xinputcontroller") && d is Gamepad);
                if (!match) continue;
                var c = rest.StartsWith("{") ? Usage(d, rest.Trim('{', '}').ToLowerInvariant()) : d.Child(rest);
                if (c != null) yield return c;
            }
        }

        static InputControl Usage(InputDevice d, string usage) =>
            usage == "submit" ? (d is Keyboard k ? k.enterKey : d is Gamepad g ? g.buttonSouth : null)
            : usage == "cancel" ? (d is Keyboard k2 ? k2.escapeKey : d is Gamepad g2 ? g2.buttonEast : (InputControl)null)
            : null;

        public struct BindingSyntax
        {
        }

        public struct CompositeSyntax
        {
            readonly Binding binding;

            internal CompositeSyntax(Binding b)
            {
                binding = b;
            }

            /// <summary>
            /// The groups and processors arguments are ignored in this stub. Unity applies a part's
            /// processors to that part's value.
            /// </summary>
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                this.binding.parts.Add(new KeyValuePair<string, string>(name, binding));
                return this;
            }
        }
    }
}
