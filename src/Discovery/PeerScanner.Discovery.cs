using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Interop;
using Mappings;

namespace Discovery
{
    internal partial class PeerScanner
    {
        /// <summary>
        /// Which scan holds stateLock.
        /// </summary>
        private enum ScanPhase
        {
            Primary,
            Secondary
        }

        /// <summary>
        /// What callers asked of the running scan; any bit set stops its loops.
        /// </summary>
        [Flags]
        private enum ScanRequest
        {
            None = 0,
            Primary = 1,
            Secondary = 2
        }

        /// <summary>
        /// Finds the gateway and reads its table under stateLock. When no gateway answers, the
        /// control URL is empty, every call to the router fails and the table stays empty.
        /// </summary>
        private void PrimaryScanThread()
        {
            Monitor.Enter(this.stateLock);
            this.RaiseScanStarting();
            this.gatewayURLs.controlURL = string.Empty;
            IntPtr devices = NativeMethods.upnpDiscover(2000, null, null, 0, 0, 2, out int error);
            if (devices != IntPtr.Zero)
            {
                NativeMethods.DeviceURLs urls;
                if (NativeMethods.UPNP_GetValidIGD(devices, out urls, out this.gatewayData, new byte[64], 64) != 0)
                {
                    string rootDeviceURL = Marshal.PtrToStringAnsi(urls.rootdescURL);
                    NativeMethods.FreeUPNPUrls(ref urls);
                    this.SetURLs(rootDeviceURL);
                    this.RaisePeerFound(IPAddress.Parse(new Uri(rootDeviceURL).Host));
                }
                NativeMethods.freeUPNPDevlist(devices);
            }
            this.ReadPeers();
            // Released before re-triggering, as SecondaryScanThread does. The Secondary bit asks
            // for another primary scan; otherwise the Primary bit asks for the mappings to be
            // applied.
            Monitor.Exit(this.stateLock);
            if (MappingRegistry.GetInstance().IsMappingEnabled())
            {
                if ((this.primaryRequest & PeerScanner.ScanRequest.Secondary) != 0)
                {
                    this.StartPrimaryScan();
                }
                else if ((this.primaryRequest & PeerScanner.ScanRequest.Primary) != 0)
                {
                    this.StartSecondaryScan();
                }
            }
            this.RaiseScanCompleted();
        }
    }
}
