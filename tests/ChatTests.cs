/*
 * Runs two DriverChatSession instances against each other over loopback TCP. One session hosts on
 * a free port and the other joins, then each test polls public state such as MyId, PeerCount,
 * History, Status and IsJoined until it settles. The tests cover text in both directions with
 * repeated leave and rejoin, TLS certificate pinning, the room password handshake and its lockout,
 * host approval, and the address allow list. The password test speaks raw bytes through Raw,
 * ReadFrame and Answer, so it can drive the handshake without a client session.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WpfDash;
using Xunit;

namespace Dash.Tests;

public class ChatTests
{
    /// <summary>
    /// Binding port 0 lets the OS choose an unused port. The listener is stopped before returning,
    /// so the port can be bound by the host.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    /// <summary>
    /// Polls every 25 ms until the condition holds or about ms milliseconds pass, then asserts once
    /// more so a timeout fails the test. With the default of 8000 that is at most 320 polls.
    /// </summary>
    static async Task Until(Func<bool> ok, int ms = 8000)
    {
        for (int t = 0; t < ms && !ok(); t += 25) await Task.Delay(25);
        Assert.True(ok());
    }

    /// <summary>
    /// Matches a substring in any history entry whatever its sender, which also catches host-side
    /// notices such as refusals and bans.
    /// </summary>
    static bool Said(DriverChatSession s, string part) => s.History.Any(m => m.Text.Contains(part));

    /// <summary>
    /// Only TLS is switched off here. Tests that pass new ChatSettings() get TLS on, as the
    /// thumbprint and "encrypted" checks below show.
    /// </summary>
    static ChatSettings Plain() => new() { UseTls = false };

    [Fact]
    public async Task HostAndJoin_TextBothWays_SurvivesLeaveThenJoin()
    {
        int port = FreePort();
        using var host = new DriverChatSession();
        using var joiner = new DriverChatSession();
        Assert.True(host.Host(port, "Hosty", Plain()));
        // The port comes from the "address:port" string rather than the separate argument of 1,
        // since the wait below only passes if the joiner reaches the host on port.
        Assert.True(joiner.Join($"127.0.0.1:{port}", 1, "Joe", Plain()));
        // MyId above zero shows the host has assigned the joiner an id, and each side counts the
        // other as its one peer.
        await Until(() => joiner.MyId > 0 && host.PeerCount == 1 && joiner.PeerCount == 1);
        Assert.Equal("Hosty", joiner.PeersSnapshot[0].Name);

        joiner.SendText("box this lap");
        await Until(() => host.History.Any(m => m.From == "Joe" && m.Text == "box this lap"));
        host.SendText("copy");
        await Until(() => joiner.History.Any(m => m.From == "Hosty" && m.Text == "copy"));

        // the old link's teardown must not clear the new session
        for (int i = 0; i < 3; i++)
        {
            joiner.Leave();
            Assert.True(joiner.Join("127.0.0.1", port, "Joe", Plain()));
            await Until(() => joiner.MyId > 0 && joiner.PeerCount == 1);
            // The 100 ms pause gives the torn-down link time to run its cleanup before IsJoined is
            // checked on the new one.
            await Task.Delay(100);
            Assert.True(joiner.IsJoined);
        }
        // After three cycles the host still counts one peer, so each old link is dropped on the
        // host side as well.
        await Until(() => host.PeerCount == 1);
    }

    [Fact]
    public async Task Tls_PinsHostOnFirstUse_RefusesChangedCertificate()
    {
        int port = FreePort();
        using var host = new DriverChatSession();
        Assert.True(host.Host(port, "H", new ChatSettings()));
        // The host's certificate thumbprint is exposed as 64 uppercase hex characters.
        Assert.Matches("^[0-9A-F]{64}$", host.HostThumb);

        var sec = new ChatSettings();
        using var joiner = new DriverChatSession();
        joiner.Join("127.0.0.1", port, "J", sec);
        await Until(() => joiner.MyId > 0);
        Assert.Contains("encrypted", joiner.SecuritySummary);
        // The first TLS join stores the host's thumbprint in the caller's settings, keyed by
        // address. The same sec object is reused below, so the pin carries into the later joins.
        Assert.Equal(host.HostThumb, sec.PinnedHosts["127.0.0.1"]);
        joiner.SendText("over tls");
        await Until(() => Said(host, "over tls"));

        joiner.Leave();
        // Sixty-four 'A's can never equal the real thumbprint, so the next join sees a changed
        // certificate and is refused.
        sec.PinnedHosts["127.0.0.1"] = new string('A', 64);
        joiner.Join("127.0.0.1", port, "J", sec);
        await Until(() => !joiner.IsJoined);
        Assert.Contains("HOST CERTIFICATE CHANGED", joiner.Status);

        // a pinned host that offers no encryption is refused, not joined in clear text
        int plainPort = FreePort();
        using var plain = new DriverChatSession();
        Assert.True(plain.Host(plainPort, "H", Plain()));
        joiner.Join("127.0.0.1", plainPort, "J", sec);
        await Until(() => !joiner.IsJoined);
        Assert.Contains("offers no encryption", joiner.Status);
        // The refused joiner was never counted as a peer by the plain host.
        Assert.Equal(0, plain.PeerCount);

        // the certificate is kept on disk, so a restarted host keeps its pin
        using var again = new DriverChatSession();
        // A second host built from default settings reports the same thumbprint, so it loaded the
        // stored certificate rather than making a new one.
        Assert.True(again.Host(0, "H", new ChatSettings()));
        Assert.Equal(host.HostThumb, again.HostThumb);
    }

    /// <summary>
    /// Connects a bare TcpClient and reads the fixed 9-byte greeting that the host sends first. The
    /// read is cancelled after 5 s.
    /// </summary>
    static async Task<(TcpClient Tcp, NetworkStream S, byte[] Greet)> Raw(int port)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var s = tcp.GetStream();
        var g = new byte[9];
        await s.ReadExactlyAsync(g, new CancellationTokenSource(5000).Token);
        return (tcp, s, g);
    }

    /// <summary>
    /// A frame is read as 1 type byte, then a 32-bit length decoded by BitConverter in machine byte
    /// order, then that many body bytes. Both reads share one 5 s timeout.
    /// </summary>
    static async Task<(byte Type, byte[] Body)> ReadFrame(Stream s)
    {
        var ct = new CancellationTokenSource(5000).Token;
        var h = new byte[5];
        await s.ReadExactlyAsync(h, ct);
        var b = new byte[BitConverter.ToInt32(h, 1)];
        await s.ReadExactlyAsync(b, ct);
        return (h[0], b);
    }

    /// <summary>Reads the 32-byte challenge and answers it with the proof for <paramref name="pw"/>.</summary>
    static async Task<NetworkStream> Answer(int port, string pw)
    {
        var (_, s, g) = await Raw(port);
        // Bit 0x2 of the ninth greeting byte must be set; the test treats this as the host asking
        // for a password before anything else.
        Assert.Equal(2, g[8] & 2);
        var ch = new byte[32];
        await s.ReadExactlyAsync(ch);
        // The first 16 challenge bytes go with the password into Verifier, and the last 16 go with
        // that verifier into Proof. The proof is written back raw.
        await s.WriteAsync(ChatPassword.Proof(ChatPassword.Verifier(pw, ch[..16]), ch[16..]));
        return s;
    }

    [Fact]
    public async Task Password_RightProofJoins_WrongIsRefusedAndLocksOut()
    {
        int port = FreePort();
        var sec = Plain();
        sec.SetRoomPassword("pit-wall");
        using var host = new DriverChatSession();
        host.Host(port, "H", sec);

        var ok = await Answer(port, "pit-wall");
        // Type 1, then a 32-bit length of 3 in little-endian order, then the three UTF-8 name
        // bytes.
        await ok.WriteAsync(new byte[] { 1, 3, 0, 0, 0, (byte)'B', (byte)'o', (byte)'b' }); // Hello "Bob"
        Assert.Equal(2, (await ReadFrame(ok)).Type);  // Welcome

        // a joiner with no stored password stops before answering, with its own message
        using var joiner = new DriverChatSession();
        joiner.Join("127.0.0.1", port, "J", Plain());
        await Until(() => !joiner.IsJoined);
        Assert.Contains("requires a room password", joiner.Status);

        // Sends MaxFails wrong answers at once. Each connection gets a type 8 frame carrying the
        // refusal text, and afterwards the host history records the ban.
        var wrong = await Task.WhenAll(Enumerable.Range(0, ChatLockout.MaxFails).Select(async _ => await ReadFrame(await Answer(port, "guess"))));
        Assert.All(wrong, f => Assert.Equal((8, "wrong room password"), (f.Type, Encoding.UTF8.GetString(f.Body))));
        await Until(() => Said(host, "banned for 10 minutes"));

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        // A read of 0 bytes means the host closed a fresh connection from the same address without
        // sending its greeting.
        Assert.Equal(0, await tcp.GetStream().ReadAsync(new byte[9], new CancellationTokenSource(5000).Token)); // dropped, no greeting
    }

    [Fact]
    public async Task Approval_DeclineReachesJoinerAsRefusal_ApproveJoins()
    {
        int port = FreePort();
        var sec = Plain();
        sec.ApproveEachJoin = true;
        using var host = new DriverChatSession();
        bool answer = false;
        // The callback closes over answer, so flipping it below changes the host's decision
        // without restarting the host.
        host.ApproveJoin = (name, ip) => Task.FromResult(answer && name == "J" && ip == "127.0.0.1");
        host.Host(port, "H", sec);

        using var joiner = new DriverChatSession();
        joiner.Join("127.0.0.1", port, "J", Plain());
        await Until(() => !joiner.IsJoined);
        Assert.Equal("refused: the host declined", joiner.Status);

        answer = true;
        joiner.Join("127.0.0.1", port, "J", Plain());
        await Until(() => joiner.MyId > 0 && host.PeerCount == 1);
    }

    [Fact]
    public async Task AllowList_RefusesOtherAddresses_AdmitsItsRange()
    {
        int port = FreePort();
        var sec = Plain();
        sec.AllowList = "10.1.2.0/24";
        using var host = new DriverChatSession();
        host.Host(port, "H", sec);
        using var joiner = new DriverChatSession();
        joiner.Join("127.0.0.1", port, "J", Plain());
        await Until(() => !joiner.IsJoined);
        // The joiner only sees a generic "join failed", while the host history names the
        // allow-list reason.
        Assert.StartsWith("join failed", joiner.Status);
        await Until(() => Said(host, "refused 127.0.0.1: not on the allow list"));
        Assert.Equal(0, host.PeerCount);

        // Editing the same settings object after Host lets the next join in, so the host reads
        // AllowList again at join time. Entries are CIDR ranges separated by semicolons.
        sec.AllowList = "10.1.2.0/24; 127.0.0.0/8";   // a range that holds the joiner lets it in
        joiner.Join("127.0.0.1", port, "J", Plain());
        await Until(() => joiner.MyId > 0 && host.PeerCount == 1);
    }
}
