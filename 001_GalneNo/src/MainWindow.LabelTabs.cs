/*
 * Handles the label editor's keyboard nudging, clipboard pasting and canvas ruler and outline
 * refresh, and manages the set of open label tabs in the main window. The canvas always edits one
 * live document, PreviewElement.pelem. Each LabelTab holds a deep copy of its document plus
 * references to that document's undo and redo lists. StoreActiveLabelTab must run before pelem is
 * replaced so the active tab's snapshot is current. Switching, closing and creating tabs go
 * through ActivateLabelTab or AddCurrentLabelAsTab, which swap or copy pelem, reattach the
 * PropertyChanged subscription that keeps the tab title and dirty flag in step, and rebuild the
 * visible and overflow tab lists. Saving a tab that is not active either writes its stored copy
 * straight to its file or briefly activates it so the normal template save can run.
 */
using c_reader;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Newtonsoft.Json;
using SuzIntegration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.Pkcs;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using Application = System.Windows.Application;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using PrintDialog = System.Windows.Controls.PrintDialog;
using DrawingPoint = System.Drawing.Point;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using System.Net.Mail;
using GalneNo.Utilites;
using Size = System.Windows.Size;
using System.ComponentModel.Design;



namespace GalneNo
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>


    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Arrow keys move the selected canvas element. PreviewKeyDown tunnels, so this runs before
        /// child controls see the key.
        /// </summary>
        private void MainWin_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // While ChzHost is shown, arrow keys are left to that panel and never move canvas
            // elements.
            if (ChzHost is { Visibility: System.Windows.Visibility.Visible })
                return;

            if (e.Key == Key.Down  ||
                e.Key == Key.Left  ||
                e.Key == Key.Up    ||
                e.Key == Key.Right)
            {
                // Nothing moves while an element is being edited in place, so the edit box keeps
                // the arrow keys for its caret.
                if (PreviewElement.pelem.curElement != null && !editingInPlace)
                {
                    // There are three modes. With the grid toggle on, the element snaps to the
                    // next grid line. With Shift held, it moves by one in position_x/position_y.
                    // Otherwise it moves by one millimetre in position_xmm/position_ymm.
                    if (GridToggle?.IsChecked == true)
                    {
                        double step = GetSelectedGridStepMm();
                        if (e.Key == Key.Right)
                            PreviewElement.pelem.curElement.position_xmm = MoveToGridStep(PreviewElement.pelem.curElement.position_xmm, step, 1);
                        if (e.Key == Key.Left)
                            PreviewElement.pelem.curElement.position_xmm = MoveToGridStep(PreviewElement.pelem.curElement.position_xmm, step, -1);
                        // Up decreases and Down increases the Y coordinate, so Y grows downward on
                        // the canvas.
                        if (e.Key == Key.Up)
                            PreviewElement.pelem.curElement.position_ymm = MoveToGridStep(PreviewElement.pelem.curElement.position_ymm, step, -1);
                        if (e.Key == Key.Down)
                            PreviewElement.pelem.curElement.position_ymm = MoveToGridStep(PreviewElement.pelem.curElement.position_ymm, step, 1);
                    }
                    else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (e.Key == Key.Right)
                            PreviewElement.pelem.curElement.position_x++;
                        if (e.Key == Key.Left)
                            PreviewElement.pelem.curElement.position_x--;
                        if (e.Key == Key.Up)
                            PreviewElement.pelem.curElement.position_y--;
                        if (e.Key == Key.Down)
                            PreviewElement.pelem.curElement.position_y++;
                    }
                    else
                    {
                        if (e.Key == Key.Right)
                            PreviewElement.pelem.curElement.position_xmm++;
                        if (e.Key == Key.Left)
                            PreviewElement.pelem.curElement.position_xmm--;
                        if (e.Key == Key.Up)
                            PreviewElement.pelem.curElement.position_ymm--;
                        if (e.Key == Key.Down)
                            PreviewElement.pelem.curElement.position_ymm++;
                    }

                    // Each move re-runs the out-of-bounds check and redraws the ruler. Marking the
                    // key handled stops WPF from also using it for focus navigation or scrolling.
                    MakeCheckOutOfSizeAllElements(PreviewElement.pelem.curElement);
                    RefreshCanvasRuler();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Returns the next grid line strictly past the current position in the given direction.
        /// For example, with step 5 and current 7, moving forward gives floor(1.4)+1=2, so 10, and
        /// moving backward gives ceil(1.4)-1=1, so 5.
        /// </summary>
        private static double MoveToGridStep(double currentMm, double stepMm, int direction)
        {
            // A zero or negative step cannot define a grid, so the position just moves by one
            // millimetre in the given direction.
            if (stepMm <= 0)
                return currentMm + direction;

            double steps = currentMm / stepMm;
            // The 0.000001 tolerance treats a value sitting on a grid line, even with float error,
            // as on that line. For example, 9.9999999/5 floors to 2 after the tolerance, giving 15
            // rather than 10. Without it, the element would stay put.
            if (direction > 0)
                return (Math.Floor(steps + 0.000001) + 1) * stepMm;

            return (Math.Ceiling(steps - 0.000001) - 1) * stepMm;
        }

        /// <summary>
        /// The ruler origin must be updated before grid settings are applied and the ruler is
        /// redrawn, so the redraw uses the current canvas offset and zoom.
        /// </summary>
        private void RefreshCanvasRuler()
        {
            UpdateCanvasRulerOrigin();
            ApplyGridSettingsToRuler();
            canvasRuler?.InvalidateVisual();
        }

        /// <summary>
        /// Keeps the label outline one device pixel thick at any zoom by setting the border to the
        /// inverse of the on-screen scale.
        /// </summary>
        private void LabelOutline_LayoutUpdated(object sender, EventArgs e)
        {
            // PointToScreen throws when the element is not connected to a presentation source, for
            // example before the window is shown.
            if (brd_board == null || PresentationSource.FromVisual(brd_board) == null)
                return;

            // These measure how many screen pixels one layout unit spans in each direction. At
            // 200% zoom, one unit spans 2 pixels, so the thickness becomes 0.5.
            Point origin = brd_board.PointToScreen(new Point(0, 0));
            double horizontal = (brd_board.PointToScreen(new Point(1, 0)) - origin).Length;
            double vertical = (brd_board.PointToScreen(new Point(0, 1)) - origin).Length;

            if (!double.IsFinite(horizontal) || !double.IsFinite(vertical) || horizontal <= 0 || vertical <= 0)
                return;

            double left = 1 / horizontal;
            double top = 1 / vertical;
            Thickness borderThickness = brd_board.BorderThickness;

            // The thickness is only reassigned when it really differs. A new BorderThickness
            // causes another layout pass and another LayoutUpdated, so reassigning every time
            // would keep layout running.
            if (Math.Abs(borderThickness.Left - left) > 0.0001 || Math.Abs(borderThickness.Top - top) > 0.0001)
                brd_board.BorderThickness = new Thickness(left, top, left, top);
        }

        /// <summary>
        /// Tells the ruler where the preview's top-left corner lies inside DrawGrid and what the
        /// zoom factor is. A slider value of 150 becomes a scale of 1.5; with no slider, the scale
        /// is 1.0.
        /// </summary>
        private void UpdateCanvasRulerOrigin()
        {
            if (canvasRuler == null || bPreview == null || DrawGrid == null)
                return;

            // TranslatePoint can throw when the two elements share no visual ancestor. Such errors
            // are ignored, and the ruler keeps its previous origin and zoom.
            try
            {
                Point canvasOrigin = bPreview.TranslatePoint(new Point(0, 0), DrawGrid);
                canvasRuler.CanvasOriginX = canvasOrigin.X;
                canvasRuler.CanvasOriginY = canvasOrigin.Y;
                canvasRuler.ZoomScale = slider != null ? slider.Value / 100.0 : 1.0;
            }
            catch
            {
            }
        }
        private void MainWin_KeyUp(object sender, System.Windows.Input.KeyEventArgs e) 
        {
           
        }
        private void MainWin_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {


        }
        /// <summary>
        /// Pastes a PrintElement from the clipboard, either a single element or a group. With clear
        /// set, the clipboard is emptied and nothing stays selected. Without it, the pasted item is
        /// selected so it can be pasted again. Exceptions are logged, not rethrown.
        /// </summary>
        private void Paste(bool clear = true)
        {

            try
            {
                // The clipboard format name is the PrintElement type's full name, so only data
                // placed under that format is pasted.
                if (System.Windows.Clipboard.GetDataObject().GetDataPresent(typeof(PrintElement).FullName))
                {
                    PrintElement pasted = (PrintElement)System.Windows.Clipboard.GetDataObject().GetData(typeof(PrintElement).FullName);


                    if (pasted?.id == PrintElement.ID_GROUP)
                    {


                        // Any existing group entry is removed first. The lookup that follows then
                        // finds none, and a new group element with a fresh GUID is created.
                        PreviewElement.pelem.Elements.RemoveAll(element => element.id == PrintElement.ID_GROUP);
                        PrintElement group = PreviewElement.pelem.Elements.FirstOrDefault(item => item.id == PrintElement.ID_GROUP);

                        if (group == null)
                        {
                            group = new PrintElement(PrintElement.GetGuid(4, 4, true, 16), PrintElement.ID_GROUP);

                        }



                        // Each member is shifted by 18 and 15 in position_x/position_y so the copy
                        // does not sit exactly on the original. It also gets a new GUID and the
                        // next free name so it does not collide with existing elements.
                        foreach (PrintElement member in pasted.cGroupElements)
                        {
                            member.position_x += 18;
                            member.position_y += 15;
                            member.GUID = PrintElement.GetGuid(4, 4, true, 16);
                            member.name = PreviewElement.pelem.GetNextElementName(member.DefaultName);

                            // Lines and rectangles are inserted at the start of the element list,
                            // and every other element type is appended at the end.
                            if (member.id == PrintElement.ID_LINE || member.id == PrintElement.ID_RECT)
                            {
                                PreviewElement.pelem.Elements.Insert(0, member);

                            }
                            else
                            {

                                PreviewElement.pelem.Elements.Add(member);
                            }

                            // This runs once per member. The clipboard has already been read into
                            // pasted, so clearing it inside the loop does not affect the members
                            // still being added.
                            if (clear)
                            {
                                System.Windows.Clipboard.Clear();
                                PreviewElement.pelem.curLabel = null;

                            }

                            if (!group.cGroupElements.Contains(member))
                            {
                                group.cGroupElements.Add(member);
                            }
                        }

                        ICpreview.Items.Refresh();
                        // The group is inserted at index 0 after all its members have been added.
                        PreviewElement.pelem.Elements.Insert(0, group);

                        // A background thread waits about 30 ms and then sets the selection on the
                        // UI thread, so the selection happens after the refresh queued above. When
                        // not clearing, the group is deep-copied back to the clipboard so a
                        // repeated paste creates another independent copy.
                        new Thread(() =>
                        {

                            Thread.Sleep(30);
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                PreviewElement.pelem.curElement = clear ? null : group;
                                if (!editingInPlace && PreviewElement.pelem.curElement != null)
                                {
                                    System.Windows.Clipboard.SetDataObject(PreviewElement.pelem.curElement.DeepCopy());
                                }
                            });
                        }).Start();
                    }
                    else
                    {
                        // A single element gets the same 18/15 offset, new GUID and next free name
                        // as group members, and follows the same list-position rule for lines and
                        // rectangles.
                        pasted.position_x += 18;
                        pasted.position_y += 15;
                        pasted.GUID = PrintElement.GetGuid(4, 4, true, 16);
                        pasted.name = PreviewElement.pelem.GetNextElementName(pasted.DefaultName);

                        if (pasted.id == PrintElement.ID_LINE || pasted.id == PrintElement.ID_RECT)
                        {
                            PreviewElement.pelem.Elements.Insert(0, pasted);

                        }
                        else
                        {

                            PreviewElement.pelem.Elements.Add(pasted);
                        }

                        if (clear)
                        {
                            System.Windows.Clipboard.Clear();
                            PreviewElement.pelem.curLabel = null;

                        }

                        PreviewElement.pelem.curElement = clear ? null : pasted;
                        ICpreview.Items.Refresh();
                        // After a single-element paste, in-place editing is always switched off.
                        editingInPlace = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Escape cancels in-place text editing by hiding the edit box without applying its text.
        /// Enter applies the text, and editing ends only if MakeElementUnEditable reports success.
        /// </summary>
        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {   
            if (e.Key == Key.Escape)
            {
                editingInPlace = false;
                (sender as System.Windows.Controls.TextBox).Visibility = System.Windows.Visibility.Hidden;
                ICpreview.Items.Refresh();
                e.Handled = true;
            }

            if (e.Key == Key.Enter)
            {
                if (PreviewElement.MakeElementUnEditable(PreviewElement.pelem.curLabel, AddText))
                    editingInPlace = false;
                e.Handled = true;
            }
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }
        /// <summary>
        /// Recomputes the height of the selected text element from its rendered line count. It
        /// expects the selected label's first child to be a TextBlock.
        /// </summary>
        public void scale_curLabel()
        {
            if (PreviewElement.pelem.curLabel == null || PreviewElement.pelem.curElement == null)
                return;

            Grid grid = PreviewElement.pelem.curLabel;

            PreviewElement.pelem.curElement.lines = (grid.Children[0] as System.Windows.Controls.TextBlock).GetLineCount();
            if (PreviewElement.pelem.curElement.id.Equals(PrintElement.ID_TEXT))
            {
                System.Windows.Media.FontFamily fontFamily = (grid.Children[0] as System.Windows.Controls.TextBlock).FontFamily;
                // The height is font size times LineSpacing times line count, rounded up, divided
                // by PreviewElement.K, plus one, then truncated to int. For example, size 12 with
                // LineSpacing 1.2 and two lines gives ceil(28.8)=29 before the division by K.
                int height = (int)(Math.Ceiling(PreviewElement.pelem.curElement.size * fontFamily.LineSpacing * PreviewElement.pelem.curElement.lines) / PreviewElement.K + 1);
                if (height != PreviewElement.pelem.curElement.height)
                {
                    PreviewElement.pelem.curElement.height = height;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                    });
                }
            }
        }

        private void autoscale(object sender, RoutedEventArgs e)
        {
            scale_curLabel();
        }
        private void TextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// A click on the empty canvas always clears lastElement. A double click also opens the
        /// settings. Any current selection is dropped, any temporary group is removed, and an
        /// in-place text edit is committed first.
        /// </summary>
        private void DrawGrid_Left_Mouse_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PreviewElement.pelem.lastElement = null;
            if (e.ClickCount == 2)
            {
                Settings_Click(null, new RoutedEventArgs());
                e.Handled = true;
            }

            if (PreviewElement.pelem.curElement != null && PreviewElement.pelem.curLabel != null)
            {
                PreviewElement.pelem.Elements.RemoveAll(element => element.id == PrintElement.ID_GROUP);
                
                if (editingInPlace)
                    PreviewElement.MakeElementUnEditable(PreviewElement.pelem.curLabel, AddText);
                PreviewElement.pelem.curLabel = null;
                PreviewElement.pelem.curElement = null;
            }
        }

        /// <summary>
        /// Copies the live editor state into the active tab. The name is synced, a VirtualSave is
        /// made, and the undo/redo lists are handed over by reference. The tab then gets a deep
        /// copy of the document, so later edits to pelem do not change the stored one.
        /// </summary>
        private void StoreActiveLabelTab()
        {
            if (activeLabelTab == null)
                return;

            SyncActiveLabelNameToDocument();
            PreviewElement.pelem.VirtualSave(false);
            activeLabelTab.UndoHistory = PreviewElement.pelem.qBackward;
            activeLabelTab.RedoHistory = PreviewElement.pelem.qForward;
            activeLabelTab.Document = PreviewElement.pelem.DeepCopy(false);
            activeLabelTab.ApplyTitleToDocument();
            activeLabelTab.IsDirty = PreviewElement.pelem.changed;
        }

        /// <summary>
        /// Opens the current pelem as a new active tab with its own fresh, empty undo and redo
        /// lists. Pass false when the outgoing tab has already been stored, as NewLabel_Click does.
        /// </summary>
        private void AddCurrentLabelAsTab(bool storeCurrentBeforeAdd = true)
        {
            if (storeCurrentBeforeAdd)
                StoreActiveLabelTab();

            if (activeLabelTab != null)
                activeLabelTab.IsActive = false;

            // The tab's document is copied before the history reset and VirtualSave below, so the
            // stored copy does not carry the new history lists.
            activeLabelTab = new LabelTab
            {
                Document = PreviewElement.pelem.DeepCopy(false),
                IsActive = true
            };

            PreviewElement.pelem.qBackward = new LinkedList<PreviewElement>();
            PreviewElement.pelem.qForward = new LinkedList<PreviewElement>();
            PreviewElement.pelem.VirtualSave(false);
            activeLabelTab.UndoHistory = PreviewElement.pelem.qBackward;
            activeLabelTab.RedoHistory = PreviewElement.pelem.qForward;
            activeLabelTab.RefreshTitle();
            activeLabelTab.ApplyTitleToDocument();
            activeLabelTab.IsDirty = PreviewElement.pelem.changed;
            LabelTabs.Add(activeLabelTab);
            SubscribeActiveLabelTitleChanges();
            RefreshLabelTabCollections();
        }

        private void PutCurrentLabelIntoTab()
        {
            AddCurrentLabelAsTab(false);
        }

        /// <summary>
        /// Splits tabs by position: the first five go to the visible strip and the rest go to the
        /// overflow list. For example, seven tabs give indices 0–4 visible and 5–6 in overflow. The
        /// two Has* properties are re-raised so bound visibility updates.
        /// </summary>
        private void RefreshLabelTabCollections()
        {
            VisibleLabelTabs.Clear();
            OverflowLabelTabs.Clear();

            for (int i = 0; i < LabelTabs.Count; i++)
            {
                if (i < 5)
                    VisibleLabelTabs.Add(LabelTabs[i]);
                else
                    OverflowLabelTabs.Add(LabelTabs[i]);
            }

            OnPropertyChanged(nameof(HasLabelTabs));
            OnPropertyChanged(nameof(HasOverflowTabs));
        }

        private void LabelTab_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not LabelTab tab)
                return;

            // Clicking the tab that is already active only shows the editor and refreshes it. It
            // does not reload the document, so unsaved edits in pelem are kept.
            if (ReferenceEquals(tab, activeLabelTab))
            {
                ShowEditorWorkspace();
                ICpreview?.Items.Refresh();
                ICpreviewHid?.Items.Refresh();
                RefreshCanvasRuler();
                return;
            }

            ActivateLabelTab(tab, true);
        }

        private void LabelOverflowTab_Click(object sender, RoutedEventArgs e)
        {
            // Overflow entries carry their tab in DataContext rather than Tag. The tab is wrapped
            // in a throwaway element with Tag set so the normal tab-click path can be reused.
            if ((sender as FrameworkElement)?.DataContext is LabelTab tab)
                LabelTab_Click(new FrameworkElement { Tag = tab }, e);
        }

        private void CloseLabelTab_Click(object sender, RoutedEventArgs e)
        {
            // The click is marked handled before anything else so it does not bubble on to parent
            // elements.
            e.Handled = true;
            if ((sender as FrameworkElement)?.Tag is not LabelTab tab)
                return;

            CloseLabelTab(tab);
        }

        /// <summary>
        /// Makes the given tab the live document. Nothing happens while chzWorkspace is busy or
        /// when tab is null. Pass false for storeCurrentBeforeSwitch when the current state must
        /// not be written back, for example after the active tab was closed.
        /// </summary>
        private void ActivateLabelTab(LabelTab tab, bool storeCurrentBeforeSwitch)
        {
            if (chzWorkspace?.IsBusy == true)
                return;

            if (tab == null)
                return;

            if (storeCurrentBeforeSwitch)
                StoreActiveLabelTab();

            if (activeLabelTab != null)
                activeLabelTab.IsActive = false;

            activeLabelTab = tab;
            activeLabelTab.IsActive = true;
            activeLabelTab.ApplyTitleToDocument();
            // pelem becomes a deep copy of the tab's document, so the stored copy stays a snapshot
            // until the next StoreActiveLabelTab. The undo/redo lists, by contrast, are shared
            // with the tab by reference.
            PreviewElement.pelem = activeLabelTab.Document.DeepCopy(false);
            PreviewElement.pelem.qBackward = activeLabelTab.UndoHistory;
            PreviewElement.pelem.qForward = activeLabelTab.RedoHistory;
            PreviewElement.pelem.bk_changed = false;
            // print_pelem gets its own copy so it is not the same object as the editable pelem.
            PreviewElement.print_pelem = PreviewElement.pelem.DeepCopy(false);


            ShowEditorWorkspace();

            // The title subscription is moved to the new pelem object, and bindings, previews,
            // ruler and tab strip are refreshed to show it.
            SubscribeActiveLabelTitleChanges();
            OnPropertyChanged("Elements");
            ICpreview?.Items.Refresh();
            ICpreviewHid?.Items.Refresh();
            WpfUtils.RecursiveUpdateAllBindings(this);
            RefreshCanvasRuler();
            RefreshLabelTabCollections();
           
        }

        /// <summary>
        /// Closing the active tab first stores its state so the unsaved-changes check sees the
        /// latest edits. Cancelling the prompt leaves the tab open and unchanged.
        /// </summary>
        private void CloseLabelTab(LabelTab tab)
        {
            int index = LabelTabs.IndexOf(tab);
            if (index < 0)
                return;

            bool closesActiveTab = ReferenceEquals(tab, activeLabelTab);
            if (closesActiveTab)
                StoreActiveLabelTab();

            if (!ConfirmCloseLabelTab(tab, closesActiveTab))
                return;

            if (closesActiveTab)
            {
                // The subscription is detached and activeLabelTab cleared before removal, so the
                // closed tab stops receiving title and dirty updates.
                DetachActiveLabelTitleChanges();
                activeLabelTab = null;
            }

            LabelTabs.Remove(tab);

            // When the last tab closes, the window returns to the start screen instead of
            // activating another tab.
            if (LabelTabs.Count == 0)
            {
                ShowHomeWorkspaceAfterLastTabClosed();
                RefreshLabelTabCollections();
                return;
            }

            if (closesActiveTab)
            {
                // The tab that took the closed one's place is activated, or the new last tab when
                // the closed one was last. For example, closing index 2 of 4 leaves 3 tabs and
                // activates index 2, the former index 3. Closing index 3 of 4 activates index 2.
                int nextIndex = Math.Min(index, LabelTabs.Count - 1);
                ActivateLabelTab(LabelTabs[nextIndex], false);
            }
            else
            {
                RefreshLabelTabCollections();
            }
        }

        /// <summary>
        /// Returns whether closing may go ahead. Yes saves and closes only if the save succeeds, No
        /// discards the changes, and Cancel aborts. The active tab is judged by the live pelem; an
        /// inactive one by its stored flags.
        /// </summary>
        private bool ConfirmCloseLabelTab(LabelTab tab, bool isActiveTab)
        {
            bool hasUnsavedChanges = isActiveTab
                ? PreviewElement.pelem?.changed == true
                : tab.IsDirty || tab.Document?.changed == true;

            if (!hasUnsavedChanges)
                return true;

            MessageBoxResult result = MessageBox.Show(
                Application.Current.Resources["msgb_errsavetemplnew"] as string,
                title,
                MessageBoxButton.YesNoCancel);

            if (result == MessageBoxResult.Cancel)
                return false;

            if (result == MessageBoxResult.No)
                return true;

            return SaveLabelTab(tab, isActiveTab);
        }

        /// <summary>
        /// Saves the tab and reports success. The active tab uses SaveTemplate. An inactive tab
        /// with a file path writes its stored copy directly. An inactive tab without a path is
        /// briefly activated so SaveTemplate can run, then the previously active tab is restored.
        /// </summary>
        private bool SaveLabelTab(LabelTab tab, bool isActiveTab)
        {
            if (tab?.Document == null)
                return false;

            if (isActiveTab)
                return SaveTemplate();

            tab.ApplyTitleToDocument();

            if (!string.IsNullOrWhiteSpace(tab.Document.fullName))
            {
                if (!SavePreviewElementDocument(tab.Document, tab.Document.fullName))
                    return false;

                tab.Document.changed = false;
                tab.IsDirty = false;
                return true;
            }

            LabelTab previousActiveTab = activeLabelTab;
            // Activating with true stores the current active tab first, so its edits survive the
            // temporary switch. StoreActiveLabelTab afterwards writes the save result back into
            // the tab being saved.
            ActivateLabelTab(tab, true);
            bool saved = SaveTemplate();
            StoreActiveLabelTab();

            if (previousActiveTab != null && LabelTabs.Contains(previousActiveTab))
                ActivateLabelTab(previousActiveTab, false);

            return saved;
        }

        /// <summary>
        /// Writes the document as JSON when the file extension is .json in any letter case, and
        /// with BinaryFormatter otherwise. FileMode.Create overwrites an existing file. Only on
        /// success are changed cleared and fullName updated.
        /// </summary>
        private bool SavePreviewElementDocument(PreviewElement document, string fileName)
        {
            try
            {
                if (string.Equals(Path.GetExtension(fileName), ".json", StringComparison.OrdinalIgnoreCase))
                {
                    File.WriteAllText(fileName, JsonConvert.SerializeObject(document));
                }
                else
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    using (Stream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        formatter.Serialize(stream, document);
                    }
                }

                document.changed = false;
                document.fullName = fileName;
                return true;
            }
            catch (Exception ex)
            {
                // On failure, the message shows the exception text, false is returned, and the
                // document's flags and path stay as they were.
                MessageBox.Show(Application.Current.Resources["msgb_errsave"] as string + ex);
                return false;
            }
        }

        /// <summary>
        /// Switches back to the start screen once no tabs remain. first_start is set so the next
        /// new-label command does not ask to save.
        /// </summary>
        private void ShowHomeWorkspaceAfterLastTabClosed()
        {
            StartGrid.Visibility = System.Windows.Visibility.Visible;
            MGrid.Visibility = System.Windows.Visibility.Hidden;
            PreviewElement.pelem.first_start = true;
            PreviewElement.pelem.changed = false;
            DisableButtonMenu();
            Home.IsEnabled = true;
        }

        /// <summary>
        /// Only one document is listened to at a time. The old handler is removed first so it is
        /// never attached twice, and the current title is applied at once.
        /// </summary>
        private void SubscribeActiveLabelTitleChanges()
        {
            DetachActiveLabelTitleChanges();
            // The subscribed object is kept in its own field because pelem is reassigned on every
            // tab switch. Without it, the handler could not be removed from the old document.
            tabTitleSubscribedDocument = PreviewElement.pelem;

            if (tabTitleSubscribedDocument != null)
                tabTitleSubscribedDocument.PropertyChanged += ActiveLabelDocument_PropertyChanged;

            UpdateActiveLabelTabTitleFromDocument();
        }

        private void DetachActiveLabelTitleChanges()
        {
            if (tabTitleSubscribedDocument != null)
            {
                tabTitleSubscribedDocument.PropertyChanged -= ActiveLabelDocument_PropertyChanged;
                tabTitleSubscribedDocument = null;
            }
        }

        private void PrepareForNewLabelTab()
        {
            DetachActiveLabelTitleChanges();
        }

        /// <summary>
        /// A Name change updates the tab title, which also refreshes the dirty state. A change to
        /// the changed flag only updates the dirty state.
        /// </summary>
        private void ActiveLabelDocument_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PreviewElement.Name))
            {
                UpdateActiveLabelTabTitleFromDocument();
                return;
            }

            if (e.PropertyName == nameof(PreviewElement.changed))
                UpdateActiveLabelTabDirtyState();
        }

        private void UpdateActiveLabelTabTitleFromDocument()
        {
            if (activeLabelTab == null || PreviewElement.pelem == null)
                return;

            // If the tab has no stored document yet, it gets a full copy. Otherwise only the name
            // is copied into the existing snapshot.
            if (activeLabelTab.Document == null)
                activeLabelTab.Document = PreviewElement.pelem.DeepCopy(false);
            else
                activeLabelTab.Document.Name = PreviewElement.pelem.Name;

            activeLabelTab.RefreshTitle();
            UpdateActiveLabelTabDirtyState();
        }

        /// <summary>
        /// Mirrors pelem.changed into both the tab's IsDirty and its stored document, so the close
        /// prompt sees the same state either way.
        /// </summary>
        private void UpdateActiveLabelTabDirtyState()
        {
            if (activeLabelTab == null || PreviewElement.pelem == null)
                return;

            activeLabelTab.IsDirty = PreviewElement.pelem.changed;

            if (activeLabelTab.Document != null)
                activeLabelTab.Document.changed = PreviewElement.pelem.changed;
        }

        /// <summary>
        /// A non-blank document name wins and becomes the tab title without trailing asterisks or
        /// spaces. For example, " Label 2 *" becomes "Label 2". If the name is blank, the tab title
        /// is copied back into the document.
        /// </summary>
        private void SyncActiveLabelNameToDocument()
        {
            if (activeLabelTab == null || PreviewElement.pelem == null)
                return;

            string documentName = PreviewElement.pelem.Name?.Trim();
            if (!string.IsNullOrWhiteSpace(documentName))
            {
                activeLabelTab.Title = documentName.TrimEnd('*').TrimEnd();
                return;
            }

            if (!string.IsNullOrWhiteSpace(activeLabelTab.Title))
                PreviewElement.pelem.Name = activeLabelTab.Title;
        }

        /// <summary>
        /// Builds a file name with the .upt extension. Characters invalid in file names become
        /// underscores, and a blank name becomes "template". For example, "a/b" becomes "a_b.upt".
        /// </summary>
        private string GetSafeTemplateFileName(string templateName)
        {
            string safeName = string.IsNullOrWhiteSpace(templateName) ? "template" : templateName.Trim();

            foreach (char invalidChar in Path.GetInvalidFileNameChars())
                safeName = safeName.Replace(invalidChar, '_');

            return string.IsNullOrWhiteSpace(safeName) ? "template.upt" : safeName + ".upt";
        }

        /// <summary>
        /// Returns the first name not used by an open tab, comparing case-insensitively and
        /// ignoring trailing asterisks. For example, with tabs "New label" and "New label 2*", the
        /// result is "New label 3". The resource text is used as the base, with a UiText fallback.
        /// </summary>
        private string GetNextLabelName()
        {
            string baseName = Application.Current.Resources["m_new_label"] as string ?? UiText.Get("label_new");
            int index = 1;
            string name = baseName;

            while (LabelTabs.Any(tab => string.Equals((tab.Title ?? "").TrimEnd('*'), name, StringComparison.CurrentCultureIgnoreCase)))
            {
                index++;
                name = $"{baseName} {index}";
            }

            return name;
        }

        /// <summary>
        /// Same numbering as GetNextLabelName, but based on the new-card resource text, with no
        /// fallback.
        /// </summary>
        private string GetNextCardName()
        {
            string baseName = Application.Current.Resources["m_new_card"] as string;
            int index = 1;
            string name = baseName;

            while (LabelTabs.Any(tab => string.Equals((tab.Title ?? "").TrimEnd('*'), name, StringComparison.CurrentCultureIgnoreCase)))
            {
                index++;
                name = $"{baseName} {index}";
            }

            return name;
        }

        /// <summary>
        /// The flag steers NewLabel_Click into the card path. The finally block resets it even if
        /// creation throws, so a later plain new-label click is not treated as a card.
        /// </summary>
        private void CardButton_Click(object sender, RoutedEventArgs e)
        {
            createCardRequested = true;
            try
            {
                NewLabel_Click(sender, e);
            }
            finally
            {
                createCardRequested = false;
            }
        }

        /// <summary>
        /// Creates a new label or card document in its own tab. The current tab is stored first so
        /// it stays open. The title subscription is detached so the new document's edits cannot
        /// retitle the old tab.
        /// </summary>
        private void NewLabel_Click(object sender, RoutedEventArgs e)
        {
            // Asks about unsaved work only when the document has changed and is not the initial
            // placeholder. Yes runs Save As, No continues and discards the changes, Cancel stops.
            if (PreviewElement.pelem.changed && !PreviewElement.pelem.first_start)
            {
                MessageBoxResult result = System.Windows.MessageBox.Show(Application.Current.Resources["msgb_errsavetemplnew"] as string, title, MessageBoxButton.YesNoCancel);

                if (result == MessageBoxResult.Cancel)
                    return;

                if (result == MessageBoxResult.Yes)
                    SaveAs_Click(null, null);

            }

            StoreActiveLabelTab();
            PrepareForNewLabelTab();
            slider.Value = 100;

            // Server and scanner modes are switched off, and the HTTP server and barcode scanner
            // are stopped, before the new document is prepared.
            PreviewElement.pelem.server_mode = PreviewElement.pelem.scaner_mode = false;
            HttpServer.stop_postec();
            DeInitBarcodeScaner();
            

                Application.Current.Dispatcher.Invoke(() => {
                   

                    WpfUtils.RecursiveUpdateAllBindings(this);
                });


            // For a card, create_new is forced on. For a label, the settings dialog runs, and
            // create_new as left after it decides whether a document is created.
            if (createCardRequested)
            {
                create_new = true;
                PreviewElement.pelem.PrepareNewDocument(true);
                PreviewElement.pelem.Name = GetNextCardName();
            }
            else
            {
                Settings_Click(null, null);
                if (create_new)
                    PreviewElement.pelem.PrepareNewDocument(false);
            }

            // When no new document was created, the subscription to the current document is
            // restored, since it was detached above.
            if (!create_new)
                SubscribeActiveLabelTitleChanges();

            if (create_new)
            {
                // The new document starts empty with no selection, no Excel data and no file path.
                // It gets a default name only if preparation left it blank.
                PreviewElement.pelem.Elements.Clear();
                PreviewElement.pelem.curElement = null;
                PreviewElement.pelem.curLabel = null;
                PreviewElement.pelem.changed = false;
                PreviewElement.pelem.exceldata = null;
                StartGrid.Visibility = System.Windows.Visibility.Hidden;
                MGrid.Visibility = System.Windows.Visibility.Visible;
                if (string.IsNullOrWhiteSpace(PreviewElement.pelem.Name))
                    PreviewElement.pelem.Name = GetNextLabelName();
                PreviewElement.pelem.fullName = "";
                PreviewElement.pelem.first_start = false;

                EnableButtonMenu();
                // The outgoing tab was already stored above, so the new document is added as a tab
                // without storing again.
                PutCurrentLabelIntoTab();
                ICpreview.Items.Refresh();
            }

            // Only a new document starts a fresh history; a cancelled one keeps the current
            // label's.
            if (create_new)
            {
                PreviewElement.pelem.qForward = new LinkedList<PreviewElement>();
                PreviewElement.pelem.qBackward = new LinkedList<PreviewElement>();
                PreviewElement.pelem.bk_changed = true;
                PreviewElement.pelem.VirtualSave(false);
            }
        }

    }
}
