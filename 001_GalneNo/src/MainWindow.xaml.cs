/*
 * Sits in front of WPF's normal input routing and turns raw mouse and key input into editor
 * actions: selection changes, ending in-place editing, clipboard copy and paste, undo/redo through
 * pelem's VirtualSave/VirtualLoad, delete, escape and printing. These handlers have the
 * PreProcessInput signature and read and write shared state: editingInPlace, the ctrlp guard, and
 * pelem's curElement, curLabel, lastElement and LastId. The enable/disable helpers and
 * RefreshHistoryButtons keep the toolbar and the undo/redo buttons in step with pelem's history
 * queues. QueueHistoryCheckpoint defers a snapshot to Background priority. The menu hover handlers
 * swap button icons between normal and hovered sets, and store the button and its key so that
 * MouseLeave can restore them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;


namespace GalneNo
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs for each staged input before it is routed. It checks keyboard cursor handling
        /// first, then left-button press and release, then PreviewKeyDown chords. Each action that
        /// fires returns at once, so one event triggers at most one editor action from the mouse or
        /// chord sections.
        /// </summary>
        private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            // Any exception from the checks below is logged through Log.Write. The handler then
            // returns normally, so the input still goes on through the pipeline unless it was
            // cancelled.
            try
            {
                // InputEventArgs derives from RoutedEventArgs, so the cast on the next line cannot
                // fail for a staged item.
                InputEventArgs inputEvent = e.StagingItem.Input;

                RoutedEvent evRoute = ((RoutedEventArgs)inputEvent).RoutedEvent;
                if (evRoute == Keyboard.KeyDownEvent)
                {
                    // Keyboard.IsKeyDown reads the current keyboard state, not this event's own
                    // key. While Tab is held, the key-down input is cancelled and never routed.
                    if (Keyboard.IsKeyDown(Key.Tab))
                    { e.Cancel(); return; }

                    // The else belongs to the Space test. With Space down and the pointer over
                    // bPreviewAll, the cursor becomes Hand. With Space down elsewhere, the cursor
                    // is left unchanged. Any other key-down resets it to Arrow.
                    if (Keyboard.IsKeyDown(Key.Space))
                    { if (bPreviewAll.IsMouseOver) { Cursor = Cursors.Hand; return; } }
                    else Cursor = Cursors.Arrow;
                }
                if (evRoute == Keyboard.KeyUpEvent)
                {
                    // Releasing Space restores the Arrow cursor whatever the pointer is over.
                    if (Keyboard.IsKeyUp(Key.Space)) Cursor = Cursors.Arrow;
                }

                MouseButtonEventArgs mbe = inputEvent as MouseButtonEventArgs;
                if (mbe != null)
                {
                    // Only the left button drives selection and snapshots. Other buttons return
                    // here and skip the PreviewKeyDown section, which could not match a mouse
                    // event anyway.
                    if (mbe.ChangedButton != MouseButton.Left) return;

                    if (evRoute == Mouse.MouseDownEvent)
                    {
                        if (editingInPlace &&
                            c_reader.PreviewElement.pelem.curElement != null &&
                            c_reader.PreviewElement.pelem.curLabel != null)
                        {
                            bool unselect = !c_reader.PreviewElement.pelem.curLabel.IsMouseOver;
                            bool at_menu = e.InputManager.IsInMenuMode;
                            // While editing (editingInPlace), a press outside the edited label ends editing.
                            // Presses while a menu is open are ignored so picking a menu item does
                            // not commit the edit. editingInPlace is cleared only when MakeElementUnEditable
                            // reports success.
                            if (unselect && !at_menu && c_reader.PreviewElement.MakeElementUnEditable(c_reader.PreviewElement.pelem.curLabel, AddText)) editingInPlace = false;
                            // Returning here keeps an edit-mode press out of the selection logic
                            // below, even when the press did not end editing.
                            return;
                        }

                        // Selection handling runs only outside edit mode and only when both a
                        // current element and its label exist.
                        if (!editingInPlace &&
                            c_reader.PreviewElement.pelem.curElement != null &&
                            c_reader.PreviewElement.pelem.curLabel != null)
                        {
                            // Presses on the undo/redo buttons do not update LastId, so the id
                            // recorded before undo or redo stays in place.
                            if (!ctrlz.IsMouseOver &&
                                !ctrly.IsMouseOver)
                            {
                                if (c_reader.PreviewElement.pelem.curElement.GUID != c_reader.PreviewElement.pelem.LastId)
                                {
                                    c_reader.PreviewElement.pelem.LastId = c_reader.PreviewElement.pelem.curElement.GUID;
                                }
                            }
                            // A group selection (id equal to ID_GROUP) is dropped by any press
                            // outside MGrid. The group entries are removed from Elements, and all
                            // three selection references are cleared, lastElement included.
                            if (!MGrid.IsMouseOver && c_reader.PreviewElement.pelem.curElement.id == c_reader.PrintElement.ID_GROUP)
                            {
                                c_reader.PreviewElement.pelem.Elements.RemoveAll(element => element.id == c_reader.PrintElement.ID_GROUP);
                                c_reader.PreviewElement.pelem.curLabel = null;
                                c_reader.PreviewElement.pelem.curElement = null;
                                c_reader.PreviewElement.pelem.lastElement = null;
                            }
                            else
                            {
                                // Otherwise the selection is cleared only when the press misses
                                // ra, the current label, CurPanel and Del. Elements without ra
                                // keep their selection on any press.
                                if (c_reader.PreviewElement.pelem.curElement.ra != null)
                                {
                                    if (!c_reader.PreviewElement.pelem.curElement.ra.IsMouseOver)
                                    {
                                        if (!c_reader.PreviewElement.pelem.curLabel.IsMouseOver &&
                                            !CurPanel.IsMouseOver &&
                                            !Del.IsMouseOver)
                                        {
                                            // lastElement is kept if some element's label is under
                                            // the pointer, so clicking another label does not lose
                                            // it. A press on empty space clears it. Group entries
                                            // are removed and curLabel/curElement are reset in
                                            // both cases.
                                            if (c_reader.PreviewElement.pelem.Elements.FirstOrDefault(selectElem => selectElem.label.IsMouseOver) == null) c_reader.PreviewElement.pelem.lastElement = null;
                                            c_reader.PreviewElement.pelem.Elements.RemoveAll(element => element.id == c_reader.PrintElement.ID_GROUP);
                                            c_reader.PreviewElement.pelem.curLabel = null;
                                            c_reader.PreviewElement.pelem.curElement = null;
                                        }

                                    }
                                }
                            }
                        }
                        return;
                    }

                    // On release, a snapshot of the current state is pushed through VirtualSave.
                    // This skips edit mode and releases over ctrlz/ctrly, so pressing undo or redo
                    // does not record a snapshot of its own.
                    if (evRoute == Mouse.MouseUpEvent)
                    {
                        if (!editingInPlace && c_reader.PreviewElement.pelem.curElement != null && c_reader.PreviewElement.pelem.curLabel != null && !ctrlz.IsMouseOver && !ctrly.IsMouseOver)
                            c_reader.PreviewElement.pelem.VirtualSave();
                        return;
                    }
                }

                // This reads the same RoutedEvent as evRoute. Only input that is not a
                // mouse-button event gets here, and the PreviewKeyDown chords are handled below.
                RoutedEvent evRoutePrev = ((RoutedEventArgs)inputEvent).RoutedEvent;

                if (evRoutePrev == Keyboard.PreviewKeyDownEvent)
                {
                    // Either Ctrl key counts. Each chord is tested against the live keyboard
                    // state, in the order written.
                    bool controlPressed = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));

                    if (controlPressed && Keyboard.IsKeyDown(Key.C))
                    {
                        // During in-place editing Ctrl+C is not intercepted, so the edited label
                        // handles its own copy. Otherwise a DeepCopy of curElement is put on the
                        // clipboard.
                        if (!editingInPlace && c_reader.PreviewElement.pelem.curElement != null) Clipboard.SetDataObject(c_reader.PreviewElement.pelem.curElement.DeepCopy());
                        return;
                    }

                    if (controlPressed && Keyboard.IsKeyDown(Key.V))
                    {
                        // After pasting, the new current element is copied to the clipboard again,
                        // unless it is a group. A following Ctrl+V then works from a copy of the
                        // pasted element.
                        Paste();
                        if (!editingInPlace && c_reader.PreviewElement.pelem.curElement != null && c_reader.PreviewElement.pelem.curElement.id != c_reader.PrintElement.ID_GROUP)
                            Clipboard.SetDataObject(c_reader.PreviewElement.pelem.curElement.DeepCopy());
                        return;
                    }

                    if (controlPressed && Keyboard.IsKeyDown(Key.Z))
                    {
                        // Ctrl+Z calls VirtualLoad(false) and Ctrl+Y calls VirtualLoad(true).
                        // These match the backward and forward queues that RefreshHistoryButtons
                        // checks for ctrlz and ctrly.
                        c_reader.PreviewElement.pelem.VirtualLoad(false); return;
                    }

                    if (controlPressed && Keyboard.IsKeyDown(Key.Y))
                    {
                        c_reader.PreviewElement.pelem.VirtualLoad(true); return;
                    }
                    if (Keyboard.IsKeyDown(Key.Delete))
                    {
                        // Delete is left to the edited label during in-place editing. Otherwise it
                        // removes the selected print elements.
                        if (!editingInPlace) DeletePrintElements();
                        return;
                    }
                    if (Keyboard.IsKeyDown(Key.Escape))
                    {
                        // Escape clears the whole selection, group entries included, whether or
                        // not editing is active. editingInPlace itself is not changed here.
                        c_reader.PreviewElement.pelem.Elements.RemoveAll(element => element.id == c_reader.PrintElement.ID_GROUP);
                        c_reader.PreviewElement.pelem.curLabel = null;
                        c_reader.PreviewElement.pelem.curElement = null;
                        c_reader.PreviewElement.pelem.lastElement = null;
                        return;
                    }
                    if (Keyboard.IsKeyDown(Key.F2))
                    {
                        if (c_reader.PreviewElement.pelem.curElement != null && c_reader.PreviewElement.pelem.curLabel != null)
                        {
                            // Edit mode is entered only when MakeElementEditable reports success.
                            // A false result leaves editingInPlace unset, so mouse presses keep
                            // using the selection logic.
                            if (c_reader.PreviewElement.pelem.MakeElementEditable(c_reader.PreviewElement.pelem.curElement, c_reader.PreviewElement.pelem.curLabel))
                            {
                                editingInPlace = true;
                            }
                        }
                        return;
                    }

                    // The ctrlp flag stays set while Print_Click runs, and print_go is checked as
                    // well. A repeated Ctrl+P during printing therefore does not start a second
                    // print. Print_Click is given null sender and args.
                    if (controlPressed && Keyboard.IsKeyDown(Key.P)) { if (!c_reader.PreviewElement.print_pelem.print_go && !ctrlp) { ctrlp = true; Print_Click(null, null); ctrlp = false; } return; }
                }

            }
            catch (Exception ex) { Log.Write(ex); }
        }












        /// <summary>
        /// Performs the same actions as OnPreProcessInput but picks the case by RoutedEvent.Name.
        /// It switches on the name's length, then on one character, before the full string compare.
        /// "MouseDown" has length 9 with 'D' at index 5, "MouseUp" has length 7 starting with 'M',
        /// and "PreviewKeyDown" has length 14. Key branches here do not return, so several held
        /// keys can act on one event. The mouse cases also require the matching button state.
        /// </summary>
        private void OnPreProcessInputByEventName(object sender, PreProcessInputEventArgs e)
        {
            string evName = e.StagingItem.Input.RoutedEvent.Name;

            RoutedEvent evRoute = ((RoutedEventArgs)e.StagingItem.Input).RoutedEvent;
            if (evRoute == Keyboard.KeyDownEvent)
            {
                // The Tab input is cancelled but processing goes on, so the later checks still see
                // the cancelled input.
                if (Keyboard.IsKeyDown(Key.Tab)) e.Cancel();
                if (Keyboard.IsKeyDown(Key.Space)) { if (bPreviewAll.IsMouseOver) { Cursor = Cursors.Hand; return; } }
                else Cursor = Cursors.Arrow;
            }
            if (evRoute == Keyboard.KeyUpEvent)
            {
                if (Keyboard.IsKeyUp(Key.Space)) Cursor = Cursors.Arrow;
            }
            if (evName != null)
            {
                switch (evName.Length)
                {
                    case 9://MouseDown
                        switch (evName[5])
                        {
                            case 'D':
                                if (evName == "MouseDown")
                                {
                                    MouseButtonEventArgs mb = e.StagingItem.Input as MouseButtonEventArgs;
                                    // Besides the left button, the press must report Pressed, so a
                                    // left-button event in any other state is skipped.
                                    if (mb == null || mb.ChangedButton != MouseButton.Left || mb.ButtonState != MouseButtonState.Pressed) break;

                                    // A press outside the edited label commits the edit unless a
                                    // menu is open, the same as in OnPreProcessInput.
                                    if (editingInPlace &&
                                        c_reader.PreviewElement.pelem.curElement != null &&
                                        c_reader.PreviewElement.pelem.curLabel != null)
                                    {
                                        bool unselect = !c_reader.PreviewElement.pelem.curLabel.IsMouseOver;
                                        bool at_menu = e.InputManager.IsInMenuMode;
                                        if (unselect && !at_menu && c_reader.PreviewElement.MakeElementUnEditable(c_reader.PreviewElement.pelem.curLabel, AddText)) editingInPlace = false;
                                        break;
                                    }

                                    if (!editingInPlace &&
                                        c_reader.PreviewElement.pelem.curElement != null &&
                                        c_reader.PreviewElement.pelem.curLabel != null)
                                    {
                                        if (!ctrlz.IsMouseOver &&
                                            !ctrly.IsMouseOver)
                                        {
                                            if (c_reader.PreviewElement.pelem.curElement.GUID != c_reader.PreviewElement.pelem.LastId)
                                            {
                                                c_reader.PreviewElement.pelem.LastId = c_reader.PreviewElement.pelem.curElement.GUID;
                                            }
                                        }
                                        // A group selection is dropped by a press outside MGrid.
                                        // Otherwise the selection is cleared only for presses
                                        // outside ra, the label, CurPanel and Del.
                                        if (!MGrid.IsMouseOver && c_reader.PreviewElement.pelem.curElement.id == c_reader.PrintElement.ID_GROUP)
                                        {
                                            c_reader.PreviewElement.pelem.Elements.RemoveAll(element => element.id == c_reader.PrintElement.ID_GROUP);
                                            c_reader.PreviewElement.pelem.curLabel = null;
                                            c_reader.PreviewElement.pelem.curElement = null;
                                            c_reader.PreviewElement.pelem.lastElement = null;
                                        }
                                        else
                                        {
                                            if (c_reader.PreviewElement.pelem.curElement.ra != null)
                                            {
                                                if (!c_reader.PreviewElement.pelem.curElement.ra.IsMouseOver)
                                                {
                                                    if (!c_reader.PreviewElement.pelem.curLabel.IsMouseOver &&
                                                        !CurPanel.IsMouseOver &&
                                                        !Del.IsMouseOver)
                                                    {
                                                        if (c_reader.PreviewElement.pelem.Elements.FirstOrDefault(selectElem => selectElem.label.IsMouseOver) == null) c_reader.PreviewElement.pelem.lastElement = null;
                                                        c_reader.PreviewElement.pelem.Elements.RemoveAll(element => element.id == c_reader.PrintElement.ID_GROUP);
                                                        c_reader.PreviewElement.pelem.curLabel = null;
                                                        c_reader.PreviewElement.pelem.curElement = null;
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                                break;
                        }
                        break;
                    case 7:
                        switch (evName[0])
                        {
                            case 'M':
                                if (evName == "MouseUp")
                                {
                                    MouseButtonEventArgs mb = e.StagingItem.Input as MouseButtonEventArgs;
                                    // On a MouseUp event the left button's state is Released.
                                    if (mb == null || mb.ChangedButton != MouseButton.Left || mb.ButtonState != MouseButtonState.Released) break;
                                    // The same snapshot rule as OnPreProcessInput: not during
                                    // editing and not over the undo/redo buttons.
                                    if (!editingInPlace &&
                                        c_reader.PreviewElement.pelem.curElement != null &&
                                        c_reader.PreviewElement.pelem.curLabel != null &&
                                        !ctrlz.IsMouseOver &&
                                        !ctrly.IsMouseOver)
                                        c_reader.PreviewElement.pelem.VirtualSave();
                                }
                                break;
                        }
                        break;
                    case 14://PreviewKeyDown
                        if (evName == "PreviewKeyDown")
                        {
                            bool controlPressed = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));

                            // Ctrl+C has no return here, so with Ctrl, C and V all held, both copy
                            // and paste run.
                            if (controlPressed && Keyboard.IsKeyDown(Key.C))
                            {
                                if (!editingInPlace && c_reader.PreviewElement.pelem.curElement != null) Clipboard.SetDataObject(c_reader.PreviewElement.pelem.curElement.DeepCopy());
                            }
                            if (controlPressed && Keyboard.IsKeyDown(Key.V))
                            {
                                Paste();
                                if (!editingInPlace && c_reader.PreviewElement.pelem.curElement != null && c_reader.PreviewElement.pelem.curElement.id != c_reader.PrintElement.ID_GROUP)
                                    Clipboard.SetDataObject(c_reader.PreviewElement.pelem.curElement.DeepCopy());
                            }

                            if (controlPressed && Keyboard.IsKeyDown(Key.Z))
                            {
                                // VirtualLoad is called with no argument here, so the method's
                                // default parameter decides the direction.
                                c_reader.PreviewElement.pelem.VirtualLoad(); 
                            }
                            // Delete, Escape and F2 form one else-if chain, so only the first of
                            // them that is held acts. Ctrl+Y and Ctrl+P are still tested
                            // afterwards.
                            if (Keyboard.IsKeyDown(Key.Delete))
                            {
                                if (!editingInPlace) DeletePrintElements();
                            }
                            else if (Keyboard.IsKeyDown(Key.Escape))
                            {
                                c_reader.PreviewElement.pelem.Elements.RemoveAll(element => element.id == c_reader.PrintElement.ID_GROUP);
                                c_reader.PreviewElement.pelem.curLabel = null;
                                c_reader.PreviewElement.pelem.curElement = null;
                                c_reader.PreviewElement.pelem.lastElement = null;
                            }
                            else if (Keyboard.IsKeyDown(Key.F2))
                            {
                                if (c_reader.PreviewElement.pelem.curElement != null && c_reader.PreviewElement.pelem.curLabel != null)
                                {
                                    if (c_reader.PreviewElement.pelem.MakeElementEditable(c_reader.PreviewElement.pelem.curElement, c_reader.PreviewElement.pelem.curLabel))
                                    {
                                        editingInPlace = true;
                                    }
                                }
                            } 
                            if (controlPressed && Keyboard.IsKeyDown(Key.Y))
                            {
                                c_reader.PreviewElement.pelem.VirtualLoad(true); 
                            }
                            if (controlPressed && Keyboard.IsKeyDown(Key.P)) { if (!c_reader.PreviewElement.print_pelem.print_go && !ctrlp) { ctrlp = true; Print_Click(null, null); ctrlp = false; } }
                        }
                        break;
                }

            }
        }




        /// <summary>
        /// Disables print, undo/redo, save, table, database, setup and the scale controls together.
        /// Because Save ends up disabled, a later RefreshHistoryButtons also keeps ctrlz/ctrly off.
        /// </summary>
        private void DisableButtonMenu()
        {
            BtnPrint.IsEnabled =
            ctrlz.IsEnabled =
            ctrly.IsEnabled =
            SaveAs.IsEnabled =
            Save.IsEnabled =
            Table.IsEnabled =
            DBase.IsEnabled =
            Setup.IsEnabled =
            slider.IsEnabled =
            Scale.IsEnabled = false;
        }

        /// <summary>
        /// After the blanket enable, RefreshHistoryButtons narrows ctrlz and ctrly back to what
        /// pelem's history allows. Without that call they would stay on even with empty queues.
        /// </summary>
        private void EnableButtonMenu()
        {
            BtnPrint.IsEnabled =
            ctrlz.IsEnabled =
            ctrly.IsEnabled =
            SaveAs.IsEnabled =
            Save.IsEnabled =
            Table.IsEnabled =
            DBase.IsEnabled =
            Setup.IsEnabled =
            slider.IsEnabled =
            Scale.IsEnabled = true;
            RefreshHistoryButtons();
        }

        /// <summary>
        /// Captures the active tab now, so the deferred callback can tell whether the user switched
        /// tabs before it ran.
        /// </summary>
        private void QueueHistoryCheckpoint()
        {
            LabelTab tab = activeLabelTab;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                // The checkpoint runs later at Background priority, so the state may have changed
                // by then. It is skipped if another tab became active, an element is in edit mode
                // (editingInPlace), or the start screen is showing.
                if (!ReferenceEquals(tab, activeLabelTab) || editingInPlace || StartGrid.Visibility == Visibility.Visible)
                    return;
                // pelem may be null at that point, and then no snapshot is taken.
                c_reader.PreviewElement.pelem?.VirtualSave();
            }));
        }

        /// <summary>
        /// Calls from other threads are re-posted to the dispatcher, so the control properties are
        /// always set on the UI thread. It returns early while the controls do not exist yet.
        /// </summary>
        public void RefreshHistoryButtons()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)RefreshHistoryButtons);
                return;
            }

            if (ctrlz == null || ctrly == null || StartGrid == null)
                return;

            var pelem = c_reader.PreviewElement.pelem;
            // Both buttons stay disabled on the start screen or while Save is disabled, whatever
            // the queues hold.
            bool labelState = StartGrid.Visibility != Visibility.Visible && Save.IsEnabled;
            // Undo needs more than one backward entry, or one entry with bk_changed set. For
            // example, qBackward.Count 1 with bk_changed false leaves ctrlz disabled, while Count
            // 2 enables it. Redo needs any forward entry.
            ctrlz.IsEnabled = labelState && pelem != null && (pelem.qBackward.Count > 1 || (pelem.bk_changed && pelem.qBackward.Count > 0));
            ctrly.IsEnabled = labelState && pelem != null && pelem.qForward.Count > 0;
        }

        /// <summary>
        /// StartGrid is hidden before EnableButtonMenu runs, so the RefreshHistoryButtons call
        /// inside it sees the start screen as hidden and can enable undo/redo.
        /// </summary>
        private void ShowEditorWorkspace()
        {
            ChzHost.Visibility = Visibility.Collapsed;
            StartGrid.Visibility = Visibility.Hidden;
            MGrid.Visibility = Visibility.Visible;
            // first_start is cleared once the workspace is shown, when pelem exists.
            if (c_reader.PreviewElement.pelem != null) c_reader.PreviewElement.pelem.first_start = false;
            EnableButtonMenu();
            Home.IsEnabled = true;
        }
        public int ImportTopIndex { get; set; }

        public int ExportTopIndex { get; set; }

        public int DelTopIndex { get; set; }

        public int CPTopIndex { get; set; }

        public int RFIDTopIndex { get; set; }

        public int PrintTopIndex { get; set; }

        public int WriteTopIndex { get; set; }

        public int GiveOSTopIndex { get; set; }

        public int ReturnOSTopIndex { get; set; }

        public int ReserveOSTopIndex { get; set; }

        public int MoveOSTopIndex { get; set; }

        void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        void ComboBox_KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Returns true for editing, navigation, Enter, Escape, Tab and the Ctrl/Alt/Shift
        /// modifiers. Every other key returns false, including letters, digits, Home and End.
        /// </summary>
        private bool IsControlKey(Key key)
        {
            switch (key)
            {
                case Key.Back:
                case Key.Delete:
                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                case Key.Enter:
                case Key.Escape:
                case Key.Tab:
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.LeftAlt:
                case Key.RightAlt:
                case Key.LeftShift:
                case Key.RightShift:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Searches depth first: each child is tested, then its whole subtree, before the next
        /// sibling. The first match in that order is returned. A null root or no match gives null.
        /// </summary>
        private T GetChildOfType<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj == null)
                return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                var result = (child as T) ?? GetChildOfType<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }
        void ComboBox_TextInput(object sender, TextCompositionEventArgs e)
        {
            ComboBox cmb = sender as ComboBox;
            // Keeps system fonts whose Source contains the typed text, ignoring case. Fonts with a
            // null Source are always kept. An empty Text matches every font, because IndexOf of an
            // empty string returns 0.
            cmb.ItemsSource = Fonts.SystemFontFamilies.Where(p => (p.Source != null ? p.Source.IndexOf(cmb.Text, StringComparison.InvariantCultureIgnoreCase) != -1 : true)).ToList();

        }

        private void cmb_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }

        /// <summary>
        /// menuButtons is searched linearly for the entered button to find its key. Buttons in
        /// TopFastPanel or gmenu2 hold their icon at Children[0] of the StackPanel content, and
        /// other buttons hold it at Children[1]. A ContentControl icon gets the hovered style, and
        /// an Image icon gets the hovered source.
        /// </summary>
        private void OnMenuButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // onButton stays set after the pointer leaves, so MouseLeave restores the same button.
            // hoveredButtonKey records its key in menuButtons.
            onButton = sender as Button;
            if (TopFastPanel.Children.Contains(onButton) || gmenu2.Children.Contains(onButton))
            {
                foreach (string key in menuButtons.Keys)
                {
                    if (menuButtons[key].Equals(onButton))
                    {
                        hoveredButtonKey = key;
                        // Exceptions from the casts or from dictionary lookups are ignored. If one
                        // is thrown after Foreground is set, the text changes color but the icon
                        // does not.
                        try
                        {
                            onButton.Foreground = (Brush)Application.Current.Resources["backColor"];
                            if ((onButton.Content as StackPanel).Children[0] is ContentControl)
                            {
                                ((onButton.Content as StackPanel).Children[0] as ContentControl).Style = ButtonToSvgStyleHovered[key];
                            }
                            else
                            {
                                ((onButton.Content as StackPanel).Children[0] as System.Windows.Controls.Image).Source = menuIconsHovered[key].Source;
                            }
                        }
                        catch (Exception en)
                        {
                        }
                        return;
                    }
                }
            }
            else
            {
                // Only the icon index differs from the branch above. Buttons not found in
                // menuButtons are left unchanged and hoveredButtonKey keeps its previous value.
                foreach (string key in menuButtons.Keys)
                {
                    if (menuButtons[key].Equals(onButton))
                    {
                        hoveredButtonKey = key;
                        try
                        {
                            onButton.Foreground = (Brush)Application.Current.Resources["backColor"];
                            if ((onButton.Content as StackPanel).Children[1] is ContentControl)
                            {
                                ((onButton.Content as StackPanel).Children[1] as ContentControl).Style = ButtonToSvgStyleHovered[key];
                            }
                            else
                            {
                                ((onButton.Content as StackPanel).Children[1] as System.Windows.Controls.Image).Source = menuIconsHovered[key].Source;
                            }
                        }
                        catch { }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Restores the look for the button recorded by the last MouseEnter, using hoveredButtonKey
        /// to pick the normal icon or style.
        /// </summary>
        private void OnMenuButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (onButton != null)
            {
                // Top-panel and gmenu2 buttons are always restored. Other buttons are restored
                // only when they are not act_button, so the active side-menu button keeps its
                // current look.
                if (((onButton != act_button) || TopFastPanel.Children.Contains(onButton) || gmenu2.Children.Contains(onButton)))
                {
                    if (TopFastPanel.Children.Contains(onButton) || gmenu2.Children.Contains(onButton))
                    {
                        try
                        {
                            // Top-panel buttons go back to the textdarkColor resource, while other
                            // buttons use defbrush in the branch below.
                            onButton.Foreground = (Brush)Application.Current.Resources["textdarkColor"];
                            if ((onButton.Content as StackPanel).Children[0] is ContentControl)
                            {

                                ((onButton.Content as StackPanel).Children[0] as ContentControl).Style = ButtonToSvgStyle[hoveredButtonKey];
                            }
                            else
                            {
                                ((onButton.Content as StackPanel).Children[0] as System.Windows.Controls.Image).Source = menuIcons[hoveredButtonKey].Source;
                            }
                        }
                        catch (Exception en)
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            // Side-menu buttons take their icon from Children[1], matching the
                            // index used on MouseEnter.
                            onButton.Foreground = defbrush;
                            if ((onButton.Content as StackPanel).Children[1] is ContentControl)
                            {
                                ((onButton.Content as StackPanel).Children[1] as ContentControl).Style = ButtonToSvgStyle[hoveredButtonKey];
                            }
                            else
                            {
                                ((onButton.Content as StackPanel).Children[1] as System.Windows.Controls.Image).Source = menuIcons[hoveredButtonKey].Source;
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        private void frame_Navigating(object sender, NavigatingCancelEventArgs e)
        {

        }

        private void frame_NavigationProgress(object sender, NavigationProgressEventArgs e)
        {

        }
    }
}
