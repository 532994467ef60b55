using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D9;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using System.Windows;
using System.Windows.Interop;
using Format = Vortice.DXGI.Format;
using FactoryType = Vortice.Direct2D1.FactoryType;
using SwapEffect = Vortice.Direct3D9.SwapEffect;
using Usage = Vortice.Direct3D9.Usage;
using PresentParameters = Vortice.Direct3D9.PresentParameters;

namespace WpfDash;

/// <summary>
/// One GPU target shared by every overlay: D3D11 device → D2D1 render target onto a shared texture →
/// that texture is the D3D9EX back buffer WPF composites.
/// </summary>
public sealed class DxSurface : IDisposable
{
    // Appends to the GPU log, dropping repeats of the same message within 2 s.
    static readonly Dictionary<string, DateTime> _lastLogged = new();

    internal static void LogState(string msg)
    {
        try
        {
            lock (_lastLogged)
            {
                if (_lastLogged.TryGetValue(msg, out var t) && (DateTime.UtcNow - t).TotalSeconds < 2.0) return;
                _lastLogged[msg] = DateTime.UtcNow;
            }
            File.AppendAllText(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "racevisor_gpu.log"),
                $"{DateTime.Now:HH:mm:ss.fff}  {msg}{Environment.NewLine}");
        }
        catch { }
    }

    private readonly ID3D11Device _device11;
    private readonly ID3D11DeviceContext _context11;
    private readonly ID3D11Texture2D _sharedTexture;
    private readonly ID2D1Factory1 _d2dFactory;
    private readonly ID2D1RenderTarget _d2dRt;
    private readonly IDWriteFactory _dwrite;
    private readonly IDirect3D9Ex _d3d9;
    private readonly IDirect3DDevice9Ex _device9;
    private readonly IDirect3DTexture9 _texture9;
    private readonly IDirect3DSurface9 _surface9;
    private readonly IntPtr _hwnd;
    private readonly ID3D11Query? _drawDoneQuery;   // GPU fence: marks "D2D has finished" before WPF reads the texture

    public int Width { get; }
    public int Height { get; }
    public D3DImage ImageSource { get; } = new();
    public ID2D1RenderTarget RenderTarget => _d2dRt;
    public IDWriteFactory TextFactory => _dwrite;

    /// <summary>Name of the adapter the D3D11 device was created on; "(default adapter)" when no adapter
    /// matching D3D9Ex adapter 0 was found.</summary>
    public string AdapterName { get; } = "(unknown)";
    /// <summary>True when an adapter with the same LUID as D3D9Ex adapter 0 was found.</summary>
    public bool AdapterMatched { get; }

    public DxSurface(int width, int height, IntPtr hwnd)
    {
        Width = width;
        Height = height;
        _hwnd = hwnd;

        // 1) D3D9EX
        _d3d9 = D3D9.Direct3DCreate9Ex();

        // Pair the D3D11 device with the same physical adapter D3D9Ex uses, matched by LUID.
        IDXGIAdapter1? pairedAdapter = null;
        try
        {
            long luid = (long)_d3d9.GetAdapterLuid(0);
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint i = 0; factory.EnumAdapters1(i, out var a).Success; i++)
            {
                long l = a.Description1.Luid.LowPart
                       | ((long)(uint)a.Description1.Luid.HighPart << 32);
                if (l == luid) { pairedAdapter = a; break; }
                a.Dispose();
            }
        }
        catch { pairedAdapter = null; }
        AdapterName = pairedAdapter?.Description1.Description ?? "(default adapter)";
        AdapterMatched = pairedAdapter != null;

        // Record the adapter pairing in the GPU log.
        try
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "racevisor_gpu.log");
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  adapterMatched={AdapterMatched}  adapter='{AdapterName}'{Environment.NewLine}");
        }
        catch { }

        // 2) D3D11 device on that same adapter
        D3D11.D3D11CreateDevice(pairedAdapter, pairedAdapter != null ? DriverType.Unknown : DriverType.Hardware,
            DeviceCreationFlags.BgraSupport, null, out _device11).CheckError();
        pairedAdapter?.Dispose();
        _context11 = _device11.ImmediateContext;

        // 2b) GPU-side fence so Present waits for the D2D work before WPF reads the shared texture.
        try { _drawDoneQuery = _device11.CreateQuery(new QueryDescription { QueryType = QueryType.Event }); }
        catch { _drawDoneQuery = null; }

        // 3) Shared texture: D3D11 renders to it, D3D9 presents it
        var textureDesc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            MiscFlags = ResourceOptionFlags.Shared,
        };
        _sharedTexture = _device11.CreateTexture2D(ref textureDesc);

        // 4) D2D render target onto that texture
        _d2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>(FactoryType.SingleThreaded);
        using (var surface = _sharedTexture.QueryInterface<IDXGISurface>())
        {
            _d2dRt = _d2dFactory.CreateDxgiSurfaceRenderTarget(surface,
                new RenderTargetProperties(RenderTargetType.Default, new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), 96, 96));
        }
        _d2dRt.AntialiasMode = AntialiasMode.PerPrimitive;
        _d2dRt.TextAntialiasMode = TextAntialiasMode.Grayscale;
        _dwrite = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);

        // 5) Hook the shared texture into D3D9 as the present surface
        IntPtr sharedHandle;
        using (var resource = _sharedTexture.QueryInterface<IDXGIResource>())
            sharedHandle = resource.SharedHandle;

        var pp = new PresentParameters
        {
            Windowed = true,
            SwapEffect = SwapEffect.Discard,
            DeviceWindowHandle = hwnd,
            PresentationInterval = PresentInterval.Immediate,
            BackBufferWidth = 1,
            BackBufferHeight = 1,
            BackBufferFormat = Vortice.Direct3D9.Format.Unknown,
        };
        _device9 = _d3d9.CreateDeviceEx(0, DeviceType.Hardware, hwnd,
            CreateFlags.HardwareVertexProcessing | CreateFlags.FpuPreserve | CreateFlags.Multithreaded, pp);

        _texture9 = _device9.CreateTexture(
            (uint)width, (uint)height, 1, Usage.RenderTarget, Vortice.Direct3D9.Format.A8R8G8B8, Pool.Default, ref sharedHandle);
        _surface9 = _texture9.GetSurfaceLevel(0);

        ImageSource.Lock();
        ImageSource.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _surface9.NativePointer);
        // Re-attach the back buffer and mark it dirty when the front buffer comes back; count the losses.
        ImageSource.IsFrontBufferAvailableChanged += (_, _) =>
        {
            if (ImageSource.IsFrontBufferAvailable)
            {
                try
                {
                    ImageSource.Lock();
                    try
                    {
                        ImageSource.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _surface9.NativePointer);
                        ImageSource.AddDirtyRect(new Int32Rect(0, 0, Width, Height));
                    }
                    finally { ImageSource.Unlock(); }
                }
                catch { }
            }
            else
            {
                FrontBufferLost++;
                LogState("FRONT BUFFER LOST");
            }
        };
        ImageSource.Unlock();
    }

    /// <summary>How many times WPF reported the front buffer as unavailable.</summary>
    public int FrontBufferLost { get; private set; }

    public int DeviceStateBad { get; private set; }

    /// <summary>How many Present() calls gave up waiting on the GPU fence.</summary>
    public int TornFrames { get; private set; }

    /// <summary>How many Present() calls were skipped because the front buffer was unavailable.</summary>
    public int PresentSkips { get; private set; }

    /// <summary>Push the D2D backbuffer to the screen. (GPU fence) → Flush → dirty-rect + unlock.</summary>
    public void Present()
    {
        if (_drawDoneQuery != null)
        {
            _context11.End(_drawDoneQuery);
            _context11.Flush();
            var spin = new SpinWait();
            long giveUp = Environment.TickCount64 + 4;   // never wedge the UI on a GPU hang — show it late, not never
            while (!_context11.GetData<int>(_drawDoneQuery, out int done) || done == 0)
            {
                if (Environment.TickCount64 > giveUp) { TornFrames++; break; }
                spin.SpinOnce();
            }
        }
        else
        {
            _context11.Flush();
        }

        if (!ImageSource.IsFrontBufferAvailable)
        {
            PresentSkips++;
            LogState("present skipped - no front buffer");
            return;
        }

        ImageSource.Lock();
        ImageSource.AddDirtyRect(new Int32Rect(0, 0, Width, Height));
        ImageSource.Unlock();
    }

    public void Dispose()
    {
        _drawDoneQuery?.Dispose();
        _surface9.Dispose();
        _texture9.Dispose();
        _device9.Dispose();
        _d3d9.Dispose();
        _d2dRt.Dispose();
        _dwrite.Dispose();
        _d2dFactory.Dispose();
        _sharedTexture.Dispose();
        _context11.Dispose();
        _device11.Dispose();
    }
}
