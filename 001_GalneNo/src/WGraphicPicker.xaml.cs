using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using GalneNo.Utilites;
using Microsoft.Win32;

namespace GalneNo
{
    /// <summary>
    /// Picks a picture from the graphics library (PNG files in the user's Graphics folder). A file
    /// chosen with "upload" (PNG, JPG, BMP or SVG) is turned into PNG by GraphicImages and added to
    /// the library. Upload mode opens the file dialog at once.
    /// </summary>
    public partial class WGraphicPicker : Window
    {
        public static readonly string LibraryPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZaltaFen", "UnionLabel", "Graphics");

        private readonly bool upload;

        public byte[] SelectedPng { get; private set; }
        public string SelectedName { get; private set; }

        public record Item(string Name, string Path, BitmapSource Thumbnail);

        public WGraphicPicker(bool upload)
        {
            InitializeComponent();
            this.upload = upload;
            LoadLibrary(null);
        }

        private void LoadLibrary(string select)
        {
            Directory.CreateDirectory(LibraryPath);
            var items = Directory.GetFiles(LibraryPath, "*.png").OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
                .Select(f =>
                {
                    try { return new Item(Path.GetFileNameWithoutExtension(f), f, GraphicImages.DecodePng(File.ReadAllBytes(f), 96)); }
                    catch (Exception ex) { Log.Write(ex); return null; }
                })
                .Where(i => i != null).ToList();
            Items.ItemsSource = items;
            Items.SelectedItem = items.FirstOrDefault(i => i.Path == select);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (upload) Upload_Click(sender, e);
        }

        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Изображения (*.png;*.jpg;*.jpeg;*.bmp;*.svg)|*.png;*.jpg;*.jpeg;*.bmp;*.svg" };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                byte[] png = GraphicImages.LoadPng(dialog.FileName);
                string name = Path.GetFileNameWithoutExtension(dialog.FileName);
                string target = Path.Combine(LibraryPath, name + ".png");
                for (int i = 2; File.Exists(target); i++) target = Path.Combine(LibraryPath, $"{name} {i}.png");
                File.WriteAllBytes(target, png);
                LoadLibrary(target);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show(this, ex.Message, Title);
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (Items.SelectedItem is not Item item) return;
            SelectedPng = File.ReadAllBytes(item.Path);
            SelectedName = item.Name;
            DialogResult = true;
        }
    }
}
