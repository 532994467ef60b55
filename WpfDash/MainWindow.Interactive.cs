/*
 * Turns the overlay's user actions into changes to the current layout, the window and outside
 * programs. It covers chat shortcuts, fading and opacity, preset switching and saving, fitting
 * widgets to the canvas, icon-bar clicks, in-overlay property sliders, mask drawing, right-click
 * context menus and pit-stop commands for the sim. Most actions read or change
 * _renderer.CurrentLayout and report their outcome with Flash. Undoable edits call PushUndo before
 * their first change, so one undo restores the earlier state. The right-click handler builds menu
 * items whose Click closures capture the widget and run later, when the item is chosen. The preset
 * helpers share _presets and _presetIndex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IrSdk;

namespace WpfDash;

public partial class MainWindow
{
    /// <summary>Focuses the driver chat input, unlocking the overlay if needed.</summary>
    private void ChatOpenText()
    {
        // The chat panel is used only when a renderer and a layout exist and the layout holds a
        // DriverChat widget. In every other case control falls through to the hint at the end of
        // the method.
        if (_renderer?.CurrentLayout is { Widgets: var ws }
            && ws.Any(w => w.Type == WidgetType.DriverChat))
        {
            EnsureChatPanel();
            // Pressing the shortcut again while the chat box already has focus cancels the typing,
            // so the same key both opens and closes input.
            if (_chatPanel!.InputHasFocus) { _chatPanel.CancelInput(); return; }
            // A click-through overlay is unlocked first so the chat box can take input, and
            // _chatAutoUnlocked records that the chat shortcut did the unlocking.
            if (_clickthrough)
            {
                SetClickthrough(false);
                _chatAutoUnlocked = true;
            }
            // Activate brings the window to the foreground so keystrokes reach the chat box rather
            // than another application.
            Activate();
            _chatPanel!.FocusInput();
            Flash(_chat.IsConnected ? "chat - type, Enter sends, Esc cancels"
                                    : "chat - not in a room yet: Host or Join on the widget");
            return;
        }
        Flash("chat: add the Driver Chat widget to this layout first (right-click the overlay, Add widget)");
    }

    /// <summary>Flip open mic - works even before the widget has connected.</summary>
    private void ChatToggleMic()
    {
        // The current state comes from the panel when one exists, otherwise from the saved
        // settings, and is then inverted. For example, with no panel and a saved OpenMic of false,
        // open becomes true.
        bool open = !(_chatPanel?.OpenMic ?? _chatSettings.OpenMic);
        // With a panel, SetOpenMic handles the change. Without one, the setting is written and
        // saved directly, so the toggle works before the widget exists.
        if (_chatPanel != null) _chatPanel.SetOpenMic(open, true);
        else
        {
            _chatSettings.OpenMic = open;
            _chatSettings.Save();
            // Either switch keeps transmission on: turning open mic off while push-to-talk is held
            // (_pttDown true) still leaves Transmitting true.
            _voice.Transmitting = open || _pttDown;
        }
        Flash(open ? "chat: open mic ON" : "chat: open mic off (hold " + KeyboardConfig.Describe(_keyConfig.ChatPushToTalk) + " to talk)");
    }

    /// <summary>Mutes or unmutes all incoming voice, independent of the open-mic button.</summary>
    private void ChatToggleMute()
    {
        // The new state comes from _voice.Muted, the one value present whether or not the chat
        // panel has been created.
        bool on = !_voice.Muted;
        if (_chatPanel != null) _chatPanel.SetMute(on);   // keeps the panel's button in step
        else _voice.Muted = on;
        Flash(on ? "chat: muted - hearing nobody" : "chat: hearing everyone again");
    }

    /// <summary>
    /// Public, so the rpm peak can be reset from outside this class. Without a renderer, only the
    /// message appears.
    /// </summary>
    public void ResetRpmPeakFromProperties()
    {
        _renderer?.ResetRpmPeak();
        Flash("peak rpm reset");
    }

    // Overlay fade / opacity

    private void SetOverlayFade(bool? visible = null, bool announce = true)
    {
        // This parses as (visible ?? (_fadeTarget < 0.5)) ? 1.0 : 0.0. A null argument toggles: a
        // target of 0 becomes 1, and any target of 0.5 or more becomes 0. True or false force 1 or
        // 0.
        _fadeTarget = visible ?? _fadeTarget < 0.5 ? 1.0 : 0.0;
        // ease instead of jumping
        _fadeTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // The Tag marks that the Tick handler is already attached. Without it, every call would
        // add another handler, and each tick would move the opacity several steps.
        if (_fadeTimer.Tag == null)
        {
            _fadeTimer.Tag = "wired";
            _fadeTimer.Tick += (_, _) =>
            {
                // Each 16 ms tick moves Opacity 2/15 toward _fadeTarget, so a full fade from 1 to
                // 0 takes 8 ticks, about 130 ms. Once the remaining gap is one step or less, the
                // value snaps to the target and the timer stops, so it never overshoots.
                const double step = 2.0 / 15;
                double o = Opacity;
                if (Math.Abs(o - _fadeTarget) <= step) { Opacity = _fadeTarget; _fadeTimer.Stop(); }
                else Opacity = o + Math.Sign(_fadeTarget - o) * step;
            };
        }
        // The handler reads _fadeTarget on every tick, so calling again mid-fade reverses
        // direction from the current opacity.
        _fadeTimer.Start();
        // The message follows the target rather than the current opacity, so it appears at once
        // while the fade is still running.
        if (announce) Flash(_fadeTarget > 0.5 ? "overlay back" : "overlay faded out");
    }

    private void ApplyOverlayOpacity(double value)
    {
        // The value is clamped to 0..1, and both sliders show it. The toolbox copy can be absent,
        // hence the null check.
        value = Math.Clamp(value, 0.0, 1.0);
        OverlayOpacitySlider.Value = value;
        if (OverlayOpacitySliderInToolbox != null)
            OverlayOpacitySliderInToolbox.Value = value;
    }

    private void OnOverlayOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider changes can fire while the XAML is still loading; they are ignored until the
        // window is initialized.
        if (!IsInitialized) return;
        // The new value is stored on the current layout, not on the window.
        if (_renderer != null)
            _renderer.CurrentLayout.OverlayOpacity = e.NewValue;
    }

    // Layout management

    /// <summary>Re-reads the preset list and keeps the current preset's
    /// position when the list shifts under it (imports, deletes, new exports).</summary>
    private void RefreshPresetsKeepingCurrent()
    {
        // The current preset's label is remembered before the refresh. The index is clamped first
        // because it may point past the end after presets were removed. An empty list leaves cur
        // null.
        string? cur = _presets.Count > 0 ? _presets[Math.Clamp(_presetIndex, 0, _presets.Count - 1)].Label : null;
        RefreshPresets();
        int i = cur == null ? -1 : _presets.FindIndex(p => p.Label == cur);
        // The preset is followed to its new position by label. If it is gone, the old index is
        // clamped into range, and an empty list gives 0. For example, with [A, B, C] and C
        // selected, a refresh returning [A, X, B, C] moves _presetIndex to 3.
        _presetIndex = i >= 0 ? i : Math.Clamp(_presetIndex, 0, Math.Max(0, _presets.Count - 1));
    }

    /// <summary>Opens a preset by its index in the list.</summary>
    private void SelectPreset(int index)
    {
        RefreshPresetsKeepingCurrent();
        // The index is checked against the refreshed list, so it must refer to that list.
        // Out-of-range values do nothing.
        if (index < 0 || index >= _presets.Count) return;
        _presetIndex = index;
        ApplyPreset(true);
    }

    private void CyclePreset(int dir)
    {
        RefreshPresetsKeepingCurrent();
        if (_presets.Count == 0) return;
        // C#'s % keeps the sign of the left operand. Stepping back from index 0 with 3 presets
        // gives -1, which the next line turns into 2; stepping forward from 2 gives 0.
        _presetIndex = (_presetIndex + dir) % _presets.Count;
        if (_presetIndex < 0) _presetIndex += _presets.Count;
        ApplyPreset(true);
    }

    /// <summary>
    /// The toolbar buttons reach the same cycling and save paths that the icon bar uses.
    /// </summary>
    private void OnPrevLayout(object sender, System.Windows.RoutedEventArgs e) => CyclePreset(-1);
    private void OnNextLayout(object sender, System.Windows.RoutedEventArgs e) => CyclePreset(1);
    private void OnSaveLayoutAs(object sender, System.Windows.RoutedEventArgs e) => SaveLayoutAs();

    /// <summary>Recentres the seated SteamVR view.</summary>
    private void RecenterVrView()
    {
        // RecenterSeated reports success. On failure, VrPose.Available tells a failed call apart
        // from SteamVR not being reachable at all.
        if (VrPose.RecenterSeated())
            Flash("SteamVR view recentred");
        else
            Flash(VrPose.Available
                ? "SteamVR recentre failed"
                : "SteamVR is not running (or RaceVisor is not attached to it) - nothing to recentre");
    }

    private void OnSaveLayout(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_renderer == null) return;
        // A null Text counts as empty, and surrounding spaces are dropped before the name is
        // compared.
        var name = (LayoutNameText.Text ?? "").Trim();

        // An existing preset name is re-saved in place; anything else goes
        // through the save dialog.
        if (name.Length > 0 && LayoutStore.SavedNames().Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            LayoutStore.Save(name, _renderer.CurrentLayout);
            Flash("saved: " + name);
            return;
        }
        SaveLayoutAs();
    }

    private void OnSizeForVr(object sender, System.Windows.RoutedEventArgs e)
        => SizeForVr();

    /// <summary>Shifts the widgets so the content starts at the top-left
    /// corner, scales them to fill the canvas and resizes the window to
    /// the content's share of it.</summary>
    private void OnFitOverlay(object sender, System.Windows.RoutedEventArgs e)
    {
        var ws = _renderer?.CurrentLayout.Widgets;
        // No renderer or an empty widget list only shows the message.
        if (ws is not { Count: > 0 }) { Flash("no widgets to fit"); return; }
        // The snapshot is taken before the shift, so undo restores the original positions. The
        // early return for tiny content below comes after the shift, so in that case the widgets
        // stay moved to the origin.
        PushUndo();

        // shift content to the origin
        double minX = ws.Min(w => w.X), minY = ws.Min(w => w.Y);
        foreach (var w in ws) { w.X -= minX; w.Y -= minY; }

        double spanX = ws.Max(w => w.X + w.Width);
        double spanY = ws.Max(w => w.Y + w.Height);
        // Content under 40 units in either direction is left unscaled; fitting it would multiply
        // it by more than 40.
        if (spanX < 40 || spanY < 40) { Flash("content too small to fit to"); return; }
        // The canvas is treated as 1600 by 900 units, and each axis gets its own factor, so the
        // content's aspect ratio can change. Example: content spanning 800 by 300 gives sx 2 and
        // sy 3, so a widget at (100, 50) sized 200 by 100 becomes (200, 150) sized 400 by 300.
        double sx = 1600.0 / spanX, sy = 900.0 / spanY;

        foreach (var w in ws)
        {
            w.X *= sx; w.Width *= sx;
            w.Y *= sy; w.Height *= sy;
        }

        // The window takes the content's share of its current size, using the unscaled spans: 1920
        // wide with spanX 800 gives 960. Width never drops below 300, and height never below 170.
        Width = Math.Max(300, ActualWidth * spanX / 1600.0);
        Height = Math.Max(170, ActualHeight * spanY / 900.0);
        ClampWindowToScreen();
        Flash("overlay fitted to widgets (Ctrl+Z to undo layout part)");
    }

    // Widget-bar actions dispatched by the renderer's hit-test
    private void HandleIconClick(string act, Widget wgt)
    {
        // act is the action string from the icon hit-test, and wgt is the widget whose bar was
        // clicked. Only the "run:" and "cfg" actions use wgt.
        switch (act)
        {
            case "designer": OpenLayoutDesigner(); break;
            case "keys": OpenHotkeyEditor(); break;
            case "lock": SetClickthrough(!_clickthrough); break;
            case "close": Close(); break;
            case "prev": CyclePreset(-1); break;
            case "next": CyclePreset(+1); break;
            case "recenter":
                OkbRemote.Recenter(); Flash("kneeboard recentered"); break;
            case "fade": SetOverlayFade(); break;
            case "rpmpeak":
                _renderer?.ResetRpmPeak();
                Flash("peak rpm reset");
                break;
            case "kbtoggle":
                OkbRemote.ToggleVisibility();
                Flash("kneeboard toggled");
                break;
            case "help": ToggleHelp(); break;
            case "chat": ChatOpenText(); break;
            case "mic": ChatToggleMic(); break;
            // StopwatchAction takes 0, 1 and 2 for the go, lap and reset buttons.
            case "swgo": StopwatchAction(0); break;
            case "swlap": StopwatchAction(1); break;
            case "swreset": StopwatchAction(2); break;
            case "flodee": Flash("◉ " + FloDeeLink.Run("VizFloDee")); break;
            // NowPlayingClick takes 0, 1 and 2 for previous, play and next; the text it returns is
            // shown after the note symbol.
            case "mplay": Flash("🎵 " + DashRenderer.NowPlayingClick(1)); break;
            case "mnext": Flash("🎵 " + DashRenderer.NowPlayingClick(2)); break;
            case "mprev": Flash("🎵 " + DashRenderer.NowPlayingClick(0)); break;
            default:
                // "run:N" launches entry N of this widget's launcher list, which is parsed from
                // wgt.Launchers on each click.
                if (act.StartsWith("run:"))
                {
                    var launchers = Widget.ParseLaunchers(wgt.Launchers);
                    // AsSpan(4) skips the "run:" prefix without allocating. A non-numeric suffix,
                    // or an index at or past the end of the list, does nothing.
                    if (int.TryParse(act.AsSpan(4), out var i) && i < launchers.Count)
                    {
                        var l = launchers[i];
                        try
                        {
                            // WorkingDirectory matters: portable program folders
                            // (e.g. Heusinkveld) resolve their config relative
                            // to it and otherwise fail with "nothing found".
                            var psi = new ProcessStartInfo(l.Path) { UseShellExecute = true, Arguments = l.Args };
                            // If the directory lookup throws, only the working directory is lost;
                            // the launch still goes ahead.
                            try { psi.WorkingDirectory = Path.GetDirectoryName(l.Path) ?? ""; } catch { }
                            Process.Start(psi);
                            Flash("▶ " + l.Label);
                        }
                        catch (Exception e) { Flash("could not start " + l.Label + ": " + e.Message); }
                    }
                }
                else if (act == "fav")
                {
                    // quick switch to the favorite preset (★ to set it)
                    var fav = LayoutStore.FavName;
                    if (string.IsNullOrEmpty(fav))
                    {
                        Flash("no favorite yet — right-click ★ to set the current preset as favorite");
                        break;
                    }
                    // The list is refreshed first so a favorite saved since the last listing can
                    // be found. The label match is case-sensitive, unlike the name check in
                    // OnSaveLayout.
                    RefreshPresetsKeepingCurrent();
                    int j = _presets.FindIndex(p => p.Label == fav);
                    // SelectPreset refreshes again and then applies the preset at j.
                    if (j >= 0)
                        SelectPreset(j);
                    else
                        Flash($"favorite '{fav}' no longer exists — right-click ★ to set a new one");
                }
                else if (act == "cfg")
                {
                    OpenWidgetProperties(wgt);
                }
                break;
        }
    }

    /// <summary>Widget properties — snapshot first so one Ctrl+Z undoes the
    /// whole edit.</summary>
    private void OpenWidgetProperties(Widget wgt)
    {
        // The snapshot is taken even if the dialog changes nothing, so an unchanged edit still
        // leaves an undo step.
        PushUndo();
        var win = new WidgetPropertiesWindow(wgt, _renderer?.CurrentLayout) { Owner = this };
        // ShowDialog blocks until the window closes, so the deletion check below sees the final
        // choice.
        win.ShowDialog();
        if (win.DeleteRequested && _renderer != null)
        {
            // The widget is also dropped from the group selection, so no selection keeps a removed
            // widget.
            _renderer.CurrentLayout.Widgets.Remove(wgt);
            _renderer.GroupSelection.Remove(wgt);
            Flash($"{wgt.Type} removed (Ctrl+Z to undo)");
        }
    }

    // Surface context menu actions
    /// <summary>Opens click-to-add corner drawing on this portal's surface.</summary>
    private void BeginMaskDraw(Widget wgt)
    {
        if (_renderer == null) return;
        // Corners left from an earlier drawing are cleared before wgt becomes the target that
        // EndMaskDraw reads.
        _renderer.MaskDrawPts.Clear();
        _renderer.MaskDrawFor = wgt;
        Flash("MASK: click the corners on the picture - right-click or Enter to finish, Esc to cancel");
    }

    /// <summary>Ends corner drawing: commit saves the points as the mask on
    /// the portal; cancel discards them.</summary>
    private bool EndMaskDraw(bool commit)
    {
        // The method returns true whenever a drawing was in progress, whether it was committed,
        // cancelled or rejected, so callers can mark the key or click handled. False means nothing
        // was being drawn.
        var wgt = _renderer?.MaskDrawFor;
        if (wgt == null) return false;
        // The points are copied before the renderer's list is cleared below.
        var pts = _renderer!.MaskDrawPts.ToList();
        _renderer.MaskDrawFor = null;
        _renderer.MaskDrawPts.Clear();
        if (!commit) { Flash("mask cancelled"); return true; }
        // At least three corners are needed to enclose an area; with fewer, the old mask stays as
        // it was.
        if (pts.Count < 3) { Flash("mask needs at least 3 corners - nothing changed"); return true; }
        PushUndo();
        wgt.PortalMask = Widget.MaskString(pts);
        // On a webcam widget, the same mask serves as a motion zone, hence the different message.
        Flash(wgt.Type == WidgetType.Webcam
            ? $"motion zone set ({pts.Count} corners) - only movement inside it sets off the alert"
            : $"portal mask set ({pts.Count} corners) - right-click → Clear mask to remove");
        return true;
    }

    /// <summary>One slider of the in-overlay properties panel, set from the pointer's x.</summary>
    private void ApplyPropsSlider(string which, float x)
    {
        if (_renderer?.PropsFor is not { } w) return;
        // PropsTrackValue turns the pointer's x into the slider value v.
        double v = _renderer.PropsTrackValue(x);
        switch (which)
        {
            // Opacity is held at 0.05 or above, so the widget cannot be made invisible from here.
            case "op": w.Opacity = Math.Max(0.05, v); break;
            case "bg":
                w.BackgroundOpacity = v;
                // Raising the backdrop above 0.01 also clears Borderless. The widget counts as
                // showing a background only when it is not borderless (see the Show background
                // item).
                if (v > 0.01) w.Borderless = false;
                break;
            // Font scale runs linearly from 0.5 at v = 0 to 2.0 at v = 1, reaching 1.0 at v = 1/3.
            case "font": w.FontScale = 0.5 + v * 1.5; break;
        }
    }

    /// <summary>Opens the properties panel drawn on the overlay itself (usable inside VR).</summary>
    private void OpenSurfaceProperties(Widget w)
    {
        if (_renderer == null) return;
        _renderer.PropsFor = w;
        Flash("properties: drag the sliders, pick a colour, X closes");
    }

    /// <summary>Draw order: the last widget in the list is drawn on top.</summary>
    private void MoveWidgetZ(Widget w, bool toTop)
    {
        var list = _renderer?.CurrentLayout.Widgets;
        // With no layout, or a widget not in the list, the order stays unchanged.
        if (list == null || !list.Remove(w)) return;
        // Appending puts the widget last, where it is drawn on top; inserting at 0 puts it under
        // all the others.
        if (toTop) list.Add(w); else list.Insert(0, w);
        Flash(toTop ? "brought to front" : "sent to back");
    }

    /// <summary>A setting changed from a menu that stays open, as one undo step.</summary>
    private void Toggle(Action change)
    {
        // The snapshot comes before the change, so one undo reverts exactly this toggle while the
        // menu stays open for more.
        PushUndo();
        change();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter finishes a mask drawing, as its hint says
        if (e.Key == Key.Enter && EndMaskDraw(commit: true)) e.Handled = true;
        // a real keyboard edits the notes as well as the drawn keys
        else if (_renderer?.NotesEditing == true && e.Key is Key.Back or Key.Enter)
        { _renderer.NotesAction(e.Key == Key.Back ? "bksp" : "enter"); e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        // Control characters are skipped because Backspace and Enter are handled as keys in
        // OnKeyDown; passing them here too would apply them twice.
        if (_renderer?.NotesEditing == true && e.Text.Length > 0 && !char.IsControl(e.Text[0]))
        { _renderer.NotesType(e.Text); e.Handled = true; }
        base.OnTextInput(e);
    }

    /// <summary>
    /// The checks run in priority order: finishing a mask, click-through, the favorite star,
    /// widgets with their own hosts, then the menu of the topmost widget.
    /// </summary>
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        // Drawing a mask on the picture beats every other right-click action
        if (EndMaskDraw(commit: true))
        {
            // The click that finished the mask is marked handled, so it opens no menu.
            e.Handled = true;
            base.OnMouseRightButtonUp(e);
            return;
        }

        // Click-through mode shows no menu unless the media controls are hot
        if (_clickthrough && !_mediaHot)
        { base.OnMouseRightButtonUp(e); return; }

        // Right-click context menu over the overlay surface
        if (_renderer is null) { base.OnMouseRightButtonUp(e); return; }
        // The window position is converted to surface coordinates, which every hit test below
        // uses.
        var pt = ToSurface(e.GetPosition(this));

        // Any open menu is closed first, so each right-click starts fresh.
        if (_renderer.Menu is not null) CloseSurfaceMenu();
        // right-click the star = set the CURRENT preset as the favorite
        if (_renderer.HitTestIconBar((float)pt.X, (float)pt.Y) is ("fav", _))
        {
            // The star stores the name from the layout name box, and the "fav" left-click later
            // looks that name up by label.
            LayoutStore.FavName = LayoutNameText.Text;
            Flash("★ favorite preset: " + LayoutNameText.Text);
            e.Handled = true;
            base.OnMouseRightButtonUp(e);
            return;
        }

        // Some widgets live on their own hosts — leave the right-click to
        // them when one is where it landed.
        if (KneeboardHost.Visibility == Visibility.Visible && KneeboardHost.IsHitTestVisible
            && _renderer.CurrentLayout.Widgets.FirstOrDefault(w => w.Type == WidgetType.KneeboardPose) is { } kbw
            && Inside(kbw, pt))
        { base.OnMouseRightButtonUp(e); return; }

        if (ChatHost.Visibility == Visibility.Visible && ChatHost.IsHitTestVisible
            && _renderer.CurrentLayout.Widgets.FirstOrDefault(w => w.Type == WidgetType.DriverChat) is { } cw
            && Inside(cw, pt))
        { base.OnMouseRightButtonUp(e); return; }

        if (ObsHost.Visibility == Visibility.Visible && ObsHost.IsHitTestVisible
            && _renderer.CurrentLayout.Widgets.FirstOrDefault(w => w.Type == WidgetType.Obs) is { } ow
            && Inside(ow, pt))
        { base.OnMouseRightButtonUp(e); return; }

        var menuWidgets = _renderer.CurrentLayout.Widgets;
        // The loop walks from the end because the last widget is drawn on top, so the menu belongs
        // to the widget visible under the pointer.
        for (int i = menuWidgets.Count - 1; i >= 0; i--)
        {
            // The menu items' Click closures run after this loop has ended, so they must use this
            // wgt and not the loop index.
            var wgt = menuWidgets[i];   // captured per iteration
            if (!Inside(wgt, pt)) continue;
            var items = new List<SurfaceMenuItem>();
            items.Add(new SurfaceMenuItem
            {
                Label = "Properties... (desktop window)",
                Click = _ => OpenWidgetProperties(wgt)
            });
            items.Add(new SurfaceMenuItem
            {
                Label = "Properties here (VR-friendly)",
                Click = _ => OpenSurfaceProperties(wgt),
            });
            items.Add(new SurfaceMenuItem
            {
                Label = "Show background",
                Checkable = true,
                Checked = !wgt.Borderless && wgt.BackgroundOpacity > 0.005,
                Click = _ =>
                {
                    // toggles the panel backdrop
                    PushUndo();
                    wgt.Borderless = !wgt.Borderless;
                    Flash(wgt.Borderless ? "background off" : "background on");
                }
            });
            if (wgt.Type == WidgetType.WindowPortal)
            {
                var pick = new List<SurfaceMenuItem>();
                foreach (var w in WindowPortalCapture.ListWindows())
                {
                    var title = w.Title;
                    // Titles longer than 46 characters are cut to their first 46 plus an ellipsis,
                    // and the process name is appended when known. The full title, not the label,
                    // is stored and compared, ignoring case.
                    string label = title.Length > 46 ? title[..46] + "…" : title;
                    if (w.Process.Length > 0) label += "  (" + w.Process + ")";
                    pick.Add(new SurfaceMenuItem
                    {
                        Label = label,
                        Checkable = true,
                        Checked = string.Equals(wgt.PortalWindow, title, StringComparison.OrdinalIgnoreCase),
                        Click = _ =>
                        {
                            PushUndo();
                            WindowPortalCapture.Clear(wgt.PortalWindow);   // next frame picks the new one
                            wgt.PortalWindow = title;
                            Flash($"portal → {title}");
                        }
                    });
                }
                // An empty list gets a placeholder item with no action.
                if (pick.Count == 0)
                    pick.Add(new SurfaceMenuItem { Label = "(no other windows open)" });
                pick.Add(new SurfaceMenuItem { Label = "Clear (show nothing)", Click = _ => { PushUndo(); WindowPortalCapture.Clear(wgt.PortalWindow); wgt.PortalWindow = ""; } });
                items.Add(new SurfaceMenuItem { Label = "Pick window", Children = pick });
            }
            if (wgt.Type is WidgetType.WindowPortal or WidgetType.Passthrough)
            {
                items.Add(new SurfaceMenuItem
                {
                    Label = "Draw mask (click corners, right-click to finish)",
                    Click = _ => BeginMaskDraw(wgt),
                });
                // The clear item appears only when a mask exists.
                if (wgt.PortalMaskPoints().Count > 0)
                    items.Add(new SurfaceMenuItem
                    {
                        Label = "Clear mask (show the whole picture)",
                        Click = _ => { PushUndo(); wgt.PortalMask = ""; },
                    });
            }
            if (wgt.Type == WidgetType.Webcam)
                items.AddRange(WebcamMenuItems(wgt));
            // Locked widgets let the pointer pass through to whatever is under them; the label
            // changes with the state.
            items.Add(new SurfaceMenuItem { Label = wgt.Locked ? "Unlock (let the pointer grab it again)" : "Lock (pointer passes through it - edit what is under it)",
                Click = _ => { PushUndo(); wgt.Locked = !wgt.Locked; Flash(wgt.Locked ? "locked - behind it works again" : "unlocked"); } });
            items.Add(new SurfaceMenuItem { Label = "Bring to front", Click = _ => { PushUndo(); MoveWidgetZ(wgt, toTop: true); } });
            items.Add(new SurfaceMenuItem { Label = "Send to back", Click = _ => { PushUndo(); MoveWidgetZ(wgt, toTop: false); } });
            if (wgt.Type == WidgetType.TrackMap)
            {
                // The live entry is checked only when the map is not pinned to a saved track.
                var maps = new List<SurfaceMenuItem>
                {
                    new SurfaceMenuItem { Label = "Live (follow session)", Checkable = true, Checked = !_renderer.TrackMap.Pinned,
                        Click = _ => { _renderer.TrackMap.Unpin(); Flash("track map: following the live session"); } }
                };
                foreach (var nm in TrackMapLearner.SavedMaps())
                {
                    string n = nm;
                    maps.Add(new SurfaceMenuItem { Label = n, Checkable = true,
                        Checked = _renderer.TrackMap.Pinned && _renderer.TrackMap.TrackKey == n,
                        Click = _ =>
                        {
                            // Pin reports whether the saved track loaded.
                            Flash(_renderer.TrackMap.Pin(n) ? $"track map: {n}" : "could not load that track");
                        } });
                }
                items.Add(new SurfaceMenuItem { Label = "View saved track", Children = maps });

                var cs = _videoRecorder.Settings;      // community setup lives in the media settings
                var community = new List<SurfaceMenuItem>();
                community.Add(new SurfaceMenuItem { Label = "Sync now - available soon", Click = SyncCommunityTracksFromMenu });
                community.Add(new SurfaceMenuItem { Label = "Auto-download community tracks", Checkable = true,
                    Checked = cs.CommunityTracksDownload,
                    Click = it =>
                    {
                        // The setting is flipped and saved, and the periodic timer is enabled to
                        // match when one exists. Turning it on also starts a sync at once without
                        // awaiting it, so the menu returns immediately.
                        cs.CommunityTracksDownload = !cs.CommunityTracksDownload;
                        cs.Save();
                        if (_communityTimer != null) _communityTimer.IsEnabled = cs.CommunityTracksDownload;
                        if (cs.CommunityTracksDownload) _ = SyncCommunityTracksAsync(announce: false);
                        Flash("community tracks: " + (cs.CommunityTracksDownload ? "syncing" : "off"));
                    } });
                community.Add(new SurfaceMenuItem { Label = "Share my learned tracks (Track Pioneer, opt-in)", Checkable = true,
                    Checked = cs.PioneerOptIn,
                    Click = _ => { cs.PioneerOptIn = !cs.PioneerOptIn; cs.Save(); Flash("Track Pioneer: " + (cs.PioneerOptIn ? "sharing" : "off")); } });
                community.Add(new SurfaceMenuItem { Label = "Open Track Pioneers page",
                    Click = _ => TrackPioneers.OpenPioneersPage() });
                items.Add(new SurfaceMenuItem { Label = "Community track library", Children = community });

                var zLbl = new SurfaceMenuItem();   // filled in by UpdateZ
                // UpdateZ rewrites the zoom label after each zoom change, so the open menu shows
                // the new factor. With one decimal, 1.44 shows as ×1.4.
                void UpdateZ() => zLbl.Label = $"Zoom: ×{wgt.MapZoom:0.0} (+/- or menu)";
                UpdateZ();
                items.Add(new SurfaceMenuItem { Label = "Map view", Children = new List<SurfaceMenuItem>
                {
                    new() { Label = "Rotate with driver (heading-up)", Checkable = true, Checked = wgt.MapRotate, StaysOpen = true,
                        Click = it => Toggle(() => it.Checked = wgt.MapRotate = !wgt.MapRotate) },   // heading-up orientation vs fixed north
                    new() { Label = "Rear chase view (zoomed)", Checkable = true, Checked = wgt.MapChase, StaysOpen = true,
                        Click = it => Toggle(() => it.Checked = wgt.MapChase = !wgt.MapChase) },
                    new() { Label = "Focus selected opponent instead of me", Checkable = true, Checked = wgt.MapFocusSelected, StaysOpen = true,
                        Click = it => Toggle(() => it.Checked = wgt.MapFocusSelected = !wgt.MapFocusSelected) },
                    zLbl,
                    new() { Label = "Chase zoom in  (+)", StaysOpen = true, Click = _ => Toggle(() => { wgt.MapZoom = Math.Min(6,   wgt.MapZoom * 1.2); UpdateZ(); }) },
                    new() { Label = "Chase zoom out (-)", StaysOpen = true, Click = _ => Toggle(() => { wgt.MapZoom = Math.Max(1.2, wgt.MapZoom / 1.2); UpdateZ(); }) },
                } });
            }
            items.Add(new SurfaceMenuItem { Label = "Undo last change", StaysOpen = true,
                Click = _ => UndoLayout() });
            // Removal also drops the widget from the group selection and clears FocusWidget, so
            // nothing keeps pointing at it.
            items.Add(new SurfaceMenuItem { Label = "Remove widget",
                Click = _ => { PushUndo(); _renderer.CurrentLayout.Widgets.Remove(wgt); _renderer.GroupSelection.Remove(wgt); _renderer.FocusWidget = null; Flash($"{wgt.Type} removed (Ctrl+Z to undo)"); } });
            // The menu title falls back to the widget type when the widget has no label.
            ShowSurfaceMenu(wgt.Label ?? wgt.Type.ToString(), items, pt);
            e.Handled = true;                 // a widget owns this right-click
            break;                            // only the topmost widget gets a menu
        }

        base.OnMouseRightButtonUp(e);
    }

    // Window management
    private void OnSelectModeToggled(object sender, System.Windows.RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, and only true turns group mode on.
        _selectMode = SelectModeToggle.IsChecked == true;
        // Leaving group mode drops the current group selection.
        if (!_selectMode) _renderer?.GroupSelection.Clear();
        Flash(_selectMode ? "group mode: drag a box around widgets, then drag any of them to move all together"
                          : "group mode off");
    }

    private void OnOpenLayoutDesigner(object sender, System.Windows.RoutedEventArgs e) => OpenLayoutDesigner();
    private void OnOpenHotkeyEditor(object sender, System.Windows.RoutedEventArgs e) => OpenHotkeyEditor();
    /// <summary>
    /// Leaving interactive mode means turning click-through back on.
    /// </summary>
    private void OnExitInteractive(object sender, System.Windows.RoutedEventArgs e) => SetClickthrough(true);

    private void SaveLayoutAs()
    {
        if (_renderer == null) return;
        // The dialog starts from a name suggested from the name box; a null result means it was
        // cancelled.
        var target = LayoutFileDialogs.AskSave(LayoutStore.SuggestSaveName(LayoutNameText.Text), this);
        if (target is null) return;
        LayoutFileDialogs.Write(target.Value, _renderer.CurrentLayout);
        // Only preset targets are registered in the preset list; other targets are written and
        // reported as exports.
        if (target.Value.IsPreset)
            RegisterSavedLayout(target.Value.Name);
        else
            Flash("exported: " + target.Value.Name + " (outside the layouts folder — not in the preset list)");
    }

    /// <summary>
    /// Codes 0 to 3 toggle a tire, 4 fuel, 5 tearoff and 6 fast repair, while 7 and 8 lower or
    /// raise the fuel amount by 5 L. Any other code does nothing.
    /// </summary>
    private void HandlePitClick(int code)
    {
        // The snapshot is read once into a local, so every check uses the same sample. With no
        // sample yet, nothing is sent.
        var snap = _latest;
        if (snap is null) return;
        int svFlags = snap.PitSvFlags;
        string desc;
        if (code >= 0 && code <= 3)
        {
            // This relies on LF, RF, LR and RR being consecutive enum values in that order,
            // matching names and flag bits 0 to 3.
            var cmd = PitCommandMode.LF + code;
            string[] names = { "LF", "RF", "LR", "RR" };
            if ((svFlags & (1 << code)) != 0)
            {
                // tire checked → clicking it UNCHECKS: clear all tire requests,
                // then re-request the other tires that were checked.
                IrsdkBroadcast.PitCommand(PitCommandMode.ClearTires);
                for (int i = 0; i < 4; i++)
                    if (i != code && (svFlags & (1 << i)) != 0)
                        IrsdkBroadcast.PitCommand(PitCommandMode.LF + i);
                desc = names[code] + " tire OFF";
            }
            else
            {
                IrsdkBroadcast.PitCommand(cmd);
                desc = names[code] + " tire ON";
            }
        }
        else if (code == 4)
        {
            if ((svFlags & 0x10) != 0)   // fuel fill requested
            { IrsdkBroadcast.PitCommand(PitCommandMode.ClearFuel); desc = "fuel OFF"; }
            else
            { IrsdkBroadcast.PitCommand(PitCommandMode.Fuel); desc = "fuel ON"; }
        }
        else if (code == 5)
        {
            if ((svFlags & 0x20) != 0)   // windshield tearoff requested
            { IrsdkBroadcast.PitCommand(PitCommandMode.ClearTearoff); desc = "tearoff OFF"; }
            else
            { IrsdkBroadcast.PitCommand(PitCommandMode.Tearoff); desc = "tearoff ON"; }
        }
        else if (code == 6)
        {
            if ((svFlags & 0x40) != 0)   // fast repair requested
            { IrsdkBroadcast.PitCommand(PitCommandMode.ClearFastRepair); desc = "fast repair OFF"; }
            else
            { IrsdkBroadcast.PitCommand(PitCommandMode.FastRepair); desc = "fast repair ON"; }
        }
        else if (code == 7) // fuel - 5 L (absolute set, never below 1 L)
        {
            // The amount is sent as an absolute value. 42.6 L rounds to 43 and gives 38; 3.4
            // rounds to 3 and gives 1 because of the floor.
            int target = Math.Max(1, (int)MathF.Round(snap.PitSvFuel) - 5);
            IrsdkBroadcast.PitCommand(PitCommandMode.Fuel, target);
            desc = $"fuel set {target} L";
        }
        else if (code == 8) // fuel + 5 L
        {
            // There is no upper limit here, so 42.6 gives 48.
            int target = (int)MathF.Round(snap.PitSvFuel) + 5;
            IrsdkBroadcast.PitCommand(PitCommandMode.Fuel, target);
            desc = $"fuel set {target} L";
        }
        else return;
        // Demo mode changes only the message; the commands above were still broadcast.
        Flash(snap.Demo ? "pit: " + desc + " — demo mode, sim not running so nothing to command"
                        : "pit: " + desc + " → sent to iRacing");
    }
}
