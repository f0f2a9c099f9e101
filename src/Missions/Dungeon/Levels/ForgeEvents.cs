using System;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Dispatcher over DungeonDirector.CustomEvent so several handlers can share the single
    /// director callback. Unknown kinds are ignored; handlers register per event kind.</summary>
    public static class ForgeEvents
    {
        public const byte Pump = 101, Tank = 102, Quench = 103, Melt = 104, Heal = 105;

        /// <summary>
        /// Static, so entries outlive the object that registered them until they are replaced.
        /// </summary>
        static readonly Dictionary<byte, Action<Vector3, Vector3, int, float>> handlers =
            new Dictionary<byte, Action<Vector3, Vector3, int, float>>();

        /// <summary>Registers (or replaces) the handler for an event kind and wires the single director
        /// callback, dispatching strictly by kind.</summary>
        public static void On(byte kind, Action<Vector3, Vector3, int, float> h)
        {
            // One handler per kind; a later registration replaces an earlier one.
            handlers[kind] = h;
            // Overwrites whatever callback the director held before.
            DungeonDirector.CustomEvent = Dispatch;
        }

        static void Dispatch(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            if (handlers.TryGetValue(kind, out var h) && h != null) h(a, b, i, f);
        }
    }
}
