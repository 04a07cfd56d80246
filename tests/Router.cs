using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Mappings;
using Network;
using Owners;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The tests share the registry, one per process, and the router stand-in that stubs/netns.sh
    /// runs beside them; the fixture has the registry find the stand-in once.
    /// </summary>
    [CollectionDefinition("router")]
    public class RouterCollection : ICollectionFixture<RouterFixture>
    {
    }

    public class RouterFixture
    {
        public RouterFixture()
        {
            Router.AwaitScan(MappingRegistry.GetInstance().StartPrimaryScan);
        }
    }

    internal static class Router
    {
        public const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";

        public static string ControlURL
        {
            get { return "http://" + MappingRegistry.GetInstance().GetServerAddress() + ":5431/ctl/IPConn"; }
        }

        /// <summary>
        /// The description the scanner gives this process's rows.
        /// </summary>
        public static string Identifier
        {
            get
            {
                Process process = Process.GetCurrentProcess();
                return Environment.MachineName + "|" + Environment.UserName + "|" + process.ProcessName + "|" + process.Id;
            }
        }

        /// <summary>
        /// Runs start and returns the table that the next completed scan hands on, pumping the
        /// messages that carry it to a main window.
        /// </summary>
        public static List<PeerInfo> AwaitScan(Action start)
        {
            List<PeerInfo> table = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            MappingRegistry.MappingsChangedHandler handler = (client, peers) => { table = peers; done.Set(); };
            MappingRegistry.GetInstance().MappingsChanged += handler;
            start();
            bool completed = SpinWait.SpinUntil(() => { Application.DoEvents(); return done.Wait(10); }, 20000);
            MappingRegistry.GetInstance().MappingsChanged -= handler;
            Assert.True(completed, "no scan completed");
            return table;
        }

        public static List<PeerInfo> Table()
        {
            return AwaitScan(MappingRegistry.GetInstance().StartRefresh);
        }

        public static PeerInfo Row(List<PeerInfo> table, int port, MappingOwner protocol)
        {
            return table.Find(peer => peer.GetExternalPort() == port && peer.GetFlags() == protocol);
        }

        /// <summary>
        /// After a cleanup: forgets the forwards it left inactive and switches mapping on again.
        /// </summary>
        public static void Restore()
        {
            lock (MappingRegistry.GetInstance().GetMappings())
            {
                MappingRegistry.GetInstance().GetMappings().Clear();
            }
            AwaitScan(() => MappingRegistry.GetInstance().SetMappingEnabled(true));
        }
    }
}
