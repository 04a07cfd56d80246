using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using App.PortMapping;
using Discovery;
using Forms;
using MainWindow;
using Network;

namespace Mappings
{
    /// <summary>
    /// The single hub between the scanner, this program's forwards and the windows. It creates
    /// the scanner, holds the lists that the scans lock and consume, and hands the scanner's
    /// results on to the windows on the main window's thread.
    /// </summary>
    internal class MappingRegistry
    {
        private static readonly MappingRegistry instance = new MappingRegistry();
        private PeerScanner scanner;
        private List<PortMapping> mappings;
        private List<PortMapping> removedMappings;
        private List<PeerInfo> removedPeers;
        private volatile bool mappingEnabled;
        private IPAddress serverAddress;
        private IPAddress localAddress;

        /// <summary>
        /// Raised with the router's table each time a scan or a refresh completes.
        /// </summary>
        public event MappingRegistry.MappingsChangedHandler MappingsChanged;

        /// <summary>
        /// Raised when one of this program's forwards changes its state or port.
        /// </summary>
        public event MappingRegistry.MappingChangedHandler MappingChanged;

        public event MappingRegistry.ScanStartingHandler ScanStarting;

        private MappingRegistry()
        {
            this.mappings = new List<PortMapping>();
            this.removedMappings = new List<PortMapping>();
            this.removedPeers = new List<PeerInfo>();
            this.mappingEnabled = true;
            this.serverAddress = IPAddress.Any;
            this.localAddress = IPAddress.Any;
            this.scanner = new PeerScanner();
            this.scanner.PeerFound += new PeerScanner.PeerFoundHandler(this.OnPeerFound);
            this.scanner.ScanStarting += new PeerScanner.ScanStartingHandler(this.OnScanStarting);
            this.scanner.ScanCompleted += new PeerScanner.ScanCompletedHandler(this.OnScanCompleted);
        }

        public static MappingRegistry GetInstance()
        {
            return instance;
        }

        public List<PortMapping> GetMappings()
        {
            return this.mappings;
        }

        /// <summary>
        /// Forwards the user removed, for the next scan to delete from the router.
        /// </summary>
        public List<PortMapping> GetRemovedMappings()
        {
            return this.removedMappings;
        }

        /// <summary>
        /// Router rows the user removed, for the next secondary scan to delete.
        /// </summary>
        public List<PeerInfo> GetRemovedPeers()
        {
            return this.removedPeers;
        }

        public bool IsMappingEnabled()
        {
            return this.mappingEnabled;
        }

        /// <summary>
        /// This host's address toward the gateway, unspecified until a scan finds one.
        /// </summary>
        public IPAddress GetLocalAddress()
        {
            return this.localAddress;
        }

        /// <summary>
        /// The gateway the last scan found, unspecified until then.
        /// </summary>
        public IPAddress GetServerAddress()
        {
            return this.serverAddress;
        }

        public void StartPrimaryScan()
        {
            this.scanner.StartPrimaryScan();
        }

        public void StartRefresh()
        {
            this.scanner.StartRefresh();
        }

        public void AddMapping(PortMapping mapping)
        {
            lock (this.mappings)
            {
                this.mappings.Add(mapping);
            }
            this.scanner.TryRestartScan();
        }

        public void RemoveMapping(PortMapping mapping)
        {
            lock (this.mappings)
            {
                this.mappings.Remove(mapping);
            }
            lock (this.removedMappings)
            {
                this.removedMappings.Add(mapping);
            }
            this.scanner.TryRestartScan();
        }

        public void RemovePeer(PeerInfo peer)
        {
            lock (this.removedPeers)
            {
                this.removedPeers.Add(peer);
            }
            this.scanner.StartSecondaryScan();
        }

        public void SetMappingEnabled(bool enabled)
        {
            this.mappingEnabled = enabled;
            this.scanner.TryRestartScan();
        }

        /// <summary>
        /// Switches mapping off first, so that no scan re-adds a forward after the scanner has
        /// removed this program's forwards from the router.
        /// </summary>
        public void CleanUpEntries()
        {
            this.mappingEnabled = false;
            this.scanner.CleanUpEntries();
        }

        public void NotifyMappingChanged(PortMapping mapping)
        {
            this.DoTargetThreadAction(this.MappingChanged, new object[] { this, mapping });
        }

        /// <summary>
        /// Posts the handler to the main window's thread without waiting, so a scan that holds
        /// its locks never waits for that thread; with no main window open it runs here.
        /// </summary>
        public void DoTargetThreadAction(Delegate handler, object[] args)
        {
            if (handler == null)
            {
                return;
            }
            MainForm mainForm = FormLocator.FindMainForm();
            if (mainForm != null && mainForm.IsHandleCreated)
            {
                mainForm.BeginInvoke(handler, args);
            }
            else
            {
                handler.DynamicInvoke(args);
            }
        }

        /// <summary>
        /// A connected UDP socket sends nothing; it only asks the system which local address
        /// routes to the gateway.
        /// </summary>
        private void OnPeerFound(PeerScanner peerScanner, IPAddress address)
        {
            using (Socket socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(address, 1900);
                this.localAddress = ((IPEndPoint)socket.LocalEndPoint).Address;
            }
            this.serverAddress = address;
        }

        private void OnScanStarting(PeerScanner peerScanner)
        {
            this.DoTargetThreadAction(this.ScanStarting, new object[] { this });
        }

        private void OnScanCompleted(PeerScanner peerScanner)
        {
            this.DoTargetThreadAction(this.MappingsChanged, new object[] { this, peerScanner.GetPeers() });
        }

        public delegate void MappingsChangedHandler(MappingRegistry client, List<PeerInfo> existingMappings);

        public delegate void MappingChangedHandler(MappingRegistry client, PortMapping mapping);

        public delegate void ScanStartingHandler(MappingRegistry client);
    }
}
