/*
 * Draws an image cropped to a frame shape, or a simple gray avatar figure when there is no usable
 * image and the placeholder is switched on. All three properties are registered with
 * AffectsRender, so changing any of them redraws the element. OnRender gets its clip from
 * CreateFrame, which is public and static so the same outline can be built elsewhere.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace GalneNo;

public sealed class PhotoPlaceholderView : FrameworkElement
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(PhotoPlaceholderView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FrameShapeProperty =
        DependencyProperty.Register(nameof(FrameShape), typeof(int), typeof(PhotoPlaceholderView),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowPlaceholderProperty =
        DependencyProperty.Register(nameof(ShowPlaceholder), typeof(bool), typeof(PhotoPlaceholderView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public ImageSource Source
    {
        get => (ImageSource)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public int FrameShape
    {
        get => (int)GetValue(FrameShapeProperty);
        set => SetValue(FrameShapeProperty, value);
    }

    public bool ShowPlaceholder
    {
        get => (bool)GetValue(ShowPlaceholderProperty);
        set => SetValue(ShowPlaceholderProperty, value);
    }

    /// <summary>
    /// Shape 2 gives a centred circle whose diameter is the shorter side. Shape 1 gives a rectangle
    /// with corners rounded by 12% of the shorter side, so 200×100 gets radius 12. Any other value
    /// gives square corners. Only the rectangle bounds clamp negative sizes to zero.
    /// </summary>
    public static Geometry CreateFrame(int shape, double width, double height)
    {
        var bounds = new Rect(0, 0, Math.Max(0, width), Math.Max(0, height));
        if (shape == 2)
        {
            var size = Math.Min(width, height) / 2;
            return new EllipseGeometry(new Point(width / 2, height / 2), size, size);
        }
        var radius = shape == 1 ? Math.Min(width, height) * 0.12 : 0;
        return new RectangleGeometry(bounds, radius, radius);
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        var width = ActualWidth;
        var height = ActualHeight;
        // Before layout the size is zero, and there is nothing to draw.
        if (width <= 0 || height <= 0)
            return;

        var frame = CreateFrame(FrameShape, width, height);
        // The clip is pushed first so both the image and the placeholder stay inside the frame,
        // and the Pop at the end must match it.
        drawing.PushClip(frame);
        if (Source != null && Source.Width > 0 && Source.Height > 0)
        {
            // The larger of the two ratios is used, so the image fills the whole area and the clip
            // crops the overflow, centred. An area of 200×100 with a 100×100 source gives scale 2,
            // drawn as 200×200 at y = -50.
            var scale = Math.Max(width / Source.Width, height / Source.Height);
            var drawWidth = Source.Width * scale;
            var drawHeight = Source.Height * scale;
            drawing.DrawImage(Source, new Rect((width - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight));
        }
        else if (ShowPlaceholder)
        {
            var stroke = new Pen(new SolidColorBrush(Color.FromRgb(104, 104, 104)), 1.5);
            drawing.DrawGeometry(new SolidColorBrush(Color.FromRgb(243, 243, 243)), stroke, frame);
            // The figure is sized from a sixth of the shorter side. At 120×120 that is 20, so the
            // head has radius 11 and sits 20 above the centre, and the body is 40×30 below it.
            var avatarRadius = Math.Min(width, height) / 6;
            drawing.DrawEllipse(null, stroke, new Point(width / 2, height / 2 - avatarRadius), avatarRadius * 0.55, avatarRadius * 0.55);
            drawing.DrawRoundedRectangle(null, stroke,
                new Rect(width / 2 - avatarRadius, height / 2, avatarRadius * 2, avatarRadius * 1.5),
                avatarRadius * 0.45, avatarRadius * 0.45);
        }
        drawing.Pop();
    }
}
