/*
 * Adds new print elements (image, photo placeholder, date, numerator) to the shared editor model
 * PreviewElement.pelem and handles mouse interaction on the canvas: box selection on empty space,
 * click and Ctrl-click selection, double-click in-place editing, and dragging with Shift axis
 * locking and Alt-drag copying. Each add handler puts an element in pelem.Elements and refreshes
 * both item controls, and the Grid_Loaded handlers then tie each regenerated grid back to its
 * element by Uid. Several window fields carry state between calls: marqueeSelecting, marqueeMoved,
 * marqueeStart, draggingElement, pastedElement, offset and editingInPlace. A press sets this
 * state, mouse moves read it, and release or lost capture clears it. Selecting several elements is
 * done with a synthetic ID_GROUP element kept at index 0 of Elements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using c_reader;
using GalneNo.Utilites;
using GalneNo.windows;

namespace GalneNo;

/// <summary>
///     Логика взаимодействия для MainWindow.xaml
/// </summary>
public partial class MainWindow : INotifyPropertyChanged
{
    #region Элементы шаблона, вкладки "Главная"

    /// <summary>
    /// Returns without changes unless the picker dialog is confirmed; otherwise it adds one image
    /// element built from the picked PNG bytes and name.
    /// </summary>
    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        var picker = new WGraphicPicker(false) { Owner = this };

        if (picker.ShowDialog() != true)
            return;

        PreviewElement.pelem.VirtualSave(); // firstly save appropriate value of pelem.Elements

        var png = GraphicImages.DecodePng(picker.SelectedPng);
        const double previewSize = 20;
        // Scales the image so its longer side becomes 20 units while keeping the aspect ratio: a
        // 400x100 PNG gives scale 0.05, so width 20 and height 5.
        var scale = previewSize / Math.Max(png.PixelWidth, png.PixelHeight);
        // Math.Max keeps a very thin image from rounding to zero: a 1000x10 PNG gives 10 * 0.02 =
        // 0.2, which rounds to 0 and is raised to 1.
        var width = Math.Max(1, (int)Math.Round(png.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(png.PixelHeight * scale));

        var element = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_IMG, 0, 0, 16, 0,
            width, height, "", 0, 0, "Segoe UI", "Normal", "Normal", null,
            "UnionLabel.png", true, VerticalAlignment.Top, HorizontalAlignment.Left, false)
        {
            name = PreviewElement.pelem.GetNextElementName(picker.SelectedName),
            _image_path = picker.SelectedName,
            GraphicImageData = picker.SelectedPng
        };

        // Adding to the list is followed by a change notification and Items.Refresh on both
        // ICpreview and ICpreviewHid, so both controls rebuild their item grids and fire the
        // Grid_Loaded handlers below.
        PreviewElement.pelem.Elements.Add(element);
        PreviewElement.pelem.curElement = element; //this hack needs for label_MouseDown event happen later

        PreviewElement.pelem.OnPropertyChanged("Elements");

        ICpreview.Items.Refresh();
        ICpreviewHid.Items.Refresh();
        PreviewElement.pelem.bk_changed = true;

        // The two VirtualSave calls bracket the whole addition, one before the element exists and
        // one after it is added and shown.
        PreviewElement.pelem.VirtualSave(); // secondly save appropriate value of pelem.Elements
    }

    private void AddPhoto_Click(object sender, RoutedEventArgs e)
    {
        // Returns unless the pointer is over the button, so a click raised while the mouse is
        // elsewhere, such as from the keyboard, adds nothing.
        if (sender is Button btn && !btn.IsMouseOver)
            return;

        Button? b = sender as Button;
        // Makes the button non-focusable after it is used, so it does not hold keyboard focus.
        if (b != null)
            b.Focusable = false;
        g += 20;
        var element = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_IMG, 0, 0, 16, 0,
            30, 40, "", 0, 0, "Segoe UI", "Normal", "Normal", null,
            "UnionLabel.png", true, VerticalAlignment.Top, HorizontalAlignment.Left, false);
        // Name and alias both come from the "menu_photo" application resource, and the element
        // starts as an empty placeholder with no image path and no image.
        element.name = PreviewElement.pelem.GetNextElementName(Application.Current.Resources["menu_photo"] as string);
        element.alias = Application.Current.Resources["menu_photo"] as string;
        element.photo_has_image = false;
        element.is_photo_placeholder = true;
        element._image_path = null;
        element.image = null;

        PreviewElement.pelem.Elements.Add(element);
        PreviewElement.pelem.curElement = element; //this hack needs for label_MouseDown event happen later

        PreviewElement.pelem.OnPropertyChanged("Elements");

        ICpreview.Items.Refresh();
        ICpreviewHid.Items.Refresh();

        // Looks up the grid just generated for the element by its GUID; the "as Grid" cast yields
        // null if nothing matching is found, and Grid_Loaded sets curLabel again when the grid
        // actually loads.
        PreviewElement.pelem.curLabel = WpfUtils.FindUid(ICpreview, element.GUID) as Grid;
    }

    //Нажатие на кнопку Дата
    private void AddDate_Click(object sender, RoutedEventArgs e)
    {
        // The direct casts of e.Source require this handler to be raised by a Button; any other
        // source throws InvalidCastException.
        if (!((Button)e.Source).IsMouseOver)
        {
            return;
        }

        ((Button)e.Source).Focusable = false;
        g += 20;

        // The text is the click-time date formatted as two-digit day, two-digit month and
        // four-digit year, separated by dots.
        var element = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_DATE, 0, 0, 20, 1, 26, 7,
            DateTime.Now.ToString("dd.MM.yyyy"), 0, 0, "Segoe UI", "Normal", "Normal");

        // curElement is set before the element joins Elements. The order does not matter here,
        // because both steps finish before the refresh that regenerates the grids.
        PreviewElement.pelem.curElement = element; //this hack needs for label_MouseDown event happen later
        PreviewElement.pelem.Elements.Add(element);

        PreviewElement.pelem.OnPropertyChanged("Elements");

        ICpreview.Items.Refresh();
        ICpreviewHid.Items.Refresh();

        PreviewElement.pelem.curLabel = WpfUtils.FindUid(ICpreview, PreviewElement.pelem.curElement.GUID) as Grid;
    }

    //Кнопка по добавлению нумератора на канвас
    private void AddNum_Click(object sender, RoutedEventArgs e)
    {
        if (!((Button)e.Source).IsMouseOver)
        {
            return;
        }

        ((Button)e.Source).Focusable = false;

        g += 20;

        // The numerator element's text is the editor's current numerator value at the moment of
        // the click.
        var element = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_NUM, 0, 0, 20, 1, 10, 7,
            PreviewElement.pelem.numerator.ToString(), 0, 0, "Segoe UI", "Normal", "Normal");

        PreviewElement.pelem.curElement = element; //this hack needs for label_MouseDown event happen later
        PreviewElement.pelem.Elements.Add(element);

        PreviewElement.pelem.OnPropertyChanged("Elements");

        ICpreview.Items.Refresh();
        ICpreviewHid.Items.Refresh();

        PreviewElement.pelem.curLabel = WpfUtils.FindUid(ICpreview, PreviewElement.pelem.curElement.GUID) as Grid;
    }

    //Срабатывает после создания грида в ICpreviewHid
    private void Grid_LoadedHid(object sender, RoutedEventArgs e)
    {
        // Binds a grid created in the hidden control to the element in print_pelem whose Uid
        // matches. If the lookup fails, the exception inside the try is swallowed and the grid
        // stays unbound.
        PreviewElement.print_pelem.curLabel = sender as Grid;
        PrintElement element =
            PreviewElement.GetElementByUid(PreviewElement.print_pelem.curLabel.Uid, PreviewElement.print_pelem.Elements);

        try
        {
            element.type_of_layer = PrintElement.LAYER_HID;
            element.ApplyAutoFitFontSize(PreviewElement.print_pelem.AutoFitText);
            element.label = PreviewElement.print_pelem.curLabel;
        }
        catch (Exception)
        {
        }
    }

    //Срабатывает после создания грида в ICpreview
    private void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        // Binds a grid created in the editable control to its element in pelem, marks it as the
        // edit layer, applies auto-fit font size and records the grid as the element's label.
        PreviewElement.pelem.curLabel = sender as Grid;
        PrintElement element =
            PreviewElement.GetElementByUid(PreviewElement.pelem.curLabel.Uid, PreviewElement.pelem.Elements);

        try
        {
            element.type_of_layer = PrintElement.LAYER_EDIT;
            element.ApplyAutoFitFontSize(PreviewElement.pelem.AutoFitText);
            element.label = PreviewElement.pelem.curLabel;

            PreviewElement.pelem.VirtualSave();

            // While an EPmarked element and a positive count_loaded_UI are set, each loaded grid
            // lowers the count, and the grid whose GUID matches EPmarked becomes current. With a
            // count of 3, the third load reaches 0 and clears EPmarked.
            if (PreviewElement.pelem.EPmarked != null && PreviewElement.pelem.count_loaded_UI > 0)
            {
                if (element.GUID == PreviewElement.pelem.EPmarked.GUID)
                    PreviewElement.pelem.curElement = element;

                --PreviewElement.pelem.count_loaded_UI;
                if (PreviewElement.pelem.count_loaded_UI == 0)
                    PreviewElement.pelem.EPmarked = null;
            }
            else if (PreviewElement.pelem.curElement != null && PreviewElement.pelem.curElement.GUID == element.GUID)
                PreviewElement.pelem.curElement = element;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Removes marked elements, then every synthetic group entry, clears the current element and
    /// refreshes only the visible control.
    /// </summary>
    private void DeletePrintElements()
    {
        PreviewElement.pelem.DeleteMarkedElements();

        PreviewElement.pelem.Elements.RemoveAll(element => element.id == PrintElement.ID_GROUP);

        PreviewElement.pelem.curElement = null;

        ICpreview.Items.Refresh();

        Application.Current.Dispatcher.Invoke(() => { });
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!((Button)e.Source).IsMouseOver)
        {
            return;
        }

        ((Button)e.Source).Focusable = false;

        DeletePrintElements();
    }

    private void lStore_MouseWheel(object sender, MouseWheelEventArgs e)
    {
    }

    #endregion

    #region Общие события поведения полотна для элементов

    /// <summary>
    /// Starts a box selection only when the press lands on empty canvas, and ignores other buttons.
    /// </summary>
    private void DrawGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Space held means panning, and editingInPlace means an element is being edited in place; neither may
        // start a drag box.
        if (e.ChangedButton != MouseButton.Left || editingInPlace || Keyboard.IsKeyDown(Key.Space))
            return;

        // A press whose original source lies inside one of ICpreview's item containers belongs to
        // that element's own label handlers, so no box starts.
        if (e.OriginalSource is DependencyObject original && ItemsControl.ContainerFromElement(ICpreview, original) != null)
            return;

        marqueeSelecting = true;
        marqueeMoved = false;
        // Holding Ctrl at the moment of the press switches the finished box from replacing the
        // selection to toggling it.
        marqueeToggleSelection = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        marqueeStart = ClampToSelectionSurface(e.GetPosition(DrawGrid));
        draggingElement = false;
        HideMarqueeSelection();
        // Captures the mouse so moves and the release reach DrawGrid even when the pointer leaves
        // it; Handled stops the press routing further.
        DrawGrid.CaptureMouse();
        e.Handled = true;
    }

    private void DrawGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!marqueeSelecting || e.ChangedButton != MouseButton.Left)
            return;

        // Reads the end point and the moved flag before clearing state, because later steps reset
        // the fields they come from.
        var end = ClampToSelectionSurface(e.GetPosition(DrawGrid));
        var selection = CreateSelectionRect(marqueeStart, end);
        var moved = marqueeMoved;

        // marqueeSelecting is cleared before the capture is released, so the LostMouseCapture
        // handler triggered by the release finds it false and does nothing.
        marqueeSelecting = false;
        HideMarqueeSelection();

        if (DrawGrid.IsMouseCaptured)
            DrawGrid.ReleaseMouseCapture();

        // A real drag applies the box. A plain click on empty canvas without Ctrl clears the
        // selection, while a Ctrl click with no drag keeps it.
        if (moved)
            ApplyMarqueeSelection(selection, marqueeToggleSelection);
        else if (!marqueeToggleSelection)
            SetEditorSelection(Array.Empty<PrintElement>());

        e.Handled = true;
    }

    /// <summary>
    /// Capture lost for any other reason cancels the box and hides it without changing the
    /// selection.
    /// </summary>
    private void DrawGrid_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!marqueeSelecting)
            return;

        marqueeSelecting = false;
        HideMarqueeSelection();
    }

    private void UpdateMarqueeSelection(Point current)
    {
        // Ignores jitter until the pointer first moves 3 or more units on either axis: from start
        // (10,10), (12,11) is ignored and (14,11) shows the box. Once marqueeMoved is true, every
        // move redraws.
        if (!marqueeMoved &&
            Math.Abs(current.X - marqueeStart.X) < 3 &&
            Math.Abs(current.Y - marqueeStart.Y) < 3)
            return;

        marqueeMoved = true;
        var rect = CreateSelectionRect(marqueeStart, current);
        Canvas.SetLeft(MarqueeSelection, rect.Left);
        Canvas.SetTop(MarqueeSelection, rect.Top);
        MarqueeSelection.Width = rect.Width;
        MarqueeSelection.Height = rect.Height;
        MarqueeSelection.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Collapses the box and also zeroes its size, so the next drag starts from an empty rectangle.
    /// </summary>
    private void HideMarqueeSelection()
    {
        MarqueeSelection.Visibility = Visibility.Collapsed;
        MarqueeSelection.Width = 0;
        MarqueeSelection.Height = 0;
    }

    /// <summary>
    /// Keeps a point inside DrawGrid: with an ActualWidth of 500, x = -20 becomes 0 and x = 600
    /// becomes 500, and likewise for y.
    /// </summary>
    private Point ClampToSelectionSurface(Point point)
    {
        return new Point(
            Math.Max(0, Math.Min(DrawGrid.ActualWidth, point.X)),
            Math.Max(0, Math.Min(DrawGrid.ActualHeight, point.Y)));
    }

    /// <summary>
    /// Normalizes any two corners: start (50,40) and end (10,70) give a rectangle at (10,40) sized
    /// 40x30.
    /// </summary>
    private static Rect CreateSelectionRect(Point start, Point end)
    {
        return new Rect(
            new Point(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y)),
            new Point(Math.Max(start.X, end.X), Math.Max(start.Y, end.Y)));
    }

    /// <summary>
    /// Without toggling, the selection becomes every non-group element the box touches. With
    /// toggling, it becomes the symmetric difference of the currently marked elements and the
    /// matches.
    /// </summary>
    private void ApplyMarqueeSelection(Rect selectionBounds, bool toggleSelection)
    {
        var editor = PreviewElement.pelem;
        if (editor == null)
            return;

        var matches = editor.Elements
            .Where(element => element != null && element.id != PrintElement.ID_GROUP)
            .Where(element => ElementIntersectsSelection(element, selectionBounds))
            .ToList();

        if (!toggleSelection)
        {
            SetEditorSelection(matches);
            return;
        }

        // Worked case: marked {A,B} and box matches {B,C}; B is already in the set so Add fails
        // and it is removed, while C is added, leaving {A,C}.
        var selectedIds = new HashSet<string>(editor.Elements
            .Where(element => element != null && element.id != PrintElement.ID_GROUP && element.marked)
            .Select(element => element.GUID));

        foreach (var element in matches)
        {
            if (!selectedIds.Add(element.GUID))
                selectedIds.Remove(element.GUID);
        }

        // The final selection is passed in Elements order, not in the order the toggle visited
        // them.
        SetEditorSelection(editor.Elements.Where(element => element != null &&
                                                             element.id != PrintElement.ID_GROUP &&
                                                             selectedIds.Contains(element.GUID)));
    }

    /// <summary>
    /// Tests the element's label visual as drawn, transformed into DrawGrid coordinates so zoom and
    /// other transforms are included. Hidden, zero-sized or unlabeled elements never match.
    /// </summary>
    private bool ElementIntersectsSelection(PrintElement element, Rect selectionBounds)
    {
        var visual = element.label as FrameworkElement;
        if (visual == null || !visual.IsVisible || visual.ActualWidth <= 0 || visual.ActualHeight <= 0)
            return false;

        try
        {
            var bounds = visual.TransformToAncestor(DrawGrid)
                .TransformBounds(new Rect(new Point(0, 0), visual.RenderSize));
            return selectionBounds.IntersectsWith(bounds);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Filters out nulls and groups, removes duplicates, clears the current selection and any old
    /// group, then applies one of three cases. No element clears lastElement, one element becomes
    /// current with its label, and two or more are gathered into a new group.
    /// </summary>
    private void SetEditorSelection(IEnumerable<PrintElement> elements)
    {
        var editor = PreviewElement.pelem;
        if (editor == null)
            return;

        var selected = elements
            .Where(element => element != null && element.id != PrintElement.ID_GROUP)
            .Distinct()
            .ToList();

        editor.curElement = null;
        editor.curLabel = null;
        editor.Elements.RemoveAll(element => element.id == PrintElement.ID_GROUP);

        if (selected.Count == 0)
        {
            editor.lastElement = null;
        }
        else if (selected.Count == 1)
        {
            editor.curLabel = selected[0].label;
            editor.curElement = selected[0];
        }
        else
        {
            var group = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_GROUP);
            group.cGroupElements.AddRange(selected);
            // The group is inserted at index 0, where the Ctrl-click handler looks it up with
            // FirstOrDefault.
            editor.Elements.Insert(0, group);
            editor.curLabel = selected[0].label;
            editor.curElement = group;
        }

        RefreshCanvasRuler();
    }

    /// <summary>
    /// Handles a press on an element's grid: Ctrl toggles group membership, a press on a member of
    /// the current group drags the group, a single click selects and starts dragging, and a double
    /// click may start in-place editing.
    /// </summary>
    private void label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (Keyboard.IsKeyDown(Key.Space))
                return;

            var diff = DateTime.Now - lastMouseDownTime;
            lastMouseDownTime = DateTime.Now;

            var grid = (Grid)sender;
            var element = PreviewElement.GetElementByUid(grid.Uid, PreviewElement.pelem.Elements);
            if (element == null)
                return;

            if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) &&
                e.LeftButton == MouseButtonState.Pressed)
            {
                // Reuses an existing group or creates one at the front of Elements.
                var group = PreviewElement.pelem.Elements.FirstOrDefault(item =>
                    item.id == PrintElement.ID_GROUP);
                if (group == null)
                {
                    group = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_GROUP);
                    PreviewElement.pelem.Elements.Insert(0, group);
                }

                // When the group is still empty, the previously selected single element
                // (lastElement) is added first, so Ctrl-clicking a second element groups both.
                if (group.cGroupElements.Count == 0 &&
                    PreviewElement.pelem.lastElement != null &&
                    PreviewElement.pelem.lastElement.id != PrintElement.ID_GROUP &&
                    !group.cGroupElements.Contains(PreviewElement.pelem.lastElement))
                    group.cGroupElements.Add(PreviewElement.pelem.lastElement);

                PreviewElement.pelem.curLabel = grid;

                if (!group.cGroupElements.Contains(element))
                {
                    group.cGroupElements.Add(element);
                }
                else
                {
                    // Ctrl-clicking a member again removes it. If that empties the group, the
                    // group is dropped, selection state is cleared and curElement becomes null.
                    group.cGroupElements.Remove(element);
                    if (group.cGroupElements.Count == 0)
                    {
                        PreviewElement.pelem.Elements.RemoveAll(item =>
                            item.id == PrintElement.ID_GROUP);
                        group = null;
                        PreviewElement.pelem.curLabel = null;
                        PreviewElement.pelem.lastElement = null;
                    }
                }

                PreviewElement.pelem.curElement = group;
            }
            else
            {
                // A plain press on a member of the current group keeps the group intact and drags
                // it as a whole.
                var pressOnGroupMember = PreviewElement.pelem.curElement?.id == PrintElement.ID_GROUP &&
                                         PreviewElement.pelem.curElement.cGroupElements.Contains(element);
                //Одинарное нажатие ЛКМ
                if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 1 && pressOnGroupMember)
                {
                    offset = e.GetPosition(ICpreview);
                    draggingElement = true;
                    pastedElement = false;
                }
                else
                {
                    //Одинарные события
                    PreviewElement.pelem.Elements.RemoveAll(item =>
                        item.id == PrintElement.ID_GROUP); // Удаляем группу
                    if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 1)
                    {
                        offset = e.GetPosition(ICpreview);
                        draggingElement = true;
                        pastedElement = false;


                        PreviewElement.pelem.curLabel = grid;

                        if (!ReferenceEquals(PreviewElement.pelem.curElement, element))
                            PreviewElement.pelem.curElement = element;
                        // Captures the mouse on the grid so moves keep arriving during the drag,
                        // until label_MouseLeftButtonUp releases it.
                        PreviewElement.pelem.curLabel.CaptureMouse();
                    }
                    //Двойные события
                    else if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
                    {
                        // Line and rectangle elements are never made editable. editingInPlace is
                        // set only when MakeElementEditable reports success, and it then blocks
                        // box selection and dragging.
                        if (PreviewElement.pelem.curElement?.id != PrintElement.ID_LINE)
                        {
                            if (PreviewElement.pelem.curElement?.id != PrintElement.ID_RECT)
                            {
                                if (PreviewElement.pelem.MakeElementEditable(PreviewElement.pelem.curElement, grid))
                                    editingInPlace = true;
                            }
                        }
                    }
                }
            }

            RefreshCanvasRuler();
            e.Handled = true;
        }
        catch (Exception exception)
        {
            // Any exception in this handler is shown to the user as a message box instead of
            // propagating.
            MessageBox.Show(exception.ToString());
        }
    }

    /// <summary>
    /// Ends any drag and resets offset, which also allows a new Alt-drag copy on the next drag.
    /// </summary>
    private void label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            PreviewElement.pelem.curLabel?.ReleaseMouseCapture();
            draggingElement = false;
            pastedElement = false;
            offset = new Point();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.ToString());
        }
    }

    private void preview_MouseMove(object sender, MouseEventArgs e)
    {
        // During box selection every move only resizes the box and is marked handled, so elements
        // are not dragged.
        if (marqueeSelecting)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                UpdateMarqueeSelection(ClampToSelectionSurface(e.GetPosition(DrawGrid)));
            e.Handled = true;
            return;
        }

        // With Shift held, movement is limited to the axis that first moves more than 2 units.
        // Releasing Shift clears both locks, and CheckIsLock then returns true for both axes.
        var shiftPressed = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        var CheckIsLock = (bool orientation) =>
        {
            if (!shiftPressed)
                return !shiftPressed;

            return orientation;
        };



        if (!shiftPressed)
        {
            _lockPosHorizontal = false;
            _lockPosVertical = false;
        }


        try
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            if (!draggingElement || editingInPlace) return;
            var diff = e.GetPosition(ICpreview) - offset;
            var scale = 100 / slider.Value;
            var currElementY = PreviewElement.pelem.curElement.position_y;
            var deltaY = diff.Y; // delta
            var curElementX = PreviewElement.pelem.curElement.position_x;
            var deltaX = diff.X; // delta
            var limitRight = (bPreviewAll.ActualWidth * scale + bPreview.ActualWidth) / 2;
            var limitLeft = (bPreviewAll.ActualWidth * scale - bPreview.ActualWidth) / 2;
            var limitBottom = (bPreviewAll.ActualHeight * scale + bPreview.ActualHeight) / 2;
            var limitTop = (bPreviewAll.ActualHeight * scale - bPreview.ActualHeight) / 2;


            // X is checked first, so diff (3,3) locks horizontally. Until a lock is chosen,
            // neither axis moves and offset stays put, so diff keeps growing until one axis passes
            // 2.
            if (shiftPressed && !_lockPosVertical && !_lockPosHorizontal)
            {
                if (Math.Abs(diff.X) > 2)
                {
                    _lockPosHorizontal = true;
                }
                else if (Math.Abs(diff.Y) > 2)
                {
                    _lockPosVertical = true;
                }
            }

            // Alt-dragging by at least 1 unit puts a deep copy of the current element on the
            // clipboard and calls Paste(false), only once per drag because pastedElement stays
            // true until mouse up.
            if (!pastedElement && draggingElement)
            {
                //Здесь проиходит копирование при зажатии Alt + клик и перетаскивание по холсту
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                {
                    if (!editingInPlace && PreviewElement.pelem.curElement != null)
                        if ((Math.Abs(deltaY) >= 1 || Math.Abs(deltaX) >= 1))
                        {
                            Clipboard.SetDataObject(PreviewElement.pelem.curElement.DeepCopy());


                            Paste(false);

                            pastedElement = true;
                        }
                }
            }

            if (CheckIsLock(_lockPosHorizontal))
            {
                // Movement is incremental: the delta is added and offset is reset to the current
                // point, so the next move measures only new motion. When only horizontal is
                // allowed, the Y part of the delta is dropped.
                PreviewElement.pelem.curElement.position_x += deltaX;
                offset = e.GetPosition(ICpreview); // New somewhere

                // For each side point of every other element, the first side of the current
                // element with the same floored X or floored Y raises a bPreview change
                // notification and refreshes the label's bindings.
                var currentSides = PreviewElement.pelem.curElement.GetAllSides;
                foreach (var element in PreviewElement.pelem.elements)
                {
                    if (element.GUID != PreviewElement.pelem.curElement.GUID)
                    {
                        foreach (var elementSide in element.GetAllSides)
                        {
                            var sidePoint = elementSide.Key;
                            foreach (var compareElement in currentSides)
                            {
                                if (Math.Floor(elementSide.Value.X) == Math.Floor(compareElement.Value.X) ||
                                    Math.Floor(elementSide.Value.Y) == Math.Floor(compareElement.Value.Y))
                                {

                                    var guideline = new Line()
                                    {
                                        X1 = Math.Floor(elementSide.Value.X), Y1 = Math.Floor(elementSide.Value.Y),
                                        StrokeThickness = 2, Stroke = Brushes.Red, X2 = Math.Floor(compareElement.Value.X), Y2 = Math.Floor(compareElement.Value.Y)
                                    };

                                    OnPropertyChanged("bPreview");

                                    if (PreviewElement.pelem.curElement?.id != PrintElement.ID_BAR)
                                        WpfUtils.UpdateAllBindings(PreviewElement.pelem.curLabel);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (CheckIsLock(_lockPosVertical))
            {
                PreviewElement.pelem.curElement.position_y += deltaY;
                offset = e.GetPosition(ICpreview);
            }

            // Bar elements skip the binding refresh after a move, while all other types have their
            // label bindings updated to the new position.
            if (PreviewElement.pelem.curElement?.id != PrintElement.ID_BAR)
                WpfUtils.UpdateAllBindings(PreviewElement.pelem.curLabel);

            RefreshCanvasRuler();
        }
        catch (Exception)
        {

        }
    }

    #endregion

    private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
    {
    }
}
