using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalneNo;
using GalneNo.Utilites;
using GalneNo.windows;
using Newtonsoft.Json;
using ResizeAdorner;

namespace c_reader
{
    /// <summary>
    /// A label document: its size and printer settings and its elements. pelem is the document being
    /// edited, print_pelem the copy the hidden print layer shows while printing. Sizes and positions
    /// are in canvas units (1/96 inch; K units per millimetre). Saved as .upt (BinaryFormatter) or
    /// .json (Json.NET); the editor state (selection, visuals, undo history, print job) is not saved.
    /// </summary>
    [Serializable]
    public partial class PreviewElement : INotifyPropertyChanged
    {
        /// <summary>Canvas units per millimetre.</summary>
        public const double K = 96.0 / 25.4;


        /// <summary>Name of the printer last chosen and the script last built for it.</summary>
        public static string printer = "";
        public static string script_many = "";
        /// <summary>Printer language of the chosen printer (WpfUtils.SetBoolLang sets one).</summary>
        public static bool zpl, tspl, epl, slcs, pgl;

        public static double default_width_height = 40 * K;
        public static double default_barwidth = 2;
        public static int default_burn = 15, default_R = 0, default_Speed = 4;
        public static bool? default_thermo = false;
        public static int default_Ncolumns = 1, default_Nrows = 1;
        public static double default_marginLeft = 0, default_marginTop = 0, default_marginLeft2 = 0;
        public static bool default_fnc1 = false, default_circle = false;
        public static double default_cornerRadius = 0;

        // After the defaults: static fields are set in the order written, and a new document reads them.
        public static PreviewElement pelem = new PreviewElement();
        public static PreviewElement print_pelem = new PreviewElement();
        public static PreviewElement last_save_pelem;

        private const int HistoryLimit = 100;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public PreviewElement()
        {
            InitTransient();
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context) => InitTransient();

        private void InitTransient()
        {
            qBackward ??= new LinkedList<PreviewElement>();
            qForward ??= new LinkedList<PreviewElement>();
            templates ??= new List<WTemplateBind.MovieData>();
            msg_server ??= new WpfUtils.JsonServerMsg();
            elements ??= new List<PrintElement>();
            card_other_side ??= new List<PrintElement>();
            fullName ??= "";
        }

        #region Document (saved)

        public List<PrintElement> elements = new List<PrintElement>();
        private string name = "";
        // Unsaved changes and the file are editor state: not written into the file, not part of undo steps.
        [NonSerialized] private bool _changed;
        [NonSerialized] public string fullName = "";
        public double PreviewWidth { get; set; } = default_width_height;
        public double PreviewHeight { get; set; } = default_width_height;
        public double BarWidth { get; set; } = default_barwidth;
        public int Burn { get; set; } = default_burn;
        public int Speed { get; set; } = default_Speed;
        public int R { get; set; } = default_R;
        public bool? thermo { get; set; } = default_thermo;
        public bool fnc1 { get; set; } = default_fnc1;
        public bool AutoFitText { get; set; }
        public int Ncolumns { get; set; } = default_Ncolumns;
        public int Nrows { get; set; } = default_Nrows;
        public double marginLeft { get; set; } = default_marginLeft;
        public double marginTop { get; set; } = default_marginTop;
        public double marginLeft2 { get; set; } = default_marginLeft2;
        public bool circle { get; set; } = default_circle;
        public double CornerRadius { get; set; } = default_cornerRadius;
        /// <summary>Zoom of the canvas in percent (the zoom slider).</summary>
        public double Scale { get; set; } = 100;
        public int dpi { get; set; } = 203;
        /// <summary>How the label goes to the printer (PrinterMode).</summary>
        public int PrintMode { get; set; } = PrinterMode.IMAGE;
        public string command1 = "", command2 = "";
        public string socket = "http://127.0.0.1:8080/";
        private uint _numerator = 1;

        /// <summary>Counter of the label; counter elements show it.</summary>
        public uint numerator
        {
            get => _numerator;
            set
            {
                _numerator = value;
                foreach (var e in elements.Where(e => e.id == PrintElement.ID_NUM))
                    e.value = value.ToString();
            }
        }
        public bool server_mode, scaner_mode;
        public bool IsCard;
        public int CardSide;
        /// <summary>Elements of the card side not being edited.</summary>
        public List<PrintElement> card_other_side = new List<PrintElement>();
        private string canvasBackgroundHex = "#FFFFFFFF";

