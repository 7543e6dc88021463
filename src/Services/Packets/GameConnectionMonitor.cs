/*
 * Keeps a snapshot of the established TCP connections owned by processes named AION2, read from
 * the Windows extended TCP tables for IPv4 and IPv6. Captured packet endpoints are matched against
 * that snapshot, and it also yields port lists for a capture filter. When a game socket points at
 * a loopback port, the processes listening on that port are found, and their established
 * non-loopback connections are kept as a second "booster" list. Every public query first calls
 * RefreshIfNeeded, which rebuilds both lists at most every 750 ms, then reads them under _sync.
 * Both lists are replaced whole on refresh and never changed in place.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace AionDropTracker.Services.Packets;

internal sealed class GameConnectionMonitor
{
	internal sealed record GameConnection(int ProcessId, string Process, ushort LocalPort, IPAddress RemoteAddress, ushort RemotePort, bool IsGlobalClient);
	private readonly object _sync = new();
	/// <summary>
	/// Starts at DateTime.MinValue, so the first query always triggers a table read.
	/// </summary>
	private DateTime _refreshed;
	private List<GameConnection> _connections = new();
	private List<GameConnection> _upstream = new();

	/// <summary>
	/// Only ports and the remote address are compared; local addresses are ignored. The packet is
	/// first tried as sent by the game (source is the local socket), then as received. Null is
	/// returned when either address string does not parse.
	/// </summary>
	internal GameConnection? Find(string source, ushort sourcePort, string destination, ushort destinationPort)
	{
		RefreshIfNeeded();
		if (!IPAddress.TryParse(source, out var sourceAddress) || !IPAddress.TryParse(destination, out var destinationAddress))
			return null;
		lock (_sync)
		{
			return _connections.FirstOrDefault(c =>
				c.LocalPort == sourcePort && c.RemotePort == destinationPort && (c.RemoteAddress is null || c.RemoteAddress.Equals(destinationAddress)))
				?? _connections.FirstOrDefault(c =>
				c.LocalPort == destinationPort && c.RemotePort == sourcePort && (c.RemoteAddress is null || c.RemoteAddress.Equals(sourceAddress)));
		}
	}
	/// <summary>
	/// Unlike Find, the remote address must match exactly, in either direction.
	/// </summary>
	internal GameConnection? FindUpstream(string source, ushort sourcePort, string destination, ushort destinationPort)
	{
		RefreshIfNeeded();
		if (!IPAddress.TryParse(source, out var sourceAddress) || !IPAddress.TryParse(destination, out var destinationAddress))
			return null;
		lock (_sync)
		{
			return _upstream.FirstOrDefault(c => c.LocalPort == sourcePort && c.RemotePort == destinationPort && destinationAddress.Equals(c.RemoteAddress))
				?? _upstream.FirstOrDefault(c => c.LocalPort == destinationPort && c.RemotePort == sourcePort && sourceAddress.Equals(c.RemoteAddress));
		}
	}
	private static List<GameConnection> ReadUpstream(List<GameConnection> game)
	{
		var result = new List<GameConnection>();
		// Collects the remote ports of game sockets connected to loopback, which are the ports
		// some local process must be listening on.
		var proxyPorts = game.Where(c => c.RemoteAddress is not null && IPAddress.IsLoopback(c.RemoteAddress)).Select(c => c.RemotePort).ToHashSet();
		if (proxyPorts.Count == 0) return result;
		var rows = ReadRows4();
		// State 2 is LISTEN and state 5 is ESTABLISHED in the Windows TCP state numbering; this
		// picks the PIDs listening on those loopback ports.
		var targets = rows.Where(r => r.State == 2 && proxyPorts.Contains(r.LocalPort)).Select(r => r.OwningPid).ToHashSet();
		foreach (var row in rows)
			if (row.State == 5 && targets.Contains(row.OwningPid) && !IPAddress.IsLoopback(row.RemoteAddress))
				result.Add(new GameConnection((int)row.OwningPid, "booster", row.LocalPort, row.RemoteAddress, row.RemotePort, false));
		return result;
	}
	/// <summary>
	/// Returns every IPv4 row unfiltered, so ReadUpstream can match listeners and their outbound
	/// sockets in one table.
	/// </summary>
	private static List<(uint State, uint OwningPid, ushort LocalPort, IPAddress RemoteAddress, ushort RemotePort)> ReadRows4()
	{
		var rows = new List<(uint, uint, ushort, IPAddress, ushort)>();
		try
		{
			// The first call, with a null buffer, only reports the needed size (family 2 is IPv4,
			// class 5 includes owner PIDs). If the table grows before the second call, that call
			// fails and the rows come back empty.
			var size = 0; GetExtendedTcpTable(IntPtr.Zero, ref size, true, 2, 5, 0); if (size <= 0) return rows;
			var table = Marshal.AllocHGlobal(size);
			// The buffer starts with a 32-bit row count, followed by fixed-size rows.
			try { if (GetExtendedTcpTable(table, ref size, true, 2, 5, 0) != 0) return rows; var count = Marshal.ReadInt32(table); var p = table + sizeof(int); for (var i = 0; i < count; i++) { var r = Marshal.PtrToStructure<MibTcpRow4>(p); rows.Add((r.State, r.OwningPid, Port(r.LocalPort), new IPAddress((long)r.RemoteAddress), Port(r.RemotePort))); p += Marshal.SizeOf<MibTcpRow4>(); } }
			finally { Marshal.FreeHGlobal(table); }
		}
		catch
		{
			// Connection metadata is diagnostic only; packet parsing must not stop if Windows refuses this table read.
		}
		return rows;
	}

	internal bool HasGameSockets() { RefreshIfNeeded(); lock (_sync) return _connections.Count > 0; }
	/// <summary>
	/// Loopback-only game sockets do not count unless an upstream connection was found behind them.
	/// </summary>
	internal bool HasConnections() { RefreshIfNeeded(); lock (_sync) return _connections.Any(c => c.RemoteAddress is not null && !IPAddress.IsLoopback(c.RemoteAddress)) || _upstream.Count > 0; }
	/// <summary>Ports for the capture filter, from the sockets last read.</summary>
	internal SortedSet<int> FilterPorts() { RefreshIfNeeded(); lock (_sync) return FilterPorts(_connections, _upstream); }
	/// <summary>
	/// Empty (capture everything) while no game socket with a server port other than 80/443 is known;
	/// else the game's server ports and the booster's upstream ports, without 80/443, plus the server
	/// port 13328.
	/// </summary>
	internal static SortedSet<int> FilterPorts(IEnumerable<GameConnection> game, IEnumerable<GameConnection> upstream)
	{
		static bool Web(int port) => port is 80 or 443;
		// Example: game remote ports {0, 443, 7777} give {7777}; if that set is empty, nothing
		// else is added and the empty set is returned.
		var ports = new SortedSet<int>(game.Select(c => (int)c.RemotePort).Where(p => p != 0 && !Web(p)));
		if (ports.Count == 0) return ports;
		// Continuing the example, upstream ports {80, 9000} add 9000, and the next line gives
		// {7777, 9000, 13328}.
		ports.UnionWith(upstream.Select(c => (int)c.RemotePort).Where(p => p != 0 && !Web(p)));
		ports.Add(13328);
		return ports;
	}
	private void RefreshIfNeeded()
	{
		// The unlocked check keeps frequent queries off the lock; the repeated check inside stops
		// a thread that waited on the lock from reading the tables again.
		if ((DateTime.UtcNow - _refreshed).TotalMilliseconds < 750)
			return;
		lock (_sync)
		{
			if ((DateTime.UtcNow - _refreshed).TotalMilliseconds < 750)
				return;
			// 2 and 23 are the IPv4 and IPv6 address families.
			_connections = ReadTcpTable(2).Concat(ReadTcpTable(23)).ToList();
			// Must run after _connections is rebuilt, since the loopback ports come from the new
			// list.
			_upstream = ReadUpstream(_connections);
			_refreshed = DateTime.UtcNow;
		}
	}

	private const int TcpTableOwnerPidAll = 5;

	private static List<GameConnection> ReadTcpTable(int addressFamily)
	{
		var result = new List<GameConnection>();
		try
		{
			var size = 0;
			GetExtendedTcpTable(IntPtr.Zero, ref size, true, addressFamily, TcpTableOwnerPidAll, 0);
			if (size <= 0)
				return result;

			var table = Marshal.AllocHGlobal(size);
			try
			{
				if (GetExtendedTcpTable(table, ref size, true, addressFamily, TcpTableOwnerPidAll, 0) != 0)
					return result;
				var count = Marshal.ReadInt32(table);
				var pointer = table + sizeof(int);
				// IPv4 and IPv6 rows have different sizes, so the pointer step depends on the
				// family.
				var rowSize = addressFamily == 2 ? Marshal.SizeOf<MibTcpRow4>() : Marshal.SizeOf<MibTcpRow6>();
				for (var i = 0; i < count; i++)
				{
					if (addressFamily == 2)
					{
						var row = Marshal.PtrToStructure<MibTcpRow4>(pointer);
						pointer += rowSize;
						// Skips rows that are not established or not owned by a game process.
						if (row.State == 5 && TryGetGameProcess(row.OwningPid, out var label, out var global))
							result.Add(new((int)row.OwningPid, label, Port(row.LocalPort), new IPAddress((long)row.RemoteAddress), Port(row.RemotePort), global));
						continue;
					}
					var ipv6 = Marshal.PtrToStructure<MibTcpRow6>(pointer);
					pointer += rowSize;
					if (ipv6.State == 5 && TryGetGameProcess(ipv6.OwningPid, out var ipv6Label, out var ipv6Global))
						result.Add(new((int)ipv6.OwningPid, ipv6Label, Port(ipv6.LocalPort), new IPAddress(ipv6.RemoteAddress, (long)ipv6.RemoteScope), Port(ipv6.RemotePort), ipv6Global));
				}
			}
			finally
			{
				Marshal.FreeHGlobal(table);
			}
		}
		// Connection metadata is supplementary to packet parsing; Windows can deny one TCP table read at a time.
		catch
		{
		}
		return result;
	}

	private static bool TryGetGameProcess(uint pid, out string label, out bool global)
	{
		label = $"pid {pid}";
		global = false;
		// Excludes this program's own sockets.
		if ((int)pid == Environment.ProcessId)
			return false;
		try
		{
			using var process = Process.GetProcessById((int)pid);
			var name = process.ProcessName;
			if (!name.Equals("AION2", StringComparison.OrdinalIgnoreCase))
				return false;
			label = $"{name} ({pid})";
			// Marks the client as global only when its executable path lies under a Steam
			// library's AION2 folder. An empty path from ImagePath yields false.
			global = ImagePath(pid).Contains(@"\steamapps\common\AION2\", StringComparison.OrdinalIgnoreCase);
			return true;
		}
		catch
		{
			return false; // The PID may disappear between the TCP table read and this diagnostic Process lookup.
		}
	}

	private static string ImagePath(uint pid)
	{
		// 0x1000 is the limited query-information access right, enough for reading the image name.
		var handle = OpenProcess(0x1000, false, pid);
		if (handle == IntPtr.Zero)
			return string.Empty;
		try
		{
			var sb = new StringBuilder(1024);
			var size = sb.Capacity;
			// On success size holds the characters written, so only that part of the buffer is
			// returned.
			return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, size) : string.Empty;
		}
		finally
		{
			CloseHandle(handle);
		}
	}

	/// <summary>
	/// Table ports are in network byte order in the low 16 bits; swapping the bytes gives the host
	/// value, for example 0x5000 becomes 80.
	/// </summary>
	private static ushort Port(uint value) => (ushort)(((value >> 8) & 0xff) | ((value << 8) & 0xff00));
	[DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
	[DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
	[DllImport("iphlpapi.dll", SetLastError = true)] private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int classType, uint reserved);
	[StructLayout(LayoutKind.Sequential)] private struct MibTcpRow4 { public uint State; public uint LocalAddress; public uint LocalPort; public uint RemoteAddress; public uint RemotePort; public uint OwningPid; }
	/// <summary>
	/// Field order follows the IPv6 owner-PID row, where State comes after the addresses rather
	/// than first as in the IPv4 row.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)] private struct MibTcpRow6 { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] LocalAddress; public uint LocalScope; public uint LocalPort; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] RemoteAddress; public uint RemoteScope; public uint RemotePort; public uint State; public uint OwningPid; }
}
