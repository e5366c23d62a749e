using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalneNo
{
    /// <summary>
    /// Viewport of the label canvas: zooms its child around the centre (Zoom) and pans it while
    /// Space is held and the left button drags; MouseMoveToNull puts the pan back to the origin.
    /// </summary>
    public class ZoomBorder : Border
    {
        private readonly ScaleTransform scale = new ScaleTransform();
        private readonly TranslateTransform pan = new TranslateTransform();
        private Point panStart;
        private Vector panOrigin;
        private bool panning;

        public override UIElement Child
        {
            get => base.Child;
            set
            {
                base.Child = value;
                if (value != null)
                {
                    value.RenderTransformOrigin = new Point(0.5, 0.5);
                    value.RenderTransform = new TransformGroup { Children = { scale, pan } };
                }
            }
        }

        public ZoomBorder()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
        }

        public void Zoom(float factor)
        {
            if (factor <= 0) return;
            scale.ScaleX = scale.ScaleY = factor;
        }

        public void MouseMoveToNull()
        {
            pan.X = pan.Y = 0;
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            if (!Keyboard.IsKeyDown(Key.Space) || Child == null) return;
            panning = true;
            panStart = e.GetPosition(this);
            panOrigin = new Vector(pan.X, pan.Y);
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (!panning) return;
            Vector v = e.GetPosition(this) - panStart;
            pan.X = panOrigin.X + v.X;
            pan.Y = panOrigin.Y + v.Y;
            e.Handled = true;
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            if (!panning) return;
            panning = false;
            ReleaseMouseCapture();
            e.Handled = true;
        }
    }
}
