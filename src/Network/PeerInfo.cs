/*
 * Holds one row of the gateway's mapping table as read by PeerScanner.ReadPeers; it has no
 * setters, so a row never changes after it is built.
 */
using System.Net;
using Owners;

namespace Network
{
    public class PeerInfo
    {
        /// <summary>
        /// Client address of the row; null when its text did not parse.
        /// </summary>
        private IPAddress address;
        private ushort internalPort;
        private ushort externalPort;
        /// <summary>
        /// MappingOwner.Tcp, MappingOwner.Udp, or neither when the protocol text matched neither
        /// name.
        /// </summary>
        private MappingOwner flags;
        /// <summary>
        /// Description text, which RemoveMapping compares with the process identifier to decide
        /// ownership.
        /// </summary>
        private string identity;

        /// <summary>
        /// ReadPeers passes the protocol bits as flags and the entry description as identity.
        /// </summary>
        public PeerInfo(IPAddress address, ushort internalPort, ushort externalPort, MappingOwner flags, string identity)
        {
            this.address = address;
            this.internalPort = internalPort;
            this.externalPort = externalPort;
            this.flags = flags;
            this.identity = identity;
        }

        public IPAddress GetAddress()
        {
            return this.address;
        }

        public ushort GetInternalPort()
        {
            return this.internalPort;
        }

        public ushort GetExternalPort()
        {
            return this.externalPort;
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
