// Stand-in for Unity Netcode for GameObjects' NetworkTransform: only the members the game calls.
namespace Unity.Netcode.Components
{
    /// <summary>Marks an object whose transform the network shares; in one process it has nothing to send.</summary>
    public class NetworkTransform : NetworkBehaviour
    {
    }
}
