using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using nordavik.general;
using nordavik.print;
using System.Linq;
using nordavik.modem;
using static nordavik.modem.at_interface;
using nordavik.ANT_Protocol;
using static nordavik.ANT_Protocol.commands;
using System.Diagnostics;
using System.Reflection;
using nordavik.production_test;
using nordavik.gui;
using static nordavik.bluetooth.ble_uart;
using static nordavik.ANT_Protocol.Mosaic;
using static nordavik.bluetooth.ble_signal;
using static nordavik.firmware.update;
using nordavik.ANT_Protocol.Mosaic_stream_level1;
using static nordavik.ANT_Protocol.Mosaic_stream_level1.Constants;

namespace nordavik
{
    public partial class Frm_Main : Form
    {
        /// <summary>
        /// Single form instance used by the static callbacks such as set_message_label. It is only
        /// assigned when the constructor runs with init true, so the static paths need that form to
        /// exist first.
        /// </summary>
        static volatile Frm_Main It;

        private System.ComponentModel.IContainer components;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel status_label;
        private TabControl tbDataLog;
        private TabPage tpDashboard;
        private TabPage tpModemInfo;
        private TabPage tpLoggerSettings;
        private TabPage tpProduction;
        private TabPage tpStickers;
        private TabPage tpAbout;
        private Label lbl_serialnumber_1;
        private GroupBox gbModemSettings;
        private ComboBox cb_art_name_productiontest;
        private ComboBox cb_art_number_productiontest;
        private Label label8;
        private Label label7;
        private Label label4;
        private ComboBox cb_ntp_server_productiontest;
        private Label label15;
        private TextBox tb_serialnumber_productiontest;
        private ComboBox cb_mqtt_port_productiontest;
        private ComboBox cb_mqtt_address_productiontest;
        private ComboBox cb_apn_address_productiontest;
        private Label label11;
        private Label label12;
        private Label label13;
        private ToolStripStatusLabel user_login;
        private ToolStripStatusLabel rxdata_label;
        private TabPage tpSettings;
        private PictureBox pictureBox1;
        private TextBox tb_about;
        private Label label10;
        private Label label9;
        private Label label6;
        private Button btReadPower;
        private Button btReadBaro;
        private ComboBox cbPowerCOM;
        private ComboBox cbBaroCOM;
        private TextBox txtBaroValue;
        private Button bt_print_stickers;
        private ComboBox cbPrinterSelect;
        private Label label1;
        private Label label16;
        private Label label17;
        private Label label18;
        private Label label19;
        private Button bt_preview_stickers;
        private TextBox tb_stickers_qrtext;
        private TextBox tb_stickers_comment;
        private ComboBox cb_stickers_artname;
        private ComboBox cb_stickers_artnumber;
        private TextBox tb_stickers_serialnumber;
        private Label label20;
        private PictureBox pbx_sticker_preview;
        private Button bt_goto_local;
        private Button bt_check_stickers;
        private Label lbl_serialnumber_2;
        private Label lbl_temperature;
        private PictureBox pictureBox2;
        private ToggleButton tgb_extended_timeouts;
        private Label label21;
        private ToggleButton tgb_retransmit_onerror;
        private Label label2;
        private TextBox tb_NTP_address;
        private Label label31;
        private ToggleButton tgb_NTP;
        private Label label25;
        private ToggleButton tgb_FTP_header;
        private Label lbl_clock_usage;
        private Label label23;
        private ToggleButton tgb_clock_usage;
        private GroupBox groupBox1;
        private Label label22;
        private GroupBox groupBox2;
        private Label label24;
        private ComboBox cb_Timezone;
        private GroupBox groupBox3;
        private Label label29;
        private ToggleButton tgb_startup_test;
        private Label label27;
        private ToggleButton tgb_pressure_compensation;
        private Label label5;
        private ToggleButton tgb_sensorpower;
        private Label label28;
        private ComboBox cb_sensor_voltage;
        private Label label26;
        private NumericUpDown nud_sensor_warmup_time;
        private Label label3;
        private ComboBox cb_data_send_mode;
        private Label label30;
        private PictureBox pictureBox4;
        private Label lbl_battery_capacity;
        private Label lbl_VSupply;
        private PictureBox pictureBox3;
        private Label lbl_external_voltage;
        private Label lbl_memory_left;
        private Label lbl_memory_size;
        private PictureBox pictureBox5;
        private Label label34;
        private Label label33;
        private Label label32;
        private NumericUpDown nud_NTP_port;
        private ComboBox cb_server_address;
        private ComboBox cb_apn_password;
        private ComboBox cb_apn_username;
        private ComboBox cb_apn_address;
        private Label label36;
        private TextBox tb_user_password;
        private Label label35;
        private Label label37;
        private NumericUpDown nud_server_port;
        private Button bt_start_productiontest;
        private GroupBox gb_productiontest_results;
        private ListView lv_productiontest_results;
        private ColumnHeader cMessage;
        private ColumnHeader cResult;
        private Button bt_reset_modem;
        private ListView lv_modem_info;
        private ColumnHeader setting_name;
        private ColumnHeader setting_value;
        private ComboBox cb_qr_page_productiontest;
        private Label lbl_qr_page_productiontest;
        private Button bt_write_modem_settings;
        private Button bt_read_modem_settings;
        private TabPage tpNetworkSettings;
        private Button bt_read_sensors;
        private TextBox tb_sensor_reading;
        private Button bt_stop_engine;
        private Button bt_start_engine;
        private Button bt_update_weltalor;
        private Label lbl_modem_status_2;
        private Label lbl_modem_status_1;
        private Label lbl_modem_status;
        private PictureBox pb_modem_status;
        private Label label14;
        private DateTimePicker dtp_logger_starttime;
        private Button bt_write_sensor_settings;
        private Button bt_read_sensor_settings;
        private Label label40;
        private NumericUpDown nud_send_delay;
        private Label label41;
        private Label label39;
        private ComboBox cb_send_interval;
        private Label label38;
        private ComboBox cb_logger_interval;
        private Button bt_firmware_update;
        private Button button1;
        private NumericUpDown num_xdimension;
        private Label label42;
        private TabPage tpAtCommands;
        private ListView lv_AT_command_result;
        private Button bt_radio_switch_on;
        private Button bt_radio_switch_off;
        private TextBox tbRawATcommand;
        private Button bt_send_AT_command;
        private ComboBox cb_default_atcommands;
        private Button button4;
        private Button bt_clear_AT_command_result;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private Label label43;
        private Label label44;
        private Label lbl_sensor_connections;
        private TabPage tpModemCommands;
        private Button bt_modem_command_clear;
        private ComboBox cbRawModemCommand;
        private TextBox tbRawModemCommand;
        private Button bt_modem_command;
        private ListView lv_modem_command_result;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ComboBox cb_productiontest_preconfig;
        private Label label45;
        private TabPage tpModemLog;
        private Button bt_clear_modem_log;
        private Button bt_read_modem_log;
        private RichTextBox tbModemLog;
        private Button bt_set_time;
        private GroupBox groupBox4;
        private Button bt_set_CATM1;
        private Button bt_set_NBIOT;
        private Button bt_set_2G;
        private ListView lv_network_test_result;
        private ColumnHeader message;
        private Button bt_test_network;
        private TabPage tpDataLog;
        private Label label46;
        private Label label47;
        private RichTextBox tb_data_log;
        private Button bt_read_data_log;
        private Button bt_open_qrpage;
        private Label lbl_memory_counters;
        private Label lbl_modem_time;
        private PictureBox pb_modem_time;
        private Button bt_save_modem_log;
        private Button bt_save_data_log;
        private Label lbl_debug;

