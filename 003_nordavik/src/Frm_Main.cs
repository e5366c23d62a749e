/*
 * This is the main window of a service tool for BLE-connected devices. On load it restores saved
 * control values from application settings. It fills the COM port, printer, preconfiguration, AT
 * command and time zone lists, removes several tabs, and tries to reconnect the last saved device.
 * The static It field holds the shown form, so static callbacks running on other threads can reach
 * its controls; they move their work onto the UI thread with BeginInvoke. Received bytes enter
 * through set_message_label, which shows a short preview and passes them to process_rx. process_rx
 * parses them into a command, hands it to the waits of running jobs, and updates the dashboard
 * labels from its hex fields. Clicking the status label starts a scan whose finds fill a context
 * menu; picking an entry connects the device, saves it and queues the modem info commands.
 */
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
using System.Diagnostics;
using System.Reflection;
using nordavik.production_test;
using nordavik.gui;
using ServiceTool.GUI_interactions;
using static nordavik.bluetooth.ble_uart;

namespace nordavik
{
    public partial class Frm_Main : Form
    {
        /// <summary>
        /// The form that is shown, set by the constructor only when init is true. Static members
        /// such as set_message_label, process_rx and new_device_callback reach the controls through
        /// it. It is volatile because those members run on scanning and receiving threads.
        /// </summary>
        internal static volatile Frm_Main It;

        private System.ComponentModel.IContainer components;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel status_label;
        /// <summary>
        /// The main tab control holding every page, despite its name. Its selected index is
        /// restored from the active_tab setting on load, and draw_item_event paints its tabs when
        /// it is the sender.
        /// </summary>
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
        /// <summary>
        /// Shows the last received frame, with CR and LF made visible, cut to 75 characters by
        /// set_message_label.
        /// </summary>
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
        /// With init false no controls are created and It keeps pointing at the form already shown;
        /// set_serial_productiontest relies on this by writing through It rather than this.
        /// </summary>
        public Frm_Main(bool init=true)
        {
            if (init)
            {
                InitializeComponent();

                // It is assigned only after InitializeComponent, so code reaching controls through
                // It finds them created.
                It = this;
            }
        }

