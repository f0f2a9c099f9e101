using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Core
{
    // Centralised "who is allowed to read the player's input right now".
    //
    // GameInput always *defines* the bindings. Whether the player's actions are enabled is a
    // separate, arbitrated decision: gameplay wins while nothing else has claimed focus, and the
    // instant anything pushes onto this stack (pause, inventory, terminal, vehicle, photo mode…)
    // gameplay is disabled and input is routed to the top of the stack.
    //
    // This is the reusable pattern that lets menus, terminals, vehicles and the inventory all
    // share one input device without fighting.
    public static class InputFocus
    {
        /// <summary>
        /// Both fields are set on every push; lockCursor is read only for the top entry.
        /// </summary>
        struct Entry
        {
            public object owner;   // the component that owns this focus (identity-compared)
            public bool lockCursor;
        }

        static readonly List<Entry> stack = new List<Entry>();

        /// <summary>
        /// An empty stack means gameplay owns input; any entry at all takes it away, not just the
        /// top one.
        /// </summary>
        public static bool PlayerHasFocus => stack.Count == 0;
        public static object Top => stack.Count > 0 ? stack[stack.Count - 1].owner : null;

        // Drop focus held by anything that has since been destroyed (a menu left open across a
        // scene change, say) so gameplay input cannot stay disabled forever.
        public static void PruneDestroyed()
        {
            bool changed = false;
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                // Only Unity objects can be detected as destroyed; plain C# owners stay until
                // popped or cleared.
                if (stack[i].owner is Object o && !o)
                {
                    stack.RemoveAt(i);
                    changed = true;
                }
            }
            if (changed) Apply();
        }

        /// <summary>
        /// Re-pushing an existing owner moves it to the top with the new cursor flag instead of
        /// adding a duplicate.
        /// </summary>
        public static void Push(object owner, bool lockCursor = false)
        {
            Remove(owner); // pushing twice must not stack two copies
            stack.Add(new Entry { owner = owner, lockCursor = lockCursor });
            Apply();
        }

        /// <summary>
        /// Popping an owner that is not on the stack still re-applies the current input state.
        /// </summary>
        public static void Pop(object owner)
        {
            Remove(owner);
            Apply();
        }

        public static bool IsTop(object owner) => Top == owner;

        public static void Clear()
        {
            stack.Clear();
            Apply();
        }

        static void Remove(object owner)
        {
            for (int i = stack.Count - 1; i >= 0; i--)
                if (stack[i].owner == owner) stack.RemoveAt(i);
        }

        /// <summary>
        /// Empty stack: gameplay on, cursor locked. Otherwise gameplay off and the cursor follows
        /// the top entry's flag.
        /// </summary>
        static void Apply()
        {
            // Init runs first so this works even when focus changes before anything else has set
            // up GameInput.
            GameInput.Init();
            if (stack.Count == 0)
            {
                GameInput.SetGameplayEnabled(true);
                GameInput.SetCursorLocked(true);
                return;
            }
            GameInput.SetGameplayEnabled(false);
            GameInput.SetCursorLocked(stack[stack.Count - 1].lockCursor);
        }
    }
}
