/*
 * Handles the main window's property panel for the selected label element: image and photo
 * selection, camera capture, photo frame shape, text style icons, alignment, rotation, table and
 * code data sources, the server ticket preview, license deactivation and layer order. Every
 * handler works on the shared PreviewElement.pelem and its curElement, and most of them end with
 * VirtualSave after changing the element. Image files are copied into an ImgCache folder, while
 * placeholder photos are written to a Photos folder under the user's application data. Layer
 * changes renumber every non-group element and rebuild the element list with groups placed first.
 */
using c_reader;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuzIntegration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using GalneNo.Utilites;
using GalneNo.windows;
using static GalneNo.WpfUtils;
using static GalneNo.start_page;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using Double = System.Double;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using UiText = GalneNo.Utilites.UiText;
using Window = System.Windows.Window;
using static c_reader.PreviewElement;

namespace GalneNo
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Only image elements that are not photo placeholders use the graphic picker. The picker's
        /// name and PNG bytes are written to the _image_path field and to GraphicImageData, so
        /// image_file_name change is raised by hand. VirtualSave runs both before and after the
        /// change, so the state on each side of the edit is recorded.
        /// </summary>
        private void ChooseGraphicImage(bool upload)
        {
            var element = PreviewElement.pelem?.curElement;
            // A null element fails the id comparison and returns, so the is_photo_placeholder
            // access never sees null.
            if (element?.id != PrintElement.ID_IMG || element.is_photo_placeholder) return;

            var picker = new WGraphicPicker(upload) { Owner = this };
            if (picker.ShowDialog() != true) return;

            c_reader.PreviewElement.pelem.VirtualSave();
            element._image_path = picker.SelectedName;
            element.GraphicImageData = picker.SelectedPng;
            element.OnPropertyChanged(nameof(element.image_file_name));
            c_reader.PreviewElement.pelem.VirtualSave();
        }

        /// <summary>
        /// Routes to the graphic picker in upload mode unless the current element is a photo
        /// placeholder. Only placeholders go through the plain file dialog and
        /// ApplyImageFileToCurrentElement.
        /// </summary>
        private void OpenFileBitmap(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem is null || c_reader.PreviewElement.pelem.curElement?.is_photo_placeholder != true)
            {
                ChooseGraphicImage(upload: true);
                return;
            }

            // Opening a modal dialog owned by a window that is closing, or during application
            // shutdown, is skipped.
            if (IsWindowClosingOrClosed())
                return;

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = start_page.dir;
            if (!Directory.Exists(openFileDialog.InitialDirectory))
                Directory.CreateDirectory(openFileDialog.InitialDirectory);
            openFileDialog.Filter = "Pictures (*.png)|*.png|Pictures (*.bmp)|*.bmp|Pictures (*.jpg)|*.jpg|Pictures (*.jpeg)|*.jpeg|All files|*.*";
            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog(this) == true)
            {
                // Stores the chosen folder for the next dialog, keeping the trailing separator;
                // "C:\imgs\a.png" with safe name "a.png" leaves "C:\imgs\".
                start_page.dir = openFileDialog.FileName.Replace(openFileDialog.SafeFileName, "");
                ApplyImageFileToCurrentElement(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// True once the window has closed or is not loaded, or when there is no application or its
        /// dispatcher has begun or finished shutting down. Handlers check this before opening
        /// dialogs or message boxes.
        /// </summary>
        private bool IsWindowClosingOrClosed()
        {
            var app = Application.Current;
            return _windowClosed
                || !IsLoaded
                || app is null
                || app.Dispatcher.HasShutdownStarted
                || app.Dispatcher.HasShutdownFinished;
        }

        /// <summary>
        /// Takes a camera photo for a photo placeholder. The closing check is repeated after the
        /// modal dialog returns, because the window may have closed while it was open. Captured
        /// bytes are always stored with a ".png" extension.
        /// </summary>
        private void CapturePhoto_Click(object sender, RoutedEventArgs e)
        {
            if (IsWindowClosingOrClosed())
                return;

            var photoElement = PreviewElement.pelem?.curElement;
            if (photoElement is null || !photoElement.is_photo_placeholder)
                return;

            try
            {
                var win = new GalneNo.windows.WphotoCapture { Owner = this };
                if (win.ShowDialog() == true && !IsWindowClosingOrClosed())
                    ApplyPlaceholderPhoto(photoElement, win.PhotoBytes, ".png");
            }
            catch (Exception ex)
            {
                // Any failure, from the camera window or from ApplyPlaceholderPhoto rejecting the
                // bytes, is logged and shown instead of propagating out of the click handler.
                Log.Write($"Не удалось получить фото с камеры: {ex}");
                MessageBox.Show(this, Utilites.UiText.Get("camera_capture_error") + ex.Message, Utilites.UiText.Get("photo_title"));
            }
        }

        /// <summary>
        /// The radio button's Tag carries the shape as an integer, such as "2". A missing or
        /// non-numeric Tag is ignored.
        /// </summary>
        private void PhotoFrameShape_Checked(object sender, RoutedEventArgs e)
        {
            var photoElement = PreviewElement.pelem?.curElement;
            if (photoElement?.is_photo_placeholder != true)
                return;

            if (sender is not RadioButton radioButton)
                return;
            if (!int.TryParse(radioButton.Tag?.ToString(), out int shape))
                return;
            // An unchanged shape returns early, so re-checking the same button marks nothing as
            // changed and records no extra save.
            if (photoElement.PhotoFrameShape == shape)
                return;

            photoElement.PhotoFrameShape = shape;
            c_reader.PreviewElement.pelem.changed = true;
            c_reader.PreviewElement.pelem.VirtualSave();
        }

        /// <summary>
        /// Loads a photo file into the current placeholder. Reading and decoding errors are caught
        /// here and reported, so the element stays unchanged when the file is not an image.
        /// </summary>
        private void LoadPlaceholderPhoto_Click(object sender, RoutedEventArgs e)
        {
            var photoElement = PreviewElement.pelem?.curElement;
            if (photoElement?.is_photo_placeholder != true) return;

            var openFileDialog = new OpenFileDialog
            {
                Filter = Utilites.UiText.Get("photo_file_filter"),
                Multiselect = false
            };
            if (openFileDialog.ShowDialog(this) != true) return;

            try
            {
                ApplyPlaceholderPhoto(photoElement, File.ReadAllBytes(openFileDialog.FileName), Path.GetExtension(openFileDialog.FileName));
            }
            catch (Exception ex)
            {
                Log.Write($"Ошибка загрузки фото: {ex}");
                MessageBox.Show(this, Utilites.UiText.Get("photo_load_error") + ex.Message, Utilites.UiText.Get("photo_title"));
            }
        }

        /// <summary>
        /// Decodes the bytes first and discards the result. Bytes that are not a readable image
        /// throw here, before any file is written or the element is touched. Callers catch that
        /// exception. The copy gets a fresh GUID name in "N" format (32 hex digits, no dashes) plus
        /// the given extension, so photos never overwrite each other. The extension is empty if the
        /// source file had none.
        /// </summary>
        private void ApplyPlaceholderPhoto(c_reader.PrintElement element, byte[] bytes, string extension)
        {
            // BitmapCacheOption.OnLoad makes the decoder read the whole stream during Create, so
            // the using block can close the stream right after.
            using (var ms = new MemoryStream(bytes))
                _ = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZaltaFen", "UnionLabel", "Photos");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, bytes);

            // Both the raw bytes and the stored file path are kept on the element. The path is
            // written to the _image_path field rather than through the image_path property.
            element.PhotoImageData = bytes;
            element._image_path = path;
            c_reader.PreviewElement.pelem.changed = true;
            c_reader.PreviewElement.pelem.VirtualSave();
        }

        /// <summary>
        /// Copies the chosen file into the ImgCache folder and points the element at the copy. Null
        /// or blank paths, missing files and a missing current element are ignored.
        /// </summary>
        private void ApplyImageFileToCurrentElement(string sourceFile)
        {
            var element = c_reader.PreviewElement.pelem?.curElement;
            if (element is null || String.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile))
                return;

            try
            {
                // "ImgCache" is a relative path, so it resolves against the process's current
                // working directory.
                if (!Directory.Exists("ImgCache"))
                    Directory.CreateDirectory("ImgCache");

                string fileName = Path.GetFileName(sourceFile);
                // The name joins the element GUID, a timestamp to the millisecond and the original
                // file name. Loading the same file again, even into the same element, makes a
                // separate copy.
                string storedPath = Path.Combine(
                    "ImgCache",
                    $"{element.GUID}_{DateTime.Now:yyyyMMddHHmmssfff}_{fileName}");
                File.Copy(sourceFile, storedPath, overwrite: true);

                // Unlike the photo path, this goes through the image_path property. Placeholders
                // also get photo_has_image set.
                element.image_path = storedPath;
                if (element.is_photo_placeholder)
                    element.photo_has_image = true;
                c_reader.PreviewElement.pelem.changed = true;
                c_reader.PreviewElement.pelem.VirtualSave();
            }
            catch (Exception ex)
            {
                Log.Write($"Ошибка загрузки изображения '{sourceFile}': {ex}");
                // Errors are always logged, but the message box only appears while the window is
                // still open.
                if (!IsWindowClosingOrClosed())
                {
                    MessageBox.Show(
                        this,
                        Application.Current.Resources["msgb_image_load_failed"] as string,
                        Application.Current.Resources["msgb_image_title"] as string);
                }
            }

        }

        /// <summary>
        /// Swaps the bold, italic or underline icon for its hover version from application
        /// resources. Other senders, or a missing resource, leave the image unchanged.
        /// </summary>
        private void TextStyleIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            DrawingImage icon = null;
            if (sender == Btext_B) icon = Application.Current.Resources["text_Bover"] as DrawingImage;
            else if (sender == Btext_I) icon = Application.Current.Resources["text_Iover"] as DrawingImage;
            else if (sender == Btext_U) icon = Application.Current.Resources["text_Uover"] as DrawingImage;
            if (icon != null) (sender as Image).Source = icon;
        }

        /// <summary>
        /// Restores the normal icon when the pointer leaves. This mirrors the hover handler above.
        /// </summary>
        private void TextStyleIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            DrawingImage icon = null;
            if (sender == Btext_B) icon = Application.Current.Resources["text_B"] as DrawingImage;
            else if (sender == Btext_I) icon = Application.Current.Resources["text_I"] as DrawingImage;
            else if (sender == Btext_U) icon = Application.Current.Resources["text_U"] as DrawingImage;
            if (icon != null) (sender as Image).Source = icon;
        }

        /// <summary>
        /// Makes the button non-focusable, then calls VirtualLoad with no argument. The redo button
        /// below passes true instead.
        /// </summary>
        private void ctrlz_Click(object sender, RoutedEventArgs e)
        {
            (e.Source as Button).Focusable = false;

            c_reader.PreviewElement.pelem.VirtualLoad();
        }

        private void ctrly_Click(object sender, RoutedEventArgs e)
        {
            (e.Source as Button).Focusable = false;
            c_reader.PreviewElement.pelem.VirtualLoad(true);
        }

        /// <summary>
        /// The L, C, R and J buttons set horizontal alignment, with J mapped to Stretch. The T, C2
        /// and B buttons set vertical alignment. Each click sets at most one of the two.
        /// </summary>
        private void TextAlign_Click(object sender, RoutedEventArgs e)
        {
            if ((sender == BtntextL) || (sender == BtntextC) || (sender == BtntextR) || (sender == BtntextJ))
            {
                if (sender == BtntextL) c_reader.PreviewElement.pelem.curElement.halign = HorizontalAlignment.Left;
                if (sender == BtntextC) c_reader.PreviewElement.pelem.curElement.halign = HorizontalAlignment.Center;
                if (sender == BtntextR) c_reader.PreviewElement.pelem.curElement.halign = HorizontalAlignment.Right;
                if (sender == BtntextJ) c_reader.PreviewElement.pelem.curElement.halign = HorizontalAlignment.Stretch;
            }

            if ((sender == BtntextT) || (sender == BtntextC2) || (sender == BtntextB))
            {
                if (sender == BtntextT) c_reader.PreviewElement.pelem.curElement.valign = VerticalAlignment.Top;
                if (sender == BtntextC2) c_reader.PreviewElement.pelem.curElement.valign = VerticalAlignment.Center;
                if (sender == BtntextB) c_reader.PreviewElement.pelem.curElement.valign = VerticalAlignment.Bottom;
            }

            // Menu_PropertyChangeClick ignores its arguments and only calls VirtualSave, so
            // passing nulls is enough.
            Menu_PropertyChangeClick(null, null);

        }

        /// <summary>
        /// Ctrl+Enter inserts a line break at the caret. Plain Enter returns without being handled
        /// and keeps its normal behaviour. Any other modifier combination, such as Ctrl+Shift, also
        /// returns, because Modifiers must equal Control exactly.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (Keyboard.Modifiers != ModifierKeys.Control) return;
                var textBox = (TextBox)sender;
                var caretIndex = textBox.CaretIndex;
                var newText = textBox.Text.Substring(0, textBox.CaretIndex);
                newText += Environment.NewLine;
                // Takes the rest of the text from the caret to the end. Its length is the total
                // length minus the caret index.
                newText += textBox.Text.Substring(textBox.CaretIndex, textBox.Text.Length - textBox.Text.Substring(0, textBox.CaretIndex).Length);
                textBox.Text = newText;
                // Environment.NewLine is "\r\n" on Windows, so +2 puts the caret after it. For
                // "ab|cd" with the caret at 2, the text becomes "ab\r\ncd" and the caret moves to
                // 4.
                textBox.CaretIndex = caretIndex + 2;
                textBox.Focus();
                // Marking the key handled keeps the TextBox from also acting on Enter.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Deactivates the license after the user confirms. For a real license, local data is
        /// removed only when the server request returns a result whose error is "0". Otherwise
        /// nothing is deleted and no message is shown. With test_lic set, create_demo(true, null)
        /// runs instead of the server call. Both paths delete the masked key, show the same message
        /// and close the window.
        /// </summary>
        private void drop_license_click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Application.Current.Resources["deactivate_licenseq"] as string, this.title, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                if (!start_page.test_lic)
                {
                    var mes = "";
                    var r = GetLicFromServer("", "", PL, JSON_TE_UNILABEL, "", start_page.GUID_OS, start_page.SOFT_VER, start_page.OS_SOFT, "", ref mes);
                    if (r != null && r.error == "0")
                    {
                        File.Delete(license.LICENSE_FILE);
                        license.DeleteMaskedActiveLicenseKey();
                        MessageBox.Show((string)Application.Current.Resources["deactivate_licenseok"]);
                        Close();
                    }
                }
                else if (start_page.test_lic)
                {
                    license.create_demo(true, null);
                    license.DeleteMaskedActiveLicenseKey();
                    MessageBox.Show((string)Application.Current.Resources["deactivate_licenseok"]);
                    Close();
                }
            }
        }

        /// <summary>
        /// Rotates the selected element clockwise by 90 degrees. This needs both a current element
        /// and a current label. No wrap is applied here, so 270 + 90 gives 360.
        /// </summary>
        private void AddAngle(object sender, MouseButtonEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement != null && c_reader.PreviewElement.pelem.curLabel != null)
                c_reader.PreviewElement.pelem.curElement.angle += 90;
        }

        /// <summary>
        /// The counter-clockwise version; 0 - 90 gives -90, since no normalisation happens here.
        /// </summary>
        private void MinusAngle(object sender, MouseButtonEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement != null && c_reader.PreviewElement.pelem.curLabel != null)
                c_reader.PreviewElement.pelem.curElement.angle -= 90;
        }

        private void MainWin_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at Loaded priority, so RefreshCanvasRuler runs after pending layout and
            // render work of higher priority.
            Dispatcher.BeginInvoke(new Action(RefreshCanvasRuler), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Key and mouse property-change hooks only record the current state through VirtualSave.
        /// </summary>
        private void Menu_PropertyChange(object sender, KeyEventArgs e)
        {
            c_reader.PreviewElement.pelem.VirtualSave();
        }

        private void Menu_PropertyChangeClick(object sender, MouseButtonEventArgs e)
        {
            c_reader.PreviewElement.pelem.VirtualSave();
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Marks the background as changed before saving, so the save covers the background
            // setting.
            c_reader.PreviewElement.pelem.bk_changed = true;
            c_reader.PreviewElement.pelem.VirtualSave();
        }

        /// <summary>
        /// Opens the table data window, only when IsExcelPrint holds. If no element has a table or
        /// code source, the window opens with a null source. Errors from the dialog or the preview
        /// refresh show a generic load error. VirtualSave runs in both cases.
        /// </summary>
        public void OpenTable()
        {
            if (!c_reader.PreviewElement.pelem.IsExcelPrint())
                return;

            dataExcel dialog = null;
            // Each matching element replaces dialog, so the data source of the last element in the
            // list wins. Dialogs built for earlier matches are never shown.
            c_reader.PreviewElement.pelem.elements_ref_excel.ForEach(item =>
            {
                if (item.dsource != null && item.dsource != "")
                {
                    // Only elements flagged dexcel or dchz with a non-empty dsource can supply the
                    // source.
                    if (item.dexcel || item.dchz)
                    {
                        dialog = new dataExcel(item.dsource, true, c_reader.PreviewElement.pelem.curElement?.GUID);
                    }
                }
            });
            if (dialog == null)
            {
                dialog = new dataExcel(null, true, c_reader.PreviewElement.pelem.curElement?.GUID);
            }

            try
            {
                dialog?.ShowDialog();
                RefreshExcelElementsPreview();
            }
            catch (Exception)
            {
                MessageBox.Show(Application.Current.Resources["msgb_errsloadfile"] as string);
            }

            c_reader.PreviewElement.pelem.VirtualSave();
        }

        /// <summary>
        /// Recomputes auto-fit text first, then raises value and value_dm_gs1 on every table-bound
        /// element. Finally both preview ItemsControls are refreshed so their items rebind.
        /// </summary>
        private void RefreshExcelElementsPreview()
        {
            c_reader.PreviewElement.pelem.RefreshAutoFitText();

            foreach (var element in c_reader.PreviewElement.pelem.elements_ref_excel)
            {
                element.OnPropertyChanged(nameof(element.value));
                element.OnPropertyChanged(nameof(element.value_dm_gs1));
            }

            ICpreview.Items.Refresh();
            ICpreviewHid.Items.Refresh();
        }

        /// <summary>
        /// Builds a data source from locally stored code batches. Cancelling, or picking no
        /// batches, changes nothing. Otherwise the batches become a DataTable loaded into a new
        /// ExcelData. That data becomes pelem.exceldata, and every table-bound element's dsource is
        /// pointed at the chosen CSV path.
        /// </summary>
        private void ChzCodes_Click(object sender, RoutedEventArgs e)
        {
            if (c_reader.PreviewElement.pelem.curElement == null) return;

            var wchz = new WchzLocalCodes { Owner = this };
            if (wchz.ShowDialog() != true) return;

            var batches = wchz.SelectedBatches;
            if (batches == null || batches.Count == 0) return;

            string dataSource = wchz.SelectedCsvPath;
            DataTable chzTable = GalneNo.Utilites.ChzCodeStore.BuildDataTableForBatches(batches);

            var excelData = new ExcelData(null);
            excelData.LoadFromDataTable(chzTable, dataSource);

            c_reader.PreviewElement.pelem.exceldata = excelData;
            foreach (var item in c_reader.PreviewElement.pelem.elements_ref_excel)
                item.dsource = dataSource;

            // Auto-open so the user can verify/inspect the codes immediately
            var dataWindow = new GalneNo.windows.dataExcel(dataSource, true, c_reader.PreviewElement.pelem.curElement?.GUID);
            dataWindow.ShowDialog();
            RefreshExcelElementsPreview();
            c_reader.PreviewElement.pelem.VirtualSave();
        }

        /// <summary>
        /// Builds two sample tickets from the server-bound elements' aliases, with copy counts 1
        /// and 2, for the server window to show. The ticket list is cleared first, so repeated
        /// clicks do not pile up samples.
        /// </summary>
        private void SettingsServ_Click(object sender, RoutedEventArgs e)
        {
            c_reader.PreviewElement.print_pelem.msg_server.tickets.Clear();
            var sampleTicket = new ticket();
            try
            {
                foreach (var item in c_reader.PreviewElement.pelem.elements_ref_server)
                {
                    // Each alias becomes a field key. A failure while adding fields, for example
                    // from a repeated alias, is reported as non-unique server fields and stops
                    // before the window opens.
                    sampleTicket.fields.Add(item.alias, "value_ticket_1");
                    sampleTicket.copy = 1;
                }

                c_reader.PreviewElement.print_pelem.msg_server.tickets.Add(sampleTicket);
                sampleTicket = new ticket();
                foreach (var item in c_reader.PreviewElement.pelem.elements_ref_server)
                {
                    sampleTicket.fields.Add(item.alias, "value_ticket_2");
                    sampleTicket.copy = 2;
                }
                c_reader.PreviewElement.print_pelem.msg_server.tickets.Add(sampleTicket);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show((string)Application.Current.Resources["msgb_err_serverfields_not_uniq"]);
                return;
            }

            // The server window gets the ticket message serialized as JSON. Stopping it from the
            // window calls HttpServer.stop_postec.
            var serverWindow = new Wserver(JsonConvert.SerializeObject(print_pelem.msg_server), false);
            serverWindow.onStart += m =>
            {
            };
            serverWindow.onStop += m =>
            {
                HttpServer.stop_postec();
            };
            serverWindow.ShowDialog();
        }

        /// <summary>
        /// Resets the label numerator to 1. No VirtualSave happens here.
        /// </summary>
        private void num_reset_click(object sender, RoutedEventArgs e)
        {
            c_reader.PreviewElement.pelem.numerator = 1;
        }

        /// <summary>
        /// Right-clicking an element selects it, making its grid curLabel and the element
        /// curElement, and then opens the layer-order menu. Groups are excluded. The event is
        /// always marked handled, even when no element grid was found.
        /// </summary>
        private void Grid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var grid = FindElementGridFromRightClick(sender, e);
            if (grid != null)
            {
                var element = PreviewElement.GetElementByUid(grid.Uid, c_reader.PreviewElement.pelem.Elements);
                if (element != null && element.id != PrintElement.ID_GROUP)
                {
                    c_reader.PreviewElement.pelem.curLabel = grid;
                    c_reader.PreviewElement.pelem.curElement = element;
                    ShowElementOrderContextMenu(grid, element);
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Accepts the sender first if it is a Grid whose Uid maps to a known element. Otherwise it
        /// walks up the visual tree from the original click target and returns the first such Grid,
        /// or null when the root is reached.
        /// </summary>
        private Grid FindElementGridFromRightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is Grid senderGrid
                && !String.IsNullOrWhiteSpace(senderGrid.Uid)
                && PreviewElement.GetElementByUid(senderGrid.Uid, c_reader.PreviewElement.pelem.Elements) != null)
            {
                return senderGrid;
            }

            DependencyObject current = e.OriginalSource as DependencyObject;
            while (current != null)
            {
                if (current is Grid grid
                    && !String.IsNullOrWhiteSpace(grid.Uid)
                    && PreviewElement.GetElementByUid(grid.Uid, c_reader.PreviewElement.pelem.Elements) != null)
                {
                    return grid;
                }

                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Normalises layer order, then enables each menu item only where the move is possible.
        /// Front and forward need the element below the top index. Back and backward need it above
        /// index 0. An element missing from the list (index -1) gets every item disabled.
        /// </summary>
        private void ShowElementOrderContextMenu(Grid targetGrid, c_reader.PrintElement element)
        {
            c_reader.PreviewElement.pelem.EnsureElementLayerOrder(true);
            List<c_reader.PrintElement> orderedElements = GetOrderableElements();

            int elementIndex = orderedElements.IndexOf(element);

            // MousePoint placement opens the menu at the pointer over the clicked grid.
            var contextMenu = new ContextMenu
            {
                PlacementTarget = targetGrid,
                Placement = PlacementMode.MousePoint,
            };

            var headerItem = new MenuItem
            {
                Header = UiText.Get("layer_order"),
                IsEnabled = false
            };
            contextMenu.Items.Add(headerItem);
            contextMenu.Items.Add(CreateOrderMenuItem(UiText.Get("layer_front"), elementIndex >= 0 && elementIndex < orderedElements.Count - 1, () => MoveElementLayer(element, ElementLayerAction.BringToFront)));
            contextMenu.Items.Add(CreateOrderMenuItem(UiText.Get("layer_forward"), elementIndex >= 0 && elementIndex < orderedElements.Count - 1, () => MoveElementLayer(element, ElementLayerAction.MoveForward)));
            contextMenu.Items.Add(CreateOrderMenuItem(UiText.Get("layer_backward"), elementIndex > 0, () => MoveElementLayer(element, ElementLayerAction.MoveBackward)));
            contextMenu.Items.Add(CreateOrderMenuItem(UiText.Get("layer_back"), elementIndex > 0, () => MoveElementLayer(element, ElementLayerAction.SendToBack)));

            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// The menu item just runs the given action when clicked. Its enabled state is fixed at
        /// creation time.
        /// </summary>
        private MenuItem CreateOrderMenuItem(string header, bool isEnabled, Action clickAction)
        {
            var item = new MenuItem
            {
                Header = header,
                IsEnabled = isEnabled
            };
            item.Click += (_, _) => clickAction();
            return item;
        }

        /// <summary>
        /// Moves one element within the back-to-front list, where index 0 is the back. For example,
        /// with four elements and the element at index 1, BringToFront targets 3. The element is
        /// removed at 1 and inserted at 3, the end of the shortened list. Layer orders are then
        /// rewritten 0 to 3.
        /// </summary>
        private void MoveElementLayer(PrintElement element, ElementLayerAction action)
        {
            c_reader.PreviewElement.pelem.EnsureElementLayerOrder(true);

            var orderedElements = GetOrderableElements();
            int currentIndex = orderedElements.IndexOf(element);
            if (currentIndex < 0)
                return;

            int targetIndex = currentIndex;
            switch (action)
            {
                case ElementLayerAction.BringToFront:
                    targetIndex = orderedElements.Count - 1;
                    break;
                case ElementLayerAction.MoveForward:
                    if (currentIndex < orderedElements.Count - 1)
                        targetIndex = currentIndex + 1;
                    break;
                case ElementLayerAction.MoveBackward:
                    if (currentIndex > 0)
                        targetIndex = currentIndex - 1;
                    break;
                case ElementLayerAction.SendToBack:
                    targetIndex = 0;
                    break;
            }

            // Moving forward from the top or backward from the bottom leaves the target equal to
            // the current index. That returns without renumbering or saving.
            if (targetIndex == currentIndex || targetIndex < 0)
                return;

            orderedElements.RemoveAt(currentIndex);
            orderedElements.Insert(targetIndex, element);
            ApplyElementLayerOrder(orderedElements);
            ReorderElementsByLayerOrder();

            c_reader.PreviewElement.pelem.curElement = element;
            // Raising Elements change after reordering lets the preview pick up the new order
            // before the state is saved.
            c_reader.PreviewElement.pelem.OnPropertyChanged(nameof(c_reader.PreviewElement.pelem.Elements));
            c_reader.PreviewElement.pelem.VirtualSave();
        }

        /// <summary>
        /// Returns non-null, non-group elements sorted by LayerZIndex ascending, so the last item
        /// is the front-most.
        /// </summary>
        private List<c_reader.PrintElement> GetOrderableElements()
        {
            return c_reader.PreviewElement.pelem.Elements
                .Where(item => item != null && item.id != PrintElement.ID_GROUP)
                .OrderBy(item => item.LayerZIndex)
                .ToList();
        }

        /// <summary>
        /// Writes each element's list position as its layer_order and clears _bring_to_front. After
        /// this, the list index alone decides stacking.
        /// </summary>
        private void ApplyElementLayerOrder(List<c_reader.PrintElement> orderedElements)
        {
            for (int i = 0; i < orderedElements.Count; i++)
            {
                orderedElements[i]._bring_to_front = false;
                orderedElements[i].layer_order = i;
            }
        }

        /// <summary>
        /// Rebuilds the element list with every group first, followed by the other elements in
        /// layer order. Null entries are dropped from both parts.
        /// </summary>
        private void ReorderElementsByLayerOrder()
        {
            var groups = c_reader.PreviewElement.pelem.elements.Where(item => item != null && item.id == PrintElement.ID_GROUP).ToList();
            var layeredElements = GetOrderableElements();
            c_reader.PreviewElement.pelem.elements = groups.Concat(layeredElements).ToList();
        }

        /// <summary>
        /// Marking the tunnelling right-click handled stops the bubbling MouseRightButtonDown from
        /// reaching handlers such as Grid_MouseRightButtonDown, unless they subscribed to handled
        /// events.
        /// </summary>
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
