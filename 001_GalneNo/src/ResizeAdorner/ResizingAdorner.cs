/*
 * Draws a selection frame and up to eight square resize handles over an element whose DataContext
 * is a PrintElement, and turns handle drags into changes of that element's size, position or
 * angle. Each handle's X and Y (-1, 0 or 1) name the edge or corner it sits on: ArrangeOverride
 * places it from them, and Resize uses them as signs for width and height changes. BeginDrag
 * records the starting values, Resize recomputes from those values on every delta instead of
 * accumulating, and EndDrag restores them on cancel. UpdateScale tracks the zoom so the frame and
 * handles keep a constant on-screen size, and RemoveAdornedLayer detaches the handler and the
 * adorner.
 */
using ResizeAdorner;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using c_reader;
using System.Windows.Controls;
using GalneNo;

namespace ResizeAdorner
{
    public class ResizingAdorner : Adorner
    {
        #region Class Variables

        private readonly FrameworkElement elementView;
        private readonly PrintElement element;
        private readonly VisualCollection visuals;
        private readonly List<SelectionHandle> handles;
        private readonly AdornerLayer layer;
        /// <summary>
        /// Screen pixels per local unit, set by UpdateScale; pen widths and handle sizes are
        /// divided by it.
        /// </summary>
        private double scale = 1;
        /// <summary>
        /// Drag state captured in BeginDrag and read by Resize and EndDrag until the drag ends.
        /// </summary>
        private bool dragging;
        private Visual dragRoot;
        private GeneralTransform rootToLocal;
        private Point mouseStart;
        private Point positionStart;
        private Size viewStart;
        private int widthStart, heightStart;
        private double angleStart;
        private PreviewElement dragDocument;

        private static readonly Brush SelectionBrush = new SolidColorBrush(Color.FromRgb(0, 120, 255));

        #endregion

        /// <summary>
        /// A Thumb with a transparent Border template, so the whole arranged square takes the mouse
        /// while OnRender draws a smaller visible box inside it.
        /// </summary>
        private sealed class SelectionHandle : Thumb
        {
            /// <summary>
            /// X and Y are -1, 0 or 1 for left/centre/right and top/middle/bottom.
            /// </summary>
            public int X { get; }
            public int Y { get; }
            public double Scale { get; set; } = 1;

            public SelectionHandle(int x, int y)
            {
                X = x;
                Y = y;

                FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                Template = new ControlTemplate(typeof(Thumb)) { VisualTree = border };
            }

            protected override void OnRender(DrawingContext context)
            {
                base.OnRender(context);

                // With Scale 2 the box is 4 local units, which is 8 screen pixels, centred in the
                // 14-pixel hit area that ArrangeOverride gives.
                double size = 8 / Scale;
                context.DrawRectangle(
                    Brushes.White,
                    new Pen(ResizingAdorner.SelectionBrush, 1 / Scale),
                    new Rect((ActualWidth - size) / 2, (ActualHeight - size) / 2, size, size));
            }
        }

        #region Constructor

        /// <summary>
        /// A thickness of 1 on every side enables every handle.
        /// </summary>
        public ResizingAdorner(UIElement adornedElement) : this(adornedElement, new(1))
        { }

        /// <summary>
        /// A zero side in thickness suppresses all handles on that side; any nonzero value enables
        /// them.
        /// </summary>
        public ResizingAdorner(UIElement adornedElement, Thickness thickness) : base(adornedElement)
        {
            handles = new List<SelectionHandle>();
            elementView = adornedElement as FrameworkElement;
            element = elementView?.DataContext as PrintElement;
            visuals = new VisualCollection(this);
            ClipToBounds = false;

            // Group elements, or any element while the current element is a group, get the frame
            // but no handles.
            if (element != null && element.id != PrintElement.ID_GROUP && PreviewElement.pelem?.curElement?.id != PrintElement.ID_GROUP)
            {
                // Lines get only the left and right middle handles.
                bool selectionOnly = element.id == PrintElement.ID_LINE;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        if (selectionOnly && dy != 0) continue;

                        if (dx < 0 && thickness.Left == 0) continue;
                        if (dx > 0 && thickness.Right == 0) continue;
                        if (dy < 0 && thickness.Top == 0) continue;
                        if (dy > 0 && thickness.Bottom == 0) continue;

                        // dx == dy means top-left or bottom-right, hence the NWSE cursor.
                        SelectionHandle h = new SelectionHandle(dx, dy)
                        {
                            Cursor = dx == 0 ? Cursors.SizeNS
                                : dy == 0 ? Cursors.SizeWE
                                : dx == dy ? Cursors.SizeNWSE : Cursors.SizeNESW,
                            Focusable = false
                        };
                        h.DragStarted += BeginDrag;
                        h.DragDelta += Resize;
                        h.DragCompleted += EndDrag;
                        handles.Add(h);
                        visuals.Add(h);
                    }
            }

