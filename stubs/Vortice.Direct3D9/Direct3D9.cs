// Stand-in for the Vortice.Direct3D9 package (the Direct3D 9Ex device WPF's D3DImage presents from), which the registry does not serve:
// only the members this app calls. Creators hand out new stand-in objects; no GPU, so native pointers are zero.
using SharpGen.Runtime;

namespace Vortice.Direct3D9;

public enum Format { Unknown = 0, A8R8G8B8 = 21 }
public enum SwapEffect { Discard = 1 }
public enum PresentInterval { Immediate = unchecked((int)0x80000000) }
public enum DeviceType { Hardware = 1 }
[Flags] public enum CreateFlags { FpuPreserve = 0x2, Multithreaded = 0x4, HardwareVertexProcessing = 0x40 }
[Flags] public enum Usage { RenderTarget = 0x1 }
public enum Pool { Default = 0 }

public struct PresentParameters
{
    public uint BackBufferWidth, BackBufferHeight;
    public Format BackBufferFormat;
    public SwapEffect SwapEffect;
    public IntPtr DeviceWindowHandle;
    public bool Windowed;
    public PresentInterval PresentationInterval;
}

public static class D3D9
{
    public static IDirect3D9Ex Direct3DCreate9Ex() => new();
}

public class IDirect3D9Ex : ComObject
{
    public Luid GetAdapterLuid(uint adapter) => default;
    public IDirect3DDevice9Ex CreateDeviceEx(uint adapter, DeviceType deviceType, IntPtr focusWindow, CreateFlags behaviorFlags,
        PresentParameters presentationParameters) => new();
}

public class IDirect3DDevice9Ex : ComObject
{
    public IDirect3DTexture9 CreateTexture(uint width, uint height, uint levels, Usage usage, Format format, Pool pool, ref IntPtr sharedHandle) => new();
}

public class IDirect3DTexture9 : ComObject
{
    public IDirect3DSurface9 GetSurfaceLevel(uint level) => new();
}

public class IDirect3DSurface9 : ComObject { }
