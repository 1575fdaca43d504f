using System.Runtime.InteropServices;

namespace Wrap.Helpers;

/// <summary>
/// Pristup k systemovej tabulke TCP spojeni cez iphlpapi.dll. Zisti, ktory proces
/// (PID) drzi port v rezime LISTEN.
/// </summary>
internal static class WindowsTcpTable
{
	/// <summary>
	/// Only IPv4 is queried, so listeners bound only to IPv6 are not reported.
	/// </summary>
	private const int AF_INET = 2;
	/// <summary>
	/// The listener-only table class returns LISTEN rows alone, which is why the state field is
	/// never checked.
	/// </summary>
	private const int TCP_TABLE_OWNER_PID_LISTENER = 3;
	private const uint ERROR_INSUFFICIENT_BUFFER = 122;
	private const uint NO_ERROR = 0;

	[DllImport("iphlpapi.dll", SetLastError = true)]
	private static extern uint GetExtendedTcpTable(
		nint pTcpTable,
		ref int dwOutBufLen,
		bool sort,
		int ipVersion,
		int tblClass,
		int reserved);

	[StructLayout(LayoutKind.Sequential)]
	private struct MIB_TCPROW_OWNER_PID
	{
		public uint state;
		public uint localAddr;
		public uint localPort;
		public uint remoteAddr;
		public uint remotePort;
		public uint owningPid;
	}

	/// <summary>
	/// Vrati PIDy procesov, ktore maju na danom porte listener (LISTEN).
	/// Port je v hostitelskom poradi bajtov.
	/// </summary>
	public static List<int> GetListenerPids(int port)
	{
		var pids = new List<int>();

		nint buffer = IntPtr.Zero;

		try
		{
			// Prvy dotaz zisti velkost potrebneho buffera.
			int bufLen = 0;
			uint result = GetExtendedTcpTable(IntPtr.Zero, ref bufLen, false, AF_INET, TCP_TABLE_OWNER_PID_LISTENER, 0);
			// With a null buffer the call normally fails with insufficient buffer and writes the
			// needed size to bufLen. Any other error yields an empty list.
			if (result != ERROR_INSUFFICIENT_BUFFER && result != NO_ERROR)
			{
				return pids;
			}

			buffer = Marshal.AllocHGlobal(bufLen);
			// If the table grows between the two calls this fails and an empty list comes back,
			// with no retry.
			result = GetExtendedTcpTable(buffer, ref bufLen, false, AF_INET, TCP_TABLE_OWNER_PID_LISTENER, 0);
			if (result != NO_ERROR)
			{
				return pids;
			}

			// Prva polozka je dwNumEntries (unsigned int), potom pole MIB_TCPROW_OWNER_PID.
			int numEntries = Marshal.ReadInt32(buffer);
			int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();
			nint rowPtr = nint.Add(buffer, sizeof(int));

			for (int i = 0; i < numEntries; i++)
			{
				MIB_TCPROW_OWNER_PID row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);

				// Porty su v sietovom poradi bajtov (big endian) - prevod na hostitelske poradie.
				var localPort = (int)(((row.localPort & 0xFF) << 8) | ((row.localPort >> 8) & 0xFF));
				// A process listening on the same port on several addresses is listed once.
				if (localPort == port && !pids.Contains((int)row.owningPid))
				{
					pids.Add((int)row.owningPid);
				}

				rowPtr = nint.Add(rowPtr, rowSize);
			}
		}
		catch
		{
			// Pri chybe vrati doteraz najdene PIDy.
			return pids;
		}
		finally
		{
			// This runs on every exit, including the early returns and the catch, so the buffer is
			// always freed.
			if (buffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		return pids;
	}
}