            // If there is no adorner layer the adorner is never shown, and layer stays null for
            // later calls.
            layer = AdornerLayer.GetAdornerLayer(adornedElement);
            layer?.Add(this);
            //Subscribe event
            LayoutUpdated += UpdateScale;
        }

        #endregion

        public void RemoveAdornedLayer()
        {
            //Unsubscribe from event
            LayoutUpdated -= UpdateScale;
            // Cancelling makes EndDrag run with Canceled set, restoring the starting values before
            // the adorner is removed.
            foreach (SelectionHandle h in handles)
            {
                if (h.IsDragging) h.CancelDrag();
            }

            layer?.Remove(this);
        }

        private void UpdateScale(object sender, EventArgs e)
        {
            // Nothing to measure while the adorner is not attached to a presentation source.
            if (PresentationSource.FromVisual(this)?.RootVisual is not Visual root) return;

            GeneralTransform transform = TransformToVisual(root);
            Point origin = transform.Transform(new Point(0, 0));
            // The transformed unit vector's length is the total scale; rotation changes its
            // direction but not its length.
            Vector delta = transform.Transform(new Point(1, 0)) - origin;

            double nextScale = delta.Length;
            // Ignoring tiny changes stops a loop, because InvalidateArrange raises LayoutUpdated
            // again.
            if (!double.IsFinite(nextScale) || nextScale <= 0
                || Math.Abs(nextScale - scale) < 0.0001)
                return;

            scale = nextScale;
            InvalidateArrange();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            context.DrawRectangle(null, new Pen(SelectionBrush, 1 / scale), new Rect(AdornedElement.RenderSize));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size size = AdornedElement.RenderSize;
            // 14 screen pixels regardless of zoom.
            double sizeHandler = 14d / scale;
            foreach (SelectionHandle h in handles)
            {
                // (X + 1) * width / 2 gives 0, width/2 and width for X = -1, 0, 1; with width 100
                // that is 0, 50, 100, each handle then centred on that point.
                double x = (h.X + 1) * size.Width / 2;
                double y = (h.Y + 1) * size.Height / 2;
                h.Scale = scale;
                h.Arrange(new Rect(x - sizeHandler / 2, y - sizeHandler / 2, sizeHandler, sizeHandler));
                h.InvalidateVisual();
            }
            return finalSize;
        }

        private void BeginDrag(object sender, DragStartedEventArgs e)
        {
            // Mouse positions are taken in root space and mapped back through the inverted
            // transform, so movement is measured along the element's own axes.
            dragRoot = PresentationSource.FromVisual(elementView)?.RootVisual;
            if (element == null || dragRoot is not IInputElement rootInput) return;
            rootToLocal = elementView.TransformToVisual(dragRoot).Inverse;
            if (rootToLocal == null) return;

            mouseStart = rootToLocal.Transform(Mouse.GetPosition(rootInput));
            positionStart = new(element.position_x, element.position_y);
            viewStart = elementView.RenderSize;
            widthStart = element.width;
            heightStart = element.height;
            angleStart = element.angle;
            dragDocument = PreviewElement.pelem;
            // The current document's VirtualSave(false) is called before any change; EndDrag calls
            // it again only if something changed.
            dragDocument.VirtualSave(false);
            dragging = true;
            // Stays true for the whole drag and is cleared in EndDrag.
            element.MouseSizeChange = true;
            e.Handled = true;
        }