        /// <summary>
        /// Passing false builds an object without controls and leaves It untouched. Only the
        /// instance created with init true can be reached by the static methods.
        /// </summary>
        public Frm_Main(bool init=true)
        {
            if (init)
            {
                InitializeComponent();

                It = this;
            }
        }

        //------------------------------------------------------------------------------
        // Main application load
        //------------------------------------------------------------------------------
        private async void Frm_Main_Load(object sender, EventArgs e)
        {
            new app_logger("application", true).info("Application started");

            set_status_label(false, "");

            /* ensure Env.SpecialFolder.LocalApplicationData\Royal_Quametec\DorviVia\modems directory exists */
            new helper().LocalApplicationData_directory_exist("Royal_Quametec", true);
            new helper().LocalApplicationData_directory_exist("Royal_Quametec\\DorviVia\\Logfiles", true);
            new helper().LocalApplicationData_directory_exist("Royal_Quametec\\DorviVia\\modems", true);

            /* initialize controls */
            this.tbDataLog.ItemSize = new Size(this.tbDataLog.Height / this.tbDataLog.TabCount - 1, this.tbDataLog.ItemSize.Height);

            //
            // Setting up tagname and application version information
            // 
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string appVersion = version.FileVersion;

            lbl_debug.Visible = false;

            It.Text = version.CompanyName + " - " + version.ProductName + "    (" + appVersion + ")";
            It.tb_about.Text =  "Prime PRO servicetool" + Environment.NewLine 
                                + "Version: " + appVersion + Environment.NewLine + Environment.NewLine 
                                + "(C) Royal Quametec 2025";

            /* draw the proper combo boxes of the COM ports */
            draw_item_event(this.cbBaroCOM, null);
            draw_item_event(this.cbPowerCOM, null);

            /* draw the default reference barometer pressure value */
            this.txtBaroValue.Text = new nordavik.production_test.reference_baro().getValueString();

            /* Retrieving the printers installed in the computer to the combobox */
            this.cbPrinterSelect.Items.Add("None");
            // "None" stays at index 0 ahead of the installed printers, so there is always a choice
            // that matches no printer.
            this.cbPrinterSelect.Items.AddRange((new printer()).getPrinters().Cast<Object>().ToArray());
            // Setting Text rather than SelectedIndex restores the saved printer by name. If that
            // printer is no longer installed, the name is shown without matching any item.
            this.cbPrinterSelect.Text = Properties.Settings.Default.SelectedPrinterName;

            /* loading production test stickers settings */
            this.num_xdimension.Value = Properties.Settings.Default.QR_XDimension;
            this.tb_stickers_serialnumber.Text = Properties.Settings.Default.stickers_serialnumber;
            this.cb_stickers_artnumber.Text = Properties.Settings.Default.stickers_artnumber;
            this.cb_stickers_artname.Text = Properties.Settings.Default.stickers_artname;
            this.tb_stickers_comment.Text = Properties.Settings.Default.stickers_comment;
            this.tb_stickers_qrtext.Text = Properties.Settings.Default.stickers_qrtext;

            /* draw production test sensors */
            sensor_interface_callback(Properties.Settings.Default.productiontest_sensortest, Properties.Settings.Default.productiontest_optiontest);

            /* draw device specific stuff */
            this.cb_art_number_productiontest.Text = Properties.Settings.Default.art_number_productiontest;
            this.cb_art_name_productiontest.Text = Properties.Settings.Default.art_name_productiontest;
            this.tb_serialnumber_productiontest.Text = Properties.Settings.Default.serialnumber_productiontest;
            this.cb_apn_address_productiontest.Text = Properties.Settings.Default.apn_address_productiontest;
            this.cb_mqtt_address_productiontest.Text = Properties.Settings.Default.mqtt_address_productiontest;
            this.cb_mqtt_port_productiontest.Text = Properties.Settings.Default.mqtt_port_productiontest;
            this.cb_ntp_server_productiontest.Text = Properties.Settings.Default.ntp_server_productiontest;
            this.cb_qr_page_productiontest.Text = Properties.Settings.Default.qr_page_productiontest;

            /* scans through the settings directory and loads the default settings */
            string[] files = new helper().get_files(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) 
                + "\\Royal_Quametec\\DorviVia\\settings", "*.xml", true);

