/*
 * Provides a connection screen for one service: the user picks a server address from an editable
 * list, enters identifiers, chooses a certificate, and connects before applying. All inputs are
 * kept in a JSON settings file that is read once in the constructor and rewritten after most user
 * actions. Any edit to an input calls ResetConnectionReady, which takes back a session already
 * handed to ChzSession and drops the status back to disconnected. On a successful connect, the
 * ChzConnectionService instance passes to ChzSession. Later Dispose and reset calls then leave it
 * alone or replace it. The apply button raises Connected only after a successful connect.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalneNo.Utilites;

namespace GalneNo
{

    public partial class Wconnect_chz : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Starts as the public Documents folder. Each constructor call replaces this shared static
        /// with its own subfolder, which is also where the settings file lives.
        /// </summary>
        public static string dir = Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Documents");

        private bool useMchd = false;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action Connected;
        public bool IsConnecting { get; private set; }
        /// <summary>
        /// Setting the same value returns early, so no reset, visibility change or notification
        /// happens. A real change first resets a ready connection and then shows or hides
        /// MchdFields.
        /// </summary>
        public bool UseMchd
        {
            get => useMchd;
            set
            {
                if (useMchd == value) return;
                useMchd = value;
                ResetConnectionReady();

                // Показываем/скрываем поля МЧД
                MchdFields.Visibility = value ? Visibility.Visible : Visibility.Collapsed;

                // Уведомляем об изменениях
                OnPropertyChanged(nameof(UseMchd));
                OnPropertyChanged(nameof(UseOrganization));
            }
        }
        /// <summary>
        /// Inverse view of UseMchd for a paired choice. Setting it to false does nothing; only true
        /// changes state, by clearing UseMchd.
        /// </summary>
        public bool UseOrganization
        {
            get => !UseMchd;
            set
            {
                if (value)
                    UseMchd = false;
            }
        }
        public string OrganizationInn
        {
            get => organizationInn;
            set
            {
                organizationInn = value ?? "";
                ResetConnectionReady();
                OnPropertyChanged(nameof(OrganizationInn));
            }
        }
        public ObservableCollection<SuzAddressItem> SuzAddresses { get; } = new ObservableCollection<SuzAddressItem>();
        /// <summary>
        /// Keeps the IsSelected flag on the current item only: the previous item is cleared before
        /// the new one is set. The flag stays unique as long as the selection changes only through
        /// this setter. Reassigning the same item returns early, with no reset.
        /// </summary>
        public SuzAddressItem SelectedSuzAddress
        {
            get => selectedSuzAddress;
            set
            {
                if (ReferenceEquals(selectedSuzAddress, value)) return;

                if (selectedSuzAddress != null)
                    selectedSuzAddress.IsSelected = false;

                selectedSuzAddress = value;

                if (selectedSuzAddress != null)
                    selectedSuzAddress.IsSelected = true;

                ResetConnectionReady();
                OnPropertyChanged(nameof(SelectedSuzAddress));
                OnPropertyChanged(nameof(SelectedAddressText));
            }
        }
        /// <summary>
        /// Falls back to the hint text both when nothing is selected and when the selected item's
        /// URL is blank.
        /// </summary>
        public string SelectedAddressText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(SelectedSuzAddress?.Url))
                    return SelectedSuzAddress.Url;

                return UiText.Get("connection_address_hint");
            }
        }
        public ObservableCollection<ChzCertificateInfo> Certificates { get; } = new ObservableCollection<ChzCertificateInfo>();
        /// <summary>
        /// Also records the thumbprint in selectedCertificateThumbprint, which Connect_Click sends,
        /// and saves the settings file right away. Selecting null clears the recorded thumbprint to
        /// an empty string.
        /// </summary>
        public ChzCertificateInfo SelectedCertificate
        {
            get => selectedCertificate;
            set
            {
                if (ReferenceEquals(selectedCertificate, value)) return;
                selectedCertificate = value;
                selectedCertificateThumbprint = selectedCertificate?.Thumbprint ?? "";
                CertificateHint = selectedCertificate == null
                    ? UiText.Get("certificate_select")
                    : selectedCertificate.Thumbprint;
                ResetConnectionReady();
                SaveConnectionSettings();
                OnPropertyChanged(nameof(SelectedCertificate));
            }
        }
        public string NewAddressText
        {
            get => newAddressValue;
            set
            {
                newAddressValue = value ?? "";
                OnPropertyChanged(nameof(NewAddressText));
            }
        }
        /// <summary>
        /// Depends on editingAddress, which has no setter. Code that changes editingAddress raises
        /// the change for this property by hand.
        /// </summary>
        public string AddressActionText
        {
            get => editingAddress == null ? UiText.Get("connection_add") : UiText.Get("btn_save");
        }
        public string OmsId
        {
            get => omsId;
            set
            {
                omsId = value ?? "";
                ResetConnectionReady();
                OnPropertyChanged(nameof(OmsId));
            }
        }
        public string ConnectionId
        {
            get => connectionId;
            set
            {
                connectionId = value ?? "";
                ResetConnectionReady();
                OnPropertyChanged(nameof(ConnectionId));
            }
        }
        public string CertificateHint
        {
            get => certificateHint;
            set
            {
                certificateHint = value ?? "";
                OnPropertyChanged(nameof(CertificateHint));
            }
        }
        public string ConnectionStatus
        {
            get => connectionStatus;
            set
            {
                connectionStatus = value ?? "";
                OnPropertyChanged(nameof(ConnectionStatus));
            }
        }
        public Brush ConnectionStatusBrush
        {
            get => connectionStatusBrush;
            set
            {
                connectionStatusBrush = value;
                OnPropertyChanged(nameof(ConnectionStatusBrush));
            }
        }
        /// <summary>
        /// Only SetConnectedStatus sets this to true. apply_Click refuses to raise Connected while
        /// it is false.
        /// </summary>
        public bool IsConnectionReady
        {
            get => isConnectionReady;
            set
            {
                isConnectionReady = value;
                OnPropertyChanged(nameof(IsConnectionReady));
            }
        }
        /// <summary>
        /// Replaced with a new instance whenever a handed-off connection is taken back, so this
        /// control never reuses a service that ChzSession has held.
        /// </summary>
        ChzConnectionService connectionService = new ChzConnectionService();
        /// <summary>
        /// Null means the address box adds a new entry. Otherwise it names the list item the box is
        /// editing.
        /// </summary>
        SuzAddressItem editingAddress;
        string organizationInn = "";
        string selectedCertificateThumbprint = "";
        string newAddressValue = "";
        string omsId = "";
        string connectionId = "";
        string certificateHint = "";
        string connectionStatus = UiText.Get("connection_disconnected");
        Brush connectionStatusBrush = new SolidColorBrush(Color.FromRgb(152, 162, 179));
        ChzCertificateInfo selectedCertificate;
        bool isConnectionReady;
        /// <summary>
        /// True from a successful connect until the next reset. While true, Dispose does not
        /// dispose connectionService, because ChzSession holds it.
        /// </summary>
        bool connectionHandedOff;
        readonly string settingsPath;
        SuzAddressItem selectedSuzAddress;
        /// <summary>
        /// Shape of the JSON settings file. With the default System.Text.Json options, these
        /// property names are the file's keys.
        /// </summary>
        class ChzConnectionSettings
        {
            public string[] SuzAddresses { get; set; }
            public string SelectedSuzAddress { get; set; }
            public string OmsId { get; set; }
            public string ConnectionId { get; set; }
            public string CertificateThumbprint { get; set; }
            public bool UseMchd { get; set; }
            public string OrganizationInn { get; set; }
        }

        /// <summary>
        /// Certificates are loaded before the settings, so the saved thumbprint can be matched
        /// against the list.
        /// </summary>
        public Wconnect_chz()
        {
            InitializeComponent();
            dir = System.IO.Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Documents", "UnionLabel");
            settingsPath = System.IO.Path.Combine(dir, "chz_connection.json");
            LoadCertificates();
            LoadConnectionSettings();
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            if (!connectionHandedOff)
                connectionService.Dispose();
        }

        private void RefreshCertificates_Click(object sender, RoutedEventArgs e)
        {
            var selected = selectedCertificateThumbprint;
            LoadCertificates();
            SelectedCertificate = Certificates.FirstOrDefault(c => c.Thumbprint == selected);
        }

        /// <summary>
        /// Clears the list first, so a failure while listing leaves it empty and shows the
        /// read-error hint. The exception is logged, not thrown.
        /// </summary>
        private void LoadCertificates()
        {
            Certificates.Clear();
            try
            {
                foreach (var certificate in connectionService.ListCertificates())
                    Certificates.Add(certificate);

                CertificateHint = Certificates.Count == 0
                    ? UiText.Get("certificate_missing")
                    : UiText.Get("certificate_select");
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                CertificateHint = UiText.Get("certificate_read_error");
            }
        }

        /// <summary>
        /// A missing file, unreadable file or malformed JSON leaves settings null, and every value
        /// falls back to a default.
        /// </summary>
        private void LoadConnectionSettings()
        {
            SuzAddresses.Clear();

            ChzConnectionSettings settings = null;
            try
            {
                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    settings = JsonSerializer.Deserialize<ChzConnectionSettings>(json);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // Blank entries are dropped and exact duplicates merged, so ["a", "", "a"] becomes
            // ["a"]. The two built-in addresses are used only when the list is absent. An empty
            // array stays empty and leaves no address selected.
            var addresses = settings?.SuzAddresses
                ?.Where(a => !string.IsNullOrWhiteSpace(a))
                .Distinct()
                .ToArray() ?? new[]
            {
                "https://suzgrid.crpt.ru",
                "https://suz.sandbox.crptech.ru"
            };

            foreach (var address in addresses)
                SuzAddresses.Add(new SuzAddressItem(address));

            var selectedAddress = settings?.SelectedSuzAddress;
            // The saved URL is matched without regard to case. If nothing matches, the first
            // address is used, or none when the list is empty.
            SelectedSuzAddress = SuzAddresses.FirstOrDefault(a => string.Equals(a.Url, selectedAddress, StringComparison.OrdinalIgnoreCase))
                ?? SuzAddresses.FirstOrDefault();

            // These values are assigned before SelectedCertificate because that setter saves the
            // file. Doing it the other way would write empty values over the loaded ones.
            OmsId = settings?.OmsId ?? "";
            ConnectionId = settings?.ConnectionId ?? "";
            UseMchd = settings?.UseMchd ?? false;
            OrganizationInn = settings?.OrganizationInn ?? "";
            selectedCertificateThumbprint = (settings?.CertificateThumbprint ?? "").Replace(" ", "");
            // If no certificate matches, the setter sees null replacing null and returns early.
            // The saved thumbprint then stays in the field and is still sent on connect. For
            // example, a thumbprint saved as "AB CD" is kept as "ABCD", and the hint below reports
            // it as missing.
            SelectedCertificate = Certificates.FirstOrDefault(c => string.Equals(c.Thumbprint, selectedCertificateThumbprint, StringComparison.OrdinalIgnoreCase));

            if (SelectedCertificate == null && !string.IsNullOrWhiteSpace(selectedCertificateThumbprint))
                CertificateHint = UiText.Get("certificate_saved_missing") + selectedCertificateThumbprint;

            SetDisconnectedStatus();
        }

        /// <summary>
        /// Rebuilds the whole file from current state each time, overwriting what was there. Write
        /// or folder-creation failures are logged, not thrown.
        /// </summary>
        private void SaveConnectionSettings()
        {
            try
            {
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var settings = new ChzConnectionSettings
                {
                    SuzAddresses = SuzAddresses
                        .Select(a => a.Url)
                        .Where(a => !string.IsNullOrWhiteSpace(a))
                        .Distinct()
                        .ToArray(),
                    SelectedSuzAddress = SelectedSuzAddress?.Url ?? "",
                    OmsId = OmsId,
                    ConnectionId = ConnectionId,
                    UseMchd = UseMchd,
                    OrganizationInn = OrganizationInn,
                    CertificateThumbprint = selectedCertificateThumbprint
                };

                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, options));
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        /// <summary>
        /// Only saves the current inputs; it changes no connection state.
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            SaveConnectionSettings();
        }
        private void ToggleAddresses_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// SetDisconnectedStatus is called even when the clicked item was already selected and the
        /// setter did nothing.
        /// </summary>
        private void AddressItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is SuzAddressItem item)
            {
                SelectedSuzAddress = item;
                SaveConnectionSettings();
                SetDisconnectedStatus();
            }
        }
        /// <summary>
        /// Enters edit mode for the selected entry. The address button text switches to save, and
        /// the box is focused with its text selected for overwriting.
        /// </summary>
        private void EditSelectedAddress_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedSuzAddress == null)
                return;
            editingAddress = SelectedSuzAddress;
            NewAddressText = SelectedSuzAddress.Url;
            OnPropertyChanged(nameof(AddressActionText));
            newAddressText.Focus();
            newAddressText.SelectAll();
        }
        /// <summary>
        /// After removal, the first remaining address becomes selected, or none if the list is now
        /// empty. An edit in progress on the removed entry is cancelled so saving cannot write to a
        /// detached item.
        /// </summary>
        private void DeleteSelectedAddress_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedSuzAddress == null)
                return;

            var removed = SelectedSuzAddress;
            SuzAddresses.Remove(removed);

            if (ReferenceEquals(editingAddress, removed))
                ClearAddressEdit();

            SelectedSuzAddress = SuzAddresses.FirstOrDefault();
            SaveConnectionSettings();
            SetDisconnectedStatus();
        }
        private void EditAddress_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is SuzAddressItem item)
            {
                editingAddress = item;
                NewAddressText = item.Url;
                OnPropertyChanged(nameof(AddressActionText));
                newAddressText.Focus();
                newAddressText.SelectAll();
            }
        }
        /// <summary>
        /// Unlike DeleteSelectedAddress_Click, the selection moves only when the removed row was
        /// the selected one.
        /// </summary>
        private void DeleteAddress_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is SuzAddressItem item)
            {
                var wasSelected = ReferenceEquals(item, SelectedSuzAddress);
                SuzAddresses.Remove(item);

                if (ReferenceEquals(editingAddress, item))
                    ClearAddressEdit();

                if (wasSelected)
                    SelectedSuzAddress = SuzAddresses.FirstOrDefault();

                SaveConnectionSettings();
                SetDisconnectedStatus();
            }
        }
        /// <summary>
        /// Handles four cases after normalization, and a blank result does nothing. If an edited
        /// entry now matches another entry, that entry is selected and the edited one is removed,
        /// merging them. For example, editing A to B's URL leaves only B. Otherwise the edited
        /// entry is changed in place. Without an edit, an existing match is only selected, and a
        /// new URL is appended and selected.
        /// </summary>
        private void AddOrSaveAddress_Click(object sender, RoutedEventArgs e)
        {
            var address = ChzConnectionService.NormalizeAddress(NewAddressText);
            if (string.IsNullOrWhiteSpace(address))
                return;

            // Duplicates are detected without regard to case, so an entry differing only in letter
            // case is treated as existing.
            var existing = SuzAddresses.FirstOrDefault(a => string.Equals(a.Url, address, StringComparison.OrdinalIgnoreCase));

            if (editingAddress != null)
            {
                if (existing != null && !ReferenceEquals(existing, editingAddress))
                {
                    SelectedSuzAddress = existing;
                    SuzAddresses.Remove(editingAddress);
                }
                else
                {
                    // The setter returns early for the item already selected, so a new URL of the
                    // selected entry drops the session for the old host and refreshes the shown
                    // address here.
                    var selectedUrlChanged = ReferenceEquals(editingAddress, SelectedSuzAddress) && editingAddress.Url != address;
                    editingAddress.Url = address;
                    SelectedSuzAddress = editingAddress;
                    if (selectedUrlChanged)
                    {
                        ResetConnectionReady();
                        OnPropertyChanged(nameof(SelectedAddressText));
                    }
                }

                ClearAddressEdit();
            }
            else if (existing != null)
            {
                SelectedSuzAddress = existing;
                NewAddressText = "";
            }
            else
            {
                var item = new SuzAddressItem(address);
                SuzAddresses.Add(item);

                SelectedSuzAddress = item;
                NewAddressText = "";
            }

            SaveConnectionSettings();
            SetDisconnectedStatus();
        }
        private void ClearAddressEdit()
        {
            editingAddress = null;
            NewAddressText = "";
            OnPropertyChanged(nameof(AddressActionText));
        }
        /// <summary>
        /// The IsConnecting flag blocks a second click while the awaited call runs. Any previous
        /// handed-off session is taken back first, so each attempt uses a fresh service.
        /// </summary>
        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (IsConnecting)
                return;

            ResetConnectionReady();
            IsConnecting = true;
            MGrid.IsEnabled = false;
            try
            {
                // Saved before connecting, so the values of this attempt are kept even if the
                // connect fails.
                SaveConnectionSettings();
                SetConnectingStatus();

                var result = await connectionService.ConnectAsync(new ChzConnectionRequest
                {
                    SuzHost = SelectedSuzAddress?.Url ?? "",
                    OmsId = OmsId,
                    ConnectionId = ConnectionId,
                    UseMchd = UseMchd,
                    OrganizationInn = OrganizationInn,
                    CertificateThumbprint = selectedCertificateThumbprint
                });

                if (result.Success)
                {
                    // Ownership moves to ChzSession here. The flag tells Dispose and
                    // ResetConnectionReady not to treat the service as this control's own.
                    ChzSession.SetConnection(connectionService);
                    connectionHandedOff = true;
                    SetConnectedStatus();
                }
                else
                {
                    SetErrorStatus(result.Message);
                }
            }
            finally
            {
                // Runs on success, failure and exceptions alike, so the grid is never left
                // disabled.
                IsConnecting = false;
                MGrid.IsEnabled = true;
            }
        }

        private void SetDisconnectedStatus()
        {
            ConnectionStatus = UiText.Get("connection_disconnected");
            ConnectionStatusBrush = new SolidColorBrush(Color.FromRgb(152, 162, 179));
            IsConnectionReady = false;
        }

        private void SetConnectingStatus()
        {
            ConnectionStatus = UiText.Get("connection_connecting");
            ConnectionStatusBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            IsConnectionReady = false;
        }

        private void SetConnectedStatus()
        {
            ConnectionStatus = UiText.Get("connection_connected");
            ConnectionStatusBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            IsConnectionReady = true;
        }

        /// <summary>
        /// A blank message from the service is replaced by the generic error text.
        /// </summary>
        private void SetErrorStatus(string message)
        {
            ConnectionStatus = string.IsNullOrWhiteSpace(message)
                ? UiText.Get("connection_error")
                : message;
            ConnectionStatusBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            IsConnectionReady = false;
        }

        /// <summary>
        /// Called by every input setter. The status is reset only when it shows ready. An error or
        /// connecting message therefore stays on screen after the user edits a field.
        /// </summary>
        private void ResetConnectionReady()
        {
            if (connectionHandedOff)
            {
                ChzSession.Clear();
                connectionHandedOff = false;
                connectionService = new ChzConnectionService();
            }

            if (IsConnectionReady)
                SetDisconnectedStatus();
        }

        /// <summary>
        /// Blocks apply without a successful connect and shows the reason as an error status.
        /// Otherwise it saves and notifies listeners.
        /// </summary>
        private void apply_Click(object sender, RoutedEventArgs e)
        {
            if (!IsConnectionReady)
            {
                SetErrorStatus(UiText.Get("chz_connect_first"));
                return;
            }

            SaveConnectionSettings();
            Connected?.Invoke();
        }
        private void cmb_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }
        private void ComboBox_KeyUp(object sender, KeyEventArgs e)
        {
        }
        private void ComboBox_TextInput(object sender, TextCompositionEventArgs e)
        {
        }
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
        }

        public delegate void ChooseRangeEvent(int c1, int c2);
        public event ChooseRangeEvent onRangeChosen;
    }

    /// <summary>
    /// One row of the address list. Url and IsSelected raise change notifications, so an in-place
    /// URL edit or a selection change updates the row.
    /// </summary>
    public class SuzAddressItem : INotifyPropertyChanged
    {
        string url;
        bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public SuzAddressItem(string url)
        {
            Url = url;
        }

        /// <summary>
        /// A null value is stored as an empty string. This keeps the blank-URL checks in the owning
        /// control working and lets them skip such rows.
        /// </summary>
        public string Url
        {
            get => url;
            set
            {
                url = value ?? "";
                OnPropertyChanged(nameof(Url));
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
