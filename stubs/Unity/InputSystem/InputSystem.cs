// Stand-in for the Input System's device registry and event queue: only the members the game calls.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds the devices and the queued input events. A desktop Keyboard and Mouse exist from the
    /// start. Queued state and text events are applied in order at the start of the next frame
    /// (EngineFrameStart), so controls' pressed/released-this-frame edges hold for exactly that frame.
    /// </summary>
    public static class InputSystem
    {
        static readonly List<InputDevice> list = new List<InputDevice>();
        static readonly List<KeyValuePair<InputDevice, object>> queue = new List<KeyValuePair<InputDevice, object>>();
        static bool booted;
        static long stamp;
        static int nextId;

        /// <summary>Number of the input frame being played; edges are stamped with it.</summary>
        internal static int frame;

        public static ReadOnlyArray<InputDevice> devices
        {
            get { Boot(); return new ReadOnlyArray<InputDevice>(list.ToArray()); }
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            Boot();
            var d = new TDevice();
            if (!string.IsNullOrEmpty(name)) d.controlName = d.display = name;
            d.deviceId = ++nextId;
            d.added = true;
            d.lastUsed = ++stamp;
            list.Add(d);
            return d;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !list.Remove(device)) return;
            device.added = false;
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device != null) queue.Add(new KeyValuePair<InputDevice, object>(device, state));
        }

        public static void QueueTextEvent(InputDevice device, char character, double time = -1)
        {
            if (device != null) queue.Add(new KeyValuePair<InputDevice, object>(device, character));
        }

        /// <summary>The most recently added or used device of type T, or null.</summary>
        internal static T Current<T>() where T : InputDevice
        {
            Boot();
            T best = null;
            foreach (var d in list) if (d is T t && (best == null || t.lastUsed > best.lastUsed)) best = t;
            return best;
        }

        internal static IEnumerable<InputDevice> All
        {
            get { Boot(); return list; }
        }

        /// <summary>Starts an input frame: clears per-frame values, applies queued events, updates actions.</summary>
        internal static void EngineFrameStart()
        {
            Boot();
            frame++;
            foreach (var d in list) d.BeginFrame();
            var events = queue.ToArray();
            queue.Clear();
            foreach (var e in events)
            {
                if (!e.Key.added) continue;
                if (e.Value is char c) (e.Key as Keyboard)?.Type(c);
                else if (!e.Key.Apply(e.Value)) continue;
                e.Key.lastUsed = ++stamp;
            }
            InputAction.EngineUpdateAll();
        }

        /// <summary>Forgets every device and event and clears the actions' state (a fresh player).</summary>
        internal static void EngineReset()
        {
            foreach (var d in list) d.added = false;
            list.Clear();
            queue.Clear();
            InputAction.EngineResetAll();
            booted = false;
        }

        static void Boot()
        {
            if (booted) return;
            booted = true;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] items;

        public ReadOnlyArray(TValue[] array)
        {
            items = array ?? new TValue[0];
        }

        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(items ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
