using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SyviTix.Core.Util;

/// <summary>Which local TCP ports are taken, and by which process.</summary>
public static class Ports
{
    /// <summary>True when something accepts connections on 127.0.0.1:<paramref name="port"/>.</summary>
    public static bool IsListening(int port)
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync(IPAddress.Loopback, port).Wait(TimeSpan.FromMilliseconds(500)) && client.Connected;
        }
        catch (AggregateException) { return false; }
        catch (SocketException) { return false; }
    }

    /// <summary>The process listening on the port, or null when it is free.</summary>
    public static (int Pid, string Name)? Owner(int port)
    {
        var pid = OperatingSystem.IsWindows() ? WindowsListener(port) : ProcListener(port);
        if (pid is null) return IsListening(port) ? (0, "another program") : null;
        try { return (pid.Value, Process.GetProcessById(pid.Value).ProcessName); }
        catch (ArgumentException) { return (pid.Value, "an exited process"); }
    }

    public static async Task<bool> WaitForListeningAsync(int port, TimeSpan timeout, Func<bool> abort)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            if (IsListening(port)) return true;
            if (abort()) return false;
            await Task.Delay(200);
        }
        return IsListening(port);
    }

    /// <summary>Linux: the socket inode of a LISTEN entry in /proc/net/tcp*, then the process holding it.</summary>
    private static int? ProcListener(int port)
    {
        var inodes = new HashSet<string>();
        foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            if (!File.Exists(table)) continue;
            foreach (var line in File.ReadLines(table).Skip(1))
            {
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 10 || f[3] != "0A") continue;
                var local = f[1];
                if (int.Parse(local[(local.LastIndexOf(':') + 1)..], NumberStyles.HexNumber) == port) inodes.Add(f[9]);
            }
        }
        if (inodes.Count == 0) return null;
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                foreach (var fd in Directory.EnumerateFileSystemEntries(Path.Combine(dir, "fd")))
                {
                    var target = new FileInfo(fd).LinkTarget;
                    if (target is not null && target.StartsWith("socket:[") && inodes.Contains(target[8..^1])) return pid;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>Windows: the owning PID from iphlpapi's TCP listener table.</summary>
    private static int? WindowsListener(int port)
    {
        int size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2 /* AF_INET */, 3 /* TCP_TABLE_OWNER_PID_LISTENER */, 0);
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buffer, ref size, false, 2, 3, 0) != 0) return null;
            var count = Marshal.ReadInt32(buffer);
            for (var i = 0; i < count; i++)
            {
                // MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote port, pid.
                var row = buffer + 4 + i * 24;
                var raw = Marshal.ReadInt32(row + 8);
                var localPort = ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);
                if (localPort == port) return Marshal.ReadInt32(row + 20);
            }
            return null;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);
}
