/*
 * Runs a design window in which dashboard widgets are dragged in from a palette, then selected,
 * moved, resized through handles, reordered, locked, deleted and styled with sliders and
 * checkboxes. Every edit works on _currentLayout, and most end in RefreshCanvas, which discards
 * all canvas children and rebuilds the borders, the per-type mock previews from BuildPreview, the
 * selection handles and the widget list. Mouse work runs through shared fields: a press on a
 * widget or handle records _dragStart, sets _isMoving or _isResizing and captures the mouse;
 * OnCanvasMouseMove then applies per-event deltas, and OnCanvasMouseUp releases the capture. Undo
 * is a stack of layout snapshots pushed before moves, resizes, drops, deletions, reorders, lock
 * changes and most layout swaps. Layouts come from LayoutStore, the file dialogs or the owner
 * window. On close, the designer's layout is handed to the owner when the owner is a MainWindow.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WpfDash
{
    public partial class LayoutDesigner : Window
    {
        /// <summary>
        /// The widget that shows handles and receives slider and key edits; null means nothing is
        /// selected. RefreshCanvas compares it by reference, so it must be an instance from
        /// _currentLayout's list, which is why every layout swap resets it to null.
        /// </summary>
        private Widget _selectedWidget;
        /// <summary>
        /// Last pointer position of a drag. It holds palette coordinates while a palette item is
        /// pressed, and canvas coordinates during moves and resizes; the canvas handlers overwrite
        /// it after each step, so deltas are per event rather than cumulative.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Palette tag of the item pressed last; a non-null value arms the drag that
        /// OnWidgetPaletteMouseMove starts once the pointer has travelled far enough.
        /// </summary>
        private string _draggedWidgetType;
        /// <summary>
        /// True only while DoDragDrop runs, so further palette mouse moves during that drag can't
        /// start a second one.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Set by a press on a handle and cleared by OnCanvasMouseUp or by SelectWidget;
        /// OnCanvasMouseMove checks _isMoving before this flag.
        /// </summary>
        private bool _isResizing;
        /// <summary>
        /// Set by a press on an unlocked widget; while it is true, canvas mouse moves drag the
        /// selected widget instead of resizing it.
        /// </summary>
        private bool _isMoving;
        /// <summary>
        /// Handle name built from the letters T, B, L and R, such as "TL" or "R"; OnCanvasMouseMove
        /// tests each letter on its own, so a corner handle moves two edges at once.
        /// </summary>
        private string _resizeEdge;

        /// <summary>
        /// Shared preview palette: BuildPreview and RefreshCanvas pick colours by these names,
        /// though some literal RGB values, such as the resting border colour, are written out where
        /// they are used.
        /// </summary>
        private static readonly Color ColText      = Color.FromRgb(215, 227, 239);
        private static readonly Color ColDim       = Color.FromRgb(125, 143, 163);
        private static readonly Color ColAccent    = Color.FromRgb(56, 182, 255);
        private static readonly Color ColGood      = Color.FromRgb(61, 220, 132);
        private static readonly Color ColWarn      = Color.FromRgb(255, 176, 32);
        private static readonly Color ColBad       = Color.FromRgb(255, 77, 77);
        private static readonly Color ColSteer     = Color.FromRgb(199, 146, 234);
        private static readonly Color ColSlot      = Color.FromRgb(29, 40, 53);

        /// <summary>
        /// The field initializer runs before the constructor body, so the designer has a layout
        /// even when the constructor restores no saved one.
        /// </summary>
        private WidgetLayout _currentLayout = DefaultLayouts.Layout01();

        // Undo stack
        private readonly System.Collections.Generic.Stack<WidgetLayout> _undoStack
            = new System.Collections.Generic.Stack<WidgetLayout>();

        /// <summary>
        /// Snapshots the layout before a change. The stack receives the object returned by Clone(),
        /// not _currentLayout itself; callers push first and mutate afterwards, and that order is
        /// what lets undo restore the state from before the edit.
        /// </summary>
        private void PushUndo()
        {
            _undoStack.Push(_currentLayout.Clone());
        }

        private void OnUndo(object sender, RoutedEventArgs e)
        {
            // An empty stack does nothing. The popped snapshot becomes the live layout outright,
            // so the old selection no longer points into it and is dropped; setting the overlay
            // slider makes the canvas background match the restored value before the rebuild.
            if (_undoStack.Count > 0)
            {
                _currentLayout = _undoStack.Pop();
                _selectedWidget = null;
                OverlayOpacitySlider.Value = _currentLayout.OverlayOpacity;
                RefreshCanvas();
            }
        }

        private void OnResetDefaults(object sender, RoutedEventArgs e)
        {
            // One undo entry covers the whole reset. LoadLayoutNoUndo is used afterwards so the
            // load doesn't push a second snapshot. If the store has no "Layout 01" after the
            // reset, an empty layout is shown, and the buttons are rebuilt so the outline moves to
            // the active name.
            PushUndo();
            LayoutStore.ResetToDefaults();
            _activePreset = "Layout 01";
            LoadLayoutNoUndo(LayoutStore.Load("Layout 01") ?? new WidgetLayout());
            BuildPresetButtons();
        }

        // The LAST widget in the list is the TOP one. The selected widget gets a ZIndex
        // well above any plausible widget count, so it stays on top for grabbing.
        private const int SelectedZ = 1000000;

        /// <summary>
        /// Hooks the canvas move and release handlers in code, so they keep receiving events while
        /// the canvas holds mouse capture, and PreviewKeyDown, so keys reach the designer before
        /// focused child controls. A remembered layout name replaces the default layout only when
        /// Load returns non-null.
        /// </summary>
        public LayoutDesigner()
        {
            InitializeComponent();
            DrawnCursorOverlay.Attach(this);
            WidgetPalette.AllowDrop = true;
            LayoutCanvas.MouseMove += OnCanvasMouseMove;
            LayoutCanvas.MouseLeftButtonUp += OnCanvasMouseUp;
            PreviewKeyDown += OnDesignerKey;
            // The remembered name is read before the preset buttons are built, so the restored
            // name is the one drawn with the active outline.
            string last = LayoutStore.LastDesignerName;
            if (!string.IsNullOrEmpty(last))
            {
                var saved = LayoutStore.Load(last);
                if (saved != null) { _activePreset = last; _currentLayout = saved; }
            }
            // Runs on every close, so the next designer opens on whatever name _activePreset holds
            // at that moment, including one set by a random layout.
            Closing += (_, __) => LayoutStore.LastDesignerName = _activePreset;
            BuildPresetButtons();
            RefreshCanvas();
        }

        /// <summary>
        /// Pointer position from the most recent canvas mouse move; Tab uses it because key events
        /// carry no position.
        /// </summary>
        private Point _lastCanvasPos;
        /// <summary>
        /// Set while RebuildWidgetList refills the list, so the SelectionChanged events that
        /// refilling raises don't call SelectWidget, which would rebuild the canvas and the list
        /// again.
        /// </summary>
        private bool _listSyncing;

        /// <summary>
        /// Handles both drag kinds. Each event applies the delta since the previous event and then
        /// moves _dragStart to the current point.
        /// </summary>
        private void OnCanvasMouseMove(object sender, MouseEventArgs e)
        {
            _lastCanvasPos = e.GetPosition(LayoutCanvas);
            if (_isMoving && _selectedWidget != null)
            {
                // A release that never reached OnCanvasMouseUp is caught here through the button
                // state, and the drag ends instead of following a mouse whose button is up.
                // OnCanvasMouseUp never reads its event argument, so null is passed.
                if (e.LeftButton != MouseButtonState.Pressed) { OnCanvasMouseUp(sender, null); return; }
                var widget = _selectedWidget;
                var pos = e.GetPosition(LayoutCanvas);
                var delta = pos - _dragStart;

                // Keeps the top-left corner within 0 and the canvas size minus the widget size.
                // Example: canvas 800 wide, widget 200 wide at X 590, delta +30: Min(600, 620)
                // gives 600. If the widget is wider than the canvas, the upper bound is negative
                // and Max sets X to 0.
                widget.X = Math.Max(0, Math.Min(LayoutCanvas.ActualWidth - widget.Width, widget.X + delta.X));
                widget.Y = Math.Max(0, Math.Min(LayoutCanvas.ActualHeight - widget.Height, widget.Y + delta.Y));

                _dragStart = pos;
                RefreshCanvas();
                return;
            }
            // A resize needs all three: the flag, a selected widget and a handle name. Otherwise
            // the move event only records the position for Tab.
            if (!_isResizing || _selectedWidget == null || _resizeEdge == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) { OnCanvasMouseUp(sender, null); return; }

            var w = _selectedWidget;
            var p = e.GetPosition(LayoutCanvas);
            var d = p - _dragStart;
            // For a widget rotated 90°, dragging 10 px right on screen gives rr = -π/2 and d = (0,
            // -10), a move toward the widget's own top edge, so the T handle follows the pointer.
            // Below 0.01° the rotation is ignored, matching RefreshCanvas and RotatePt.
            if (Math.Abs(w.Rotation) > 0.01)
            {
                // Resize edges live in the widget's own (unrotated) space.
                double rr = -w.Rotation * Math.PI / 180.0;
                d = new Vector(d.X * Math.Cos(rr) - d.Y * Math.Sin(rr),
                               d.X * Math.Sin(rr) + d.Y * Math.Cos(rr));
            }

            // The left edge moves X and changes Width by the opposite amount, so the right edge
            // stays fixed. Example: X 100, Width 50, d.X -20: nx = Max(0, Min(147.5, 80)) = 80,
            // Width becomes 70, and the right edge is still at 150. Min keeps at least 2.5 px of
            // width; Max stops the edge at the canvas's left side.
            if (_resizeEdge.Contains('L'))
            {
                double nx = Math.Max(0, Math.Min(w.X + w.Width - 2.5, w.X + d.X));
                w.Width += w.X - nx;
                w.X = nx;
            }
            // The right edge only changes Width, with a floor of 2.5 px; the canvas limit is
            // applied by the clamp below.
            if (_resizeEdge.Contains('R'))
                w.Width = Math.Max(2.5, w.Width + d.X);
            // Same rule as the left edge, applied to Y and Height.
            if (_resizeEdge.Contains('T'))
            {
                double ny = Math.Max(0, Math.Min(w.Y + w.Height - 2.5, w.Y + d.Y));
                w.Height += w.Y - ny;
                w.Y = ny;
            }
            if (_resizeEdge.Contains('B'))
                w.Height = Math.Max(2.5, w.Height + d.Y);

            // Clamp to canvas
            if (w.X + w.Width > LayoutCanvas.ActualWidth)
                w.Width = Math.Max(2.5, LayoutCanvas.ActualWidth - w.X);
            // The right and bottom clamps run last, after both edges of an axis may have changed.
            // They trim the size rather than move the widget, and the 2.5 floor wins when the
            // widget starts at or beyond the canvas edge.
            if (w.Y + w.Height > LayoutCanvas.ActualHeight)
                w.Height = Math.Max(2.5, LayoutCanvas.ActualHeight - w.Y);

            // The anchor stays in screen coordinates; only the delta is turned for rotation.
            // Moving it here makes the next event's delta start from this point.
            _dragStart = p;
            RefreshCanvas();
        }

        /// <summary>
        /// Ends whichever drag is active, releases the capture taken on the press and redraws. Each
        /// branch checks its own flag, so a release with no active drag does nothing. The new
        /// position or size is already in the widget, so nothing else needs committing here.
        /// </summary>
        private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isMoving) { _isMoving = false; Mouse.Capture(null); RefreshCanvas(); }
            if (_isResizing)
            {
                _isResizing = false;
                _resizeEdge = null;
                Mouse.Capture(null);
                RefreshCanvas();
            }
        }

        // Drag starts on MouseDown+move past threshold
        private void OnWidgetPalettePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only arms a drag: it records the press point in palette coordinates and the item's
            // string Tag. If the event source isn't a ListBoxItem with a string Tag, nothing is
            // recorded.
            var item = e.Source as ListBoxItem;
            if (item != null)
            {
                string tag = item.Tag as string;  // Tag is a string
                if (tag != null)
                {
                    _dragStart = e.GetPosition(WidgetPalette);
                    _draggedWidgetType = tag;
                    _isDragging = false;
                }
            }
        }

        private void OnWidgetPaletteMouseMove(object sender, MouseEventArgs e)
        {
            // The drag starts once the pointer has moved more than 5 px on either axis from the
            // press point while the left button is still held, so plain clicks in the palette stay
            // clicks.
            if (e.LeftButton == MouseButtonState.Pressed &&
                _draggedWidgetType != null &&
                !_isDragging)
            {
                Vector delta = e.GetPosition(WidgetPalette) - _dragStart;
                if (Math.Abs(delta.X) > 5 || Math.Abs(delta.Y) > 5)
                {
                    _isDragging = true;
                    var dataObj = new DataObject(DataFormats.Text, _draggedWidgetType);
                    // DoDragDrop blocks until the drop completes or is cancelled, so the two
                    // resets below run after OnCanvasDrop. Clearing the type means a new press is
                    // needed before the next drag.
                    DragDrop.DoDragDrop(WidgetPalette, dataObj, DragDropEffects.Move);
                    _isDragging = false;
                    _draggedWidgetType = null;
                }
            }
        }

        /// <summary>
        /// The border and hint return to their resting look first, whether or not the payload is
        /// usable. ParsePaletteTag splits the text payload into a WidgetType name and an
        /// orientation; a name that doesn't parse to the enum adds nothing and pushes no undo
        /// entry.
        /// </summary>
        private void OnCanvasDrop(object sender, DragEventArgs e)
        {
            CanvasBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 48, 63));
            CanvasBorder.BorderThickness = new Thickness(2);
            DragHint.Opacity = 0.5;

            if (e.Data.GetData(DataFormats.Text) is string typeName)
            {
                var (baseName, orientation) = Widget.ParsePaletteTag(typeName);
                if (Enum.TryParse<WidgetType>(baseName, out var widgetType))
                {
                    // The undo entry is pushed only after the tag is known to name a widget type.
                    PushUndo();
                    var pos = e.GetPosition(LayoutCanvas);
                    // Orientation takes precedence over type. Example: a Horizontal tag gives
                    // 280×100 whatever the type; with no orientation, a KneeboardPose gets 220×300
                    // and any type not listed gets 280×140.
                    var (defW, defH) = orientation switch
                    {
                        WidgetOrientation.Horizontal => (280, 100),
                        WidgetOrientation.Vertical => (120, 260),
                        _ => widgetType == WidgetType.KneeboardPose ? (220, 300)
                            : widgetType == WidgetType.DriverChat ? (260, 160)
                            : widgetType is WidgetType.WindowPortal or WidgetType.Webcam ? (160, 180)
                            : widgetType is WidgetType.SpotterLeft or WidgetType.SpotterRight or WidgetType.SpotterStatus ? (200, 90)
                            : (280, 140),
                    };

                    // The drop point becomes the top-left corner and the type name becomes the
                    // starting label. Add places the widget at the end of the list, which is the
                    // top of the paint order; the new widget isn't selected.
                    var widget = new Widget(
                        widgetType,
                        pos.X,
                        pos.Y,
                        defW,
                        defH,
                        widgetType.ToString()) { Orientation = orientation };

                    _currentLayout.Add(widget);
                    RefreshCanvas();
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Any drag that carries text is accepted and highlighted, whether or not it names a widget
        /// type; OnCanvasDrop filters it later. Marking the event handled keeps the Effects chosen
        /// here.
        /// </summary>
        private void OnCanvasDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.Text))
            {
                CanvasBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(61, 220, 132));
                CanvasBorder.BorderThickness = new Thickness(3);
                DragHint.Opacity = 1.0;
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Undoes the DragOver highlight when the pointer leaves without dropping; OnCanvasDrop
        /// performs the same reset after a drop.
        /// </summary>
        private void OnCanvasDragLeave(object sender, DragEventArgs e)
        {
            CanvasBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 48, 63));
            CanvasBorder.BorderThickness = new Thickness(2);
            DragHint.Opacity = 0.5;
            e.Handled = true;
        }

        /// <summary>
        /// Full rebuild. Each call clears the canvas and recreates one Border per widget, so
        /// handlers and hover state from earlier calls disappear with their elements. Most edits
        /// call this, and it always ends by rebuilding the widget list, so both views are drawn
        /// from the same _currentLayout.
        /// </summary>
        private void RefreshCanvas()
        {
            LayoutCanvas.Children.Clear();

            for (int i = 0; i < _currentLayout.Widgets.Count; i++)
            {
                var widget = _currentLayout.Widgets[i];
                // A reference comparison: two widgets with equal values are still distinct, and a
                // selection left over from a replaced layout matches nothing.
                bool isSelected = ReferenceEquals(widget, _selectedWidget);

                // Create preview container
                var widgetContainer = new Canvas
                {
                    Width = widget.Width,
                    Height = widget.Height,
                    Background = new SolidColorBrush(Color.FromRgb(19, 26, 35)),
                    ClipToBounds = true
                };

                // Build widget based on type
                BuildPreview(widgetContainer, widget);

                // Add size indicator
                if (isSelected)
                {
                    // Size readout in whole pixels, pinned near the container's bottom-right
                    // corner; a widget of 280.4 by 99.6 reads 280×100.
                    var sizeText = new TextBlock
                    {
                        Text = $"{widget.Width:0}×{widget.Height:0}",
                        Foreground = new SolidColorBrush(Color.FromRgb(61, 220, 132)),
                        FontSize = 10,
                        FontWeight = FontWeights.Bold
                    };
                    Canvas.SetLeft(sizeText, widget.Width - 52);
                    Canvas.SetTop(sizeText, widget.Height - 16);
                    widgetContainer.Children.Add(sizeText);
                }

                // Create border and wrapper
                var border = new Border
                {
                    BorderBrush = new SolidColorBrush(isSelected
                        ? Color.FromRgb(61, 220, 132)
                        : Color.FromRgb(34, 48, 63)),
                    BorderThickness = new Thickness(isSelected ? 2.5 : 1.5),
                    CornerRadius = new CornerRadius(6),
                    Child = widgetContainer,
                    Cursor = Cursors.Hand,
                    Opacity = widget.Opacity
                };
                // A locked widget is ignored by the canvas INCLUDING as a drag target and tooltip:
                // clicks go straight through to whatever is under it. It stays selectable from the
                // widget list, where the lock can also be switched off again.
                border.IsHitTestVisible = !widget.Locked;
                // The border rotates about the widget's centre, the same centre RotatePt uses to
                // place the handles, so the handles sit on the rotated corners.
                if (Math.Abs(widget.Rotation) > 0.01)
                    border.RenderTransform = new RotateTransform(widget.Rotation,
                        widget.Width / 2.0, widget.Height / 2.0);
                // Locked styling is applied after the selection styling and replaces it, so a
                // locked widget draws the same whether or not it is selected.
                if (widget.Locked)
                {
                    border.BorderBrush = new SolidColorBrush(ColDim);
                    border.BorderThickness = new Thickness(1);
                }

                // Click handler - MouseLeftButtonDown starts select/move
                border.MouseLeftButtonDown += (s, e) => OnWidgetSelected(widget, e);
                // Right-click removes the widget immediately, and OnWidgetDelete pushes an undo
                // entry first. The lambdas capture this iteration's widget object rather than i,
                // so each border acts on its own widget.
                border.MouseRightButtonDown += (s, e) => OnWidgetDelete(widget);  // Right-click to delete
                border.MouseMove += (s, e) => OnWidgetMouseMove(widget, e);
                border.ToolTip = (widget.Label ?? widget.Type.ToString())
                    + "\nclick: select, drag: move  ·  Tab: cycle the widgets under the pointer"
                    + "\nonce selected it keeps the click even when covered  ·  Esc: deselect"
                    + "\nPageUp / PageDown: bring forward / send back  ·  right-click: remove";

                // Hover effect
                if (!isSelected)
                {
                    // The hover highlight is attached only to unselected borders, so leaving a
                    // selected widget doesn't reset its selection colour; the next rebuild drops
                    // these handlers anyway.
                    border.MouseEnter += (s, e) =>
                    {
                        border.BorderBrush = new SolidColorBrush(ColAccent);
                        border.BorderThickness = new Thickness(2.5);
                    };
                    border.MouseLeave += (s, e) =>
                    {
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 48, 63));
                        border.BorderThickness = new Thickness(1.5);
                    };
                }

                // The even Z values i*2 keep list order as paint order, while the selected border
                // jumps to SelectedZ and its handles to SelectedZ + 1.
                Canvas.SetLeft(border, widget.X);
                Canvas.SetTop(border, widget.Y);
                // Selected widget floats above everything for grabbing; otherwise
                // later (= higher) widgets keep paint order.
                Panel.SetZIndex(border, isSelected ? SelectedZ : i * 2);
                LayoutCanvas.Children.Add(border);

                // Resize handles for selected widget
                if (isSelected)
                {
                    // Corner names match the letter tests in OnCanvasMouseMove. xs and ys give
                    // each 10 px square's top-left offset from the widget, and adding 5 back gives
                    // the exact corner, which RotatePt turns before the square is centred on it.
                    // Example: for a widget at (100, 50), 200 wide, the TR centre is (300, 50).
                    string[] corners = new[] { "TL", "TR", "BL", "BR" };
                    double[] xs = new[] { -5, widget.Width - 5, -5, widget.Width - 5 };
                    double[] ys = new[] { -5, -5, widget.Height - 5, widget.Height - 5 };
                    for (int ci = 0; ci < 4; ci++)
                    {
                        // idx is a fresh copy on each pass, so each lambda gets its own corner
                        // name instead of the loop variable's final value.
                        int idx = ci;
                        var corner = new Rectangle { Width = 10, Height = 10 };
                        corner.Fill = new SolidColorBrush(Color.FromRgb(61, 220, 132));
                        corner.Stroke = new SolidColorBrush(Colors.Black);
                        corner.StrokeThickness = 1;
                        // Indices 0 (TL) and 3 (BR) lie on the same diagonal and get the NW–SE
                        // cursor; the other two get NE–SW. The cursors don't follow rotation.
                        corner.Cursor = idx == 0 || idx == 3 ? Cursors.SizeNWSE : Cursors.SizeNESW;
                        corner.MouseLeftButtonDown += (s, e) => OnResizeHandleMouseDown(widget, corners[idx], e);

                        var (hx, hy) = RotatePt(widget, widget.X + xs[idx] + 5, widget.Y + ys[idx] + 5);
                        Canvas.SetLeft(corner, hx - 5);
                        Canvas.SetTop(corner, hy - 5);
                        // Placed above SelectedZ so the handles stay clickable over the selected
                        // border they overlap.
                        Panel.SetZIndex(corner, SelectedZ + 1);
                        LayoutCanvas.Children.Add(corner);
                    }

                    // Side handles (resize along one edge)
                    string[] edges = new[] { "T", "B", "L", "R" };
                    // Indices 0 and 1 are the top and bottom bars, which span the width minus 10
                    // px at each end so they don't cover the corner squares; 2 and 3 are the left
                    // and right bars. Math.Max(1, …) keeps a 1 px bar when the widget is 20 px or
                    // less across.
                    for (int ei = 0; ei < 4; ei++)
                    {
                        int idx = ei;
                        bool horiz = idx < 2;
                        var edge = new Rectangle
                        {
                            Width = horiz ? Math.Max(1, widget.Width - 20) : 10,
                            Height = horiz ? 10 : Math.Max(1, widget.Height - 20),
                        };
                        edge.Fill = new SolidColorBrush(Color.FromRgb(56, 182, 255));
                        edge.Opacity = 0.35;
                        edge.Cursor = horiz ? Cursors.SizeNS : Cursors.SizeWE;
                        edge.MouseLeftButtonDown += (s, e) => OnResizeHandleMouseDown(widget, edges[idx], e);
                        // Unrotated top-left of each bar, straddling its edge by 5 px; for a
                        // widget at Y 50 with Height 100, the bottom bar starts at Y 145.
                        double ex = idx == 0 ? widget.X + 10
                            : idx == 1 ? widget.X + 10
                            : idx == 2 ? widget.X - 5
                            : widget.X + widget.Width - 5;
                        double ey = idx == 0 ? widget.Y - 5
                            : idx == 1 ? widget.Y + widget.Height - 5
                            : idx == 2 ? widget.Y + 10
                            : widget.Y + 10;
                        // The bar's centre is rotated about the widget centre. The bar itself is
                        // then turned about its own centre and placed so that its centre lands on
                        // the rotated point, which keeps the two rotations consistent.
                        var (hex, hey) = RotatePt(widget, ex + edge.Width / 2.0, ey + edge.Height / 2.0);
                        if (Math.Abs(widget.Rotation) > 0.01)
                            edge.RenderTransform = new RotateTransform(widget.Rotation,
                                edge.Width / 2.0, edge.Height / 2.0);
                        Canvas.SetLeft(edge, hex - edge.Width / 2.0);
                        Canvas.SetTop(edge, hey - edge.Height / 2.0);
                        Panel.SetZIndex(edge, SelectedZ + 1);
                        LayoutCanvas.Children.Add(edge);
                    }
                }
            }

            // Update widget count, flagging hidden (locked) ones
            int lockedCount = System.Linq.Enumerable.Count(_currentLayout.Widgets, x => x.Locked);
            // Locked widgets are counted separately because the canvas ignores them for clicks; 7
            // widgets with 2 locked reads "7 widgets  (2 locked)".
            WidgetCount.Text = $"{_currentLayout.Widgets.Count} widgets"
                + (lockedCount > 0 ? $"  ({lockedCount} locked)" : "");
            // The list is rebuilt on every canvas refresh, so its order and lock boxes never lag
            // behind the canvas.
            RebuildWidgetList();
        }

        // Preview shape per widget type ---------------------------------------

        private void BuildPreview(Canvas c, Widget widget)
        {
            // Draws a static mock of the widget into c from fixed sample values; nothing is read
            // from live data. Sizes scale from w and h, usually through Math.Clamp, so tiny or
            // large widgets keep readable text. The label strip occupies the top, and pad marks
            // where each type's drawing may start.
            double w = widget.Width;
            double h = widget.Height;

            // Places text with its top-left at (x, y). The text isn't measured, so long strings
            // run past the edge and are cut off by the container's ClipToBounds.
            void AddText(string s, double x, double y, double size, Color col, bool bold = false)
            {
                var tb = new TextBlock { Text = s, FontSize = size,
                    Foreground = new SolidColorBrush(col),
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
                Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y);
                c.Children.Add(tb);
            }
            // Centred text in a box [left, left+width) - for values that scale with the slot.
            void AddCentered(string str, double y, double size, Color col, bool bold = false, double? width = null, double left = 0)
            {
                // The box width defaults to the whole widget. Math.Max(1, …) avoids a zero or
                // negative Width, which WPF rejects, when a caller's computed width drops below 1.
                var tb = new TextBlock { Text = str, FontSize = size,
                    Foreground = new SolidColorBrush(col),
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    Width = Math.Max(1, width ?? w), TextAlignment = TextAlignment.Center };
                Canvas.SetLeft(tb, left); Canvas.SetTop(tb, y);
                c.Children.Add(tb);
            }
            Rectangle AddRect(double x, double y, double bw, double bh, Color col,
                double opacity = 1, double radius = 2)
            {
                // Same guard for rectangles: any computed size under 1, including negatives from
                // cramped widgets, is drawn as 1 px. radius rounds the corners, and the rectangle
                // is returned for callers that want to adjust it.
                var r = new Rectangle { Width = Math.Max(1, bw), Height = Math.Max(1, bh),
                    Fill = new SolidColorBrush(col), RadiusX = radius, RadiusY = radius, Opacity = opacity };
                Canvas.SetLeft(r, x); Canvas.SetTop(r, y); c.Children.Add(r);
                return r;
            }

            // Label strip at top
            AddText((widget.Label ?? widget.Type.ToString()).ToUpperInvariant(), 8, 4,
                Math.Clamp(h * 0.09, 8, 12), ColDim, true);
            // Example: h 100 gives 16, raised to 18; h 200 gives 32, capped at 26. Most cases
            // below start drawing at pad and size their content from h - pad.
            double pad = Math.Clamp(h * 0.16, 18, 26);

            // One case per widget type; related types share a case and branch on widget.Type
            // inside it.
            switch (widget.Type)
            {
                case WidgetType.RPM:
                {
                    // Arc angles are screen degrees with y pointing down, so 135 is lower left and
                    // 405 (that is, 45) is lower right; the 270° sweep passes over the top. The
                    // accent arc ends at 329.4, which is 72% of that sweep, and the red arc covers
                    // the last 32.4°, the final 12%.
                    double cx = w / 2;
                    double cy = pad + (h - pad) * 0.55;
                    double r = Math.Min(w, h - pad) * 0.34;
                    c.Children.Add(MakeArc(cx, cy, r, 135, 405, ColSlot, r * 0.22));
                    c.Children.Add(MakeArc(cx, cy, r, 135, 329.4, ColAccent, r * 0.22));
                    c.Children.Add(MakeArc(cx, cy, r, 372.6, 405, ColBad, r * 0.22));
                    // The big digit scales with the ring radius within 12–64 px and is raised by
                    // 0.62 of its size, so it sits near the ring's centre.
                    double big = Math.Clamp(r * 0.9, 12, 64);
                    AddCentered("4", cy - big * 0.62, big, ColText, true);
                    AddCentered("6450 rpm", cy + r * 0.45, Math.Clamp(r * 0.22, 7, 13), ColDim, false);
                    break;
                }
                case WidgetType.Gear:
                {
                    // The digit is 80% of the smaller of the width and the area below pad, raised
                    // by 60% of its size so it sits around cy.
                    double cx = w / 2, cy = pad + (h - pad) * 0.5;
                    double big = Math.Min(w, h - pad) * 0.8;
                    AddCentered("5", cy - big * 0.6, big, ColText, true);
                    break;
                }
                case WidgetType.SpeedKmh:
                case WidgetType.SpeedMph:
                {
                    double cx = w / 2, cy = pad + (h - pad) * 0.5;
                    // The unit line is chosen from the type and drawn below the number at 30% of
                    // its size.
                    double big = Math.Min(w, h - pad) * 0.6;
                    AddCentered("199", cy - big * 0.6, big, ColText, true);
                    AddCentered(widget.Type == WidgetType.SpeedKmh ? "km/h" : "mph", cy + big * 0.5,
                        big * 0.3, ColDim, false);
                    break;
                }
                case WidgetType.ShiftLightIndicator:
                {
                    // A square of side d with corner radius d/2, so the rectangle renders as a
                    // circle.
                    double d = Math.Min(w, h) * 0.8;
                    AddRect(w / 2 - d / 2, pad + (h - pad) / 2 - d / 2, d, d, ColBad, 1, d / 2);
                    break;
                }
                case WidgetType.RpmGaugeHorizontal:
                {
                    // The indicator circle takes up to 15% of the width; the bar fills the rest
                    // minus a 5 px gap and is drawn half full.
                    double d = Math.Min(w * 0.15, (h - pad) * 0.8);
                    double barW = w - d - 5;
                    AddRect(0, pad + (h - pad) * 0.3, barW, (h - pad) * 0.4, ColSlot, 1, 2);
                    AddRect(0, pad + (h - pad) * 0.3, barW * 0.5, (h - pad) * 0.4, ColAccent, 1, 2);
                    AddRect(barW + 5, pad + (h - pad) / 2 - d / 2, d, d, ColBad, 1, d / 2);
                    break;
                }
                case WidgetType.RpmGaugeVertical:
                {
                    // Vertical mirror of the case above: the circle on top, and the bar below
                    // filled over its lower half.
                    double d = Math.Min((h - pad) * 0.15, w * 0.8);
                    double barH = h - pad - d - 5;
                    AddRect(w * 0.3, pad + d + 5, w * 0.4, barH, ColSlot, 1, 2);
                    AddRect(w * 0.3, pad + d + 5 + barH * 0.5, w * 0.4, barH * 0.5, ColAccent, 1, 2);
                    AddRect(w / 2 - d / 2, pad, d, d, ColBad, 1, d / 2);
                    break;
                }
                case WidgetType.Inputs:
                {
                    // Three pedal bars filled from the bottom to 10%, 25% and 80%, each labelled
                    // underneath; bar width is capped at 26 px.
                    double barW = Math.Min(w * 0.12, 26);
                    double barX = w * 0.12, barGap = w * 0.18;
                    double top = h - pad - 18;
                    (double v, Color col, string lbl)[] bars = { (0.1, ColAccent, "C"), (0.25, ColBad, "B"), (0.8, ColGood, "T") };
                    for (int i = 0; i < 3; i++)
                    {
                        AddRect(barX + i * barGap, pad + 2, barW, top, ColSlot, 1, 2);
                        AddRect(barX + i * barGap, pad + 2 + top * (1 - bars[i].v), barW, top * bars[i].v, bars[i].col, 1, 2);
                        AddText(bars[i].lbl, barX + i * barGap + barW * 0.25, h - 16, 9, ColDim, false);
                    }
                    // Three sampled curves over the right part of the widget, 15 points each (0
                    // through steps inclusive), drawn as polylines to suggest input traces.
                    int steps = 14;
                    var lp = new PointCollection();
                    var rp = new PointCollection();
                    var ap = new PointCollection();
                    for (int i = 0; i <= steps; i++)
                    {
                        double x = w * 0.58 + (w * 0.36) * i / steps;
                        double y1 = pad + 6 + (h - pad - 24) * (0.2 + 0.1 * Math.Sin(i * 1.1));
                        double y2 = pad + 6 + (h - pad - 24) * (0.6 + 0.1 * Math.Cos(i * 1.1));
                        double y3 = pad + 6 + (h - pad - 24) * (0.85 + 0.05 * Math.Sin(i * 0.5));
                        lp.Add(new Point(x, y1));
                        rp.Add(new Point(x, y2));
                        ap.Add(new Point(x, y3));
                    }
                    var lw = new Polyline { Points = lp, Stroke = new SolidColorBrush(ColGood), StrokeThickness = 1.2 };
                    var rw = new Polyline { Points = rp, Stroke = new SolidColorBrush(ColBad), StrokeThickness = 1.2 };
                    var aw = new Polyline { Points = ap, Stroke = new SolidColorBrush(ColAccent), StrokeThickness = 1.2 };
                    c.Children.Add(lw); c.Children.Add(rw); c.Children.Add(aw);
                    break;
                }
                case WidgetType.Tires:
                {
                    // Four tyre boxes in a 2×2 grid with 12 px margins, each split into three
                    // tinted strips; the middle strip uses ColWarn.
                    double tireW = (w - 36) / 2, tireH = (h - pad - 20) / 2;
                    Color[] tireTint = { ColGood, ColWarn, ColGood };
                    for (int ty = 0; ty < 2; ty++)
                        for (int tx = 0; tx < 2; tx++)
                        {
                            double x = 12 + tx * (tireW + 12), y = pad + 4 + ty * (tireH + 10);
                            AddRect(x, y, tireW, tireH, ColSlot, 1, 2);
                            for (int k = 0; k < 3; k++)
                                AddRect(x + 3 + k * (tireW - 6) / 3, y + 3, (tireW - 6) / 3 - 2, tireH - 6,
                                    tireTint[k], 0.75, 2);
                        }
                    break;
                }
                case WidgetType.FuelEngine:
                case WidgetType.FuelConsumption:
                {
                    (string lbl, string val, Color valCol)[] fuelRows =
                    {
                        ("Fuel", "42.0 L", ColText), ("Use / lap", "2.10 L", ColText),
                        ("Laps left", "20.0", ColGood), ("Water / Oil", "88° / 104°", ColDim),
                    };
                    // Rows share the space below pad equally; the font is 42% of the row height
                    // within 7–13 px, and values start at 55% of the width.
                    double rowH = (h - pad - 6) / fuelRows.Length;
                    for (int i = 0; i < fuelRows.Length; i++)
                    {
                        double fs = Math.Clamp(rowH * 0.42, 7, 13);
                        AddText(fuelRows[i].lbl, 10, pad + i * rowH + rowH * 0.2, fs, ColDim, false);
                        AddText(fuelRows[i].val, w * 0.55, pad + i * rowH + rowH * 0.2, fs, fuelRows[i].valCol, true);
                    }
                    break;
                }
                case WidgetType.Timing:
                {
                    // Row count comes from the height at about 22 px per row, with a minimum of 2
                    // and never more than the 8 sample names. Example: h 140 gives pad 22.4, and
                    // (140 − 22.4 − 6) / 22 = 5.07, so 5 rows of 22.32 px.
                    int rows = Math.Max(2, (int)((h - pad - 6) / 22));
                    double rowH = (h - pad - 6) / rows;
                    string[] names = { "A. Senna", "N. Lauda", "You", "M. Andretti", "P. Hill", "J. Clark", "C. Chapman", "T. Brooks" };
                    for (int i = 0; i < rows && i < names.Length; i++)
                    {
                        double y = pad + i * rowH;
                        // The "You" row gets a translucent accent highlight and accent text. The
                        // other rows show a gap of 1.8 s per place, so the fourth row reads +5.4.
                        bool hl = names[i] == "You";
                        if (hl) AddRect(4, y + 1, w - 8, rowH - 2, ColAccent, 0.18, 2);
                        double fs = Math.Clamp(rowH * 0.55, 7, 12);
                        int rank = i + 1;
                        AddText(rank.ToString(), 10, y + rowH * 0.12, fs, hl ? ColAccent : ColText, true);
                        AddText(names[i], 30, y + rowH * 0.12, fs, hl ? ColAccent : ColText, false);
                        AddText(i == 0 ? "Leader" : $"+{i * 1.8:0.0}", w - 48, y + rowH * 0.12, fs, ColDim, false);
                    }
                    break;
                }
                case WidgetType.Differential:
                {
                    // A large gap figure over a trend line. The 13-point polyline rises on screen
                    // from left to right, with a small sine wobble added.
                    AddText("+1.2s", 12, pad + 2, Math.Clamp(h * 0.24, 12, 26), ColGood, true);
                    AddText("-0.05 s/s closing", 12, pad + Math.Clamp(h * 0.26, 16, 32), Math.Clamp(h * 0.1, 7, 11), ColDim, false);
                    var dp = new PointCollection();
                    int n = 12;
                    double gap0 = pad + (h - pad) * 0.45, gapA = (h - pad) * 0.45;
                    for (int i = 0; i <= n; i++)
                        dp.Add(new Point(10 + (w - 20) * i / n, gap0 + gapA * (0.2 + 0.6 * (1 - (double)i / n) + 0.08 * Math.Sin(i * 2.1))));
                    c.Children.Add(new Polyline { Points = dp, Stroke = new SolidColorBrush(ColAccent), StrokeThickness = 2 });
                    break;
                }
                case WidgetType.TireWearTrends:
                {
                    // Each bar fills to its wheel's fraction. Values above 0.9 use ColGood and the
                    // rest ColWarn, so RF at 0.88 is the only warning bar.
                    string[] wheels = { "LF", "RF", "LR", "RR" };
                    double[] frac = { 0.94, 0.88, 0.96, 0.91 };
                    double rowH = (h - pad - 6) / 4;
                    for (int i = 0; i < 4; i++)
                    {
                        double y = pad + i * rowH;
                        double fs = Math.Clamp(rowH * 0.45, 7, 12);
                        AddText(wheels[i], 10, y + rowH * 0.2, fs, ColText, true);
                        double barX = 38, barW = w - barX - 46;
                        AddRect(barX, y + rowH * 0.25, barW, rowH * 0.5, ColSlot, 1, 2);
                        AddRect(barX, y + rowH * 0.25, barW * frac[i], rowH * 0.5, frac[i] > 0.9 ? ColGood : ColWarn, 1, 2);
                        AddText($"{frac[i] * 100:0}%", w - 40, y + rowH * 0.2, fs, ColDim, false);
                    }
                    break;
                }
                case WidgetType.SetupComparison:
                {
                    // Each row pairs two bars, at 45% and 38% of the inner width, in the accent
                    // and steer colours.
                    string[] keys = { "Wing", "Tire psi", "ARB" };
                    double rowH = (h - pad - 6) / keys.Length;
                    for (int i = 0; i < keys.Length; i++)
                    {
                        double y = pad + i * rowH;
                        double fs = Math.Clamp(rowH * 0.35, 7, 11);
                        AddText(keys[i], 10, y + rowH * 0.1, fs, ColDim, false);
                        AddRect(10, y + rowH * 0.5, (w - 20) * 0.45, rowH * 0.3, ColAccent, 0.8, 2);
                        AddRect(10 + (w - 20) * 0.5, y + rowH * 0.5, (w - 20) * 0.38, rowH * 0.3, ColSteer, 0.8, 2);
                    }
                    break;
                }
                case WidgetType.CornerPaceAnalysis:
                {
                    // One bar per 40 px of width, with at least 4. The fixed Random seed yields
                    // the same bars on every refresh, so the preview stays still while dragging.
                    // dev lies in [-0.45, 0.55): negative values draw upward from the midline in
                    // ColGood, positive ones downward in ColBad.
                    int corners = Math.Max(4, (int)(w / 40));
                    var midY = pad + (h - pad) * 0.5;
                    double barW = (w - 24) / corners;
                    var gRand = new Random(7);
                    c.Children.Add(new Line { X1 = 10, Y1 = midY, X2 = w - 10, Y2 = midY,
                        Stroke = new SolidColorBrush(ColDim), StrokeThickness = 1, Opacity = 0.5 });
                    for (int i = 0; i < corners; i++)
                    {
                        double dev = gRand.NextDouble() - 0.45;
                        double barH = Math.Abs(dev) * (h - pad) * 0.4;
                        AddRect(12 + i * barW, dev < 0 ? midY - barH : midY, barW - 4, barH,
                            dev < 0 ? ColGood : ColBad, 0.9, 2);
                    }
                    break;
                }
                case WidgetType.GForce:
                {
                    // Three concentric rings at thirds of r, a fading trail of eight dots along an
                    // arc, and the current dot up and to the right of the centre.
                    double cx = w / 2, cy = pad + (h - pad) / 2;
                    double r = Math.Min(w, h - pad) * 0.38;
                    for (int i = 1; i <= 3; i++)
                    {
                        var ring = new Ellipse { Width = r * 2 * i / 3, Height = r * 2 * i / 3,
                            Stroke = new SolidColorBrush(Color.FromRgb(34, 48, 63)), StrokeThickness = 1 };
                        Canvas.SetLeft(ring, cx - r * i / 3); Canvas.SetTop(ring, cy - r * i / 3);
                        c.Children.Add(ring);
                    }
                    for (int i = 0; i < 8; i++)
                    {
                        double rt = 0.4 + i * 0.18;
                        var tr = new Ellipse { Width = 4, Height = 4,
                            Fill = new SolidColorBrush(ColAccent), Opacity = 0.1 + i * 0.06 };
                        Canvas.SetLeft(tr, cx + Math.Cos(rt) * r * 0.55 - 2);
                        Canvas.SetTop(tr, cy - Math.Sin(rt) * r * 0.55 - 2);
                        c.Children.Add(tr);
                    }
                    var gdot = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(ColGood) };
                    Canvas.SetLeft(gdot, cx + r * 0.5 - 5); Canvas.SetTop(gdot, cy - r * 0.35 - 5);
                    c.Children.Add(gdot);
                    AddText("1.42g", w - 52, pad + 2, 12, ColGood, true);
                    break;
                }
                case WidgetType.Spotter:
                {
                    // The left strip is lit in ColWarn with black text, the right strip is left
                    // empty, and HOLD is centred between them.
                    double stripH = h - pad - 12, stripW = w * 0.28;
                    AddRect(10, pad + 4, stripW, stripH, ColWarn, 0.9, 2);
                    AddRect(w - 10 - stripW, pad + 4, stripW, stripH, ColSlot, 1, 2);
                    double fs = Math.Clamp(stripH * 0.28, 8, 16);
                    AddText("CAR", 10 + stripW * 0.22, pad + stripH * 0.2, fs, Colors.Black, true);
                    AddText("LEFT", 10 + stripW * 0.16, pad + stripH * 0.5, fs, Colors.Black, true);
                    AddCentered("HOLD", pad + stripH * 0.35, Math.Clamp(stripH * 0.32, 9, 18), ColWarn, true);
                    break;
                }
                case WidgetType.Radar:
                {
                    // Six faint horizontal lines at ±r/7, ±2r/7 and ±3r/7 around the centre, with
                    // three car blocks; r here is the full height below pad, not a radius.
                    double cx = w / 2, cy = pad + (h - pad) / 2;
                    double r = h - pad - 8;
                    for (int i = 1; i <= 3; i++)
                        foreach (double sgn in new[] { -1.0, 1.0 })
                        {
                            var bar = new Rectangle { Width = w - 20, Height = 1,
                                Fill = new SolidColorBrush(Color.FromRgb(34, 48, 63)) };
                            Canvas.SetLeft(bar, 10); Canvas.SetTop(bar, cy + sgn * r * i / 7);
                            c.Children.Add(bar);
                        }
                    double dotS = Math.Clamp(w * 0.12, 8, 18);
                    double dotDist = Math.Clamp(r * 0.12, 12, 26);
                    AddRect(cx - dotS / 2, cy - dotDist / 2, dotS, dotDist, ColAccent, 1, 2);
                    AddRect(cx - dotS / 2, cy - dotDist / 2 - r * 0.28, dotS, dotDist, ColText, 0.9, 2);
                    AddRect(cx - dotS * 1.9, cy - dotDist * 0.2, dotS, dotDist, ColWarn, 0.9, 2);
                    break;
                }
                case WidgetType.Weather:
                {
                    // A ring at the upper right with a slanted needle line, and three text rows
                    // filling the rest; the middle row uses ColGood.
                    double ringR = Math.Min(w * 0.16, (h - pad) * 0.3);
                    double ringX = w - ringR - 16, ringY = pad + ringR + 8;
                    var ring = new Ellipse { Width = ringR * 2, Height = ringR * 2,
                        Stroke = new SolidColorBrush(Color.FromRgb(34, 48, 63)), StrokeThickness = 1.5 };
                    Canvas.SetLeft(ring, ringX - ringR); Canvas.SetTop(ring, ringY - ringR);
                    c.Children.Add(ring);
                    c.Children.Add(new Line { X1 = ringX - ringR * 0.4, Y1 = ringY + ringR * 0.5, X2 = ringX + ringR * 0.5, Y2 = ringY - ringR * 0.6,
                        Stroke = new SolidColorBrush(ColAccent), StrokeThickness = 2.5 });
                    var rows = new[]
                    {
                        "Skies  Partly",
                        "Track  Dry",
                        "Air\\Trk  21°/31°",
                    };
                    double rowH = (h - pad - 6) / rows.Length;
                    for (int i = 0; i < rows.Length; i++)
                        AddText(rows[i], 10, pad + i * rowH + rowH * 0.2, Math.Clamp(rowH * 0.4, 7, 12),
                            i == 1 ? ColGood : ColDim, false);
                    break;
                }
                case WidgetType.PitService:
                {
                    // A 2×2 grid of cells for the four wheels, with the first two drawn as
                    // selected; the fuel and repair text starts to the right of the second column.
                    double cellW = (w - 30) * 0.28;
                    double cellH = (h - pad - 14) / 2.4;
                    for (int i = 0; i < 4; i++)
                    {
                        bool on = i < 2;
                        double x = 10 + (i % 2) * (cellW + 6);
                        double y = pad + 4 + (i / 2) * (cellH + 6);
                        AddRect(x, y, cellW, cellH, on ? ColGood : ColSlot, on ? 0.85 : 1, 2);
                        AddText(new[] { "LF", "RF", "LR", "RR" }[i], x + 4, y + 2,
                            Math.Clamp(cellH * 0.4, 7, 11), on ? Colors.Black : ColDim, true);
                    }
                    double rightX = 10 + 2 * (cellW + 6) + 8;
                    AddText("Fuel  +20 L", rightX, pad + 6, Math.Clamp((h - pad) * 0.14, 7, 12), ColAccent, true);
                    AddText("Fast rep  1", rightX, pad + (h - pad) * 0.32, Math.Clamp((h - pad) * 0.13, 7, 11), ColDim, false);
                    AddText("BIAS 54.2%", rightX, pad + (h - pad) * 0.58, Math.Clamp((h - pad) * 0.13, 7, 11), ColText, false);
                    break;
                }
                // Two pills across the top, a dark media box with a centred triangle, and six
                // transport buttons along the bottom; the box height has a floor of 10 px.
                case WidgetType.Media:
                {
                    // Recording + screenshot pills across the top
                    AddRect(10, pad + 4, w * 0.2, 18, ColSlot, 1, 2);
                    AddText("● REC", 14, pad + 6, Math.Clamp(h * 0.055, 7, 11), ColBad, true);
                    AddRect(14 + w * 0.2, pad + 4, w * 0.16, 18, ColSlot, 1, 2);
                    AddText("SHOT", 18 + w * 0.2, pad + 6, Math.Clamp(h * 0.055, 7, 11), ColAccent, true);
                    // Media box with play glyph
                    double by = pad + 28, bh = h - pad - 58;
                    AddRect(10, by, w - 20, Math.Max(10, bh), Color.FromRgb(5, 8, 12), 1, 2);
                    var tri = new Polygon();
                    tri.Points = new PointCollection
                    {
                        new Point(w / 2 - 6, by + bh / 2 - 8),
                        new Point(w / 2 - 6, by + bh / 2 + 8),
                        new Point(w / 2 + 8, by + bh / 2),
                    };
                    tri.Fill = new SolidColorBrush(ColDim);
                    c.Children.Add(tri);
                    // Transport row
                    for (int i = 0; i < 6; i++)
                        AddRect(10 + i * (w - 20) / 6, h - 24, (w - 20) / 6 - 4, 14, ColSlot, 1, 2);
                    break;
                }
                case WidgetType.TrackMap:
                {
                    // The outline is 48 points on an ellipse squashed to 80% height, its radius
                    // varied by 22% with three lobes per lap. The car dots reuse the same radius
                    // formula at their own angles, so they sit on the line; the first car is
                    // larger and drawn in the accent colour.
                    var cx = w / 2.0;
                    var cy = pad + (h - pad) / 2.0;
                    var rr = Math.Min(w, h - pad) * 0.36;
                    // Closed-loop track outline: a wobbled ellipse
                    var blob = new Polygon();
                    blob.Stroke = new SolidColorBrush(ColSlot);
                    blob.StrokeThickness = Math.Max(4, rr * 0.16);
                    // Polygon joins the last point back to the first, so the track closes the loop.
                    blob.Points = new PointCollection(System.Linq.Enumerable.Range(0, 48).Select(i =>
                    {
                        var t = i / 48.0 * Math.PI * 2;
                        var rad = rr * (1 + 0.22 * Math.Sin(3 * t + 0.7));
                        return new Point(cx + Math.Cos(t) * rad, cy + Math.Sin(t) * rad * 0.8);
                    }));
                    c.Children.Add(blob);
                    // Cars as dots; the first one is the player
                    var cars = new[] { 0.30, 1.80, 3.40, 4.90 };
                    for (int i = 0; i < cars.Length; i++)
                    {
                        double theta = cars[i];
                        var rad = rr * (1 + 0.22 * Math.Sin(3 * theta + 0.7));
                        var col = i == 0 ? ColAccent : i == 1 ? ColGood : ColText;
                        var dot = new Ellipse { Width = i == 0 ? 10 : 7, Height = i == 0 ? 10 : 7, Fill = new SolidColorBrush(col) };
                        Canvas.SetLeft(dot, cx + Math.Cos(theta) * rad - dot.Width / 2);
                        Canvas.SetTop(dot, cy + Math.Sin(theta) * rad * 0.8 - dot.Height / 2);
                        c.Children.Add(dot);
                    }
                    break;
                }
                case WidgetType.TrackBarHorizontal:
                case WidgetType.TrackBarVertical:
                {
                    // Bar thickness is half the cross-axis size, capped at 30 px, and centred
                    // across that axis. Markers are placed along the long axis by fraction,
                    // counted from the bottom when vertical.
                    bool vertical = widget.Type == WidgetType.TrackBarVertical;
                    double inset = 8;
                    double innerX = inset, innerY = pad + 4;
                    double cw = w - inset * 2, ch = h - pad - 12;
                    // nothing to draw in a sliver
                    if (cw <= 8 || ch <= 8) break;
                    double barT = Math.Min(vertical ? cw * 0.5 : ch * 0.5, 30);
                    double barX = vertical ? innerX + (cw - barT) / 2 : innerX;
                    double barY = vertical ? innerY : innerY + (ch - barT) / 2;
                    double barW = vertical ? barT : cw;
                    double barH = vertical ? ch : barT;
                    // Track background
                    AddRect(barX, barY, barW, barH, ColSlot, 1, 3);
                    // Car markers with colour coding
                    (double frac, Color col, double dot)[] markers = {
                        (0.18, ColText, 3), (0.42, ColText, 3), (0.63, ColAccent, 5), (0.85, ColDim, 3)
                    };
                    foreach (var (frac, col, dot) in markers)
                    {
                        if (vertical)
                            AddRect(barX, barY + barH - barH * frac - dot, barW, dot * 2, col, 1, 2);
                        else
                            AddRect(barX + barW * frac - dot, barY, dot * 2, barH, col, 1, 2);
                    }
                    break;
                }
                case WidgetType.GearRpm:
                {
                    // A single large digit, sized at 62% of the area below pad within 10–90 px.
                    AddCentered("3", pad + (h - pad) * 0.12, Math.Clamp((h - pad) * 0.62, 10, 90), Color.FromRgb(255, 138, 58), true);
                    break;
                }
                case WidgetType.SteeringWheel:
                {
                    // A rim ring, a horizontal spoke across it, a vertical spoke downward, a hub
                    // and a top marker; 18 px at the bottom are kept for the angle readout.
                    double rim = Math.Min(w, h - pad - 18) * 0.38;
                    double hubCx = w / 2, hubCy = pad + (h - pad - 18) / 2;
                    var ring = new Ellipse { Width = rim * 2, Height = rim * 2,
                        Stroke = new SolidColorBrush(ColSlot), StrokeThickness = Math.Max(3, rim * 0.17) };
                    Canvas.SetLeft(ring, hubCx - rim); Canvas.SetTop(ring, hubCy - rim);
                    c.Children.Add(ring);
                    c.Children.Add(new Line { X1 = hubCx - rim, Y1 = hubCy, X2 = hubCx + rim, Y2 = hubCy,
                        Stroke = new SolidColorBrush(ColSlot), StrokeThickness = 3 });
                    c.Children.Add(new Line { X1 = hubCx, Y1 = hubCy, X2 = hubCx, Y2 = hubCy + rim,
                        Stroke = new SolidColorBrush(ColSlot), StrokeThickness = 3 });
                    var hub = new Ellipse { Width = rim * 0.5, Height = rim * 0.5,
                        Fill = new SolidColorBrush(ColSlot), Stroke = new SolidColorBrush(ColSteer), StrokeThickness = 1.5 };
                    Canvas.SetLeft(hub, hubCx - rim * 0.25); Canvas.SetTop(hub, hubCy - rim * 0.25);
                    c.Children.Add(hub);
                    AddRect(hubCx - 2, hubCy - rim - 3, 4, 7, ColBad, 1, 2);
                    AddCentered("0°", h - 16, 10, ColText, true);
                    break;
                }
                case WidgetType.KneeboardPose:
                {
                    // Eight slider rows from the top, stopping before they would reach the bottom
                    // 14 px kept for the Recenter pill. Knob positions come from (i * 37 % 10),
                    // which spreads them between 25% and 70% of the track.
                    AddText("KNEEBOARD POSITION", 8, pad + 4, 9, ColAccent, true);
                    var fields = new[] { "L/R", "Eye", "Fwd", "Pitch", "Yaw", "Roll", "W", "H" };
                    double rowH = Math.Max(10, (h - pad - 40) / fields.Length);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        double y = pad + 20 + i * rowH;
                        if (y + 6 > h - 14) break;
                        AddText(fields[i], 8, y - 1, 8, ColDim, false);
                        // Slider track + knob.
                        AddRect(44, y + 2, w - 60, 3, ColSlot, 1, 2);
                        AddRect(44 + (w - 60) * (0.25 + 0.5 * (i * 37 % 10) / 10.0) - 3, y - 1, 6, 9, ColAccent, 1, 3);
                    }
                    // Recenter pill
                    AddRect(8, h - 14, 44, 9, ColSlot, 1, 3);
                    AddText("Recenter", 10, h - 14, 6, ColText, false);
                    break;
                }
                case WidgetType.DriverChat:
                {
                    // Chat lines alternate colours and stop above the bottom 30 px; a room box
                    // sits on the right, and an input row with a send button runs along the
                    // bottom.
                    AddText("DRIVER CHAT", 8, pad + 4, 9, ColAccent, true);
                    // Conversation tail
                    var lines = new[] { "host: see you at T1", "you: copy, box lap 12", "host: ok" };
                    for (int i = 0; i < lines.Length; i++)
                    {
                        double y = pad + 20 + i * 13;
                        if (y + 10 > h - 30) break;
                        AddText(lines[i], 8, y, 8, i % 2 == 0 ? ColText : ColSteer, false);
                    }
                    // Voice room box
                    AddRect(w - 70, pad + 20, 62, h - pad - 50, ColSlot, 1, 3);
                    AddText("in room", w - 66, pad + 22, 7, ColDim, false);
                    // Type box + send
                    AddRect(8, h - 26, w - 60, 12, ColSlot, 1, 3);
                    AddText("type... Enter sends", 12, h - 25, 7, ColDim, false);
                    AddRect(w - 48, h - 26, 40, 12, ColAccent, 1, 3);
                    AddText("Send", w - 40, h - 25, 7, ColText, false);
                    break;
                }
                case WidgetType.ClockAnalog:
                case WidgetType.StopwatchAnalog:
                {
                    // The face radius is half the smaller free dimension, with a minimum of 8; the
                    // stopwatch reserves 26 px below for its readout instead of 8. Ticks step by
                    // π/6 (30°), with x from sin and y from −cos, so angle 0 points to 12 o'clock
                    // and angles grow clockwise.
                    bool stopwatch = widget.Type == WidgetType.StopwatchAnalog;
                    double cr = Math.Max(8, Math.Min(w / 2 - 10, (h - pad - (stopwatch ? 26 : 8)) / 2));
                    double cxF = w / 2, cyF = pad + 4 + cr;
                    var rim = new Ellipse { Width = cr * 2, Height = cr * 2,
                        Stroke = new SolidColorBrush(Color.FromRgb(34, 48, 63)), StrokeThickness = 2,
                        Fill = new SolidColorBrush(ColSlot) };
                    Canvas.SetLeft(rim, cxF - cr); Canvas.SetTop(rim, cyF - cr);
                    c.Children.Add(rim);
                    // 12 ticks
                    for (int k = 0; k < 12; k++)
                    {
                        double tickAngle = k * Math.PI / 6;
                        var tick = new Line { X1 = cxF + Math.Sin(tickAngle) * cr * 0.86, Y1 = cyF - Math.Cos(tickAngle) * cr * 0.86,
                            X2 = cxF + Math.Sin(tickAngle) * cr * 0.96, Y2 = cyF - Math.Cos(tickAngle) * cr * 0.96,
                            Stroke = new SolidColorBrush(ColText), StrokeThickness = 1.5 };
                        c.Children.Add(tick);
                    }
                    // Hands: clock = hour/minute, stopwatch = elapsed chrono
                    if (stopwatch)
                    {
                        // The stopwatch hand starts slightly below the centre and points at 2.1
                        // rad, about 120°, near the four o'clock position.
                        var s = new Line { X1 = cxF, Y1 = cyF + cr * 0.15, X2 = cxF + Math.Sin(2.1) * cr * 0.88, Y2 = cyF - Math.Cos(2.1) * cr * 0.88,
                            Stroke = new SolidColorBrush(ColBad), StrokeThickness = 1.5 };
                        c.Children.Add(s);
                        AddCentered("0:17.34", cyF + cr + 2, Math.Clamp(cr * 0.28, 8, 14), ColText, true);
                    }
                    else
                    {
                        // Clock hands at fixed angles of 1.9, 0.5 and 4.2 rad from 12 o'clock,
                        // with the hour hand shortest and thickest.
                        var hour = new Line { X1 = cxF, Y1 = cyF, X2 = cxF + Math.Sin(1.9) * cr * 0.5, Y2 = cyF - Math.Cos(1.9) * cr * 0.5,
                            Stroke = new SolidColorBrush(ColText), StrokeThickness = 3 };
                        var min = new Line { X1 = cxF, Y1 = cyF, X2 = cxF + Math.Sin(0.5) * cr * 0.75, Y2 = cyF - Math.Cos(0.5) * cr * 0.75,
                            Stroke = new SolidColorBrush(ColText), StrokeThickness = 2 };
                        var sec = new Line { X1 = cxF, Y1 = cyF, X2 = cxF + Math.Sin(4.2) * cr * 0.85, Y2 = cyF - Math.Cos(4.2) * cr * 0.85,
                            Stroke = new SolidColorBrush(ColBad), StrokeThickness = 1 };
                        c.Children.Add(hour); c.Children.Add(min); c.Children.Add(sec);
                    }
                    var knob = new Ellipse { Width = 5, Height = 5, Fill = new SolidColorBrush(ColAccent) };
                    Canvas.SetLeft(knob, cxF - 2.5); Canvas.SetTop(knob, cyF - 2.5);
                    c.Children.Add(knob);
                    break;
                }
                case WidgetType.FloDee:
                {
                    // A header, a toggle bar and a two-column grid of action buttons; rows stop
                    // before they would cross the bottom 4 px.
                    AddText("FLODEE", 8, pad + 4, 9, ColAccent, true);
                    AddRect(8, pad + 18, w - 16, 16, ColSlot, 1, 4);
                    AddCentered("◉  Open / Close FloDee", pad + 20, 8, ColSteer, true);
                    string[] actions =
                    {
                        "Command Palette", "Capture Region", "Record Video",
                        "Voice to Text", "Snippets", "Ruler",
                    };
                    double bw = (w - 16 - 4) / 2, bh = 12;
                    for (int k = 0; k < actions.Length; k++)
                    {
                        double bx = 8 + (k % 2) * (bw + 4), by = pad + 40 + (k / 2) * (bh + 4);
                        if (by + bh > h - 4) break;
                        AddRect(bx, by, bw, bh, ColSlot, 1, 3);
                        AddText(actions[k], bx + 4, by, 7, ColText, false);
                    }
                    break;
                }
                case WidgetType.NowPlaying:
                {
                    AddText("NOW PLAYING", 8, pad + 4, 9, ColAccent, true);
                    AddText("Artist - Song  (Spotify)", 10, pad + 18, 9, ColText, true);
                    // Four equal buttons across the bottom, with height 30% of h within 10–22 px.
                    // Each glyph is centred on its own button by passing that button's width and
                    // left to AddCentered, and the second glyph uses ColGood.
                    double rh = Math.Clamp(h * 0.3, 10, 22);
                    double gy = h - rh - 6;
                    double bw = (w - 16 - 12) / 4;
                    string[] bts = { "⏮", "⏯", "⏭", "⏹" };
                    for (int k = 0; k < 4; k++)
                    {
                        AddRect(8 + k * (bw + 4), gy, bw, rh, ColSlot, 1, 3);
                        AddCentered(bts[k], gy + 1, Math.Clamp(rh * 0.55, 7, 12), k == 1 ? ColGood : ColText, true, bw, 8 + k * (bw + 4));
                    }
                    break;
                }
                case WidgetType.Notes:
                {
                    // Text lines at 12 px spacing inside a translucent box, stopping before the
                    // bottom 8 px.
                    AddText("NOTES · SPA", 8, pad + 4, 9, ColDim, true);
                    AddRect(8, pad + 20, w - 16, h - pad - 28, ColSlot, 0.6, 3);
                    var lines = new[] { "T1: brake at 100 board, 3rd", "Eau Rouge flat in the dry", "fuel: 2.9 L/lap" };
                    for (int k = 0; k < lines.Length; k++)
                    {
                        double y = pad + 26 + k * 12;
                        if (y + 10 > h - 8) break;
                        AddText(lines[k], 14, y, 8, ColText, false);
                    }
                    break;
                }
                case WidgetType.GForceLongBar:
                case WidgetType.GForceLatBar:
                {
                    // Auto orientation picks horizontal when the width exceeds 1.25 × the height:
                    // 280×100 is horizontal, while 140×120 is vertical because 140 < 150.
                    // Horizontal fills to the right of the centre line; vertical fills a band
                    // above it.
                    bool lat = widget.Type == WidgetType.GForceLatBar;
                    AddText(lat ? "LATERAL G" : "LONG G", 8, pad + 2, 9, ColAccent, true);
                    bool horiz = widget.Orientation == WidgetOrientation.Horizontal
                              || (widget.Orientation == WidgetOrientation.Auto && w > h * 1.25);
                    double bx = 10, by = pad + 16, bw = w - 20, bh = h - pad - 26;
                    if (bw > 4 && bh > 4)
                    {
                        AddRect(bx, by, bw, bh, ColSlot, 1, 4);
                        if (horiz)
                        {
                            AddRect(bx + bw / 2 - 0.5, by, 1, bh, ColDim, 1, 2);
                            AddRect(bx + bw / 2, by, bw * 0.3, bh, lat ? ColAccent : ColGood, 1, 3);
                        }
                        else
                        {
                            AddRect(bx, by + bh / 2 - 0.5, bw, 1, ColDim, 1, 2);
                            AddRect(bx, by + bh * 0.2, bw, bh * 0.3, lat ? ColAccent : ColGood, 1, 3);
                        }
                    }
                    AddText("+1.24 g", 12, h - 13, 8, ColText, false);
                    break;
                }
                case WidgetType.SteerGForceBar:
                case WidgetType.SteeringBar:
                {
                    // SteerGForceBar draws two bars and SteeringBar one. The bars split the space
                    // with 4 px gaps, so bh 60 with two bars gives (60 − 4) / 2 = 28 px each.
                    // Fills grow from the centre line to the left or upward.
                    int bars = widget.Type == WidgetType.SteerGForceBar ? 2 : 1;
                    AddText(bars == 2 ? "STEERING vs G" : "STEERING", 8, pad + 2, 9, ColAccent, true);
                    bool horiz = widget.Orientation == WidgetOrientation.Horizontal
                              || (widget.Orientation == WidgetOrientation.Auto && w > h * 1.25);
                    double bx = 10, by = pad + 16, bw = w - 20, bh = h - pad - 26;
                    if (bw > 6 && bh > 6)
                    {
                        for (int i = 0; i < bars; i++)
                        {
                            bool steer = i == 0;
                            double frac = steer ? 0.34 : 0.24;
                            Color col = steer ? ColAccent : ColGood;
                            if (horiz)
                            {
                                double h2 = (bh - 4 * (bars - 1)) / bars;
                                double yy = by + i * (h2 + 4);
                                AddRect(bx, yy, bw, h2, ColSlot, 1, 3);
                                AddRect(bx + bw / 2 - bw * frac, yy, bw * frac, h2, col, 1, 3);
                                AddRect(bx + bw / 2 - 0.5, yy, 1, h2, ColDim, 1, 2);
                            }
                            else
                            {
                                double w2 = (bw - 4 * (bars - 1)) / bars;
                                double xx = bx + i * (w2 + 4);
                                AddRect(xx, by, w2, bh, ColSlot, 1, 3);
                                AddRect(xx, by + bh / 2 - bh * frac, w2, bh * frac, col, 1, 3);
                                AddRect(xx, by + bh / 2 - 0.5, w2, 1, ColDim, 1, 2);
                            }
                        }
                    }
                    break;
                }
                case WidgetType.BrakeGForceBar:
                case WidgetType.ThrottleGForceBar:
                {
                    // Two gauges, stacked or side by side, with fixed fills of 82% and 55%; the
                    // vertical ones fill from the bottom up.
                    bool throttle = widget.Type == WidgetType.ThrottleGForceBar;
                    AddText(throttle ? "THROTTLE vs G" : "BRAKE vs G", 8, pad + 2, 9, ColAccent, true);
                    bool horiz = widget.Orientation == WidgetOrientation.Horizontal
                              || (widget.Orientation == WidgetOrientation.Auto && w > h * 1.25);
                    double bx = 10, by = pad + 16, bw = w - 20, bh = h - pad - 26;
                    if (bw > 6 && bh > 6)
                    {
                        if (horiz)
                        {
                            double gH = (bh - 4) / 2;
                            AddRect(bx, by, bw, gH, ColSlot, 1, 3);
                            AddRect(bx, by, bw * 0.82, gH, ColBad, 1, 3);
                            AddRect(bx, by + gH + 4, bw, gH, ColSlot, 1, 3);
                            AddRect(bx, by + gH + 4, bw * 0.55, gH, ColWarn, 1, 3);
                        }
                        else
                        {
                            double gW = (bw - 4) / 2;
                            AddRect(bx, by, gW, bh, ColSlot, 1, 3);
                            AddRect(bx, by + bh * 0.18, gW, bh * 0.82, ColBad, 1, 3);
                            AddRect(bx + gW + 4, by, gW, bh, ColSlot, 1, 3);
                            AddRect(bx + gW + 4, by + bh * 0.45, gW, bh * 0.55, ColWarn, 1, 3);
                        }
                    }
                    AddText(throttle ? "SPINNING" : "LOCKING", 10, h - 13, 8, ColBad, true);
                    break;
                }
                case WidgetType.Passthrough:
                {
                    // A translucent accent area with two lines of hint text over it.
                    AddText("PASSTHROUGH PORTAL", 8, pad + 2, 9, ColAccent, true);
                    AddRect(10, pad + 18, w - 20, h - pad - 26, ColAccent, 0.12, 6);
                    AddText("headset cameras show through here", 14, pad + 24, 8, ColText, false);
                    AddText("right-click → Draw mask for any shape", 14, pad + 36, 7, ColDim, false);
                    break;
                }
                case WidgetType.PitPlanner:
                {
                    // A warning banner and up to six text lines at 13 px spacing, stopping before
                    // the bottom 4 px.
                    AddText("PIT STOP PLANNER", 8, pad + 2, 9, ColAccent, true);
                    AddRect(8, pad + 16, w - 16, 18, ColWarn, 0.25, 4);
                    AddText("PIT WINDOW OPEN · 3 laps left", 12, pad + 19, 9, ColWarn, true);
                    string[] lines = {
                        "Fuel now  18.4 L", "Use / lap  2.91 L", "Laps in tank  6.3",
                        "Laps to go  14", "Add at stop  26.5 L", "Worst tyre  71% left",
                    };
                    for (int i = 0; i < lines.Length; i++)
                    {
                        var yy = pad + 40 + i * 13;
                        if (yy + 11 > h - 4) break;
                        AddText(lines[i], 12, yy, 8, ColText, false);
                    }
                    break;
                }
                case WidgetType.VrPerf:
                {
                    AddText("VR PERFORMANCE", 8, pad + 4, 9, ColAccent, true);
                    // The frame-rate digits scale with h within 12–30 px. The two load bars start
                    // at x 70 and are skipped when they would be less than 10 px wide.
                    var fpsFontSize = Math.Clamp(h * 0.22, 12, 30);
                    AddText("90", 10, pad + 16, fpsFontSize, ColGood, true);
                    AddText("fps of 90 Hz", 10 + fpsFontSize * 1.4, pad + 24, 8, ColDim, false);
                    string[] names = { "App GPU", "Compositor" };
                    var fracs = new[] { 0.7, 0.15 };
                    for (int i = 0; i < 2; i++)
                    {
                        var yy = pad + 24 + fpsFontSize + 8 + i * 16;
                        if (yy + 12 > h - 4) break;
                        AddText(names[i], 10, yy, 7, ColDim, false);
                        var bx = 70; var bw = w - bx - 12;
                        if (bw > 10)
                        {
                            AddRect(bx, yy + 2, bw, 8, ColSlot, 1, 2);
                            AddRect(bx, yy + 2, bw * fracs[i], 8, i == 0 ? ColGood : ColAccent, 1, 2);
                        }
                    }
                    break;
                }
                case WidgetType.AudioMixer:
                {
                    AddText("AUDIO", 8, pad + 4, 9, ColAccent, true);
                    // Rows: output devices, mic, apps.
                    var rows = new[] { "● Headphones (Quest)", "Speakers", "Mic: Headset", "iRacing", "Discord" };
                    var fills = new[] { 0.8, 0.5, 0.7, 1.0, 0.35 };
                    var rowH = Math.Max(10, (h - pad - 24) / rows.Length);
                    for (int i = 0; i < rows.Length; i++)
                    {
                        var y = pad + 20 + i * rowH;
                        if (y + rowH > h - 4) break;
                        // Name on the left
                        AddRect(8, y + 1, w * 0.42, rowH - 3, ColSlot, i == 0 ? 1 : 0.55, 3);
                        AddText(rows[i], 11, y + 1, Math.Clamp(rowH * 0.5, 6, 9), i == 0 ? ColAccent : ColText, false);
                        // Volume bar on the right
                        var bx = 8 + w * 0.42 + 6; var bw = w - bx - 34;
                        if (bw > 10)
                        {
                            AddRect(bx, y + rowH * 0.3, bw, rowH * 0.4, ColSlot, 1, 2);
                            AddRect(bx, y + rowH * 0.3, bw * fills[i], rowH * 0.4, i == 2 ? ColGood : ColAccent, 1, 2);
                            AddRect(w - 26, y + 2, 18, rowH - 4, ColSlot, 1, 3);
                        }
                    }
                    break;
                }
                case WidgetType.Webcam:
                {
                    AddText("WEBCAM", 8, pad + 4, 9, ColAccent, true);
                    // The feed area and its inner block are drawn only when both sides exceed 10
                    // px; the caption is drawn in every case.
                    var camX = 8; var camY = pad + 20; var camW = w - 16; var camH = h - pad - 28;
                    if (camW > 10 && camH > 10)
                    {
                        // Stand-in for the live feed area.
                        AddRect(camX, camY, camW, camH, ColSlot, 1, 3);
                        AddRect(camX + camW * 0.35, camY + camH * 0.25, camW * 0.3, camH * 0.5,
                           Color.FromRgb(34, 48, 63), 1, 3);
                    }
                    AddCentered("rear view · motion alert", h - 14, 7, ColDim, false);
                    break;
                }
                case WidgetType.WindowPortal:
                {
                    // Shows the chosen window title when PortalWindow has text, cut to 28
                    // characters plus an ellipsis, so a 40-character title shows its first 28. The
                    // caption below switches on the same test.
                    var title = string.IsNullOrWhiteSpace(widget.PortalWindow)
                        ? "WINDOW PORTAL" : widget.PortalWindow;
                    AddText(title.Length > 28 ? title.Substring(0, 28) + "…" : title, 8, pad + 4, 9, ColAccent, true);
                    var px0 = 8; var py0 = pad + 20; var pw0 = w - 16; var ph0 = h - pad - 28;
                    if (pw0 > 10 && ph0 > 10)
                    {
                        // Window frame + fake app content
                        AddRect(px0, py0, pw0, ph0, ColSlot, 1, 3);
                        AddRect(px0, py0, pw0, Math.Min(10, ph0), Color.FromRgb(34, 48, 63), 1, 3);
                        for (int i = 0; i < 4; i++)
                        {
                            // Up to four content lines, spaced at least 9 px apart, each 15% of
                            // the width shorter than the one before, stopping at the frame's
                            // bottom.
                            var yy = py0 + 16 + i * Math.Max(9, ph0 * 0.18);
                            if (yy + 4 > py0 + ph0) break;
                            AddRect(px0 + 8, yy, pw0 * (0.9 - i * 0.15), 4, ColDim, 0.6, 2);
                        }
                    }
                    AddCentered(string.IsNullOrWhiteSpace(widget.PortalWindow)
                        ? "right-click → Pick window" : "live desktop window", h - 14, 7, ColDim, false);
                    break;
                }
                case WidgetType.StopwatchDigital:
                {
                    // The time's font size is clamp(h × 0.2, 10, 26), and the three text lines
                    // below are offset by that same size so they move with it; three equal buttons
                    // share the bottom row.
                    AddText("1:23.45", 10, pad + 4, Math.Clamp(h * 0.2, 10, 26), ColGood, true);
                    AddText("LAP 3", 10, pad + 8 + Math.Clamp(h * 0.2, 10, 26), 8, ColAccent, true);
                    AddText("L2  0:41.20", 10, pad + 22 + Math.Clamp(h * 0.2, 10, 26), 8, ColText, false);
                    AddText("L1  0:42.25", 10, pad + 33 + Math.Clamp(h * 0.2, 10, 26), 8, ColText, false);
                    var bh = Math.Clamp(h * 0.16, 10, 18); var by = h - bh - 6; var bw = (w - 20 - 8) / 3;
                    var names = new[] { "STOP", "LAP", "RESET" };
                    var cols = new[] { ColBad, ColAccent, ColWarn };
                    for (int i = 0; i < 3; i++)
                    {
                        var x = 10 + i * (bw + 4);
                        AddRect(x, by, bw, bh, ColSlot, 1, 3);
                        AddCentered(names[i], by + 1, Math.Clamp(bh * 0.5, 6, 9), cols[i], true, bw, x);
                    }
                    break;
                }
                case WidgetType.SpotterLeft:
                case WidgetType.SpotterRight:
                case WidgetType.SpotterStatus:
                {
                    // SpotterStatus shows a ColGood CLEAR block, and the side variants a ColWarn
                    // block with an arrow label; nothing is drawn when the block would be 8 px or
                    // less on either side.
                    bool status = widget.Type == WidgetType.SpotterStatus;
                    Color col = status ? ColGood : ColWarn;
                    string label = status ? "CLEAR" : widget.Type == WidgetType.SpotterLeft ? "◀ LEFT" : "RIGHT ▶";
                    var bx = 6; var by = pad + 2; var bw = w - 12; var bh = h - pad - 8;
                    if (bw > 8 && bh > 8)
                    {
                        AddRect(bx, by, bw, bh, col, 0.9, 2);
                        AddCentered(label, by + bh / 2 - 7, Math.Clamp(bh * 0.4, 8, 16), Colors.Black, true, bw, bx);
                    }
                    break;
                }
                case WidgetType.Clutch:
                case WidgetType.Brake:
                case WidgetType.Throttle:
                {
                    // A single pedal bar: horizontal fills from the left, vertical from the
                    // bottom. The percentage comes from the fixed amount, so 0.15 gives 15%; it
                    // sits mid-bar when horizontal and near the top when vertical.
                    bool horiz = widget.Orientation == WidgetOrientation.Horizontal
                              || (widget.Orientation == WidgetOrientation.Auto && w > h * 1.25);
                    var col = widget.Type == WidgetType.Clutch ? ColAccent
                            : widget.Type == WidgetType.Brake ? ColBad : ColGood;
                    var amt = widget.Type == WidgetType.Clutch ? 0.15
                            : widget.Type == WidgetType.Brake ? 0.4 : 0.75;
                    var bx = 8; var by = pad + 4; var bw = w - 16; var bh = h - pad - 12;
                    if (bw > 8 && bh > 8)
                    {
                        AddRect(bx, by, bw, bh, ColSlot, 1, 2);
                        if (horiz)
                            AddRect(bx, by, bw * amt, bh, col, 1, 2);
                        else
                            AddRect(bx, by + bh * (1 - amt), bw, bh * amt, col, 1, 2);
                        AddCentered($"{(int)(amt * 100)}%", by + (horiz ? bh / 2 - 7 : 4), 11, ColText, true, bw, bx);
                    }
                    break;
                }
                // Unknown type: show its name so widgets added later are read as what they are.
                default:
                    AddText(widget.Type.ToString(), 10, pad + 6, 12, ColText);
                    break;
            }
        }

        /// <summary>
        /// Builds an open arc stroke from a0deg to a1deg around (cx, cy). The large-arc flag is set
        /// when the span exceeds 180°: 135→405 (270°) takes the long way round, while 372.6→405
        /// (32.4°) takes the short one. ArcSegment needs this flag to choose between the two arcs
        /// that join the same endpoints. Round caps soften the ends.
        /// </summary>
        private static System.Windows.Shapes.Path MakeArc(double cx, double cy, double radius,
            double a0deg, double a1deg, Color col, double thickness)
        {
            double a0 = a0deg * Math.PI / 180, a1 = a1deg * Math.PI / 180;
            var start = new Point(cx + radius * Math.Cos(a0), cy + radius * Math.Sin(a0));
            var end = new Point(cx + radius * Math.Cos(a1), cy + radius * Math.Sin(a1));
            // Screen y grows downward, so a clockwise sweep on screen is angles increasing
            var fig = new PathFigure { StartPoint = start, IsClosed = false };
            fig.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0,
                (a1deg - a0deg) > 180, SweepDirection.Clockwise, true));
            var geo = new PathGeometry();
            geo.Figures.Add(fig);
            return new System.Windows.Shapes.Path
            {
                Data = geo,
                Stroke = new SolidColorBrush(col),
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
        }

        /// <summary>
        /// Starts a selection and, for unlocked widgets, a move. With Ctrl held it tests each
        /// widget's unrotated rectangle against the click, front to back, and steps one past the
        /// current selection: under = [top, middle, bottom] with middle selected picks bottom, and
        /// bottom wraps to top. With one widget or none under the click, the clicked widget is
        /// used.
        /// </summary>
        private void OnWidgetSelected(Widget widget, MouseButtonEventArgs e)
        {
            // Ctrl+Click cycles through every widget whose area contains the click.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                var clickPos = e.GetPosition(LayoutCanvas);
                var under = new System.Collections.Generic.List<Widget>();
                for (int i = _currentLayout.Widgets.Count - 1; i >= 0; i--)
                {
                    var t = _currentLayout.Widgets[i];
                    if (clickPos.X >= t.X && clickPos.X <= t.X + t.Width
                        && clickPos.Y >= t.Y && clickPos.Y <= t.Y + t.Height)
                    {
                        under.Add(t);
                    }
                }
                if (under.Count > 1)
                {
                    // If the current selection isn't under the click, stepping starts from the
                    // clicked widget, so the first Ctrl+click lands on the widget below it.
                    int curIdx = _selectedWidget != null ? under.IndexOf(_selectedWidget) : -1;
                    if (curIdx < 0)
                        curIdx = under.IndexOf(widget);
                    widget = under[(curIdx + 1) % under.Count];
                }
            }
            // The snapshot is taken before the move begins, so one undo puts the widget back where
            // the drag started; a plain click without movement also leaves an entry.
            PushUndo();
            _dragStart = e.GetPosition(LayoutCanvas);
            SelectWidget(widget);
            if (!widget.Locked)
            {
                _isMoving = true;
                // Capture on the canvas keeps mouse moves arriving at OnCanvasMouseMove after the
                // pointer leaves the widget or the canvas. Marking the press handled stops it from
                // bubbling further up.
                Mouse.Capture(LayoutCanvas);
            }
            e.Handled = true;
        }

        // Corner/edge handle anchors follow the rotation (same model as the WPF
        // widget RenderTransform, which rotates about the widget center)
        private static (double X, double Y) RotatePt(Widget w, double px, double py)
        {
            // Rotates (px, py) about the widget centre by Rotation degrees; on a y-down screen,
            // positive angles turn clockwise, as RotateTransform does. Example: a 100×50 widget at
            // (0, 0) rotated 90° maps its top-right corner (100, 0) to (75, 75).
            if (Math.Abs(w.Rotation) < 0.01) return (px, py);
            double cx = w.X + w.Width / 2, cy = w.Y + w.Height / 2;
            double rr = w.Rotation * Math.PI / 180;
            double ux = px - cx, uy = py - cy;
            return (cx + ux * Math.Cos(rr) - uy * Math.Sin(rr),
                    cy + ux * Math.Sin(rr) + uy * Math.Cos(rr));
        }

        /// <summary>
        /// Makes widget the selection, cancels any resize flag and loads the widget's style values
        /// into the side controls. Setting those controls raises their change handlers, which
        /// either compare against the widget's own values or write back the value just read, so
        /// loading doesn't alter the widget.
        /// </summary>
        private void SelectWidget(Widget widget)
        {
            _selectedWidget = widget;
            _isResizing = false;

            OpacitySlider.Value = widget.Opacity;
            BgOpacitySlider.Value = widget.BackgroundOpacity;
            BorderlessCheckbox.IsChecked = widget.Borderless;
            ShadowCheckbox.IsChecked = widget.ShowShadow;
            RefreshCanvas();
        }

        // Mirror of the canvas contents, front (topmost) first, one row each.
        // Clicking a row selects the widget; the checkbox locks it (locked widgets pass
        // clicks straight through to whatever is underneath).
        private void RebuildWidgetList()
        {
            // Returns without work while the list control doesn't exist yet. Rows run from the end
            // of the list to the start, so the topmost widget comes first, and each row's Tag is
            // the Widget itself, which OnWidgetListSelected reads back. The finally block clears
            // _listSyncing even if building a row throws.
            if (WidgetListBox == null) return;
            _listSyncing = true;
            try
            {
                WidgetListBox.Items.Clear();
                for (int i = _currentLayout.Widgets.Count - 1; i >= 0; i--)
                {
                    var w = _currentLayout.Widgets[i];
                    var row = new DockPanel { LastChildFill = true };
                    var lockBox = new CheckBox
                    {
                        IsChecked = w.Locked,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0),
                        ToolTip = "Locked: the canvas ignores this widget, so clicks go straight "
                                + "through to whatever is underneath. It stays selectable from this list.",
                    };
                    // Locking pushes an undo entry and drops the selection if this widget was
                    // selected, since the canvas no longer reacts to it. The early return skips
                    // events where the widget already has the requested state, so no duplicate
                    // undo entries pile up.
                    lockBox.Checked += (_, __) =>
                    {
                        if (w.Locked) return;
                        PushUndo();
                        w.Locked = true;
                        if (ReferenceEquals(_selectedWidget, w)) _selectedWidget = null;
                        RefreshCanvas();
                    };
                    // Unlocking keeps the current selection; the widget becomes clickable again
                    // after the rebuild.
                    lockBox.Unchecked += (_, __) =>
                    {
                        if (!w.Locked) return;
                        PushUndo();
                        w.Locked = false;
                        RefreshCanvas();
                    };
                    DockPanel.SetDock(lockBox, Dock.Left);
                    row.Children.Add(lockBox);
                    var label = new TextBlock
                    {
                        Text = w.Label ?? w.Type.ToString(),
                        Foreground = new SolidColorBrush(w.Locked ? ColDim : ColText),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    row.Children.Add(label);
                    var item = new ListBoxItem
                    {
                        Content = row,
                        Tag = w,
                        Padding = new Thickness(4, 2, 4, 2),
                    };
                    // Marking the selected row raises SelectionChanged, which the _listSyncing
                    // flag stops from calling SelectWidget again.
                    if (ReferenceEquals(w, _selectedWidget))
                        item.IsSelected = true;
                    WidgetListBox.Items.Add(item);
                }
            }
            finally
            {
                _listSyncing = false;
            }
        }

        private void OnWidgetListSelected(object sender, SelectionChangedEventArgs e)
        {
            // Selecting a row selects the widget, including a locked one that can't be clicked on
            // the canvas; no move starts from the list.
            if (_listSyncing) return;
            if (WidgetListBox.SelectedItem is ListBoxItem item
                && item.Tag is Widget w)
            {
                SelectWidget(w);
            }
        }

        private void OnOverlayOpacityChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value sets the alpha byte of the canvas background, so 0.5 gives 127. The
            // layout is written only when it differs by more than 0.001, which stops
            // LoadLayoutNoUndo and OnUndo from causing an extra rebuild when they set the slider
            // to the layout's own value.
            OverlayOpacityLabel.Text = $"Background opacity: {e.NewValue * 100:0}%";
            // the canvas follows the slider even when a loaded layout already holds this value
            LayoutCanvas.Background = new SolidColorBrush(
                Color.FromArgb((byte)(e.NewValue * 255), 11, 14, 19));
            if (_currentLayout != null && Math.Abs(_currentLayout.OverlayOpacity - e.NewValue) > 0.001)
            {
                _currentLayout.OverlayOpacity = e.NewValue;
                RefreshCanvas();
            }
        }

        private void OnOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Applies to the selected widget only; with nothing selected, only the label changes.
            // The 0.001 tolerance skips the write and rebuild when SelectWidget sets the slider to
            // the widget's existing value.
            OpacityLabel.Text = $"Selected opacity: {e.NewValue * 100:0}%";
            if (_selectedWidget != null && Math.Abs(_selectedWidget.Opacity - e.NewValue) > 0.001)
            {
                _selectedWidget.Opacity = e.NewValue;
                RefreshCanvas();
            }
        }

        private void OnBgOpacityChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // May fire while the window is still loading, before the label exists.
            if (BgOpacityLabel != null)
                BgOpacityLabel.Text = $"Background only: {e.NewValue * 100:0}%";
            // Same pattern for the selected widget's background-only opacity, with the same 0.001
            // tolerance.
            if (_selectedWidget != null && Math.Abs(_selectedWidget.BackgroundOpacity - e.NewValue) > 0.001)
            {
                _selectedWidget.BackgroundOpacity = e.NewValue;
                RefreshCanvas();
            }
        }

        private void OnShadowChanged(object sender, RoutedEventArgs e)
        {
            // Also runs when SelectWidget sets the checkbox, writing back the value just read;
            // with no selection, only the checkbox changes.
            if (_selectedWidget != null)
            {
                _selectedWidget.ShowShadow = ShadowCheckbox.IsChecked == true;
                RefreshCanvas();
            }
        }

        private void OnBorderlessChanged(object sender, RoutedEventArgs e)
        {
            // Same pattern as the shadow checkbox: it writes the selected widget's borderless flag
            // and redraws.
            if (_selectedWidget != null)
            {
                _selectedWidget.Borderless = BorderlessCheckbox.IsChecked == true;
                RefreshCanvas();
            }
        }

        private void OnWidgetMouseMove(Widget widget, MouseEventArgs e)
        {
            // MouseLeftButtonDown in OnWidgetSelected handles drag start;
            // moving is tracked on the canvas.
        }

        /// <summary>
        /// Undo entry first, then resize state: the handle name goes to _resizeEdge and the press
        /// point to _dragStart in canvas coordinates, which is what OnCanvasMouseMove reads.
        /// Capture on the canvas keeps moves arriving after the pointer leaves the small handle.
        /// </summary>
        private void OnResizeHandleMouseDown(Widget widget, string edge, MouseButtonEventArgs e)
        {
            PushUndo();
            _selectedWidget = widget;
            _dragStart = e.GetPosition(LayoutCanvas);
            _isResizing = true;
            _resizeEdge = edge;
            Mouse.Capture(LayoutCanvas);
            e.Handled = true;
        }

        private void OnDesignerKey(object sender, KeyEventArgs e)
        {
            // Alt+Tab (and similar) arrive as SystemKey, so "Tab" alone would never match.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Tab: cycle the selection through every widget whose area contains the
            // mouse, so anything buried under a bigger widget is reachable without
            // crawling the list. Runs before the Selected-null guard because Tab is
            // exactly how the first selection gets made.
            if (key == Key.Tab)
            {
                // Same front-to-back rectangle test as Ctrl+click, but at the last known pointer
                // position. It checks geometry only, so locked widgets, which the canvas itself
                // ignores, can be reached this way.
                var under = new System.Collections.Generic.List<Widget>();
                for (int i = _currentLayout.Widgets.Count - 1; i >= 0; i--)
                {
                    var t = _currentLayout.Widgets[i];
                    if (_lastCanvasPos.X >= t.X && _lastCanvasPos.X <= t.X + t.Width
                        && _lastCanvasPos.Y >= t.Y && _lastCanvasPos.Y <= t.Y + t.Height)
                    {
                        under.Add(t);
                    }
                }
                if (under.Count > 0)
                {
                    // Front (topmost) to back; Tab steps down the stack.
                    int idx = _selectedWidget != null ? under.IndexOf(_selectedWidget) : -1;
                    // If the selection isn't under the pointer, idx is -1 and Tab picks the
                    // topmost widget; otherwise it steps one lower and wraps. Example: three
                    // widgets under the pointer with the bottom one selected: (2 + 1) % 3 = 0, the
                    // top one.
                    SelectWidget(under[(idx + 1) % under.Count]);
                }
                // Handled even when nothing is under the pointer, so Tab doesn't move keyboard
                // focus away while the designer is handling it.
                e.Handled = true;
                return;
            }
            // Esc: deselect everything, the standard design-tool escape.
            if (key == Key.Escape)
            {
                if (_selectedWidget != null) { _selectedWidget = null; RefreshCanvas(); }
                e.Handled = true;
                return;
            }

            // The remaining keys need a selection; without one they pass on unhandled.
            if (_selectedWidget == null) return;
            switch (key)
            {
                // PageUp and PageDown move one place in the list; Home and End pass the int
                // sentinels that MoveZ reads as top and bottom. Other keys return before Handled
                // is set, so they keep their normal effect.
                case Key.PageUp:   MoveZ(_selectedWidget, +1); break;
                case Key.PageDown: MoveZ(_selectedWidget, -1); break;
                case Key.Home:     MoveZ(_selectedWidget, int.MaxValue); break;
                case Key.End:      MoveZ(_selectedWidget, int.MinValue); break;
                case Key.Delete:   OnWidgetDelete(_selectedWidget); break;
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Z-order editing. The last widget in the list is the TOP one, so
        /// "bring to front" moves the widget to the end of the list and
        /// "send to back" moves it to the beginning.
        /// </summary>
        private void MoveZ(Widget w, int delta)
        {
            var list = _currentLayout.Widgets;
            int old = list.IndexOf(w);
            if (old < 0) return;
            // The sentinels are tested before the clamp because old + int.MaxValue would overflow.
            // Example: with five widgets, old 1 and delta +1 gives 2; delta -1 at index 0 clamps
            // to 0, and the method returns without an undo entry.
            int to = delta == int.MaxValue ? list.Count - 1
                   : delta == int.MinValue ? 0
                   : Math.Clamp(old + delta, 0, list.Count - 1);
            if (to == old) return;
            PushUndo();
            // Remove first, then insert into the shortened list. to is at most the original Count
            // - 1, which equals the new Count, so inserting at the end is still valid.
            list.RemoveAt(old);
            list.Insert(to, w);
            RefreshCanvas();
        }

        private void OnBringToFront(object sender, RoutedEventArgs e)
        {
            // Button form of the Home key: moves the selection to the end of the list, the top of
            // the paint order.
            if (_selectedWidget != null) MoveZ(_selectedWidget, int.MaxValue);
        }

        private void OnSendToBack(object sender, RoutedEventArgs e)
        {
            // Button form of the End key: moves the selection to index 0, the bottom of the paint
            // order.
            if (_selectedWidget != null) MoveZ(_selectedWidget, int.MinValue);
        }

        private void OnWidgetDelete(Widget widget)
        {
            // Pushes undo first so the removed widget comes back with it; the selection is cleared
            // only when the deleted widget was the selected one.
            PushUndo();
            _currentLayout.Remove(widget);
            if (ReferenceEquals(_selectedWidget, widget))
                _selectedWidget = null;
            RefreshCanvas();
        }

        /// <summary>
        /// Name of the preset treated as active: it outlines the matching button and is saved as
        /// LastDesignerName on close.
        /// </summary>
        private string _activePreset = "Layout 01";

        private void BuildPresetButtons()
        {
            // Recreates one button per saved name on each call, so the outlines follow the current
            // _activePreset. Each button's factory loads its name again at click time, so a click
            // shows the saved version as of that moment, or an empty layout when Load returns
            // null.
            PresetsPanel.Children.Clear();
            foreach (string name in LayoutStore.SavedNames())
            {
                string captured = name;
                AddPresetButton(captured, () => LayoutStore.Load(captured) ?? new WidgetLayout());
            }
        }

        /// <summary>
        /// Opens the designer showing the layout that is CURRENTLY live on the
        /// dashboard, so editing changes what you see. <paramref name="presetName"/>
        /// labels the current-layout button so the live one is recognisable.
        /// </summary>
        public void OpenWith(WidgetLayout live, string presetName)
        {
            // An empty name keeps the previous active preset. The undo stack is cleared after
            // loading, so undo can't go back past the layout the designer was opened with.
            _activePreset = string.IsNullOrEmpty(presetName) ? _activePreset : presetName;
            LoadLayoutNoUndo(live);
            _undoStack.Clear();
        }

        private void LoadLayout(WidgetLayout layout)
        {
            // A load with an undo entry, used by the preset buttons and the open dialog.
            PushUndo();
            LoadLayoutNoUndo(layout);
        }

        private void LoadLayoutNoUndo(WidgetLayout layout)
        {
            // Works on the result of Clone() rather than the passed instance, and drops the
            // selection because it can't belong to the new layout. Setting the overlay slider
            // updates the canvas background; since the layout already holds that value, the change
            // handler doesn't write it again.
            _currentLayout = layout.Clone();
            _selectedWidget = null;
            OverlayOpacitySlider.Value = _currentLayout.OverlayOpacity;
            RefreshCanvas();
        }

        /// <summary>
        /// One save path, whatever the caller: suggests the live layout's name (or the
        /// last saved one) and writes through the shared layout file dialogs.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Names are suggested in this order: the owning main window's current layout name,
            // then LayoutStore.LastName, then "Layout", passed through SuggestSaveName. A null
            // result from AskSave means cancel. Any exception from writing or applying is shown in
            // a message box instead of being thrown.
            var owner = Owner as MainWindow;
            string current = owner?.CurrentLayoutName;
            string suggested = !string.IsNullOrEmpty(current) ? current
                : (!string.IsNullOrEmpty(LayoutStore.LastName) ? LayoutStore.LastName : "Layout");

            var target = LayoutFileDialogs.AskSave(LayoutStore.SuggestSaveName(suggested), this);
            if (target == null) return;
            try
            {
                LayoutFileDialogs.Write(target.Value, _currentLayout);
                BuildPresetButtons();
                // Only preset saves are pushed to the main window, as the result of Clone() rather
                // than the designer's own instance; other saves just confirm with a message.
                if (owner != null && target.Value.IsPreset)
                {
                    // Preset saves apply in the main window and register the name so the
                    // preset cycle knows about it.
                    owner.ApplyLayout(_currentLayout.Clone());
                    owner.RegisterSavedLayout(target.Value.Name);
                }
                else
                {
                    MessageBox.Show($"Saved as \"{target.Value.Name}\".", "Saved");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}", "Error");
            }
        }

        /// <summary>Asks for a saved layout and loads it into the designer.</summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // A cancelled dialog returns null and nothing changes; otherwise the picked layout
            // goes through LoadLayout, with undo. _activePreset isn't changed here.
            var picked = LayoutFileDialogs.AskOpen(this);
            if (picked != null) LoadLayout(picked.Value.Layout);
        }

        private void OnRandomLayout(object sender, RoutedEventArgs e)
        {
            // RandomLayouts.Build sets _activePreset directly through its out parameter. The count
            // line is written after RefreshCanvas because RefreshCanvas writes its own text there,
            // which this call replaces with the summary appended.
            PushUndo();
            _currentLayout = RandomLayouts.Build(out _activePreset, out var summary);
            _selectedWidget = null;
            RefreshCanvas();
            WidgetCount.Text = $"{_currentLayout.Widgets.Count} widgets · {summary}";
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            // Replaces the layout with a new empty one after an undo entry, so Undo brings the old
            // widgets back.
            PushUndo();
            _currentLayout = new WidgetLayout();
            _selectedWidget = null;
            RefreshCanvas();
        }

        protected override void OnClosed(EventArgs e)
        {
            // After the window has closed, the designer's layout instance itself is handed to the
            // owner when the owner is a MainWindow; any other owner, or none, gets nothing.
            base.OnClosed(e);
            (Owner as MainWindow)?.ApplyLayout(_currentLayout);
        }

        /// <summary>
        /// Adds a load-button to the "Saved designs" panel; the active design is
        /// outlined. Right-click offers to delete the saved design.
        /// </summary>
        private void AddPresetButton(string label, Func<WidgetLayout> factory)
        {
            // The active name gets a 3 px white border and the others none. A click makes the
            // label active, loads through the factory with an undo entry, and rebuilds every
            // button so the outline moves.
            var btn = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 0, 5),
                Background = new SolidColorBrush(Color.FromRgb(61, 220, 132)),
                Foreground = Brushes.Black,
                BorderThickness = new Thickness(label == _activePreset ? 3 : 0),
                BorderBrush = Brushes.White,
            };
            btn.Click += (s, e) => { _activePreset = label; LoadLayout(factory()); BuildPresetButtons(); };

            var menu = new ContextMenu();
            var del = new MenuItem { Header = "Delete" };
            // Delete removes the saved design from the store without touching the layout on the
            // canvas; if it was active, the active name falls back to "Layout 01" before the
            // buttons are rebuilt.
            del.Click += (s, e) =>
            {
                LayoutStore.Delete(label);
                if (_activePreset == label) _activePreset = "Layout 01";
                BuildPresetButtons();
            };
            menu.Items.Add(del);
            btn.ContextMenu = menu;

            PresetsPanel.Children.Add(btn);
        }
    }
}
