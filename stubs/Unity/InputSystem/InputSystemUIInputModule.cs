// Stand-in for the Input System's UI input module: only the members the game calls.
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Each frame, while its EventSystem is current, sends the selected object a move event when
    /// arrows, WASD, a d-pad or a left stick start pointing a new way, and a submit event when Enter,
    /// keypad Enter or the gamepad's south button is pressed. While an input field is being typed in,
    /// only the up/down arrows and the gamepad navigate. Pointer input is not raycast.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        MoveDirection lastDir = MoveDirection.None;

        public bool deselectOnBackgroundClick { get; set; } = true;

        /// <summary>Navigate and submit are built in.</summary>
        public void AssignDefaultActions()
        {
        }

        protected internal override void EngineUpdate()
        {
            var es = GetComponent<EventSystem>();
            if (!es || es != EventSystem.current) return;
            var target = es.currentSelectedGameObject;

            var dir = Direction(target && Typing(target));
            bool moved = dir != MoveDirection.None && dir != lastDir;
            lastDir = dir;
            if (!target || !target.activeInHierarchy) return;
            if (moved)
            {
                var e = new AxisEventData(es) { moveDir = dir, moveVector = Vector(dir) };
                EventSystem.Execute<IMoveHandler>(target, h => h.OnMove(e));
            }
            if (Submitted())
            {
                var e = new BaseEventData(es);
                EventSystem.Execute<ISubmitHandler>(target, h => h.OnSubmit(e));
            }
        }

        static bool Typing(GameObject target)
        {
            var field = target.GetComponent<UnityEngine.UI.InputField>();
            return field && field.isFocused;
        }

        static Vector2 Vector(MoveDirection d) =>
            d == MoveDirection.Left ? Vector2.left : d == MoveDirection.Right ? Vector2.right
            : d == MoveDirection.Up ? Vector2.up : Vector2.down;

        static MoveDirection Direction(bool typing)
        {
            var v = Vector2.zero;
            foreach (var d in InputSystem.All)
            {
                if (d is Keyboard k && typing)
                    v += new Vector2(0f, (k.upArrowKey.isPressed ? 1f : 0f) - (k.downArrowKey.isPressed ? 1f : 0f));
                else if (d is Keyboard k2)
                    v += new Vector2(Held(k2.rightArrowKey, k2.dKey) - Held(k2.leftArrowKey, k2.aKey), Held(k2.upArrowKey, k2.wKey) - Held(k2.downArrowKey, k2.sKey));
                else if (d is Gamepad g)
                    v += g.dpad.ReadValue() + g.leftStick.ReadValue();
            }
            if (v.magnitude < 0.5f) return MoveDirection.None;
            if (Mathf.Abs(v.x) > Mathf.Abs(v.y)) return v.x > 0 ? MoveDirection.Right : MoveDirection.Left;
            return v.y > 0 ? MoveDirection.Up : MoveDirection.Down;
        }

        static float Held(ButtonControl a, ButtonControl b) => a.isPressed || b.isPressed ? 1f : 0f;

        static bool Submitted()
        {
            foreach (var d in InputSystem.All)
            {
                if (d is Keyboard k && (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame)) return true;
                if (d is Gamepad g && g.buttonSouth.wasPressedThisFrame) return true;
            }
            return false;
        }
    }
}
