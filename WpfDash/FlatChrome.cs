/*
 * Provides code-built WPF styling pieces: two shared disabled-state brushes, a ControlTemplate
 * whose Border mirrors the templated control's own Background, BorderBrush, BorderThickness and
 * Padding, and a dark ScrollBar style. The ScrollBar style is parsed from XAML only once and is
 * installed as an implicit style in a root's resources. FlatTemplate and ApplyDarkScrollBars do
 * not depend on each other and can be called in any order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace WpfDash;

/// <summary>The flat dark look shared by the code-built panels: a borderless rounded template
/// that paints the control's own Background, the disabled colours, and dark scroll bars.</summary>
public static class FlatChrome
{
    /// <summary>
    /// The flat template has no triggers, so a control shows this disabled look only if its
    /// Background or Foreground is set to these brushes.
    /// </summary>
    public static readonly Brush DisabledBg = new SolidColorBrush(Color.FromRgb(24, 31, 40));
    public static readonly Brush DisabledFg = new SolidColorBrush(Color.FromRgb(84, 98, 114));

    /// <summary>A Border (Background, BorderBrush, BorderThickness, Padding of the control)
    /// round a centred ContentPresenter, for any ContentControl type.</summary>
    public static ControlTemplate FlatTemplate(Type type)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // The radius is fixed at 3 and is not taken from the control; SnapsToDevicePixels keeps
        // the thin border aligned to whole pixels.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // The control's content alignment places the presenter inside the padded border, so
        // Stretch fills the border and Center centres the content.
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        border.AppendChild(content);
        // The visual tree has no triggers, so hover, press and disabled states change nothing
        // unless the control's own bound properties change.
        return new ControlTemplate(type) { VisualTree = border };
    }

    /// <summary>
    /// Lazy parses the XAML on first use and then hands the same Style object to every root. The
    /// vertical trigger reverses the Track because a vertical WPF Track otherwise puts its minimum
    /// at the bottom, which would move the thumb against the scrolled content.
    /// </summary>
    private static readonly Lazy<Style> ScrollStyle = new(() => (Style)XamlReader.Parse(
        "<Style TargetType='ScrollBar' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'"
        + " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"
        + "<Setter Property='Background' Value='#131A23'/><Setter Property='MinWidth' Value='10'/><Setter Property='MinHeight' Value='10'/>"
        + "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>"
        + "<Border Background='{TemplateBinding Background}'>"
        + "<Track x:Name='PART_Track' Orientation='{TemplateBinding Orientation}'><Track.Thumb><Thumb>"
        + "<Thumb.Template><ControlTemplate TargetType='Thumb'><Border Background='#2F4156' CornerRadius='3' Margin='2'/></ControlTemplate></Thumb.Template>"
        + "</Thumb></Track.Thumb></Track></Border>"
        + "<ControlTemplate.Triggers><Trigger Property='Orientation' Value='Vertical'>"
        + "<Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='True'/></Trigger></ControlTemplate.Triggers>"
        + "</ControlTemplate></Setter.Value></Setter></Style>"));

    /// <summary>Every ScrollBar inside <paramref name="root"/> gets the dark flat bar.</summary>
    public static void ApplyDarkScrollBars(FrameworkElement root) => root.Resources[typeof(ScrollBar)] = ScrollStyle.Value;
}
