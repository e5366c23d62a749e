/*
 * A window that shows a JSON text and lets the user start or stop the HTTP server through the
 * onStart and onStop events. Both events carry the socket value from
 * c_reader.PreviewElement.pelem, and the window closes itself after either one. The constructor
 * sets which buttons are enabled, reading HttpServer.runServer once; it does not update them if
 * the server state changes later.
 */
#pragma warning disable IDE1006

using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace GalneNo
{
    public partial class Wserver : Window, INotifyPropertyChanged
    {
        public const string NULL = null;
        #region Properties
        /// <summary>
        /// Points to the Documents folder under the path in the PUBLIC environment variable.
        /// </summary>
        public static string dir = Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Documents");

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        /// <summary>
        /// Indents valid JSON; if parsing throws, the text is shown exactly as it was given.
        /// </summary>
        private string FormatJson(string json)
        {
            try
            {
                return Newtonsoft.Json.Linq.JToken.Parse(json).ToString(Newtonsoft.Json.Formatting.Indented);
            }
            catch
            {
                return json;
            }
        }

        /// <summary>
        /// Any non-null value for en disables Start, whatever state the server is in.
        /// </summary>
        public Wserver(string json, bool? en = null)
        {
            InitializeComponent();
            StopButton.IsEnabled = HttpServer.runServer;
            if (en == null) StartButton.IsEnabled = !HttpServer.runServer;
            else StartButton.IsEnabled = false;
            tb_json.Text = FormatJson(json);
        }

        public delegate void ServerUrlEvent(string url);
        public event ServerUrlEvent onStart;
        public event ServerUrlEvent onStop;

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // The socket value is read when the button is clicked, not when the window is built.
            if (onStart != null) onStart(c_reader.PreviewElement.pelem.socket);
            Close();
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (onStop != null) onStop(c_reader.PreviewElement.pelem.socket);
            Close();
        }

        private void cmb_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
        }
    }
}
#pragma warning restore IDE1006
