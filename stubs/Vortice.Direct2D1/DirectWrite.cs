// Stand-in for the Vortice.DirectWrite namespace of the Vortice.Direct2D1 package (DirectWrite text), which the registry does not serve:
// only the members this app calls. Formats and layouts keep what is set; no font engine, so a layout has no glyphs and zero metrics.
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Direct2D1;

namespace Vortice.DirectWrite;

public enum FactoryType { Shared }
public enum FontWeight { Normal = 400, Regular = 400, SemiBold = 600, Bold = 700, ExtraBold = 800 }
public enum FontStyle { Normal }
public enum FontStretch { Normal = 5 }
public enum TextAlignment { Leading, Trailing, Center }
public enum ParagraphAlignment { Center = 2 }

public struct TextMetrics { public float Width; }
public struct GlyphOffset { }
public struct GlyphRunDescription { }
public struct Strikethrough { }
public struct Underline { }

public class GlyphRun
{
    public IDWriteFontFace? FontFace;
    public float FontEmSize;
    public ushort[]? Indices;
    public float[]? Advances;
    public GlyphOffset[]? Offsets;
    public bool IsSideways;
    public uint BidiLevel;
}

public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType type) where T : IDWriteFactory, new() => new();
}

public class IDWriteFactory : ComObject
{
    public IDWriteTextFormat CreateTextFormat(string family, IDWriteFontCollection? collection, FontWeight weight,
        FontStyle style, FontStretch stretch, float size) => new();
    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat format, float maxWidth, float maxHeight) => new();
}

public class IDWriteTextFormat : ComObject
{
    public TextAlignment TextAlignment { get; set; }
    public ParagraphAlignment ParagraphAlignment { get; set; }
}

public class IDWriteTextLayout : IDWriteTextFormat
{
    public TextMetrics Metrics { get; }
    /// <summary>
    /// The renderer is never called back, while DirectWrite's Draw calls its DrawGlyphRun and
    /// related methods for the runs of the layout.
    /// </summary>
    public void Draw(IntPtr context, IDWriteTextRenderer renderer, float x, float y) { }
}

public class IDWriteFontCollection : ComObject { }

public class IDWriteFontFace : ComObject
{
    /// <summary>
    /// No outline reaches the sink, whereas DirectWrite adds the glyphs' figures to it.
    /// </summary>
    public void GetGlyphRunOutline(float emSize, ushort[] indices, float[]? advances, GlyphOffset[]? offsets,
        bool isSideways, bool isRightToLeft, ID2D1SimplifiedGeometrySink sink) { }
}

public interface IDWriteInlineObject { }
public interface IDWriteTextRenderer { }

public abstract class TextRendererBase : IDWriteTextRenderer
{
    public virtual void DrawGlyphRun(IntPtr context, float x, float y, MeasuringMode mode,
        GlyphRun run, GlyphRunDescription description, IUnknown effect) { }
    public virtual void DrawInlineObject(IntPtr context, float x, float y, IDWriteInlineObject obj,
        RawBool isSideways, RawBool isRightToLeft, IUnknown effect) { }
    public virtual void DrawStrikethrough(IntPtr context, float x, float y, ref Strikethrough strikethrough, IUnknown effect) { }
    public virtual void DrawUnderline(IntPtr context, float x, float y, ref Underline underline, IUnknown effect) { }
}
