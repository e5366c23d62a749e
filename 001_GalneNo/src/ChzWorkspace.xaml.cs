/*
 * Provides a screen with three sections, orders, codes and connection settings, over a local code
 * store and a JSON cache of remote orders. RefreshLocal reloads stored codes and the cache,
 * rebuilds the order grid and then filters the codes list. Remote calls go through ChzSession and
 * run under SetBusy, which blocks other actions and navigation. The loading flag stops selection
 * and filter handlers from running while rows or filters are changed in bulk. Resetting print
 * statuses also refreshes the open previews and label tabs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SuzIntegration;
using GalneNo.Utilites;

namespace GalneNo
{
    public partial class ChzWorkspace : UserControl, IDisposable
    {
        /// <summary>
        /// One grid row per order and GTIN pair, combining local counts with values from the cached
        /// remote order.
        /// </summary>
        public sealed class OrderRow
        {
            public string OrderId { get; set; }
            public string Gtin { get; set; }
            public string ProductGroup { get; set; }
            public int Total { get; set; }
            public int Available { get; set; }
            public int RemoteAvailable { get; set; }
            public string RemoteStatus { get; set; }
            public bool Remote { get; set; }
        }
        /// <summary>
        /// Wraps one stored code for the codes grid and raises a change notification when its check
        /// box changes, so the workspace can recount the selection.
        /// </summary>
        public sealed class CodeRow : INotifyPropertyChanged
        {
            private bool selected;
            public ChzStoredCode Record { get; }
            public CodeRow(ChzStoredCode record) { Record = record; }
            public string Code { get { return Record.Code; } }
            public string ShortCode { get { return ChzCodeStore.GetCodeWithoutCryptoTail(Record.Code); } }
            public string Gtin { get { return Record.Gtin; } }
            public string OrderId { get { return Record.OrderId; } }
            public string Status
            {
                get
                {
                    // A null, empty or loaded status shares one label; any status not listed falls
                    // back to the store's display text.
                    switch (Record.Status)
                    {
                        case null: case "": case ChzCodeStore.StatusLoaded: return UiText.Get("ui_5297a4436a6b");
                        case ChzCodeStore.StatusSentToPrint: return UiText.Get("status_sent");
                        case ChzCodeStore.StatusPrinted: return UiText.Get("ui_a6588648562d");
                        case ChzCodeStore.StatusPrintError: return UiText.Get("print_error_title");
                        default: return ChzCodeStore.GetDisplayStatus(Record.Status);
                    }
                }
            }
            public DateTime LoadedAt { get { return Record.LoadedAt; } }
            public bool IsSelected
            {
                get { return selected; }
                // Notifies only on a real change, so setting the same value does not trigger a
                // selection recount.
                set { if (selected == value) return; selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected")); }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        public event Action BackRequested;
        /// <summary>
        /// The order cache lives in the same folder as the code store file.
        /// </summary>
        private string CachePath { get { return Path.Combine(Path.GetDirectoryName(ChzCodeStore.StorePath), "chz_orders.json"); } }
        private Wconnect_chz settings;
        private bool busy;
        private bool loading;
        private List<SuzOrder> remoteOrders = new List<SuzOrder>();
        private List<CodeRow> codes = new List<CodeRow>();
        private List<CodeRow> visibleCodes = new List<CodeRow>();

        /// <summary>
        /// Also counts as busy while the settings view is connecting, so a connection attempt
        /// blocks refreshes, remote actions and leaving the screen.
        /// </summary>
        public bool IsBusy { get { return busy || (settings?.IsConnecting ?? false); } }

        public ChzWorkspace()
        {
            InitializeComponent();
            OrdersNav.IsChecked = true;
            RefreshLocal();
        }

        public void RefreshLocal()
        {
            // Skipped while busy, so a caller that needs a refresh after a remote call must clear
            // busy first.
            if (IsBusy)
                return;
            try
            {
                // Keeps ApplyFilter and UpdateSelection idle while the order filter is rebuilt;
                // the filter runs once after the finally block.
                loading = true;
                codes = ChzCodeStore.Load().Select(row => new CodeRow(row)).ToList();
                foreach (CodeRow row in codes)
                    row.PropertyChanged += (_, __) => UpdateSelection();
                if (File.Exists(CachePath))
                {
                    try { remoteOrders = JsonSerializer.Deserialize<List<SuzOrder>>(File.ReadAllText(CachePath)) ?? new List<SuzOrder>(); }
                    catch (JsonException ex) { Log.Write("CHZ order cache ignored: " + ex.Message); remoteOrders = new List<SuzOrder>(); }
                }
                string previousOrder = OrderFilter.SelectedItem as string;
                // Index 0 is a fixed first entry that ApplyFilter treats as no order filter,
                // followed by the distinct local order ids in sorted order.
                OrderFilter.ItemsSource = new[] { UiText.Get("ui_f38061abe51c") }.Concat(codes.Select(c => c.OrderId).Distinct().OrderBy(id => id)).ToList();
                OrderFilter.SelectedItem = previousOrder;
                // If the previous order is no longer listed, the selection falls back to the first
                // entry.
                if (OrderFilter.SelectedIndex < 0)
                    OrderFilter.SelectedIndex = 0;
                RebuildOrders();
                ConnectionLabel.Text = ChzSession.IsConnected ? UiText.Get("chz_connected") : UiText.Get("chz_disconnected");
                Status.Text = UiText.Format("chz_local_count", codes.Count);
            }
            catch (Exception ex) { Report(ex); }
            finally { loading = false; }
            ApplyFilter();
        }

        /// <summary>
        /// Builds rows from local codes first, then merges each cached remote order into them by
        /// OrderId and GTIN.
        /// </summary>
        private void RebuildOrders()
        {
            // The anonymous key compares by value, so later remote lookups match local rows with
            // the same order and GTIN.
            var rows = codes.GroupBy(c => new { c.OrderId, c.Gtin }).ToDictionary(g => new { g.Key.OrderId, g.Key.Gtin },
                g => new OrderRow { OrderId = g.Key.OrderId, Gtin = g.Key.Gtin, Total = g.Count(), Available = g.Count(c => c.Record.Status == ChzCodeStore.StatusLoaded), ProductGroup = g.First().Record.ProductGroup });
            foreach (SuzOrder order in remoteOrders)
            foreach (SuzOrderBuffer buffer in order.Buffers?.Count > 0 ? order.Buffers : new List<SuzOrderBuffer> { new SuzOrderBuffer() })
            {
                var key = new { order.OrderId, Gtin = buffer.Gtin };
                if (!rows.TryGetValue(key, out OrderRow row))
                    rows[key] = row = new OrderRow { OrderId = order.OrderId, Gtin = buffer.Gtin };
                row.RemoteAvailable = buffer.LeftInBuffer;
                row.RemoteStatus = order.OrderStatus;
                row.ProductGroup = ProductGroups.GetName(order.ProductGroup);
                row.Remote = true;
            }
            OrdersGrid.ItemsSource = rows.Values.OrderBy(r => r.OrderId).ThenBy(r => r.Gtin).ToList();
        }
        /// <summary>
        /// Section 0 shows orders, 1 shows codes and 2 shows settings; it returns early while the
        /// controls are not yet created.
        /// </summary>
        private void ShowSection(int section)
        {
            if (Heading == null)
                return;
            Heading.Text = section == 1 ? UiText.Get("ui_fd25d39411f0") : section == 0 ? UiText.Get("ui_e613c0e80e1b") : UiText.Get("chz_connection_settings");
            OrdersTools.Visibility = OrdersGrid.Visibility = section == 0 ? Visibility.Visible : Visibility.Collapsed;
            CodesTools.Visibility = CodesGrid.Visibility = section == 1 ? Visibility.Visible : Visibility.Collapsed;
            SettingsHost.Visibility = section == 2 ? Visibility.Visible : Visibility.Collapsed;
        }
        private void Orders_Click(object sender, RoutedEventArgs e) { ShowSection(0); RefreshLocal(); }
        private void Codes_Click(object sender, RoutedEventArgs e) { ShowSection(1); RefreshLocal(); }
        /// <summary>
        /// The settings view is created once and then reused; its handlers keep the connection
        /// label current and switch back to orders after a connection.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            ShowSection(2);
            if (settings != null)
                return;
            settings = new Wconnect_chz();
            settings.PropertyChanged += (_, args) => { if (args.PropertyName == "ConnectionStatus") ConnectionLabel.Text = ChzSession.IsConnected ? UiText.Get("chz_connected") : UiText.Get("chz_disconnected"); };
            settings.Connected += () => { OrdersNav.IsChecked = true; RefreshLocal(); };
            SettingsHost.Content = settings;
        }
        private void Back_Click(object sender, RoutedEventArgs e) { if (!IsBusy) BackRequested?.Invoke(); }
        /// <summary>
        /// When no connection exists, switches to the settings section and shows a hint instead of
        /// running the action.
        /// </summary>
        private bool RequireConnection()
        {
            if (ChzSession.IsConnected)
                return true;
            SettingsNav.IsChecked = true;
            Status.Text = UiText.Get("chz_connect_hint");
            return false;
        }

        private async void LoadOrders_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusy || !RequireConnection()) return;
            SetBusy(true, UiText.Get("chz_loading_orders"));
            try
            {
                // Fetched orders are written to a temporary file and then moved over the cache, so
                // a failed write leaves the old cache whole.
                List<SuzOrder> orders = await ChzSession.Client.GetOrdersAsync();
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                string tempPath = CachePath + ".tmp";
                try
                {
                    File.WriteAllText(tempPath, JsonSerializer.Serialize(orders));
                    File.Move(tempPath, CachePath, true);
                }
                finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
                remoteOrders = orders;
                RebuildOrders();
                Status.Text = UiText.Format("chz_order_count", orders.Count);
            }
            catch (Exception ex) { Report(ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Downloads the codes for the selected order and GTIN into the local store and then shows
        /// them in the codes section.
        /// </summary>
        private async void DownloadCodes_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusy || !RequireConnection()) return;
            var row = OrdersGrid.SelectedItem as OrderRow;
            if (row == null || string.IsNullOrEmpty(row.Gtin)) { Status.Text = UiText.Get("chz_select_gtin"); return; }
            SetBusy(true, UiText.Get("chz_saving_codes"));
            try
            {
                SuzClient client = ChzSession.Client;
                // Fetches the order list again, so the amount requested comes from the current
                // buffer and not from the cache.
                List<SuzOrder> orders = await client.GetOrdersAsync();
                SuzOrder order = orders.FirstOrDefault(o => o.OrderId == row.OrderId);
                SuzOrderBuffer buffer = order?.Buffers?.FirstOrDefault(b => b.Gtin == row.Gtin);
                if (buffer == null)
                    throw new InvalidOperationException(UiText.Get("chz_gtin_missing"));
                // With codes left in the buffer, requests exactly that many, for example 500 for a
                // buffer holding 500; with none left, it calls the retry method instead.
                SuzCodesResult result = buffer.LeftInBuffer > 0 ? await client.FetchCodesAsync(row.OrderId, row.Gtin, buffer.LeftInBuffer)
                    : await client.GetCodesRetryAsync(row.OrderId, row.Gtin);
                int saved = ChzCodeStore.AppendLoadedCodes(row.OrderId, row.Gtin, row.ProductGroup, result.Codes);
                // Marks the matching cached buffers as empty so the order grid stops showing those
                // codes as remotely available.
                foreach (SuzOrderBuffer loadedBuffer in remoteOrders.Where(o => o.OrderId == row.OrderId).SelectMany(o => o.Buffers ?? new List<SuzOrderBuffer>()).Where(b => b.Gtin == row.Gtin))
                    loadedBuffer.LeftInBuffer = 0;
                // The cache is only rewritten if it already exists; a write error is logged
                // because the codes are already saved.
                try { if (File.Exists(CachePath)) File.WriteAllText(CachePath, JsonSerializer.Serialize(remoteOrders)); }
                catch (IOException ex) { Log.Write("CHZ codes saved; order cache update failed: " + ex.Message); }
                // Busy is cleared before RefreshLocal, which would otherwise return without
                // reloading.
                SetBusy(false);
                CodesNav.IsChecked = true;
                RefreshLocal();
                OrderFilter.SelectedItem = row.OrderId;
                Status.Text = UiText.Format("chz_saved_count", saved);
            }
            catch (Exception ex) { Report(ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// The orders window fetches the codes of several orders at once over this screen's
        /// connection; the codes it stored show here when it closes.
        /// </summary>
        private void OpenOrders_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the window closes, so RefreshLocal then sees the codes it
            // stored.
            if (IsBusy || !RequireConnection()) return;
            new Wchz_orders { Owner = Window.GetWindow(this) }.ShowDialog();
            RefreshLocal();
        }

        /// <summary>
        /// Switches to the codes section and selects the row's order in the order filter.
        /// </summary>
        private void ShowOrderCodes_Click(object sender, RoutedEventArgs e)
        {
            var row = OrdersGrid.SelectedItem as OrderRow;
            if (row == null)
                return;
            CodesNav.IsChecked = true;
            OrderFilter.SelectedItem = row.OrderId;
        }
        private void Filter_Changed(object sender, SelectionChangedEventArgs e) { ApplyFilter(); }
        private void Filter_Checked(object sender, RoutedEventArgs e) { ApplyFilter(); }
        private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) { ApplyFilter(); }
        private void ApplyFilter()
        {
            // Returns while a bulk change is running or before the filter controls exist.
            if (loading || CodesGrid == null || Search == null || AvailableOnly == null)
                return;
            string order = OrderFilter.SelectedIndex > 0 ? OrderFilter.SelectedItem as string : null;
            string search = Search.Text.Trim();
            loading = true;
            // Clears every check box, including those on rows about to be hidden, so no hidden
            // code stays selected for a reset.
            foreach (CodeRow row in codes)
                row.IsSelected = false;
            loading = false;
            // Code text matching ignores case, while GTIN matching uses the default ordinal
            // comparison.
            visibleCodes = codes.Where(c => (order == null || c.OrderId == order) && (AvailableOnly.IsChecked != true || c.Record.Status == ChzCodeStore.StatusLoaded)
                    && (search.Length == 0 || c.Code.Contains(search, StringComparison.OrdinalIgnoreCase) || c.Gtin.Contains(search))).ToList();
            CodesGrid.ItemsSource = visibleCodes;
            SelectAll.IsChecked = false;
            UpdateSelection();
        }
        /// <summary>
        /// Applies the select-all state only to the currently visible rows, then recounts once.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            loading = true;
            foreach (CodeRow row in visibleCodes)
                row.IsSelected = SelectAll.IsChecked == true;
            loading = false;
            UpdateSelection();
        }
        private void UpdateSelection()
        {
            // Returns during bulk changes, so a loop that sets many check boxes triggers a single
            // recount afterwards.
            if (loading || ResetButton == null)
                return;
            int count = visibleCodes.Count(c => c.IsSelected);
            // Reset is allowed only with at least one selected code and no print in progress.
            ResetButton.IsEnabled = count > 0 && !(MainWindow.mw?.IsPrintInProgress ?? false);
            if (CodesNav.IsChecked == true)
                Status.Text = UiText.Format("chz_selection_count", visibleCodes.Count, count);
        }
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Commits any pending grid edit so a check box the user just clicked is reflected in
            // IsSelected before the selection is read.
            CodesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            CodesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var selected = visibleCodes.Where(c => c.IsSelected).Select(c => c.Record).ToList();
            if (selected.Count == 0 || (MainWindow.mw?.IsPrintInProgress ?? false))
                return;
            if (MessageBox.Show(Window.GetWindow(this), UiText.Format("chz_reset_confirm", selected.Count), UiText.Get("chz_reset_title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // Checked again after the confirmation box, since a print may have started while it
            // was open.
            if (MainWindow.mw?.IsPrintInProgress ?? false)
                return;
            try
            {
                int count = ChzCodeStore.ResetSelectedCodes(selected);
                // Refreshes print statuses in the current preview and in every label tab, so they
                // match the store after the reset.
                c_reader.PreviewElement.pelem?.exceldata?.RefreshChzPrintStatuses();
                if (MainWindow.mw != null)
                    foreach (LabelTab tab in MainWindow.mw.LabelTabs)
                        tab.Document?.exceldata?.RefreshChzPrintStatuses();
                Log.Write($"CHZ selected print statuses reset: count={count}");
                RefreshLocal();
                Status.Text = UiText.Format("chz_reset_count", count);
            }
            catch (Exception ex) { Report(ex); }
        }

        /// <summary>
        /// Disables the whole control while busy; the message is optional so callers can clear busy
        /// without changing the status text.
        /// </summary>
        private void SetBusy(bool value, string message = null)
        {
            busy = value;
            IsEnabled = !value;
            if (message != null)
                Status.Text = message;
        }
        private void Report(Exception ex) { Log.Write("CHZ workspace: " + ex); Status.Text = UiText.Get("error_prefix") + ex.Message; }
        /// <summary>
        /// Disposes the settings view only if it was ever created.
        /// </summary>
        public void Dispose() { settings?.Dispose(); }
    }
}
