using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace WpfDash;

/// <summary>Driver chat. One instance is either a host (listens, relays) or a
/// client (connects to a host), never both at once. Text and voice share one TCP connection.
///
/// Security is stacked: TLS so nothing is world-readable, a verifier check for the room password
/// (the password never crosses the wire), pinned host certificate trust-on-first-use so a changed
/// certificate is caught on later connections, an opt-in host approval popup, and a per-address
/// allow list. On top of it: pre-auth timeouts and lockout after failed guesses.
///
/// The wire format:
///   frame := [1 type][4 length][payload]
///   Hello{name}  client->host    Welcome{myNewId}  host->client
///   Roster{[{id,name,muted}]}    host->all, whenever membership changes
///   Text{fromId, name, text}     relayed to everyone except the sender
///   Voice{fromId, mulaw}         relayed to everyone except the sender
///   Ping                         client->host keepalive
///   Bye                          either direction
///   Denied{reason}               host->client, then the host closes
/// The pre-auth greeting ("RVCHAT2\n" + one flags byte) comes first, so a host without it
/// fails to connect with a clear message.</summary>
public sealed class DriverChatSession : IDisposable
{
    // --- handshake -------------------------------------------------------------------------
    private static readonly byte[] Greeting = "RVCHAT2\n"u8.ToArray();
    const byte FlagTls = 1, FlagPassword = 2, FlagApproval = 4;
    TcpListener? _listener;
    CancellationTokenSource? _cts;
    ChatSettings? _sec;
    X509Certificate2? _hostCert;
    readonly ChatLockout _lockout = new();
    long _delivered;   // every message ever delivered here; only moves forward

    /// <summary>The host's certificate thumbprint, for showing a joiner out-of-band.</summary>
    public string HostThumb => _hostCert is null ? "" : ChatCerts.Thumb(_hostCert);

    // --- public state -------------------------------------------------------------------------
    public bool IsHosting { get; private set; }
    public bool IsJoined { get; private set; }
    public bool IsConnected => IsHosting || IsJoined;
    public int MyId { get; private set; } = -1;
    public string MyName { get; private set; } = "";
    public string Status { get; private set; } = "offline";
    public string SecuritySummary { get; private set; } = "";
    public int HostPort { get; private set; }

    /// <summary>Host only: approve/deny an incoming join from the UI thread. Wire up before Host().</summary>
    public Func<string, string, Task<bool>>? ApproveJoin { get; set; }

    public event Action? Changed;
    public event Action<ChatMessage>? MessageReceived;
    /// <summary>Raw mu-law voice from a peer — the caller decodes it and paces playback.</summary>
    public event Action<int, byte[]>? VoiceReceived;
    /// <summary>Host only: true = someone joined, false = someone left. Used for the join/leave cue.</summary>
    public event Action<bool>? PeerJoinedOrLeft;

    readonly object _lock = new();
    readonly List<Link> _links = new();       // host only: connected peers
    readonly List<ChatPeer> _peers = new();
    readonly List<ChatMessage> _history = new();
    int _nextId = 1;

    public IReadOnlyList<ChatPeer> PeersSnapshot { get { lock (_lock) return _peers.Select(p => p).ToList(); } }

    /// <summary>The most recent messages (up to 300), for rendering a screen in one batch.</summary>
    public IReadOnlyList<ChatMessage> History { get { lock (_lock) return _history.ToList(); } }
    public int PeerCount { get { lock (_lock) return _peers.Count; } }

    /// <summary>History plus how many messages have EVER been delivered here. The
    /// length can't tell "nothing was said" from "filled, pruned, and refilled since then";
    /// the counter can: it only ever moves forward.</summary>
    public (IReadOnlyList<ChatMessage> History, long Delivered) HistorySnapshot
    { get { lock (_lock) return (_history.ToList(), _delivered); } }

    public ChatPeer? FindPeer(int id) { lock (_lock) return _peers.FirstOrDefault(p => p.Id == id); }

    // --- host / join -----------------------------------------------------------------------

    public bool Host(int port, string myName) => Host(port, myName, new ChatSettings());

