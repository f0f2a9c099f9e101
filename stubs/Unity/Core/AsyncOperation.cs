// Stand-in for Unity's AsyncOperation: only the members the game calls.
using System;

namespace UnityEngine
{
    /// <summary>An operation that completes on the main thread over later frames.</summary>
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> onCompleted;

        public bool isDone { get; private set; }
        public float progress { get; internal set; }

        /// <summary>Raised when the operation is done; a handler added afterwards runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else onCompleted += value; }
            remove { onCompleted -= value; }
        }

        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            progress = 1f;
            var handlers = onCompleted;
            onCompleted = null;
            handlers?.Invoke(this);
        }
    }
}
