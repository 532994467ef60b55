/*
 * Builds the throttle-and-brake gear-number brush, answers hover tips for overlay controls, and
 * draws the VR-performance and webcam widgets with Direct2D. ZoneTip reads zone lists that hold
 * screen rectangles, checking them in a fixed order before falling back to the pit, tower,
 * track-map and setup hit tests; the first hit wins. DrawWebcam copies the widget's settings onto
 * the device's shared feed on every frame. It then turns the latest frame into a cached bitmap
 * under the engine's frame lock, draws it fitted, and adds its chip rectangles to _webcamZones and
 * WebcamRects in scaled screen space.
 */
using System;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.CoreAudioApi;
using System.Diagnostics;
using System.Linq;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Vortice.DCommon;
using System.Numerics;

namespace WpfDash;

// Widget/sim-state methods of DashRenderer (partial class).
public sealed partial class DashRenderer
{
    // ---- gear-number gradient that follows live input ------------------------
    // The top part is the darkened base colour, a bright edge marks the throttle
    // level, and the bottom is the gradient's start colour; the brake pulls every
    // stop toward red. Brushes are cached by their inputs.
    ID2D1LinearGradientBrush GearGradient(float frac, float brake, uint baseCol,
                                          float top, float bottom)
    {
        // Clamping first keeps the quantised key parts within their bit ranges and the gradient
        // stops inside 0..1.
        frac = Math.Clamp(frac, 0f, 1f);
        brake = Math.Clamp(brake, 0f, 1f);
        // Shift binds tighter than XOR, so this is (throttle% * 32 + brake step) XOR (baseCol <<
        // 12). The brake step is 0..20 and fits under 32, and the low part peaks at 100*32+20 =
        // 3220, below 4096. For example, frac 0.5 and brake 0.25 give 50*32 + 5 = 1605. top and
        // bottom are not part of the key.
        long key = (int)MathF.Round(frac * 100) * 32 + (int)MathF.Round(brake * 20) ^ (long)baseCol << 12;
        if (!_textGrads.TryGetValue(key, out var g))
        {
            // Past 512 cached brushes, every one is disposed and the cache starts over, which caps
            // how many GPU brushes pile up.
            if (_textGrads.Count > 512) { foreach (var v in _textGrads.Values) v.Dispose(); _textGrads.Clear(); }
            // The throttle fills from the bottom, so frac 0.3 puts the edge 70% of the way down
            // the glyph and frac 1 puts it at the very top.
            float edgeStop = 1f - frac;
            uint gas = LerpCol(LerpCol(baseCol, 0x000000, 0.55f), 0xFF0000, brake);   // untouched top: darkened, reddened by the brake
            uint gasEdge = LerpCol(GradCol(frac), 0xFF0000, brake);   // the edge: brightest where the throttle is
            uint brk = LerpCol(GradCol(0f), 0xFF0000, brake);   // bottom: the gradient's start colour, reddened by the brake
            // The flat top band runs to 0.004 before the edge and then jumps to the edge colour,
            // which gives a near-hard line; below the edge the colour fades to the start colour at
            // the bottom.
            var stops = new[] {
                new GradientStop(0f, ToColor4(gas)),
                new GradientStop(MathF.Max(0f, edgeStop - 0.004f), ToColor4(gas)),
                new GradientStop(edgeStop, ToColor4(gasEdge)),
                new GradientStop(1f, ToColor4(brk)),
            };
            // The stop collection is only needed to create the brush, so it is disposed when this
            // block ends.
            using var stopCol = _rt.CreateGradientStopCollection(stops, Gamma.Gamma_2_2, ExtendMode.Clamp);
            g = _rt.CreateLinearGradientBrush(new LinearGradientBrushProperties()
            {
                StartPoint = new Vector2(0, top),
                EndPoint = new Vector2(0, bottom),
            }, stopCol);
            _textGrads[key] = g;
        }
        // The endpoints are not in the cache key, so one cached brush is moved here to whatever
        // text height the caller passes.
        g.StartPoint = new Vector2(0, top);
        g.EndPoint = new Vector2(0, bottom);
        g.Opacity = GlobalWidgetOpacity;   // the per-widget opacity (set every call)
        return g;
    }

