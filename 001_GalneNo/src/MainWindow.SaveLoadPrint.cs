/*
 * Handles the main window's close sequence, saving and opening label templates, and starting a
 * print job. Save and Save As write the shared document PreviewElement.pelem in one of two
 * formats, picked by a json extension. After writing they take a DeepCopy into last_save_pelem and
 * store the active tab. Loading prepares a new tab, reads the file into pelem, and goes back to
 * the previous tab if reading throws. Print_Click collects a record range (when IsExcelPrint is
 * set), a printer, copies and, for PDF printers, a target file, then passes them to Print, the
 * local HTTP server or the barcode scanner. Closing works with the print thread through the shared
 * printing and ex_print fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using GalneNo.Utilites;
using static GalneNo.WpfUtils;

namespace GalneNo {
    using PreviewElement = c_reader.PreviewElement;
    using PrintElement = c_reader.PrintElement;

    public partial class MainWindow : Window, INotifyPropertyChanged {

        /// <summary>
        /// The Closing handlers (MainWin_Closing, the ChZ guard) run first; if they cancel, nothing
        /// else happens. Then closing the main window asks about unsaved changes and any running print,
        /// and stops the local server and the scanner only once the close goes ahead. Setting e.Cancel
        /// to true keeps the window open.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // base.OnClosing raises the Closing event, so any handler that sets Cancel is seen in
            // e before the prompts below.
            base.OnClosing(e);
            if (e.Cancel) return;
            MessageBoxResult result;
            // When MGrid is not visible (the start screen is shown), the window closes with no
            // prompts at all.
            if (MGrid.Visibility == Visibility.Visible)
            {
                // This branch covers an unchanged document: the only question is whether to stop a
                // running print.
                if (!PreviewElement.pelem.changed)
                {
                    if (printing != null)
                    {
                        // Yes stops the print thread and lets the close go ahead; any other answer
                        // cancels the close.
                        result = MessageBox.Show(Application.Current.Resources["msgb_errclose1"] as string, title, MessageBoxButton.YesNo);
                        if (result == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // ex_print is cleared first, and the pauses give the print loop time
                                // to see the flag and end (.NET has no Thread.Abort).
                                ex_print = false;

                                // These calls block the UI thread for up to about 5 s in total:
                                // 1.5 s, then at most 3 s of Join (it returns sooner if the thread
                                // ends), then 0.5 s.
                                Thread.Sleep(1500);
                                printing?.Join(3000);
                                Thread.Sleep(500);
                                printing = null;
                            }
                            catch (Exception)
                            {
                                // If stopping the print thread throws, the whole application is
                                // shut down instead of only closing this window.
                                Application.Current.Shutdown();
                            }

                            e.Cancel = false;
                        }
                        else
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                }
                else
                {
                    // Yes is preset so the later test passes when no question is asked. With a
                    // changed document the answer is Yes (save), No (close without saving) or
                    // Cancel (stay open).
                    result = MessageBoxResult.Yes;
                    if (PreviewElement.pelem.changed)
                    {
                        result = MessageBox.Show(Application.Current.Resources["msgb_errclose2"] as string, title, MessageBoxButton.YesNoCancel);
                    }

                    // Path for Yes: stop any running print after a second question, then save. A
                    // cancelled or failed SaveTemplate keeps the window open.
                    if (result == MessageBoxResult.Yes || PreviewElement.pelem.changed == false)
                    {
                        if (printing != null)
                        {
                            result = MessageBox.Show(Application.Current.Resources["msgb_errclose3"] as string, title, MessageBoxButton.YesNo);
                            if (result == MessageBoxResult.Yes)
                            {
                                try
                                {
                                    ex_print = false;
                                    Thread.Sleep(1500);
                                    printing?.Join(3000);
                                    Thread.Sleep(500);
                                    printing = null;
                                }
                                catch (Exception)
                                {
                                    Application.Current.Shutdown();
                                }

                                e.Cancel = false;
                            }
                            else
                            {
                                e.Cancel = true;
                                return;
                            }
                        }

                        if (PreviewElement.pelem.changed)
                        {
                            if (SaveTemplate() == false)
                            {
                                e.Cancel = true;
                                return;
                            }
                        }

                        e.Cancel = false;
                    }
                    else if (result == MessageBoxResult.No && PreviewElement.pelem.changed)
                    {
                        // No on a changed document closes without saving. Cancel, or closing the
                        // prompt, falls to the next branch and keeps the window open.
                        e.Cancel = false;
                    }
                    else
                    {
                        e.Cancel = true;
                        return;
                    }

                    // printing is checked again here. The Yes path above sets it to null once the
                    // thread is stopped, so this question appears only if a print thread is still
                    // set at this point. The pause before Join is 0.5 s here.
                    if (printing != null)
                    {
                        result = MessageBox.Show(Application.Current.Resources["msgb_errclose3"] as string, title, MessageBoxButton.YesNo);
                        if (result == MessageBoxResult.Yes)
                        {
                            try
                            {
                                ex_print = false;
                                Thread.Sleep(500);
                                printing.Join(3000);
                                Thread.Sleep(500);
                                printing = null;
                            }
                            catch (Exception)
                            {
                                Application.Current.Shutdown();
                            }

                            e.Cancel = false;
                        }
                        else
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                }
            }
            else
            {
                // Closing from the start screen needs no confirmation.
                e.Cancel = false;
            }
            // The server and scanner are stopped only after every cancel path has returned, so a
            // cancelled close leaves them running.
            HttpServer.stop_postec();
            DeInitBarcodeScaner();
        }

        private void MainWin_Closing(object sender, CancelEventArgs e)
        {
            // A missing workspace counts as not busy. While it is busy, the close is refused and a
            // wait message is shown.
            if (chzWorkspace?.IsBusy ?? false)
            {
                e.Cancel = true;
                MessageBox.Show(this, UiText.Get("chz_wait"));
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Records that the window is gone, for code that must not touch it afterwards.
            _windowClosed = true;
        }

        /// <summary>
        /// Clamps elements so each one stays inside the visible preview area. With no argument it
        /// clamps every element, otherwise only that same instance. A group (id 8) is left alone: its
        /// position is only an offset that moves its members.
        /// </summary>
        private void MakeCheckOutOfSizeAllElements(PrintElement element = null)
        {
            foreach (PrintElement item in PreviewElement.pelem.Elements)
            {
                if (item != null && item.id != PrintElement.ID_GROUP && (element == null || ReferenceEquals(item, element)))
                {
                    // slider.Value is the zoom in percent, so 200 gives scale 0.5 and 50 gives 2.
                    // Bounds are expressed in unzoomed preview units.
                    double scale = 100d / slider.Value;
                    double y = item.position_y;
                    double x = item.position_x;
                    // The allowed area is bPreviewAll's size times scale, centred on bPreview.
                    // Example: outer width 1000, bPreview width 400, slider 100 gives right = 700
                    // and left = -300, a 1000-unit span around bPreview's centre at 200.
                    double right = (bPreviewAll.ActualWidth * scale + bPreview.ActualWidth) / 2d;
                    double left = -(bPreviewAll.ActualWidth * scale - bPreview.ActualWidth) / 2d;
                    double bottom = (bPreviewAll.ActualHeight * scale + bPreview.ActualHeight) / 2d;
                    double top = -(bPreviewAll.ActualHeight * scale - bPreview.ActualHeight) / 2d;

                    // Size times PreviewElement.K is subtracted so the far edge, not the origin,
                    // stays inside. Both checks compare the original x and y, so when an item is
                    // larger than the area, the top or left clamp runs last and wins.
                    if (y >= bottom - item.height * PreviewElement.K)
                        item.position_y = bottom - item.height * PreviewElement.K;
                    if (y < top)
                        item.position_y = top;
                    if (x >= right - item.width * PreviewElement.K)
                        item.position_x = right - item.width * PreviewElement.K;
                    if (x < left)
                        item.position_x = left;
                }
            }
        }

        private void MainWin_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Scale_Click(null, null);
            RefreshCanvasRuler();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            LoadTemplate();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SyncActiveLabelNameToDocument();
            // SyncActiveLabelNameToDocument runs first so the saved document carries the current
            // tab name. A document that was never saved has no path and goes through the Save As
            // dialog.
            if (PreviewElement.pelem.fullName == "")
            {
                SaveAs_Click(sender, e);
                return;
            }

            string pathToFile = PreviewElement.pelem.fullName;
            // The text after the last dot picks the format: "json" in any case (as loading reads
            // it) gives 1, anything else gives 0. A name without a dot is treated as a whole
            // segment and saved as format 0.
            string[] splitFileName = PreviewElement.pelem.fullName.Split(".".ToCharArray());
            if (splitFileName.Length > 0)
            {
                if (splitFileName[splitFileName.Length - 1].Equals("json", StringComparison.OrdinalIgnoreCase))
                {
                    PreviewElement.SaveBinaryFormat(PreviewElement.pelem, pathToFile, 1);
                }
                else
                {
                    PreviewElement.SaveBinaryFormat(PreviewElement.pelem, pathToFile, 0);
                }

                // The snapshot records the state just written, as SaveTemplate and LoadTemplate
                // also do.
                PreviewElement.last_save_pelem = PreviewElement.pelem.DeepCopy(false);
                StoreActiveLabelTab();
            }
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveTemplate();
        }

        public bool IsPrintInProgress
        {
            get
            {
                // A live print thread counts as printing. Otherwise print_pelem's print_go flag
                // decides, and a null print_pelem means no print.
                if (printing != null)
                    return true;
                else
                    return PreviewElement.print_pelem?.print_go ?? false;
            }
        }

        public void UpdateProgress(int current)
        {
            // current is added to the running count, so callers pass how many labels were just
            // printed, not a total.
            PreviewElement.print_pelem.PrintedLabels += current;
        }

        public void ResetProgress()
        {
            // Both counters are set to zero. print_pelem must already exist.
            PreviewElement.print_pelem.all_labels_print = PreviewElement.print_pelem.PrintedLabels = 0;
        }

        #region Вызов окна сохранения
        /// <summary>
        /// Returns false when the user cancels the dialog or the file could not be written.
        /// OnClosing relies on this to keep the window open.
        /// </summary>
        public bool SaveTemplate()
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            // The start folder is created if missing, so the dialog opens there.
            dialog.InitialDirectory = start_page.dir;
            if (!System.IO.Directory.Exists(dialog.InitialDirectory))
                System.IO.Directory.CreateDirectory(dialog.InitialDirectory);
            dialog.Filter = "UnionLabel (*.upt)|*.upt|UnionLabelJson (*.json)|*.json";
            dialog.FilterIndex = 1;
            dialog.AddExtension = true;
            dialog.RestoreDirectory = true;
            SyncActiveLabelNameToDocument();
            // The proposed file name is built from the label name after the tab name has been
            // synced into the document. FilterIndex 1 makes .upt the default type.
            dialog.FileName = GetSafeTemplateFileName(c_reader.PreviewElement.pelem.Name);

            if (dialog.ShowDialog().GetValueOrDefault())
            {
                // Remembers the chosen folder, with its trailing separator, as the next start
                // folder for save, open and PDF dialogs.
                start_page.dir = dialog.FileName.Replace(dialog.SafeFileName, "");
                string pathToFile = dialog.FileName;
                string[] splitFileName = dialog.SafeFileName.Split(".".ToCharArray());

                if (splitFileName.Length > 0)
                {
                    if (splitFileName[splitFileName.Length - 1].Equals("json", StringComparison.OrdinalIgnoreCase))
                    {
                        c_reader.PreviewElement.SaveBinaryFormat(c_reader.PreviewElement.pelem, pathToFile, 1);
                    }
                    else
                    {
                        c_reader.PreviewElement.SaveBinaryFormat(c_reader.PreviewElement.pelem, pathToFile, 0);
                    }

                    c_reader.PreviewElement.last_save_pelem = c_reader.PreviewElement.pelem.DeepCopy(false);
                    StoreActiveLabelTab();
                }

                // SaveBinaryFormat clears changed only once the file is written; a failed write
                // has already been reported there.
                return !c_reader.PreviewElement.pelem.changed;
            }
            else {
                return false;
            }
        }
        #endregion
        #region Вызов окна Загрузки
        /// <summary>
        /// Shows the open dialog in the remembered folder and passes the chosen path to
        /// LoadTemplate(string). A cancelled dialog changes nothing.
        /// </summary>
        public void LoadTemplate()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

            dialog.InitialDirectory = start_page.dir;
            if (!System.IO.Directory.Exists(dialog.InitialDirectory))
                System.IO.Directory.CreateDirectory(dialog.InitialDirectory);
            dialog.Filter = "UnionPrint (*.upt)|*.upt|UnionPrintJson (*.json)|*.json";
            dialog.FilterIndex = 1;
            dialog.RestoreDirectory = true;

            if (dialog.ShowDialog().GetValueOrDefault()) {
                LoadTemplate(dialog.FileName);
            }
        }

        public void OpenExternalTemplate(string path)
        {
            // The extension is checked on the full path. For example "C:\Labels\A.UPT" passes, and
            // a .txt file throws before any tab state is touched.
            string fullPath = System.IO.Path.GetFullPath(path);
            string extension = System.IO.Path.GetExtension(fullPath);
            // As in saving, the extension check here ignores case.
            if (!extension.Equals(".upt", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(UiText.Get("template_supported"));
            }

            StoreActiveLabelTab();
            // If a tab already holds the same file (full paths compared without case), it is
            // activated instead of loading a second copy.
            LabelTab existingTab = LabelTabs.FirstOrDefault(tab =>
                !string.IsNullOrWhiteSpace(tab.Document?.fullName) &&
                string.Equals(System.IO.Path.GetFullPath(tab.Document.fullName), fullPath, StringComparison.OrdinalIgnoreCase));
            if (existingTab != null)
            {
                ActivateLabelTab(existingTab, false);
                return;
            }

            // Problems are thrown, not shown, so the caller decides how to report a bad path or a
            // missing file.
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException(UiText.Get("file_missing"), fullPath);
            }

            LoadTemplate(fullPath);
        }

        // Функция загрузки
        public void LoadTemplate(string pathToFile) {
            // The current tab is stored and remembered before PrepareForNewLabelTab, so a failed
            // load can return to it.
            StoreActiveLabelTab();
            LabelTab originalActiveTab = activeLabelTab;
            PrepareForNewLabelTab();

            FileInfo fileInfo = new FileInfo(pathToFile);
            start_page.dir = fileInfo.Directory.FullName;
            string fullPath = fileInfo.FullName;
            // The last segment of the file name picks the reader format: 1 for "json" in any case,
            // otherwise 0, matching how the save paths choose the format.
            string[] split = fileInfo.Name.Split(".".ToCharArray());

            // A newly loaded template starts with server and scanner modes off and no Excel data.
            // Any running server or scanner is stopped before reading.
            PreviewElement.pelem.server_mode = PreviewElement.pelem.scaner_mode = false;
            PreviewElement.pelem.exceldata = null;
            HttpServer.stop_postec();
            DeInitBarcodeScaner();

            if (split.Length > 0)
            {
                // Fresh, empty qForward and qBackward lists are assigned before reading the file.
                PreviewElement.pelem.qForward = new LinkedList<c_reader.PreviewElement>();
                PreviewElement.pelem.qBackward = new LinkedList<c_reader.PreviewElement>();
                try
                {
                    PreviewElement.pelem.LoadFromBinaryFile(fullPath, split[split.Length - 1].Equals("json", StringComparison.OrdinalIgnoreCase) == true ? 1 : 0,true,true);
                }
                catch (Exception exc)
                {
                    // On a read error the earlier tab comes back, or the home workspace if there
                    // was none. The error is logged and shown, and no new tab is added.
                    if (originalActiveTab != null)
                        ActivateLabelTab(originalActiveTab, false);
                    else
                        ShowHomeWorkspaceAfterLastTabClosed();
                    Log.Write($"Ошибка открытия шаблона '{fullPath}': {exc}");
                    System.Windows.MessageBox.Show(this, UiText.Get("file_open_error") + fullPath + "\n" + exc.Message, "UnionLabel");
                    return;
                }
                // bk_changed is set and VirtualSave(false) runs right after a successful read,
                // before the UI is refreshed.
                PreviewElement.pelem.bk_changed = true;
                PreviewElement.pelem.VirtualSave(false);
            }

            OnPropertyChanged("Elements");
            ICpreview.Items.Refresh();
            ICpreviewHid.Items.Refresh();

            // The workspace switch runs through the application Dispatcher, which executes it
            // synchronously on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                StartGrid.Visibility = Visibility.Hidden;
                MGrid.Visibility = Visibility.Visible;

                PreviewElement.pelem.first_start = false;
                EnableButtonMenu();

                // обновить биндинги в проперти грида, связанные с RenderTransform(картинка watermark) - не отображался при отмене удалений.
                WpfUtils.RecursiveUpdateAllBindings(this);

                // Each loaded template opens at 100 % zoom.
                slider.Value = 100;
                bPreviewAll.MouseMoveToNull();
            });

            // Reconnects the selected element to its on-screen Grid by looking up its GUID in
            // ICpreview.
            if (PreviewElement.pelem.curElement != null) {

                PreviewElement.pelem.curLabel = WpfUtils.FindUid(ICpreview, PreviewElement.pelem.curElement.GUID) as Grid;
                
            }

            // incorrect_open is set by the reader. A message is shown, but the template stays
            // open.
            if (PreviewElement.pelem.incorrect_open)
            {
                MessageBox.Show(System.Windows.Application.Current.Resources["msgb_errcfileformat"] as string);
            }
            // The snapshot is taken after loading, so the loaded file is the reference state, then
            // the document is added as a new tab.
            PreviewElement.last_save_pelem = c_reader.PreviewElement.pelem.DeepCopy(false);
            AddCurrentLabelAsTab(false);
        }

        #endregion
        #region Печать из меню
        private void PrintMenuItem_Click(object sender, RoutedEventArgs e) {
            // ctrlp is true only for this call, so Print_Click can tell a menu print from a button
            // click.
            ctrlp = true;
            Print_Click(null, null);
            ctrlp = false;
        }

        #endregion
        #region Печать документа
        private void Print_Click(object sender, RoutedEventArgs e) {
            int c1, c2;
            PrintQueue pq;
            int? copy;
            // ex_print is raised at the start of each print request. OnClosing clears it to ask a
            // running print loop to end.
            ex_print = true;
            // A range dialog already open means a print request is in progress, so a second click
            // is ignored.
            if (range != null) { return; }

            if (PreviewElement.print_pelem != null)
            {
                PreviewElement.print_pelem.document = null;
            }

            // Default range values used when the document is not an Excel print. Only the range
            // dialog's callback changes them.
            c1 = 0; c2 = 1;
            bool isExcelPrint = PreviewElement.pelem.IsExcelPrint();
            if (isExcelPrint)
            {
                if (PreviewElement.pelem.IsValidExcelPrint() == false)
                {
                    MessageBox.Show(Application.Current.Resources["msgb_errcdataprint"] as string);
                    return;
                }
                if (PreviewElement.pelem.GetCountExcelPrint() > 0)
                {
                    range = new Wchoise_range(0, PreviewElement.pelem.GetCountExcelPrint());
                    // The callback copies the chosen first and second values into c1 and c2. If it
                    // is not raised, the defaults 0 and 1 remain.
                    range.onRangeChosen += new Wchoise_range.ChooseRangeEvent(chosenRange =>
                    {
                        c1 = chosenRange.Item1;
                        c2 = chosenRange.Item2;
                    });
                    range.ShowDialog();
                }
                else
                {
                    MessageBox.Show(Application.Current.Resources["msgb_errcrefdata"] as string);
                    return;
                }
            }
            // range is cleared once the modal dialog closes, which lets the next print request
            // through the guard above.
            range = null;
            PreviewElement.PreparePrintLayer(bPreviewHid);

            // A 0–0 range stops the request after the print layer has been prepared.
            if (c1 == 0 && c2 == 0)  
            {
                return;
            }

            string sprinter = PreviewElement.printer;
            pq = null;
            copy = 1;
            // A Windows Forms print dialog is used. print_pelem.pdfname is reset so an earlier PDF
            // path is not reused.
            System.Windows.Forms.PrintDialog dialog = new System.Windows.Forms.PrintDialog();
            PreviewElement.print_pelem.pdfname = null;

            if (!string.IsNullOrWhiteSpace(sprinter))
            {
                try
                {
                    // Preselects the last used printer. If the name is rejected, this is only
                    // logged and the dialog still opens.
                    dialog.PrinterSettings.PrinterName = sprinter;
                }
                catch (Exception exc)
                {
                    Log.Write($"Windows PrintDialog: не удалось установить предыдущий принтер '{sprinter}': {exc}");
                }
            }

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {

                try
                {
                    string printerName = dialog.PrinterSettings.PrinterName;
                    bool useWindowsDriver = PreviewElement.print_pelem.PrintMode == PrinterMode.WINDOWS;
                    Log.Write($"Выбор принтера: pn='{printerName}', mode={PreviewElement.print_pelem.PrintMode}, windowsDriver={useWindowsDriver}, isValid={dialog.PrinterSettings.IsValid}, copies={dialog.PrinterSettings.Copies}");
                    
                    PreviewElement.print_pelem.document = null;

                    // With a printer-language mode (not WINDOWS) and a printer name containing
                    // "pdf" in any case, output goes to a PDF file. In normal mode the iText
                    // writer and document are created here, before copies are chosen.
                    if (!useWindowsDriver && printerName.ToLower().Contains("pdf") && !PreviewElement.pelem.server_mode && !PreviewElement.pelem.scaner_mode)
                    {
                        Microsoft.Win32.SaveFileDialog save_dialog = new Microsoft.Win32.SaveFileDialog();
                        save_dialog.InitialDirectory = start_page.dir;
                        if (!System.IO.Directory.Exists(save_dialog.InitialDirectory))
                            System.IO.Directory.CreateDirectory(save_dialog.InitialDirectory);
                        save_dialog.Filter = "PDF (*.pdf)|*.pdf";
                        save_dialog.FilterIndex = 1;
                        save_dialog.AddExtension = true;
                        save_dialog.RestoreDirectory = true;

                        save_dialog.FileName = "print.pdf";

                        if (save_dialog.ShowDialog().GetValueOrDefault())
                        {
                            try
                            {
                                PreviewElement.print_pelem.pdfname = save_dialog.FileName;
                                // CanWritePdfFile fails when the file is locked or not writable,
                                // and the request ends before iText opens it.
                                if (!CanWritePdfFile(PreviewElement.print_pelem.pdfname))
                                {
                                    ShowPdfFileBusyError();
                                    return;
                                }
                                // print_pelem holds the writer, PdfDocument and layout Document
                                // for the print code to fill.
                                PreviewElement.print_pelem.writer = new iText.Kernel.Pdf.PdfWriter(PreviewElement.print_pelem.pdfname);
                                PreviewElement.print_pelem.document = new iText.Kernel.Pdf.PdfDocument(PreviewElement.print_pelem.writer);
                                if (PreviewElement.print_pelem.document == null) {
                                    System.Windows.MessageBox.Show(Application.Current.Resources["msgb_errprinter"] as string);
                                    return;
                                }
                            }
                            catch (Exception)
                            {
                                // If creation throws, the writer is closed if it exists, and any
                                // error from closing is ignored before the busy message is shown.
                                try { PreviewElement.print_pelem.writer.Close(); } catch { }
                                ShowPdfFileBusyError();
                                return;
                            }

                            // pdf_manualResetEvent is reset after the layout document exists and
                            // before the copy dialog. pdf_manualResetEventThrd is set only after
                            // the copy settings are stored.
                            PreviewElement.print_pelem.document_lay = new iText.Layout.Document(PreviewElement.print_pelem.document);
                            PreviewElement.print_pelem.pdf_manualResetEvent.Reset();
                            // The copy dialog returns null on cancel. Otherwise its five values
                            // give copies, page size, border, field width and PDF dpi.
                            var choose = CopyDialog.ShowCopyDialog();

                            if (choose == null)
                            {
                                PreviewElement.print_pelem.writer.Close();
                                return;
                            }
                            else
                            {
                                copy = choose.Item1;
                                PreviewElement.print_pelem.pagesize = choose.Item2;
                                PreviewElement.print_pelem.border_print = choose.Item3;
                                PreviewElement.print_pelem.width_fileds = choose.Item4;
                                PreviewElement.print_pelem.dpiPDF = choose.Item5;
                            }
                            // Set only on the confirmed path. A cancelled copy dialog closes the
                            // writer and returns without setting it.
                            PreviewElement.print_pelem.pdf_manualResetEventThrd.Set();
                        }
                        else
                        {
                            return;
                        }
                    }
                    else {

                        // In server or scanner mode only the PDF path and copy settings are
                        // gathered here. No writer is created; the path is passed on through
                        // pdfname.
                        if (!useWindowsDriver && printerName.ToLower().Contains("pdf") && (PreviewElement.pelem.server_mode || PreviewElement.pelem.scaner_mode)) {// печать названия через сервер или сканер - задаём путь печати файла
                            Microsoft.Win32.SaveFileDialog save_dialog = new Microsoft.Win32.SaveFileDialog();
                            save_dialog.InitialDirectory = start_page.dir;
                            if (!System.IO.Directory.Exists(save_dialog.InitialDirectory))
                                System.IO.Directory.CreateDirectory(save_dialog.InitialDirectory);
                            save_dialog.Filter = "PDF (*.pdf)|*.pdf";
                            save_dialog.FilterIndex = 1;
                            save_dialog.AddExtension = true;
                            save_dialog.RestoreDirectory = true;

                            save_dialog.FileName = "print.pdf";

                            if (save_dialog.ShowDialog().GetValueOrDefault())
                            {
                                try
                                {
                                    PreviewElement.print_pelem.pdfname = save_dialog.FileName;
                                    if (!CanWritePdfFile(PreviewElement.print_pelem.pdfname))
                                    {
                                        ShowPdfFileBusyError();
                                        return;
                                    }
                                }
                                catch (Exception)
                                {
                                    ShowPdfFileBusyError();
                                    return;
                                }

                                // Cancelling the copy dialog ends the request. The file checked
                                // above is not kept, since CanWritePdfFile deletes it.
                                var choose = CopyDialog.ShowCopyDialog();
                                if (choose == null)
                                {
                                    return;
                                }

                                copy = choose.Item1;
                                PreviewElement.print_pelem.pagesize = choose.Item2;
                                PreviewElement.print_pelem.border_print = choose.Item3;
                                PreviewElement.print_pelem.width_fileds = choose.Item4;
                                PreviewElement.print_pelem.dpiPDF = choose.Item5;
                            }
                            else
                            {
                                return;
                            }
                        }
                        else
                        {
                            // For a real printer, the copy count comes straight from the print
                            // dialog.
                            copy = dialog.PrinterSettings.Copies;
                        }
                    }
                    PreviewElement.printer = printerName;
                    // Only the part after the last backslash is used for the language lookup. For
                    // example "\\srv\Label1" gives "Label1", and a name with no backslash is used
                    // whole.
                    string[] split = PreviewElement.printer.Split('\\', StringSplitOptions.None);
                    sprinter = split[split.Length - 1];

                    if (useWindowsDriver == false) {
                        // The language is looked up in LanguagesByModel first, then in LanguagesByMaker, and DefaultLanguage is
                        // used if neither matches.
                        if (!PreviewElement.PrinterLang(sprinter, WpfUtils.LanguagesByModel, 1)) // по списку CPL
                            if (!PreviewElement.PrinterLang(sprinter, WpfUtils.LanguagesByMaker, 0)) { // по списку CPCL - 07-05-19 разные модели принтера Honeywell RP4 - это разные фирмы, для одного изделия отдны производитель="IPC" и "CPCL"
                                WpfUtils.SetBoolLang(WpfUtils.DefaultLanguage);
                            }
                    }

                    // The WINDOWS mode needs no PrintQueue, so pq stays null. For other modes an
                    // exception and a null result each get their own message and end the request.
                    if (useWindowsDriver)
                    {
                        pq = null;
                    }
                    else
                    {
                        try
                        {
                            pq = ResolvePrintQueue(printerName);
                        }
                        catch (Exception exc1)
                        {
                            Log.Write(exc1);
                            MessageBox.Show(Application.Current.Resources["msgb_errprinternotfound1"] as string);
                            return;
                        }

                        if (pq == null)
                        {
                            MessageBox.Show(Application.Current.Resources["msgb_errprinternotfound2"] as string);
                            return;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Log.Write(exc);
                    MessageBox.Show(UiText.Format("printer_prepare_error", exc.Message));
                    return;
                }
            }
            else
            {
                return;
            }
            if (!PreviewElement.pelem.server_mode && !PreviewElement.pelem.scaner_mode)
            {

                // Without server or scanner mode, the chosen range, queue and copies go directly
                // to Print.
                Print(pq, c1, c2, copy, null, null, null);
            }
            else if (PreviewElement.pelem.server_mode == true)
            {
                // Server mode needs at least one server reference field.
                if (PreviewElement.print_pelem.elements_ref_server.Count() == 0)
                {
                    MessageBox.Show(Application.Current.Resources["msgb_err_serverfiled"] as string);
                    return;
                }
                PreviewElement.print_pelem.msg_server.tickets.Clear();

                // Two sample tickets are built, each with every alias: one with "value_ticket_1"
                // values and 1 copy, one with "value_ticket_2" and 2 copies. Any exception while
                // filling them is reported with the not-unique-fields message.
                ticket sampleTicket = new ticket();
                try
                {
                    foreach (var x in PreviewElement.print_pelem.elements_ref_server)
                    {
                        sampleTicket.fields.Add(x.alias, "value_ticket_1");
                        sampleTicket.copy = 1;
                    }
                    PreviewElement.print_pelem.msg_server.tickets.Add(sampleTicket);
                    sampleTicket = new ticket();
                    foreach (var x in PreviewElement.print_pelem.elements_ref_server)
                    {
                        sampleTicket.fields.Add(x.alias, "value_ticket_2");
                        sampleTicket.copy = 2;
                    }
                    PreviewElement.print_pelem.msg_server.tickets.Add(sampleTicket);
                }
                catch (Exception exc)
                {
                    Log.Write(exc);
                    MessageBox.Show(Application.Current.Resources["msgb_err_serverfields_not_uniq"] as string);
                    return;
                }
                // The sample message is serialized with Json.NET and passed to the server window.
                // Closing that modal window returns here.
                string serial_data = JsonConvert.SerializeObject(PreviewElement.print_pelem.msg_server);
                Wserver serverWindow = new Wserver(serial_data);
                // Start runs the local print server at the document's address; each request it
                // takes prints its tickets with the printer, copies and PDF path chosen above.
                serverWindow.onStart += new Wserver.ServerUrlEvent(comp => HttpServer.start_postec(comp, pq, copy, PreviewElement.print_pelem.pdfname));
                // Stopping from the window shuts down the local server. The component argument is
                // not used.
                serverWindow.onStop += (comp) =>
                {
                    HttpServer.stop_postec();
                };
                serverWindow.ShowDialog();
            }
            // This is a separate if, not else-if, so when both flags are set the scanner setup
            // runs after the server window closes.
            if (PreviewElement.pelem.scaner_mode == true)
            {
                if (PreviewElement.print_pelem.elements_ref_scaner.Count() == 0)
                {
                    MessageBox.Show(Application.Current.Resources["msgb_err_scanerfiled"] as string);
                    return;
                }
                // The scanner is stopped and restarted so it prints with the queue, copies and PDF
                // path chosen in this request. The watermark is then shown.
                DeInitBarcodeScaner();
                InitBarcodeScaner(pq, copy, PreviewElement.print_pelem.pdfname);
                ShowWatermark();
            
            }
        }

        /// <summary>
        /// Tests writability by creating the file with exclusive access, then deleting it. An
        /// existing file at that path is therefore truncated and removed. A lock held elsewhere
        /// (IOException) or denied access gives false; other exceptions are not caught here.
        /// </summary>
        private static bool CanWritePdfFile(string fileName) {
            try {
                using (var file = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None)) { }
                System.IO.File.Delete(fileName);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void ShowPdfFileBusyError() {
            System.Windows.MessageBox.Show(UiText.Get("print_file_busy"));
        }

        /// <summary>
        /// Returns null for a blank name. Other names are trimmed before matching.
        /// </summary>
        private PrintQueue ResolvePrintQueue(string selectedPrinterName)
        {
            if (string.IsNullOrWhiteSpace(selectedPrinterName))
                return null;

            string normalizedSelectedName = selectedPrinterName.Trim();

            try
            {
                using (PrintServer print_server = new PrintServer())
                {
                    // First pass: local and connected queues, matched without case on FullName,
                    // Name or ShareName. An enumeration error is only logged, and the second pass
                    // still runs.
                    PrintQueue queue = print_server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                        .FirstOrDefault(printer =>
                            string.Equals(printer.FullName, normalizedSelectedName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(printer.Name, normalizedSelectedName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(printer.ShareName, normalizedSelectedName, StringComparison.OrdinalIgnoreCase));

                    if (queue != null)
                        return queue;
                }
            }
            catch (Exception exc)
            {
                Log.Write($"Ошибка перечисления принтеров Windows: {exc}");
            }

            try
            {
                // Second pass splits a UNC-style name. For example "\\srv\lab" gives parts "", "",
                // "srv", "lab", so the queue "lab" is requested from server "\\srv". A plain "lab"
                // has no location and uses the local server.
                string[] split_name = normalizedSelectedName.Split('\\', StringSplitOptions.None);
                string name = split_name[split_name.Length - 1];
                string location = split_name.Length >= 2 ? split_name[split_name.Length - 2] : null;
                // Any error here, such as an unknown queue or an unreachable server, is logged and
                // gives null.
                PrintServer print_server = string.IsNullOrEmpty(location) ? new PrintServer() : new PrintServer("\\\\" + location);
                return print_server.GetPrintQueue(name);
            }
            catch (Exception exc)
            {
                Log.Write($"Ошибка получения PrintQueue для '{normalizedSelectedName}': {exc}");
                return null;
            }
        }
        #endregion
    }
}
