/*
 * A WPF window that lists orders from the code-ordering service through ChzSession.Client and
 * downloads their codes into the local ChzCodeStore. LoadOrdersAsync fetches orders for the chosen
 * product group. BuildRows flattens them into one ChzOrderRow per buffer, and each row is
 * subscribed so that ticking it refreshes the footer. LoadCodesAsync walks the selected rows,
 * fetches codes for each, appends them to the store and shows them in a new tab, then reloads the
 * orders so the counts update. SetBusy disables the window while requests are awaited, and
 * SelectedOrders falls back to the current grid row when nothing is ticked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalneNo.Utilites;
using SuzIntegration;

namespace GalneNo
{
    public partial class Wchz_orders : Window, INotifyPropertyChanged
    {
        ProductGroupOption selectedProductGroup;
        ChzOrderRow currentOrder;
        int selectedTabIndex;
        string statusText = "";

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<ProductGroupOption> ProductGroupOptions { get; } = new ObservableCollection<ProductGroupOption>();
        public ObservableCollection<ChzOrderRow> Orders { get; } = new ObservableCollection<ChzOrderRow>();

        /// <summary>
        /// Changing the group does not reload anything; the filter applies on the next Load click.
        /// </summary>
        public ProductGroupOption SelectedProductGroup
        {
            get { return selectedProductGroup; }
            set
            {
                selectedProductGroup = value;
                OnPropertyChanged(nameof(SelectedProductGroup));
            }
        }

        /// <summary>
        /// The footer is refreshed here because SelectedOrders falls back to the current row when
        /// no row is ticked.
        /// </summary>
        public ChzOrderRow CurrentOrder
        {
            get { return currentOrder; }
            set
            {
                currentOrder = value;
                OnPropertyChanged(nameof(CurrentOrder));
                OnFooterChanged();
            }
        }

        /// <summary>
        /// No change notification is raised for this property, so it is read only when the binding
        /// first evaluates it.
        /// </summary>
        public string ConnectionText => ChzSession.Config != null ? ChzSession.Config.SuzHost : UiText.Get("chz_disconnected");
        /// <summary>
        /// The footer shows total rows, selected rows and their available codes. For example,
        /// ticked rows with 30 and 20 codes left give 2 rows and 50 codes.
        /// </summary>
        public string FooterText => UiText.Format("chz_footer", Orders.Count, SelectedOrders.Count, SelectedOrders.Sum(o => o.AvailableCodes));

        public string StatusText
        {
            get { return statusText; }
            set
            {
                statusText = value ?? "";
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public int SelectedTabIndex
        {
            get { return selectedTabIndex; }
            set
            {
                selectedTabIndex = value;
                OnPropertyChanged(nameof(SelectedTabIndex));
            }
        }

        /// <summary>
        /// With nothing ticked, the current row counts as the selection. For example, a current row
        /// with 50 codes left gives 1 selected and 50 codes.
        /// </summary>
        List<ChzOrderRow> SelectedOrders
        {
            get
            {
                var selected = Orders.Where(o => o.IsSelected).ToList();
                if (selected.Count == 0 && CurrentOrder != null)
                    selected.Add(CurrentOrder);
                return selected;
            }
        }

        public Wchz_orders()
        {
            InitializeComponent();

            LoadProductGroups();
            StatusText = ChzSession.IsConnected ? UiText.Get("chz_ready") : UiText.Get("chz_disconnected");
        }

        void LoadProductGroups()
        {
            ProductGroupOptions.Clear();
            // The first entry has an empty code and stands for all groups; LoadOrdersAsync passes
            // it as null.
            ProductGroupOptions.Add(new ProductGroupOption("", UiText.Get("chz_all_groups")));

            // Groups are listed by name, after the all-groups entry.
            foreach (var group in ProductGroups.All.Values.OrderBy(g => g.Name))
                ProductGroupOptions.Add(new ProductGroupOption(group.Code, group.Name));

            SelectedProductGroup = ProductGroupOptions.FirstOrDefault();
        }

        /// <summary>
        /// The handler is async void because it is an event handler. LoadOrdersAsync catches its
        /// own exceptions.
        /// </summary>
        async void LoadOrders_Click(object sender, RoutedEventArgs e)
        {
            await LoadOrdersAsync();
        }

        async Task LoadOrdersAsync()
        {
            if (!EnsureConnected())
                return;

            try
            {
                SetBusy(true, UiText.Get("chz_loading_orders"));
                // The grid is cleared before the request, so a failed load leaves it empty.
                Orders.Clear();

                string group = string.IsNullOrWhiteSpace(SelectedProductGroup?.Code) ? null : SelectedProductGroup.Code;
                var orders = await ChzSession.Client.GetOrdersAsync(group);
                foreach (var row in BuildRows(orders))
                {
                    // Rows are subscribed so that ticking a row updates FooterText.
                    row.PropertyChanged += OrderRow_PropertyChanged;
                    Orders.Add(row);
                }
                StatusText = Orders.Count == 0 ? UiText.Get("chz_orders_empty") : UiText.Get("chz_orders_loaded");
                OnFooterChanged();
            }
            catch (Exception ex)
            {
                StatusText = UiText.Get("chz_orders_error");
                MessageBox.Show(this, ex.Message, UiText.Get("chz_service"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// An order with three buffers gives three rows, each with its own Gtin and counts. An
        /// order with no buffers gives one row with an empty Gtin and zero counts, and
        /// LoadCodesAsync skips that row.
        /// </summary>
        IEnumerable<ChzOrderRow> BuildRows(IEnumerable<SuzOrder> orders)
        {
            foreach (var order in orders)
            {
                if (order.Buffers == null || order.Buffers.Count == 0)
                {
                    yield return new ChzOrderRow(order, null);
                    continue;
                }

                foreach (var buffer in order.Buffers)
                    yield return new ChzOrderRow(order, buffer);
            }
        }

        async void LoadCodes_Click(object sender, RoutedEventArgs e)
        {
            await LoadCodesAsync();
        }

        async Task LoadCodesAsync()
        {
            if (!EnsureConnected())
                return;

            var selected = SelectedOrders.Where(o => !string.IsNullOrWhiteSpace(o.Gtin)).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, UiText.Get("chz_select_order"), UiText.Get("chz_service"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Negative counts are clamped for the summary only. For example, 100 and -5 give 100.
            int expectedCodes = selected.Sum(o => Math.Max(o.AvailableCodes, 0));

            // The progress window is shown without blocking, and owning it keeps it above this
            // window.
            var progress = new WchzCodesProgress { Owner = this, SummaryText = UiText.Format("chz_summary", selected.Count, expectedCodes), StatusText = UiText.Get("chz_importing") };

            try
            {
                SetBusy(true, UiText.Get("chz_downloading"));
                progress.Show();

                int loadedCount = 0;
                int processed = 0;

                foreach (var row in selected)
                {
                    processed++;
                    progress.StatusText = UiText.Format("chz_order_progress", processed, selected.Count, row.ShortOrderId);

                    // A row with codes left requests exactly that many. A row with nothing left
                    // uses the other client call, which takes no count.
                    SuzCodesResult result = row.AvailableCodes > 0
                        ? await ChzSession.Client.FetchCodesAsync(row.OrderId, row.Gtin, row.AvailableCodes)
                        : await ChzSession.Client.GetCodesRetryAsync(row.OrderId, row.Gtin);

                    // Codes are saved to the store before the tab is added. The store's return
                    // value, not the fetched count, is added to the reported total.
                    int importedForOrder = ChzCodeStore.AppendLoadedCodes(
                        row.OrderId,
                        row.Gtin,
                        row.ProductGroupName,
                        result.Codes);

                    loadedCount += importedForOrder;
                    AddCodesTab(row, result.Codes);
                    // Progress counts finished rows as a percentage. For example, 2 of 4 rows
                    // gives 50.
                    progress.ProgressValue = processed * 100.0 / selected.Count;
                }

                StatusText = UiText.Get("chz_downloaded");
                progress.Complete(loadedCount);

                // A count above one means at least one tab exists after the first.
                if (tabs.Items.Count > 1)
                    SelectedTabIndex = tabs.Items.Count - 1;

                // Reloading fetches updated buffer counts. Its own SetBusy(false) re-enables the
                // window before this method's finally block runs.
                await LoadOrdersAsync();
            }
            catch (Exception ex)
            {
                // On a failure, codes already stored and tabs already added for earlier rows
                // remain.
                progress.Close();
                StatusText = UiText.Get("chz_download_error");
                MessageBox.Show(this, ex.Message, UiText.Get("chz_service"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The list shows the fetched codes directly through ItemsSource.
        /// </summary>
        void AddCodesTab(ChzOrderRow row, IReadOnlyList<string> codes)
        {
            var listBox = new ListBox
            {
                ItemsSource = codes,
                Background = (System.Windows.Media.Brush)FindResource("mainColor"),
                BorderThickness = new Thickness(0),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 14,
                Padding = new Thickness(12)
            };

            tabs.Items.Add(new TabItem
            {
                Header = UiText.Format("chz_tab_header", row.ShortOrderId, codes.Count),
                Content = listBox
            });

            SelectedTabIndex = tabs.Items.Count - 1;
        }

        bool EnsureConnected()
        {
            if (ChzSession.IsConnected)
                return true;

            MessageBox.Show(this, UiText.Get("chz_connect_first"), UiText.Get("chz_service"), MessageBoxButton.OK, MessageBoxImage.Information);
            StatusText = UiText.Get("chz_disconnected");
            return false;
        }

        /// <summary>
        /// Disabling the whole window blocks repeat clicks while a request is pending. A null text
        /// leaves the status unchanged.
        /// </summary>
        void SetBusy(bool isBusy, string text = null)
        {
            IsEnabled = !isBusy;
            if (!string.IsNullOrWhiteSpace(text))
                StatusText = text;
        }

        /// <summary>
        /// Only selection changes affect the footer.
        /// </summary>
        void OrderRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ChzOrderRow.IsSelected))
                OnFooterChanged();
        }

        void OnFooterChanged()
        {
            OnPropertyChanged(nameof(FooterText));
        }

        void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class ProductGroupOption
    {
        public string Code { get; }
        public string Name { get; }

        public ProductGroupOption(string code, string name)
        {
            Code = code ?? "";
            Name = name ?? "";
        }
    }

    /// <summary>
    /// One grid row per order buffer. Display values are computed from Order and Buffer on every
    /// read, and only IsSelected raises change notifications.
    /// </summary>
    public class ChzOrderRow : INotifyPropertyChanged
    {
        bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public SuzOrder Order { get; }
        public SuzOrderBuffer Buffer { get; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
        public string OrderId => Order?.OrderId ?? "";
        /// <summary>
        /// Ids longer than 18 characters are cut to their first 18 characters plus "...".
        /// </summary>
        public string ShortOrderId => OrderId.Length > 18 ? OrderId.Substring(0, 18) + "..." : OrderId;
        /// <summary>
        /// A zero timestamp shows as a blank date.
        /// </summary>
        public string CreatedText => Order != null && Order.CreatedTimestamp != 0 ? Order.CreatedDate.ToString("dd.MM.yyyy HH:mm") : "";
        public string Gtin => Buffer?.Gtin ?? "";
        public int TotalCodes => Buffer?.TotalCodes ?? 0;
        /// <summary>
        /// A row without a buffer reports zero codes left.
        /// </summary>
        public int AvailableCodes => Buffer?.LeftInBuffer ?? 0;
        public string ProductGroupName => ProductGroups.GetName(Order?.ProductGroup ?? "");
        public string StatusText => TranslateStatus(Order?.OrderStatus);

        /// <summary>
        /// Known statuses are localized; any other status is shown as it is, and null becomes
        /// empty.
        /// </summary>
        static string TranslateStatus(string status)
        {
            return status switch
            {
                "READY" => UiText.Get("status_ready"),
                "CREATED" => UiText.Get("status_created"),
                "CLOSED" => UiText.Get("status_closed"),
                "REJECTED" => UiText.Get("status_rejected"),
                _ => status ?? ""
            };
        }

        public ChzOrderRow(SuzOrder order, SuzOrderBuffer buffer)
        {
            Order = order;
            Buffer = buffer;
        }

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
