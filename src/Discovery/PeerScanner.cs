/*
 * Keeps a router's port-mapping table in step with the mappings held by MappingRegistry, using
 * NativeMethods calls against the gateway's control URL. Each scan runs on its own thread and
 * holds stateLock for its whole run. The public Start and cleanup methods take sendLock and probe
 * stateLock with TryEnter to learn whether a scan is running. A busy scan is not interrupted but
 * asked through the volatile primaryRequest and secondaryRequest fields, which its loops test to
 * stop early and which decide the follow-up scan. ReadPeers rebuilds the peer list and the
 * per-protocol port maps that AddMapping and RemoveMapping consult to avoid taken ports and
 * entries owned by others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using App.PortMapping;
using Entries;
using Interop;
using Mappings;
using Network;
using Owners;

namespace Discovery
{
    internal partial class PeerScanner
    {
        /// <summary>
        /// Backing delegates for the four events; the accessors below update them without locks and
        /// the Raise methods read them.
        /// </summary>
        private PeerScanner.PeerActivityHandler peerActivityPointer;
        private PeerScanner.PeerFoundHandler peerFoundPointer;
        private PeerScanner.ScanStartingHandler scanStartingPointer;
        private PeerScanner.ScanCompletedHandler scanCompletedPointer;
        /// <summary>
        /// Held by a running scan thread, or by CleanUpEntries, for the whole of its work, so
        /// TryEnter on it succeeds only when no scan is running.
        /// </summary>
        private object stateLock;
        /// <summary>
        /// Serializes the public request methods so one caller's TryEnter probe and the flags it
        /// sets are not interleaved with another's; Monitor locks are reentrant, so TryRestartScan
        /// can call StartSecondaryScan while already holding it.
        /// </summary>
        private object sendLock;
        /// <summary>
        /// Kind of scan last started; the request methods read it only when stateLock is taken, to
        /// choose which request field to set.
        /// </summary>
        private volatile PeerScanner.ScanPhase state;
        /// <summary>
        /// Cleared when StartPrimaryScan starts a scan, and set by the request methods and
        /// CleanUpEntries while a scan is busy.
        /// </summary>
        private volatile PeerScanner.ScanRequest primaryRequest;
        /// <summary>
        /// Any value other than None stops the loops of SecondaryScanThread and ReadPeers; after a
        /// secondary scan the Secondary bit starts another secondary scan, and the Primary bit
        /// alone starts a primary scan.
        /// </summary>
        private volatile PeerScanner.ScanRequest secondaryRequest;
        /// <summary>
        /// Last table read, replaced whole by ReadPeers; null until the first read.
        /// </summary>
        private List<PeerInfo> peerList;
        /// <summary>
        /// External port to table row for TCP entries, rebuilt together with peerList; when two
        /// rows share a port, the later row wins.
        /// </summary>
        private Dictionary<ushort, PeerInfo> internalTCPMap;
        private Dictionary<ushort, PeerInfo> internalUDPMap;
        /// <summary>
        /// Built by SetURLs; every NativeMethods call here goes to its controlURL.
        /// </summary>
        private NativeMethods.EndpointState gatewayURLs;
        /// <summary>
        /// Supplies the service type for every gateway call and the URL parts that SetURLs
        /// combines; it starts as a default struct.
        /// </summary>
        private NativeMethods.ScanSettings gatewayData;

        /// <summary>
        /// Raised through MappingRegistry.DoTargetThreadAction with the scanner as the only
        /// argument. Subscribing uses a compare-and-swap loop: combine with the delegate last seen
        /// and retry if another thread swapped the field meanwhile, so concurrent add and remove
        /// calls never lose a handler.
        /// </summary>
        public event PeerScanner.PeerActivityHandler PeerActivity
        {
            add
            {
                PeerScanner.PeerActivityHandler current = this.peerActivityPointer;
                PeerScanner.PeerActivityHandler left;
                do
                {
                    left = current;
                    PeerScanner.PeerActivityHandler combined = (PeerScanner.PeerActivityHandler)Delegate.Combine(left, value);
                    current = Interlocked.CompareExchange<PeerScanner.PeerActivityHandler>(ref this.peerActivityPointer, combined, left);
                }
                while ((object)current != (object)left);
            }
            // Same loop with Delegate.Remove; removing a handler that is not subscribed leaves the
            // list unchanged.
            remove
            {
                PeerScanner.PeerActivityHandler current = this.peerActivityPointer;
                PeerScanner.PeerActivityHandler left;
                do
                {
                    left = current;
                    PeerScanner.PeerActivityHandler combined = (PeerScanner.PeerActivityHandler)Delegate.Remove(left, value);
                    current = Interlocked.CompareExchange<PeerScanner.PeerActivityHandler>(ref this.peerActivityPointer, combined, left);
                }
                while ((object)current != (object)left);
            }
        }

        /// <summary>
        /// Raised through DoTargetThreadAction with the scanner and the found address.
        /// </summary>
        public event PeerScanner.PeerFoundHandler PeerFound
        {
            add
            {
                PeerScanner.PeerFoundHandler current = this.peerFoundPointer;
                PeerScanner.PeerFoundHandler left;
                do
                {
                    left = current;
                    PeerScanner.PeerFoundHandler combined = (PeerScanner.PeerFoundHandler)Delegate.Combine(left, value);
                    current = Interlocked.CompareExchange<PeerScanner.PeerFoundHandler>(ref this.peerFoundPointer, combined, left);
                }
                while ((object)current != (object)left);
            }
            remove
            {
                PeerScanner.PeerFoundHandler current = this.peerFoundPointer;
                PeerScanner.PeerFoundHandler left;
                do
                {
                    left = current;
                    PeerScanner.PeerFoundHandler combined = (PeerScanner.PeerFoundHandler)Delegate.Remove(left, value);
                    current = Interlocked.CompareExchange<PeerScanner.PeerFoundHandler>(ref this.peerFoundPointer, combined, left);
                }
                while ((object)current != (object)left);
            }
        }

        /// <summary>
        /// Raised on the scan thread itself, after stateLock is taken and before any work.
        /// </summary>
        public event PeerScanner.ScanStartingHandler ScanStarting
        {
            add
            {
                PeerScanner.ScanStartingHandler current = this.scanStartingPointer;
                PeerScanner.ScanStartingHandler left;
                do
                {
                    left = current;
                    PeerScanner.ScanStartingHandler combined = (PeerScanner.ScanStartingHandler)Delegate.Combine(left, value);
                    current = Interlocked.CompareExchange<PeerScanner.ScanStartingHandler>(ref this.scanStartingPointer, combined, left);
                }
                while ((object)current != (object)left);
            }
            remove
            {
                PeerScanner.ScanStartingHandler current = this.scanStartingPointer;
                PeerScanner.ScanStartingHandler left;
                do
                {
                    left = current;
                    PeerScanner.ScanStartingHandler combined = (PeerScanner.ScanStartingHandler)Delegate.Remove(left, value);
                    current = Interlocked.CompareExchange<PeerScanner.ScanStartingHandler>(ref this.scanStartingPointer, combined, left);
                }
                while ((object)current != (object)left);
            }
        }

        /// <summary>
        /// Raised on the scan thread after stateLock is released; in SecondaryScanThread this
        /// happens after any follow-up scan has been requested.
        /// </summary>
        public event PeerScanner.ScanCompletedHandler ScanCompleted
        {
            add
            {
                PeerScanner.ScanCompletedHandler current = this.scanCompletedPointer;
                PeerScanner.ScanCompletedHandler left;
                do
                {
                    left = current;
                    PeerScanner.ScanCompletedHandler combined = (PeerScanner.ScanCompletedHandler)Delegate.Combine(left, value);
                    current = Interlocked.CompareExchange<PeerScanner.ScanCompletedHandler>(ref this.scanCompletedPointer, combined, left);
                }
                while ((object)current != (object)left);
            }
            remove
            {
                PeerScanner.ScanCompletedHandler current = this.scanCompletedPointer;
                PeerScanner.ScanCompletedHandler left;
                do
                {
                    left = current;
                    PeerScanner.ScanCompletedHandler combined = (PeerScanner.ScanCompletedHandler)Delegate.Remove(left, value);
                    current = Interlocked.CompareExchange<PeerScanner.ScanCompletedHandler>(ref this.scanCompletedPointer, combined, left);
                }
                while ((object)current != (object)left);
            }
        }

        /// <summary>
        /// Creates the two lock objects; the peer list and port maps stay null until ReadPeers
        /// runs.
        /// </summary>
        public PeerScanner()
        {
            this.stateLock = new object();
            this.sendLock = new object();
            this.gatewayURLs = default(NativeMethods.EndpointState);
            this.gatewayData = default(NativeMethods.ScanSettings);
        }

        /// <summary>
        /// When no scan holds stateLock, clears both requests and starts PrimaryScanThread; the
        /// probe's hold on stateLock is released right after the thread starts. During a primary
        /// scan it records both bits in primaryRequest. During a secondary scan it sets
        /// secondaryRequest to Primary, which stops that scan's loops and makes it start a primary
        /// scan when it ends.
        /// </summary>
        public void StartPrimaryScan()
        {
            lock (this.sendLock)
            {
                if (Monitor.TryEnter(this.stateLock))
                {
                    this.primaryRequest = PeerScanner.ScanRequest.None;
                    this.secondaryRequest = PeerScanner.ScanRequest.None;
                    this.state = PeerScanner.ScanPhase.Primary;
                    new Thread(new ThreadStart(this.PrimaryScanThread)).Start();
                    Monitor.Exit(this.stateLock);
                }
                else if (this.state == PeerScanner.ScanPhase.Primary)
                {
                    this.primaryRequest = PeerScanner.ScanRequest.Primary | PeerScanner.ScanRequest.Secondary;
                }
                else if (this.state == PeerScanner.ScanPhase.Secondary)
                {
                    this.secondaryRequest = PeerScanner.ScanRequest.Primary;
                }
            }
        }

        /// <summary>
        /// When idle, clears only secondaryRequest and starts SecondaryScanThread. During a
        /// secondary scan, both bits stop its loops and then start another secondary scan. While a
        /// primary scan runs, the call records nothing.
        /// </summary>
        public void StartSecondaryScan()
        {
            lock (this.sendLock)
            {
                if (Monitor.TryEnter(this.stateLock))
                {
                    this.secondaryRequest = PeerScanner.ScanRequest.None;
                    this.state = PeerScanner.ScanPhase.Secondary;
                    new Thread(new ThreadStart(this.SecondaryScanThread)).Start();
                    Monitor.Exit(this.stateLock);
                }
                else if (this.state == PeerScanner.ScanPhase.Secondary)
                {
                    this.secondaryRequest = PeerScanner.ScanRequest.Primary | PeerScanner.ScanRequest.Secondary;
                }
            }
        }

        /// <summary>
        /// When idle, releases the probe before calling StartSecondaryScan, which takes sendLock
        /// again through reentrancy and repeats the probe. During a primary scan it only sets
        /// primaryRequest to Primary, and during a secondary scan it does nothing.
        /// </summary>
        public void TryRestartScan()
        {
            lock (this.sendLock)
            {
                if (Monitor.TryEnter(this.stateLock))
                {
                    Monitor.Exit(this.stateLock);
                    this.StartSecondaryScan();
                }
                else if (this.state == PeerScanner.ScanPhase.Primary)
                {
                    this.primaryRequest = PeerScanner.ScanRequest.Primary;
                }
            }
        }

        /// <summary>
        /// Removes every Active mapping, both those already dropped from the registry and those
        /// still listed, once any running scan has stopped. Setting both requests first makes a
        /// running secondary scan and its ReadPeers leave their loops. sendLock stays held
        /// throughout, so no new scan can be requested until cleanup ends. primaryRequest is left
        /// at Primary afterwards.
        /// </summary>
        public void CleanUpEntries()
        {
            lock (this.sendLock)
            {
                this.primaryRequest = PeerScanner.ScanRequest.Primary;
                this.secondaryRequest = PeerScanner.ScanRequest.Primary;
                // Blocks, unlike the TryEnter probes elsewhere, until the running scan releases
                // stateLock.
                Monitor.Enter(this.stateLock);
                // Cleared once the scan has stopped, as ReadPeers would otherwise stop after the
                // first row and the ownership checks would miss the rest of the table.
                this.secondaryRequest = PeerScanner.ScanRequest.None;
                this.ReadPeers();
                List<PortMapping> removedMappings = MappingRegistry.GetInstance().GetRemovedMappings();
                lock (removedMappings)
                {
                    while (removedMappings.Count > 0)
                    {
                        PortMapping mapping = removedMappings[0];
                        if (mapping.GetState() == EntryStatus.Active)
                        {
                            // RemoveMapping skips any protocol whose table row belongs to another
                            // client or process.
                            this.RemoveMapping(mapping);
                        }
                        // Each entry is dropped whether or not it was Active, so the removed list
                        // is empty when this loop ends.
                        removedMappings.RemoveAt(0);
                    }
                }
                List<PortMapping> mappings = MappingRegistry.GetInstance().GetMappings();
                lock (mappings)
                {
                    for (int i = 0; i < mappings.Count; i++)
                    {
                        PortMapping activeMapping = mappings[i];
                        if (activeMapping.GetState() == EntryStatus.Active)
                        {
                            // The mapping stays in the registry list; RemoveMapping leaves it
                            // Inactive.
                            this.RemoveMapping(activeMapping);
                        }
                    }
                }
                Monitor.Exit(this.stateLock);
            }
        }

        /// <summary>
        /// Does not probe stateLock; the new thread waits for any running scan before reading.
        /// </summary>
        public void StartRefresh()
        {
            lock (this.sendLock)
            {
                new Thread(new ThreadStart(this.RefreshThread)).Start();
            }
        }

        /// <summary>
        /// Returns the list object from the last ReadPeers, not a copy; it is null before the first
        /// read, and later reads replace it rather than change it.
        /// </summary>
        public List<PeerInfo> GetPeers()
        {
            return this.peerList;
        }

        /// <summary>
        /// Marshals the call through DoTargetThreadAction, unlike the scan events below, which run
        /// on the scan thread.
        /// </summary>
        protected virtual void RaisePeerActivity()
        {
            if (this.peerActivityPointer != null)
            {
                MappingRegistry.GetInstance().DoTargetThreadAction(this.peerActivityPointer, new object[]
                {
                this
                });
            }
        }

        protected virtual void RaisePeerFound(IPAddress address)
        {
            if (this.peerFoundPointer != null)
            {
                MappingRegistry.GetInstance().DoTargetThreadAction(this.peerFoundPointer, new object[]
                {
                this,
                address
                });
            }
        }

        protected virtual void RaiseScanStarting()
        {
            // Copying to a local means a handler removed after the null check cannot leave a null
            // delegate to call.
            PeerScanner.ScanStartingHandler handler = this.scanStartingPointer;
            if (handler != null)
            {
                handler(this);
            }
        }

        protected virtual void RaiseScanCompleted()
        {
            PeerScanner.ScanCompletedHandler handler = this.scanCompletedPointer;
            if (handler != null)
            {
                handler(this);
            }
        }

        /// <summary>
        /// Builds machine|user|process|pid, for example HOST|USER|App|4120. AddMapping stores this
        /// as each entry's description and RemoveMapping compares against it, so only entries added
        /// by this same process count as its own; a new process id makes earlier entries foreign.
        /// </summary>
        private string GetIdentifier()
        {
            string machineName = Environment.MachineName;
            string userName = Environment.UserName;
            Process currentProcess = Process.GetCurrentProcess();
            string processName = currentProcess.ProcessName;
            int id = currentProcess.Id;
            return machineName + "|" + userName + "|" + processName + "|" + id;
        }

        /// <summary>
        /// Walks the gateway table by index from 0, one GetGenericEntry call per row, until a call
        /// returns non-zero or secondaryRequest is no longer None. Each row becomes a PeerInfo and,
        /// by protocol, an entry of the TCP or UDP map keyed by external port. All three
        /// collections are built locally and published together at the end, so readers never see a
        /// half-built table, though a stopped walk still publishes the rows read so far.
        /// </summary>
        private void ReadPeers()
        {
            List<PeerInfo> peers = new List<PeerInfo>();
            Dictionary<ushort, PeerInfo> tcpPeers = new Dictionary<ushort, PeerInfo>();
            Dictionary<ushort, PeerInfo> udpPeers = new Dictionary<ushort, PeerInfo>();
            int result = 0;
            int index = 0;
            // Holds at most five digits plus a sixth byte that is never written and stays zero.
            byte[] indexBytes = new byte[6];
            byte[] clientBytes = new byte[16];
            byte[] internalPortBytes = new byte[6];
            byte[] externalPortBytes = new byte[6];
            byte[] protocolBytes = new byte[4];
            byte[] descriptionBytes = new byte[80];
            byte[] enabledBytes = new byte[6];
            byte[] remoteHostBytes = new byte[64];
            byte[] durationBytes = new byte[16];
            do
            {
                string indexText = index.ToString();
                // Digits overwrite the front of the reused buffer; because the index only grows,
                // no longer earlier text is left behind. For example, 9 then 10 writes '1' and
                // '0', and byte 2 is still zero.
                int indexLength = Math.Min(indexText.Length, 5);
                System.Text.Encoding.ASCII.GetBytes(indexText, 0, indexLength, indexBytes, 0);
                // Clearing the leading byte of each output buffer makes a field the call leaves
                // unwritten start with a terminator instead of the previous row's text.
                clientBytes[0] = 0;
                internalPortBytes[0] = 0;
                externalPortBytes[0] = 0;
                protocolBytes[0] = 0;
                descriptionBytes[0] = 0;
                enabledBytes[0] = 0;
                remoteHostBytes[0] = 0;
                durationBytes[0] = 0;
                result = -1;
                try
                {
                    result = NativeMethods.GetGenericEntry(this.gatewayURLs.controlURL, this.gatewayData.GetServiceType(), indexBytes, externalPortBytes, clientBytes, internalPortBytes, protocolBytes, descriptionBytes, enabledBytes, remoteHostBytes, durationBytes);
                }
                catch (AccessViolationException)
                {
                    // An access violation ends the walk like any failed call.
                    result = -1;
                }
                if (result == 0)
                {
                    // Text that fails to parse leaves the address null or a port 0, and the row is
                    // still kept.
                    IPAddress.TryParse(NativeMethods.GetByteArrayAsString(clientBytes), out IPAddress address);
                    ushort.TryParse(NativeMethods.GetByteArrayAsString(internalPortBytes), out ushort internalPort);
                    ushort.TryParse(NativeMethods.GetByteArrayAsString(externalPortBytes), out ushort externalPort);
                    MappingOwner protocol = default(MappingOwner);
                    string protocolText = NativeMethods.GetByteArrayAsString(protocolBytes);
                    // Matching ignores case; any other protocol text sets no flag, so the row is
                    // listed but enters neither map.
                    if (protocolText.Equals("TCP", StringComparison.OrdinalIgnoreCase))
                    {
                        protocol |= MappingOwner.Tcp;
                    }
                    if (protocolText.Equals("UDP", StringComparison.OrdinalIgnoreCase))
                    {
                        protocol |= MappingOwner.Udp;
                    }
                    string description = NativeMethods.GetByteArrayAsString(descriptionBytes);
                    PeerInfo peer = new PeerInfo(address, internalPort, externalPort, protocol, description);
                    peers.Add(peer);
                    if ((protocol & MappingOwner.Tcp) != 0)
                    {
                        tcpPeers[externalPort] = peer;
                    }
                    if ((protocol & MappingOwner.Udp) != 0)
                    {
                        udpPeers[externalPort] = peer;
                    }
                }
                index++;
            }
            while (result == 0 && this.secondaryRequest == PeerScanner.ScanRequest.None);
            // Published only here, after the walk ends.
            this.peerList = peers;
            this.internalTCPMap = tcpPeers;
            this.internalUDPMap = udpPeers;
        }

        /// <summary>
        /// Tries up to ten external ports, starting at the requested one, for each protocol the
        /// mapping owns, and marks it Active with the chosen port on success. A port already in the
        /// last table read counts as code 718 without asking the gateway; only that code lets the
        /// search continue, and any other failure ends it at once. The entry is Pending while
        /// trying and Inactive after giving up. A mapping owning neither protocol succeeds on the
        /// first pass with the requested port.
        /// </summary>
        private bool AddMapping(PortMapping mapping)
        {
            mapping.SetState(EntryStatus.Pending);
            ushort internalPort = mapping.GetInternalPort();
            string internalPortText = internalPort.ToString();
            string localAddress = MappingRegistry.GetInstance().GetLocalAddress().ToString();
            string identifier = this.GetIdentifier();
            bool giveUp = false;
            int attempt = 0;
            do
            {
                int tcpResult = 0;
                int udpResult = 0;
                bool tcpOk = true;
                bool udpOk = true;
                ushort externalPort;
                // Ports below 65495 step upward and higher ones step downward, so offsets 0 to 9
                // never pass 65535: 8080 tries 8080 to 8089, and 65500 tries 65500 down to 65491.
                if (mapping.GetRequestedPort() < 65495)
                {
                    externalPort = (ushort)(mapping.GetRequestedPort() + attempt);
                }
                else
                {
                    externalPort = (ushort)(mapping.GetRequestedPort() - attempt);
                }
                string text = externalPort.ToString();
                if ((mapping.GetOwner() & MappingOwner.Tcp) != 0)
                {
                    if (this.internalTCPMap.TryGetValue(externalPort, out PeerInfo tcpPeer))
                    {
                        tcpResult = 718;
                    }
                    else
                    {
                        // The identifier is sent as the entry's description, which RemoveMapping
                        // later matches.
                        tcpResult = NativeMethods.AddPortMapping(this.gatewayURLs.controlURL, this.gatewayData.GetServiceType(), text, internalPortText, localAddress, identifier, "TCP");
                    }
                    tcpOk = (tcpResult == 0);
                }
                if ((mapping.GetOwner() & MappingOwner.Udp) != 0)
                {
                    if (this.internalUDPMap.TryGetValue(externalPort, out PeerInfo udpPeer))
                    {
                        udpResult = 718;
                    }
                    else
                    {
                        udpResult = NativeMethods.AddPortMapping(this.gatewayURLs.controlURL, this.gatewayData.GetServiceType(), text, internalPortText, localAddress, identifier, "UDP");
                    }
                    udpOk = (udpResult == 0);
                }
                // If only one protocol succeeded, its entry is deleted again so no half mapping
                // remains before the next port is tried. The owner check is needed because tcpOk
                // also stays true when TCP is not owned. Example: 8080 for both protocols, TCP
                // already taken (718), UDP added, so the UDP entry is deleted and attempt 1 tries
                // 8081.
                if (tcpOk && !udpOk && (mapping.GetOwner() & MappingOwner.Tcp) != 0)
                {
                    try
                    {
                        NativeMethods.DeletePortMapping(this.gatewayURLs.controlURL, this.gatewayData.GetServiceType(), text, "TCP");
                    }
                    catch (AccessViolationException)
                    {
                    }
                }
                if (udpOk && !tcpOk && (mapping.GetOwner() & MappingOwner.Udp) != 0)
                {
                    try
                    {
                        NativeMethods.DeletePortMapping(this.gatewayURLs.controlURL, this.gatewayData.GetServiceType(), text, "UDP");
                    }
                    catch (AccessViolationException)
                    {
                    }
                }
                if (tcpOk && udpOk)
                {
                    mapping.SetMappedPort(externalPort);
                    mapping.SetState(EntryStatus.Active);
                    return true;
                }
                // Ends after the tenth try, or at once if an owned protocol failed with a code
                // other than 718.
                attempt++;
                if (attempt >= 10)
                {
                    giveUp = true;
                }
                else if (!tcpOk && tcpResult != 718)
                {
                    giveUp = true;
                }
                else if (!udpOk && udpResult != 718)
                {
                    giveUp = true;
                }
            }
            while (!giveUp);
            mapping.SetState(EntryStatus.Inactive);
            return false;
        }

        /// <summary>
        /// Deletes the mapping's entries at its mapped port, but skips a protocol whose row in the
        /// last table read has another client address or a description other than GetIdentifier, so
        /// entries owned elsewhere survive. A port absent from the table is still deleted. The
        /// mapping ends Inactive in every case. The result combines the TCP and UDP delete
        /// outcomes, and skipped protocols count as success.
        /// </summary>
        private bool RemoveMapping(PortMapping mapping)
        {
            IPAddress localAddress = MappingRegistry.GetInstance().GetLocalAddress();
            string identifier = this.GetIdentifier();
            bool tcpForeign = false;
            bool udpForeign = false;
            if ((mapping.GetOwner() & MappingOwner.Tcp) != 0 && this.internalTCPMap.TryGetValue(mapping.GetMappedPort(), out PeerInfo tcpPeer) && (!localAddress.Equals(tcpPeer.GetAddress()) || !tcpPeer.GetIdentity().Equals(identifier)))
            {
                tcpForeign = true;
            }
            if ((mapping.GetOwner() & MappingOwner.Udp) != 0 && this.internalUDPMap.TryGetValue(mapping.GetMappedPort(), out PeerInfo udpPeer) && (!localAddress.Equals(udpPeer.GetAddress()) || !udpPeer.GetIdentity().Equals(identifier)))
            {
                udpForeign = true;
            }
            int result = 0;
            bool tcpOk = true;
            bool udpOk = true;
            string portText = mapping.GetMappedPort().ToString();
            if ((mapping.GetOwner() & MappingOwner.Tcp) != 0 && !tcpForeign)
            {
                try
                {
                    result = NativeMethods.DeletePortMapping(this.gatewayURLs.controlURL, this.gatewayData.GetServiceType(), portText, "TCP");
                }
                catch (AccessViolationException)
                {
                }
                tcpOk = (result == 0);
            }
            if ((mapping.GetOwner() & MappingOwner.Udp) != 0 && !udpForeign)
            {
                try
                {
                    result = NativeMethods.DeletePortMapping(this.gatewayURLs.controlURL, this.gatewayData.GetServiceType(), portText, "UDP");
                }
                catch (AccessViolationException)
                {
                }
                udpOk = (result == 0);
            }
            mapping.SetState(EntryStatus.Inactive);
            return tcpOk & udpOk;
        }

        /// <summary>
        /// Deletes a peer row's external port for each protocol flag it carries, with no ownership
        /// check; a row with no flags deletes nothing and returns true.
        /// </summary>
        private bool RemovePeerMapping(PeerInfo peer)
        {
            int result = 0;
            bool tcpOk = true;
            bool udpOk = true;
            string portText = peer.GetExternalPort().ToString();
            if ((peer.GetFlags() & MappingOwner.Tcp) != 0)
            {
                try
                {
                    result = NativeMethods.DeletePortMapping(this.gatewayURLs.controlURL, this.gatewayData.GetServiceType(), portText, "TCP");
                }
                catch (AccessViolationException)
                {
                }
                tcpOk = (result == 0);
            }
            if ((peer.GetFlags() & MappingOwner.Udp) != 0)
            {
                try
                {
                    result = NativeMethods.DeletePortMapping(this.gatewayURLs.controlURL, this.gatewayData.GetServiceType(), portText, "UDP");
                }
                catch (AccessViolationException)
                {
                }
                udpOk = (result == 0);
            }
            return tcpOk & udpOk;
        }

        private void SetURLs(string rootDeviceURL)
        {
            if (string.IsNullOrEmpty(this.gatewayData.urlBase))
            {
                this.gatewayURLs.rootDeviceURL = rootDeviceURL;
            }
            else
            {
                this.gatewayURLs.rootDeviceURL = this.gatewayData.urlBase;
            }
            int slashIndex = this.gatewayURLs.rootDeviceURL.IndexOf('/', 7);
            if (slashIndex >= 0)
            {
                this.gatewayURLs.rootDeviceURL = this.gatewayURLs.rootDeviceURL.Substring(0, slashIndex);
            }
            this.gatewayURLs.controlURL = this.gatewayURLs.rootDeviceURL + this.gatewayData.controlURLSuffix;
            this.gatewayURLs.commonInterfaceURL = this.gatewayURLs.rootDeviceURL + this.gatewayData.commonInterfaceURLSuffix;
            // This suffix is appended after the control and common interface URLs have been built
            // from the bare root.
            this.gatewayURLs.rootDeviceURL += this.gatewayData.descriptionURLSuffix;
        }

        /// <summary>
        /// Runs one reconciliation pass under stateLock. It deletes the entries of removed peers,
        /// rereads the table so it reflects those deletions, removes Active mappings dropped from
        /// the registry, then adds each Inactive mapping or removes each Active one according to
        /// IsMappingEnabled. Every loop stops once secondaryRequest is set, and unhandled entries
        /// stay in the removed lists for a later pass. After releasing stateLock it starts the
        /// requested follow-up only while mapping is enabled, with Secondary taking precedence over
        /// Primary.
        /// </summary>
        private void SecondaryScanThread()
        {
            Monitor.Enter(this.stateLock);
            this.RaiseScanStarting();
            List<PeerInfo> removedPeers = MappingRegistry.GetInstance().GetRemovedPeers();
            lock (removedPeers)
            {
                while (removedPeers.Count > 0 && this.secondaryRequest == PeerScanner.ScanRequest.None)
                {
                    PeerInfo peer = removedPeers[0];
                    this.RemovePeerMapping(peer);
                    removedPeers.RemoveAt(0);
                }
            }
            this.ReadPeers();
            List<PortMapping> removedMappings = MappingRegistry.GetInstance().GetRemovedMappings();
            lock (removedMappings)
            {
                while (removedMappings.Count > 0 && this.secondaryRequest == PeerScanner.ScanRequest.None)
                {
                    PortMapping mapping = removedMappings[0];
                    if (mapping.GetState() == EntryStatus.Active)
                    {
                        this.RemoveMapping(mapping);
                    }
                    removedMappings.RemoveAt(0);
                }
            }
            List<PortMapping> mappings = MappingRegistry.GetInstance().GetMappings();
            lock (mappings)
            {
                for (int i = 0; i < mappings.Count && this.secondaryRequest == PeerScanner.ScanRequest.None; i++)
                {
                    PortMapping item = mappings[i];
                    // Read for each item, so a change during the scan applies to the items still
                    // to come.
                    bool mappingEnabled = MappingRegistry.GetInstance().IsMappingEnabled();
                    if (item.GetState() == EntryStatus.Inactive && mappingEnabled)
                    {
                        this.AddMapping(item);
                    }
                    else if (item.GetState() == EntryStatus.Active && !mappingEnabled)
                    {
                        this.RemoveMapping(item);
                    }
                }
            }
            Monitor.Exit(this.stateLock);
            if (MappingRegistry.GetInstance().IsMappingEnabled())
            {
                if ((this.secondaryRequest & PeerScanner.ScanRequest.Secondary) != 0)
                {
                    this.StartSecondaryScan();
                }
                else if ((this.secondaryRequest & PeerScanner.ScanRequest.Primary) != 0)
                {
                    this.StartPrimaryScan();
                }
            }
            this.RaiseScanCompleted();
        }

        /// <summary>
        /// Rereads the table only, after waiting for any running scan; ReadPeers stops after one
        /// row if secondaryRequest is not None at that moment.
        /// </summary>
        private void RefreshThread()
        {
            Monitor.Enter(this.stateLock);
            this.RaiseScanStarting();
            this.ReadPeers();
            Monitor.Exit(this.stateLock);
            this.RaiseScanCompleted();
        }

        public delegate void PeerActivityHandler(PeerScanner peerScanner);

        /// <summary>
        /// Receives the scanner and the address passed to RaisePeerFound.
        /// </summary>
        public delegate void PeerFoundHandler(PeerScanner peerScanner, IPAddress ipAddress);

        public delegate void ScanStartingHandler(PeerScanner peerScanner);

        public delegate void ScanCompletedHandler(PeerScanner peerScanner);
    }
}
