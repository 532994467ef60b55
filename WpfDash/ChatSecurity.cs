using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WpfDash;

/// <summary>Failed room-password guesses per address; <see cref="MaxFails"/> in a row bans it for <see cref="Ban"/>.</summary>
public sealed class ChatLockout
{
    public const int MaxFails = 5;
    public static readonly TimeSpan Ban = TimeSpan.FromMinutes(10);
    readonly Dictionary<IPAddress, (int Fails, DateTime Until)> _seen = new();

    public bool IsBanned(IPAddress ip) { lock (_seen) return _seen.TryGetValue(ip, out var e) && e.Until > DateTime.UtcNow; }

    /// <summary>Counts one failure; true when it is the one that starts a ban.</summary>
    public bool Fail(IPAddress ip)
    {
        lock (_seen)
        {
            _seen.TryGetValue(ip, out var e);
            bool ban = ++e.Fails >= MaxFails;
            if (ban) { e.Fails = 0; e.Until = DateTime.UtcNow + Ban; }
            _seen[ip] = e;
            return ban;
        }
    }

    public void Success(IPAddress ip) { lock (_seen) _seen.Remove(ip); }
}

/// <summary>The host's self-signed TLS certificate, kept (with its key) beside the chat settings.</summary>
public static class ChatCerts
{
    static string PathFile => Path.Combine(ChatSettings.Dir, "driver-chat-cert.pfx");

    /// <summary>SHA-256 of the certificate, upper-case hex; "" for none.</summary>
    public static string Thumb(X509Certificate? cert) => cert is null ? "" : cert.GetCertHashString(HashAlgorithmName.SHA256);

    public static X509Certificate2 LoadOrCreate()
    {
        if (File.Exists(PathFile)) return X509CertificateLoader.LoadPkcs12FromFile(PathFile, null);
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=driver-chat", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        var pfx = made.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(ChatSettings.Dir);
        File.WriteAllBytes(PathFile, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, null); // reloaded so the key is usable by the TLS stack on Windows
    }

    /// <summary>The first 16 hex digits in groups of four, for reading out.</summary>
    public static string Pretty(string thumb)
    {
        if (thumb.Length == 0) return "(none)";
        var t = thumb.Length > 16 ? thumb[..16] : thumb;
        return string.Join("-", t.Chunk(4).Select(c => new string(c)));
    }
}

/// <summary>Room password: the host keeps a salted PBKDF2 verifier, a joiner answers a nonce with an HMAC of it.</summary>
public static class ChatPassword
{
    public static bool TryParse(string store, out byte[] salt, out byte[] verifier)
    {
        salt = verifier = [];
        var parts = (store ?? "").Split(':');
        if (parts.Length != 3 || parts[0] != "v1") return false;
        try { salt = Convert.FromBase64String(parts[1]); verifier = Convert.FromBase64String(parts[2]); }
        catch (FormatException) { return false; }
        return salt.Length == 16 && verifier.Length == 32;
    }

    public static byte[] Verifier(string pw, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public static byte[] Proof(byte[] verifier, byte[] nonce) => HMACSHA256.HashData(verifier, nonce);

    public static bool Verify(byte[] verifier, byte[] nonce, byte[] proof) => CryptographicOperations.FixedTimeEquals(Proof(verifier, nonce), proof);

    public static string Store(string plain)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"v1:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(Verifier(plain, salt))}";
    }
}

/// <summary>Address rules for joiners.</summary>
public static class ChatAddr
{
    /// <summary>Is <paramref name="ip"/> on the list (addresses or CIDR ranges, split by commas, semicolons or spaces)? An empty list allows all.</summary>
    public static bool Allowed(string allowList, IPAddress ip)
    {
        if (string.IsNullOrWhiteSpace(allowList)) return true;
        ip = Plain(ip);
        foreach (var entry in allowList.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split('/');
            if (!IPAddress.TryParse(parts[0], out var net)) continue;
            net = Plain(net);
            int bits = net.GetAddressBytes().Length * 8;
            if (parts.Length == 2 && !(int.TryParse(parts[1], out bits) && bits >= 0 && bits <= net.GetAddressBytes().Length * 8)) continue;
            if (InRange(ip, net, bits)) return true;
        }
        return false;
    }

    /// <summary>Loopback, LAN, link-local and carrier-grade NAT (tunnel VPN) addresses.</summary>
    public static bool IsPrivate(IPAddress ip)
    {
        ip = Plain(ip);
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6) return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
        return InRange(ip, IPAddress.Parse("10.0.0.0"), 8) || InRange(ip, IPAddress.Parse("172.16.0.0"), 12)
            || InRange(ip, IPAddress.Parse("192.168.0.0"), 16) || InRange(ip, IPAddress.Parse("169.254.0.0"), 16)
            || InRange(ip, IPAddress.Parse("100.64.0.0"), 10);
    }

    static IPAddress Plain(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    static bool InRange(IPAddress ip, IPAddress net, int bits)
    {
        byte[] a = ip.GetAddressBytes(), b = net.GetAddressBytes();
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length && bits > 0; i++, bits -= 8)
        {
            int mask = bits >= 8 ? 0xFF : (0xFF << (8 - bits)) & 0xFF;
            if ((a[i] & mask) != (b[i] & mask)) return false;
        }
        return true;
    }
}

/// <summary>The joiner's copy of the room password, protected for this Windows user. Without DPAPI both give "".</summary>
public static class ChatDpapi
{
    public static string Protect(string plain)
    {
        try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }

    public static string Unprotect(string blob)
    {
        if (string.IsNullOrEmpty(blob)) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(blob), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }
}
