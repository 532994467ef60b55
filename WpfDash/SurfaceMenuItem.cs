using System.Collections.Generic;

namespace WpfDash;

/// <summary>One node of the Launch Center menu used on surfaces without a mouse.</summary>
public sealed class SurfaceMenuItem
{
    public string Label = "";
    /// <summary>Leaf action. Null on a submenu item; the panel opens <see cref="Children"/> instead.</summary>
    public System.Action<SurfaceMenuItem>? Click;
    public bool Checkable, Checked;
    public bool StaysOpen;
    /// <summary>True on the synthetic "back" row.</summary>
    public bool IsBack;
    public List<SurfaceMenuItem>? Children;
}
