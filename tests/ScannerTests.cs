using System.Collections.Generic;
using System.Net;
using App.PortMapping;
using Entries;
using Interop;
using Mappings;
using Network;
using Owners;
using Xunit;

namespace App.Tests
{
    [Collection("router")]
    public class ScannerTests
    {
        private readonly MappingRegistry registry = MappingRegistry.GetInstance();

        [Fact]
        public void ForwardBecomesActiveOnRequestedPortWithBothRows()
        {
            PortMapping2 mapping = new PortMapping2(7001, 7001, MappingOwner.Tcp | MappingOwner.Udp);
            Router.AwaitScan(() => this.registry.AddMapping(mapping));

            Assert.Equal(EntryStatus.Active, mapping.GetState());
            Assert.Equal(7001, mapping.GetMappedPort());
            List<PeerInfo> table = Router.Table();
            foreach (MappingOwner protocol in new[] { MappingOwner.Tcp, MappingOwner.Udp })
            {
                PeerInfo row = Router.Row(table, 7001, protocol);
                Assert.Equal(Router.Identifier, row.GetIdentity());
                Assert.Equal(this.registry.GetLocalAddress(), row.GetAddress());
            }
        }

        [Fact]
        public void HeldPortMovesToNextPortAndLoneSuccessIsRolledBack()
        {
            Assert.Equal(0, NativeMethods.AddPortMapping(Router.ControlURL, Router.ServiceType, "7101", "7101", "127.0.0.2", "other", "TCP"));
            PortMapping2 mapping = new PortMapping2(7101, 7101, MappingOwner.Tcp | MappingOwner.Udp);
            Router.AwaitScan(() => this.registry.AddMapping(mapping));

            Assert.Equal(EntryStatus.Active, mapping.GetState());
            Assert.Equal(7102, mapping.GetMappedPort());
            List<PeerInfo> table = Router.Table();
            Assert.Equal(IPAddress.Parse("127.0.0.2"), Router.Row(table, 7101, MappingOwner.Tcp).GetAddress());
            Assert.Null(Router.Row(table, 7101, MappingOwner.Udp));
            Assert.Equal(Router.Identifier, Router.Row(table, 7102, MappingOwner.Tcp).GetIdentity());
            Assert.Equal(Router.Identifier, Router.Row(table, 7102, MappingOwner.Udp).GetIdentity());
        }

        [Fact]
        public void CleanUpRemovesOwnRowsAndLeavesAnothers()
        {
            Assert.Equal(0, NativeMethods.AddPortMapping(Router.ControlURL, Router.ServiceType, "7201", "7201", "127.0.0.2", "other", "UDP"));
            PortMapping2 mapping = new PortMapping2(7202, 7202, MappingOwner.Tcp);
            Router.AwaitScan(() => this.registry.AddMapping(mapping));
            Assert.Equal(EntryStatus.Active, mapping.GetState());

            this.registry.CleanUpEntries();
            try
            {
                Assert.Equal(EntryStatus.Inactive, mapping.GetState());
                Assert.Equal(0, mapping.GetMappedPort());
                List<PeerInfo> table = Router.Table();
                Assert.DoesNotContain(table, peer => peer.GetIdentity() == Router.Identifier);
                Assert.Equal("other", Router.Row(table, 7201, MappingOwner.Udp).GetIdentity());
            }
            finally
            {
                Router.Restore();
            }
        }
    }
}