        private void Resize(object sender, DragDeltaEventArgs e)
        {
            if (!dragging || sender is not SelectionHandle h || dragRoot is not IInputElement rootInput)
                return;

            // Total movement since the drag began, not since the last delta.
            Vector rootMove = rootToLocal.Transform(Mouse.GetPosition(rootInput)) - mouseStart;
            // Ctrl on the bottom-right corner, or on a line's right handle, rotates. Moving down
            // by the element's width adds atan2(w, w) = 45 degrees; Math.Max(1, …) keeps a zero
            // width from dividing by zero.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && h.X == 1
                && (h.Y == 1 || element.id == PrintElement.ID_LINE))
            {
                element.angle = Math.Clamp(
                    angleStart + Math.Atan2(rootMove.Y, Math.Max(1, viewStart.Width)) * 180 / Math.PI,
                    -180,
                    180);
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Shift moves the element; the movement is rotated by the starting angle before it
                // is added to the starting position.
                Vector movement = new RotateTransform(angleStart).Value.Transform(rootMove);
                element.position_x = positionStart.X + movement.X;
                element.position_y = positionStart.Y + movement.Y;
            }
            else
            {
                // Dividing by K converts the movement into width and height units; a non-positive
                // K would divide by zero or flip signs.
                double K = PreviewElement.K;
                if (K <= 0) return;
                // These elements keep width and height equal.
                bool proportional = element.is_photo_placeholder && element.PhotoFrameShape == 2
                    || element.id == PrintElement.ID_BAR && element.id_bar is 1 or 2 or 3;
                // Falls back to a step of 1 when the main window is absent.
                double step = MainWindow.mw?.SelectionResizeStepMm ?? 1;
                // X acts as a sign: with widthStart 50, K 4 and the left handle dragged 40 units
                // left, width is 50 + (-1)(-40)/4 = 60; middle handles (X = 0) leave it at
                // widthStart.
                int widthMm = SnapSize(widthStart + h.X * rootMove.X / K, step);
                int heightMm = SnapSize(heightStart + h.Y * rootMove.Y / K, step);
                if (proportional)
                {
                    // On a corner handle the width wins.
                    int target = h.X != 0 ? widthMm : heightMm;
                    element.width = target;
                    element.height = target;
                }
                else
                {
                    if (h.X != 0) element.width = widthMm;
                    if (h.Y != 0) element.height = heightMm;
                }

                // Forces layout now so RenderSize shows the new size before the position is
                // corrected.
                elementView.UpdateLayout();
                Size rendered = elementView.RenderSize;
                // (1 - X) / 2 is 1 for left, 1/2 for centre, 0 for right handles; growing 100 to
                // 120 with a left handle gives shiftX = -20, so the right edge stays put.
                double shiftX = (viewStart.Width - rendered.Width) * (1 - h.X) / 2;
                double shiftY = (viewStart.Height - rendered.Height) * (1 - h.Y) / 2;
                Vector movement = new RotateTransform(angleStart).Value.Transform(new Vector(shiftX, shiftY));
                element.position_x = positionStart.X + movement.X;
                element.position_y = positionStart.Y + movement.Y;
            }
            InvalidateArrange();
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Rounds to the nearest multiple of step (at least 1) and never returns less than one
        /// step: with step 5, 12.5 becomes 15 and 1 becomes 5.
        /// </summary>
        private static int SnapSize(double size, double step)
        {
            step = Math.Max(1, step);
            return (int)Math.Max(step, Math.Round(size / step, MidpointRounding.AwayFromZero) * step);
        }

        private void EndDrag(object sender, DragCompletedEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            // A cancelled drag, including one cancelled by RemoveAdornedLayer, restores every
            // starting value.
            if (e.Canceled)
            {
                element.width = widthStart;
                element.height = heightStart;
                element.position_x = positionStart.X;
                element.position_y = positionStart.Y;
                element.angle = angleStart;
            }
            element.MouseSizeChange = false;
            // Runs after every drag, cancelled or not.
            element.RefreshBarcodeImage(true);
            // The second save is skipped if the document changed during the drag or nothing
            // changed.
            if (dragDocument == PreviewElement.pelem
                && (element.width != widthStart || element.height != heightStart
                    || element.position_x != positionStart.X || element.position_y != positionStart.Y
                    || element.angle != angleStart))
            {
                dragDocument.VirtualSave(false);
            }
            e.Handled = true;
        }

        /// <summary>
        /// The handles are this adorner's visual children, which lets WPF render and hit-test them.
        /// </summary>
        protected override int VisualChildrenCount => visuals.Count;

        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }
    }
}