        //------------------------------------------------------------------------------
        // Main application load
        //------------------------------------------------------------------------------
        private async void Frm_Main_Load(object sender, EventArgs e)
        {
            new app_logger("application", true).info("Application started");

            // Starts in the disconnected look: "Not Connected" in red, until a device connects
            // below or through the device menu.
            set_status_label(false, "");

            /* ensure Env.SpecialFolder.LocalApplicationData\Royal_Quametec\DorviVia\modems directory exists */
            new helper().LocalApplicationData_directory_exist("Royal_Quametec", true);
            new helper().LocalApplicationData_directory_exist("Royal_Quametec\\DorviVia\\Logfiles", true);
            // The settings directory read further down is not created here; a missing directory is
            // covered by the null and empty check on the files list.
            new helper().LocalApplicationData_directory_exist("Royal_Quametec\\DorviVia\\modems", true);

            /* initialize controls */
            this.tbDataLog.ItemSize = new Size(this.tbDataLog.Height / this.tbDataLog.TabCount - 1, this.tbDataLog.ItemSize.Height);

            //
            // Setting up tagname and application version information
            // 
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // Taken from the file version resource of the running assembly; the window title and
            // the About text both show it.
            string appVersion = version.FileVersion;

            lbl_debug.Visible = false;

            // Window title as "company - product    (version)", all from the same version
            // resource.
            It.Text = version.CompanyName + " - " + version.ProductName + "    (" + appVersion + ")";
            It.tb_about.Text =  "Prime PRO servicetool" + Environment.NewLine 
                                + "Version: " + appVersion + Environment.NewLine + Environment.NewLine 
                                + "(C) Royal Quametec 2025";

            /* draw the proper combo boxes of the COM ports */
            draw_item_event(this.cbBaroCOM, null);
            // Called directly with a null event argument: for a ComboBox sender draw_item_event
            // ignores e. It refills the box with "none" plus the serial ports present now, then
            // selects the port saved under the box's control name.
            draw_item_event(this.cbPowerCOM, null);

            /* draw the default reference barometer pressure value */
            this.txtBaroValue.Text = new nordavik.production_test.reference_baro().getValueString();

            /* Retrieving the printers installed in the computer to the combobox */
            this.cbPrinterSelect.Items.Add("None");
            // "None" always comes first, followed by the installed printers; Cast<Object> is
            // needed because AddRange takes an object array.
            this.cbPrinterSelect.Items.AddRange((new printer()).getPrinters().Cast<Object>().ToArray());
            // Restores the printer chosen in an earlier session by name.
            this.cbPrinterSelect.Text = Properties.Settings.Default.SelectedPrinterName;

            /* loading production test stickers settings */
            this.num_xdimension.Value = Properties.Settings.Default.QR_XDimension;
            // Sticker fields are restored as they were last saved.
            this.tb_stickers_serialnumber.Text = Properties.Settings.Default.stickers_serialnumber;
            this.cb_stickers_artnumber.Text = Properties.Settings.Default.stickers_artnumber;
            this.cb_stickers_artname.Text = Properties.Settings.Default.stickers_artname;
            this.tb_stickers_comment.Text = Properties.Settings.Default.stickers_comment;
            this.tb_stickers_qrtext.Text = Properties.Settings.Default.stickers_qrtext;

            /* draw production test sensors */
            sensor_interface_callback(Properties.Settings.Default.productiontest_sensortest, Properties.Settings.Default.productiontest_optiontest);

            /* draw device specific stuff */
            this.cb_art_number_productiontest.Text = Properties.Settings.Default.art_number_productiontest;
            // Production test fields are restored the same way, each from its own setting.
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

            // The empty first entry means "no preconfiguration", so files start at index 1. A
            // stored index of 2 therefore picks the second file found, and a stored 0 picks
            // nothing.
            this.cb_productiontest_preconfig.Items.Add("");

            /* select the stored preconfiguration */
            if (files != null && files.Length > 0)
            {
                // Added only when at least one file exists; with a null or empty result the box
                // keeps just the empty entry and the stored index is not applied.
                this.cb_productiontest_preconfig.Items.AddRange(files);
                // A stored index past the files (settings files removed since it was saved) selects
                // nothing.
                if (Properties.Settings.Default.productiontest_preconfig_index < this.cb_productiontest_preconfig.Items.Count)
                    this.cb_productiontest_preconfig.SelectedIndex = Properties.Settings.Default.productiontest_preconfig_index;
            }

            /* add default AT commands */
            foreach (default_item item in default_list)
            {
                // default_list comes from the statically imported at_interface; only the names are
                // listed, in list order.
                this.cb_default_atcommands.Items.Add(item.name);
            }

            /* restore shown tab */
            this.tbDataLog.SelectedIndex = Properties.Settings.Default.active_tab;
            // The handler is attached only after the saved tab is selected, so restoring
            // active_tab does not run selected_index_changed.
            this.tbDataLog.SelectedIndexChanged += new EventHandler(this.selected_index_changed);

            //
            // store the time zone infos in a possible array
            //
            string last_time_zone_info = "";
            // A 24-hour offset that no system zone has, so the first zone never counts as "same
            // offset as before".
            TimeSpan last_time_span = new TimeSpan(24, 0, 0);

            foreach (TimeZoneInfo time_zone_info in TimeZoneInfo.GetSystemTimeZones())
            {
                // Neighbouring zones with the same BaseUtcOffset are merged into one entry: the
                // offset followed by each standard name. The finished entry is added only when the
                // offset changes and something has been collected.
                if (time_zone_info.BaseUtcOffset != last_time_span && last_time_zone_info.Length > 0)
                {
                    this.cb_Timezone.Items.Add(last_time_zone_info);
                    last_time_zone_info = time_zone_info.BaseUtcOffset.ToString();
                }
                else if (last_time_zone_info.Length == 0)
                {
                    // The first zone only starts the string; nothing is added yet. For zones A and
                    // B at 01:00:00 and then C at 02:00:00, A starts "01:00:00", B matches and is
                    // appended, and C adds "01:00:00 A B" before starting "02:00:00".
                    last_time_zone_info = time_zone_info.BaseUtcOffset.ToString();
                }

                // Appended on every pass, including the one that just started a new entry with its
                // offset.
                last_time_zone_info += " " + time_zone_info.StandardName;

                // Entries are capped at 45 characters plus "...". Once cut, the string stays over
                // 45, so each later name is cut off again and names past the cap are dropped.
                if (last_time_zone_info.Length > 45)
                {
                    last_time_zone_info = last_time_zone_info.Substring(0, 45) + "...";
                }

                // Remembered for comparison with the next zone, which must follow this one to be
                // merged.
                last_time_span = time_zone_info.BaseUtcOffset;
            }

            if (last_time_zone_info.Length > 0)
            {
                // The loop adds an entry only when the offset changes, so the last group is added
                // here.
                this.cb_Timezone.Items.Add(last_time_zone_info);
            }

            /* load settings */
            new settings();

            // Removes these pages from the tab strip. hide_tab needs the Name of a page still
            // present in the control.
            hide_tab("tpProduction");
            hide_tab("tpStickers");
            hide_tab("tpSettings");
            hide_tab("tpAtCommands");

            /* try to connect to a ble device if existing */
            try
            {
                // Reconnects only when a name and a nonzero address were saved, which
                // device_menu_click does after a successful connect.
                if (Properties.Settings.Default.ble_device_name.Length > 0 && Properties.Settings.Default.ble_device_address > 0)
                {
                    // No scan callback is needed because the device is added directly rather than
                    // found by scanning.
                    bluetooth.ble_uart test_connect = new bluetooth.ble_uart(null);
                    test_connect.add_device(Properties.Settings.Default.ble_device_name, Properties.Settings.Default.ble_device_address);

                    // Awaited in the async load handler, so the UI stays responsive while
                    // connecting. A false result leaves the status at "Not Connected".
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
                // Any failure while reconnecting is logged and the load still completes, so the
                // form opens without a device.
                new app_logger("application", true).exception("Frm_Main.cs", ex);
            }
        }

        /// <summary>
        /// TabPages[name] looks a page up by its Name. A name already removed gives null, and Hide
        /// then throws.
        /// </summary>
        void hide_tab(string name)
        {
            this.tbDataLog.TabPages[name].Hide();
            this.tbDataLog.TabPages.Remove(this.tbDataLog.TabPages[name]);
        }

        

        //------------------------------------------------------------------------------
        // Unloading the application
        //------------------------------------------------------------------------------
        private void Frm_Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only logs the close; the close is never cancelled.
            new app_logger("application", true).info("Application closed");       
        }

