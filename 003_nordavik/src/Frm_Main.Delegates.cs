/*
 * Declares the delegate types Frm_Main uses for its callbacks, and a static ble_transceiver that
 * is built with the form's set_message_label method.
 */
using System.Data.SQLite;
using System.Windows.Forms;

namespace nordavik
{
    public partial class Frm_Main : System.Windows.Forms.Form
    {
        public delegate void CallbackAtInterface(string data, int status);
        public delegate void CallbackSensorInterface(int sensors_connected, int accessoires_connected);
        public delegate void CallbackLoggerInterface(string data, System.Windows.Forms.RichTextBox logwindow, System.Windows.Forms.Button sender, bool done);

        /// <summary>
        /// Because this field is static, it is created once, when Frm_Main is first used, and every
        /// form instance shares it.
        /// </summary>
        static ANT_Protocol.ble_transceiver rx_thread = new ANT_Protocol.ble_transceiver(set_message_label);

        public delegate void CallbackNetworktest(string data);

        public delegate void CallbackProductiontest(production_test.production_test.callback_data data);

    }
}