            // The empty first item lets a saved index of 0 mean no preconfiguration. The settings
            // files therefore start at index 1.
            this.cb_productiontest_preconfig.Items.Add("");

            /* select the stored preconfiguration */
            if (files != null && files.Length > 0)
            {
                this.cb_productiontest_preconfig.Items.AddRange(files);
                // Assumes the stored index is still within range. If settings files were removed
                // since the index was saved, assigning an out-of-range index throws.
                this.cb_productiontest_preconfig.SelectedIndex = Properties.Settings.Default.productiontest_preconfig_index;
            }

            /* add default AT commands */
            foreach (default_item item in default_list)
            {
                this.cb_default_atcommands.Items.Add(item.name);
            }

            /* restore shown tab */
            this.tbDataLog.SelectedIndex = Properties.Settings.Default.active_tab;
            // Subscribed after the saved tab is restored, so restoring it does not raise
            // selected_index_changed.
            this.tbDataLog.SelectedIndexChanged += new EventHandler(this.selected_index_changed);

            //
            // store the time zone infos in a possible array
            //
            string last_time_zone_info = "";
            // Starts at 24 hours, a value no real zone offset reaches, so the first zone never
            // matches the previous offset.
            TimeSpan last_time_span = new TimeSpan(24, 0, 0);

