using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace IXMEDEX;

/// <summary>
/// The figures of the new tab's "Este PC" panel, as the JSON its script reads (NewTabPage). The page
/// asks every 3 s while it is in view, so a call only reads what Windows already knows. The public
/// addresses are the exception: they are looked up in the background, once per network, and the
/// calls in between give what was found.
/// </summary>
public static class SystemInfo
{
    static readonly object Sync = new();
    static long _idle, _busy, _at;
    static int _use;
    static string? _network = "", _ip4, _ip6;

    public static string Json()
    {
        var memory = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref memory);
        var disk = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
        var (localIp, wifi, ssid) = Network();
        lock (Sync)
        {
            // Another network (or none) may have another public address.
            if (localIp != _network) { _network = localIp; _ = LookUpPublic(); }
        }
        GetSystemPowerStatus(out var power);
        // BatteryFlag 128 is "no battery", 255 "unknown"; the lower bits say high, low, critical, charging.
        bool battery = power.BatteryFlag < 128 && power.BatteryLifePercent <= 100;
        return JsonSerializer.Serialize(new
        {
            type = "ixmedex-sysinfo",
            cpuUse = CpuUse(),
            cpu = CpuName.Value,
            cores = Environment.ProcessorCount,
            ramUsed = memory.ullTotalPhys - memory.ullAvailPhys,
            ramTotal = memory.ullTotalPhys,
            diskName = disk.Name.TrimEnd('\\'),
            diskFree = disk.AvailableFreeSpace,
            diskTotal = disk.TotalSize,
            localIp,
            netKind = wifi ? "wifi" : "cable",
            wifi = ssid,
            battery = battery ? power.BatteryLifePercent : (int?)null,
            charging = (power.BatteryFlag & 8) != 0,
            uptime = Environment.TickCount64 / 1000,
            windows = WindowsName.Value,
            ip4 = _ip4,
            ip6 = _ip6,
        });
    }

    // Share of the time the processors were busy since the last reading (the page asks every 3 s);
    // the very first one measures a quarter of a second.
    static int CpuUse()
    {
        lock (Sync)
        {
            // Pages asking at the same moment share one reading: a few milliseconds say nothing.
            if (Environment.TickCount64 - _at < 1000) return _use;
            if (_at == 0) { Times(out _idle, out _busy); Thread.Sleep(250); }
            Times(out var idle, out var busy);
            long waited = idle - _idle, worked = busy - _busy;
            (_idle, _busy, _at) = (idle, busy, Environment.TickCount64);
            return _use = waited + worked > 0 ? (int)Math.Round(100.0 * worked / (waited + worked)) : 0;
        }
    }

    static void Times(out long idle, out long busy)
    {
        GetSystemTimes(out idle, out var kernel, out var user);
        // The kernel time includes the idle time.
        busy = kernel - idle + user;
    }

    static readonly Lazy<string> CpuName = new(() =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString", null) as string ?? "");

    // ProductName still says "Windows 10" on Windows 11; the build number tells them apart.
    static readonly Lazy<string> WindowsName = new(() =>
    {
        const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        var name = Registry.GetValue(key, "ProductName", null) as string ?? "Windows";
        if (Environment.OSVersion.Version.Build >= 22000) name = name.Replace("Windows 10", "Windows 11");
        return Registry.GetValue(key, "DisplayVersion", null) is string version ? name + " " + version : name;
    });

    // The adapter that leads out (it has a gateway): its address, IPv4 first, and for Wi-Fi the
    // network's name. With none, the PC is offline.
    static (string? Ip, bool Wifi, string? Ssid) Network()
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up
                || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var ip = adapter.GetIPProperties();
            if (ip.GatewayAddresses.Count == 0) continue;
            var address = ip.UnicastAddresses.Select(a => a.Address).Where(a => !a.IsIPv6LinkLocal)
                .OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).FirstOrDefault();
            if (address == null) continue;
            bool wifi = adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            return (address.ToString(), wifi, wifi ? Ssid(Guid.Parse(adapter.Id)) : null);
        }
        return (null, false, null);
    }

    // The Wi-Fi network's name, from the WLAN service's current connection of that adapter.
    static string? Ssid(Guid adapter)
    {
        if (WlanOpenHandle(2, 0, out _, out var handle) != 0) return null;
        try
        {
            if (WlanQueryInterface(handle, ref adapter, 7 /* current_connection */, 0, out _, out var data, 0) != 0) return null;
            try
            {
                // WLAN_CONNECTION_ATTRIBUTES: state, mode and the 256-character profile name, then
                // the SSID's length and its (at most 32) bytes.
                var bytes = new byte[Math.Min(Marshal.ReadInt32(data, 520), 32)];
                Marshal.Copy(data + 524, bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(bytes);
            }
            finally { WlanFreeMemory(data); }
        }
        finally { WlanCloseHandle(handle, 0); }
    }

    static async Task LookUpPublic()
    {
        var (v4, v6) = (PublicIp(AddressFamily.InterNetwork), PublicIp(AddressFamily.InterNetworkV6));
        (_ip4, _ip6) = (await v4, await v6);
    }

    // Cloudflare's speed-test server, which the page already asks for the operator, answers over
    // both IPv4 and IPv6 and says which address asked (clientIp). The connection is held to one
    // family, so each answer is that family's address; null where the network has no such route.
    static async Task<string?> PublicIp(AddressFamily family)
    {
        try
        {
            using var http = new HttpClient(new SocketsHttpHandler
            {
                ConnectCallback = async (context, token) =>
                {
                    var socket = new Socket(family, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        await socket.ConnectAsync(context.DnsEndPoint, token);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch { socket.Dispose(); throw; }
                },
            }) { Timeout = TimeSpan.FromSeconds(10) };
            using var meta = JsonDocument.Parse(await http.GetStringAsync("https://speed.cloudflare.com/meta"));
            return meta.RootElement.GetProperty("clientIp").GetString();
        }
        catch { return null; }
    }

    struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
            ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll")]
    static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    // FILETIME is two 32-bit halves, low first: read as one 64-bit count of 100 ns.
    [DllImport("kernel32.dll")]
    static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("wlanapi.dll")]
    static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiatedVersion, out nint handle);

    [DllImport("wlanapi.dll")]
    static extern uint WlanQueryInterface(nint handle, ref Guid adapter, int opCode, nint reserved,
        out uint dataSize, out nint data, nint valueType);

    [DllImport("wlanapi.dll")]
    static extern void WlanFreeMemory(nint memory);

    [DllImport("wlanapi.dll")]
    static extern uint WlanCloseHandle(nint handle, nint reserved);
}
