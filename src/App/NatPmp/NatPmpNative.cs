/*
 * Binds the native NAT-PMP client library and mirrors its structures, so managed code can ask a
 * gateway for its public address and for port mappings. One NatPmpContext is passed by reference
 * to every call, so the library keeps its socket, pending request and retry count in that single
 * instance from InitNatPmp through CloseNatPmp. After a request is sent, GetNatPmpRequestTimeout
 * fills a TimeValue to wait with, and ReadNatPmpResponseOrRetry fills a NatPmpResponse; integer
 * returns are read against the constants below.
 */
using System.Runtime.InteropServices;

namespace App.NatPmp
{
	internal class NatPmpNative
	{
		[DllImport("natpmp.dll", EntryPoint = "initnatpmp")]
		public static extern int InitNatPmp(ref NatPmpContext context);
		
		[DllImport("natpmp.dll", EntryPoint = "closenatpmp")]
		public static extern int CloseNatPmp(ref NatPmpContext context);
		
		[DllImport("natpmp.dll", EntryPoint = "sendpublicaddressrequest")]
		public static extern int SendPublicAddressRequest(ref NatPmpContext context);
		
		[DllImport("natpmp.dll", EntryPoint = "sendnewportmappingrequest")]
		public static extern int SendNewPortMappingRequest(ref NatPmpContext context, int protocol, ushort privatePort, ushort publicPort, uint lifetime);
		
		[DllImport("natpmp.dll", EntryPoint = "getnatpmprequesttimeout")]
		public static extern int GetNatPmpRequestTimeout(ref NatPmpContext context, ref App.Sockets.WinsockNative.TimeValue timeout);
		
		[DllImport("natpmp.dll", EntryPoint = "readnatpmpresponseorretry")]
		public static extern int ReadNatPmpResponseOrRetry(ref NatPmpContext context, ref NatPmpResponse response);
		
		/// <summary>
		/// Returns the library's own static text, to be read with Marshal.PtrToStringAnsi: a
		/// string return would have the marshaller free it.
		/// </summary>
		[DllImport("natpmp.dll", EntryPoint = "strnatpmperr")]
		public static extern System.IntPtr StrNatPmpErr(int error);
		
		/// <summary>
		/// Result values are zero or positive and every Error value is negative, so the sign of a
		/// returned int tells the two groups apart.
		/// </summary>
		public const int ResultSuccess = 0;
		
		public const int ResultUnsupportedVersion = 1;
		
		public const int ResultNotAuthorized = 2;
		
		public const int OpcodeUdpMapping = 1;
		
		public const int OpcodeTcpMapping = 2;
		
		public const int ErrorSocketFailure = -1;
		
		public const int ErrorSendFailure = -2;
		
		public const int ErrorNetworkFailure = -3;
		
		public const int ErrorOutOfResources = -4;
		
		public const int ErrorUnsupportedOpcode = -5;
		
		public const int ErrorGeneralFailure = -6;
		
		public const int ErrorTimeout = -7;
		
		public const int ErrorBadRequest = -8;
		
		public const int ErrorNoData = -9;
		
		public const int ErrorBufferTooSmall = -10;
		
		public const int ErrorSocketError = -11;
		
		public const int ErrorRecvFailure = -12;
		
		public const int ErrorInvalidArgument = -14;
		
		public const int ErrorInvalidState = -15;
		
		public const int ErrorDeviceNotFound = -49;
		
		public const int ErrorMapFailed = -51;
		
		public const int ErrorAddressInUse = -52;
		
		public const int ErrorPortInUse = -53;
		
		public const int ErrorInitFailed = -100;
		
		/// <summary>
		/// Field order and types must match the native struct exactly because it is passed by
		/// reference; reordering or resizing one field shifts everything after it.
		/// </summary>
		public struct NatPmpContext
		{
			public int socket;

			[MarshalAs(UnmanagedType.I4)]
			public uint gateway;

			public int pendingRequestLength;

			public RequestBuffer requestBuffer;

			public int retries;

			public int port;

			public App.Sockets.WinsockNative.TimeValue timeout;

			[StructLayout(LayoutKind.Sequential, Size = 12)]
			public struct RequestBuffer
			{
				public byte element;
			}
		}
		
		/// <summary>
		/// externalAddressResponse and portMappingResponse both begin at offset 8 and share the
		/// same bytes, so only the one matching the request just answered holds meaningful values.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct NatPmpResponse
		{
			[FieldOffset(0)]
			public ushort opcode;

			[FieldOffset(2)]
			public ushort resultCode;

			[FieldOffset(4)]
			[MarshalAs(UnmanagedType.I4)]
			public uint epochTime;

			[FieldOffset(8)]
			public ExternalAddressPayload externalAddressResponse;

			[FieldOffset(8)]
			public PortMappingPayload portMappingResponse;

			public struct ExternalAddressPayload
			{
				[MarshalAs(UnmanagedType.I4)]
				public uint address;
			}

			public struct PortMappingPayload
			{
				[MarshalAs(UnmanagedType.U2)]
				public ushort privatePort;

				[MarshalAs(UnmanagedType.U2)]
				public ushort publicPort;

				[MarshalAs(UnmanagedType.U4)]
				public uint lifetime;
			}
		}
	}
}
