// Stand-in for Unity Netcode for GameObjects' RPC attribute and its options: only the members the game calls.
using System;

namespace Unity.Netcode
{
    public enum SendTo { Server, Everyone, NotServer, NotOwner }
    public enum RpcDelivery { Reliable, Unreliable }

    /// <summary>Marks a remote procedure. Calling the method runs its body here.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public SendTo Target { get; }
        public RpcDelivery Delivery { get; set; }

        public RpcAttribute(SendTo target)
        {
            Target = target;
        }
    }
}
