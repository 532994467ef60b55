// Stand-in for the Vortice.Direct2D1 package (Direct2D renderer), which the registry does not serve: only the members this app calls.
// Drawing calls draw nothing; factories hand out new stand-in objects; properties keep what is set.
using System.Drawing;
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public enum FactoryType { SingleThreaded }
public enum AntialiasMode { PerPrimitive, Aliased }
public enum TextAntialiasMode { Grayscale = 2 }
public enum BitmapInterpolationMode { Linear = 1 }
public enum CapStyle { Round = 2 }
public enum LineJoin { Round = 2 }
public enum FigureBegin { Filled, Hollow }
public enum FigureEnd { Open, Closed }
public enum SweepDirection { Clockwise = 1 }
public enum ArcSize { Small, Large }
[Flags] public enum DrawTextOptions { None = 0, EnableColorFont = 4 }
public enum Gamma { Gamma_2_2 }
public enum ExtendMode { Clamp }
[Flags] public enum LayerOptions { None = 0 }
public enum GeometrySimplificationOption { CubicsAndLines }
public enum RenderTargetType { Default }

public struct Ellipse(Vector2 point, float radiusX, float radiusY)
{
    public Vector2 Point = point;
    public float RadiusX = radiusX, RadiusY = radiusY;
}

public struct RoundedRectangle(RectangleF rect, float radiusX, float radiusY)
{
    public RectangleF Rect = rect;
    public float RadiusX = radiusX, RadiusY = radiusY;
}

public struct ArcSegment(Vector2 point, Vortice.Mathematics.Size size, float rotationAngle, SweepDirection sweepDirection, ArcSize arcSize)
{
    public Vector2 Point = point;
    public Vortice.Mathematics.Size Size = size;
    public float RotationAngle = rotationAngle;
    public SweepDirection SweepDirection = sweepDirection;
    public ArcSize ArcSize = arcSize;
}

public struct GradientStop(float position, Color4 color)
{
    public float Position = position;
    public Color4 Color = color;
}

public struct LinearGradientBrushProperties { public Vector2 StartPoint, EndPoint; }
public struct StrokeStyleProperties { public CapStyle StartCap, EndCap; public LineJoin LineJoin; }

public struct LayerParameters
{
    public Rect ContentBounds;
    public ID2D1Geometry? GeometricMask;
    public AntialiasMode MaskAntialiasMode;
    public Matrix3x2 MaskTransform;
    public float Opacity;
    public LayerOptions LayerOptions;
}

public struct BitmapProperties(PixelFormat pixelFormat) { public PixelFormat PixelFormat = pixelFormat; }

public struct RenderTargetProperties(RenderTargetType type, PixelFormat pixelFormat, float dpiX, float dpiY)
{
    public RenderTargetType Type = type;
    public PixelFormat PixelFormat = pixelFormat;
    public float DpiX = dpiX, DpiY = dpiY;
}

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType type) where T : ID2D1Factory, new() => new();
}

public class ID2D1Factory : ComObject
{
    public ID2D1PathGeometry CreatePathGeometry() => new();
    public ID2D1StrokeStyle CreateStrokeStyle(StrokeStyleProperties props) => new();
}

public class ID2D1Factory1 : ID2D1Factory
{
    public ID2D1RenderTarget CreateDxgiSurfaceRenderTarget(IDXGISurface surface, RenderTargetProperties props) => new(this);
}

public class ID2D1RenderTarget(ID2D1Factory factory) : ComObject
{
    public ID2D1Factory Factory { get; } = factory;
    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
    public AntialiasMode AntialiasMode { get; set; }
    public TextAntialiasMode TextAntialiasMode { get; set; }

