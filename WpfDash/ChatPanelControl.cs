/*
 * Builds a WPF chat panel in code that drives a DriverChatSession and a VoiceEngine from a shared
 * ChatSettings object. The buttons and context menu call Host, Join and Leave, then start or stop
 * voice, and each settings control writes its change back into the settings and saves it. The
 * session's Changed and MessageReceived events and its ApproveJoin callback only post work to the
 * dispatcher before they touch any control. A 100 ms timer repaints speaking dots and the mic
 * meter and expires unanswered join prompts, and a 500 ms timer batches slider saves. Shutdown
 * stops the timers, flushes a pending save, detaches from the session and refuses open join
 * prompts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace WpfDash;

/// <summary>
/// The Driver Chat widget: host / join / leave, the room (who is speaking, per-peer mute), the text
/// chat, and a settings page for devices, levels, room security and this PC's addresses. Joins wait
/// here for approval when the room asks for it.
/// </summary>
public sealed class ChatPanelControl : UserControl
{
    /// <summary>
    /// Fixed dark palette used by every control built here; FlatStyle switches buttons between
    /// BtnBg, HoverBg and Accent.
    /// </summary>
    private static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(19, 26, 35));
    private static readonly Brush Panel2 = new SolidColorBrush(Color.FromRgb(24, 33, 44));
    private static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(215, 227, 239));
    private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(125, 143, 163));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(56, 182, 255));
    private static readonly Brush Good = new SolidColorBrush(Color.FromRgb(80, 220, 120));
    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(34, 48, 63));
    private static readonly Brush BtnBg = new SolidColorBrush(Color.FromRgb(29, 40, 53));
    private static readonly Brush HoverBg = new SolidColorBrush(Color.FromRgb(39, 53, 69));

    private readonly DriverChatSession _chat;
    private readonly VoiceEngine _voice;
    private readonly ChatSettings _s;
    private readonly KeyboardConfig _keys;
    private readonly Action<string> _flash;
    /// <summary>
    /// Drives the poll in Tick for speaking dots, the mic meter and join-prompt expiry.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// One-shot debounce: SaveSoon restarts it on each slider move, and its Tick handler stops it
    /// and saves once, 500 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _save = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly TextBlock _status = Text("", Dim, 10), _security = Text("", Dim, 10), _publicIp = Text("", Fg, 11);
    /// <summary>
    /// Created in the constructor because their starting text, tooltips or click handlers depend on
    /// the injected settings, key bindings and instance methods.
    /// </summary>
    private readonly TextBox _addr, _input;
    private readonly Button _hostBtn, _joinBtn, _leaveBtn;
    private readonly ToggleButton _micBtn, _muteBtn, _gearBtn;
    /// <summary>
    /// _approvals holds one row per open join prompt, and _pinned holds the rows for remembered
    /// host certificates.
    /// </summary>
    private readonly StackPanel _peers = new(), _history = new(), _approvals = new(), _pinned = new();
    /// <summary>
    /// _settingsPage shares a grid cell with _room, and ShowSettings shows one of them at a time.
    /// </summary>
    private readonly ScrollViewer _historyScroll, _settingsPage;
    private readonly Grid _room = new();
    /// <summary>
    /// The bar inside a 40-pixel track; Tick sets its width to the clamped mic level times 40.
    /// </summary>
    private readonly Border _meter = new() { Height = 4, Width = 0, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2) };
    /// <summary>
    /// Being a read-only TextBox, it still lets the listed addresses be selected and copied.
    /// </summary>
    private readonly TextBox _addresses = new() { IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Fg, FontSize = 11, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _pwState = Text("", Dim, 10), _certLine = Text("", Dim, 10);
    /// <summary>
    /// Maps a peer Id to that peer's speaking dot; Refresh rebuilds it and Tick recolours through
    /// it.
    /// </summary>
    private readonly Dictionary<int, TextBlock> _dots = new();
    /// <summary>
    /// One entry per open join prompt: the completion the host awaits, the UTC time it was shown
    /// (for the 45 s expiry), and the row to remove once it is answered.
    /// </summary>
    private readonly List<(TaskCompletionSource<bool> Tcs, DateTime At, FrameworkElement Row)> _pending = new();
    /// <summary>
    /// Context-menu items in a fixed order that SyncMenu reads by position: host, join, leave, open
    /// mic, mute, settings.
    /// </summary>
    private readonly List<MenuItem> _menu = new();
    /// <summary>
    /// Dot of the first peer row (this PC), recoloured by whether voice is being sent; null until
    /// Refresh has run.
    /// </summary>
    private TextBlock? _selfDot;
    private long _shown;        // messages already drawn, against HistorySnapshot.Delivered
    private bool _syncing;      // our own IsChecked writes must not loop back

    /// <summary>
    /// Raised after SendInput or CancelInput has cleared the box and dropped keyboard focus.
    /// </summary>
    public event Action? InputDone;
    /// <summary>
    /// True while keyboard focus is in the message box or anywhere inside it.
    /// </summary>
    public bool InputHasFocus => _input.IsKeyboardFocusWithin;
    public bool OpenMic => _s.OpenMic;

    /// <summary>
    /// Keeps all five dependencies for the control's lifetime; flash is called with short notices
    /// prefixed "chat: ".
    /// </summary>
    public ChatPanelControl(DriverChatSession chat, VoiceEngine voice, ChatSettings settings, KeyboardConfig keys, Action<string> flash)
    {
        _chat = chat; _voice = voice; _s = settings; _keys = keys; _flash = flash;
        Background = Bg;
        FlatChrome.ApplyDarkScrollBars(this);

        var root = new DockPanel { Margin = new Thickness(8, 6, 8, 6) };
        Content = new Border { Background = Bg, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = root };

        // Header: title, status, settings toggle.
        var header = new DockPanel();
        // The gear switches between the room view and the settings page through ShowSettings;
        // FocusInput and the context menu also set it.
        _gearBtn = Toggle("⚙", "Chat settings: name, devices, levels, room password and security, this PC's addresses.");
        _gearBtn.Checked += (_, _) => ShowSettings(true);
        _gearBtn.Unchecked += (_, _) => ShowSettings(false);
        DockPanel.SetDock(_gearBtn, Dock.Right);
        header.Children.Add(_gearBtn);
        var title = Text("DRIVER CHAT", Accent, 11);
        title.FontWeight = FontWeights.Bold; title.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(title, Dock.Left);
        header.Children.Add(title);
        _status.TextTrimming = TextTrimming.CharacterEllipsis; _status.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(_status);
        // Top docks each element at the top in call order, so header, connect row, security line
        // and approvals stack downward.
        Top(root, header);

        // Connect row: address, Host / Join / Leave.
        var connect = new DockPanel { Margin = new Thickness(0, 3, 0, 0) };
        _leaveBtn = Btn("Leave", "Leave the room (or stop hosting).", (_, _) => DoLeave());
        _joinBtn = Btn("Join", "Join the host at this address (IP, or IP:port when the host uses another port).", (_, _) => DoJoin());
        _hostBtn = Btn("Host", "Host a room on this PC. Others join with one of your addresses (settings page) and the port.", (_, _) => DoHost());
        // Right-docked in the order Leave, Join, Host, so on screen they read Host, Join, Leave
        // from left to right, and the address box, added last, fills the rest.
        foreach (var b in new[] { _leaveBtn, _joinBtn, _hostBtn }) { DockPanel.SetDock(b, Dock.Right); connect.Children.Add(b); }
        // Starts with the last address used; DoJoin trims and saves it before each attempt.
        _addr = Box(_s.LastJoinAddress, "Host address to join: IP or VPN address, optionally :port");
        _addr.KeyDown += (_, e) => { if (e.Key == Key.Enter) DoJoin(); };
        connect.Children.Add(_addr);
        Top(root, connect);
        _security.TextTrimming = TextTrimming.CharacterEllipsis;
        Top(root, _security);
        // _approvals sits outside the middle area, so join prompts stay visible on both the room
        // view and the settings page.
        Top(root, _approvals);

        // Bottom: mic / mute / meter, text input, Send.
        var bottom = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        // The push-to-talk key is written into the tooltip once, here; later changes to the key
        // binding do not update it.
        _micBtn = Toggle("Open mic", $"On: you transmit all the time. Off: hold {KeyboardConfig.Describe(_keys.ChatPushToTalk)} to talk.");
        // IsChecked is set before the handlers are attached, so this first value neither calls
        // SetOpenMic nor saves.
        _micBtn.IsChecked = _s.OpenMic;
        // _syncing is true only while SetOpenMic or SetMute write IsChecked themselves, so those
        // writes do not call back into them.
        _micBtn.Checked += (_, _) => { if (!_syncing) SetOpenMic(true, true); };
        _micBtn.Unchecked += (_, _) => { if (!_syncing) SetOpenMic(false, true); };
        _muteBtn = Toggle("Mute", "Hear nobody (your own mic is not affected).");
        _muteBtn.IsChecked = _voice.Muted;
        _muteBtn.Checked += (_, _) => { if (!_syncing) _voice.Muted = true; };
        _muteBtn.Unchecked += (_, _) => { if (!_syncing) _voice.Muted = false; };
        // Fixed 40-pixel track for _meter, matching the factor Tick uses to size the inner bar.
        var meterBox = new Border { Width = 40, Height = 4, Background = Panel2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 4), Child = _meter, ToolTip = "Mic level" };
        var send = Btn("Send", "Send the line (Enter).", (_, _) => SendInput());
        // Mic, mute and meter dock left in that order; Send docks right, and the input box, added
        // last, fills the space between.
        foreach (var el in new FrameworkElement[] { _micBtn, _muteBtn, meterBox }) { DockPanel.SetDock(el, Dock.Left); bottom.Children.Add(el); }
        DockPanel.SetDock(send, Dock.Right);
        bottom.Children.Add(send);
        _input = Box("", $"Type a message, Enter sends. {KeyboardConfig.Describe(_keys.ChatOpenText)} opens this box, Esc cancels.");
        // Marking Enter handled stops it from travelling further once the line is sent.
        _input.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; SendInput(); } };
        bottom.Children.Add(_input);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // Middle: peers beside the history, or the settings page.
        _room.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        _room.ColumnDefinitions.Add(new ColumnDefinition());
        var peersScroll = new ScrollViewer { Content = _peers, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 6, 0) };
        _historyScroll = new ScrollViewer { Content = _history, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 0) };
        Grid.SetColumn(_historyScroll, 1);
        _room.Children.Add(peersScroll);
        _room.Children.Add(_historyScroll);
        // The settings page is built once and starts collapsed, so RefreshSettings does nothing
        // until the gear opens it.
        _settingsPage = new ScrollViewer { Content = BuildSettings(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
        var middle = new Grid();
        middle.Children.Add(_room);
        // Room and settings page overlap in one cell; ShowSettings collapses whichever is not
        // wanted.
        middle.Children.Add(_settingsPage);
        // Added last, so under the DockPanel's default last-child fill it takes the space between
        // the top rows and the bottom bar.
        root.Children.Add(middle);

        // Hooks are attached only after every control they touch exists; Shutdown detaches these
        // same three.
        _chat.ApproveJoin = Approve;
        _chat.Changed += OnChanged;
        _chat.MessageReceived += OnMessage;
        _tick.Tick += (_, _) => Tick();
        // The timer stops itself before saving, so each burst of changes leads to a single save.
        _save.Tick += (_, _) => { _save.Stop(); _s.Save(); };
        // Menu items are re-synced each time the context menu opens, since connection state and
        // the address text may have changed since it was built.
        ContextMenuOpening += (_, _) => SyncMenu();
        _tick.Start();
        // First draw of status, peers and any history the session already holds.
        Refresh();
    }

    // ---- actions -----------------------------------------------------------------------------

    private void DoHost()
    {
        // Voice starts only when Host returns true; the status flash is shown either way, so a
        // failure is reported through _chat.Status.
        if (_chat.Host(_s.HostPort, _s.DisplayName, _s)) StartVoice();
        _flash("chat: " + _chat.Status);
    }

    private void DoJoin()
    {
        // The trimmed address is stored and saved before the attempt, so it is remembered even
        // when the join fails.
        _s.LastJoinAddress = _addr.Text.Trim();
        _s.Save();
        if (_chat.Join(_s.LastJoinAddress, _s.HostPort, _s.DisplayName, _s)) StartVoice();
        _flash("chat: " + _chat.Status);
    }

    private void DoLeave()
    {
        // Voice is stopped after leaving, whether or not it had been started.
        _chat.Leave();
        _voice.Stop();
        _flash("chat: left");
    }

    private void StartVoice()
    {
        // Also called when a device changes while voice runs, to reopen it on the new device;
        // Transmitting is then reset from the open-mic setting.
        _voice.Start(_s);
        _voice.Transmitting = _s.OpenMic;
    }

    private void SendInput()
    {
        string text = _input.Text;
        // Warns only for a non-blank line while disconnected; the text still goes to SendText, and
        // the box is cleared and unfocused in every case.
        if (text.Trim().Length > 0 && !_chat.IsConnected) _flash("chat: not in a room yet - Host or Join first");
        _chat.SendText(text);
        _input.Clear();
        // Focus is cleared before InputDone is raised, so InputHasFocus already reads false in its
        // handlers.
        Keyboard.ClearFocus();
        InputDone?.Invoke();
    }

    public void CancelInput()
    {
        // Same cleanup as SendInput, without sending anything.
        _input.Clear();
        Keyboard.ClearFocus();
        InputDone?.Invoke();
    }

    public void FocusInput()
    {
        // Unchecking the gear runs its Unchecked handler, which brings the room view back before
        // the box takes focus.
        if (_gearBtn.IsChecked == true) _gearBtn.IsChecked = false;
        _input.Focus();
        Keyboard.Focus(_input);
    }

    /// <summary>
    /// Updates the setting, the voice engine and the toggle together; save decides whether the
    /// settings are written, and the menu passes true.
    /// </summary>
    public void SetOpenMic(bool open, bool save)
    {
        _s.OpenMic = open;
        if (save) _s.Save();
        _voice.Transmitting = open;   // push-to-talk takes over again on the next key poll
        // The toggle is written under _syncing, so its Checked and Unchecked handlers skip their
        // own SetOpenMic call.
        _syncing = true; _micBtn.IsChecked = open; _syncing = false;
    }

    /// <summary>
    /// Unlike open mic, mute is not stored in the settings; it lives only in the voice engine and
    /// the toggle.
    /// </summary>
    public void SetMute(bool on)
    {
        _voice.Muted = on;
        _syncing = true; _muteBtn.IsChecked = on; _syncing = false;
    }

    /// <summary>
    /// Each call clears _menu and refills it, and the returned sequence is that same list, so a
    /// caller holding it sees later rebuilds.
    /// </summary>
    public IEnumerable<MenuItem> BuildContextMenuItems()
    {
        _menu.Clear();
        // Local factory that wires the click and appends to _menu, which fixes the position
        // SyncMenu expects for each item.
        MenuItem Item(string header, Action run, bool checkable = false)
        {
            var mi = new MenuItem { Header = header, IsCheckable = checkable };
            mi.Click += (_, _) => run();
            _menu.Add(mi);
            return mi;
        }
        Item("Host a room", DoHost);
        Item("Join", DoJoin);
        Item("Leave", DoLeave);
        // Checkable items toggle from the stored state rather than from the item's own IsChecked,
        // and SyncMenu rewrites their check marks when the menu opens.
        Item("Open mic", () => SetOpenMic(!_s.OpenMic, true), true);
        Item("Mute everyone", () => SetMute(!_voice.Muted), true);
        // Checking the gear runs its Checked handler, which opens the settings page.
        Item("Chat settings...", () => _gearBtn.IsChecked = true);
        SyncMenu();
        return _menu;
    }

    private void SyncMenu()
    {
        // Does nothing until all six items exist.
        if (_menu.Count < 6) return;
        _menu[0].IsEnabled = !_chat.IsConnected;
        _menu[1].IsEnabled = !_chat.IsConnected && _addr.Text.Trim().Length > 0;
        _menu[1].Header = "Join " + _addr.Text.Trim();
        _menu[2].IsEnabled = _chat.IsConnected;
        _menu[3].IsChecked = _s.OpenMic;
        _menu[4].IsChecked = _voice.Muted;
    }

    public void Shutdown()
    {
        _tick.Stop();
        // A running save timer means a slider change has not been written yet, so it is saved now
        // instead of being lost.
        if (_save.IsEnabled) { _save.Stop(); _s.Save(); }
        _chat.Changed -= OnChanged;
        _chat.MessageReceived -= OnMessage;
        // Clearing ApproveJoin stops the session from sending new approval requests to this
        // control.
        _chat.ApproveJoin = null;
        // Each open prompt resolves false, so a host still waiting on it sees a refusal.
        foreach (var p in _pending) p.Tcs.TrySetResult(false);
        _pending.Clear();
    }

    // ---- host approval -----------------------------------------------------------------------

    /// <summary>Called off the UI thread by the host for each join when ApproveEachJoin is on.</summary>
    private Task<bool> Approve(string name, string ip)
    {
        // RunContinuationsAsynchronously keeps the host's awaiting code from running inline on the
        // UI thread when a button sets the result.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The row is built on the dispatcher because the caller is not on the UI thread; the task
        // returns at once and completes when a button is clicked, Tick expires the prompt, or
        // Shutdown refuses it.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 0), Background = Panel2 };
            // Answer uses TrySetResult, so a click after expiry or shutdown does not throw; it
            // also removes its own pending entry and row.
            void Answer(bool ok) { tcs.TrySetResult(ok); _pending.RemoveAll(p => p.Tcs == tcs); _approvals.Children.Remove(row); }
            var no = Btn("Refuse", "Turn this join down.", (_, _) => Answer(false));
            var yes = Btn("Let in", "Let this driver into the room.", (_, _) => Answer(true));
            DockPanel.SetDock(no, Dock.Right); DockPanel.SetDock(yes, Dock.Right);
            row.Children.Add(no); row.Children.Add(yes);
            var what = Text($"{name} ({ip}) wants to join", Fg, 11);
            what.VerticalAlignment = VerticalAlignment.Center; what.Margin = new Thickness(4, 0, 4, 0);
            row.Children.Add(what);
            // The UTC time recorded here is what Tick compares against the 45 s limit.
            _pending.Add((tcs, DateTime.UtcNow, row));
            _approvals.Children.Add(row);
            _flash($"chat: {name} ({ip}) wants to join - let them in on the chat widget");
        }));
        return tcs.Task;
    }

    // ---- refresh -----------------------------------------------------------------------------

    private void OnChanged() => Dispatcher.BeginInvoke(new Action(Refresh));
    private void OnMessage(ChatMessage m) => Dispatcher.BeginInvoke(new Action(DrawHistory));

    private void Refresh()
    {
        bool on = _chat.IsConnected;
        // The session status, followed by the voice status after a middle dot while voice is
        // running.
        _status.Text = _chat.Status + (_voice.Running ? " · " + _voice.Status : "");
        _security.Text = _chat.SecuritySummary;
        _security.Visibility = _chat.SecuritySummary.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Host, Join and the address box are usable only while disconnected, and Leave only while
        // connected.
        _hostBtn.IsEnabled = _joinBtn.IsEnabled = _addr.IsEnabled = !on;
        _leaveBtn.IsEnabled = on;

        // The peer list is rebuilt from scratch on each change, dropping the old dots and per-peer
        // mute toggles; Tick finds the new dots through _dots.
        _peers.Children.Clear();
        _dots.Clear();
        // The first row is this PC: its name with "(you)" when connected, otherwise "not in a
        // room", and it has no mute toggle.
        _selfDot = PeerRow(on ? $"{_chat.MyName} (you)" : "not in a room", null);
        // The peer with Id 0 is labelled "(host)" only when IsJoined is true; a repeated Id
        // overwrites the earlier dot in _dots.
        foreach (var p in _chat.PeersSnapshot) _dots[p.Id] = PeerRow(p.Id == 0 && _chat.IsJoined ? p.Name + " (host)" : p.Name, p);
        DrawHistory();
        RefreshSettings();
    }

    /// <summary>
    /// Adds one row to _peers and returns its dot for recolouring; a null peer gets no mute toggle
    /// and a dimmed name.
    /// </summary>
    private TextBlock PeerRow(string name, ChatPeer? p)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
        var dot = Text("●", Dim, 10);
        dot.Margin = new Thickness(0, 0, 4, 0); dot.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        if (p is not null)
        {
            var mute = Toggle("🔇", "Mute this driver for you only.");
            mute.Padding = new Thickness(3, 0, 3, 0); mute.Margin = new Thickness(2, 0, 0, 0);
            // The toggle writes straight to the peer's Muted flag, which Tick reads to keep a
            // muted speaker's dot dim.
            mute.IsChecked = p.Muted;
            mute.Checked += (_, _) => p.Muted = true;
            mute.Unchecked += (_, _) => p.Muted = false;
            DockPanel.SetDock(mute, Dock.Right);
            row.Children.Add(mute);
        }
        var label = Text(name, p is null ? Dim : Fg, 11);
        label.TextTrimming = TextTrimming.CharacterEllipsis; label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        _peers.Children.Add(row);
        return dot;
    }

    /// <summary>Draws only what arrived since the last call; a gap larger than the kept history redraws it all.</summary>
    private void DrawHistory()
    {
        // Gets the kept messages and the running count of all messages ever delivered; e.g. with
        // delivered 500 and _shown 497, fresh is 3 and only the last three are drawn.
        var (list, delivered) = _chat.HistorySnapshot;
        long fresh = delivered - _shown;
        if (fresh <= 0) return;
        // If more arrived than the list still keeps (delivered 900, _shown 500, list of 200 gives
        // fresh 400), the panel is cleared and all 200 are redrawn.
        if (fresh > list.Count) { _history.Children.Clear(); fresh = list.Count; }
        foreach (var m in list.Skip(list.Count - (int)fresh))
        {
            var tb = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 1), Foreground = m.System ? Dim : Fg };
            if (m.System) { tb.Text = m.Text; tb.FontStyle = FontStyles.Italic; }
            else
            {
                tb.Inlines.Add(new System.Windows.Documents.Run($"{m.Time:HH:mm} ") { Foreground = Dim });
                // The sender's name is green when FromId matches this PC's id, and accent blue
                // otherwise.
                tb.Inlines.Add(new System.Windows.Documents.Run(m.From + ": ") { Foreground = m.FromId == _chat.MyId ? Good : Accent, FontWeight = FontWeights.Bold });
                tb.Inlines.Add(new System.Windows.Documents.Run(m.Text));
            }
            _history.Children.Add(tb);
        }
        while (_history.Children.Count > 300) _history.Children.RemoveAt(0);
        // _shown catches up to delivered only after drawing, so the next call draws just what is
        // new.
        _shown = delivered;
        // Each draw scrolls to the newest line, even if the user had scrolled up.
        _historyScroll.ScrollToEnd();
    }

    private void Tick()
    {
        // Each tick reads a fresh PeersSnapshot; a peer with no entry in _dots yet, because
        // Refresh has not run since it appeared, is skipped.
        foreach (var p in _chat.PeersSnapshot)
            if (_dots.TryGetValue(p.Id, out var d)) d.Foreground = p.Speaking && !p.Muted ? Good : Dim;
        // The self dot and the meter turn green while the voice engine reports Sending.
        if (_selfDot is not null) _selfDot.Foreground = _voice.Sending ? Good : Dim;
        // The level is clamped to 0..1 before scaling, so 0.5 gives a 20-pixel bar and anything
        // above 1 fills the whole track.
        _meter.Width = Math.Clamp(_voice.MicLevel, 0f, 1f) * 40;
        _meter.Background = _voice.Sending ? Good : Dim;
        // the host gives up on an unanswered join after 45 s; so does the prompt
        foreach (var p in _pending.Where(p => DateTime.UtcNow - p.At > TimeSpan.FromSeconds(45)).ToList())
        { p.Tcs.TrySetResult(false); _pending.Remove(p); _approvals.Children.Remove(p.Row); }
    }

    // ---- settings page -----------------------------------------------------------------------

    private void ShowSettings(bool on)
    {
        // Room and settings page swap visibility; the refresh and address listing below run only
        // when the page opens.
        _settingsPage.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _room.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        if (!on) return;
        RefreshSettings();
        // Lists each local address with the hosting port, its label left-aligned in ten
        // characters.
        _addresses.Text = string.Join("\n", NetInfo.LocalAddresses().Select(a => $"{a.Label,-10} {a.Ip}:{_s.HostPort}"));
        // The public lookup is started without awaiting it and runs again each time the page opens
        // while the option is on.
        if (_s.ShowPublicIp) _ = LookUpPublicIp();
    }

    private async Task LookUpPublicIp()
    {
        // Shows a placeholder first; the line after the await runs back on the UI thread through
        // WPF's synchronization context, and a null result shows as unknown.
        _publicIp.Text = "internet: looking up...";
        var ip = await NetInfo.RefreshPublicIpAsync();
        _publicIp.Text = ip is null ? "internet: unknown (offline?)" : $"internet   {ip}:{_s.HostPort} (needs a port forward)";
    }

    private void RefreshSettings()
    {
        // Returns early while the page is hidden; ShowSettings calls it again on opening, so the
        // page is refreshed whenever it becomes visible.
        if (_settingsPage is null || _settingsPage.Visibility != Visibility.Visible) return;
        _pwState.Text = _s.HasPassword ? "a room password is set" : "no room password - only LAN / VPN addresses can join";
        // Shown only when the session has a host thumbprint, shortened by ChatCerts.Pretty to its
        // first 16 hex digits in groups of four.
        _certLine.Text = _chat.HostThumb.Length > 0 ? $"Your certificate: {ChatCerts.Pretty(_chat.HostThumb)} - read it to joiners" : "";
        _pinned.Children.Clear();
        // Each pinned host gets a Forget button that removes it, saves and rebuilds this list.
        foreach (var (host, thumb) in _s.PinnedHosts.ToList())
        {
            var row = new DockPanel();
            var forget = Btn("Forget", "Trust whatever certificate this host shows next time (after it moved to a new PC).", (_, _) => { _s.PinnedHosts.Remove(host); _s.Save(); RefreshSettings(); });
            DockPanel.SetDock(forget, Dock.Right);
            row.Children.Add(forget);
            row.Children.Add(Text($"{host}  {ChatCerts.Pretty(thumb)}", Fg, 11));
            _pinned.Children.Add(row);
        }
        // An empty list gets a placeholder line instead.
        if (_pinned.Children.Count == 0) _pinned.Children.Add(Text("no pinned hosts yet", Dim, 10));
    }

    /// <summary>
    /// Built once; its local helpers append to the same StackPanel in call order, and each control
    /// writes its change straight into _s.
    /// </summary>
    private StackPanel BuildSettings()
    {
        var p = new StackPanel();
        void Head(string t) { var h = Text(t, Accent, 10); h.FontWeight = FontWeights.Bold; h.Margin = new Thickness(0, 6, 0, 2); p.Children.Add(h); }
        void Row(string label, FrameworkElement el)
        {
            var r = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            // A fixed 84-pixel label width keeps every control in one column.
            var l = Text(label, Dim, 11); l.Width = 84; l.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(l, Dock.Left);
            r.Children.Add(l); r.Children.Add(el);
            p.Children.Add(r);
        }
        void Check(string label, bool value, Action<bool> set, string tip = "")
        {
            var c = new CheckBox { Content = label, IsChecked = value, Foreground = Dim, FontSize = 11, Margin = new Thickness(0, 1, 0, 1), ToolTip = tip.Length > 0 ? tip : null };
            // Handled on Click, which programmatic IsChecked writes do not raise; the setter runs,
            // the settings save, and the page refreshes.
            c.Click += (_, _) => { set(c.IsChecked == true); _s.Save(); RefreshSettings(); };
            p.Children.Add(c);
        }
        Slider Level(double min, double max, double value, Action<double> set)
        {
            var s = new Slider { Minimum = min, Maximum = max, Value = value, VerticalAlignment = VerticalAlignment.Center };
            // The setter applies each move at once, while saving goes through SaveSoon so a drag
            // does not save on every step.
            s.ValueChanged += (_, e) => { set(e.NewValue); SaveSoon(); };
            return s;
        }
        ComboBox Devices(IEnumerable<string> names, string current, Action<string> set)
        {
            var cb = new ComboBox { FontSize = 11 };
            // Index 0 is the Windows default entry, stored as an empty string.
            cb.Items.Add("(Windows default)");
            // If listing devices throws, the combo keeps whatever entries were added before the
            // failure.
            try { foreach (var n in names) cb.Items.Add(n); } catch { }
            // A saved name that is not listed gives IndexOf -1, which Math.Max turns into the
            // default entry.
            cb.SelectedIndex = Math.Max(0, cb.Items.IndexOf(current));
            cb.SelectionChanged += (_, _) =>
            {
                set(cb.SelectedIndex <= 0 ? "" : (string)cb.SelectedItem);
                _s.Save();
                // Voice restarts only if it is already running, so picking a device while out of a
                // room just saves it.
                if (_voice.Running) StartVoice();   // reopen on the new device
            };
            return cb;
        }

        Head("YOU");
        var name = Box(_s.DisplayName, "Your name in the room (24 characters).");
        // The name is committed when the box loses focus, not on each keystroke, and is also
        // pushed to the live session.
        name.LostFocus += (_, _) => { _s.DisplayName = name.Text.Trim(); _s.Save(); _chat.SetName(_s.DisplayName); };
        Row("Name", name);
        var port = Box(_s.HostPort.ToString(), "TCP port to host on, and the default when joining without :port.");
        // A non-number or a value outside 1..65535 puts the last good port back into the box; e.g.
        // "70000" reverts.
        port.LostFocus += (_, _) => { if (int.TryParse(port.Text, out var v) && v is > 0 and < 65536) { _s.HostPort = v; _s.Save(); } else port.Text = _s.HostPort.ToString(); };
        Row("Port", port);
        Check("Host a room when the app starts", _s.AutoHost, v => _s.AutoHost = v);
        Check("Join the last address when the app starts", _s.AutoJoin, v => _s.AutoJoin = v);

        Head("AUDIO");
        // The device lists are read once, when the page is built.
        Row("Microphone", Devices(VoiceEngine.InputDevices(), _s.InputDevice, v => _s.InputDevice = v));
        Row("Speakers", Devices(VoiceEngine.OutputDevices(), _s.OutputDevice, v => _s.OutputDevice = v));
        // Gain ranges from 0.1 to 4 and volume from 0 to 2; the engine gets each value immediately
        // as a float.
        Row("Mic gain", Level(0.1, 4, _s.MicGain, v => { _s.MicGain = v; _voice.MicGain = (float)v; }));
        Row("Volume", Level(0, 2, _s.Volume, v => { _s.Volume = v; _voice.Volume = (float)v; }));
        Check("Tone when someone joins or leaves", _s.PlayJoinLeaveTone, v => _s.PlayJoinLeaveTone = v);
        Check("Flash incoming messages on the overlay", _s.FlashIncomingText, v => _s.FlashIncomingText = v);
        Check("Lock the overlay again after sending", _s.RelockAfterSend, v => _s.RelockAfterSend = v,
            "Only when opening the chat box unlocked it.");

        Head("ROOM SECURITY (takes effect on the next Host / Join)");
        var pw = new PasswordBox { Background = Panel2, Foreground = Fg, CaretBrush = Accent, BorderBrush = Line, FontSize = 11 };
        var pwRow = new DockPanel();
        // Clear stores an empty password through SetRoomPassword.
        var clear = Btn("Clear", "Remove the room password.", (_, _) => { _s.SetRoomPassword(""); _s.Save(); RefreshSettings(); });
        // Set hands the typed text to SetRoomPassword, then empties the PasswordBox.
        var set = Btn("Set", "Host: joiners must know this password. Joiner: the password of the room you join. It never crosses the network.",
            (_, _) => { _s.SetRoomPassword(pw.Password); pw.Clear(); _s.Save(); RefreshSettings(); _flash("chat: room password saved"); });
        DockPanel.SetDock(clear, Dock.Right); DockPanel.SetDock(set, Dock.Right);
        pwRow.Children.Add(clear); pwRow.Children.Add(set); pwRow.Children.Add(pw);
        Row("Password", pwRow);
        p.Children.Add(_pwState);
        Check("Encrypt (TLS)", _s.UseTls, v => _s.UseTls = v, "Hosting: encrypt the room. Joiners follow the host.");
        Check("I approve each join", _s.ApproveEachJoin, v => _s.ApproveEachJoin = v);
        Check("Refuse internet addresses while there is no password", _s.PublicNeedsPassword, v => _s.PublicNeedsPassword = v);
        var allow = Box(_s.AllowList, "Only these addresses may join: IPs or ranges like 192.168.1.0/24, separated by commas. Empty = anyone.");
        // Stored trimmed and unparsed when the box loses focus.
        allow.LostFocus += (_, _) => { _s.AllowList = allow.Text.Trim(); _s.Save(); };
        Row("Allow list", allow);
        p.Children.Add(_certLine);
        p.Children.Add(Text("Pinned hosts (certificate seen on first join):", Dim, 10));
        p.Children.Add(_pinned);

        Head("THIS PC - give one of these to the drivers who join");
        p.Children.Add(_addresses);
        p.Children.Add(_publicIp);
        // Turning this on looks the address up at once; turning it off blanks the line.
        Check($"Show my internet address (asks {NetInfo.PublicIpSource})", _s.ShowPublicIp, v => { _s.ShowPublicIp = v; if (v) _ = LookUpPublicIp(); else _publicIp.Text = ""; });
        return p;
    }

    /// <summary>
    /// Restarting the timer pushes the save back 500 ms after each call, so a slider drag ends in a
    /// single save.
    /// </summary>
    private void SaveSoon() { _save.Stop(); _save.Start(); }

    // ---- look --------------------------------------------------------------------------------

    private static void Top(DockPanel root, FrameworkElement el) { DockPanel.SetDock(el, Dock.Top); root.Children.Add(el); }

    /// <summary>
    /// Text, Box, Btn and Toggle give every control the same dark look; static field initializers
    /// use Text too.
    /// </summary>
    private static TextBlock Text(string text, Brush fg, double size) => new() { Text = text, Foreground = fg, FontSize = size };

    private static TextBox Box(string text, string tip) => new()
    {
        Text = text, ToolTip = tip, Background = Panel2, Foreground = Fg, CaretBrush = Accent, BorderBrush = Line,
        FontSize = 11, Padding = new Thickness(4, 1, 4, 1), Margin = new Thickness(0, 0, 4, 0), VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Builds a new style for each control: dark background, lighter on hover, accent with black
    /// text when a toggle is checked.
    /// </summary>
    private static Style FlatStyle(Type type)
    {
        var style = new Style(type);
        style.Setters.Add(new Setter(Control.BackgroundProperty, BtnBg));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Fg));
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, HoverBg));
        style.Triggers.Add(hover);
        if (type == typeof(ToggleButton))
        {
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Control.BackgroundProperty, Accent));
            on.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            style.Triggers.Add(on);
        }
        // Added last, so where triggers conflict the disabled colours win over hover and checked.
        var dis = new Trigger { Property = IsEnabledProperty, Value = false };
        dis.Setters.Add(new Setter(Control.BackgroundProperty, FlatChrome.DisabledBg));
        dis.Setters.Add(new Setter(Control.ForegroundProperty, FlatChrome.DisabledFg));
        style.Triggers.Add(dis);
        return style;
    }

    /// <summary>
    /// Shared setup for buttons and toggles: the FlatChrome template for the concrete type, then
    /// the matching style.
    /// </summary>
    private static T Flat<T>(T b, object content, string tip) where T : ButtonBase
    {
        b.Content = content; b.ToolTip = tip; b.FontSize = 11;
        b.Margin = new Thickness(0, 0, 4, 0); b.Padding = new Thickness(7, 1, 7, 1);
        b.BorderThickness = new Thickness(0); b.Cursor = Cursors.Hand;
        b.Template = FlatChrome.FlatTemplate(typeof(T));
        b.Style = FlatStyle(typeof(T));
        return b;
    }

    private static Button Btn(string text, string tip, RoutedEventHandler onClick)
    {
        var b = Flat(new Button(), text, tip);
        b.Click += onClick;
        return b;
    }

    private static ToggleButton Toggle(string text, string tip) => Flat(new ToggleButton(), text, tip);
}
