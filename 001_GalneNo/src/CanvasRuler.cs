/*
 * Draws millimetre rulers along the top and left edges of a WPF element laid over a label canvas,
 * plus an optional dot grid over the label and a highlight of the selected element's extent. The
 * scale is the shared static c_reader.PreviewElement.K multiplied by ZoomScale, and
 * CanvasOriginX/Y give where canvas zero sits in this element's coordinates. OnRender paints in a
 * fixed order: grid, ruler strips, ticks, then selection, so each layer covers the one before it.
 * Setting SelectedElement moves a PropertyChanged handler to the new element, so moving or
 * resizing that same instance also redraws the ruler.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GalneNo
{
public class CanvasRuler : FrameworkElement
{
/// <summary>
/// Its change callback moves the PropertyChanged subscription, so the ruler tracks edits made to
/// the same instance and not just replacements of the value.
/// </summary>
public static readonly DependencyProperty SelectedElementProperty =
DependencyProperty.Register(
nameof(SelectedElement),
typeof(c_reader.PrintElement),
typeof(CanvasRuler),
new FrameworkPropertyMetadata(
null,
FrameworkPropertyMetadataOptions.AffectsRender,
OnSelectedElementChanged));

/// <summary>
/// Horizontal position, in this element's pixels, of the canvas's zero millimetre; tick positions
/// and the selection rectangle are shifted by it.
/// </summary>
public static readonly DependencyProperty CanvasOriginXProperty =
    DependencyProperty.Register(
        nameof(CanvasOriginX),
        typeof(double),
        typeof(CanvasRuler),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

public static readonly DependencyProperty CanvasOriginYProperty =
    DependencyProperty.Register(
        nameof(CanvasOriginY),
        typeof(double),
        typeof(CanvasRuler),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

/// <summary>
/// Values of zero or below are read through ValidZoomScale as 1.
/// </summary>
public static readonly DependencyProperty ZoomScaleProperty =
    DependencyProperty.Register(
        nameof(ZoomScale),
        typeof(double),
        typeof(CanvasRuler),
        new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

public static readonly DependencyProperty ShowGridProperty =
    DependencyProperty.Register(
        nameof(ShowGrid),
        typeof(bool),
        typeof(CanvasRuler),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

/// <summary>
/// Grid spacing in millimetres; zero or a negative value hides the grid.
/// </summary>
public static readonly DependencyProperty GridStepMmProperty =
    DependencyProperty.Register(
        nameof(GridStepMm),
        typeof(double),
        typeof(CanvasRuler),
        new FrameworkPropertyMetadata(5d, FrameworkPropertyMetadataOptions.AffectsRender));
/// <summary>
/// Thickness in pixels of both ruler strips; the drawable canvas area starts at (RulerSize,
/// RulerSize).
/// </summary>
private const double RulerSize = 26d;
/// <summary>
/// Every tenth millimetre gets a long tick and a number, and from this value up FormatMm drops
/// decimals.
/// </summary>
private const double MajorMm = 10d;
private const double MinorMm = 1d;
/// <summary>
/// Width of the top-left zone reserved for the unit label; horizontal numbers that would overlap it
/// are skipped.
/// </summary>
private const double CornerLabelClearance = 46d;
private static readonly Brush RulerBackground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
private static readonly Brush SelectedRangeBrush = new SolidColorBrush(Color.FromArgb(38, 0, 115, 255));
private static readonly Brush SelectedLineBrush = new SolidColorBrush(Color.FromRgb(0, 102, 255));
private static readonly Brush TickBrush = new SolidColorBrush(Color.FromRgb(166, 178, 194));
private static readonly Brush GridDotBrush = new SolidColorBrush(Color.FromArgb(115, 91, 106, 126));
private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(91, 106, 126));
private static readonly Typeface LabelTypeface = new("Segoe UI");

/// <summary>
/// Element that currently holds this ruler's PropertyChanged handler.
/// </summary>
private c_reader.PrintElement subscribedElement;

public c_reader.PrintElement SelectedElement
{
    get => (c_reader.PrintElement)GetValue(SelectedElementProperty);
    set => SetValue(SelectedElementProperty, value);
}

public double CanvasOriginX
{
    get => (double)GetValue(CanvasOriginXProperty);
    set => SetValue(CanvasOriginXProperty, value);
}

public double CanvasOriginY
{
    get => (double)GetValue(CanvasOriginYProperty);
    set => SetValue(CanvasOriginYProperty, value);
}

public double ZoomScale
{
    get => (double)GetValue(ZoomScaleProperty);
    set => SetValue(ZoomScaleProperty, value);
}

public bool ShowGrid
{
    get => (bool)GetValue(ShowGridProperty);
    set => SetValue(ShowGridProperty, value);
}

public double GridStepMm
{
    get => (double)GetValue(GridStepMmProperty);
    set => SetValue(GridStepMmProperty, value);
}

protected override void OnRender(DrawingContext drawingContext)
{
    base.OnRender(drawingContext);
    // Aliased edges keep the one-pixel tick and border lines sharp instead of spreading them
    // across two pixels.
    RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);

    // The grid goes first so the ruler strips paint over any dot that reaches them, and the
    // selection goes last so its bands sit on top of the ticks.
    DrawGrid(drawingContext);
    DrawRulerBackground(drawingContext);
    DrawTicks(drawingContext);
    DrawSelection(drawingContext);
}

private static void OnSelectedElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
{
    var ruler = (CanvasRuler)d;
    // Unhooks the old element before hooking the new one, so a replaced element no longer triggers
    // redraws.
    ruler.Subscribe(e.OldValue as c_reader.PrintElement, e.NewValue as c_reader.PrintElement);
    ruler.InvalidateVisual();
}

private void Subscribe(c_reader.PrintElement oldElement, c_reader.PrintElement newElement)
{
    if (oldElement != null)
    {
        oldElement.PropertyChanged -= OnElementPropertyChanged;
    }

    subscribedElement = newElement;

    if (subscribedElement != null)
    {
        subscribedElement.PropertyChanged += OnElementPropertyChanged;
    }
}

private void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
{
    // Only position, size and the marked flag cause a redraw; other property changes are ignored.
    if (e.PropertyName is nameof(c_reader.PrintElement.position_x)
        or nameof(c_reader.PrintElement.position_y)
        or nameof(c_reader.PrintElement.position_xmm)
        or nameof(c_reader.PrintElement.position_ymm)
        or nameof(c_reader.PrintElement.width)
        or nameof(c_reader.PrintElement.height)
        or nameof(c_reader.PrintElement.marked))
    {
        InvalidateVisual();
    }
}

private void DrawRulerBackground(DrawingContext drawingContext)
{
    drawingContext.DrawRectangle(RulerBackground, null, new Rect(0, 0, ActualWidth, RulerSize));
    drawingContext.DrawRectangle(RulerBackground, null, new Rect(0, 0, RulerSize, ActualHeight));
    drawingContext.DrawRectangle(RulerBackground, null, new Rect(0, 0, RulerSize, RulerSize));

    // Separator lines along the inner edge of each strip.
    var borderPen = new Pen(new SolidColorBrush(Color.FromRgb(224, 230, 238)), 1);
    drawingContext.DrawLine(borderPen, new Point(0, RulerSize), new Point(ActualWidth, RulerSize));
    drawingContext.DrawLine(borderPen, new Point(RulerSize, 0), new Point(RulerSize, ActualHeight));
}

private void DrawGrid(DrawingContext drawingContext)
{
    // No grid is drawn without a loaded preview, since the preview's width and height bound the
    // dots.
    if (!ShowGrid || GridStepMm <= 0 || c_reader.PreviewElement.pelem == null)
    {
        return;
    }

    var pixelsPerMm = PixelsPerMm;
    var stepPixels = GridStepMm * pixelsPerMm;
    // Dots closer than two pixels apart would merge into a fill, so the grid is dropped. Example:
    // a step of 5 mm with K 4 and zoom 0.05 gives 1 px, and no grid.
    if (stepPixels < 2)
    {
        return;
    }

    var labelWidthMm = c_reader.PreviewElement.pelem.PreviewWidth;
    var labelHeightMm = c_reader.PreviewElement.pelem.PreviewHeight;

    // The preview size is multiplied by the zoom only, not by PixelsPerMm.
    var displayWidth = labelWidthMm * ValidZoomScale;
    var displayHeight = labelHeightMm * ValidZoomScale;

    var labelRect = new Rect(CanvasOriginX, CanvasOriginY, displayWidth, displayHeight);
    // Clips the label area to the part not covered by the rulers; Math.Max keeps the size
    // non-negative when the control is smaller than a ruler.
    labelRect.Intersect(new Rect(RulerSize, RulerSize, Math.Max(0, ActualWidth - RulerSize), Math.Max(0, ActualHeight - RulerSize)));
    if (labelRect.IsEmpty)
    {
        return;
    }

    // Steps from the origin so the dots stay aligned with the label corner; the 0.5 px slack lets
    // the dot on the far edge survive rounding in the repeated additions. Example: a width of 100
    // and a step of 20 yield dots at offsets 0, 20 through 100, six per row.
    for (var x = CanvasOriginX; x <= CanvasOriginX + displayWidth + 0.5; x += stepPixels)
    {
        // Dots outside the clipped rectangle are skipped rather than drawn.
        if (x < labelRect.Left || x > labelRect.Right)
        {
            continue;
        }

        for (var y = CanvasOriginY; y <= CanvasOriginY + displayHeight + 0.5; y += stepPixels)
        {
            if (y < labelRect.Top || y > labelRect.Bottom)
            {
                continue;
            }

            drawingContext.DrawEllipse(GridDotBrush, null, new Point(x, y), 0.9, 0.9);
        }
    }
}

private void DrawTicks(DrawingContext drawingContext)
{
    var pixelsPerMm = PixelsPerMm;
    if (pixelsPerMm <= 0)
    {
        return;
    }

    var tickPen = new Pen(TickBrush, 1);
    // First and last whole millimetre whose tick could fall in the visible top strip. Example:
    // origin 40 at 4 px/mm gives firstX = floor(-14/4) = -4, a tick at 24 just left of the strip
    // edge, so negative numbers appear left of the origin.
    var firstX = (int)Math.Floor((RulerSize - CanvasOriginX) / pixelsPerMm);
    var lastX = (int)Math.Ceiling((ActualWidth - CanvasOriginX) / pixelsPerMm);
    for (var x = firstX; x <= lastX; x++)
    {
        var screenX = CanvasOriginX + (x * pixelsPerMm);
        // Modulo of a negative index yields zero or a negative remainder, so -10 and -5 still
        // count as major and mid ticks.
        var isMajor = x % MajorMm == 0;
        var isMid = x % 5 == 0;
        // Tick lengths of 13, 9 and 5 px grow upward from the strip's inner edge.
        var height = isMajor ? 13 : isMid ? 9 : 5;
        drawingContext.DrawLine(tickPen, new Point(screenX, RulerSize), new Point(screenX, RulerSize - height));

        if (isMajor)
        {
            var text = CreateText(x.ToString(CultureInfo.InvariantCulture), 9, TextBrush);
            // The number sits 3 px right of its tick and is dropped if it would cover the
            // unit-label corner.
            var textLocation = new Point(screenX + 3, 3);
            if (!TouchesCornerLabel(new Rect(textLocation, new Size(text.Width, text.Height))))
            {
                drawingContext.DrawText(text, textLocation);
            }
        }
    }

    var firstY = (int)Math.Floor((RulerSize - CanvasOriginY) / pixelsPerMm);
    var lastY = (int)Math.Ceiling((ActualHeight - CanvasOriginY) / pixelsPerMm);
    for (var y = firstY; y <= lastY; y++)
    {
        var screenY = CanvasOriginY + (y * pixelsPerMm);
        var isMajor = y % MajorMm == 0;
        var isMid = y % 5 == 0;
        var width = isMajor ? 13 : isMid ? 9 : 5;
        drawingContext.DrawLine(tickPen, new Point(RulerSize, screenY), new Point(RulerSize - width, screenY));

        if (isMajor)
        {
            var text = CreateText(y.ToString(CultureInfo.InvariantCulture), 9, TextBrush);
            var textY = screenY - 3;
            // The rotated number runs upward from textY by its width, so it is drawn only if its
            // far end stays at least 4 px below the corner square.
            if (textY - text.Width >= RulerSize + 4)
            {
                // Rotates -90 degrees around the text anchor so the number reads bottom to top
                // along the left strip; Pop restores the transform for later drawing.
                drawingContext.PushTransform(new RotateTransform(-90, 5, textY));
                drawingContext.DrawText(text, new Point(5, textY));
                drawingContext.Pop();
            }
        }
    }

    // Unit label in the corner, inside the zone that TouchesCornerLabel keeps clear.
    DrawText(drawingContext, "мм", new Point(4, 5), 9, TextBrush);
}

private static bool TouchesCornerLabel(Rect labelRect)
{
    return labelRect.IntersectsWith(new Rect(0, 0, CornerLabelClearance, RulerSize));
}

private void DrawSelection(DrawingContext drawingContext)
{
    // Rectangle in canvas pixels, which is then shifted by the origin into this element's
    // coordinates.
    var selectedRect = GetSelectedRect();
    if (selectedRect.IsEmpty)
    {
        return;
    }

    selectedRect.Offset(CanvasOriginX, CanvasOriginY);
    // Same clip as the grid, so a partly scrolled-off element highlights only its visible part,
    // and the badges below report that part's size.
    selectedRect.Intersect(new Rect(RulerSize, RulerSize, Math.Max(0, ActualWidth - RulerSize), Math.Max(0, ActualHeight - RulerSize)));
    if (selectedRect.IsEmpty)
    {
        return;
    }

    var linePen = new Pen(SelectedLineBrush, 1);
    // Translucent bands mark the element's span in both rulers, with solid lines at each edge.
    drawingContext.DrawRectangle(SelectedRangeBrush, null, new Rect(selectedRect.Left, 0, selectedRect.Width, RulerSize));
    drawingContext.DrawRectangle(SelectedRangeBrush, null, new Rect(0, selectedRect.Top, RulerSize, selectedRect.Height));
    drawingContext.DrawLine(linePen, new Point(selectedRect.Left, 0), new Point(selectedRect.Left, RulerSize));
    drawingContext.DrawLine(linePen, new Point(selectedRect.Right, 0), new Point(selectedRect.Right, RulerSize));
    drawingContext.DrawLine(linePen, new Point(0, selectedRect.Top), new Point(RulerSize, selectedRect.Top));
    drawingContext.DrawLine(linePen, new Point(0, selectedRect.Bottom), new Point(RulerSize, selectedRect.Bottom));

    // Converts back to millimetres by undoing the origin shift and dividing by pixels per
    // millimetre.
    var leftMm = FormatMm((selectedRect.Left - CanvasOriginX) / PixelsPerMm);
    var topMm = FormatMm((selectedRect.Top - CanvasOriginY) / PixelsPerMm);
    var widthMm = FormatMm(selectedRect.Width / PixelsPerMm);
    var heightMm = FormatMm(selectedRect.Height / PixelsPerMm);
    DrawBadge(drawingContext, leftMm, new Point(selectedRect.Left + 4, 3));
    // The width badge sits roughly centred over the span in the lower row, 12 px left of the
    // middle, but never left of the start badge. Example: Left 100 and Width 80 give x = max(104,
    // 128) = 128.
    DrawBadge(drawingContext, widthMm, new Point(Math.Max(selectedRect.Left + 4, selectedRect.Left + (selectedRect.Width / 2) - 12), 12));
    DrawBadge(drawingContext, topMm, new Point(4, selectedRect.Top + 3));
    // The height badge is rotated like the vertical numbers; its pivot is at mid-height plus 12
    // but at least 34 px below Top, so it clears the top badge. Example: Height 100 gives Top +
    // 62, and Height 20 gives Top + 34.
    drawingContext.PushTransform(new RotateTransform(-90, 14, Math.Max(selectedRect.Top + 34, selectedRect.Top + (selectedRect.Height / 2) + 12)));
    DrawBadge(drawingContext, heightMm, new Point(14, Math.Max(selectedRect.Top + 34, selectedRect.Top + (selectedRect.Height / 2) + 12)));
    drawingContext.Pop();
}

private Rect GetSelectedRect()
{
    var element = SelectedElement;
    if (element == null)
    {
        return Rect.Empty;
    }

    // A group with children is shown as the bounding box of its children; an empty group falls
    // through and uses its own position and size.
    if (element.id == c_reader.PrintElement.ID_GROUP && element.cGroupElements.Count > 0)
    {
        // Positions are scaled by the zoom only, while widths and heights use the full
        // PixelsPerMm.
        var left = element.cGroupElements.Min(e => ScalePixels(e.position_x));
        var top = element.cGroupElements.Min(e => ScalePixels(e.position_y));
        var right = element.cGroupElements.Max(e => ScalePixels(e.position_x) + ElementWidthPixels(e));
        var bottom = element.cGroupElements.Max(e => ScalePixels(e.position_y) + ElementHeightPixels(e));
        // Built from two corners, so the rect spans the outermost child edges. Example: children
        // at x 10 and 50 with widths of 20 and 5 px give left 10 and right 55.
        return new Rect(new Point(left, top), new Point(right, bottom));
    }

    return new Rect(
        ScalePixels(element.position_x),
        ScalePixels(element.position_y),
        ElementWidthPixels(element),
        ElementHeightPixels(element));
}

private double ElementWidthPixels(c_reader.PrintElement element)
{
    // At least one pixel, so a zero-width element still shows as a line on the ruler.
    return Math.Max(1, element.width * PixelsPerMm);
}

private double ElementHeightPixels(c_reader.PrintElement element)
{
    return Math.Max(1, element.height * PixelsPerMm);
}

private double ScalePixels(double value)
{
    return value * ValidZoomScale;
}

private static string FormatMm(double value)
{
    // From 10 mm up the value shows as a whole number, below that with one optional decimal: 12.46
    // gives "12", 3.46 gives "3.5" and 3.0 gives "3".
    return value >= MajorMm
        ? value.ToString("0", CultureInfo.InvariantCulture)
        : value.ToString("0.#", CultureInfo.InvariantCulture);
}

private double PixelsPerMm
{
    get
    {
        // A non-positive shared K falls back to 1, so with ValidZoomScale the scale stays
        // positive.
        var baseK = c_reader.PreviewElement.K > 0 ? c_reader.PreviewElement.K : 1;
        return baseK * ValidZoomScale;
    }
}

private double ValidZoomScale
{
    get
    {
        return ZoomScale > 0 ? ZoomScale : 1;
    }
}

private void DrawBadge(DrawingContext drawingContext, string text, Point point)
{
    var formattedText = CreateText(text, 10, Brushes.White);
    // The badge pads the text by 4 px on each side and 3 px in height, drawn in the selection
    // colour with white text.
    var rect = new Rect(point.X, point.Y, formattedText.Width + 8, formattedText.Height + 3);
    drawingContext.DrawRoundedRectangle(SelectedLineBrush, null, rect, 3, 3);
    drawingContext.DrawText(formattedText, new Point(point.X + 4, point.Y + 1));
}

private void DrawText(DrawingContext drawingContext, string text, Point point, double size, Brush brush)
{
    drawingContext.DrawText(CreateText(text, size, brush), point);
}

private FormattedText CreateText(string text, double size, Brush brush)
{
    // Uses this element's DPI so that the text widths measured for the placement checks match what
    // is rendered.
    return new FormattedText(
        text,
        CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight,
        LabelTypeface,
        size,
        brush,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
}
}
