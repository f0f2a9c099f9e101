using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>
    /// One place that decides "is the player allowed to move the camera and WASD controls?".
    /// Screens push themselves on open and pop when done. Gameplay enables while the stack
    /// is empty; otherwise the top entry decides whether the cursor stays locked.
    /// </summary>
    public static class InputFocus
    {
        private struct Entry { public object owner; public bool lockCursor; }

        private static readonly List<Entry> stack = new List<Entry>();

        public static bool PlayerHasFocus => stack.Count == 0;
        public static object Top => stack.Count > 0 ? stack[stack.Count - 1].owner : null;

        /// <summary>Drops entries whose Unity owner has been destroyed.</summary>
        public static void PruneDestroyed()
        {
            bool changed = false;
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                // Unity objects test false once destroyed, so this catches dead owners. Plain C#
                // owners are never pruned here and must Pop themselves.
                if (stack[i].owner is Object o && !o)
                {
                    stack.RemoveAt(i);
                    changed = true;
                }
            }
            // State is reapplied only when something was actually removed.
            if (changed) Apply();
        }

        public static void Push(object owner, bool lockCursor = false, bool lockMouse = false, bool trap = false, bool freeMouse = false, bool showCursor = false)
        {
            // Removing first means pushing an owner that is already stacked moves it to the top
            // instead of adding a duplicate.
            Remove(owner);
            stack.Add(new Entry { owner = owner, lockCursor = (lockCursor || lockMouse || trap) && !freeMouse && !showCursor });
            Apply();
        }

        public static void Pop(object owner)
        {
            // Apply runs even when the owner was not on the stack, so a stray Pop reasserts the
            // current state.
            Remove(owner);
            Apply();
        }

        public static bool IsTop(object owner) => Top == owner;

        public static void Clear() { stack.Clear(); Apply(); }

        private static void Remove(object owner)
        {
            for (int i = stack.Count - 1; i >= 0; i--)
                if (stack[i].owner == owner) stack.RemoveAt(i);
        }

        private static void Apply()
        {
            GameInput.Init();
            if (stack.Count == 0)
            {
                GameInput.SetGameplayEnabled(true);
                // An empty stack always locks the cursor, whatever the popped entry asked for.
                GameInput.SetCursorLocked(true);
            }
            else
            {
                GameInput.SetGameplayEnabled(false);
                GameInput.SetCursorLocked(stack[stack.Count - 1].lockCursor);
            }
        }
    }
}
