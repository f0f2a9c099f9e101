// Stand-in for Unity Netcode for GameObjects' serialisation interfaces: only the members the game calls.
namespace Unity.Netcode
{
    /// <summary>The side of a BufferSerializer: reading or writing.</summary>
    public interface IReaderWriter
    {
    }

    /// <summary>A type that writes and reads its own fields through a BufferSerializer.</summary>
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>Passes each field through by reference. Nothing crosses a wire here, so values keep their contents.</summary>
    public readonly struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        public void SerializeValue<T>(ref T value)
        {
        }
    }
}
