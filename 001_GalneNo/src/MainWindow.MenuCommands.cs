/*
 * Handles the label editor's menu and toolbar commands: switching into template, server or scanner
 * mode, the label settings dialog, card sides, colour pickers, zoom and grid, the ChzWorkspace
 * panel, going home, text style toggles, and aligning the selected element or group. Nearly every
 * handler reads and writes the shared static label c_reader.PreviewElement.pelem, with its
 * curElement and curLabel, and then refreshes the preview items or rebinds the window. The server
 * and scanner switches share one order: offer to save, turn both modes off, stop the HTTP listener
 * and scanner, set the new mode, run Settings_Click with null arguments, reset the label if
 * create_new was set, and then clear the undo history before VirtualSave.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps;
using GalneNo.Utilites;
using GalneNo.windows;
using Application = System.Windows.Application;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Size = System.Windows.Size;

namespace GalneNo
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Opens the template picker and loads the chosen file into a new label tab through the
        /// OnTemplate callback, which is hooked up before the modal ShowDialog so it can fire while
        /// the dialog is open.
        /// </summary>
        private void ButtonTempl_Click(object sender, RoutedEventArgs e)
        {
            // On Yes, SaveAs_Click runs and the switch goes on whatever it returned. Only Cancel
            // aborts here, unlike Home, which stops when saving fails.
            if (c_reader.PreviewElement.pelem.changed && !c_reader.PreviewElement.pelem.first_start)
            {
                MessageBoxResult result = MessageBox.Show(Application.Current.Resources["msgb_errsavetemplnew"] as string, title, MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Cancel)
                    return;

                if (result == MessageBoxResult.Yes)
                    SaveAs_Click(null, null);
            }

            // Both modes are cleared and the listener and scanner are stopped before the picker
            // opens, so they stay off even if no template is chosen.
            c_reader.PreviewElement.pelem.server_mode = c_reader.PreviewElement.pelem.scaner_mode = false;
            HttpServer.stop_postec();
            DeInitBarcodeScaner();

            WTemplateBind tbind = new WTemplateBind();
            // A path that does not exist on disk is ignored and leaves the current tab untouched.
            tbind.OnTemplate += (filename) =>
            {
                if (!File.Exists(filename))
                    return;

                // The current tab is stored before a new one is prepared; the loaded label is
                // placed into its own tab only after loading, by PutCurrentLabelIntoTab further
                // down.
                StoreActiveLabelTab();
                PrepareForNewLabelTab();

                slider.Value = 100;

                StartGrid.Visibility = Visibility.Hidden;
                MGrid.Visibility = Visibility.Visible;

                // The format comes from the last dot-separated part, compared case-sensitively
                // with "json": "a.b.json" gives format 1, while "label.JSON" or a name with no dot
                // (one part, the whole name) gives format 0.
                string[] fparts = filename.Split(".".ToCharArray());

                if (fparts.Length > 0)
                {
                    if (fparts[fparts.Length - 1].Equals("json"))
                        c_reader.PreviewElement.pelem.LoadFromBinaryFile(filename, 1, false, false);
                    else
                        c_reader.PreviewElement.pelem.LoadFromBinaryFile(filename, 0, false, false);

                    // After loading, the label becomes a new unnamed one: fullName is emptied and
                    // Name takes the next generated name. changed is false, so the save prompts in
                    // this file stay silent until the user edits it.
                    c_reader.PreviewElement.pelem.server_mode = false;
                    c_reader.PreviewElement.pelem.scaner_mode = false;
                    c_reader.PreviewElement.pelem.changed = false;
                    c_reader.PreviewElement.pelem.fullName = "";
                    c_reader.PreviewElement.pelem.Name = GetNextLabelName();
                    c_reader.PreviewElement.pelem.first_start = false;
                    c_reader.PreviewElement.pelem.exceldata = null;
                    // The forward and backward lists are replaced with empty ones before
                    // VirtualSave, so history from the previous label does not carry over into
                    // this one.
                    c_reader.PreviewElement.pelem.qForward = new LinkedList<c_reader.PreviewElement>();
                    c_reader.PreviewElement.pelem.qBackward = new LinkedList<c_reader.PreviewElement>();
                    c_reader.PreviewElement.pelem.bk_changed = true;
                    c_reader.PreviewElement.pelem.VirtualSave(false);
                }
                EnableButtonMenu();
                PutCurrentLabelIntoTab();

                OnPropertyChanged("Elements");
                ICpreview.Items.Refresh();

                // Dispatcher.Invoke called from the UI thread runs the delegate at once. It
                // repeats the visibility and first_start settings, rebinds every binding in the
                // window and resets the preview's mouse tracking.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    StartGrid.Visibility = Visibility.Hidden;
                    MGrid.Visibility = Visibility.Visible;

                    c_reader.PreviewElement.pelem.first_start = false;

                    EnableButtonMenu();

                    WpfUtils.RecursiveUpdateAllBindings(this);

                    bPreviewAll.MouseMoveToNull();
                });

                // Selects the preview Grid whose Uid matches the current element's GUID. Any
                // exception, such as a null curElement, is swallowed and curLabel keeps its
                // previous value.
                try
                {
                    c_reader.PreviewElement.pelem.curLabel = (WpfUtils.FindUid(ICpreview, c_reader.PreviewElement.pelem.curElement.GUID) as Grid);
                }
                catch (Exception) { };
            };

            tbind.ShowDialog();
        }

        /// <summary>
        /// Rebuilds the print layer into the hidden preview bPreviewHid.
        /// </summary>
        private void RefreshTemplate_Click(object sender, RoutedEventArgs e)
        {
            c_reader.PreviewElement.PreparePrintLayer(bPreviewHid);
        }

        /// <summary>
        /// Switches the editor into server mode, then opens the settings dialog as if for a new
        /// label.
        /// </summary>
        private void ButtonServer_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.changed && !c_reader.PreviewElement.pelem.first_start)
            {
                MessageBoxResult result = MessageBox.Show(Application.Current.Resources["msgb_errsavetemplnew"] as string, title, MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Cancel)
                    return;

                if (result == MessageBoxResult.Yes)
                    SaveAs_Click(null, null);
            }

            slider.Value = 100;

            c_reader.PreviewElement.pelem.server_mode = c_reader.PreviewElement.pelem.scaner_mode = false;
            HttpServer.stop_postec();
            DeInitBarcodeScaner();

            // server_mode is set only after both flags were cleared and the services stopped, so
            // server mode ends up as the only active mode. If the settings dialog is cancelled,
            // server mode stays on and the old settings are restored.
            c_reader.PreviewElement.pelem.server_mode = true;

            Application.Current.Dispatcher.Invoke(delegate
            {
                WpfUtils.RecursiveUpdateAllBindings(this);
            });

            // Passing null for e makes Settings_Click use the default sizes and set create_new
            // from the dialog result.
            Settings_Click(null, null);

            // Only an accepted dialog clears the elements and shows the editor under the
            // "m_new_label" name. The history reset below runs either way.
            if (create_new)
            {
                c_reader.PreviewElement.pelem.Elements.Clear();
                c_reader.PreviewElement.pelem.curElement = null;
                c_reader.PreviewElement.pelem.curLabel = null;
                c_reader.PreviewElement.pelem.changed = false;
                c_reader.PreviewElement.pelem.exceldata = null;

                StartGrid.Visibility = Visibility.Hidden;
                MGrid.Visibility = Visibility.Visible;

                c_reader.PreviewElement.pelem.Name = Application.Current.Resources["m_new_label"] as string;
                c_reader.PreviewElement.pelem.fullName = "";
                c_reader.PreviewElement.pelem.first_start = false;

                EnableButtonMenu();
                ICpreview.Items.Refresh();
            }

            c_reader.PreviewElement.pelem.qForward = new LinkedList<c_reader.PreviewElement>();
            c_reader.PreviewElement.pelem.qBackward = new LinkedList<c_reader.PreviewElement>();
            c_reader.PreviewElement.pelem.bk_changed = true;
            c_reader.PreviewElement.pelem.VirtualSave(false);
        }

        /// <summary>
        /// Mirror of ButtonServer_Click for scanner mode: same save prompt, shutdown of both modes,
        /// settings dialog and history reset, but with scaner_mode left on.
        /// </summary>
        private void ButtonScaner_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.changed && !c_reader.PreviewElement.pelem.first_start)
            {
                MessageBoxResult result = MessageBox.Show(Application.Current.Resources["msgb_errsavetemplnew"] as string, title, MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Cancel)
                    return;

                if (result == MessageBoxResult.Yes)
                    SaveAs_Click(null, null);
            }

            slider.Value = 100;

            c_reader.PreviewElement.pelem.scaner_mode = c_reader.PreviewElement.pelem.server_mode = false;
            HttpServer.stop_postec();
            DeInitBarcodeScaner();

            // Set after the shutdown above, so scanner mode is left as the only active mode.
            c_reader.PreviewElement.pelem.scaner_mode = true;

            Application.Current.Dispatcher.Invoke(delegate
            {
                WpfUtils.RecursiveUpdateAllBindings(this);
            });

            Settings_Click(null, null);

            if (create_new)
            {
                c_reader.PreviewElement.pelem.Elements.Clear();
                c_reader.PreviewElement.pelem.curElement = null;
                c_reader.PreviewElement.pelem.curLabel = null;
                c_reader.PreviewElement.pelem.changed = false;
                c_reader.PreviewElement.pelem.exceldata = null;

                StartGrid.Visibility = Visibility.Hidden;
                MGrid.Visibility = Visibility.Visible;

                c_reader.PreviewElement.pelem.Name = Application.Current.Resources["m_new_label"] as string;
                c_reader.PreviewElement.pelem.fullName = "";
                c_reader.PreviewElement.pelem.first_start = false;

                EnableButtonMenu();
                ICpreview.Items.Refresh();
            }

            c_reader.PreviewElement.pelem.qForward = new LinkedList<c_reader.PreviewElement>();
            c_reader.PreviewElement.pelem.qBackward = new LinkedList<c_reader.PreviewElement>();
            c_reader.PreviewElement.pelem.bk_changed = true;
            c_reader.PreviewElement.pelem.VirtualSave(false);
        }

        /// <summary>
        /// Shows the label settings dialog. A null e means a new label filled with defaults; a
        /// non-null e means editing the current label's values. Every setting is snapshotted first
        /// because a false result writes the snapshot back, so only an accepted dialog keeps its
        /// changes.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            double previewWidth = c_reader.PreviewElement.pelem.PreviewWidth,
                previewHeight = c_reader.PreviewElement.pelem.PreviewHeight,
                barWidth = c_reader.PreviewElement.pelem.BarWidth;
            int burn = c_reader.PreviewElement.pelem.Burn,
                speed = c_reader.PreviewElement.pelem.Speed;
            bool? thermo = c_reader.PreviewElement.pelem.thermo;
            int r = c_reader.PreviewElement.pelem.R;
            bool fnc1 = c_reader.PreviewElement.pelem.fnc1;
            bool autoFitText = c_reader.PreviewElement.pelem.AutoFitText;
            string name = c_reader.PreviewElement.pelem.Name;

            // Passed to the dialog so it knows whether it is editing an existing label or creating
            // one.
            bool editing = (e != null);
            int columns = c_reader.PreviewElement.pelem.Ncolumns, rows = c_reader.PreviewElement.pelem.Nrows;
            double marginLeft = c_reader.PreviewElement.pelem.marginLeft;
            double marginTop = c_reader.PreviewElement.pelem.marginTop;
            double marginLeft2 = c_reader.PreviewElement.pelem.marginLeft2;

            bool circle = c_reader.PreviewElement.pelem.circle;
            double cornerRadius = c_reader.PreviewElement.pelem.CornerRadius;

            bool? result;
            if (e == null)
            {
                // For a new label, Name and AutoFitText are changed before the dialog opens. On
                // cancel they are restored from the snapshot along with the rest.
                c_reader.PreviewElement.pelem.Name = GetNextLabelName();
                c_reader.PreviewElement.pelem.AutoFitText = false;
                result = new Settings(c_reader.PreviewElement.default_width_height, c_reader.PreviewElement.default_width_height, c_reader.PreviewElement.default_barwidth, c_reader.PreviewElement.default_burn, c_reader.PreviewElement.default_R, c_reader.PreviewElement.default_Speed, c_reader.PreviewElement.default_thermo, editing, c_reader.PreviewElement.default_Ncolumns, c_reader.PreviewElement.default_Nrows, c_reader.PreviewElement.default_marginLeft, c_reader.PreviewElement.default_marginTop, c_reader.PreviewElement.default_marginLeft2, c_reader.PreviewElement.default_fnc1, c_reader.PreviewElement.default_circle, c_reader.PreviewElement.default_cornerRadius).ShowDialog();
            }
            else
                result = new Settings(c_reader.PreviewElement.pelem.PreviewWidth, c_reader.PreviewElement.pelem.PreviewHeight, c_reader.PreviewElement.pelem.BarWidth, c_reader.PreviewElement.pelem.Burn, c_reader.PreviewElement.pelem.R, c_reader.PreviewElement.pelem.Speed, c_reader.PreviewElement.pelem.thermo, editing, c_reader.PreviewElement.pelem.Ncolumns, c_reader.PreviewElement.pelem.Nrows, c_reader.PreviewElement.pelem.marginLeft, c_reader.PreviewElement.pelem.marginTop, c_reader.PreviewElement.pelem.marginLeft2, c_reader.PreviewElement.pelem.fnc1, c_reader.PreviewElement.pelem.circle, c_reader.PreviewElement.pelem.CornerRadius).ShowDialog();

            // Saved in create_new so the server and scanner handlers can tell whether to reset the
            // label after this call.
            create_new = result.Value;
            if (!result.Value)
            {
                c_reader.PreviewElement.pelem.PreviewWidth = previewWidth;
                c_reader.PreviewElement.pelem.PreviewHeight = previewHeight;
                c_reader.PreviewElement.pelem.BarWidth = barWidth;
                c_reader.PreviewElement.pelem.Burn = burn;
                c_reader.PreviewElement.pelem.R = r;
                c_reader.PreviewElement.pelem.fnc1 = fnc1;
                c_reader.PreviewElement.pelem.AutoFitText = autoFitText;

                c_reader.PreviewElement.pelem.Speed = speed;
                c_reader.PreviewElement.pelem.thermo = thermo;
                c_reader.PreviewElement.pelem.Ncolumns = columns;
                c_reader.PreviewElement.pelem.Nrows = rows;
                c_reader.PreviewElement.pelem.marginLeft = marginLeft;
                c_reader.PreviewElement.pelem.marginTop = marginTop;
                marginLeft2 = c_reader.PreviewElement.pelem.marginLeft2 = marginLeft2;
                c_reader.PreviewElement.pelem.circle = circle;
                c_reader.PreviewElement.pelem.CornerRadius = cornerRadius;
                c_reader.PreviewElement.pelem.Name = name;
            }
            else
            {
                // On accept, a new label starts with no elements, while an edited label is stored
                // back into its tab.
                if (e == null)
                    c_reader.PreviewElement.pelem.Elements.Clear();
                else
                {
                    StoreActiveLabelTab();
                }
            }
            // Layout is updated before the bindings are refreshed, so the bindings see the new
            // sizes.
            UpdateLayout();

            Application.Current.Dispatcher.Invoke(delegate
            {
                WpfUtils.RecursiveUpdateAllBindings(this);
            });
        }

        /// <summary>
        /// Resets zoom to 100 and redraws the ruler for the new scale.
        /// </summary>
        private void Scale_Click(object sender, RoutedEventArgs e)
        {
            slider.Value = 100;

            bPreviewAll.MouseMoveToNull();
            RefreshCanvasRuler();
        }

        private void CardFront_Click(object sender, RoutedEventArgs e)
        {
            SwitchCardEditorSide(0);
        }

        private void CardBack_Click(object sender, RoutedEventArgs e)
        {
            SwitchCardEditorSide(1);
        }

        /// <summary>
        /// Switches a card label between sides 0 and 1. It does nothing when no label is loaded or
        /// the label is not a card.
        /// </summary>
        private void SwitchCardEditorSide(int side)
        {
            if (c_reader.PreviewElement.pelem == null || !c_reader.PreviewElement.pelem.IsCard)
                return;

            c_reader.PreviewElement.pelem.SwitchCardSide(side);
            // The print copy is taken after the switch, so the hidden print preview shows the same
            // side as the editor.
            c_reader.PreviewElement.print_pelem = c_reader.PreviewElement.pelem.DeepCopy(false);

            OnPropertyChanged("Elements");
            ICpreview.Items.Refresh();
            ICpreviewHid.Items.Refresh();
            WpfUtils.RecursiveUpdateAllBindings(this);
            RefreshCanvasRuler();

            // The side change is recorded with VirtualSave after every view has been refreshed.
            c_reader.PreviewElement.pelem.VirtualSave(false);
        }

        /// <summary>
        /// Lets the user pick the label's canvas colour. Cancelling the dialog changes nothing.
        /// </summary>
        private void CanvasBackgroundColor_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem == null)
                return;

            // The cast needs CanvasBackground to be a SolidColorBrush.
            var current = ((SolidColorBrush)c_reader.PreviewElement.pelem.CanvasBackground).Color;

            using (var dlg = new System.Windows.Forms.ColorDialog())
            {
                dlg.FullOpen = true;
                // WPF and WinForms use different Color types, so the channels are copied one by
                // one as ARGB.
                dlg.Color = System.Drawing.Color.FromArgb(current.A, current.R, current.G, current.B);
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                // Stored as a hex string through CanvasBackgroundHex. Unlike ElementColor_Click,
                // this does not set changed.
                c_reader.PreviewElement.pelem.CanvasBackgroundHex = ToWpfColorHex(dlg.Color);
                c_reader.PreviewElement.pelem.VirtualSave(false);
            }
        }

        /// <summary>
        /// Lets the user pick the selected element's colour. It does nothing when there is no
        /// current element.
        /// </summary>
        private void ElementColor_Click(object sender, RoutedEventArgs e)
        {
            var el = c_reader.PreviewElement.pelem?.curElement;
            if (el == null)
                return;

            // An element with no colour opens the dialog on black.
            var current = (el.color ?? Brushes.Black).Color;

            using (var dlg = new System.Windows.Forms.ColorDialog())
            {
                dlg.FullOpen = true;
                dlg.Color = System.Drawing.Color.FromArgb(current.A, current.R, current.G, current.B);
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                el.ColorHex = ToWpfColorHex(dlg.Color);
                // Marks the label as changed so the save prompts will fire, then records the
                // change with VirtualSave.
                c_reader.PreviewElement.pelem.changed = true;
                c_reader.PreviewElement.pelem.VirtualSave(false);
            }
        }

        /// <summary>
        /// Formats a colour as #AARRGGBB with two uppercase hex digits per channel: A 255, R 16, G
        /// 32, B 0 gives "#FF102000".
        /// </summary>
        private static string ToWpfColorHex(System.Drawing.Color color)
        {
            return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // The step is taken from pelem.Scale rather than slider.Value: Scale 100 asks for 90.
            SetZoom(c_reader.PreviewElement.pelem.Scale - 10);
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Scale 100 asks for 110, then SetZoom clamps it to the slider's range.
            SetZoom(c_reader.PreviewElement.pelem.Scale + 10);
        }

        /// <summary>
        /// Clamps the value into the slider's Minimum to Maximum range: a value below Minimum
        /// becomes Minimum, and one above Maximum becomes Maximum.
        /// </summary>
        private void SetZoom(double value)
        {
            if (slider == null)
                return;

            slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, value));
        }

        private void GridToggle_Changed(object sender, RoutedEventArgs e)
        {
            ApplyGridSettingsToRuler();
        }

        private void GridStepCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyGridSettingsToRuler();
        }

        /// <summary>
        /// Pushes the grid toggle and step into the ruler and redraws it. It does nothing while
        /// canvasRuler is null.
        /// </summary>
        private void ApplyGridSettingsToRuler()
        {
            if (canvasRuler == null)
                return;

            // An unchecked or indeterminate toggle (false or null) hides the grid.
            canvasRuler.ShowGrid = GridToggle?.IsChecked == true;
            canvasRuler.GridStepMm = GetSelectedGridStepMm();
            canvasRuler.InvalidateVisual();
        }

        /// <summary>
        /// Reads the step in millimetres from the selected ComboBoxItem's Tag using the invariant
        /// culture, so Tag "2.5" gives 2.5 whatever the system's decimal separator.
        /// </summary>
        private double GetSelectedGridStepMm()
        {
            if (GridStepCombo?.SelectedItem is ComboBoxItem item &&
                double.TryParse(item.Tag?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var stepMm))
            {
                return stepMm;
            }

            // Used when nothing is selected, the item is not a ComboBoxItem, or its Tag does not
            // parse.
            return 5.0;
        }

        /// <summary>
        /// Шаг смещения при стрелках в зависимости от выбранной сетки.
        /// </summary>
        public double SelectionResizeStepMm =>
            GridToggle?.IsChecked == true ? GetSelectedGridStepMm() : 1.0;

        /// <summary>
        /// Opens the ChzWorkspace panel over the editor. It is refused while printing and does
        /// nothing if the panel is already visible.
        /// </summary>
        private void ConnectChz_Click(object sender, RoutedEventArgs e)
        {
            if (IsPrintInProgress)
            {
                MessageBox.Show(this, Utilites.UiText.Get("print_wait"));
                return;
            }

            if (ChzHost.Visibility == Visibility.Visible)
                return;

            if (editingInPlace && c_reader.PreviewElement.pelem.curLabel != null)
            {
                // An element being edited in place must be committed first. If
                // MakeElementUnEditable fails, the panel does not open and editing stays on.
                if (!c_reader.PreviewElement.MakeElementUnEditable(c_reader.PreviewElement.pelem.curLabel, AddText))
                    return;
                editingInPlace = false;
            }

            StoreActiveLabelTab();

            // The workspace is created only once and then reused. Its back handler and the Dispose
            // call on window close are attached at that moment, so they are never added twice.
            if (chzWorkspace == null)
            {
                chzWorkspace = new ChzWorkspace();
                chzWorkspace.BackRequested += () =>
                {
                    ChzHost.Visibility = Visibility.Hidden;
                    // Going back returns to the editor while a label tab is still open, and to the
                    // home screen otherwise.
                    if (activeLabelTab != null)
                        ShowEditorWorkspace();
                    else
                        ShowHomeWorkspaceAfterLastTabClosed();
                };
                ChzHost.Content = chzWorkspace;
                Closed += (_, _) => chzWorkspace.Dispose();
            }

            // The local data is refreshed each time the panel is shown, not only when it is
            // created.
            chzWorkspace.RefreshLocal();
            ChzHost.Visibility = Visibility.Visible;
            DisableButtonMenu();
        }

        /// <summary>
        /// Returns to the start screen. It is ignored while the workspace reports busy.
        /// </summary>
        private void Home_Click(object sender, RoutedEventArgs e)
        {
            if (chzWorkspace?.IsBusy == true)
                return;

            // The panel is hidden before the save prompt, so it stays hidden even if the user then
            // cancels.
            ChzHost.Visibility = Visibility.Hidden;

            if (c_reader.PreviewElement.pelem.changed && !c_reader.PreviewElement.pelem.first_start)
            {
                MessageBoxResult result = MessageBox.Show(Application.Current.Resources["msgb_errsavetemplnew"] as string, title, MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Cancel)
                    return;
                // Unlike the mode switches, a failed SaveTemplate keeps the editor open.
                if (result == MessageBoxResult.Yes && !SaveTemplate())
                    return;
            }

            StartGrid.Visibility = Visibility.Visible;
            MGrid.Visibility = Visibility.Hidden;

            // first_start marks the start screen. The save prompts check !first_start, so they
            // stay silent while it is set.
            c_reader.PreviewElement.pelem.first_start = true;
            DisableButtonMenu();
            // Re-enabled after DisableButtonMenu so the Home button stays usable.
            Home.IsEnabled = true;
        }

        /// <summary>
        /// Moves the selected element to position 0,0 on the label, then refreshes the preview and
        /// bindings.
        /// </summary>
        private void position_null(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement == null)
                return;

            c_reader.PreviewElement.pelem.curElement.position_x = c_reader.PreviewElement.pelem.curElement.position_y = 0;

            ICpreview.Items.Refresh();
            Application.Current.Dispatcher.Invoke(delegate
            {
                WpfUtils.RecursiveUpdateAllBindings(this);
            });
        }

        /// <summary>
        /// Toggles bold: any weight other than Bold becomes Bold, and Bold becomes Normal.
        /// Menu_PropertyChangeClick then applies the change.
        /// </summary>
        private void Text_B_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curLabel != null && c_reader.PreviewElement.pelem.curElement != null)
            {
                if (c_reader.PreviewElement.pelem.curElement.fontweight == FontWeights.Bold)
                    c_reader.PreviewElement.pelem.curElement.fontweight = FontWeights.Normal;
                else
                    c_reader.PreviewElement.pelem.curElement.fontweight = FontWeights.Bold;
                Menu_PropertyChangeClick(null, null);
            }
        }

        /// <summary>
        /// Toggles italic the same way: any style other than Italic becomes Italic.
        /// </summary>
        private void Text_I_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curLabel != null && c_reader.PreviewElement.pelem.curElement != null)
            {
                if (c_reader.PreviewElement.pelem.curElement.fontstyle == FontStyles.Italic)
                    c_reader.PreviewElement.pelem.curElement.fontstyle = FontStyles.Normal;
                else
                    c_reader.PreviewElement.pelem.curElement.fontstyle = FontStyles.Italic;
                Menu_PropertyChangeClick(null, null);
            }
        }

        /// <summary>
        /// Compares by reference with the shared TextDecorations.Underline collection. A match
        /// clears the decorations; anything else, including null, becomes underlined.
        /// </summary>
        private void Text_U_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curLabel != null && c_reader.PreviewElement.pelem.curElement != null)
            {
                if (c_reader.PreviewElement.pelem.curElement.textdecoration == TextDecorations.Underline)
                    c_reader.PreviewElement.pelem.curElement.textdecoration = null;
                else
                    c_reader.PreviewElement.pelem.curElement.textdecoration = TextDecorations.Underline;
                Menu_PropertyChangeClick(null, null);
            }
        }

        /// <summary>
        /// Left-aligns the selection. A single element moves so its leftmost point is at X = 0: a
        /// leftmost X of 12.5 gives dist -12.5. A group's members are aligned on the smallest left
        /// edge among them, so that member stays put; left edges 3 and 8 move the second member by
        /// -5.
        /// </summary>
        private void ParamLeft_CLick(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement == null || c_reader.PreviewElement.pelem.curLabel == null)
                return;

            if (c_reader.PreviewElement.pelem.curElement.id != c_reader.PrintElement.ID_GROUP)
            {
                Point p = c_reader.PreviewElement.pelem.curElement.GetLeftmostPoint();
                double dist = -p.X;

                c_reader.PreviewElement.pelem.curElement.position_x += dist;
            }
            else
            {
                double minEdge = double.MaxValue;
                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetLeftmostPoint();

                    if (pe.X < minEdge)
                        minEdge = pe.X;
                }

                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetLeftmostPoint();

                    double dist = minEdge - pe.X;
                    member.position_x += dist;
                }
            }
        }

        /// <summary>
        /// Centres horizontally. A single element's centre moves to PreviewWidth / 2: width 58 and
        /// centre 20 give dist 9.
        /// </summary>
        private void Param_centerhor_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement == null || c_reader.PreviewElement.pelem.curLabel == null)
                return;

            if (c_reader.PreviewElement.pelem.curElement.id != c_reader.PrintElement.ID_GROUP)
            {
                Point p = c_reader.PreviewElement.pelem.curElement.GetCentermostPoint();
                double dist = (c_reader.PreviewElement.pelem.PreviewWidth / 2.0) - p.X;

                c_reader.PreviewElement.pelem.curElement.position_x += dist;
            }
            else
            {
                // A group's members are centred on the average of their centre X values: centres
                // 10 and 30 give 20, moving them by +10 and -10. With no members, middle becomes
                // NaN, but the second loop has nothing to move.
                double middle = 0;
                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetCentermostPoint();
                    middle += pe.X;
                }
                middle /= c_reader.PreviewElement.pelem.curElement.cGroupElements.Count;
                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetCentermostPoint();

                    double dist = middle - pe.X;
                    member.position_x += dist;
                }
            }
        }

        /// <summary>
        /// Right-aligns the selection. A single element moves so its rightmost point reaches
        /// PreviewWidth: width 58 and rightmost X 50 give dist 8. A group's members line up on the
        /// largest right edge among them.
        /// </summary>
        private void ParamRight_CLick(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement == null || c_reader.PreviewElement.pelem.curLabel == null)
                return;

            if (c_reader.PreviewElement.pelem.curElement.id != c_reader.PrintElement.ID_GROUP)
            {
                Point p = c_reader.PreviewElement.pelem.curElement.GetRightmostPoint();
                double dist = c_reader.PreviewElement.pelem.PreviewWidth - p.X;

                c_reader.PreviewElement.pelem.curElement.position_x += dist;
            }
            else
            {
                double maxEdge = double.MinValue;
                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetRightmostPoint();

                    if (pe.X > maxEdge)
                        maxEdge = pe.X;
                }

                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetRightmostPoint();

                    double dist = maxEdge - pe.X;
                    member.position_x += dist;
                }
            }
        }

        /// <summary>
        /// Top-aligns the selection. A single element moves so its topmost point is at Y = 0. A
        /// group's members line up on the smallest top edge among them, so the highest member does
        /// not move.
        /// </summary>
        private void ParamTop_CLick(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement == null || c_reader.PreviewElement.pelem.curLabel == null)
                return;

            if (c_reader.PreviewElement.pelem.curElement.id != c_reader.PrintElement.ID_GROUP)
            {
                Point p = c_reader.PreviewElement.pelem.curElement.GetTopmostPoint();
                double dist = -p.Y;

                c_reader.PreviewElement.pelem.curElement.position_y += dist;
            }
            else
            {
                double minEdge = double.MaxValue;
                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetTopmostPoint();

                    if (pe.Y < minEdge)
                        minEdge = pe.Y;
                }

                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetTopmostPoint();

                    double dist = minEdge - pe.Y;
                    member.position_y += dist;
                }
            }
        }

        /// <summary>
        /// Centres vertically: a single element's centre goes to PreviewHeight / 2, and a group's
        /// members go to the average of their centre Y values, as in the horizontal case.
        /// </summary>
        private void Param_centerver_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement == null || c_reader.PreviewElement.pelem.curLabel == null)
                return;

            if (c_reader.PreviewElement.pelem.curElement.id != c_reader.PrintElement.ID_GROUP)
            {
                Point p = c_reader.PreviewElement.pelem.curElement.GetCentermostPoint();
                double dist = (c_reader.PreviewElement.pelem.PreviewHeight / 2.0) - p.Y;

                c_reader.PreviewElement.pelem.curElement.position_y += dist;
            }
            else
            {
                double middle = 0;
                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetCentermostPoint();
                    middle += pe.Y;
                }
                middle /= c_reader.PreviewElement.pelem.curElement.cGroupElements.Count;
                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetCentermostPoint();

                    double dist = middle - pe.Y;
                    member.position_y += dist;
                }
            }
        }

        /// <summary>
        /// Bottom-aligns the selection. A single element moves so its lowest point reaches
        /// PreviewHeight: height 40 and bottom Y 35 give dist 5. A group's members line up on the
        /// largest bottom edge among them.
        /// </summary>
        private void Param_bottom_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement == null || c_reader.PreviewElement.pelem.curLabel == null)
                return;

            if (c_reader.PreviewElement.pelem.curElement.id != c_reader.PrintElement.ID_GROUP)
            {
                Point p = c_reader.PreviewElement.pelem.curElement.GetBottommostPoint();
                double dist = c_reader.PreviewElement.pelem.PreviewHeight - p.Y;

                c_reader.PreviewElement.pelem.curElement.position_y += dist;
            }
            else
            {
                double maxEdge = double.MinValue;
                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetBottommostPoint();

                    if (pe.Y > maxEdge)
                        maxEdge = pe.Y;
                }

                foreach (var member in c_reader.PreviewElement.pelem.curElement.cGroupElements)
                {
                    Point pe = member.GetBottommostPoint();

                    double dist = maxEdge - pe.Y;
                    member.position_y += dist;
                }
            }
        }

        /// <summary>
        /// Picks an image file through ChooseGraphicImage with false as its argument.
        /// </summary>
        private void OpenDefFileBitmap(object sender, RoutedEventArgs e)
        {
            ChooseGraphicImage(false);
        }
    }
}
