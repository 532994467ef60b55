using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WpfDash;

/// <summary>
/// Draws a highlighted clone of the mouse cursor on top of the dash window, so the
/// cursor position is visible, e.g. for demos or captures.
///
/// When enabled, a hit-test-free canvas is laid over the window content and a
/// halo, ring and dot follow the real cursor position every frame (~60 Hz). When the
/// cursor is outside the window's client area nothing is drawn. Off by default;
/// enable it via MediaSettings.DrawnCursor.
/// </summary>
public static class DrawnCursorOverlay
{
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    public static void Attach(Window window)
    {
        var cfg = MediaSettings.Load();
        if (!cfg.DrawnCursor) return;

        // Restructure the dash window: original content goes under everything,
        // and the cursor canvas floats on top (hit-test disabled; lets clicks through).
        var original = ((ContentControl)window).Content as UIElement;
        var root = new Grid();
        ((ContentControl)window).Content = null;
        if (original is not null) root.Children.Add(original);

        var canvas = new Canvas { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        Panel.SetZIndex(canvas, 9999);

        // Cursor clone: dark halo + blue ring + white dot at the exact hotspot.
        var halo = new Ellipse { Stroke = Brushes.Black, Opacity = 0.75 };
        var ring = new Ellipse { Stroke = new SolidColorBrush(Color.FromRgb(56, 182, 255)) };
        var dot  = new Ellipse { Fill = Brushes.White, Stroke = Brushes.Black, StrokeThickness = 1 };
        canvas.Children.Add(halo);  canvas.Children.Add(ring);  canvas.Children.Add(dot);

        root.Children.Add(canvas);
        ((ContentControl)window).Content = root;

        // Cursor sizing in window-client DIPs (root == dash client area).
        double r      = System.Math.Clamp(cfg.CursorSize, 3, 64);
        double ringT  = System.Math.Max(1.6, r * 0.26);

        void Place(Ellipse el, Point p, double rad, double thick)
        {
            el.Width = rad * 2; el.Height = rad * 2; el.StrokeThickness = thick;
            Canvas.SetLeft(el, p.X - rad); Canvas.SetTop(el, p.Y - rad);
        }

        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16),   // ~60 Hz
        };
        timer.Tick += (_, _) =>
        {
            try
            {
                if (!GetCursorPos(out var sp)) { canvas.Visibility = Visibility.Collapsed; return; }
                // Screen px -> this window's client dips
                var p = window.PointFromScreen(new Point(sp.X, sp.Y));

                bool inside = p.X >= 0 && p.Y >= 0 && p.X < root.ActualWidth && p.Y < root.ActualHeight;
                if (!inside) { if (canvas.Visibility != Visibility.Collapsed) canvas.Visibility = Visibility.Collapsed; return; }

                Place(halo, p, r, ringT * 2);
                Place(ring, p, r, ringT);
                Place(dot, p, System.Math.Max(1.6, r * 0.26), 1);
                dot.StrokeThickness = System.Math.Max(1, r * 0.07);

                if (canvas.Visibility != Visibility.Visible) canvas.Visibility = Visibility.Visible;
            }
            catch { canvas.Visibility = Visibility.Collapsed; }   // never let a tick kill the dash
        };
        window.Loaded += (_, _) => timer.Start();
        window.Closed += (_, _) => timer.Stop();
        // Loaded may have fired already if the consumer waits for Loaded before calling us
        if (window.IsLoaded) timer.Start();
    }
}