    public bool Host(int port, string myName, ChatSettings sec)
    {
        Leave();
        _sec = sec;
        if (sec.UseTls)
        {
            try { _hostCert = ChatCerts.LoadOrCreate(); }
            catch (Exception ex) { SetStatus($"host failed: certificate - {ex.Message}"); return false; }
        }
        else _hostCert = null;

        try
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
        }
        catch (Exception ex) { _listener = null; SetStatus($"host failed: {ex.Message}"); return false; }

        MyName = Clean(myName); MyId = 0; IsHosting = true; HostPort = port;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => AcceptLoop(ct), ct);
        SetStatus($"hosting on port {port} - give friends your address");
        AddSystem($"Hosting on port {port}. Others join with your IP (or VPN address) and this port.");
        var caveats = new List<string> { sec.UseTls ? "encrypted (TLS)" : "NOT encrypted" };
        caveats.Add(sec.HasPassword ? "password required" : "no password");
        if (sec.ApproveEachJoin) caveats.Add("you approve each join");
        if (!string.IsNullOrWhiteSpace(sec.AllowList)) caveats.Add("allow list on");
        if (sec.PublicNeedsPassword && !sec.HasPassword) caveats.Add("internet addresses refused (no password)");
        SecuritySummary = (sec.UseTls ? "\U0001F512 " : "") + string.Join(" · ", caveats);
        AddSystem("Security: " + string.Join(", ", caveats) + (sec.UseTls ? $". Certificate {ChatCerts.Pretty(HostThumb)} - joiners see this on first connect." : "."));
        if (!sec.HasPassword)
            AddSystem("No room password: only LAN / VPN addresses can join. Set one in settings before port-forwarding.");
        return true;
    }

    public bool Join(string address, int defaultPort, string myName) => Join(address, defaultPort, myName, new ChatSettings());

    public bool Join(string address, int defaultPort, string myName, ChatSettings sec)
    {
        Leave();
        _sec = sec;
        string host = address.Trim();
        int port = defaultPort;
        if (host.Length == 0) { SetStatus("join: no address"); return false; }
        int colon = host.LastIndexOf(':');
        if (colon > 0 && !host.Contains('[')) // don't mangle bracketed IPv6 or bare IPv6 (multiple ':')
        {
            if (host.Count(c => c == ':') == 1 && int.TryParse(host[(colon + 1)..], out int p))
            { port = p; host = host[..colon]; }
        }
        MyName = Clean(myName); MyId = -1; IsJoined = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetStatus($"connecting to {host}:{port}…");
        _ = Task.Run(() => ClientLoop(host, port, ct), ct);
        return true;
    }

    public void Leave()
    {
        SecuritySummary = "";
        List<Link> toSend;
        lock (_lock) { toSend = _links.ToList(); _links.Clear(); _peers.Clear(); }
        foreach (var l in toSend)
        { try { l.Out.Writer.TryWrite(Frame(Msg.Bye, [])); } catch { } CloseLink(l, announce: false); }
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        bool was = IsConnected;
        IsHosting = false; IsJoined = false; MyId = -1;
        if (was) { SetStatus("offline"); AddSystem("Left the chat."); }
        Changed?.Invoke();
    }

    // --- outgoing --------------------------------------------------------------------------

    /// <summary>Send a shout/chat line. Host relays it to everyone; a client asks the host to.</summary>
    public void SendText(string text)
    {
        text = text.Trim();
        if (text.Length == 0 || !IsConnected) return;
        if (text.Length > 1000) text = text[..1000];
        Deliver(new ChatMessage { FromId = MyId, From = MyName, Text = text });
        var payload = TextPayload(MyId, MyName, text);
        Broadcast(Frame(Msg.Text, payload), except: null);
    }

    /// <summary>Send one frame of mu-law audio to whoever this session is connected to.</summary>
    public void SendVoice(byte[] mulaw)
    {
        if (!IsConnected || mulaw.Length == 0) return;
        var payload = new byte[4 + mulaw.Length];
        BitConverter.TryWriteBytes(payload, MyId);
        Buffer.BlockCopy(mulaw, 0, payload, 4, mulaw.Length);
        Broadcast(Frame(Msg.Voice, payload), except: null);
    }

    public void SetName(string name)
    {
        MyName = Clean(name);
        if (IsHosting) BroadcastRoster();
    }

    public void Dispose() => Leave();

    // --- host side -------------------------------------------------------------------------

    async Task AcceptLoop(CancellationToken ct)
    {
        var listener = _listener;
        if (listener is null) return;
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(ct); }
            catch { return; } // listener stopped (Leave) — end quietly
            var link = new Link { Tcp = tcp, Stream = tcp.GetStream() };
            try { link.Address = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address; } catch { }
            try { tcp.NoDelay = true; tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); } catch { }
            lock (_lock) { link.Id = _nextId++; } // the host is 0, so ids never collide
            // The accept loop never waits on crypto: a TLS handshake on a stalled socket could
            // otherwise hold up every join, and everything below is under its own deadline.
            _ = Task.Run(() => HostHandshake(link, ct));
        }
    }

    /// <summary>Everything a new connection has to survive before it can speak: ban/allow checks,
    /// the TLS handshake, the password proof, and the host's approval — checks before anything
    /// expensive, nothing before a peer has proved it knows the password.</summary>
    async Task HostHandshake(Link link, CancellationToken ct)
    {
        var sec = _sec ?? new ChatSettings();
        var ip = link.Address;
        try
        {
            if (!ChatAddr.Allowed(sec.AllowList, ip)) { Drop(link, $"refused {ip}: not on the allow list"); return; }
            if (_lockout.IsBanned(ip)) { Drop(link, null); return; }

            // Everything below runs under one deadline: a peer that stops talking mid-handshake
            // is dropped instead of holding a slot forever. Extended only for the approval popup,
            // which a human may take a while to answer.
            using var hsTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            hsTimeout.CancelAfter(TimeSpan.FromSeconds(sec.ApproveEachJoin ? 45 : 12));
            var hct = hsTimeout.Token;

            byte flags = (byte)((sec.UseTls ? FlagTls : 0) | (sec.HasPassword ? FlagPassword : 0)
                              | (sec.ApproveEachJoin ? FlagApproval : 0));
            var hello = new byte[Greeting.Length + 1];
            Buffer.BlockCopy(Greeting, 0, hello, 0, Greeting.Length);
            hello[^1] = flags;
            await link.Stream.WriteAsync(hello, hct);

            if (sec.UseTls)
            {
                var ssl = new SslStream(link.Stream, leaveInnerStreamOpen: false);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _hostCert,
                    ClientCertificateRequired = false,
                    EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, hct);
                link.Stream = ssl;
            }

            // Refused only now: the client reads the greeting (and TLS) before it can read a Denied frame.
            if (sec.PublicNeedsPassword && !sec.HasPassword && !ChatAddr.IsPrivate(ip))
            {
                await Deny(link, "this room has no password, so internet addresses are refused");
                AddSystem($"Refused {ip}: internet address and the room has no password.");
                return;
            }

            if (sec.HasPassword)
            {
                if (!ChatPassword.TryParse(sec.RoomPasswordStore, out var salt, out var verifier))
                { await Deny(link, "host password store is corrupt"); return; }
                var nonce = RandomNumberGenerator.GetBytes(16);
                var challenge = new byte[32];
                Buffer.BlockCopy(salt, 0, challenge, 0, 16);
                Buffer.BlockCopy(nonce, 0, challenge, 16, 16);
                await link.Stream.WriteAsync(challenge, hct);
                var proof = new byte[32];
                await link.Stream.ReadExactlyAsync(proof, 0, 32, hct);
                if (!ChatPassword.Verify(verifier, nonce, proof))
                {
                    await Task.Delay(1000, hct); // make online guessing slow even before the lockout
                    bool banned = _lockout.Fail(ip);
                    await Deny(link, "wrong room password");
                    AddSystem(banned
                        ? $"Wrong password from {ip} - {ChatLockout.MaxFails} failures, banned for {ChatLockout.Ban.TotalMinutes:0} minutes."
                        : $"Wrong password from {ip}.");
                    return;
                }
                _lockout.Success(ip);
            }

            if (sec.ApproveEachJoin)
            {
                // Approval needs the name first, so the client's Hello is read here,
                // before registering the link and before any read loop runs.
                var hdr = new byte[5];
                await link.Stream.ReadExactlyAsync(hdr, 0, 5, hct);
                int n = BitConverter.ToInt32(hdr, 1);
                if (hdr[0] != (byte)Msg.Hello || n < 0 || n > 256) { Drop(link, $"refused {ip}: bad hello"); return; }
                var body = new byte[n];
                if (n > 0) await link.Stream.ReadExactlyAsync(body, 0, n, hct);
                string name = Clean(Encoding.UTF8.GetString(body));
                var approve = ApproveJoin;
                bool ok = approve is not null && await approve(name.Length == 0 ? "(no name)" : name, ip.ToString()).WaitAsync(hct);
                if (!ok)
                {
                    await Deny(link, "the host declined"); AddSystem($"Declined {name} ({ip}).");
                    return;
                }
                lock (_lock) { _links.Add(link); }
                _ = Task.Run(() => WriterLoop(link));
                HostHandle(link, Msg.Hello, body); // names the peer, welcomes it, announces it
                _ = Task.Run(() => ReadLoop(link, hostSide: true));
                return;
            }

            lock (_lock) { _links.Add(link); }
            _ = Task.Run(() => WriterLoop(link));
            _ = Task.Run(() => ReadLoop(link, hostSide: true));
        }
        catch (Exception ex)
        {
            // Silence here would leave a half-open socket and no trace; name the failure instead.
            Drop(link, $"handshake with {ip} failed: {ex.GetType().Name}");
        }
    }

    // sends the reason so the client can surface it, waits to be sure it went out, then hangs up
    async Task Deny(Link link, string reason)
    {
        try { await link.Stream.WriteAsync(Frame(Msg.Denied, Encoding.UTF8.GetBytes(reason))); await Task.Delay(150); }
        catch { }
        Drop(link, null);
    }

    void Drop(Link link, string? note) { try { link.Tcp.Close(); } catch { } if (note is not null) AddSystem(note); }

    void HostHandle(Link link, Msg type, byte[] payload)
    {
        switch (type)
        {
            case Msg.Hello:
                link.Name = Clean(Encoding.UTF8.GetString(payload));
                if (link.Name.Length == 0) link.Name = $"driver{link.Id}";
                link.Ready = true;
                lock (_lock) _peers.Add(new ChatPeer { Id = link.Id, Name = link.Name });
                // Welcome names the peer's id; nothing else is sent to it until now, so a peer
                // that never says Hello is never told who else is in the room.
                var welcome = new byte[4]; BitConverter.TryWriteBytes(welcome, link.Id);
                link.Out.Writer.TryWrite(Frame(Msg.Welcome, welcome));
                BroadcastRoster();
                AddSystem($"{link.Name} joined.");
                PeerJoinedOrLeft?.Invoke(true);
                Changed?.Invoke();
                break;

            case Msg.Text:
            {
                if (!link.Ready) break;
                var (_, _, text) = ParseText(payload); // ignore whatever id the peer claims; cap length again
                Deliver(new ChatMessage { FromId = link.Id, From = link.Name, Text = text });
                Broadcast(Frame(Msg.Text, TextPayload(link.Id, link.Name, text)), except: link);
                break;
            }

            case Msg.Voice:
            {
                if (!link.Ready || payload.Length <= 4) break;
                BitConverter.TryWriteBytes(payload, link.Id); // stamp the real source, don't trust the peer
                var mulaw = new byte[payload.Length - 4];
                Buffer.BlockCopy(payload, 4, mulaw, 0, mulaw.Length);
                MarkSpeaking(link.Id);
                VoiceReceived?.Invoke(link.Id, mulaw);
                Broadcast(Frame(Msg.Voice, payload), except: link);
                break;
            }
            case Msg.Bye:
                CloseLink(link, announce: true);
                break;
        }
    }

    void BroadcastRoster()
    {
        List<ChatPeer> list;
        lock (_lock) list = _peers.Select(p => new ChatPeer { Id = p.Id, Name = p.Name }).ToList();
        list.Insert(0, new ChatPeer { Id = 0, Name = MyName }); // host is always listed first
        var payload = JsonSerializer.SerializeToUtf8Bytes(list);
        Broadcast(Frame(Msg.Roster, payload), except: null);
    }

    // --- client side -----------------------------------------------------------------------

    async Task ClientLoop(string host, int port, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            await tcp.ConnectAsync(host, port, timeout.Token);
            tcp.NoDelay = true;
            try { tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); } catch { }
        }
        catch (Exception ex)
        {
            tcp.Dispose();
            if (ct.IsCancellationRequested) return; // Leave() already reset the state; a new Join may own it
            IsJoined = false;
            SetStatus($"join failed: {ex.Message}");
            AddSystem($"Could not reach {host}:{port} - {ex.Message}");
            return;
        }

        var link = new Link { Tcp = tcp, Stream = tcp.GetStream(), Id = 0, Name = "host", Ready = true };
        var sec = _sec ?? new ChatSettings();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60)); // covers the host's approval popup
            var hct = timeout.Token;

            var greet = new byte[Greeting.Length + 1];
            await link.Stream.ReadExactlyAsync(greet, 0, greet.Length, hct);
            if (!greet.AsSpan(0, Greeting.Length).SequenceEqual(Greeting))
                throw new InvalidDataException("that host runs an older RaceVisor without the secure handshake - both sides need the current build");
            byte flags = greet[^1];

            var summary = new List<string>();
            if ((flags & FlagTls) != 0)
            {
                string seen = "";
                var ssl = new SslStream(link.Stream, leaveInnerStreamOpen: false,
                    userCertificateValidationCallback: (_, cert, _, _) => { seen = ChatCerts.Thumb(cert); return true; });
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "racevisor-chat", // the cert is self-signed; pinning below is the real check
                    EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, hct);
                // Trust on first use: a host that regenerates its cert (new PC) changes the thumbprint
                // and the joiner has to forget the pin — failing closed is the safe default.
                string key = host.ToLowerInvariant();
                if (sec.PinnedHosts.TryGetValue(key, out var pinned) && pinned.Length > 0
                    && !string.Equals(pinned, seen, StringComparison.OrdinalIgnoreCase))
                {
                    ssl.Dispose();
                    throw new InvalidDataException($"HOST CERTIFICATE CHANGED for {host}: pinned {ChatCerts.Pretty(pinned)}, got {ChatCerts.Pretty(seen)}. If the host regenerated it, clear pinned hosts in settings; otherwise do not connect.");
                }
                if (pinned is null || pinned.Length == 0)
                {
                    sec.PinnedHosts[key] = seen; sec.Save();
                    AddSystem($"Pinned {host}'s certificate {ChatCerts.Pretty(seen)} - compare it with what the host reads out.");
                }
                link.Stream = ssl;
                summary.Add("encrypted");
            }
            else if (sec.PinnedHosts.TryGetValue(host.ToLowerInvariant(), out var pin) && pin.Length > 0)
                throw new InvalidDataException($"{host} has a pinned certificate but now offers no encryption. If the host turned encryption off, clear pinned hosts in settings; otherwise do not connect.");
            else summary.Add("NOT encrypted");

            if ((flags & FlagPassword) != 0)
            {
                var challenge = new byte[32];
                await link.Stream.ReadExactlyAsync(challenge, 0, 32, hct);
                string pw = sec.JoinPassword;
                if (pw.Length == 0) throw new InvalidDataException("the host requires a room password - set it in Driver Chat settings");
                var verifier = ChatPassword.Verifier(pw, challenge.AsSpan(0, 16).ToArray());
                await link.Stream.WriteAsync(ChatPassword.Proof(verifier, challenge.AsSpan(16, 16).ToArray()), hct);
                summary.Add("password");
            }
            if ((flags & FlagApproval) != 0) summary.Add("waiting for the host to approve you");
            SecuritySummary = ((flags & FlagTls) != 0 ? "\U0001F512 " : "") + string.Join(" · ", summary);
        }
        catch (Exception ex)
        {
            try { tcp.Close(); } catch { }
            if (ct.IsCancellationRequested) return; // Leave() already reset the state; a new Join may own it
            IsJoined = false;
            SetStatus("join failed: " + ex.Message);
            AddSystem("Could not join: " + ex.Message);
            Changed?.Invoke();
            return;
        }

        lock (_lock) _links.Add(link);
        _ = Task.Run(() => WriterLoop(link));
        link.Out.Writer.TryWrite(Frame(Msg.Hello, Encoding.UTF8.GetBytes(MyName)));
        SetStatus($"connected to {host}:{port}");
        AddSystem($"Connected to {host}:{port} ({SecuritySummary.Replace("\U0001F512", "").Trim()}).");
        // the client keeps its own link alive with pings so an idle connection isn't dropped
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested && link.Tcp.Connected)
            {
                try { await Task.Delay(5000, ct); } catch { break; }
                link.Out.Writer.TryWrite(Frame(Msg.Ping, []));
            }
        });

        await ReadLoop(link, hostSide: false);    // returns when the host goes away
        if (IsJoined && !ct.IsCancellationRequested) // after Leave() the state may already belong to a new Join
        {
            IsJoined = false; MyId = -1;
            lock (_lock) { _peers.Clear(); _links.Clear(); }
            // A refusal already set its own (longer) status line — don't flatten it
            if (!Status.StartsWith("refused")) { SetStatus("disconnected from host"); AddSystem("Disconnected from the host."); }
            Changed?.Invoke();
        }
    }

    void ClientHandle(Link link, Msg type, byte[] payload)
    {
        switch (type)
        {
            case Msg.Welcome:
                if (payload.Length >= 4) MyId = BitConverter.ToInt32(payload, 0);
                Changed?.Invoke();
                break;

            case Msg.Roster:
            {
                List<ChatPeer> list;
                try { list = JsonSerializer.Deserialize<List<ChatPeer>>(payload) ?? []; }
                catch { break; }
                lock (_lock)
                {
                    // roster messages replace the whole list, so per-peer state has to be carried across
                    var keep = _peers.Where(p => p.Muted).Select(p => p.Id).ToHashSet();
                    var lastSpoke = _peers.ToDictionary(p => p.Id, p => p.LastVoiceUtc);
                    _peers.Clear();
                    foreach (var p in list)
                    {
                        if (p.Id == MyId) continue;
                        p.Name = Clean(p.Name);
                        p.Muted = keep.Contains(p.Id);
                        if (lastSpoke.TryGetValue(p.Id, out var t)) p.LastVoiceUtc = t;
                        _peers.Add(p);
                    }
                }
                Changed?.Invoke();
                break;
            }
            case Msg.Text:
            {
                var (fromId, name, text) = ParseText(payload);
                if (fromId == MyId) break; // our own line echoed back
                Deliver(new ChatMessage { FromId = fromId, From = name, Text = text });
                break;
            }
            case Msg.Voice:
            {
                if (payload.Length <= 4) break;
                int fromId = BitConverter.ToInt32(payload, 0);
                if (fromId == MyId) break;
                var mulaw = new byte[payload.Length - 4];
                Buffer.BlockCopy(payload, 4, mulaw, 0, mulaw.Length);
                MarkSpeaking(fromId);
                VoiceReceived?.Invoke(fromId, mulaw);
                break;
            }
            case Msg.Bye:
                CloseLink(link, announce: false);
                break;
            case Msg.Denied:
            {
                string why = Encoding.UTF8.GetString(payload);
                SetStatus($"refused: {why}");
                AddSystem($"The host refused the connection: {why}");
                CloseLink(link, announce: false);
                break;
            }
        }
    }

    // --- shared machinery ------------------------------------------------------------------

    async Task ReadLoop(Link link, bool hostSide)
    {
        var head = new byte[5];
        try
        {
            while (!link.Cts.IsCancellationRequested)
            {
                await link.Stream.ReadExactlyAsync(head, 0, 5, link.Cts.Token);
                var type = (Msg)head[0];
                int len = BitConverter.ToInt32(head, 1);
                // Reject a declared length no real frame has before allocating anything for it.
                if (len < 0 || len > MaxFrame) break;
                var payload = len == 0 ? [] : new byte[len];
                if (len > 0) await link.Stream.ReadExactlyAsync(payload, 0, len, link.Cts.Token);
                if (hostSide) HostHandle(link, type, payload);
                else ClientHandle(link, type, payload);
                if (type == Msg.Bye) break;
            }
        }
        catch { /* peer dropped */ }
        CloseLink(link, hostSide);
    }

    // One channel per peer but we never await the socket inside the broadcast loop,
    // so one slow peer can't stall audio fan-out to everyone else.
    async Task WriterLoop(Link link)
    {
        try
        {
            await foreach (var frame in link.Out.Reader.ReadAllAsync(link.Cts.Token))
                await link.Stream.WriteAsync(frame, link.Cts.Token);
        }
        catch { }
    }

    void CloseLink(Link link, bool announce)
    {
        bool removed;
        lock (_lock) { removed = _links.Remove(link); _peers.RemoveAll(p => p.Id == link.Id); }
        try { link.Cts.Cancel(); } catch { }
        try { link.Out.Writer.TryComplete(); } catch { }
        try { link.Tcp.Close(); } catch { }
        if (removed && announce && IsHosting && link.Ready)
        {
            AddSystem($"{link.Name} left.");
            BroadcastRoster();
            PeerJoinedOrLeft?.Invoke(false);
            Changed?.Invoke();
        }
    }

    /// <summary>Send a frame to every joined peer (host) or to the host (client), skipping <paramref name="except"/>.</summary>
    void Broadcast(byte[] frame, Link? except)
    {
        List<Link> all;
        lock (_lock) all = _links.ToList();
        foreach (var l in all)
        {
            if (ReferenceEquals(l, except)) continue;
            if (IsHosting && !l.Ready) continue; // host: don't leak chat to someone still logging in
            l.Out.Writer.TryWrite(frame);
        }
    }

    // --- framing helpers -------------------------------------------------------------------

    /// <summary>The largest payload any accepted frame may declare.</summary>
    const int MaxFrame = 256 * 1024;

    /// <summary>Wire types; <see cref="Denied"/> is sent before a refused peer is disconnected.</summary>
    enum Msg : byte { Hello = 1, Welcome = 2, Roster = 3, Text = 4, Voice = 5, Bye = 6, Ping = 7, Denied = 8 }

    static byte[] Frame(Msg type, byte[] payload)
    {
        var b = new byte[5 + payload.Length];
        b[0] = (byte)type;
        BitConverter.TryWriteBytes(b.AsSpan(1), payload.Length);
        Buffer.BlockCopy(payload, 0, b, 5, payload.Length);
        return b;
    }

    static byte[] TextPayload(int fromId, string name, string text)
    {
        var nameB = Encoding.UTF8.GetBytes(name);
        if (nameB.Length > 255) nameB = nameB[..255];
        var textB = Encoding.UTF8.GetBytes(text);
        var p = new byte[4 + 1 + nameB.Length + textB.Length];
        BitConverter.TryWriteBytes(p, fromId);
        p[4] = (byte)nameB.Length;
        Buffer.BlockCopy(nameB, 0, p, 5, nameB.Length);
        Buffer.BlockCopy(textB, 0, p, 5 + nameB.Length, textB.Length);
        return p;
    }

    static (int FromId, string Name, string Text) ParseText(byte[] p)
    {
        if (p.Length < 5) return (-1, "", "");
        int fromId = BitConverter.ToInt32(p, 0);
        int nameLen = p[4];
        if (5 + nameLen > p.Length) return (fromId, "", "");
        string name = Clean(Encoding.UTF8.GetString(p, 5, nameLen));
        string text = Encoding.UTF8.GetString(p, 5 + nameLen, p.Length - 5 - nameLen);
        return (fromId, name, text.Length > 1000 ? text[..1000] : text);
    }

    void MarkSpeaking(int id)
    {
        lock (_lock) { var p = _peers.FirstOrDefault(x => x.Id == id); if (p is not null) p.LastVoiceUtc = DateTime.UtcNow; }
    }

    void Deliver(ChatMessage m)
    {
        lock (_lock)
        {
            _delivered++;
            _history.Add(m);
            if (_history.Count > 300) _history.RemoveRange(0, _history.Count - 300);
        }
        MessageReceived?.Invoke(m);
    }
    void AddSystem(string text) => Deliver(new ChatMessage { FromId = -1, From = "", Text = text, System = true });
    void SetStatus(string s) { Status = s; Changed?.Invoke(); }

    /// <summary>Strip control chars, cap length — names and texts cross a trust boundary.</summary>
    static string Clean(string? s)
    {
        s = (s ?? "").Trim();
        var clean = new StringBuilder();
        foreach (var c in s) if (!char.IsControl(c)) clean.Append(c);
        string r = clean.ToString();
        return r.Length > 24 ? r[..24] : r;
    }

    /// <summary>One connection: a joined peer on the host, or the host on a client.</summary>
    sealed class Link
    {
        public TcpClient Tcp = null!;
        public Stream Stream = null!;
        public int Id;
        public IPAddress Address = IPAddress.None;
        public string Name = "";
        public bool Ready;
        public readonly Channel<byte[]> Out = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(80) { FullMode = BoundedChannelFullMode.DropOldest }); // drop oldest audio, never block the room
        public CancellationTokenSource Cts = new();
    }
}
