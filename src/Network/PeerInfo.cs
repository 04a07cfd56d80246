using System.Net;
using Owners;

namespace Network
{
    /// <summary>
    /// One row of the router's forwarding table. The fields are fixed at construction.
    /// </summary>
    public class PeerInfo
    {
        private IPAddress address;
        private ushort port;
        private ushort dataPort;
        private MappingOwner flags;
        private string identity;

        /// <summary>
        /// ReadPeers passes the internal port as port, the external port as dataPort, the protocol
        /// bits as flags and the entry description as identity.
        /// </summary>
        public PeerInfo(IPAddress address, ushort port, ushort dataPort, MappingOwner flags, string identity)
        {
            this.address = address;
            this.port = port;
            this.dataPort = dataPort;
            this.flags = flags;
            this.identity = identity;
        }

        public IPAddress GetAddress()
        {
            return this.address;
        }

        public ushort GetPort()
        {
            return this.port;
        }

        public ushort GetDataPort()
        {
            return this.dataPort;
        }

        public MappingOwner GetFlags()
        {
            return this.flags;
        }

        public string GetIdentity()
        {
            return this.identity;
        }
    }
}
