/*
 * Declares Windows socket and IP Helper functions with the structures they exchange, for code that
 * waits on raw socket handles such as the NAT-PMP context's. The Select overloads let each set and
 * the timeout be passed either by reference or as IntPtr.Zero, and FdSet, TimeValue and WsaData
 * mirror the native layouts those calls read and write.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace App.Sockets
{
	internal class WinsockNative
	{
		/// <summary>
		/// A successful WSAStartup must be balanced by a WSACleanup, and other Winsock calls need
		/// it to have succeeded first.
		/// </summary>
		[DllImport("wsock32.dll", EntryPoint = "WSAStartup", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = false, BestFitMapping = false, ThrowOnUnmappableChar = true)]
		public static extern SocketError WSAStartup(short versionRequested, out WsaData data);
		
		[DllImport("wsock32.dll", EntryPoint = "WSACleanup", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = false)]
		public static extern int WSACleanup();
		
		/// <summary>
		/// Every Select overload binds the same entry point; IntPtr.Zero for a set leaves it out,
		/// and for the timeout makes select wait with no limit. Windows ignores nfds.
		/// </summary>
		[DllImport("wsock32.dll", EntryPoint = "select", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern int Select(int nfds, ref FdSet readFds, ref FdSet writeFds, ref FdSet exceptFds, ref TimeValue timeout);
		
		[DllImport("wsock32.dll", EntryPoint = "select", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern int Select(int nfds, ref FdSet readFds, ref FdSet writeFds, ref FdSet exceptFds, IntPtr timeout);
		
		[DllImport("wsock32.dll", EntryPoint = "select", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern int Select(int nfds, ref FdSet readFds, IntPtr writeFds, IntPtr exceptFds, ref TimeValue timeout);
		
		[DllImport("wsock32.dll", EntryPoint = "select", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern int Select(int nfds, ref FdSet readFds, IntPtr writeFds, IntPtr exceptFds, IntPtr timeout);
		
		[DllImport("wsock32.dll", EntryPoint = "select", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern int Select(int nfds, IntPtr readFds, ref FdSet writeFds, IntPtr exceptFds, ref TimeValue timeout);
		
		[DllImport("wsock32.dll", EntryPoint = "select", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern int Select(int nfds, IntPtr readFds, ref FdSet writeFds, IntPtr exceptFds, IntPtr timeout);
		
		[DllImport("wsock32.dll", EntryPoint = "select", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern int Select(int nfds, IntPtr readFds, IntPtr writeFds, ref FdSet exceptFds, ref TimeValue timeout);
		
		[DllImport("wsock32.dll", EntryPoint = "select", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern int Select(int nfds, IntPtr readFds, IntPtr writeFds, ref FdSet exceptFds, IntPtr timeout);
		
		[DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
		public static extern int SendARP(uint destinationIp, uint sourceIp, [In, Out] byte[] macAddress, ref int macAddressLength);
		
		/// <summary>
		/// Mirrors fd_set: a count followed by a fixed array of 64 handles, of which only the first
		/// count are used.
		/// </summary>
		public struct FdSet
		{
			public int count;
			
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
			public IntPtr[] handles;
			
			public static readonly int Size;
			
			public static readonly FdSet Empty;
			
			public const int FdSetSize = 64;
			
			public FdSet( int count )
			{
				this.count = count;
				// A zero count leaves handles null, as in Empty, so only a set built with a
				// nonzero count has an array to write handles into.
				this.handles = ( count != 0 ? new IntPtr[ 64 ] : null );
			}
			
			static FdSet()
			{
				// Computed once, from the marshalled layout rather than the managed one.
				Size = Marshal.SizeOf(typeof(FdSet));
				Empty = new FdSet(0);
			}
		}

		public struct TimeValue
		{
			/// <summary>
			/// Whole seconds plus a microsecond part, as in timeval: {1, 500000} means one and a
			/// half seconds.
			/// </summary>
			public int seconds;

			public int microseconds;
		}

		public struct WsaData
		{
			public short version;

			public short highVersion;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			public string description;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
			public string systemStatus;

			public short maxSockets;

			public short maxUdpDg;

			public int vendorInfo;
		}
	}
}
