using UnityEngine;
using UnityEngine.InputSystem;

namespace AlienGame.Core
{
    /// <summary>
    /// The game's input actions, each bound to keyboard and mouse and to a gamepad. The keys are
    /// the ones InputHints shows the player. InputFocus decides whether gameplay may read them:
    /// GameplayEnabled is false while any screen holds focus, and callers check it before acting.
    /// </summary>
    public static class GameInput
    {
        public static InputAction Move { get; private set; }
        public static InputAction Look { get; private set; }
        public static InputAction Jump { get; private set; }
        public static InputAction Sprint { get; private set; }
        public static InputAction Crouch { get; private set; }
        public static InputAction Fire { get; private set; }
        public static InputAction AltFire { get; private set; }
        public static InputAction Interact { get; private set; }
        public static InputAction Cloak { get; private set; }
        public static InputAction Wheel { get; private set; }
        public static InputAction Scroll { get; private set; }
        public static InputAction Pause { get; private set; }
        public static InputAction ToggleView { get; private set; }
        public static InputAction UICancel { get; private set; }
        public static InputAction UISubmit { get; private set; }
        public static InputAction UINavigate { get; private set; }

        /// <summary>True while nothing holds input focus, so the player may move, look and use gadgets.</summary>
        public static bool GameplayEnabled { get; private set; } = true;

        /// <summary>
        /// True when this frame's look comes from the right stick, which is read as a deflection
        /// rather than as a mouse delta in pixels.
        /// </summary>
        public static bool LookIsGamepad
        {
            get
            {
                var gp = Gamepad.current;
                return gp != null && gp.rightStick.ReadValue().sqrMagnitude > 0.0025f;
            }
        }

        /// <summary>Builds and enables the actions once; later calls do nothing.</summary>
        public static void Init()
        {
            if (Move != null) return;

            Move = new InputAction("Move", InputActionType.Value);
            Move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            Move.AddBinding("<Gamepad>/leftStick");

            Look = new InputAction("Look", InputActionType.Value, "<Mouse>/delta");
            Look.AddBinding("<Gamepad>/rightStick");

            Jump = Button("Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth");
            Sprint = Button("Sprint", "<Keyboard>/leftShift", "<Gamepad>/leftStickPress");
            Crouch = Button("Crouch", "<Keyboard>/leftCtrl", "<Gamepad>/buttonEast");
            Fire = Button("Fire", "<Mouse>/leftButton", "<Gamepad>/rightTrigger");
            AltFire = Button("AltFire", "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
            Interact = Button("Interact", "<Keyboard>/e", "<Gamepad>/buttonWest");
            Cloak = Button("Cloak", "<Keyboard>/f", "<Gamepad>/buttonNorth");
            Wheel = Button("Wheel", "<Keyboard>/tab", "<Gamepad>/rightShoulder");
            // The wheel only: on a gamepad the right stick is Look, and gadgets change through the wheel.
            Scroll = new InputAction("Scroll", InputActionType.Value, "<Mouse>/scroll/y");
            Pause = Button("Pause", "<Keyboard>/escape", "<Gamepad>/start");
            ToggleView = Button("ToggleView", "<Keyboard>/v", "<Gamepad>/select");

            UICancel = Button("UICancel", "<Keyboard>/escape", "<Gamepad>/buttonEast");
            UISubmit = Button("UISubmit", "<Keyboard>/enter", "<Gamepad>/buttonSouth");
            UINavigate = new InputAction("UINavigate", InputActionType.Value);
            UINavigate.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            UINavigate.AddBinding("<Gamepad>/dpad");
            UINavigate.AddBinding("<Gamepad>/leftStick");

            foreach (var a in new[] { Move, Look, Jump, Sprint, Crouch, Fire, AltFire, Interact, Cloak, Wheel,
                                      Scroll, Pause, ToggleView, UICancel, UISubmit, UINavigate })
                a.Enable();
        }

        public static void SetGameplayEnabled(bool on) => GameplayEnabled = on;

        /// <summary>A locked cursor is hidden and held at the centre for mouse look; unlocked, it is free for menus.</summary>
        public static void SetCursorLocked(bool locked) =>
            Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;

        static InputAction Button(string name, string key, string pad)
        {
            var a = new InputAction(name, InputActionType.Button, key);
            a.AddBinding(pad);
            return a;
        }
    }
}
