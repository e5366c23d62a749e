/*
 * Holds the editable state of one label element as plain values and turns them into what the WPF
 * canvas binds to: fonts, brushes, alignment, a cached picture and a cached barcode bitmap. Most
 * setters go through Set. Set ignores unchanged values, raises change notices for the property and
 * its derived views, and flags the shared PreviewElement.pelem layout as changed when the element
 * is one of its edit-layer elements. A group element carries its members in cGroupElements and
 * moves them with itself. Rotated corner points feed the alignment guides, and DeepCopy clones an
 * element through BinaryFormatter, dropping every non-serialized visual.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalneNo.Utilites;
using Newtonsoft.Json;
using ResizeAdorner;
using ZXing;
using ZXing.Common;

namespace c_reader
{
    /// <summary>
    /// One element of a label: text, barcode, date, image or photo placeholder, RFID, line, box,
    /// counter, or the temporary group (id 8) of a multiple selection. Positions are in canvas units
    /// (1/96 inch), width and height in millimetres; multiply by PreviewElement.K for canvas units.
    /// Only plain values are stored, so the element goes through BinaryFormatter, Json.NET and the
    /// clipboard; the WPF objects built from them are not serialized.
    /// </summary>
    [Serializable]
    public class PrintElement : INotifyPropertyChanged
    {
        /// <summary>Element names shown to the user; start_page sets them in the interface language.</summary>
        public static string TYPE_TEXT = "Text", TYPE_BAR = "Barcode", TYPE_DATE = "Date", TYPE_IMG = "Image";
        /// <summary>
        /// Type ids stored in id; DefaultName and the checks below test against them, and id 8 as
        /// well as any unknown id gets the name Group.
        /// </summary>
        public const int ID_TEXT = 0, ID_BAR = 1, ID_DATE = 2, ID_IMG = 3, ID_RFID = 4,
            ID_LINE = 5, ID_RECT = 6, ID_NUM = 7, ID_GROUP = 8;
        /// <summary>
        /// Layer kinds for type_of_layer; only elements on LAYER_EDIT mark the layout changed in
        /// Set.
        /// </summary>
        public const int LAYER_EDIT = 0, LAYER_HID = 1;

        /// <summary>
        /// The event field is kept out of binary serialization, so subscribers are not written out
        /// and a DeepCopy starts with none.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns without effect when the new value equals the old one under the default comparer,
        /// so no-op writes neither notify bindings nor mark the layout changed. Otherwise it stores
        /// the value and raises one notice per given name, e.g. width and view_width. It then sets
        /// pelem.changed only for an edit-layer element that is in pelem.elements; a detached copy
        /// or a hidden-layer element leaves the flag alone.
        /// </summary>
        private void Set<T>(ref T field, T value, params string[] names)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            foreach (var n in names) OnPropertyChanged(n);
            if (PreviewElement.pelem != null && type_of_layer == LAYER_EDIT && PreviewElement.pelem.elements.Contains(this))
                PreviewElement.pelem.changed = true;
        }

        /// <summary>
        /// Leaves GUID, id and name at their defaults; used where the fields are filled in
        /// afterwards.
        /// </summary>
        public PrintElement() { }

        /// <summary>
        /// Sets only the identity; every other value keeps its field initializer: size 20,
        /// thickness 1, Segoe UI, Normal weight and style, and black.
        /// </summary>
        public PrintElement(string guid, int id)
        {
            GUID = guid;
            this.id = id;
        }

        public PrintElement(string guid, int id, double x, double y, double size, double thickness, int width, int height,
            string value, double angle, int id_bar, string fontfamily, string fontweight, string fontstyle,
            string textdecoration = null, string image_file = null, bool print = true,
            VerticalAlignment valign = VerticalAlignment.Top, HorizontalAlignment halign = HorizontalAlignment.Left, bool bring_to_front = false)
        {
            GUID = guid;
            this.id = id;
            _x = x; _y = y;
            _size = size;
            _thickness = thickness;
            _width = width; _height = height;
            _value = value;
            _angle = angle;
            _id_bar = id_bar;
            _fontfamily = fontfamily;
            _fontweight = fontweight;
            _fontstyle = fontstyle;
            // Only the exact string Underline sets the flag; null or any other decoration gives no
            // underline.
            _underline = textdecoration == "Underline";
            _image_file_name = image_file;
            this.print = print;
            _valign = valign;
            _halign = halign;
            _bring_to_front = bring_to_front;
            // Fields are written directly rather than through the properties, so construction
            // raises no notices and does not mark the layout changed. The name asks the open
            // layout for the next free name based on DefaultName, or is DefaultName itself without
            // a layout; DefaultName reads id, which is why id is set first.
            name = PreviewElement.pelem?.GetNextElementName(DefaultName) ?? DefaultName;
        }

        /// <summary>
        /// Random identifier of an element; it is also the Uid of the element's visual. The form
        /// with arguments gives groups of hex digits joined by '-', e.g. (4, 4, true, 16) gives
        /// "a1b2-c3d4-e5f6-0718".
        /// </summary>
        public static string GetGuid() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Draws two fresh Guids, 32 bytes, and spends one byte per character, wrapping round after
        /// 32 characters. The result is '_' followed by the groups joined by '_'. For example, (4,
        /// 4, true, 16) gives 16 digits shaped _xxxx_xxxx_xxxx_xxxx, and groups 0 gives just '_'.
        /// </summary>
        public static string GetGuid(int groups, int groupLength, bool hex, int radix)
        {
            var bytes = Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray();
            var parts = new List<string>();
            int b = 0;
            for (int g = 0; g < groups; g++)
            {
                var chars = new char[groupLength];
                for (int c = 0; c < groupLength; c++)
                {
                    // With hex each byte is reduced modulo 16, otherwise modulo radix clamped to
                    // 2..36: a byte of 200 gives 8 with hex, and 200 % 36 = 20, written as 'k',
                    // with radix 36 (or 40, which clamps to 36).
                    int digit = bytes[b++ % bytes.Length] % (hex ? 16 : Math.Clamp(radix, 2, 36));
                    chars[c] = (char)(digit < 10 ? '0' + digit : 'a' + digit - 10);
                }
                parts.Add(new string(chars));
            }
            // Uids must start with a letter or '_' in WPF.
            return "_" + string.Join("_", parts);
        }

        /// <summary>
        /// Matched against a visual's Uid when elements are looked up by GUID; DeepCopy keeps it
        /// unchanged, so a copy meant as a separate element needs a new one.
        /// </summary>
        public string GUID;
        public int id;
        public string name { get; set; }
        /// <summary>
        /// Name of the bound data column or server field; dataExcel sets it to the chosen column
        /// and later re-reads values by it.
        /// </summary>
        public string alias { get; set; }
        public bool print = true;
        public string oldvalue;
        /// <summary>
        /// Values of the bound column, one per row; dataExcel fills it and sets value to its first
        /// entry.
        /// </summary>
        public List<string> values;
        public string dsource;
        /// <summary>
        /// Set when the bound source is the marking-code file; dexcel is cleared then, and the
        /// reverse for any other table.
        /// </summary>
        public bool dchz;
        /// <summary>The element takes its value from a data-table column, the local print server's tickets (by alias) or the scanner.</summary>
        public bool dexcel { get; set; }
        public bool dserver { get; set; }
        public bool dscaner { get; set; }
        public bool marked;
        /// <summary>
        /// Stacking order on the canvas; LayerZIndex lifts elements with _bring_to_front above the
        /// others by adding int.MaxValue / 2, e.g. order 3 becomes 1073741826.
        /// </summary>
        public int layer_order;
        public bool _bring_to_front;
        /// <summary>
        /// Members of a group element. The position setters move them, the label setter checks them
        /// for the selection adorner, and DeepCopy copies them along.
        /// </summary>
        public List<PrintElement> cGroupElements = new List<PrintElement>();

        [NonSerialized] private Grid _label;
        [NonSerialized] private ResizingAdorner _ra;
        /// <summary>
        /// Not serialized, so a copied or loaded element starts at 0, which is LAYER_EDIT.
        /// </summary>
        [NonSerialized] private int _type_of_layer;
        [NonSerialized] private ImageSource _image;
        [NonSerialized] private ImageSource _barcode;
        /// <summary>
        /// True while a resize handle is dragged; RefreshBarcodeImage then skips every redraw that
        /// is not forced.
        /// </summary>
        [NonSerialized] public bool MouseSizeChange;
        /// <summary>
        /// BinaryFormatter does not run field initializers, so after DeepCopy this is 0 rather than
        /// 1.
        /// </summary>
        [NonSerialized] public int lines = 1;

        [JsonIgnore]
        public Grid label
        {
            get => _label;
            set
            {
                _label = value;
                // A new visual of a selected element gets the selection adorner.
                if (PreviewElement.pelem?.curElement is PrintElement cur && (ReferenceEquals(cur, this) || cur.cGroupElements.Contains(this)))
                    PreviewElement.pelem.RefreshAdorners();
            }
        }
        [JsonIgnore] public ResizingAdorner ra { get => _ra; set => _ra = value; }
        [JsonIgnore] public int type_of_layer { get => _type_of_layer; set => _type_of_layer = value; }

        /// <summary>
        /// A _fontsizeFit of 0 means no fitted size, and fontsize then uses _size.
        /// </summary>
        private double _x, _y, _size = 20, _thickness = 1, _angle, _fontsizeFit;
        private int _width, _height, _id_bar, _photoFrameShape;
        private string _value, _fontfamily = "Segoe UI", _fontweight = "Normal", _fontstyle = "Normal", _color = "#FF000000";
        private string _image_file_name, _imagePath;
        private bool _underline, _photo_has_image, _is_photo_placeholder;
        private VerticalAlignment _valign;
        private HorizontalAlignment _halign;
        private byte[] _graphicImageData, _photoImageData;

        // A group (id 8) passes its move on to its members.
        public double position_x { get => _x; set { foreach (var m in cGroupElements) m.position_x += value - _x; Set(ref _x, value, nameof(position_x), nameof(position_xmm)); } }
        /// <summary>
        /// Both position setters take the delta value minus the old position before Set stores the
        /// new value. A group at x 10 with a member at 15, moved to 30, puts the member at 35. On
        /// an unchanged value members move by 0, which their own Set ignores.
        /// </summary>
        public double position_y { get => _y; set { foreach (var m in cGroupElements) m.position_y += value - _y; Set(ref _y, value, nameof(position_y), nameof(position_ymm)); } }
        /// <summary>
        /// Millimetre views round to two decimals after dividing by K; writes multiply by K and go
        /// through position_x and position_y, so groups still move their members.
        /// </summary>
        [JsonIgnore] public double position_xmm { get => Math.Round(_x / PreviewElement.K, 2); set => position_x = value * PreviewElement.K; }
        [JsonIgnore] public double position_ymm { get => Math.Round(_y / PreviewElement.K, 2); set => position_y = value * PreviewElement.K; }
        /// <summary>
        /// Width and height are kept at least 1 mm, so 0 or a negative value becomes 1; the derived
        /// canvas size is notified too.
        /// </summary>
        public int width { get => _width; set => Set(ref _width, Math.Max(1, value), nameof(width), nameof(view_width)); }
        public int height { get => _height; set => Set(ref _height, Math.Max(1, value), nameof(height), nameof(view_height)); }
        /// <summary>
        /// Canvas size in units; Corners and the auto-fit measure against these.
        /// </summary>
        [JsonIgnore] public double view_width => _width * PreviewElement.K;
        [JsonIgnore] public double view_height => _height * PreviewElement.K;
        /// <summary>
        /// fontsize is notified too, since it falls back to size when no fitted size is set.
        /// </summary>
        public double size { get => _size; set => Set(ref _size, value, nameof(size), nameof(fontsize)); }
        public double thickness { get => _thickness; set => Set(ref _thickness, value, nameof(thickness)); }
        /// <summary>
        /// Normalized to the range 0 up to below 360: -90 gives ((-90 % 360) + 360) % 360 = 270,
        /// and 450 gives 90.
        /// </summary>
        public double angle { get => _angle; set => Set(ref _angle, ((value % 360) + 360) % 360, nameof(angle)); }
        /// <summary>
        /// A new symbology always redraws the barcode, even during a resize drag, since force is
        /// true.
        /// </summary>
        public int id_bar { get => _id_bar; set { Set(ref _id_bar, value, nameof(id_bar)); RefreshBarcodeImage(true); } }
        public string value
        {
            get => _value;
            // The rendered barcode is dropped after every write, also an unchanged one, unless a
            // resize drag is in progress; value_dm_gs1 is notified as it shows the same text.
            set { Set(ref _value, value, nameof(value), nameof(value_dm_gs1)); RefreshBarcodeImage(false); }
        }

        /// <summary>
        /// GS1 DataMatrix text: the group separator (ASCII 29) that marking codes carry is shown as
        /// "&lt;GS&gt;" so it can be read and typed.
        /// </summary>
        [JsonIgnore] public string value_dm_gs1 { get => _value?.Replace("\u001d", "<GS>"); set => this.value = value?.Replace("<GS>", "\u001d"); }
        public string fontfamily { get => _fontfamily; set => Set(ref _fontfamily, value, nameof(fontfamily), nameof(font)); }
        /// <summary>
        /// A null or empty family name falls back to Segoe UI; a new FontFamily is built on each
        /// read.
        /// </summary>
        [JsonIgnore] public FontFamily font => new FontFamily(string.IsNullOrEmpty(_fontfamily) ? "Segoe UI" : _fontfamily);
        [JsonIgnore]
        public FontWeight fontweight
        {
            // The stored string goes through the invariant converter on each read; null reads as
            // Normal. The same holds for fontstyle below.
            get => (FontWeight)new FontWeightConverter().ConvertFromInvariantString(_fontweight ?? "Normal");
            set => Set(ref _fontweight, new FontWeightConverter().ConvertToInvariantString(value), nameof(fontweight));
        }
        [JsonIgnore]
        public FontStyle fontstyle
        {
            get => (FontStyle)new FontStyleConverter().ConvertFromInvariantString(_fontstyle ?? "Normal");
            set => Set(ref _fontstyle, new FontStyleConverter().ConvertToInvariantString(value), nameof(fontstyle));
        }
        [JsonIgnore]
        public TextDecorationCollection textdecoration
        {
            get => _underline ? TextDecorations.Underline : null;
            // Any non-empty collection counts as underline; only the underline flag is kept.
            set => Set(ref _underline, value != null && value.Count > 0, nameof(textdecoration));
        }
        /// <summary>
        /// These write the fields directly, so no notices are raised and the layout is not marked
        /// changed.
        /// </summary>
        public string font_weight { get => _fontweight; set => _fontweight = value; }
        public string font_style { get => _fontstyle; set => _fontstyle = value; }
        public bool underline { get => _underline; set => _underline = value; }
        public VerticalAlignment valign { get => _valign; set => Set(ref _valign, value, nameof(valign)); }
        public HorizontalAlignment halign { get => _halign; set => Set(ref _halign, value, nameof(halign), nameof(textalign)); }
        /// <summary>
        /// Stretch becomes Justify, and Left also covers every other alignment.
        /// </summary>
        [JsonIgnore]
        public TextAlignment textalign => _halign switch
        {
            HorizontalAlignment.Center => TextAlignment.Center,
            HorizontalAlignment.Right => TextAlignment.Right,
            HorizontalAlignment.Stretch => TextAlignment.Justify,
            _ => TextAlignment.Left
        };

        /// <summary>Colour as #AARRGGBB; the brush is built from it.</summary>
        public string ColorHex
        {
            get => _color;
            // Blank input is stored as opaque black; other text is stored as given and parsed only
            // when color is read.
            set => Set(ref _color, string.IsNullOrWhiteSpace(value) ? "#FF000000" : value, nameof(ColorHex), nameof(color));
        }
        [JsonIgnore]
        public SolidColorBrush color
        {
            // Text that ColorConverter cannot parse gives black instead of an exception; a new
            // brush is made on every read.
            get { try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(_color)); } catch { return Brushes.Black; } }
        }

        /// <summary>Font size used on the canvas: the element's size, or the fitted size with auto-fit.</summary>
        [JsonIgnore] public double fontsize => _fontsizeFit > 0 ? _fontsizeFit : Math.Max(1, _size);

        /// <summary>
        /// With auto-fit on, text elements take the largest font size (not above their own size)
        /// at which their text fits the element's box; otherwise their own size.
        /// </summary>
        public void ApplyAutoFitFontSize(bool autoFit)
        {
            // Stays 0 unless fitting runs, which tells fontsize to use the element's own size.
            double fitted = 0;
            // Only text, date and counter elements with non-empty text are fitted; every other
            // element, and every element when autoFit is false, goes back to no fitted size.
            if (autoFit && id is ID_TEXT or ID_DATE or ID_NUM && !string.IsNullOrEmpty(_value))
            {
                var typeface = new Typeface(font, fontstyle, fontweight, FontStretches.Normal);
                double s = Math.Max(1, _size);
                // Tries sizes from the element's size down in steps of 0.5 and stops at the first
                // that fits; if none above 1 fits, the loop ends once s is no longer above 1. Size
                // 12 whose text first fits at 9.5 checks 12, 11.5, 11, 10.5, 10 and 9.5, and
                // stores 9.5.
                for (; s > 1; s -= 0.5)
                {
                    // MaxTextWidth wraps the text at the box width, so the height test covers
                    // wrapped lines; the width test allows half a unit over the box.
                    var ft = new FormattedText(_value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        typeface, s, Brushes.Black, 1.0) { MaxTextWidth = Math.Max(1, view_width) };
                    if (ft.Height <= view_height && ft.WidthIncludingTrailingWhitespace <= view_width + 0.5) break;
                }
                fitted = s;
            }
            // The notice is raised only when the fitted size actually changes.
            if (fitted != _fontsizeFit)
            {
                _fontsizeFit = fitted;
                OnPropertyChanged(nameof(fontsize));
            }
        }

        // Images and photos.
        public string image_file_name { get => _image_file_name; set => Set(ref _image_file_name, value, nameof(image_file_name), nameof(image)); }
        /// <summary>
        /// Setting a path drops the cached picture so the next read of image loads again.
        /// </summary>
        public string _image_path { get => _imagePath; set { _imagePath = value; _image = null; OnPropertyChanged(nameof(image)); } }
        [JsonIgnore] public string image_path { get => _imagePath; set => _image_path = value; }
        /// <summary>
        /// Graphic bytes clear the cached picture; photo bytes, when present, still take precedence
        /// on the next read.
        /// </summary>
        public byte[] GraphicImageData { get => _graphicImageData; set { _graphicImageData = value; _image = null; OnPropertyChanged(nameof(image)); } }
        public byte[] PhotoImageData
        {
            get => _photoImageData;
            // photo_has_image follows the bytes directly: null or an empty array means no photo.
            set { _photoImageData = value; _photo_has_image = value != null && value.Length > 0; _image = null; OnPropertyChanged(nameof(image)); OnPropertyChanged(nameof(photo_has_image)); }
        }
        public bool is_photo_placeholder { get => _is_photo_placeholder; set => Set(ref _is_photo_placeholder, value, nameof(is_photo_placeholder)); }
        public bool photo_has_image { get => _photo_has_image; set => Set(ref _photo_has_image, value, nameof(photo_has_image)); }
        public int PhotoFrameShape { get => _photoFrameShape; set => Set(ref _photoFrameShape, value, nameof(PhotoFrameShape)); }

        /// <summary>
        /// The picture shown for an image element: the stored photo or graphic bytes first, then the
        /// file at the stored path; null when there is none.
        /// </summary>
        [JsonIgnore]
        public ImageSource image
        {
            get
            {
                if (_image != null) return _image;
                try
                {
                    // Photo bytes win over graphic bytes; the file is read only when neither is
                    // set and it exists. The result stays cached until a data or path setter
                    // clears it, and a load error is logged and leaves null, so the next read
                    // tries again.
                    byte[] data = _photoImageData ?? _graphicImageData;
                    if (data == null && !string.IsNullOrEmpty(_imagePath) && File.Exists(_imagePath))
                        data = File.ReadAllBytes(_imagePath);
                    if (data != null) using (var ms = new MemoryStream(data)) _image = GalneNo.WpfUtils.LoadImageFromStream(ms);
                }
                catch (Exception ex) { GalneNo.Log.Write(ex); }
                return _image;
            }
            set { _image = value; OnPropertyChanged(nameof(image)); }
        }

        // Barcodes.
        public static BarcodeFormat BarcodeFormatOf(int id_bar) => id_bar switch
        {
            1 => BarcodeFormat.QR_CODE,
            2 => BarcodeFormat.DATA_MATRIX,
            3 => BarcodeFormat.AZTEC,
            4 => BarcodeFormat.CODE_128,
            5 => BarcodeFormat.CODE_39,
            6 => BarcodeFormat.PDF_417,
            7 => BarcodeFormat.EAN_8,
            _ => BarcodeFormat.EAN_13
        };

        /// <summary>The rendered barcode of a barcode element; null for other elements or unencodable data.</summary>
        [JsonIgnore]
        public ImageSource barcode
        {
            get
            {
                // Rendered on first read and cached until RefreshBarcodeImage clears it. GS1 mode
                // follows the open layout's fnc1 flag and is off without a layout. Null for
                // non-barcode elements, an empty value or a failed render.
                if (_barcode == null && id == ID_BAR && !string.IsNullOrEmpty(_value))
                    _barcode = RenderBarcode(_value, BarcodeFormatOf(_id_bar), PreviewElement.pelem?.fnc1 == true);
                return _barcode;
            }
        }

        /// <summary>
        /// Drops the rendered barcode so it is drawn again from the value. While a resize handle is
        /// dragged the redraw waits until the drag ends (force).
        /// </summary>
        public void RefreshBarcodeImage(bool force)
        {
            // Other element types ignore this; during a resize drag only forced calls clear the
            // cache.
            if (id != ID_BAR || (MouseSizeChange && !force)) return;
            _barcode = null;
            OnPropertyChanged(nameof(barcode));
        }

        public static BitmapSource RenderBarcode(string text, BarcodeFormat format, bool gs1)
        {
            try
            {
                // Width and height 1 with no margin ask for the smallest output, so the matrix has
                // one cell per module with no quiet zone and the view scales the bitmap.
                var options = new EncodingOptions { Margin = 0, PureBarcode = true, Width = 1, Height = 1 };
                // Data Matrix and Code 128 get their own option types to carry the GS1 flag, and
                // Data Matrix is forced square.
                if (format == BarcodeFormat.DATA_MATRIX)
                    options = new ZXing.Datamatrix.DatamatrixEncodingOptions { Margin = 0, Width = 1, Height = 1, GS1Format = gs1, SymbolShape = ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE };
                else if (format == BarcodeFormat.CODE_128)
                    options = new ZXing.OneD.Code128EncodingOptions { Margin = 0, PureBarcode = true, Width = 1, Height = 1, GS1Format = gs1 };
                var matrix = new MultiFormatWriter().encode(text, format, options.Width, options.Height, options.Hints);
                // Linear formats keep only the first row, giving a one-pixel-high bitmap; the four
                // 2D formats keep every row.
                int w = matrix.Width, h = format is BarcodeFormat.QR_CODE or BarcodeFormat.DATA_MATRIX or BarcodeFormat.AZTEC or BarcodeFormat.PDF_417 ? matrix.Height : 1;
                // BlackWhite packs one bit per pixel with rows padded to whole bytes: w 21 gives
                // stride (21 + 7) / 8 = 3, with 3 unused bits.
                int stride = (w + 7) / 8;
                var pixels = new byte[stride * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (!matrix[x, y]) pixels[y * stride + x / 8] |= (byte)(0x80 >> (x % 8));
                var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.BlackWhite, null, pixels, stride);
                // Freezing makes the bitmap immutable so the cached copy can be shared.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception)
            {
                // Any encoder error, such as text the chosen format cannot hold, gives null and so
                // no image.
                return null;
            }
        }

        // Layers.
        [JsonIgnore] public int LayerZIndex => _bring_to_front ? int.MaxValue / 2 + layer_order : layer_order;

        /// <summary>
        /// Image elements read Photo when flagged as a placeholder. Only the TYPE_ names follow the
        /// interface language; the others are fixed text.
        /// </summary>
        [JsonIgnore] public string DefaultName => id switch
        {
            ID_TEXT => TYPE_TEXT,
            ID_BAR => TYPE_BAR,
            ID_DATE => TYPE_DATE,
            ID_IMG => _is_photo_placeholder ? "Photo" : TYPE_IMG,
            ID_RFID => "RFID",
            ID_LINE => "Line",
            ID_RECT => "Box",
            ID_NUM => "Counter",
            _ => "Group"
        };

        // Geometry: the element's box is rotated by angle around its top-left corner.
        private Point[] Corners()
        {
            // Corners are rotated about the box's own top-left corner at (0, 0), then shifted by
            // the position.
            var rt = new RotateTransform(_angle);
            // A line is as tall as its thickness, at least 1, not as its height.
            double w = view_width, h = id == ID_LINE ? Math.Max(1, _thickness) : view_height;
            return new[] { new Point(0, 0), new Point(w, 0), new Point(w, h), new Point(0, h) }
                .Select(p => { var q = rt.Transform(p); return new Point(q.X + _x, q.Y + _y); }).ToArray();
        }

        /// <summary>
        /// A 100 by 50 box at (x, y) with angle 90 has corners (x, y), (x, y + 100), (x - 50, y +
        /// 100) and (x - 50, y), so its leftmost point is (x - 50, y + 100), the first of the tied
        /// corners.
        /// </summary>
        public Point GetLeftmostPoint() => Corners().OrderBy(p => p.X).First();
        public Point GetRightmostPoint() => Corners().OrderByDescending(p => p.X).First();
        public Point GetTopmostPoint() => Corners().OrderBy(p => p.Y).First();
        public Point GetBottommostPoint() => Corners().OrderByDescending(p => p.Y).First();
        public Point GetCentermostPoint()
        {
            // The mean of the four corners, which is the box's centre under any rotation.
            var c = Corners();
            return new Point(c.Average(p => p.X), c.Average(p => p.Y));
        }

        /// <summary>The element's sides and centre lines, keyed by name, for snapping guides.</summary>
        [JsonIgnore]
        public Dictionary<string, Point> GetAllSides => new Dictionary<string, Point>
        {
            ["left"] = GetLeftmostPoint(),
            ["right"] = GetRightmostPoint(),
            ["top"] = GetTopmostPoint(),
            ["bottom"] = GetBottommostPoint(),
            ["center"] = GetCentermostPoint()
        };

        /// <summary>A detached copy (no visual, no adorner), also of the group's members.</summary>
        public PrintElement DeepCopy()
        {
#pragma warning disable SYSLIB0011
            // Round-trips through BinaryFormatter, so every serializable field is copied, group
            // members recursively. The visual, adorner, layer type, cached pictures and event
            // subscribers come back empty, field initializers do not rerun, and GUID and name are
            // copied unchanged.
            var bf = new BinaryFormatter();
            using var ms = new MemoryStream();
            bf.Serialize(ms, this);
            // The stream is rewound so the object just written is read back from its start.
            ms.Position = 0;
            return (PrintElement)bf.Deserialize(ms);
#pragma warning restore SYSLIB0011
        }
    }
}
