using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WpfDash;

/// <summary>
/// Local addresses for the Chat tab: the "join address" and VPN awareness. UDP connect() sends
/// nothing; it's just a cheap local route query. The public IP lookup is cached for a while.
///
/// VPN adapters are detected by interface name and description: Tailscale, ZeroTier, Hamachi,
/// WireGuard, Radmin and NordVPN (NordLynx). Everything else that is up is listed as LAN.
///
/// This is informational, not a security boundary; LAN addresses are always listed too, so a
/// rig without a tunnel adapter still works.
/// </summary>
public static class NetInfo
{
    /// Local IP of the interface used to reach the internet (no packets sent).
    public static string? PrimaryLocalIp()
    {
        try
        {
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sock.Connect("8.8.8.8", 65530);
            return (sock.LocalEndPoint as IPEndPoint)?.Address.ToString();
        }
        catch { return null; }
    }

    // Virtual-tunnel markers, matched case-insensitively against each interface's
    // Description + Name. The first match wins.
    private static readonly (string Marker, string Pretty)[] VpnMarkers =
    [
        ("tailscale", "Tailscale"),
        ("zerotier",  "ZeroTier"),
        ("hamachi",   "Hamachi"),
        ("wireguard", "WireGuard"),
        ("radmin",    "Radmin"),
        ("nordlynx",  "NordVPN"),
    ];
    // Adapters that also carry IPv4 addresses but are never reachable as "your PC"; these
    // are skipped entirely.
    private static readonly string[] SkipMarkers = ["loopback", "vmware", "virtualbox", "hyper-v",
        "vethernet", "bluetooth", "npcap", "docker"];

    /// <summary>One usable IPv4 with a label: the VPN name, or "LAN".</summary>
    public readonly record struct Addr(string Label, string Ip, bool IsVpn);

    public static List<Addr> LocalAddresses()
    {
        var list = new List<Addr>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                string tag = (nic.Description + " " + nic.Name).ToLowerInvariant();
                if (SkipMarkers.Any(m => tag.Contains(m))) continue;
                string? vpn = VpnMarkers.FirstOrDefault(v => tag.Contains(v.Marker)).Pretty;

                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = ua.Address.ToString();
                    if (ip.StartsWith("169.254.")) continue;           // APIPA, useless
                    if (list.Any(x => x.Ip == ip)) continue;           // de-dup multi-homed
                    list.Add(new Addr(vpn ?? "LAN", ip, vpn is not null));
                }
            }
        }
        catch { }
        // Primary outbound address floats to the top, then VPN addresses, then the LAN rest.
        string? primary = PrimaryLocalIp();
        return list
            .OrderByDescending(a => a.Ip == primary)
            .ThenByDescending(a => a.IsVpn)
            .ToList();
    }

    // --- public (WAN) IP, best effort, lets the driver share an address from behind their router ---
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static string? _publicIp;
    private static DateTime _publicIpAtUtc;
    /// <summary>Where the IP is asked for, for the Chat privacy notice; one URL is tried, then the fallback.</summary>
    public const string PublicIpSource = "checkip.amazonaws.com, then api.ipify.org";
    public static string? PublicIp => _publicIp;

    /// <summary>One GET to a plain-text "what is my IP" endpoint; cached 15 min; returns the last known
    /// value (or null) if offline. No data sent.</summary>
    public static async Task<string?> RefreshPublicIpAsync(bool force = false)
    {
        if (!force && _publicIp is not null && DateTime.UtcNow - _publicIpAtUtc < TimeSpan.FromMinutes(15))
            return _publicIp;
        foreach (var url in new[] { "https://checkip.amazonaws.com", "https://api.ipify.org" })
        {
            try
            {
                var ip = (await Http.GetStringAsync(url)).Trim();
                if (IPAddress.TryParse(ip, out _)) { _publicIp = ip; _publicIpAtUtc = DateTime.UtcNow; return ip; }
            }
            catch { /* next one */ }
        }
        return _publicIp;
    }
}