    public void BeginDraw() { }
    /// <summary>
    /// EndDraw always returns Ok here, whereas Direct2D's EndDraw can fail, for example with
    /// D2DERR_RECREATE_TARGET after the device is lost.
    /// </summary>
    public Result EndDraw() => Result.Ok;
    public void Clear(Color4 color) { }

    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => new();
    /// <summary>
    /// The data pointer and pitch are ignored, so the bitmap keeps only its size; Direct2D copies
    /// the source pixels into the new bitmap.
    /// </summary>
    public ID2D1Bitmap CreateBitmap(SizeI size, IntPtr data, uint pitch, BitmapProperties props) => new(size);
    public ID2D1BitmapRenderTarget CreateCompatibleRenderTarget(SizeI size) => new(Factory, size);
    /// <summary>
    /// Stops, gamma and extend mode are dropped, so a gradient brush here keeps only its start and
    /// end points, unlike Direct2D's.
    /// </summary>
    public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] stops, Gamma gamma, ExtendMode extend) => new();
    public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties props, ID2D1GradientStopCollection stops)
        => new() { StartPoint = props.StartPoint, EndPoint = props.EndPoint };

    public void DrawBitmap(ID2D1Bitmap bitmap, Rect dest, float opacity, BitmapInterpolationMode mode, Rect src) { }
    public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float width = 1f) { }
    public void FillEllipse(Ellipse ellipse, ID2D1Brush brush) { }
    public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float width = 1f, ID2D1StrokeStyle? style = null) { }
    public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush) { }
    public void DrawLine(Vector2 p0, Vector2 p1, ID2D1Brush brush, float width = 1f) { }
    public void DrawRectangle(Rect rect, ID2D1Brush brush, float width = 1f) { }
    public void DrawRectangle(ref Rect rect, ID2D1Brush brush, float width = 1f) { }
    public void FillRectangle(Rect rect, ID2D1Brush brush) { }
    public void FillRectangle(ref Rect rect, ID2D1Brush brush) { }
    public void DrawRoundedRectangle(RoundedRectangle rect, ID2D1Brush brush, float width = 1f) { }
    public void FillRoundedRectangle(RoundedRectangle rect, ID2D1Brush brush) { }
    public void DrawTextLayout(Vector2 origin, IDWriteTextLayout layout, ID2D1Brush brush, DrawTextOptions options) { }
    public void DrawText(string text, IDWriteTextFormat format, Rect rect, ID2D1Brush brush, DrawTextOptions options) { }
    public void PushAxisAlignedClip(Rect rect, AntialiasMode mode) { }
    public void PopAxisAlignedClip() { }
    public void PushLayer(LayerParameters parameters, ID2D1Layer? layer) { }
    public void PopLayer() { }
}

public class ID2D1BitmapRenderTarget(ID2D1Factory factory, SizeI size) : ID2D1RenderTarget(factory)
{
    public ID2D1Bitmap Bitmap { get; } = new(size);
}

public class ID2D1Bitmap(SizeI pixelSize) : ComObject
{
    public SizeI PixelSize { get; } = pixelSize;
}

public class ID2D1Brush : ComObject { public float Opacity { get; set; } = 1f; }
public class ID2D1SolidColorBrush : ID2D1Brush { }
public class ID2D1LinearGradientBrush : ID2D1Brush { public Vector2 StartPoint { get; set; } public Vector2 EndPoint { get; set; } }
public class ID2D1GradientStopCollection : ComObject { }
public class ID2D1StrokeStyle : ComObject { }
public class ID2D1Layer : ComObject { }
public class ID2D1Geometry : ComObject { }

public class ID2D1PathGeometry : ID2D1Geometry
{
    /// <summary>
    /// The sink records nothing, so a path geometry built through it stays empty; in Direct2D the
    /// figures added to the sink become the geometry once it is closed.
    /// </summary>
    public ID2D1GeometrySink Open() => new();
    /// <summary>
    /// Nothing reaches the sink, not even BeginFigure or Close, while Direct2D streams the
    /// simplified figures into it.
    /// </summary>
    public void Simplify(GeometrySimplificationOption option, Matrix3x2 transform, float tolerance, ID2D1SimplifiedGeometrySink sink) { }
}

public class ID2D1SimplifiedGeometrySink : ComObject
{
    public void BeginFigure(Vector2 point, FigureBegin begin) { }
    public void EndFigure(FigureEnd end) { }
    public void Close() { }
}

public class ID2D1GeometrySink : ID2D1SimplifiedGeometrySink
{
    public void AddLine(Vector2 point) { }
    public void AddArc(ArcSegment arc) { }
}