        //------------------------------------------------------------------------------
        // Writing a text to the message label
        //------------------------------------------------------------------------------
        public static void set_message_label(bool status, byte[] message)
        {
            // Decoded with the system default encoding for display only; process_rx gets the raw
            // bytes. For example, "OK\r\n" shows as "RX: OK<cr><lf>".
            string msg = "RX: " + Encoding.Default.GetString(message);
            msg = msg.Replace("\r", "<cr>").Replace("\n", "<lf>");

            // The 75-character limit includes the "RX: " prefix.
            if(msg.Length>75)
            {
                msg = msg.Substring(0, 75);
            }

            /* invoke if not the same thread as original */
            if (It.InvokeRequired)
            {
                // Called from the receiving thread. BeginInvoke queues the update on the UI thread
                // and returns at once, so process_rx runs there, in arrival order with other
                // queued updates.
                It.BeginInvoke((MethodInvoker)delegate {

                    // A false status marks the link as lost, whether or not any bytes came with
                    // it.
                    if (status == false)
                    {
                        It.set_status_label(false, "");
                    }

                    // An empty message only updates the status; process_rx sees only non-empty
                    // frames.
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
                // Same steps as the queued branch, run directly because the caller is already on
                // the UI thread.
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
    
        //------------------------------------------------------------------------------
        // Status label: the connected device's name, or "Not Connected"
        //------------------------------------------------------------------------------
        public void set_status_label(bool status, string name)
        {
            // Both texts and colours go through GUI's setText and setColor on this form; connected
            // shows the device name in green.
            GUI gui = new GUI(this);
            if (status)
            {
                gui.setText(status_label, name);
                gui.setColor(status_label, Color.Green);
            }
            else
            {
                gui.setText(status_label, "Not Connected");
                gui.setColor(status_label, Color.Red);
            }
        }

        /// <summary>
        /// A test button shows its caption and, while its job runs, a warning colour instead of the
        /// blue it has at rest. Safe to call from any thread.
        /// </summary>
        public static void set_start_test_button(Button button, bool running, string text)
        {
            // Off the UI thread the method re-posts itself onto the button's thread and returns;
            // that second run takes the assignment path below.
            if (button.InvokeRequired)
            {
                button.BeginInvoke((MethodInvoker)delegate { set_start_test_button(button, running, text); });
                return;
            }
            button.Text = text;
            // The resting blue is the same colour draw_item_event uses for the selected tab.
            button.BackColor = running ? Color.DarkOrange : Color.FromArgb(0, 81, 147);
        }

        /// <summary>
        /// The production test hands the serial number it chose to the form that is shown, It, so
        /// this also works on an instance built with init false.
        /// </summary>
        public void set_serial_productiontest(string serialnumber)
        {
            // Goes through It rather than this, so it reaches the shown text box even on an
            // instance built without controls.
            new GUI(It).setText(It.tb_serialnumber_productiontest, serialnumber);
        }

        //------------------------------------------------------------------------------
        // Owner drawing: the tab strip, and the COM port boxes filled with the saved port
        //------------------------------------------------------------------------------
        private void draw_item_event(object sender, DrawItemEventArgs e)
        {
            try
            {
                // The e null check keeps the direct ComboBox calls on load out of this branch,
                // since they pass no event arguments.
                if (sender is TabControl && e != null)
                {
                    TabControl tabs = (TabControl)sender;
                    Rectangle bounds = tabs.GetTabRect(e.Index);
                    bool selected = e.Index == tabs.SelectedIndex;
                    // The selected tab gets a blue background with white text; the others get
                    // white with black text.
                    using (SolidBrush back = new SolidBrush(selected ? Color.FromArgb(0, 81, 147) : Color.White))
                    {
                        e.Graphics.FillRectangle(back, bounds);
                    }
                    TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, bounds, selected ? Color.White : Color.Black,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else if (sender is ComboBox)
                {
                    // The box is saved under its control name (selected_index_changed), so the
                    // same name finds the saved port.
                    ComboBox combo = (ComboBox)sender;
                    // Cleared first so repeated calls list each port once; the list reflects the
                    // ports present at the time of the call.
                    combo.Items.Clear();
                    combo.Items.Add("none");
                    combo.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
                    // Looks up the setting named after the control, for example "cbBaroCOM", and
                    // expects it to hold a string.
                    combo.Text = (string)Properties.Settings.Default[combo.Name];
                }
                else throw new Exception();
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("Frm_Main.cs", ex);
            }
        }

        //------------------------------------------------------------------------------
        // Click handler of the buttons and labels
        //------------------------------------------------------------------------------
        private ContextMenuStrip device_menu = null;

        private void on_click_event(object sender, EventArgs e)
        {
            try
            {
                if (sender == status_label)
                {
                    /* scan for devices; each one found is listed under the status label */
                    device_menu = new ContextMenuStrip();
                    // A disabled placeholder that stays at the top while devices are added below
                    // it.
                    device_menu.Items.Add(new ToolStripMenuItem("Scanning...") { Enabled = false });
                    // Each device found arrives through new_device_callback on the scanning
                    // thread.
                    new bluetooth.ble_uart(new_device_callback).StartScanning();
                    // Opened upward from the status strip at the left edge of the status label, so
                    // entries show while the scan runs.
                    device_menu.Show(statusStrip, new Point(status_label.Bounds.Left, 0), ToolStripDropDownDirection.AboveRight);
                }
                else if (on_click_device_job(sender))
                {
                }
                /* production test, sensor selection and labels (Frm_Main.ProductionTest.cs) */
                else if (on_click_production_job(sender))
                {
                }
                else throw new Exception("no action for " + ((sender as Control)?.Name ?? (sender as ToolStripItem)?.Name));
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("Frm_Main.cs", ex);
            }
        }

        /// <summary>
        /// Runs on the scanning thread for each device found.
        /// </summary>
        private static void new_device_callback(string name, short signalstrength, ulong address, string mac_address)
        {
            // Menu items are created on the form's thread through It.BeginInvoke. Each callback
            // adds one item, with no check for an address already listed.
            It.BeginInvoke((MethodInvoker)delegate
            {
                // The address is stored in Tag as a ulong; device_menu_click unboxes it with the
                // same type.
                ToolStripMenuItem item = new ToolStripMenuItem(name + "  (" + mac_address + ", " + signalstrength + " dBm)") { Tag = address };
                item.Click += It.device_menu_click;
                It.device_menu?.Items.Add(item);
            });
        }

        /// <summary>
        /// Connects the chosen device, saves it for the next start and reads its modem info.
        /// </summary>
        private async void device_menu_click(object sender, EventArgs e)
        {
            try
            {
                // The unbox needs Tag to hold exactly a ulong, which new_device_callback
                // guarantees.
                ulong address = (ulong)((ToolStripMenuItem)sender).Tag;
                // The device is found in get_list() by address. If no entry matches, the index is
                // -1, the next line throws, and the catch only logs it.
                int index = get_list().FindIndex(device => device.address == address);
                string name = get_list()[index].local_name;

                // The connect takes a list index, not an address, which is why the address is
                // first turned into an index.
                if (await new bluetooth.ble_uart().connect_device(index) == true)
                {
                    helper help = new helper();
                    help.set_app_setting("ble_device_name", name);
                    // The name and address are saved so the next load reconnects this device
                    // automatically.
                    help.set_app_setting("ble_device_address", address);

                    set_status_label(true, name);
                    // What is still queued was meant for the device connected before.
                    rx_thread.restart();
                    // Replies to these commands return through set_message_label into process_rx.
                    rx_thread.add_commands(new T400().get_modem_info_commandset());
                }
                else
                {
                    set_status_label(false, "");
                }
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("Frm_Main.cs", ex);
            }
        }

        //------------------------------------------------------------------------------
        // Every reply from the device (through set_message_label, on the UI thread)
        //------------------------------------------------------------------------------
        private static void process_rx(byte[] message)
        {
            try
            {
                // Parses the raw bytes into a command with type, parameter and data.
                T400.command command = new T400().parse_command(new List<byte>(message));
                // parse_command gives a command without data for a frame it refuses.
                if (command.data == null)
                    return;

                /* the waits of the running jobs read the latest reply */
                new production_test.production_test().add_modem_message(command);
                new AT_Interface.modem_module().add_modem_message(command);

                string payload = Encoding.Default.GetString(command.data.ToArray());
                // Fields are comma-separated hex strings; each case below reads them by position.
                string[] fields = payload.Split(',');
                helper help = new helper();
                T400 t400 = new T400();

                // Runs for every accepted command, before the data log and dashboard handling.
                process_rx_jobs(command, payload);

                // Data log extraction replies go only to logmemory, one payload at a time.
                if (command.type == T400.message_type.execute && command.parameter == (int)T400.actions.EXTRACT_DATA_LOG)
                {
                    new logmemory().data_input(payload);
                }
                else if (command.type == T400.message_type.receive)
                {
                    switch ((T400.parameters)command.parameter)
                    {
                        case T400.parameters.HW_FW_INFORMATION:
                            // Hex fields: 0 the hardware version, 3 and 4 the firmware major and
                            // minor version (as the production test reads them).
                            It.lbl_modem_status_1.Text = "Firmware Version: " + Convert.ToInt32(fields[3], 16) + "." + Convert.ToInt32(fields[4], 16);
                            It.lbl_modem_status_2.Text = "Hardware Version: " + t400.parse_hardware_version(fields[0]);
                            break;
                        case T400.parameters.STATUS:
                            It.lbl_modem_status.Text = t400.parse_status_tostring(fields[0]);
                            // Only bit 0x02 of the first field picks the icon: "03" gives 3 & 2 =
                            // 2 and shows pass, while "01" gives 0 and shows fail.
                            It.pb_modem_status.Image = (Convert.ToInt32(fields[0], 16) & 0x02) > 0 ? Properties.Resources.icon_pass : Properties.Resources.icon_fail;
                            break;
                        case T400.parameters.DATE_TIME:
                            // Hex fields: year since 2000, month, day, hour, minute, second.
                            It.lbl_modem_time.Text = new DateTime(2000 + Convert.ToInt32(fields[0], 16), Convert.ToInt32(fields[1], 16), Convert.ToInt32(fields[2], 16),
                                Convert.ToInt32(fields[3], 16), Convert.ToInt32(fields[4], 16), Convert.ToInt32(fields[5], 16)).ToString("yyyy-MM-dd HH:mm:ss");
                            break;
                        case T400.parameters.TEMPERATURE:
                            // Four hex fields of one float, as VSUPPLY's.
                            It.lbl_temperature.Text = help.hexstring_to_float(fields[0] + fields[1] + fields[2] + fields[3]).ToString("0.0") + " °C";
                            break;
                        case T400.parameters.VSUPPLY:
                            // Fields 0-3 the battery voltage, 4-7 the external voltage.
                            It.lbl_VSupply.Text = help.hexstring_to_float(fields[0] + fields[1] + fields[2] + fields[3]).ToString("0.00 V");
                            // Needs at least eight fields; fewer throw at indexing after the
                            // battery label has already changed.
                            It.lbl_external_voltage.Text = help.hexstring_to_float(fields[4] + fields[5] + fields[6] + fields[7]).ToString("0.00 V");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A short payload or non-hex field throws and is only logged. Labels set earlier
                // in the same case keep their new text, and later frames are still processed.
                new app_logger("application", true).exception("Frm_Main.cs", ex);
            }
        }
}
}
