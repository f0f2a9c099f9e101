// Stand-in for Unity Netcode for GameObjects' NetworkVariable: only the members the game calls.
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    /// <summary>What every NetworkVariable shares: the script it belongs to.</summary>
    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour Behaviour;
        /// <summary>A new variable with this one's initial value and permissions.</summary>
        internal abstract NetworkVariableBase Fresh();
    }

    /// <summary>A value shared by a NetworkBehaviour. Setting a different value raises OnValueChanged(previous, current).</summary>
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        readonly T initial;
        readonly NetworkVariableReadPermission readPerm;
        readonly NetworkVariableWritePermission writePerm;
        T value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
                               NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            initial = this.value = value;
            this.readPerm = readPerm;
            this.writePerm = writePerm;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override NetworkVariableBase Fresh() => new NetworkVariable<T>(initial, readPerm, writePerm);
    }
}
