/*
 * Builds a list of templates from the presave folder beside the executable, pairing each .upt file
 * with a JPEG or PNG preview of the same name, and lets the user pick one. Picking an entry raises
 * OnTemplate with its .upt path and then closes the window. The two fixed buttons do the same with
 * temp1.upt and temp2.upt. The folder is listed once, in the constructor, after
 * InitializeComponent has created TvBox.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GalneNo
{
    public partial class WTemplateBind : Window
    {
        /// <summary>
        /// Holds MovieData entries. An ArrayList raises no collection-change notifications, so the
        /// constructor refreshes TvBox after filling it.
        /// </summary>
        public ArrayList templates { get; set; } = new ArrayList();
        private static readonly string TemplatesPath = Path.Combine(AppContext.BaseDirectory, "presave");
        /// <summary>
        /// A source and text pair whose setters raise no PropertyChanged, so listeners hear only of
        /// explicit OnPropertyChanged calls.
        /// </summary>
        public class template : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
            }
            public string source { get; set; }
            public string text { get; set; }
        }
        /// <summary>
        /// One list entry: Title is the template name, ImageData the preview and UPT the full .upt
        /// path. Only the ImageData setter raises PropertyChanged; the other setters change their
        /// values silently.
        /// </summary>
        public class MovieData : System.ComponentModel.INotifyPropertyChanged
        {
            private string _Title;
            private BitmapImage _imageData;
            private string _UPT;
            private double _marginTop;
            private double _marginLeft;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
            }
            public string Title
            {
                get
                {

                    return this._Title;
                }

                set
                {
                    this._Title = value;
                }

            }
            public BitmapImage ImageData
            {
                get
                {
                    return this._imageData;
                }
                set
                {
                    this._imageData = value;
                    OnPropertyChanged("ImageData");
                }
            }
            public string UPT
            {
                get
                {
                    return this._UPT;
                }
                set
                {
                    this._UPT = value;
                }
            }
            public double marginTop
            {
                get
                {
                    return this._marginTop;
                }
                set
                {
                    this._marginTop = value;
                }
            }
            public double marginLeft
            {
                get
                {
                    return this._marginLeft;
                }
                set
                {
                    this._marginLeft = value;
                }
            }

            /// <summary>
            /// Read-only and computed on each read, so marginLeft 10 and marginTop 5 give
            /// Thickness(10, 5, 0, 0). It raises no notification of its own, so a change to either
            /// part reaches a binding only when the binding reads the value again.
            /// </summary>
            public Thickness margin
            {
                get
                {
                    return new Thickness(this.marginLeft, this.marginTop, 0, 0);
                }
            }
        }

        public WTemplateBind()
        {
            InitializeComponent();
            // Without the folder, the list stays empty.
            if (!Directory.Exists(TemplatesPath))
                return;

            // Templates are sorted by name without extension, ignoring case in the current
            // culture, so List.upt and apple.upt come out as apple, then List.
            var templateFiles = Directory.GetFiles(TemplatesPath, "*.upt")
                .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase);
            // Key is the name without extension, compared ignoring case, so "Label.PNG" matches
            // "label.upt". Of two previews with the same name, such as a.png and a.jpg, the
            // first one listed is used.
            var previewFiles = Directory.GetFiles(TemplatesPath)
                .Where(IsPreviewFile)
                .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var template in templateFiles)
            {
                var name = Path.GetFileNameWithoutExtension(template);
                // A template without a preview is left out: with temp1.upt, temp1.png and
                // temp2.upt in the folder, only temp1 is added.
                if (!previewFiles.TryGetValue(name, out var preview))
                    continue;

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the image file is not held open
                // afterwards. Freeze makes the bitmap immutable so it can be used from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(preview, UriKind.Absolute);
                image.EndInit();
                image.Freeze();

                templates.Add(new MovieData
                {
                    Title = name,
                    ImageData = image,
                    UPT = template
                });
            }

            // Makes TvBox rebuild its item view from the list that was just filled.
            TvBox.Items.Refresh();
        }

        /// <summary>
        /// Picks previews by extension alone, ignoring case: .jpg, .jpeg and .png count, so a.JPG
        /// is accepted while a.gif is not.
        /// </summary>
        private static bool IsPreviewFile(string path)
        {
            var extension = Path.GetExtension(path);
            return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".png", StringComparison.OrdinalIgnoreCase);
        }
        public delegate void Ontemplate(string tfilename);
        public event Ontemplate OnTemplate;
        String ftemp1 = AppDomain.CurrentDomain.BaseDirectory + "\\presave\\temp1.upt";
        String ftemp2 = AppDomain.CurrentDomain.BaseDirectory + "\\presave\\temp2.upt";

        private void T1_Click(object sender, RoutedEventArgs e)
        {
            if(OnTemplate!=null)
                OnTemplate(this.ftemp1);
            this.Close();
        }

        private void T2_Click(object sender, RoutedEventArgs e)
        {
            if(OnTemplate != null)
                OnTemplate(this.ftemp2);
            this.Close();
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Select(object sender, SelectionChangedEventArgs e)
        {
            string uptname = "";

            try
            {
                // If nothing is selected or the item is not a MovieData, the as cast gives null
                // and reading UPT throws. The catch then shows the localized error text and
                // returns without raising OnTemplate or closing.
                uptname = (((ListView)sender).SelectedItem as MovieData).UPT;
            }
            catch (Exception)
            {
                MessageBox.Show(Application.Current.Resources["msgb_errtemplate1"] as string);
                return;
            }

            if (OnTemplate != null)
                OnTemplate(uptname);
            this.Close();
            return;
        }

    }


}