            foreach (TimeZoneInfo time_zone_info in TimeZoneInfo.GetSystemTimeZones())
            {
                // Consecutive zones that share a BaseUtcOffset are merged into one entry. An entry
                // is flushed and a new one started only when the offset changes. This relies on
                // GetSystemTimeZones returning zones sorted by offset.
                if (time_zone_info.BaseUtcOffset != last_time_span && last_time_zone_info.Length > 0)
                {
                    this.cb_Timezone.Items.Add(last_time_zone_info);
                    last_time_zone_info = time_zone_info.BaseUtcOffset.ToString();
                }
                else if (last_time_zone_info.Length == 0)
                {
                    last_time_zone_info = time_zone_info.BaseUtcOffset.ToString();
                }

                last_time_zone_info += " " + time_zone_info.StandardName;

                // Caps the combobox text at 45 characters plus "...", so a row never exceeds 48
                // characters. A long group such as "01:00:00 W. Europe Standard Time Central
                // Europe..." is cut at 45 and marked.
                if (last_time_zone_info.Length > 45)
                {
                    last_time_zone_info = last_time_zone_info.Substring(0, 45) + "...";
                }

                // Remembered after truncation so the next zone is compared against the offset of
                // the group that is still open.
                last_time_span = time_zone_info.BaseUtcOffset;
            }

            // The loop only flushes a group when the offset changes, so the last group has to be
            // added here.
            if (last_time_zone_info.Length > 0)
            {
                this.cb_Timezone.Items.Add(last_time_zone_info);
            }

            /* load settings */
            new settings();

            // Tabs are removed from the TabControl rather than only hidden. Code that looks these
            // pages up by name in TabPages will not find them after this.
            hide_tab("tpProduction");
            hide_tab("tpStickers");
            hide_tab("tpSettings");
            hide_tab("tpAtCommands");

            /* try to connect to a ble device if existing */
            try
            {
                // Only reconnects when both a stored name and a nonzero address exist. Zero is
                // treated as no saved device.
                if (Properties.Settings.Default.ble_device_name.Length > 0 && Properties.Settings.Default.ble_device_address > 0)
                {
                    bluetooth.ble_uart test_connect = new bluetooth.ble_uart(null);
                    test_connect.add_device(Properties.Settings.Default.ble_device_name, Properties.Settings.Default.ble_device_address);

                    // Tries a single connection at index 0, the one device just added. On failure
                    // the status stays logged out and nothing is queued.
                    if (await test_connect.connect_device(0) == true)
                    {
                        /* set the user login status with the proper device name */
                        set_status_label(true, Properties.Settings.Default.ble_device_name);

                        /* Pre-load BLE modem */
                        rx_thread.add_commands(new T400().get_modem_info_commandset());
                    }
                }
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("Frm_Main.cs", ex);
            }
        }

        void hide_tab(string name)
        {
            // Remove must come after this lookup. Once a page is gone, TabPages[name] returns
            // null.
            this.tbDataLog.TabPages[name].Hide();
            this.tbDataLog.TabPages.Remove(this.tbDataLog.TabPages[name]);
        }

        

        //------------------------------------------------------------------------------
        // Unloading the application
        //------------------------------------------------------------------------------
        private void Frm_Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            new app_logger("application", true).info("Application closed");       
        }

        //------------------------------------------------------------------------------
        // Writing a text to the message label
        //------------------------------------------------------------------------------
        public static void set_message_label(bool status, byte[] message)
        {
            // Bytes are decoded with the system ANSI code page, not UTF-8.
            string msg = "RX: " + Encoding.Default.GetString(message);
            // CR and LF are shown as visible markers so one reply fits on the single-line status
            // label.
            msg = msg.Replace("\r", "<cr>").Replace("\n", "<lf>");

            // Keeps at most 75 characters, counting the "RX: " prefix, so a long reply is cut for
            // display only. The full byte array still goes to process_rx.
            if(msg.Length>75)
            {
                msg = msg.Substring(0, 75);
            }

            /* invoke if not the same thread as original */
            if (It.InvokeRequired)
            {
                It.BeginInvoke((MethodInvoker)delegate {

                    // A false status means the link was lost, so the label is reset to logged out
                    // even if the message is empty.
                    if (status == false)
                    {
                        It.set_status_label(false, "");
                    }

                    // An empty message skips both the label update and process_rx. This lets the
                    // method report only a status change.
                    if (message.Count() > 0)
                    {
                        It.rxdata_label.Text = msg;
                        process_rx(message);
                    }
                });
            }

            /* else the same thread as original */
            else
            {
                if (status == false)
                {
                    It.set_status_label(false, "");
                }

                if (message.Count() > 0)
                {
                    It.rxdata_label.Text = msg;
                    process_rx(message);
                }
            }            
        }       
    }
}
