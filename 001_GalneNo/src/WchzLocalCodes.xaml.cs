/*
 * A WPF dialog that lists the locally stored code batches from ChzCodeStore and lets the user
 * either pick batches for a label or reset the printed status of one order's codes. Select writes
 * the ticked batches to a selection file, then hands back its path and the batch list by closing
 * with DialogResult true. Reset asks for confirmation, has the store clear the order's printed
 * statuses, reloads the list and restores the ticks. It then refreshes the print statuses in the
 * preview and in every open label tab. Both handlers work on the shared Batches collection and
 * report through the bound StatusText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalneNo.Utilites;

namespace GalneNo
{
    public partial class WchzLocalCodes : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string SelectedCsvPath { get; private set; }

        string statusText = "";
        public string StatusText
        {
            get { return statusText; }
            set
            {
                // Null is stored as an empty string, so the bound status line never receives null.
                statusText = value ?? "";
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("StatusText"));
            }
        }

        /// <summary>
        /// The collection is refilled in place rather than replaced, so the grid bound to it sees
        /// each Clear and Add.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ChzCodeBatch> Batches { get; } = new System.Collections.ObjectModel.ObservableCollection<ChzCodeBatch>();
        /// <summary>
        /// This is set only by a successful Select, so a cancelled dialog leaves it as an empty
        /// list.
        /// </summary>
        public IReadOnlyList<ChzCodeBatch> SelectedBatches { get; private set; } = new List<ChzCodeBatch>();

        public WchzLocalCodes()
        {
            InitializeComponent();
            LoadBatches();
        }

        void LoadBatches()
        {
            Batches.Clear();
            foreach (var batch in ChzCodeStore.GetBatches())
                Batches.Add(batch);

            StatusText = Batches.Count == 0 ? UiText.Get("chz_no_batches") : UiText.Format("chz_batch_count", Batches.Count);
        }

        void Select_Click(object sender, RoutedEventArgs e)
        {
            // The ticked rows form the selection, not the row highlighted in the grid.
            var selected = Batches.Where(b => b.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, UiText.Get("chz_select_batch"), UiText.Get("ui_eb29e8638a24"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Selection is refused only when every ticked batch has zero codes left. For example,
            // counts of 0 and 5 sum to 5 and pass.
            if (selected.Sum(b => b.AvailableCount) == 0)
            {
                MessageBox.Show(this, UiText.Get("chz_batch_empty"), UiText.Get("ui_eb29e8638a24"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The chosen codes also go to the selection file, the data source that a label saved
            // with them reads when it is opened again.
            try
            {
                // Only an IOException is handled here, and it keeps the dialog open; any other
                // exception leaves the handler.
                ChzCodeStore.ExportSelectedForDataSource(selected);
            }
            catch (System.IO.IOException ex)
            {
                Log.Write("CHZ selection file: " + ex);
                MessageBox.Show(this, UiText.Get("error_prefix") + ex.Message, UiText.Get("ui_eb29e8638a24"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The path is read from the store after the export, so it names the file that was just
            // written.
            SelectedCsvPath = ChzCodeStore.SelectedPath;
            SelectedBatches = selected;
            DialogResult = true;
            Close();
        }

        void ResetPrinted_Click(object sender, RoutedEventArgs e)
        {
            // The print check runs again after the confirmation box, because a print can start
            // while that box is open.
            if (MainWindow.mw?.IsPrintInProgress == true)
            {
                MessageBox.Show(this, UiText.Get("chz_reset_wait"), UiText.Get("ui_eb29e8638a24"));
                return;
            }

            // A reset acts on the highlighted grid row, not on the ticked rows.
            var batch = BatchesGrid.SelectedItem as ChzCodeBatch;
            if (batch == null || string.IsNullOrWhiteSpace(batch.OrderId))
            {
                MessageBox.Show(this, UiText.Get("chz_reset_select"), UiText.Get("ui_eb29e8638a24"));
                return;
            }

            string orderId = batch.OrderId;
            // Printed counts are summed across every batch of the same order. For example, two
            // batches with 3 and 4 printed codes show 7 in the confirmation.
            int printedCount = Batches.Where(b => b.OrderId == orderId).Sum(b => b.PrintedCount);
            if (printedCount == 0)
            {
                MessageBox.Show(this, UiText.Get("chz_no_printed"), UiText.Get("ui_eb29e8638a24"));
                return;
            }

            // The default button is No, so pressing Enter does not reset anything.
            if (MessageBox.Show(this,
                UiText.Format("chz_batch_reset_confirm", orderId, printedCount),
                UiText.Get("ui_8e42de6e581f"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            if (MainWindow.mw?.IsPrintInProgress == true)
            {
                MessageBox.Show(this, UiText.Get("chz_print_running"), UiText.Get("ui_eb29e8638a24"));
                return;
            }

            try
            {
                // LoadBatches refills the collection from the store, so the ticks are saved first
                // as (OrderId, Gtin, LoadedDate) keys and matched by value afterwards.
                var selectedBatchKeys = new HashSet<(string OrderId, string Gtin, DateTime LoadedDate)>(
                    Batches.Where(b => b.IsSelected).Select(b => (b.OrderId, b.Gtin, b.LoadedDate)));

                int reset = ChzCodeStore.ResetPrintedForOrder(orderId);
                Log.Write($"CHZ print statuses reset: order={orderId}, count={reset}");
                LoadBatches();

                foreach (var b in Batches)
                    b.IsSelected = selectedBatchKeys.Contains((b.OrderId, b.Gtin, b.LoadedDate));
                // The highlight returns to the first batch of the reset order.
                BatchesGrid.SelectedItem = Batches.FirstOrDefault(b => b.OrderId == orderId);
                StatusText = UiText.Format("chz_reset_count", reset);

                // The preview and each label tab reread their print statuses so they match the
                // reset store.
                c_reader.PreviewElement.pelem?.exceldata?.RefreshChzPrintStatuses();
                if (MainWindow.mw != null)
                {
                    foreach (var tab in MainWindow.mw.LabelTabs)
                        tab.Document?.exceldata?.RefreshChzPrintStatuses();
                }
            }
            catch (Exception ex)
            {
                Log.Write("CHZ reset failed: " + ex);
                MessageBox.Show(this, UiText.Get("chz_reset_error") + ex.Message, UiText.Get("ui_eb29e8638a24"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // A cancelled dialog leaves SelectedCsvPath null and SelectedBatches empty.
            DialogResult = false;
            Close();
        }
    }
}