    /// <summary>
    /// Reads a 0xRRGGBB value and ignores any high byte, so alpha is always 1; 0xFF8000 becomes (1,
    /// 0.502, 0, 1).
    /// </summary>
    static Color4 ToColor4(uint rgb)
        => new((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, 1f);

    /// <summary>The hover tip for the overlay control under this screen point; null when the
    /// point is over none.</summary>
    public string? ZoneTip(float sx, float sy)
    {
        // All the zones below are screen rectangles and use this shared test, except the media
        // bar, which maps the point into its own space.
        bool Hit((float X, float Y, float W, float H) z) => InZone(z, sx, sy);

        // The row check covers zones recorded while Audio.Rows held more rows than it does now.
        // Kind 0 is the name, 1 is the volume bar, and anything else is the mute button.
        foreach (var (zx, zy, zw, zh, row, kind) in _audioZones)
            if (Hit((zx, zy, zw, zh)) && row < Audio.Rows.Count)
            {
                var ar = Audio.Rows[row];
                // The device word is used for the default-device tips; App rows get a per-app mute
                // tip instead.
                var dev = ar.Kind == AudioControl.RowKind.Output ? "Output"
                        : ar.Kind == AudioControl.RowKind.Input ? "Microphone" : "App";
                return kind switch
                {
                    0 => ar.Kind == AudioControl.RowKind.App ? $"{ar.Name}: click to mute / unmute this app alone"
                        : ar.IsDefault ? $"{dev} {ar.Name} is the Windows default"
                        : $"Click to make {ar.Name} the Windows default {dev.ToLowerInvariant()}",
                    1 => $"{ar.Name} volume {ar.Volume * 100f:0}% - click anywhere on the bar to set it (5% steps)",
                    _ => ar.Muted ? $"{ar.Name} is muted - click to unmute" : $"Mute {ar.Name}",
                };
            }
        // Stopwatch zone kinds: 0 is start/stop, 1 is lap, and anything else is reset.
        foreach (var (zx, zy, zw, zh, swk) in _swZones)
            if (Hit((zx, zy, zw, zh))) return swk switch
            {
                0 => Stopwatch.Running ? "Stop the stopwatch" : "Start the stopwatch (also a hotkey and an Icon Bar icon)",
                1 => "Lap: close the current lap and start the next (only while running)",
                _ => "Reset to zero and clear the laps (only while stopped)",
            };
        // An empty key is the notes text area itself, and any key not matched by name is a key
        // that types its own text.
        foreach (var (zx, zy, zw, zh, nk) in _notesZones)
            if (Hit((zx, zy, zw, zh))) return nk switch
            {
                "edit" => "Click to write notes for this track - a keyboard appears; a real keyboard works too",
                "" => "Your notes - type with the keyboard below or a real one; Done / Esc saves",
                "toggle" => "Switch between this track's note and the General note",
                "done" => "Save and close the keyboard (Esc does the same)",
                "bksp" => "Backspace",
                "enter" => "New line",
                "space" => "Space",
                "shift" => "Shift - one-shot capital",
                var ch => $"Type \"{ch}\"",
            };
        // Now-playing kinds 0, 1 and 2 are previous, play/pause and next; any other value is stop.
        foreach (var (zx, zy, zw, zh, ndk) in _npZones)
            if (Hit((zx, zy, zw, zh))) return ndk switch
            {
                0 => "Previous track (media key)",
                1 => "Play / pause (media key)",
                2 => "Next track (media key)",
                _ => "Stop (media key)",
            };
        // FloDee's per-action buttons
        foreach (var (zx, zy, zw, zh, id) in _fdZones)
            if (Hit((zx, zy, zw, zh)))
            {
                var act = FloDeeLink.Actions.FirstOrDefault(x => x.Id == id);
                if (id == "VizFloDee")
                    return FloDeeLink.IsRunning ? "Open / close FloDee (its summon action)" : "Start FloDee";
                // Falls back from "name: description" to the name alone, then to the raw id, when
                // those strings are empty.
                return act.Description is { Length: > 0 } d ? $"{act.Name}: {d}" : (act.Name is { Length: > 0 } n ? n : id);
            }
        // The media bar: its rects are in the bar's own unscaled space.
        foreach (var (l, t, w, h, id) in _mediaZones)
        {
            // Undoes the bar's offset and scale; with an offset of 100, a scale of 2 and sx 140,
            // rx is 20. The test is half-open, so a point on the right or bottom edge belongs to
            // the next rect.
            float rx = (sx - _mediaOffX) / _mediaScaleX, ry = (sy - _mediaOffY) / _mediaScaleY;
            if (rx < l || rx >= l + w || ry < t || ry >= t + h) continue;
            // An id not listed here returns null straight away, and the checks that follow are not
            // tried for that point.
            return id switch
            {
                1 => MediaRecording ? "Stop the video recording" : "Record video (screen + overlay) to Documents\\RaceVisor\\videos",
                2 => "Screenshot to Documents\\RaceVisor\\screenshots",
                3 => "Capture the primary monitor or all monitors",
                4 => "Recording settings: fps, bitrate, audio, overlay refresh, cursor size, hover tooltips, YouTube setup",
                5 => "Upload the latest recording to YouTube as private",
                10 => "Open a recording to play in the overlay",
                11 => "Back to the start",
                12 => "Back 10 seconds",
                13 => MediaPlaying ? "Pause" : "Play",
                14 => "Forward 10 seconds",
                15 => "Stop playback",
                // 20-27 are the sim replay controls
                20 => "Sim replay: to start",
                21 => "Sim replay: rewind",
                22 => "Sim replay: previous lap",
                23 => "Sim replay: pause",
                24 => "Sim replay: play",
                25 => "Sim replay: next lap",
                26 => "Sim replay: fast forward",
                27 => "Sim replay: to end",
                _ => null,
            };
        }
        // Indices 0-3 are the tires, 4-6 are the toggles and 7 is less fuel; any higher index is
        // more fuel. A negative index means no pit-service control is under the point.
        int tire = HitTestPitService(sx, sy);
        if (tire >= 0) return tire switch
        {
            0 => "Left front tire: click to add / remove it from the next stop",
            1 => "Right front tire: click to add / remove",
            2 => "Left rear tire: click to add / remove",
            3 => "Right rear tire: click to add / remove",
            4 => "Fuel: click to toggle refuelling",
            5 => "Windshield tearoff: click to toggle",
            6 => "Fast repair: click to toggle",
            7 => "5 litres less fuel",
            _ => "5 litres more fuel",
        };
        if (HitTestTowerTitle(sx, sy)) return TowerRelativeMode
            ? "Click: show the full field"
            : "Click: show relative (you, ahead, behind, leader, last on lead lap)";
        if (HitTestTower(sx, sy) >= 0) return "Click: select this car as your opponent (Differential, Gap graph, Radar ring)";
        // The tip names the mode a click would switch to, wrapping from the last mode back to the
        // first.
        if (HitTestTrackMapTitle(sx, sy)) return $"Click: next map mode ({TrackMapModeNames[(TrackMapMode + 1) % TrackMapModeCount]})";
        if (HitTestSetup(sx, sy)) return "Click: capture the current setup as baseline A";
        return null;
    }

    // ---- VR performance (SteamVR numbers via the OpenVR layer) -------------------------
    void DrawVrPerf(float x, float y, float w, float h)
    {
        Panel(x, y, w, h, "VR performance");
        var s = VrPerf.Current;
        // Shows status text instead of numbers until OpenVR is available and at least one sample
        // exists.
        if (!VrPose.Available || s == null)
        {
            // OpenVR's own status comes first, then the perf reader's status, then a generic wait
            // message.
            string line = !VrPose.Available ? VrPose.Status
                : VrPerf.Status.Length > 0 ? VrPerf.Status
                : "waiting for frames…";
            Text(line, x + 14, y + 36, w - 28, 40, 13, ColDim); // wraps - a status can be two lines
            Text("Needs SteamVR running with a VR app presenting frames.", x + 14, y + 60, w - 28, 40, 11, ColDim);
            Text($"RaceVisor draw  {FrameRenderMs:0.0} ms", x + 14, y + h - 26, w - 28, 18, 11, ColDim);
            return;
        }
        const float rowH = 26f;
        float budget = s.BudgetMs;
        if (s.Throttled)
        {
            // SteamVR is throttling: the sim is held to a fraction of its rate and the
            // compositor synthesizes the rest (motion smoothing), which shows as trails on the overlays.
            float y0 = y + 26;
            Text("SteamVR THROTTLING", x + 14, y0, w - 28, 22, 16, ColBad, FontWeight.Bold);
            // Throttle counts the frames skipped, so Throttle 1 reads as 1/2 rate.
            Text($"the sim is held to 1/{s.Throttle + 1} rate and the rest is synthesized (motion smoothing)" +
                (s.Motion ? "" : "") + " - that is the trails / ghosting on overlays.",
                x + 14, y0 + 26, w - 28, 32, 11, ColWarn);
            Text("SteamVR → Settings → Video → Per-application → iRacing: Motion Smoothing = Disabled.",
                x + 14, y0 + 60, w - 28, rowH, 11, ColText, FontWeight.SemiBold);
            Text($"sim frame {s.AppCpuMs:0.0} ms of {budget:0.0} budget · compositor {s.CompositorGpuMs:0.0} ms" +
                $" · RaceVisor draw {FrameRenderMs:0.00} ms",
                x + 14, y + h - 22, w - 28, 16, 10, ColDim);
            return;
        }
        // "Holding" allows a 2 fps margin, so 88 fps at 90 Hz with no drops still counts.
        bool held = s.Dropped == 0 && s.Fps >= s.RefreshHz - 2;
        // More than 5 drops is red; any drop, or reprojection on over a quarter of the frames, is
        // amber; otherwise green.
        uint fpsCol = s.Dropped > 5 ? ColBad : (s.Dropped > 0 || s.Reprojected > s.Frames / 4) ? ColWarn : ColGood;
        Text($"{s.Fps:0}", x + 14, y + 26, 110, 54, 44, fpsCol, FontWeight.Bold);
        Text($"fps of {s.RefreshHz:0} Hz", x + 118, y + 44, w - 132, 20, 13, ColDim);
        Text(held ? "holding refresh" : s.Dropped > 0 ? $"{s.Dropped} dropped / s" : "reprojecting",
            x + 118, y + 62, w - 132, 18, 12, fpsCol, FontWeight.SemiBold);
        // GPU bars (ms of the frame budget)
        float bx = x + 14, bw = w - 28, by = y + 96, bh = 14;
        // Bars span 1.5x the frame budget, so the budget marker always sits at two thirds of the
        // track. At a budget of 11.1 ms, 8 ms fills about 48% and is amber, since it is above 7.77
        // (70%) but below 9.99 (90%).
        void Bar(string label, float ms)
        {
            float frac = Math.Min(1, ms / (budget * 1.5f));
            uint col = ms > budget * 0.9f ? ColBad : ms > budget * 0.7f ? 0xFFC850 : ColGood;
            Text(label, bx, by, 120, bh, 11, ColDim);
            float tx = bx + 120, tw = bw - 120;
            Fill(tx, by + 2, tw, bh - 4, 0x1B2330);
            Fill(tx, by + 2, tw * frac, bh - 4, col);
            Line(tx + tw * (budget / (budget * 1.5f)), by, tx + tw * (budget / (budget * 1.5f)), by + bh, ColDim, 0.7f);
            Text($"{ms:0.0} ms", tx + 2, by - 1, tw - 4, bh + 2, 11, ColText, FontWeight.SemiBold);
            by += rowH;
        }
        Bar("App GPU", s.AppGpuMs);
        Bar("Compositor", s.CompositorGpuMs);
        // Max(1, Frames) keeps the percentage from dividing by zero when no frames were counted.
        string why = s.Reprojected == 0 ? "none"
            : $"{100f * s.Reprojected / Math.Max(1, s.Frames):0}%" +
              (s.ReprojGpu ? " GPU-bound" : s.ReprojCpu ? " CPU-bound" : "") + (s.Motion ? " · motion smoothing" : "");
        Text("Reprojection", bx, by, 120, 16, 11, ColDim);
        Text(why, bx + 100, by, bw - 100, 16, 11, s.Reprojected == 0 ? ColGood : ColWarn, FontWeight.SemiBold);
        by += 18;
        Text("Sim frame CPU", bx, by, 120, 16, 11, ColDim);
        Text($"{s.AppCpuMs:0.0} ms  (budget {budget:0.0})", bx + 100, by, bw - 100, 16, 11,
            s.AppCpuMs > budget * 0.8f ? ColWarn : ColText);
        by += 18;
        // RaceVisor's own per-frame paint cost on this thread
        Text("RaceVisor draw", bx, by, 120, 16, 11, ColDim);
        Text($"{FrameRenderMs:0.00} ms on the CPU", bx + 100, by, bw - 100, 16, 11, ColText);
        by += 22;
        // The advice line is drawn only when it still fits inside the panel.
        if (by + 14 < y + h)
        {
            Text(s.ReprojGpu || s.AppGpuMs > budget * 0.9f
                    ? "GPU-bound: lower the sim's resolution scale / pixel density or shadows first."
                    : s.ReprojCpu ? "CPU-bound: fewer AI cars, lower view distance, close background apps."
                    : "Headroom: you can raise pixel density or quality a notch.",
                bx, by, bw, 32, 11, ColDim);
        }
    }

    // ---- webcam (the picture + its motion alert and control buttons) ------------------
    void DrawWebcam(float x, float y, float w, float h, Widget wgt, float scX, float scY, float ox, float oy)
    {
        // A missing device name becomes "", and that trimmed string is the key for both the feed
        // and the bitmap cache.
        string dev = (wgt.WebcamDevice ?? "").Trim();
        var feed = WebcamFeed.Get(dev);
        feed.MotionEnabled = wgt.WebcamMotionAlert;
        feed.Sensitivity = (float)Math.Clamp(wgt.WebcamSensitivity, 0, 1);
        feed.Controls = wgt.WebcamControls ?? "";
        feed.Mirror = wgt.WebcamMirror;
        feed.Zone = wgt.PortalMaskPoints();
        var job = feed.Job;
        // With no job the lifted comparison is false, so only a live recording or a running
        // countdown counts.
        bool recording = feed.IsRecording || job?.CountdownLeft > 0;
        // Outside interactive mode (and outside mask editing) the widget's show mode applies:
        // a light widget, or the picture only for a while after motion unless recording.
        if (!InteractiveMode && !ReferenceEquals(MaskDrawFor, wgt) && feed.Started)
        {
            // Show mode 2 replaces the picture entirely; mode 1 shows it only for a while after
            // motion.
            if (wgt.WebcamShowMode == 2)
            {
                // "Light widget"
                DrawWebcamLight(x, y, w, h, feed);
                return;
            }
            if (wgt.WebcamShowMode == 1 && !recording)
            {
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                // The picture stays for the pop time after MotionUntil, clamped to 1..120 s; with
                // 10 s it hides once 10 s have passed.
                long until = feed.MotionUntil + (long)(Math.Clamp(wgt.WebcamPopSeconds, 1, 120)
                    * System.Diagnostics.Stopwatch.Frequency);
                if (now >= until) return;
            }
        }
        // Before the feed starts, the titled layout is used even outside interactive mode so the
        // status can be read.
        bool interactive = InteractiveMode || !feed.Started;
        Panel(x, y, w, h, interactive ? (dev.Length > 0 ? $"Webcam - {dev}" : "Webcam") : null);
        float top = interactive ? 30f : 6f;
        float ix = x + 6, iy = y + top, iw = w - 12, ih = h - top - 6;
        // Stops when the inner area is smaller than 8 px on either side, leaving nothing usable to
        // draw into.
        if (iw < 8 || ih < 8) return;
        if (!feed.Started)
        {
            Text(feed.Status, ix + 8, iy + 8, iw - 16, 60, 12, feed.Status.StartsWith("starting") ? ColDim : ColWarn);
            if (!feed.Status.StartsWith("starting"))
                Text("Another app (OBS, Teams, FloDee) may have the camera. Close it there and this picks it up.",
                    ix + 8, iy + 64, iw - 16, 40, 11, ColDim);
            return;
        }
        // the bitmap for the current frame (one per device, re-made when a new frame lands)
        ID2D1Bitmap? bmp = null;
        var eng = feed.Engine;
        // The lock keeps the capture side from replacing Frame or its size while the pixels are
        // copied.
        lock (eng.FrameLock)
        {
            if (eng.Frame != null && eng.Width > 0 && eng.Height > 0)
            {
                // The bitmap is rebuilt only when the engine's frame version or pixel size has
                // changed; otherwise the cached one is drawn again.
                if (!_webcamBitmaps.TryGetValue(dev, out var cached) || cached.Version != eng.Version
                    || cached.Bitmap.PixelSize.Width != eng.Width || cached.Bitmap.PixelSize.Height != eng.Height)
                {
                    if (_webcamBitmaps.TryGetValue(dev, out var old)) old.Bitmap.Dispose();
                    // Pinning stops the GC from moving the array while CreateBitmap reads it
                    // through a raw pointer; the stride is 4 bytes per BGRA pixel.
                    var pin = GCHandle.Alloc(eng.Frame, GCHandleType.Pinned);
                    try
                    {
                        var props = new BitmapProperties(new PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm,
                            AlphaMode.Ignore));
                        bmp = _rt.CreateBitmap(new SizeI(eng.Width, eng.Height), pin.AddrOfPinnedObject(),
                            (uint)(eng.Width * 4), props);
                    }
                    finally { pin.Free(); }
                    _webcamBitmaps[dev] = (bmp, eng.Version);
                }
                else bmp = cached.Bitmap;
            }
        }
        if (bmp == null)
        {
            Text("waiting for the first picture…", ix + 8, iy + 8, iw - 16, 20, 12, ColDim);
            return;
        }
        // fit inside the widget (never crop - a webcam has nothing to crop)
        float bw = bmp.PixelSize.Width, bh = bmp.PixelSize.Height;
        // Fits without cropping: 640x480 into 400x200 scales by min(0.625, 0.417) and becomes
        // 267x200, centred with about 67 px of margin on each side.
        float fit = MathF.Min(iw / bw, ih / bh);
        float dw = bw * fit, dh = bh * fit;
        float dx = ix + (iw - dw) / 2, dy = iy + (ih - dh) / 2;
        var xf = _rt.Transform;
        if (wgt.WebcamMirror)   // a selfie flip about the picture's own middle
            _rt.Transform = Matrix3x2.CreateScale(-1, 1, new Vector2(dx + dw / 2, 0)) * xf;
        _rt.DrawBitmap(bmp, new Rect(dx, dy, dw, dh), GlobalWidgetOpacity, BitmapInterpolationMode.Linear,
            new Rect(0, 0, bw, bh));
        _rt.Transform = xf;
        // where the picture is on screen (for the portal widgets' highlight)
        PortalImageRects[wgt] = (ox + dx * scX, oy + dy * scY, dw * scX, dh * scY, 0f, 0f, 1f, 1f);
        // shifted + scaled onto the PICTURE (fit-and-centred); the points are stored as displayed
        Vector2 P((float U, float V) p) =>
            new(dx + p.U * dw, dy + p.V * dh);
        // the motion zone outline: red while motion is active, green otherwise
        var zone = wgt.PortalMaskPoints();
        // A closed outline needs at least three points; outside interactive mode it is drawn only
        // while motion is active.
        if (zone.Count >= 3 && (InteractiveMode || feed.MotionActive))
        {
            using var zg = _factory.CreatePathGeometry();
            using (var s = zg.Open())
            {
                s.BeginFigure(P(zone[0]), FigureBegin.Filled);
                for (int i = 1; i < zone.Count; i++) s.AddLine(P(zone[i]));
                s.EndFigure(FigureEnd.Closed);
                s.Close();
            }
            _rt.DrawGeometry(zg, Brush(feed.MotionActive ? ColBad : ColGood, 0.7f), 1.5f);
            if (InteractiveMode) DrawMaskNodes(zone, P);   // the drag handles
        }
        // the mask editor's own outline (a plain polyline)
        if (ReferenceEquals(MaskDrawFor, wgt))
        {
            // while drawing, the mask editor owns this picture: outline it and show the points
            _rt.DrawRectangle(new Rect(dx, dy, dw, dh), Brush(ColAccent, 0.5f), 1);
            for (int i = 0; i < MaskDrawPts.Count; i++)
            {
                Vector2 pt = P(MaskDrawPts[i]);
                if (i > 0)
                {
                    var prev = P(MaskDrawPts[i - 1]);
                    _rt.DrawLine(prev, pt, Brush(ColGood, 1f), 2);
                }
                _rt.FillEllipse(new Ellipse(pt, 4, 4), Brush(i == 0 ? ColWarn : ColGood, 1f));
            }
            // The closing segment back to the first point is fainter because it is only a preview
            // until the shape is finished.
            if (MaskDrawPts.Count >= 3)
            {
                var first = P(MaskDrawPts[0]);
                var last = P(MaskDrawPts[^1]);
                _rt.DrawLine(last, first, Brush(ColGood, 0.4f), 1);
            }
            FillRounded(dx + 4, dy + 4, MathF.Min(dw - 8, 520), 20, 4, 0x101820, 0.8f);
            Text($"MOTION ZONE: click round the door ({MaskDrawPts.Count} corners) - right-click or Enter to finish, Esc cancels",
                 dx + 10, dy + 6, MathF.Min(dw - 20, 508), 16, 11, ColGood);
            return;
        }
        // the control chips along the bottom of the picture
        float chipH = MathF.Max(18, MathF.Min(26, dh * 0.10f));
        float bottomY = dy + dh - chipH - 6;
        float fs = chipH * 0.48f;
        float bx = dx + 6;
        WebcamRects.Add(new Rect(ox + x * scX, oy + y * scY, w * scX, h * scY));   // the whole tile
        // Each chip records its scaled screen rect and kind for click handling, then moves bx
        // along with a 6 px gap.
        void Chip(string label, float cw, uint col, uint bg, float bgA, int kind)
        {
            FillRounded(bx, bottomY, cw, chipH, chipH / 2, bg, bgA);
            Text(label, bx, bottomY + chipH * 0.16f, cw, chipH * 0.8f, fs, col, FontWeight.Bold, TextAlignment.Center);
            _webcamZones.Add((ox + bx * scX, oy + bottomY * scY, cw * scX, chipH * scY, wgt, kind));
            bx += cw + 6;
        }
        bool rec = feed.IsRecording;
        bool countdown = job?.CountdownLeft > 0;
        // The first chip is STOP while recording, CANCEL during a countdown and REC otherwise; it
        // is filled red in the first two states.
        Chip(rec ? "■ STOP" : countdown ? "✕ CANCEL" : "● REC", chipH * 3.4f,
            rec || countdown ? 0xFFFFFFu : ColBad, rec || countdown ? ColBad : 0u, rec || countdown ? 0.9f : 0.55f, 0);
        // the DELAY and DURATION pickers
        Chip(RecDelayLabel, chipH * 2.7f, ColText, 0, 0.55f, 1);
        Chip(RecDurationLabel, chipH * 2.7f, ColText, 0, 0.55f, 2);
        // where the clip is saved
        Chip(RecSaveLabel, chipH * 4.0f, RecSaveLabel == "SAVE AS" ? ColWarn : ColGood, 0, 0.55f, 3);
        string status = job?.Status() ?? "";
        // The job status appears only when more than 20 px are left after the chips, and it is
        // capped at five chip heights wide.
        if (status.Length > 0 && bx < dx + dw - 20)
        {
            FillRounded(bx, bottomY, MathF.Min(dx + dw - 6 - bx, chipH * 5), chipH, 4, 0, 0.55f);
            Text(status, bx + 4, bottomY + chipH * 0.16f, MathF.Min(dx + dw - 10 - bx, chipH * 5), chipH * 0.8f,
                fs, ColBad, FontWeight.Bold);
        }
        // the live alert - a pulsing red border + banner
        if (feed.MotionActive)
        {
            // The border alpha swings between 0.55 and 1.0, driven by the time elapsed since
            // MotionUntil at 6 radians per second.
            float pulse = 0.55f + 0.45f * MathF.Abs(MathF.Sin((float)System.Diagnostics.Stopwatch.GetElapsedTime(feed.MotionUntil).TotalSeconds * 6));
            _rt.DrawRectangle(new Rect(dx + 2, dy + 2, dw - 4, dh - 4), Brush(ColBad, pulse),
                MathF.Max(4, MathF.Min(dw, dh) * 0.03f));
            float tf = MathF.Max(12, MathF.Min(28, dh * 0.09f));
            FillRounded(dx + 8, dy + 8, dw - 16, tf * 1.6f, 5, 0, 0.6f);
            Text("● MOVEMENT BEHIND YOU", dx + 8, dy + 8 + tf * 0.2f, dw - 16, tf * 1.3f, tf, ColBad,
                FontWeight.Bold, TextAlignment.Center);
        }
        else if (InteractiveMode)
        {
            string hint = (wgt.WebcamMirror ? "mirrored" : "not mirrored")
                + (wgt.WebcamMotionAlert ? " · motion alert on" : " · motion alert off")
                + " · right-click for options";
            Text(hint, dx + 6, dy + 6, dw - 12, 16, 10, ColDim);
        }
    }
}
