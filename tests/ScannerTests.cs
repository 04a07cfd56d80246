/*
 * Drives the shared registry against the router through whole scans, then checks both the
 * forward's own state and the router table that a fresh refresh returns. Each test first shapes
 * the router with direct AddPortMapping or DeletePortMapping calls, then starts a registry action
 * inside Router.AwaitScan, so the assertions run only after the scan that action triggers has
 * finished. Rows are matched by external port and exact protocol flags, and ownership is read from
 * the row's identity, which for this process equals Router.Identifier.
 */
using System.Collections.Generic;
using System.Net;
using App.PortMapping;
using Entries;
using Interop;
using Mappings;
using Network;
using Owners;
using Xunit;

namespace Tests
{
    [Collection("router")]
    public class ScannerTests
    {
        /// <summary>
        /// The tests and the collection fixture all work on this one per-process instance, so
        /// forwards added in one test stay in its mappings list unless Restore clears them.
        /// </summary>
        private readonly MappingRegistry registry = MappingRegistry.GetInstance();

        [Fact]
        public void ForwardBecomesActiveOnRequestedPortWithBothRows()
        {
            // The combined flags make the scan add one router row per protocol, both on external
            // port 7001, as the loop below checks.
            PortMapping mapping = new PortMapping(7001, 7001, MappingOwner.Tcp | MappingOwner.Udp);
            Router.AwaitScan(() => this.registry.AddMapping(mapping));

            Assert.Equal(EntryStatus.Active, mapping.GetState());
            Assert.Equal(7001, mapping.GetMappedPort());
            List<PeerInfo> table = Router.Table();
            // Row compares flags with ==, so each protocol is looked up on its own; a combined Tcp
            // | Udp key would match no row.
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
            // A return of 0 means the router accepted the row; here another client takes TCP 7101,
            // so the requested port is held.
            Assert.Equal(0, NativeMethods.AddPortMapping(Router.ControlURL, Router.ServiceType, "7101", "7101", "127.0.0.2", "other", "TCP"));
            PortMapping mapping = new PortMapping(7101, 7101, MappingOwner.Tcp | MappingOwner.Udp);
            Router.AwaitScan(() => this.registry.AddMapping(mapping));

            Assert.Equal(EntryStatus.Active, mapping.GetState());
            // 7101 is held for TCP, so the forward moves up by one to 7102, where both protocols
            // are free.
            Assert.Equal(7102, mapping.GetMappedPort());
            List<PeerInfo> table = Router.Table();
            Assert.Equal(IPAddress.Parse("127.0.0.2"), Router.Row(table, 7101, MappingOwner.Tcp).GetAddress());
            // A UDP row on 7101 could have been added, but with TCP failing there it must not
            // remain.
            Assert.Null(Router.Row(table, 7101, MappingOwner.Udp));
            Assert.Equal(Router.Identifier, Router.Row(table, 7102, MappingOwner.Tcp).GetIdentity());
            Assert.Equal(Router.Identifier, Router.Row(table, 7102, MappingOwner.Udp).GetIdentity());

            // A UDP forward that moves on leaves another's TCP row on the held port alone.
            Assert.Equal(0, NativeMethods.AddPortMapping(Router.ControlURL, Router.ServiceType, "7111", "7111", "127.0.0.2", "other", "TCP"));
            // Both protocols are held on 7111, while this forward needs only UDP.
            Assert.Equal(0, NativeMethods.AddPortMapping(Router.ControlURL, Router.ServiceType, "7111", "7111", "127.0.0.2", "other", "UDP"));
            PortMapping udpMapping = new PortMapping(7111, 7111, MappingOwner.Udp);
            Router.AwaitScan(() => this.registry.AddMapping(udpMapping));
            Assert.Equal(7112, udpMapping.GetMappedPort());
            Assert.Equal("other", Router.Row(Router.Table(), 7111, MappingOwner.Tcp).GetIdentity());
        }

        [Fact]
        public void CleanUpRemovesOwnRowsAndLeavesAnothers()
        {
            // This UDP row belongs to another client and is expected to survive the cleanup.
            Assert.Equal(0, NativeMethods.AddPortMapping(Router.ControlURL, Router.ServiceType, "7201", "7201", "127.0.0.2", "other", "UDP"));
            PortMapping mapping = new PortMapping(7202, 7202, MappingOwner.Tcp);
            Router.AwaitScan(() => this.registry.AddMapping(mapping));
            Assert.Equal(EntryStatus.Active, mapping.GetState());
            // Rows that others took over on this program's ports, after the first row: one by
            // another instance on this host, one whose client the router gives as no address.
            PortMapping takenMapping = new PortMapping(7203, 7203, MappingOwner.Tcp);
            Router.AwaitScan(() => this.registry.AddMapping(takenMapping));
            PortMapping unreadableMapping = new PortMapping(7204, 7204, MappingOwner.Tcp);
            Router.AwaitScan(() => this.registry.AddMapping(unreadableMapping));
            // This overwrites row 7203 with this host's own address but a different description,
            // so the address alone does not mark it as this process's.
            Assert.Equal(0, NativeMethods.AddPortMapping(Router.ControlURL, Router.ServiceType, "7203", "7203", this.registry.GetLocalAddress().ToString(), "another instance", "TCP"));
            Assert.Equal(0, NativeMethods.DeletePortMapping(Router.ControlURL, Router.ServiceType, "7204", "TCP"));
            // Row 7204 was deleted just above and comes back with an empty client address, so the
            // cleanup meets a row on one of its ports whose address it cannot match.
            Assert.Equal(0, NativeMethods.AddPortMapping(Router.ControlURL, Router.ServiceType, "7204", "7204", "", "no address", "TCP"));

            this.registry.CleanUpEntries();
            try
            {
                Assert.Equal(EntryStatus.Inactive, mapping.GetState());
                // An inactive forward reports 0 as its mapped port.
                Assert.Equal(0, mapping.GetMappedPort());
                List<PeerInfo> table = Router.Table();
                Assert.DoesNotContain(table, peer => peer.GetIdentity() == Router.Identifier);
                Assert.Equal("other", Router.Row(table, 7201, MappingOwner.Udp).GetIdentity());
                Assert.Equal("another instance", Router.Row(table, 7203, MappingOwner.Tcp).GetIdentity());
                Assert.Equal("no address", Router.Row(table, 7204, MappingOwner.Tcp).GetIdentity());
            }
            finally
            {
                // This runs even when an assertion failed, so later tests get an empty mappings
                // list and mapping switched on again.
                Router.Restore();
            }
        }
    }
}
