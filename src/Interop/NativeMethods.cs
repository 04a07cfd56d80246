using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Interop
{
    /// <summary>
    /// P/Invoke bindings to miniupnpc (2.2 API). The library name is mapped to the platform's file
    /// by the application's config.
    /// </summary>
    internal static class NativeMethods
    {
        private const string Library = "miniupnpc.dll";

        [DllImport(Library, EntryPoint = "upnpDiscover")]
        public static extern IntPtr upnpDiscover(int delay, string multicastif, string minissdpdsock, int localport, int ipv6, byte ttl, out int error);

        [DllImport(Library, EntryPoint = "freeUPNPDevlist")]
        public static extern void freeUPNPDevlist(IntPtr devlist);

        /// <summary>
        /// Fetches and parses the root description of each discovered device and picks the
        /// gateway; returns 0 when none was found.
        /// </summary>
        [DllImport(Library, EntryPoint = "UPNP_GetValidIGD")]
        public static extern int UPNP_GetValidIGD(IntPtr devlist, out DeviceURLs urls, out ScanSettings data, byte[] lanaddr, int lanaddrlen);

        [DllImport(Library, EntryPoint = "FreeUPNPUrls")]
        public static extern void FreeUPNPUrls(ref DeviceURLs urls);

        /// <summary>
        /// The out buffers take 6, 16, 6, 4, 80, 4, 64 and 16 bytes, as miniupnpc writes them.
        /// </summary>
        [DllImport(Library, EntryPoint = "UPNP_GetGenericPortMappingEntry")]
        public static extern int GetGenericEntry(string controlURL, string serviceType, byte[] index, byte[] extPort, byte[] intClient, byte[] intPort, byte[] protocol, byte[] desc, byte[] enabled, byte[] rHost, byte[] duration);

        [DllImport(Library, EntryPoint = "UPNP_AddPortMapping")]
        private static extern int AddPortMapping(string controlURL, string serviceType, string extPort, string inPort, string inClient, string desc, string proto, string remoteHost, string leaseDuration);

        [DllImport(Library, EntryPoint = "UPNP_DeletePortMapping")]
        private static extern int DeletePortMapping(string controlURL, string serviceType, string extPort, string proto, string remoteHost);

        /// <summary>
        /// Maps the port from any remote host with no lease limit.
        /// </summary>
        public static int AddPortMapping(string controlURL, string serviceType, string extPort, string inPort, string inClient, string desc, string proto)
        {
            return AddPortMapping(controlURL, serviceType, extPort, inPort, inClient, desc, proto, null, "0");
        }

        public static int DeletePortMapping(string controlURL, string serviceType, string extPort, string proto)
        {
            return DeletePortMapping(controlURL, serviceType, extPort, proto, null);
        }

        /// <summary>
        /// The text before the first NUL, or the whole buffer when it holds none.
        /// </summary>
        public static string GetByteArrayAsString(byte[] bytes)
        {
            int length = Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, length < 0 ? bytes.Length : length);
        }

        /// <summary>
        /// The gateway's URLs as SetURLs builds them.
        /// </summary>
        public struct EndpointState
        {
            public string controlURL;
            public string rootDeviceURL;
            public string commonInterfaceURL;
        }

        /// <summary>
        /// miniupnpc's struct UPNPUrls; only the root description URL is read, and FreeUPNPUrls
        /// releases them all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceURLs
        {
            public IntPtr controlURL;
            public IntPtr ipcondescURL;
            public IntPtr controlURL_CIF;
            public IntPtr controlURL_6FC;
            public IntPtr rootdescURL;
        }

        /// <summary>
        /// miniupnpc's struct IGDdatas_service: the URLs and type of one service.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ServiceSettings
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string controlURL;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string eventSubURL;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string scpdURL;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string serviceType;
        }

        /// <summary>
        /// miniupnpc's struct IGDdatas, the gateway's parsed root description. connection is its
        /// WANIPConnection or WANPPPConnection service, the one every call addresses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ScanSettings
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string currentElement;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string urlBase;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string presentationURL;
            public int level;
            public ServiceSettings commonInterface;
            public ServiceSettings connection;
            public ServiceSettings secondConnection;
            public ServiceSettings ipv6Firewall;
            public ServiceSettings parsing;

            public string controlURLSuffix
            {
                get { return this.connection.controlURL; }
            }

            public string commonInterfaceURLSuffix
            {
                get { return this.commonInterface.controlURL; }
            }

            public string descriptionURLSuffix
            {
                get { return this.connection.scpdURL; }
            }

            /// <summary>
            /// The service type that every call passes.
            /// </summary>
            public string GetServiceType()
            {
                return this.connection.serviceType;
            }
        }
    }
}
