// Stand-in for Unity Transport's UnityTransport component: only the members the game calls.
namespace Unity.Netcode.Transports.UTP
{
    /// <summary>Holds the address, port and listen address a session uses; nothing is sent through sockets.</summary>
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public bool SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
            return true;
        }
    }
}
