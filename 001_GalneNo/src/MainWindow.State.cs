using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using c_reader;
using GalneNo.Utilites;

namespace GalneNo
{
    /// <summary>
    /// Main part of the label editor window: the state the other parts share, the input hook
    /// and the change notifications the window's bindings listen to.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MainWindow()
        {
            InitializeComponent();
            mw = this;
            DataContext = this;
            bPreviewHid.DataContext = PreviewElement.print_pelem;
            bPreviewMany.DataContext = PreviewElement.print_pelem;
            defbrush = Foreground;
            RegisterMenuButtons(TopFastPanel);
            RegisterMenuButtons(gmenu2);
            InputManager.Current.PreProcessInput += OnPreProcessInput;
            Closed += (_, _) => InputManager.Current.PreProcessInput -= OnPreProcessInput;
            DisableButtonMenu();
            Home.IsEnabled = true;
        }

        /// <summary>The edited document; the canvas, rulers and property panel bind to it.</summary>
        public PreviewElement Pelem => PreviewElement.pelem;

        public string title => Title;

        // Label tabs.
        public List<LabelTab> LabelTabs { get; } = new List<LabelTab>();
        public ObservableCollection<LabelTab> VisibleLabelTabs { get; } = new ObservableCollection<LabelTab>();
        public ObservableCollection<LabelTab> OverflowLabelTabs { get; } = new ObservableCollection<LabelTab>();
        public bool HasLabelTabs => LabelTabs.Count > 0;
        public bool HasOverflowTabs => OverflowLabelTabs.Count > 0;
        private LabelTab activeLabelTab;
        private PreviewElement tabTitleSubscribedDocument;
        private bool createCardRequested;
        private bool create_new;
        private ChzWorkspace chzWorkspace;
        private bool _windowClosed;

        // Editing on the canvas: editingInPlace is set while an element's text is edited in place.
        private bool editingInPlace;
        private int g;
        private DateTime lastMouseDownTime = DateTime.Now;
        private Point offset;
        private bool draggingElement;
        private bool pastedElement;
        private bool _lockPosHorizontal, _lockPosVertical;
        private bool marqueeSelecting, marqueeMoved, marqueeToggleSelection;
        private Point marqueeStart;

        // Menu buttons: the button of each key and its icon styles (normal and under the pointer).
        private Button onButton;
        private string hoveredButtonKey;
        private readonly Dictionary<string, Button> menuButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, Image> menuIcons = new Dictionary<string, Image>();
        private readonly Dictionary<string, Image> menuIconsHovered = new Dictionary<string, Image>();
        private readonly Dictionary<string, Style> ButtonToSvgStyle = new Dictionary<string, Style>();
        private readonly Dictionary<string, Style> ButtonToSvgStyleHovered = new Dictionary<string, Style>();

        // Printing.
        private Thread printing;
        private bool ex_print;
        private bool ctrlp;
        private bool end_print;
        private Wchoise_range range;
        private readonly Queue<string> print_q = new Queue<string>();
        private PrintQueue selectedPrinter;
        private string copyNum = "1";
        public string CopyNum { get => copyNum; set { copyNum = value; OnPropertyChanged(nameof(CopyNum)); } }

        // Scanner mode.
        private HIDBarcodeService barcodeService;
        private Visibility watermarkVisibility = Visibility.Collapsed;
        public Visibility WatermarkVisibility { get => watermarkVisibility; set { watermarkVisibility = value; OnPropertyChanged(nameof(WatermarkVisibility)); } }

        /// <summary>
        /// Menu buttons whose Tag names their icon: the icon styles "key" and "key_hover" from the
        /// resources are swapped when the pointer enters and leaves.
        /// </summary>
        private void RegisterMenuButtons(Panel panel)
        {
            foreach (var button in panel.Children.OfType<Button>())
            {
                if (button.Tag is not string key || menuButtons.ContainsKey(key)) continue;
                menuButtons[key] = button;
                if (TryFindResource(key) is Style normal) ButtonToSvgStyle[key] = normal;
                if (TryFindResource(key + "_hover") is Style hovered) ButtonToSvgStyleHovered[key] = hovered;
            }
        }

        /// <summary>Sends the second configured printer command after the last label of a job.</summary>
        private void End_print()
        {
            string command = PreviewElement.print_pelem?.command2;
            if (string.IsNullOrEmpty(command) || string.IsNullOrEmpty(PreviewElement.printer))
                return;
            PrintQueue pq = ResolvePrintQueue(PreviewElement.printer);
            PreviewElement.FileToPrinter(command, pq, 1);
        }

        private void HidKeyboardMsgError()
        {
            Application.Current.Dispatcher.Invoke(() =>
                MessageBox.Show(this, Application.Current.Resources["msgb_errprint1"] as string, title));
        }

        /// <summary>
        /// Scanner mode: each code the HID scanner reads prints one label with the code in the
        /// scanner-bound fields, to the chosen printer (or PDF file).
        /// </summary>
        private void InitBarcodeScaner(PrintQueue pq, int? copy, string pdfName)
        {
            barcodeService = new HIDBarcodeService();
            barcodeService.BarcodeScanned += (_, data) => Application.Current.Dispatcher.Invoke(() =>
            {
                if (PreviewElement.print_pelem.print_go)
                    return;
                PreviewElement.PreparePrintLayer(bPreviewHid);
                Print(pq, 0, 1, copy, null, pdfName, data.Barcode);
            });
            string lastStatus = null;
            barcodeService.StatusChanged += (_, status) => { lastStatus = status; Log.Write(status); };
            if (barcodeService.StartListening())
                return;
            // No scanner could be opened: the service's reason is shown and scanner mode ends, so
            // the canvas does not show that it waits for codes.
            MessageBox.Show(this, lastStatus, title);
            DeInitBarcodeScaner();
        }

        private void DeInitBarcodeScaner()
        {
            WatermarkVisibility = Visibility.Collapsed;
            if (barcodeService == null)
                return;
            barcodeService.StopListening();
            barcodeService.Dispose();
            barcodeService = null;
        }

        /// <summary>Marks the canvas as waiting for scanned codes.</summary>
        private void ShowWatermark()
        {
            WatermarkVisibility = barcodeService != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