        [JsonIgnore] public List<PrintElement> Elements { get => elements; set { elements = value; OnPropertyChanged(nameof(Elements)); } }

        public string Name
        {
            get => name;
            set { if (name != value) { name = value; OnPropertyChanged(nameof(Name)); } }
        }

        [JsonIgnore]
        public bool changed
        {
            get => _changed;
            set { if (_changed != value) { _changed = value; OnPropertyChanged(nameof(changed)); } }
        }

        public string CanvasBackgroundHex
        {
            get => canvasBackgroundHex;
            set { canvasBackgroundHex = value; changed = true; OnPropertyChanged(nameof(CanvasBackgroundHex)); OnPropertyChanged(nameof(CanvasBackground)); }
        }

        [JsonIgnore]
        public Brush CanvasBackground
        {
            get { try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(canvasBackgroundHex)); } catch { return Brushes.White; } }
        }

        /// <summary>Sheet of Ncolumns x Nrows labels with the left margin before the first column and marginLeft2 between columns.</summary>
        [JsonIgnore] public double SheetLayoutWidth => marginLeft + Ncolumns * PreviewWidth + Math.Max(0, Ncolumns - 1) * marginLeft2;
        [JsonIgnore] public double SheetLayoutHeight => marginTop + Nrows * PreviewHeight;

        #endregion

        #region Editor and print state (not saved)

        [NonSerialized] private PrintElement _curElement;
        [NonSerialized] private Grid _curLabel;
        [NonSerialized] public PrintElement lastElement;
        [NonSerialized] public PrintElement EPmarked;
        [NonSerialized] public int count_loaded_UI;
        [NonSerialized] public string LastId;
        [NonSerialized] public bool first_start = true;
        [NonSerialized] public bool bk_changed;
        [NonSerialized] public bool incorrect_open;
        [NonSerialized] public LinkedList<PreviewElement> qBackward;
        [NonSerialized] public LinkedList<PreviewElement> qForward;
        [NonSerialized] private byte[] snapshot;
        [NonSerialized] public ExcelData exceldata;
        [NonSerialized] public List<int> copy_print_row;
        [NonSerialized] public List<WTemplateBind.MovieData> templates;
        [NonSerialized] public WpfUtils.JsonServerMsg msg_server;
        [NonSerialized] public bool print_go;
        [NonSerialized] private int printedLabels, allLabelsPrint;
        [NonSerialized] public iText.Kernel.Pdf.PdfWriter writer;
        [NonSerialized] public iText.Kernel.Pdf.PdfDocument document;
        [NonSerialized] public iText.Layout.Document document_lay;
        [NonSerialized] public iText.Kernel.Geom.PageSize pagesize;
        [NonSerialized] public string pdfname;
        [NonSerialized] public float width_fileds;
        [NonSerialized] public bool border_print;
        [NonSerialized] public int dpiPDF = 300;
        [NonSerialized] private ManualResetEvent pdfDone, pdfRowDone;

        /// <summary>Set when the PDF of a job is written; made when first used, so copies and undo steps hold none.</summary>
        [JsonIgnore] public ManualResetEvent pdf_manualResetEvent => pdfDone ??= new ManualResetEvent(true);
        /// <summary>Set when the PDF page of the last row is written.</summary>
        [JsonIgnore] public ManualResetEvent pdf_manualResetEventThrd => pdfRowDone ??= new ManualResetEvent(true);

        /// <summary>
        /// The selected element. Selecting puts the resize/rotate adorner on its visual (on every
        /// member's visual for a group) and takes it off the element selected before.
        /// </summary>
        [JsonIgnore]
        public PrintElement curElement
        {
            get => _curElement;
            set
            {
                bool same = ReferenceEquals(_curElement, value);
                if (!same) RemoveAdorners(_curElement);
                _curElement = value;
                if (value != null) lastElement = value;
                RefreshAdorners();
                if (!same) OnPropertyChanged(nameof(curElement));
            }
        }

        [JsonIgnore]
        public Grid curLabel
        {
            get => _curLabel;
            set { _curLabel = value; RefreshAdorners(); }
        }

        /// <summary>Puts the adorner on the current visual of the selected element (of each member of a group).</summary>
        public void RefreshAdorners()
        {
            if (_curElement == null) return;
            if (_curElement.id == PrintElement.ID_GROUP)
                foreach (var member in _curElement.cGroupElements) AddAdorner(member);
            else
                AddAdorner(_curElement);
        }

        private static void AddAdorner(PrintElement element)
        {
            if (element?.label == null || element.type_of_layer != PrintElement.LAYER_EDIT) return;
            // A list refresh makes new visuals; an adorner on the old one is taken off.
            if (element.ra != null && ReferenceEquals(element.ra.AdornedElement, element.label)) return;
            element.ra?.RemoveAdornedLayer();
            element.ra = null;
            if (System.Windows.Documents.AdornerLayer.GetAdornerLayer(element.label) == null) return;
            element.ra = new ResizingAdorner(element.label);
        }

        private static void RemoveAdorners(PrintElement element)
        {
            if (element == null) return;
            foreach (var e in element.cGroupElements.Append(element))
            {
                e.ra?.RemoveAdornedLayer();
                e.ra = null;
            }
        }

        [JsonIgnore] public int PrintedLabels { get => printedLabels; set { printedLabels = value; OnPropertyChanged(nameof(PrintedLabels)); } }
        [JsonIgnore] public int all_labels_print { get => allLabelsPrint; set { allLabelsPrint = value; OnPropertyChanged(nameof(all_labels_print)); } }

        #endregion

        #region Bound elements

        /// <summary>The label's RFID element (one at most); callers add the element they assign here to Elements.</summary>
        [JsonIgnore] public PrintElement element_rfid { get => elements.FirstOrDefault(e => e.id == PrintElement.ID_RFID); set { } }
        /// <summary>A photo placeholder still without a photo: it is left out of the printed image.</summary>
        [JsonIgnore] public PrintElement element_image_reference => elements.FirstOrDefault(e => e.is_photo_placeholder && !e.photo_has_image);
        [JsonIgnore] public List<PrintElement> elements_ref_server => elements.Where(e => e.dserver && !string.IsNullOrEmpty(e.alias)).ToList();
        [JsonIgnore] public List<PrintElement> elements_ref_scaner => elements.Where(e => e.dscaner).ToList();
        [JsonIgnore] public List<PrintElement> elements_ref_excel => elements.Where(e => e.dexcel || e.dchz).ToList();
        [JsonIgnore] public List<PrintElement> elements_ref_numerator => elements.Where(e => e.id == PrintElement.ID_NUM).ToList();

        /// <summary>Printing from a table: at least one element takes its values from a table column.</summary>
        public bool IsExcelPrint() => elements_ref_excel.Count > 0;

        /// <summary>Every table-bound element has a value for every row.</summary>
        public bool IsValidExcelPrint()
        {
            var bound = elements_ref_excel;
            return bound.Count > 0 && bound.All(e => e.values != null) && bound.Select(e => e.values.Count).Distinct().Count() == 1;
        }

        public int GetCountExcelPrint() => elements_ref_excel.Select(e => e.values?.Count ?? 0).DefaultIfEmpty(0).Min();

        /// <summary>Dot-matrix (impact) printing: neither a thermal nor a thermal-transfer setting is chosen.</summary>
        public bool IsDotMatrixPrint() => thermo == null;

        #endregion

        #region Elements

        public string GetNextElementName(string baseName)
        {
            baseName = string.IsNullOrWhiteSpace(baseName) ? "Element" : baseName.Trim();
            var names = new HashSet<string>(elements.Select(e => e.name ?? ""), StringComparer.CurrentCultureIgnoreCase);
            int i = 1;
            while (names.Contains($"{baseName} {i}")) i++;
            return $"{baseName} {i}";
        }

        public static PrintElement GetElementByUid(string uid, List<PrintElement> list) => list?.FirstOrDefault(e => e != null && e.GUID == uid);

        /// <summary>Removes the selected elements: the members of the current group, or the current element.</summary>
        public void DeleteMarkedElements()
        {
            var doomed = new List<PrintElement>();
            if (curElement?.id == PrintElement.ID_GROUP) doomed.AddRange(curElement.cGroupElements);
            else if (curElement != null) doomed.Add(curElement);
            doomed.AddRange(elements.Where(e => e.marked));
            if (doomed.Count == 0) return;
            curElement = null;
            curLabel = null;
            lastElement = null;
            elements.RemoveAll(e => doomed.Contains(e));
            changed = true;
            OnPropertyChanged(nameof(Elements));
            VirtualSave();
        }

        /// <summary>
        /// Numbers layer_order 0..n-1 in drawing order; elements brought to front go last. With
        /// reorder the list is sorted by it (groups first, as they have no visual).
        /// </summary>
        public void EnsureElementLayerOrder(bool reorder)
        {
            var ordered = elements.Where(e => e != null && e.id != PrintElement.ID_GROUP).OrderBy(e => e.LayerZIndex).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].layer_order = i;
                ordered[i]._bring_to_front = false;
            }
            if (reorder)
                Elements = elements.Where(e => e != null && e.id == PrintElement.ID_GROUP).Concat(ordered).ToList();
        }

        public void RefreshAutoFitText()
        {
            foreach (var e in elements) e.ApplyAutoFitFontSize(AutoFitText);
        }

        /// <summary>Starts an empty label, or an empty two-sided ID-1 card (85.6 x 54 mm).</summary>
        public void PrepareNewDocument(bool card)
        {
            curElement = null;
            curLabel = null;
            lastElement = null;
            elements = new List<PrintElement>();
            card_other_side = new List<PrintElement>();
            CardSide = 0;
            IsCard = card;
            canvasBackgroundHex = "#FFFFFFFF";
            if (card)
            {
                PreviewWidth = 85.6 * K;
                PreviewHeight = 54 * K;
                CornerRadius = 3.18 * K;
                Ncolumns = Nrows = 1;
                marginLeft = marginTop = marginLeft2 = 0;
                circle = false;
                PrintMode = PrinterMode.WINDOWS;
            }
            // An empty name makes every binding of the document read it again: size, corners, background, print mode, elements.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>Shows side 0 (front) or 1 (back) of a card; the other side's elements are kept aside.</summary>
        public void SwitchCardSide(int side)
        {
            if (!IsCard || side == CardSide || side < 0 || side > 1) return;
            curElement = null;
            curLabel = null;
            lastElement = null;
            (elements, card_other_side) = (card_other_side, elements);
            CardSide = side;
            OnPropertyChanged(nameof(Elements));
            OnPropertyChanged(nameof(CardSide));
        }

        [JsonIgnore] public bool HasCardBackContent => IsCard && (CardSide == 1 ? elements : card_other_side).Any(e => e.id != PrintElement.ID_GROUP);

        #endregion

        #region In-place editing

        /// <summary>
        /// Opens the element's text for editing in the TextBox of its visual. Lines, boxes,
        /// images and groups have no text to edit.
        /// </summary>
        public bool MakeElementEditable(PrintElement element, Grid label)
        {
            if (element == null || label == null) return false;
            if (element.id is PrintElement.ID_LINE or PrintElement.ID_RECT or PrintElement.ID_IMG or PrintElement.ID_GROUP) return false;
            var box = label.Children.OfType<TextBox>().FirstOrDefault();
            if (box == null) return false;
            box.Text = element.id == PrintElement.ID_BAR ? element.value_dm_gs1 : element.value;
            box.Visibility = Visibility.Visible;
            box.Focus();
            box.SelectAll();
            return true;
        }

        /// <summary>
        /// Ends in-place editing of the visual: the text goes into the element and the keyboard
        /// focus leaves the box. Returns false when nothing was being edited. The callers pass the
        /// window's AddText; the text is written into the element, not handed to it.
        /// </summary>
        public static bool MakeElementUnEditable(Grid label, Action<string> addText)
        {
            var box = label?.Children.OfType<TextBox>().FirstOrDefault();
            if (box == null || box.Visibility != Visibility.Visible) return false;
            var element = GetElementByUid(label.Uid, pelem.elements);
            if (element != null)
            {
                if (element.id == PrintElement.ID_BAR) element.value_dm_gs1 = box.Text;
                else element.value = box.Text;
                element.ApplyAutoFitFontSize(pelem.AutoFitText);
            }
            box.Visibility = Visibility.Hidden;
            Keyboard.ClearFocus();
            pelem.VirtualSave();
            return true;
        }

        #endregion

        #region Copies and undo history

#pragma warning disable SYSLIB0011 // .upt files, undo steps and copies are BinaryFormatter data
        private static BinaryFormatter Formatter() => new BinaryFormatter();
#pragma warning restore SYSLIB0011

        private byte[] Serialize()
        {
            using var ms = new MemoryStream();
#pragma warning disable SYSLIB0011
            Formatter().Serialize(ms, this);
#pragma warning restore SYSLIB0011
            return ms.ToArray();
        }

        private static PreviewElement Deserialize(byte[] data)
        {
            using var ms = new MemoryStream(data);
#pragma warning disable SYSLIB0011
            return (PreviewElement)Formatter().Deserialize(ms);
#pragma warning restore SYSLIB0011
        }

        /// <summary>
        /// A detached copy of the document (elements and settings, no visuals or selection). The
        /// table data goes with it; with history the copy shares the undo and redo lists.
        /// </summary>
        public PreviewElement DeepCopy(bool withHistory)
        {
            var copy = Deserialize(Serialize());
            copy.exceldata = exceldata;
            copy.first_start = first_start;
            copy._changed = _changed;
            copy.fullName = fullName;
            if (withHistory)
            {
                copy.qBackward = qBackward;
                copy.qForward = qForward;
                copy.bk_changed = bk_changed;
            }
            return copy;
        }

        /// <summary>
        /// Records the document as an undo step when it differs from the last step (or a step is
        /// forced by bk_changed). A new step clears redo and, after the first one, marks the
        /// document changed when markChanged is set.
        /// </summary>
        public void VirtualSave(bool markChanged = true)
        {
            var state = Serialize();
            var last = qBackward.Last?.Value;
            if (!bk_changed && last?.snapshot != null && last.snapshot.AsSpan().SequenceEqual(state))
                return;
            var step = Deserialize(state);
            step.snapshot = state;
            qBackward.AddLast(step);
            while (qBackward.Count > HistoryLimit) qBackward.RemoveFirst();
            qForward.Clear();
            if (markChanged && qBackward.Count > 1) changed = true;
            bk_changed = false;
            MainWindow.mw?.RefreshHistoryButtons();
        }

        /// <summary>Undo (one step back) or, with forward, redo.</summary>
        public void VirtualLoad(bool forward = false)
        {
            PreviewElement step;
            if (forward)
            {
                if (qForward.Count == 0) return;
                step = qForward.First.Value;
                qForward.RemoveFirst();
                qBackward.AddLast(step);
            }
            else
            {
                // Pending edits not yet recorded become a step first, so undo returns to the last one.
                if (bk_changed) VirtualSave();
                if (qBackward.Count < 2) return;
                qForward.AddFirst(qBackward.Last.Value);
                qBackward.RemoveLast();
                step = qBackward.Last.Value;
            }
            RestoreFrom(step);
            changed = true;
            MainWindow.mw?.RefreshHistoryButtons();
        }

        /// <summary>Takes over the saved fields of another document, keeping this instance (and its subscribers).</summary>
        private void RestoreFrom(PreviewElement step)
        {
            var copy = Deserialize(step.snapshot ?? step.Serialize());
            curElement = null;
            curLabel = null;
            lastElement = null;
            foreach (var f in typeof(PreviewElement).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsDefined(typeof(NonSerializedAttribute), false) && f.FieldType != typeof(PropertyChangedEventHandler) && f.Name != nameof(name))
                    f.SetValue(this, f.GetValue(copy));
            OnPropertyChanged(nameof(Elements));
            OnPropertyChanged(nameof(CanvasBackground));
            if (MainWindow.mw != null)
            {
                MainWindow.mw.OnPropertyChanged("Elements");
                MainWindow.mw.ICpreview.Items.Refresh();
                WpfUtils.RecursiveUpdateAllBindings(MainWindow.mw);
            }
        }

        #endregion

        #region Files

        /// <summary>Writes the document as .json (format 1, Json.NET) or .upt (format 0, BinaryFormatter).</summary>
        public static void SaveBinaryFormat(PreviewElement document, string path, int format)
        {
            try
            {
                string oldFullName = document.fullName;
                document.fullName = path;
                if (format == 1)
                    File.WriteAllText(path, JsonConvert.SerializeObject(document, Formatting.Indented));
                else
                    File.WriteAllBytes(path, document.Serialize());
                document.changed = false;
                if (document.fullName != oldFullName) document.OnPropertyChanged(nameof(fullName));
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show((Application.Current?.Resources["msgb_errsave"] as string) + ex.Message);
            }
        }

        /// <summary>
        /// Loads a .json (format 1) or .upt (format 0) document into this one. keepPath keeps the
        /// file as the document's path (a template copy gets none); asName takes the file name as
        /// the document's name. A file that is not a label document throws and leaves this one as it was.
        /// </summary>
        public void LoadFromBinaryFile(string path, int format, bool keepPath, bool asName)
        {
            PreviewElement loaded;
            if (format == 1)
                loaded = JsonConvert.DeserializeObject<PreviewElement>(File.ReadAllText(path))
                    ?? throw new InvalidDataException(path);
            else
                loaded = Deserialize(File.ReadAllBytes(path));
            loaded.InitTransient();
            incorrect_open = loaded.elements.Any(e => e == null || string.IsNullOrEmpty(e.GUID));
            loaded.elements.RemoveAll(e => e == null || string.IsNullOrEmpty(e.GUID));
            RestoreFrom(loaded);
            fullName = keepPath ? path : "";
            if (asName) Name = Path.GetFileNameWithoutExtension(path);
            changed = false;
            first_start = false;
        }

        #endregion

        #region Printing

        /// <summary>
        /// Makes print_pelem a copy of the edited document and shows it on the hidden print
        /// layer; print_go and the PDF settings of a running job are kept.
        /// </summary>
        public static void PreparePrintLayer(FrameworkElement layer)
        {
            var old = print_pelem;
            var copy = pelem.DeepCopy(false);
            if (old != null)
            {
                copy.print_go = old.print_go;
                copy.msg_server = old.msg_server;
                copy.pdfDone = old.pdfDone;
                copy.pdfRowDone = old.pdfRowDone;
            }
            copy.copy_print_row = copy.exceldata?.GetCopies() ?? Enumerable.Repeat(1, Math.Max(1, copy.GetCountExcelPrint())).ToList();
            foreach (var e in copy.elements) e.type_of_layer = PrintElement.LAYER_HID;
            print_pelem = copy;
            if (layer != null) layer.DataContext = copy;
            if (MainWindow.mw != null) MainWindow.mw.bPreviewMany.DataContext = copy;
        }

        /// <summary>
        /// Looks the printer up in a list of name → language: by model (mode 1, the name contains
        /// the entry) or by maker (mode 0, the name starts with it). Sets the language on a match.
        /// </summary>
        public static bool PrinterLang(string printerName, IDictionary<string, string> list, int mode)
        {
            if (string.IsNullOrWhiteSpace(printerName) || list == null) return false;
            foreach (var entry in list)
            {
                bool match = mode == 1
                    ? printerName.IndexOf(entry.Key, StringComparison.OrdinalIgnoreCase) >= 0
                    : printerName.StartsWith(entry.Key, StringComparison.OrdinalIgnoreCase);
                if (match)
                {
                    WpfUtils.SetBoolLang(entry.Value);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Sends printer commands (text in code page 1251) to the queue as one RAW job.</summary>
        public static void FileToPrinter(string commands, PrintQueue pq, int? copy)
        {
            if (string.IsNullOrEmpty(commands)) return;
            FileToPrinter(System.Text.Encoding.GetEncoding(1251).GetBytes(commands), pq, copy);
        }

        /// <summary>
        /// Sends RAW bytes to the queue. Labels are collected until last_tick and then go out as
        /// one job; end_print_only sends what was collected.
        /// </summary>
        public static void FileToPrinter(byte[] data, PrintQueue pq, int? copy, bool last_tick = true, bool end_print_only = false)
        {
            if (pq == null) return;
            bool ok = PrinterHelper.PrintAsync(data, pq, copy ?? 1, last_tick, end_print_only).GetAwaiter().GetResult();
            if (!ok) Log.Write($"FileToPrinter: sending to '{pq.FullName}' failed");
        }

        #endregion
    }
}

namespace GalneNo
{
    /// <summary>How a label goes to the printer: as a raster image in its language, as its own commands, or through the Windows driver.</summary>
    public static class PrinterMode
    {
        public const int IMAGE = 0, RAW = 1, WINDOWS = 2;
    }
}
