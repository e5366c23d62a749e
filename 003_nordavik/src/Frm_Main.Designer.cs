namespace nordavik {
    partial class Frm_Main {
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Frm_Main));
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.user_login = new System.Windows.Forms.ToolStripStatusLabel();
            this.rxdata_label = new System.Windows.Forms.ToolStripStatusLabel();
            this.status_label = new System.Windows.Forms.ToolStripStatusLabel();
            this.tbDataLog = new System.Windows.Forms.TabControl();
            this.tpDashboard = new System.Windows.Forms.TabPage();
            this.lbl_modem_time = new System.Windows.Forms.Label();
            this.pb_modem_time = new System.Windows.Forms.PictureBox();
            this.lbl_memory_counters = new System.Windows.Forms.Label();
            this.bt_set_time = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.lbl_modem_status_2 = new System.Windows.Forms.Label();
            this.lbl_modem_status_1 = new System.Windows.Forms.Label();
            this.lbl_modem_status = new System.Windows.Forms.Label();
            this.pb_modem_status = new System.Windows.Forms.PictureBox();
            this.bt_stop_engine = new System.Windows.Forms.Button();
            this.bt_start_engine = new System.Windows.Forms.Button();
            this.bt_reset_modem = new System.Windows.Forms.Button();
            this.lbl_memory_left = new System.Windows.Forms.Label();
            this.lbl_memory_size = new System.Windows.Forms.Label();
            this.pictureBox5 = new System.Windows.Forms.PictureBox();
            this.lbl_external_voltage = new System.Windows.Forms.Label();
            this.pictureBox4 = new System.Windows.Forms.PictureBox();
            this.lbl_battery_capacity = new System.Windows.Forms.Label();
            this.lbl_VSupply = new System.Windows.Forms.Label();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.lbl_temperature = new System.Windows.Forms.Label();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.lbl_serialnumber_1 = new System.Windows.Forms.Label();
            this.tpModemInfo = new System.Windows.Forms.TabPage();
            this.bt_firmware_update = new System.Windows.Forms.Button();
            this.bt_write_modem_settings = new System.Windows.Forms.Button();
            this.bt_read_modem_settings = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label37 = new System.Windows.Forms.Label();
            this.nud_server_port = new System.Windows.Forms.NumericUpDown();
            this.cb_server_address = new System.Windows.Forms.ComboBox();
            this.cb_apn_password = new System.Windows.Forms.ComboBox();
            this.cb_apn_username = new System.Windows.Forms.ComboBox();
            this.cb_apn_address = new System.Windows.Forms.ComboBox();
            this.label36 = new System.Windows.Forms.Label();
            this.tb_user_password = new System.Windows.Forms.TextBox();
            this.label35 = new System.Windows.Forms.Label();
            this.label34 = new System.Windows.Forms.Label();
            this.label33 = new System.Windows.Forms.Label();
            this.label32 = new System.Windows.Forms.Label();
            this.cb_data_send_mode = new System.Windows.Forms.ComboBox();
            this.label30 = new System.Windows.Forms.Label();
            this.tgb_extended_timeouts = new nordavik.gui.ToggleButton();
            this.label2 = new System.Windows.Forms.Label();
            this.tgb_FTP_header = new nordavik.gui.ToggleButton();
            this.label25 = new System.Windows.Forms.Label();
            this.tgb_retransmit_onerror = new nordavik.gui.ToggleButton();
            this.label21 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.lv_modem_info = new System.Windows.Forms.ListView();
            this.setting_name = new System.Windows.Forms.ColumnHeader();
            this.setting_value = new System.Windows.Forms.ColumnHeader();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.nud_NTP_port = new System.Windows.Forms.NumericUpDown();
            this.cb_Timezone = new System.Windows.Forms.ComboBox();
            this.label24 = new System.Windows.Forms.Label();
            this.label22 = new System.Windows.Forms.Label();
            this.tb_NTP_address = new System.Windows.Forms.TextBox();
            this.tgb_clock_usage = new nordavik.gui.ToggleButton();
            this.label23 = new System.Windows.Forms.Label();
            this.label31 = new System.Windows.Forms.Label();
            this.tgb_NTP = new nordavik.gui.ToggleButton();
            this.lbl_clock_usage = new System.Windows.Forms.Label();
            this.lbl_serialnumber_2 = new System.Windows.Forms.Label();
            this.tpNetworkSettings = new System.Windows.Forms.TabPage();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.bt_open_qrpage = new System.Windows.Forms.Button();
            this.bt_set_CATM1 = new System.Windows.Forms.Button();
            this.bt_set_NBIOT = new System.Windows.Forms.Button();
            this.bt_set_2G = new System.Windows.Forms.Button();
            this.lv_network_test_result = new System.Windows.Forms.ListView();
            this.message = new System.Windows.Forms.ColumnHeader();
            this.bt_update_weltalor = new System.Windows.Forms.Button();
            this.bt_test_network = new System.Windows.Forms.Button();
            this.tpLoggerSettings = new System.Windows.Forms.TabPage();
            this.bt_write_sensor_settings = new System.Windows.Forms.Button();
            this.bt_read_sensor_settings = new System.Windows.Forms.Button();
            this.label40 = new System.Windows.Forms.Label();
            this.nud_send_delay = new System.Windows.Forms.NumericUpDown();
            this.label41 = new System.Windows.Forms.Label();
            this.label39 = new System.Windows.Forms.Label();
            this.cb_send_interval = new System.Windows.Forms.ComboBox();
            this.label38 = new System.Windows.Forms.Label();
            this.cb_logger_interval = new System.Windows.Forms.ComboBox();
            this.dtp_logger_starttime = new System.Windows.Forms.DateTimePicker();
            this.label14 = new System.Windows.Forms.Label();
            this.tb_sensor_reading = new System.Windows.Forms.TextBox();
            this.bt_read_sensors = new System.Windows.Forms.Button();
            this.label28 = new System.Windows.Forms.Label();
            this.cb_sensor_voltage = new System.Windows.Forms.ComboBox();
            this.label26 = new System.Windows.Forms.Label();
            this.nud_sensor_warmup_time = new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.label29 = new System.Windows.Forms.Label();
            this.label27 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.tgb_startup_test = new nordavik.gui.ToggleButton();
            this.tgb_pressure_compensation = new nordavik.gui.ToggleButton();
            this.tgb_sensorpower = new nordavik.gui.ToggleButton();
            this.tpModemLog = new System.Windows.Forms.TabPage();
            this.bt_save_modem_log = new System.Windows.Forms.Button();
            this.label46 = new System.Windows.Forms.Label();
            this.tbModemLog = new System.Windows.Forms.RichTextBox();
            this.bt_clear_modem_log = new System.Windows.Forms.Button();
            this.bt_read_modem_log = new System.Windows.Forms.Button();
            this.tpDataLog = new System.Windows.Forms.TabPage();
            this.bt_save_data_log = new System.Windows.Forms.Button();
            this.label47 = new System.Windows.Forms.Label();
            this.tb_data_log = new System.Windows.Forms.RichTextBox();
            this.bt_read_data_log = new System.Windows.Forms.Button();
            this.tpAtCommands = new System.Windows.Forms.TabPage();
            this.label43 = new System.Windows.Forms.Label();
            this.bt_clear_AT_command_result = new System.Windows.Forms.Button();
            this.cb_default_atcommands = new System.Windows.Forms.ComboBox();
            this.tbRawATcommand = new System.Windows.Forms.TextBox();
            this.bt_send_AT_command = new System.Windows.Forms.Button();
            this.lv_AT_command_result = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.bt_radio_switch_on = new System.Windows.Forms.Button();
            this.bt_radio_switch_off = new System.Windows.Forms.Button();
            this.tpModemCommands = new System.Windows.Forms.TabPage();
            this.bt_modem_command_clear = new System.Windows.Forms.Button();
            this.cbRawModemCommand = new System.Windows.Forms.ComboBox();
            this.tbRawModemCommand = new System.Windows.Forms.TextBox();
            this.bt_modem_command = new System.Windows.Forms.Button();
            this.lv_modem_command_result = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.tpProduction = new System.Windows.Forms.TabPage();
            this.cb_productiontest_preconfig = new System.Windows.Forms.ComboBox();
            this.label45 = new System.Windows.Forms.Label();
            this.bt_start_productiontest = new System.Windows.Forms.Button();
            this.gb_productiontest_results = new System.Windows.Forms.GroupBox();
            this.lv_productiontest_results = new System.Windows.Forms.ListView();
            this.cMessage = new System.Windows.Forms.ColumnHeader();
            this.cResult = new System.Windows.Forms.ColumnHeader();
            this.gbModemSettings = new System.Windows.Forms.GroupBox();
            this.lbl_sensor_connections = new System.Windows.Forms.Label();
            this.label44 = new System.Windows.Forms.Label();
            this.cb_qr_page_productiontest = new System.Windows.Forms.ComboBox();
            this.lbl_qr_page_productiontest = new System.Windows.Forms.Label();
            this.cb_ntp_server_productiontest = new System.Windows.Forms.ComboBox();
            this.label15 = new System.Windows.Forms.Label();
            this.tb_serialnumber_productiontest = new System.Windows.Forms.TextBox();
            this.cb_mqtt_port_productiontest = new System.Windows.Forms.ComboBox();
            this.cb_mqtt_address_productiontest = new System.Windows.Forms.ComboBox();
            this.cb_apn_address_productiontest = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.cb_art_name_productiontest = new System.Windows.Forms.ComboBox();
            this.cb_art_number_productiontest = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.tpStickers = new System.Windows.Forms.TabPage();
            this.bt_check_stickers = new System.Windows.Forms.Button();
            this.bt_preview_stickers = new System.Windows.Forms.Button();
            this.tb_stickers_qrtext = new System.Windows.Forms.TextBox();
            this.tb_stickers_comment = new System.Windows.Forms.TextBox();
            this.cb_stickers_artname = new System.Windows.Forms.ComboBox();
            this.cb_stickers_artnumber = new System.Windows.Forms.ComboBox();
            this.tb_stickers_serialnumber = new System.Windows.Forms.TextBox();
            this.label20 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.bt_print_stickers = new System.Windows.Forms.Button();
            this.pbx_sticker_preview = new System.Windows.Forms.PictureBox();
            this.tpSettings = new System.Windows.Forms.TabPage();
            this.label42 = new System.Windows.Forms.Label();
            this.num_xdimension = new System.Windows.Forms.NumericUpDown();
            this.cbPrinterSelect = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.txtBaroValue = new System.Windows.Forms.TextBox();
            this.btReadPower = new System.Windows.Forms.Button();
            this.btReadBaro = new System.Windows.Forms.Button();
            this.cbPowerCOM = new System.Windows.Forms.ComboBox();
            this.cbBaroCOM = new System.Windows.Forms.ComboBox();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.tpAbout = new System.Windows.Forms.TabPage();
            this.button4 = new System.Windows.Forms.Button();
            this.bt_goto_local = new System.Windows.Forms.Button();
            this.tb_about = new System.Windows.Forms.TextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lbl_debug = new System.Windows.Forms.Label();
            this.statusStrip.SuspendLayout();
            this.tbDataLog.SuspendLayout();
            this.tpDashboard.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pb_modem_time)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_modem_status)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.tpModemInfo.SuspendLayout();
            this.groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nud_server_port)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nud_NTP_port)).BeginInit();
            this.tpNetworkSettings.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.tpLoggerSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nud_send_delay)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nud_sensor_warmup_time)).BeginInit();
            this.tpModemLog.SuspendLayout();
            this.tpDataLog.SuspendLayout();
            this.tpAtCommands.SuspendLayout();
            this.tpModemCommands.SuspendLayout();
            this.tpProduction.SuspendLayout();
            this.gb_productiontest_results.SuspendLayout();
            this.gbModemSettings.SuspendLayout();
            this.tpStickers.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbx_sticker_preview)).BeginInit();
            this.tpSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.num_xdimension)).BeginInit();
            this.tpAbout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // statusStrip
            // 
            this.statusStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.user_login,
            this.rxdata_label,
            this.status_label});
            this.statusStrip.Location = new System.Drawing.Point(0, 639);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(1154, 22);
            this.statusStrip.TabIndex = 1;
            this.statusStrip.Text = "statusStrip1";
            // 
            // user_login
            // 
            this.user_login.BackColor = System.Drawing.Color.Transparent;
            this.user_login.Name = "user_login";
            this.user_login.Size = new System.Drawing.Size(50, 17);
            this.user_login.Text = "<login>";
            this.user_login.Click += new System.EventHandler(this.on_click_event);
            // 
            // rxdata_label
            // 
            this.rxdata_label.BackColor = System.Drawing.Color.Transparent;
            this.rxdata_label.Name = "rxdata_label";
            this.rxdata_label.Size = new System.Drawing.Size(1001, 17);
            this.rxdata_label.Spring = true;
            this.rxdata_label.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // status_label
            // 
            this.status_label.BackColor = System.Drawing.Color.Transparent;
            this.status_label.Name = "status_label";
            this.status_label.Size = new System.Drawing.Size(88, 17);
            this.status_label.Text = "Not Connected";
            this.status_label.Click += new System.EventHandler(this.on_click_event);
            // 
            // tbDataLog
            // 
            this.tbDataLog.Alignment = System.Windows.Forms.TabAlignment.Left;
            this.tbDataLog.Controls.Add(this.tpDashboard);
            this.tbDataLog.Controls.Add(this.tpModemInfo);
            this.tbDataLog.Controls.Add(this.tpNetworkSettings);
            this.tbDataLog.Controls.Add(this.tpLoggerSettings);
            this.tbDataLog.Controls.Add(this.tpModemLog);
            this.tbDataLog.Controls.Add(this.tpDataLog);
            this.tbDataLog.Controls.Add(this.tpAtCommands);
            this.tbDataLog.Controls.Add(this.tpModemCommands);
            this.tbDataLog.Controls.Add(this.tpProduction);
            this.tbDataLog.Controls.Add(this.tpStickers);
            this.tbDataLog.Controls.Add(this.tpSettings);
            this.tbDataLog.Controls.Add(this.tpAbout);
            this.tbDataLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbDataLog.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.tbDataLog.Font = new System.Drawing.Font("Bahnschrift", 9.75F);
            this.tbDataLog.ItemSize = new System.Drawing.Size(50, 120);
            this.tbDataLog.Location = new System.Drawing.Point(0, 0);
            this.tbDataLog.Multiline = true;
            this.tbDataLog.Name = "tbDataLog";
            this.tbDataLog.SelectedIndex = 0;
            this.tbDataLog.Size = new System.Drawing.Size(1154, 661);
            this.tbDataLog.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.tbDataLog.TabIndex = 2;
            this.tbDataLog.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.draw_item_event);
            // 
            // tpDashboard
            // 
            this.tpDashboard.BackColor = System.Drawing.Color.White;
            this.tpDashboard.Controls.Add(this.lbl_modem_time);
            this.tpDashboard.Controls.Add(this.pb_modem_time);
            this.tpDashboard.Controls.Add(this.lbl_memory_counters);
            this.tpDashboard.Controls.Add(this.bt_set_time);
            this.tpDashboard.Controls.Add(this.button1);
            this.tpDashboard.Controls.Add(this.lbl_modem_status_2);
            this.tpDashboard.Controls.Add(this.lbl_modem_status_1);
            this.tpDashboard.Controls.Add(this.lbl_modem_status);
            this.tpDashboard.Controls.Add(this.pb_modem_status);
            this.tpDashboard.Controls.Add(this.bt_stop_engine);
            this.tpDashboard.Controls.Add(this.bt_start_engine);
            this.tpDashboard.Controls.Add(this.bt_reset_modem);
            this.tpDashboard.Controls.Add(this.lbl_memory_left);
            this.tpDashboard.Controls.Add(this.lbl_memory_size);
            this.tpDashboard.Controls.Add(this.pictureBox5);
            this.tpDashboard.Controls.Add(this.lbl_external_voltage);
            this.tpDashboard.Controls.Add(this.pictureBox4);
            this.tpDashboard.Controls.Add(this.lbl_battery_capacity);
            this.tpDashboard.Controls.Add(this.lbl_VSupply);
            this.tpDashboard.Controls.Add(this.pictureBox3);
            this.tpDashboard.Controls.Add(this.lbl_temperature);
            this.tpDashboard.Controls.Add(this.pictureBox2);
            this.tpDashboard.Controls.Add(this.lbl_serialnumber_1);
            this.tpDashboard.Location = new System.Drawing.Point(244, 4);
            this.tpDashboard.Name = "tpDashboard";
            this.tpDashboard.Padding = new System.Windows.Forms.Padding(3);
            this.tpDashboard.Size = new System.Drawing.Size(906, 653);
            this.tpDashboard.TabIndex = 0;
            this.tpDashboard.Text = "dashboard";
            // 
            // lbl_modem_time
            // 
            this.lbl_modem_time.AutoSize = true;
            this.lbl_modem_time.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_modem_time.Location = new System.Drawing.Point(99, 487);
            this.lbl_modem_time.Name = "lbl_modem_time";
            this.lbl_modem_time.Size = new System.Drawing.Size(22, 23);
            this.lbl_modem_time.TabIndex = 46;
            this.lbl_modem_time.Text = "...";
            // 
            // pb_modem_time
            // 
            this.pb_modem_time.Image = global::nordavik.Properties.Resources.icon_time;
            this.pb_modem_time.Location = new System.Drawing.Point(48, 478);
            this.pb_modem_time.Name = "pb_modem_time";
            this.pb_modem_time.Size = new System.Drawing.Size(45, 45);
            this.pb_modem_time.TabIndex = 45;
            this.pb_modem_time.TabStop = false;
            // 
            // lbl_memory_counters
            // 
            this.lbl_memory_counters.AutoSize = true;
            this.lbl_memory_counters.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_memory_counters.Location = new System.Drawing.Point(99, 429);
            this.lbl_memory_counters.Name = "lbl_memory_counters";
            this.lbl_memory_counters.Size = new System.Drawing.Size(22, 23);
            this.lbl_memory_counters.TabIndex = 44;
            this.lbl_memory_counters.Text = "...";
            // 
            // bt_set_time
            // 
            this.bt_set_time.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_set_time.ForeColor = System.Drawing.Color.White;
            this.bt_set_time.Location = new System.Drawing.Point(103, 528);
            this.bt_set_time.Margin = new System.Windows.Forms.Padding(2);
            this.bt_set_time.Name = "bt_set_time";
            this.bt_set_time.Size = new System.Drawing.Size(150, 75);
            this.bt_set_time.TabIndex = 43;
            this.bt_set_time.Text = "SET\r\nDate/Time";
            this.bt_set_time.UseVisualStyleBackColor = false;
            this.bt_set_time.Click += new System.EventHandler(this.on_click_event);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(643, 94);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(166, 132);
            this.button1.TabIndex = 42;
            this.button1.Text = "test";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // lbl_modem_status_2
            // 
            this.lbl_modem_status_2.AutoSize = true;
            this.lbl_modem_status_2.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_modem_status_2.Location = new System.Drawing.Point(99, 140);
            this.lbl_modem_status_2.Name = "lbl_modem_status_2";
            this.lbl_modem_status_2.Size = new System.Drawing.Size(22, 23);
            this.lbl_modem_status_2.TabIndex = 41;
            this.lbl_modem_status_2.Text = "...";
            // 
            // lbl_modem_status_1
            // 
            this.lbl_modem_status_1.AutoSize = true;
            this.lbl_modem_status_1.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_modem_status_1.Location = new System.Drawing.Point(99, 117);
            this.lbl_modem_status_1.Name = "lbl_modem_status_1";
            this.lbl_modem_status_1.Size = new System.Drawing.Size(22, 23);
            this.lbl_modem_status_1.TabIndex = 40;
            this.lbl_modem_status_1.Text = "...";
            // 
            // lbl_modem_status
            // 
            this.lbl_modem_status.AutoSize = true;
            this.lbl_modem_status.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_modem_status.Location = new System.Drawing.Point(99, 94);
            this.lbl_modem_status.Name = "lbl_modem_status";
            this.lbl_modem_status.Size = new System.Drawing.Size(22, 23);
            this.lbl_modem_status.TabIndex = 39;
            this.lbl_modem_status.Text = "...";
            // 
            // pb_modem_status
            // 
            this.pb_modem_status.Image = global::nordavik.Properties.Resources.icon_fail;
            this.pb_modem_status.Location = new System.Drawing.Point(48, 109);
            this.pb_modem_status.Name = "pb_modem_status";
            this.pb_modem_status.Size = new System.Drawing.Size(45, 45);
            this.pb_modem_status.TabIndex = 38;
            this.pb_modem_status.TabStop = false;
            // 
            // bt_stop_engine
            // 
            this.bt_stop_engine.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_stop_engine.ForeColor = System.Drawing.Color.White;
            this.bt_stop_engine.Location = new System.Drawing.Point(525, 528);
            this.bt_stop_engine.Margin = new System.Windows.Forms.Padding(2);
            this.bt_stop_engine.Name = "bt_stop_engine";
            this.bt_stop_engine.Size = new System.Drawing.Size(150, 75);
            this.bt_stop_engine.TabIndex = 37;
            this.bt_stop_engine.Text = "STOP\r\nengine";
            this.bt_stop_engine.UseVisualStyleBackColor = false;
            this.bt_stop_engine.Visible = false;
            this.bt_stop_engine.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_start_engine
            // 
            this.bt_start_engine.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_start_engine.ForeColor = System.Drawing.Color.White;
            this.bt_start_engine.Location = new System.Drawing.Point(679, 528);
            this.bt_start_engine.Margin = new System.Windows.Forms.Padding(2);
            this.bt_start_engine.Name = "bt_start_engine";
            this.bt_start_engine.Size = new System.Drawing.Size(150, 75);
            this.bt_start_engine.TabIndex = 36;
            this.bt_start_engine.Text = "START\r\nengine";
            this.bt_start_engine.UseVisualStyleBackColor = false;
            this.bt_start_engine.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_reset_modem
            // 
            this.bt_reset_modem.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_reset_modem.ForeColor = System.Drawing.Color.White;
            this.bt_reset_modem.Location = new System.Drawing.Point(833, 528);
            this.bt_reset_modem.Margin = new System.Windows.Forms.Padding(2);
            this.bt_reset_modem.Name = "bt_reset_modem";
            this.bt_reset_modem.Size = new System.Drawing.Size(150, 75);
            this.bt_reset_modem.TabIndex = 17;
            this.bt_reset_modem.Text = "RESET\r\nmodem";
            this.bt_reset_modem.UseVisualStyleBackColor = false;
            this.bt_reset_modem.Click += new System.EventHandler(this.on_click_event);
            // 
            // lbl_memory_left
            // 
            this.lbl_memory_left.AutoSize = true;
            this.lbl_memory_left.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_memory_left.Location = new System.Drawing.Point(99, 406);
            this.lbl_memory_left.Name = "lbl_memory_left";
            this.lbl_memory_left.Size = new System.Drawing.Size(22, 23);
            this.lbl_memory_left.TabIndex = 16;
            this.lbl_memory_left.Text = "...";
            // 
            // lbl_memory_size
            // 
            this.lbl_memory_size.AutoSize = true;
            this.lbl_memory_size.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_memory_size.Location = new System.Drawing.Point(99, 383);
            this.lbl_memory_size.Name = "lbl_memory_size";
            this.lbl_memory_size.Size = new System.Drawing.Size(22, 23);
            this.lbl_memory_size.TabIndex = 15;
            this.lbl_memory_size.Text = "...";
            // 
            // pictureBox5
            // 
            this.pictureBox5.Image = global::nordavik.Properties.Resources.icon_memory;
            this.pictureBox5.Location = new System.Drawing.Point(48, 383);
            this.pictureBox5.Name = "pictureBox5";
            this.pictureBox5.Size = new System.Drawing.Size(45, 45);
            this.pictureBox5.TabIndex = 14;
            this.pictureBox5.TabStop = false;
            // 
            // lbl_external_voltage
            // 
            this.lbl_external_voltage.AutoSize = true;
            this.lbl_external_voltage.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_external_voltage.Location = new System.Drawing.Point(99, 328);
            this.lbl_external_voltage.Name = "lbl_external_voltage";
            this.lbl_external_voltage.Size = new System.Drawing.Size(22, 23);
            this.lbl_external_voltage.TabIndex = 13;
            this.lbl_external_voltage.Text = "...";
            // 
            // pictureBox4
            // 
            this.pictureBox4.Image = global::nordavik.Properties.Resources.icon_external_power;
            this.pictureBox4.Location = new System.Drawing.Point(48, 321);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new System.Drawing.Size(45, 45);
            this.pictureBox4.TabIndex = 12;
            this.pictureBox4.TabStop = false;
            // 
            // lbl_battery_capacity
            // 
            this.lbl_battery_capacity.AutoSize = true;
            this.lbl_battery_capacity.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_battery_capacity.Location = new System.Drawing.Point(99, 281);
            this.lbl_battery_capacity.Name = "lbl_battery_capacity";
            this.lbl_battery_capacity.Size = new System.Drawing.Size(22, 23);
            this.lbl_battery_capacity.TabIndex = 11;
            this.lbl_battery_capacity.Text = "...";
            // 
            // lbl_VSupply
            // 
            this.lbl_VSupply.AutoSize = true;
            this.lbl_VSupply.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_VSupply.Location = new System.Drawing.Point(99, 258);
            this.lbl_VSupply.Name = "lbl_VSupply";
            this.lbl_VSupply.Size = new System.Drawing.Size(22, 23);
            this.lbl_VSupply.TabIndex = 10;
            this.lbl_VSupply.Text = "...";
            // 
            // pictureBox3
            // 
            this.pictureBox3.Image = global::nordavik.Properties.Resources.icon_battery;
            this.pictureBox3.Location = new System.Drawing.Point(48, 262);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(45, 45);
            this.pictureBox3.TabIndex = 9;
            this.pictureBox3.TabStop = false;
            // 
            // lbl_temperature
            // 
            this.lbl_temperature.AutoSize = true;
            this.lbl_temperature.Font = new System.Drawing.Font("Bahnschrift", 14F);
            this.lbl_temperature.Location = new System.Drawing.Point(99, 211);
            this.lbl_temperature.Name = "lbl_temperature";
            this.lbl_temperature.Size = new System.Drawing.Size(22, 23);
            this.lbl_temperature.TabIndex = 8;
            this.lbl_temperature.Text = "...";
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = global::nordavik.Properties.Resources.icon_temperature;
            this.pictureBox2.Location = new System.Drawing.Point(48, 203);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(45, 45);
            this.pictureBox2.TabIndex = 7;
            this.pictureBox2.TabStop = false;
            // 
            // lbl_serialnumber_1
            // 
            this.lbl_serialnumber_1.Font = new System.Drawing.Font("Bahnschrift", 24F, System.Drawing.FontStyle.Bold);
            this.lbl_serialnumber_1.Location = new System.Drawing.Point(3, 3);
            this.lbl_serialnumber_1.Name = "lbl_serialnumber_1";
            this.lbl_serialnumber_1.Size = new System.Drawing.Size(1023, 49);
            this.lbl_serialnumber_1.TabIndex = 0;
            this.lbl_serialnumber_1.Text = "<serialnumber>";
            this.lbl_serialnumber_1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbl_serialnumber_1.Click += new System.EventHandler(this.on_click_event);
            // 
            // tpModemInfo
            // 
            this.tpModemInfo.BackColor = System.Drawing.Color.White;
            this.tpModemInfo.Controls.Add(this.bt_firmware_update);
            this.tpModemInfo.Controls.Add(this.bt_write_modem_settings);
            this.tpModemInfo.Controls.Add(this.bt_read_modem_settings);
            this.tpModemInfo.Controls.Add(this.groupBox3);
            this.tpModemInfo.Controls.Add(this.groupBox2);
            this.tpModemInfo.Controls.Add(this.groupBox1);
            this.tpModemInfo.Controls.Add(this.lbl_serialnumber_2);
            this.tpModemInfo.Location = new System.Drawing.Point(244, 4);
            this.tpModemInfo.Name = "tpModemInfo";
            this.tpModemInfo.Padding = new System.Windows.Forms.Padding(3);
            this.tpModemInfo.Size = new System.Drawing.Size(769, 478);
            this.tpModemInfo.TabIndex = 1;
            this.tpModemInfo.Text = "modem settings";
            // 
            // bt_firmware_update
            // 
            this.bt_firmware_update.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_firmware_update.ForeColor = System.Drawing.Color.White;
            this.bt_firmware_update.Location = new System.Drawing.Point(543, 495);
            this.bt_firmware_update.Margin = new System.Windows.Forms.Padding(2);
            this.bt_firmware_update.Name = "bt_firmware_update";
            this.bt_firmware_update.Size = new System.Drawing.Size(150, 75);
            this.bt_firmware_update.TabIndex = 33;
            this.bt_firmware_update.Text = "FIRMWARE\r\nUpdate";
            this.bt_firmware_update.UseVisualStyleBackColor = false;
            this.bt_firmware_update.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_write_modem_settings
            // 
            this.bt_write_modem_settings.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_write_modem_settings.ForeColor = System.Drawing.Color.White;
            this.bt_write_modem_settings.Location = new System.Drawing.Point(868, 495);
            this.bt_write_modem_settings.Margin = new System.Windows.Forms.Padding(2);
            this.bt_write_modem_settings.Name = "bt_write_modem_settings";
            this.bt_write_modem_settings.Size = new System.Drawing.Size(150, 75);
            this.bt_write_modem_settings.TabIndex = 32;
            this.bt_write_modem_settings.Text = "WRITE\r\nsettings";
            this.bt_write_modem_settings.UseVisualStyleBackColor = false;
            this.bt_write_modem_settings.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_read_modem_settings
            // 
            this.bt_read_modem_settings.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_read_modem_settings.ForeColor = System.Drawing.Color.White;
            this.bt_read_modem_settings.Location = new System.Drawing.Point(714, 495);
            this.bt_read_modem_settings.Margin = new System.Windows.Forms.Padding(2);
            this.bt_read_modem_settings.Name = "bt_read_modem_settings";
            this.bt_read_modem_settings.Size = new System.Drawing.Size(150, 75);
            this.bt_read_modem_settings.TabIndex = 31;
            this.bt_read_modem_settings.Text = "READ\r\nsettings";
            this.bt_read_modem_settings.UseVisualStyleBackColor = false;
            this.bt_read_modem_settings.Click += new System.EventHandler(this.on_click_event);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label37);
            this.groupBox3.Controls.Add(this.nud_server_port);
            this.groupBox3.Controls.Add(this.cb_server_address);
            this.groupBox3.Controls.Add(this.cb_apn_password);
            this.groupBox3.Controls.Add(this.cb_apn_username);
            this.groupBox3.Controls.Add(this.cb_apn_address);
            this.groupBox3.Controls.Add(this.label36);
            this.groupBox3.Controls.Add(this.tb_user_password);
            this.groupBox3.Controls.Add(this.label35);
            this.groupBox3.Controls.Add(this.label34);
            this.groupBox3.Controls.Add(this.label33);
            this.groupBox3.Controls.Add(this.label32);
            this.groupBox3.Controls.Add(this.cb_data_send_mode);
            this.groupBox3.Controls.Add(this.label30);
            this.groupBox3.Controls.Add(this.tgb_extended_timeouts);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Controls.Add(this.tgb_FTP_header);
            this.groupBox3.Controls.Add(this.label25);
            this.groupBox3.Controls.Add(this.tgb_retransmit_onerror);
            this.groupBox3.Controls.Add(this.label21);
            this.groupBox3.Location = new System.Drawing.Point(543, 55);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(475, 400);
            this.groupBox3.TabIndex = 30;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Connection Settings";
            // 
            // label37
            // 
            this.label37.AutoSize = true;
            this.label37.Location = new System.Drawing.Point(147, 255);
            this.label37.Name = "label37";
            this.label37.Size = new System.Drawing.Size(79, 16);
            this.label37.TabIndex = 36;
            this.label37.Text = "Server port:";
            // 
            // nud_server_port
            // 
            this.nud_server_port.Location = new System.Drawing.Point(232, 253);
            this.nud_server_port.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.nud_server_port.Name = "nud_server_port";
            this.nud_server_port.Size = new System.Drawing.Size(111, 23);
            this.nud_server_port.TabIndex = 35;
            this.nud_server_port.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // cb_server_address
            // 
            this.cb_server_address.FormattingEnabled = true;
            this.cb_server_address.Location = new System.Drawing.Point(232, 223);
            this.cb_server_address.Name = "cb_server_address";
            this.cb_server_address.Size = new System.Drawing.Size(237, 24);
            this.cb_server_address.TabIndex = 34;
            // 
            // cb_apn_password
            // 
            this.cb_apn_password.FormattingEnabled = true;
            this.cb_apn_password.Location = new System.Drawing.Point(232, 193);
            this.cb_apn_password.Name = "cb_apn_password";
            this.cb_apn_password.Size = new System.Drawing.Size(237, 24);
            this.cb_apn_password.TabIndex = 33;
            this.cb_apn_password.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_apn_password.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // cb_apn_username
            // 
            this.cb_apn_username.FormattingEnabled = true;
            this.cb_apn_username.Location = new System.Drawing.Point(232, 165);
            this.cb_apn_username.Name = "cb_apn_username";
            this.cb_apn_username.Size = new System.Drawing.Size(237, 24);
            this.cb_apn_username.TabIndex = 32;
            this.cb_apn_username.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_apn_username.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // cb_apn_address
            // 
            this.cb_apn_address.FormattingEnabled = true;
            this.cb_apn_address.Location = new System.Drawing.Point(232, 136);
            this.cb_apn_address.Name = "cb_apn_address";
            this.cb_apn_address.Size = new System.Drawing.Size(237, 24);
            this.cb_apn_address.TabIndex = 31;
            this.cb_apn_address.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_apn_address.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // label36
            // 
            this.label36.AutoSize = true;
            this.label36.Location = new System.Drawing.Point(125, 285);
            this.label36.Name = "label36";
            this.label36.Size = new System.Drawing.Size(101, 16);
            this.label36.TabIndex = 30;
            this.label36.Text = "User password:";
            // 
            // tb_user_password
            // 
            this.tb_user_password.Location = new System.Drawing.Point(232, 282);
            this.tb_user_password.Name = "tb_user_password";
            this.tb_user_password.Size = new System.Drawing.Size(237, 23);
            this.tb_user_password.TabIndex = 29;
            // 
            // label35
            // 
            this.label35.AutoSize = true;
            this.label35.Location = new System.Drawing.Point(123, 226);
            this.label35.Name = "label35";
            this.label35.Size = new System.Drawing.Size(103, 16);
            this.label35.TabIndex = 28;
            this.label35.Text = "Server address:";
            // 
            // label34
            // 
            this.label34.AutoSize = true;
            this.label34.Location = new System.Drawing.Point(129, 197);
            this.label34.Name = "label34";
            this.label34.Size = new System.Drawing.Size(97, 16);
            this.label34.TabIndex = 26;
            this.label34.Text = "APN password:";
            // 
            // label33
            // 
            this.label33.AutoSize = true;
            this.label33.Location = new System.Drawing.Point(128, 168);
            this.label33.Name = "label33";
            this.label33.Size = new System.Drawing.Size(98, 16);
            this.label33.TabIndex = 24;
            this.label33.Text = "APN username:";
            // 
            // label32
            // 
            this.label32.AutoSize = true;
            this.label32.Location = new System.Drawing.Point(139, 139);
            this.label32.Name = "label32";
            this.label32.Size = new System.Drawing.Size(87, 16);
            this.label32.TabIndex = 22;
            this.label32.Text = "APN address:";
            // 
            // cb_data_send_mode
            // 
            this.cb_data_send_mode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cb_data_send_mode.FormattingEnabled = true;
            this.cb_data_send_mode.Items.AddRange(new object[] {
            "FTP",
            "MQTT"});
            this.cb_data_send_mode.Location = new System.Drawing.Point(232, 78);
            this.cb_data_send_mode.Name = "cb_data_send_mode";
            this.cb_data_send_mode.Size = new System.Drawing.Size(121, 24);
            this.cb_data_send_mode.TabIndex = 20;
            // 
            // label30
            // 
            this.label30.AutoSize = true;
            this.label30.Location = new System.Drawing.Point(151, 81);
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size(75, 16);
            this.label30.TabIndex = 19;
            this.label30.Text = "Send mode:";
            // 
            // tgb_extended_timeouts
            // 
            this.tgb_extended_timeouts.AutoSize = true;
            this.tgb_extended_timeouts.Location = new System.Drawing.Point(232, 22);
            this.tgb_extended_timeouts.MinimumSize = new System.Drawing.Size(45, 22);
            this.tgb_extended_timeouts.Name = "tgb_extended_timeouts";
            this.tgb_extended_timeouts.OffBackColor = System.Drawing.Color.Gray;
            this.tgb_extended_timeouts.OffToggleColor = System.Drawing.Color.Gainsboro;
            this.tgb_extended_timeouts.OnBackColor = System.Drawing.Color.MediumSlateBlue;
            this.tgb_extended_timeouts.OnToggleColor = System.Drawing.Color.WhiteSmoke;
            this.tgb_extended_timeouts.Size = new System.Drawing.Size(45, 22);
            this.tgb_extended_timeouts.TabIndex = 5;
            this.tgb_extended_timeouts.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(44, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(182, 16);
            this.label2.TabIndex = 6;
            this.label2.Text = "Extended connection timeouts:";
            // 
            // tgb_FTP_header
            // 
            this.tgb_FTP_header.AutoSize = true;
            this.tgb_FTP_header.Location = new System.Drawing.Point(232, 108);
            this.tgb_FTP_header.MinimumSize = new System.Drawing.Size(45, 22);
            this.tgb_FTP_header.Name = "tgb_FTP_header";
            this.tgb_FTP_header.OffBackColor = System.Drawing.Color.Gray;
            this.tgb_FTP_header.OffToggleColor = System.Drawing.Color.Gainsboro;
            this.tgb_FTP_header.OnBackColor = System.Drawing.Color.MediumSlateBlue;
            this.tgb_FTP_header.OnToggleColor = System.Drawing.Color.WhiteSmoke;
            this.tgb_FTP_header.Size = new System.Drawing.Size(45, 22);
            this.tgb_FTP_header.TabIndex = 16;
            this.tgb_FTP_header.UseVisualStyleBackColor = true;
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(82, 110);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(144, 16);
            this.label25.TabIndex = 17;
            this.label25.Text = "Add header to FTP data:";
            // 
            // tgb_retransmit_onerror
            // 
            this.tgb_retransmit_onerror.AutoSize = true;
            this.tgb_retransmit_onerror.Location = new System.Drawing.Point(232, 50);
            this.tgb_retransmit_onerror.MinimumSize = new System.Drawing.Size(45, 22);
            this.tgb_retransmit_onerror.Name = "tgb_retransmit_onerror";
            this.tgb_retransmit_onerror.OffBackColor = System.Drawing.Color.Gray;
            this.tgb_retransmit_onerror.OffToggleColor = System.Drawing.Color.Gainsboro;
            this.tgb_retransmit_onerror.OnBackColor = System.Drawing.Color.MediumSlateBlue;
            this.tgb_retransmit_onerror.OnToggleColor = System.Drawing.Color.WhiteSmoke;
            this.tgb_retransmit_onerror.Size = new System.Drawing.Size(45, 22);
            this.tgb_retransmit_onerror.TabIndex = 9;
            this.tgb_retransmit_onerror.UseVisualStyleBackColor = true;
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(133, 52);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(93, 16);
            this.label21.TabIndex = 10;
            this.label21.Text = "Retry on error:";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.lv_modem_info);
            this.groupBox2.Location = new System.Drawing.Point(25, 55);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(475, 213);
            this.groupBox2.TabIndex = 29;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Modem Information";
            // 
            // lv_modem_info
            // 
            this.lv_modem_info.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lv_modem_info.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.setting_name,
            this.setting_value});
            this.lv_modem_info.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lv_modem_info.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lv_modem_info.HideSelection = false;
            this.lv_modem_info.Location = new System.Drawing.Point(3, 19);
            this.lv_modem_info.Name = "lv_modem_info";
            this.lv_modem_info.Size = new System.Drawing.Size(469, 191);
            this.lv_modem_info.TabIndex = 6;
            this.lv_modem_info.UseCompatibleStateImageBehavior = false;
            this.lv_modem_info.View = System.Windows.Forms.View.Details;
            // 
            // setting_name
            // 
            this.setting_name.Width = 125;
            // 
            // setting_value
            // 
            this.setting_value.Width = 300;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.nud_NTP_port);
            this.groupBox1.Controls.Add(this.cb_Timezone);
            this.groupBox1.Controls.Add(this.label24);
            this.groupBox1.Controls.Add(this.label22);
            this.groupBox1.Controls.Add(this.tb_NTP_address);
            this.groupBox1.Controls.Add(this.tgb_clock_usage);
            this.groupBox1.Controls.Add(this.label23);
            this.groupBox1.Controls.Add(this.label31);
            this.groupBox1.Controls.Add(this.tgb_NTP);
            this.groupBox1.Controls.Add(this.lbl_clock_usage);
            this.groupBox1.Location = new System.Drawing.Point(25, 280);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(475, 175);
            this.groupBox1.TabIndex = 28;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Time Settings";
            // 
            // nud_NTP_port
            // 
            this.nud_NTP_port.Location = new System.Drawing.Point(394, 109);
            this.nud_NTP_port.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.nud_NTP_port.Name = "nud_NTP_port";
            this.nud_NTP_port.Size = new System.Drawing.Size(62, 23);
            this.nud_NTP_port.TabIndex = 30;
            this.nud_NTP_port.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // cb_Timezone
            // 
            this.cb_Timezone.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cb_Timezone.FormattingEnabled = true;
            this.cb_Timezone.Location = new System.Drawing.Point(132, 50);
            this.cb_Timezone.Name = "cb_Timezone";
            this.cb_Timezone.Size = new System.Drawing.Size(324, 24);
            this.cb_Timezone.TabIndex = 29;
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(57, 53);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(69, 16);
            this.label24.TabIndex = 28;
            this.label24.Text = "Time Zone:";
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(40, 111);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(86, 16);
            this.label22.TabIndex = 27;
            this.label22.Text = "NTP address:";
            // 
            // tb_NTP_address
            // 
            this.tb_NTP_address.Location = new System.Drawing.Point(132, 108);
            this.tb_NTP_address.Name = "tb_NTP_address";
            this.tb_NTP_address.Size = new System.Drawing.Size(256, 23);
            this.tb_NTP_address.TabIndex = 27;
            // 
            // tgb_clock_usage
            // 
            this.tgb_clock_usage.AutoSize = true;
            this.tgb_clock_usage.Location = new System.Drawing.Point(132, 22);
            this.tgb_clock_usage.MinimumSize = new System.Drawing.Size(45, 22);
            this.tgb_clock_usage.Name = "tgb_clock_usage";
            this.tgb_clock_usage.OffBackColor = System.Drawing.Color.Gray;
            this.tgb_clock_usage.OffToggleColor = System.Drawing.Color.Gainsboro;
            this.tgb_clock_usage.OnBackColor = System.Drawing.Color.MediumSlateBlue;
            this.tgb_clock_usage.OnToggleColor = System.Drawing.Color.WhiteSmoke;
            this.tgb_clock_usage.Size = new System.Drawing.Size(45, 22);
            this.tgb_clock_usage.TabIndex = 13;
            this.tgb_clock_usage.UseVisualStyleBackColor = true;
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(45, 24);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(81, 16);
            this.label23.TabIndex = 14;
            this.label23.Text = "Clock usage:";
            // 
            // label31
            // 
            this.label31.AutoSize = true;
            this.label31.Location = new System.Drawing.Point(7, 82);
            this.label31.Name = "label31";
            this.label31.Size = new System.Drawing.Size(119, 16);
            this.label31.TabIndex = 26;
            this.label31.Text = "Sync time with NTP:";
            // 
            // tgb_NTP
            // 
            this.tgb_NTP.AutoSize = true;
            this.tgb_NTP.Location = new System.Drawing.Point(132, 80);
            this.tgb_NTP.MinimumSize = new System.Drawing.Size(45, 22);
            this.tgb_NTP.Name = "tgb_NTP";
            this.tgb_NTP.OffBackColor = System.Drawing.Color.Gray;
            this.tgb_NTP.OffToggleColor = System.Drawing.Color.Gainsboro;
            this.tgb_NTP.OnBackColor = System.Drawing.Color.MediumSlateBlue;
            this.tgb_NTP.OnToggleColor = System.Drawing.Color.WhiteSmoke;
            this.tgb_NTP.Size = new System.Drawing.Size(45, 22);
            this.tgb_NTP.TabIndex = 25;
            this.tgb_NTP.UseVisualStyleBackColor = true;
            // 
            // lbl_clock_usage
            // 
            this.lbl_clock_usage.AutoSize = true;
            this.lbl_clock_usage.BackColor = System.Drawing.Color.Transparent;
            this.lbl_clock_usage.Location = new System.Drawing.Point(183, 24);
            this.lbl_clock_usage.Name = "lbl_clock_usage";
            this.lbl_clock_usage.Size = new System.Drawing.Size(69, 16);
            this.lbl_clock_usage.TabIndex = 15;
            this.lbl_clock_usage.Text = "Local Time";
            // 
            // lbl_serialnumber_2
            // 
            this.lbl_serialnumber_2.Font = new System.Drawing.Font("Bahnschrift", 24F, System.Drawing.FontStyle.Bold);
            this.lbl_serialnumber_2.Location = new System.Drawing.Point(3, 3);
            this.lbl_serialnumber_2.Name = "lbl_serialnumber_2";
            this.lbl_serialnumber_2.Size = new System.Drawing.Size(1023, 49);
            this.lbl_serialnumber_2.TabIndex = 3;
            this.lbl_serialnumber_2.Text = "<serialnumber>";
            this.lbl_serialnumber_2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbl_serialnumber_2.Click += new System.EventHandler(this.on_click_event);
            // 
            // tpNetworkSettings
            // 
            this.tpNetworkSettings.BackColor = System.Drawing.Color.White;
            this.tpNetworkSettings.Controls.Add(this.groupBox4);
            this.tpNetworkSettings.Location = new System.Drawing.Point(244, 4);
            this.tpNetworkSettings.Name = "tpNetworkSettings";
            this.tpNetworkSettings.Size = new System.Drawing.Size(769, 478);
            this.tpNetworkSettings.TabIndex = 7;
            this.tpNetworkSettings.Text = "network settings";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.bt_open_qrpage);
            this.groupBox4.Controls.Add(this.bt_set_CATM1);
            this.groupBox4.Controls.Add(this.bt_set_NBIOT);
            this.groupBox4.Controls.Add(this.bt_set_2G);
            this.groupBox4.Controls.Add(this.lv_network_test_result);
            this.groupBox4.Controls.Add(this.bt_update_weltalor);
            this.groupBox4.Controls.Add(this.bt_test_network);
            this.groupBox4.Location = new System.Drawing.Point(28, 8);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(950, 624);
            this.groupBox4.TabIndex = 38;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Network test";
            // 
            // bt_open_qrpage
            // 
            this.bt_open_qrpage.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_open_qrpage.ForeColor = System.Drawing.Color.White;
            this.bt_open_qrpage.Location = new System.Drawing.Point(5, 543);
            this.bt_open_qrpage.Margin = new System.Windows.Forms.Padding(2);
            this.bt_open_qrpage.Name = "bt_open_qrpage";
            this.bt_open_qrpage.Size = new System.Drawing.Size(150, 75);
            this.bt_open_qrpage.TabIndex = 42;
            this.bt_open_qrpage.Text = "Open\r\nQR webpage";
            this.bt_open_qrpage.UseVisualStyleBackColor = false;
            this.bt_open_qrpage.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_set_CATM1
            // 
            this.bt_set_CATM1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_set_CATM1.ForeColor = System.Drawing.Color.White;
            this.bt_set_CATM1.Location = new System.Drawing.Point(5, 322);
            this.bt_set_CATM1.Margin = new System.Windows.Forms.Padding(2);
            this.bt_set_CATM1.Name = "bt_set_CATM1";
            this.bt_set_CATM1.Size = new System.Drawing.Size(150, 75);
            this.bt_set_CATM1.TabIndex = 41;
            this.bt_set_CATM1.Text = "SET LTE CAT-M1\r\nNetwork Access\r\n";
            this.bt_set_CATM1.UseVisualStyleBackColor = false;
            this.bt_set_CATM1.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_set_NBIOT
            // 
            this.bt_set_NBIOT.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_set_NBIOT.ForeColor = System.Drawing.Color.White;
            this.bt_set_NBIOT.Location = new System.Drawing.Point(5, 243);
            this.bt_set_NBIOT.Margin = new System.Windows.Forms.Padding(2);
            this.bt_set_NBIOT.Name = "bt_set_NBIOT";
            this.bt_set_NBIOT.Size = new System.Drawing.Size(150, 75);
            this.bt_set_NBIOT.TabIndex = 40;
            this.bt_set_NBIOT.Text = "SET LTE NB-IoT\r\nNetwork Access\r\n";
            this.bt_set_NBIOT.UseVisualStyleBackColor = false;
            this.bt_set_NBIOT.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_set_2G
            // 
            this.bt_set_2G.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_set_2G.ForeColor = System.Drawing.Color.White;
            this.bt_set_2G.Location = new System.Drawing.Point(5, 164);
            this.bt_set_2G.Margin = new System.Windows.Forms.Padding(2);
            this.bt_set_2G.Name = "bt_set_2G";
            this.bt_set_2G.Size = new System.Drawing.Size(150, 75);
            this.bt_set_2G.TabIndex = 39;
            this.bt_set_2G.Text = "SET 2G\r\nNetwork Access\r\n";
            this.bt_set_2G.UseVisualStyleBackColor = false;
            this.bt_set_2G.Click += new System.EventHandler(this.on_click_event);
            // 
            // lv_network_test_result
            // 
            this.lv_network_test_result.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lv_network_test_result.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.message});
            this.lv_network_test_result.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lv_network_test_result.HideSelection = false;
            this.lv_network_test_result.Location = new System.Drawing.Point(186, 46);
            this.lv_network_test_result.Name = "lv_network_test_result";
            this.lv_network_test_result.Size = new System.Drawing.Size(758, 572);
            this.lv_network_test_result.TabIndex = 38;
            this.lv_network_test_result.UseCompatibleStateImageBehavior = false;
            this.lv_network_test_result.View = System.Windows.Forms.View.Details;
            // 
            // message
            // 
            this.message.Width = 400;
            // 
            // bt_update_weltalor
            // 
            this.bt_update_weltalor.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_update_weltalor.ForeColor = System.Drawing.Color.White;
            this.bt_update_weltalor.Location = new System.Drawing.Point(5, 464);
            this.bt_update_weltalor.Margin = new System.Windows.Forms.Padding(2);
            this.bt_update_weltalor.Name = "bt_update_weltalor";
            this.bt_update_weltalor.Size = new System.Drawing.Size(150, 75);
            this.bt_update_weltalor.TabIndex = 37;
            this.bt_update_weltalor.Text = "Update\r\nWELTALOR";
            this.bt_update_weltalor.UseVisualStyleBackColor = false;
            this.bt_update_weltalor.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_test_network
            // 
            this.bt_test_network.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_test_network.ForeColor = System.Drawing.Color.White;
            this.bt_test_network.Location = new System.Drawing.Point(5, 46);
            this.bt_test_network.Margin = new System.Windows.Forms.Padding(2);
            this.bt_test_network.Name = "bt_test_network";
            this.bt_test_network.Size = new System.Drawing.Size(150, 75);
            this.bt_test_network.TabIndex = 37;
            this.bt_test_network.Text = "TEST\r\nNetwork\r\nConnection";
            this.bt_test_network.UseVisualStyleBackColor = false;
            this.bt_test_network.Click += new System.EventHandler(this.on_click_event);
            // 
            // tpLoggerSettings
            // 
            this.tpLoggerSettings.BackColor = System.Drawing.Color.White;
            this.tpLoggerSettings.Controls.Add(this.bt_write_sensor_settings);
            this.tpLoggerSettings.Controls.Add(this.bt_read_sensor_settings);
            this.tpLoggerSettings.Controls.Add(this.label40);
            this.tpLoggerSettings.Controls.Add(this.nud_send_delay);
            this.tpLoggerSettings.Controls.Add(this.label41);
            this.tpLoggerSettings.Controls.Add(this.label39);
            this.tpLoggerSettings.Controls.Add(this.cb_send_interval);
            this.tpLoggerSettings.Controls.Add(this.label38);
            this.tpLoggerSettings.Controls.Add(this.cb_logger_interval);
            this.tpLoggerSettings.Controls.Add(this.dtp_logger_starttime);
            this.tpLoggerSettings.Controls.Add(this.label14);
            this.tpLoggerSettings.Controls.Add(this.tb_sensor_reading);
            this.tpLoggerSettings.Controls.Add(this.bt_read_sensors);
            this.tpLoggerSettings.Controls.Add(this.label28);
            this.tpLoggerSettings.Controls.Add(this.cb_sensor_voltage);
            this.tpLoggerSettings.Controls.Add(this.label26);
            this.tpLoggerSettings.Controls.Add(this.nud_sensor_warmup_time);
            this.tpLoggerSettings.Controls.Add(this.label3);
            this.tpLoggerSettings.Controls.Add(this.label29);
            this.tpLoggerSettings.Controls.Add(this.label27);
            this.tpLoggerSettings.Controls.Add(this.label5);
            this.tpLoggerSettings.Controls.Add(this.tgb_startup_test);
            this.tpLoggerSettings.Controls.Add(this.tgb_pressure_compensation);
            this.tpLoggerSettings.Controls.Add(this.tgb_sensorpower);
            this.tpLoggerSettings.Location = new System.Drawing.Point(244, 4);
            this.tpLoggerSettings.Name = "tpLoggerSettings";
            this.tpLoggerSettings.Size = new System.Drawing.Size(769, 478);
            this.tpLoggerSettings.TabIndex = 2;
            this.tpLoggerSettings.Text = "sensor settings";
            // 
            // bt_write_sensor_settings
            // 
            this.bt_write_sensor_settings.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_write_sensor_settings.ForeColor = System.Drawing.Color.White;
            this.bt_write_sensor_settings.Location = new System.Drawing.Point(545, 538);
            this.bt_write_sensor_settings.Margin = new System.Windows.Forms.Padding(2);
            this.bt_write_sensor_settings.Name = "bt_write_sensor_settings";
            this.bt_write_sensor_settings.Size = new System.Drawing.Size(150, 75);
            this.bt_write_sensor_settings.TabIndex = 44;
            this.bt_write_sensor_settings.Text = "WRITE\r\nsettings";
            this.bt_write_sensor_settings.UseVisualStyleBackColor = false;
            this.bt_write_sensor_settings.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_read_sensor_settings
            // 
            this.bt_read_sensor_settings.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_read_sensor_settings.ForeColor = System.Drawing.Color.White;
            this.bt_read_sensor_settings.Location = new System.Drawing.Point(391, 538);
            this.bt_read_sensor_settings.Margin = new System.Windows.Forms.Padding(2);
            this.bt_read_sensor_settings.Name = "bt_read_sensor_settings";
            this.bt_read_sensor_settings.Size = new System.Drawing.Size(150, 75);
            this.bt_read_sensor_settings.TabIndex = 43;
            this.bt_read_sensor_settings.Text = "READ\r\nsettings";
            this.bt_read_sensor_settings.UseVisualStyleBackColor = false;
            this.bt_read_sensor_settings.Click += new System.EventHandler(this.on_click_event);
            // 
            // label40
            // 
            this.label40.AutoSize = true;
            this.label40.Location = new System.Drawing.Point(241, 258);
            this.label40.Name = "label40";
            this.label40.Size = new System.Drawing.Size(28, 16);
            this.label40.TabIndex = 42;
            this.label40.Text = "sec";
            // 
            // nud_send_delay
            // 
            this.nud_send_delay.Location = new System.Drawing.Point(173, 256);
            this.nud_send_delay.Maximum = new decimal(new int[] {
            2700,
            0,
            0,
            0});
            this.nud_send_delay.Name = "nud_send_delay";
            this.nud_send_delay.Size = new System.Drawing.Size(62, 23);
            this.nud_send_delay.TabIndex = 41;
            this.nud_send_delay.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.nud_send_delay.Value = new decimal(new int[] {
            255,
            0,
            0,
            0});
            // 
            // label41
            // 
            this.label41.AutoSize = true;
            this.label41.Location = new System.Drawing.Point(77, 258);
            this.label41.Name = "label41";
            this.label41.Size = new System.Drawing.Size(90, 16);
            this.label41.TabIndex = 40;
            this.label41.Text = "Wakeup delay:";
            // 
            // label39
            // 
            this.label39.AutoSize = true;
            this.label39.Location = new System.Drawing.Point(79, 229);
            this.label39.Name = "label39";
            this.label39.Size = new System.Drawing.Size(88, 16);
            this.label39.TabIndex = 39;
            this.label39.Text = "Send interval:";
            // 
            // cb_send_interval
            // 
            this.cb_send_interval.FormattingEnabled = true;
            this.cb_send_interval.Items.AddRange(new object[] {
            "disable",
            "1 minute",
            "5 minutes",
            "10 minutes",
            "15 minutes",
            "30 minutes",
            "1 hour",
            "2 hours",
            "4 hours",
            "6 hours",
            "12 hours",
            "24 hours",
            "custom"});
            this.cb_send_interval.Location = new System.Drawing.Point(173, 226);
            this.cb_send_interval.Name = "cb_send_interval";
            this.cb_send_interval.Size = new System.Drawing.Size(84, 24);
            this.cb_send_interval.TabIndex = 38;
            // 
            // label38
            // 
            this.label38.AutoSize = true;
            this.label38.Location = new System.Drawing.Point(67, 199);
            this.label38.Name = "label38";
            this.label38.Size = new System.Drawing.Size(100, 16);
            this.label38.TabIndex = 37;
            this.label38.Text = "Logger interval:";
            // 
            // cb_logger_interval
            // 
            this.cb_logger_interval.FormattingEnabled = true;
            this.cb_logger_interval.Items.AddRange(new object[] {
            "disable",
            "1 minute",
            "5 minutes",
            "10 minutes",
            "15 minutes",
            "30 minutes",
            "1 hour",
            "2 hours",
            "4 hours",
            "6 hours",
            "12 hours",
            "24 hours",
            "custom"});
            this.cb_logger_interval.Location = new System.Drawing.Point(173, 196);
            this.cb_logger_interval.Name = "cb_logger_interval";
            this.cb_logger_interval.Size = new System.Drawing.Size(84, 24);
            this.cb_logger_interval.TabIndex = 36;
            // 
            // dtp_logger_starttime
            // 
            this.dtp_logger_starttime.CustomFormat = "HH:mm";
            this.dtp_logger_starttime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtp_logger_starttime.Location = new System.Drawing.Point(173, 167);
            this.dtp_logger_starttime.Name = "dtp_logger_starttime";
            this.dtp_logger_starttime.ShowUpDown = true;
            this.dtp_logger_starttime.Size = new System.Drawing.Size(84, 23);
            this.dtp_logger_starttime.TabIndex = 35;
            this.dtp_logger_starttime.Value = new System.DateTime(2025, 3, 17, 10, 4, 35, 398);
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(56, 172);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(111, 16);
            this.label14.TabIndex = 34;
            this.label14.Text = "Logger start time:";
            // 
            // tb_sensor_reading
            // 
            this.tb_sensor_reading.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tb_sensor_reading.Location = new System.Drawing.Point(22, 317);
            this.tb_sensor_reading.Multiline = true;
            this.tb_sensor_reading.Name = "tb_sensor_reading";
            this.tb_sensor_reading.Size = new System.Drawing.Size(355, 216);
            this.tb_sensor_reading.TabIndex = 33;
            // 
            // bt_read_sensors
            // 
            this.bt_read_sensors.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_read_sensors.ForeColor = System.Drawing.Color.White;
            this.bt_read_sensors.Location = new System.Drawing.Point(22, 538);
            this.bt_read_sensors.Margin = new System.Windows.Forms.Padding(2);
            this.bt_read_sensors.Name = "bt_read_sensors";
            this.bt_read_sensors.Size = new System.Drawing.Size(150, 75);
            this.bt_read_sensors.TabIndex = 32;
            this.bt_read_sensors.Text = "READ\r\nsensors";
            this.bt_read_sensors.UseVisualStyleBackColor = false;
            this.bt_read_sensors.Click += new System.EventHandler(this.on_click_event);
            // 
            // label28
            // 
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(56, 104);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(111, 16);
            this.label28.TabIndex = 30;
            this.label28.Text = "Voltage to sensor:";
            // 
            // cb_sensor_voltage
            // 
            this.cb_sensor_voltage.FormattingEnabled = true;
            this.cb_sensor_voltage.Items.AddRange(new object[] {
            "5V",
            "12V"});
            this.cb_sensor_voltage.Location = new System.Drawing.Point(173, 101);
            this.cb_sensor_voltage.Name = "cb_sensor_voltage";
            this.cb_sensor_voltage.Size = new System.Drawing.Size(84, 24);
            this.cb_sensor_voltage.TabIndex = 29;
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(229, 46);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(28, 16);
            this.label26.TabIndex = 28;
            this.label26.Text = "sec";
            // 
            // nud_sensor_warmup_time
            // 
            this.nud_sensor_warmup_time.Location = new System.Drawing.Point(173, 44);
            this.nud_sensor_warmup_time.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.nud_sensor_warmup_time.Name = "nud_sensor_warmup_time";
            this.nud_sensor_warmup_time.Size = new System.Drawing.Size(50, 23);
            this.nud_sensor_warmup_time.TabIndex = 27;
            this.nud_sensor_warmup_time.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.nud_sensor_warmup_time.Value = new decimal(new int[] {
            255,
            0,
            0,
            0});
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(36, 46);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(131, 16);
            this.label3.TabIndex = 26;
            this.label3.Text = "Probe warm-up time:";
            // 
            // label29
            // 
            this.label29.AutoSize = true;
            this.label29.Location = new System.Drawing.Point(509, 71);
            this.label29.Name = "label29";
            this.label29.Size = new System.Drawing.Size(135, 16);
            this.label29.TabIndex = 25;
            this.label29.Text = "Enable test at startup:";
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(453, 42);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(191, 16);
            this.label27.TabIndex = 22;
            this.label27.Text = "Enable pressure compensation:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(19, 75);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(148, 16);
            this.label5.TabIndex = 10;
            this.label5.Text = "Enable power to sensor:";
            // 
            // tgb_startup_test
            // 
            this.tgb_startup_test.AutoSize = true;
            this.tgb_startup_test.Location = new System.Drawing.Point(650, 69);
            this.tgb_startup_test.MinimumSize = new System.Drawing.Size(45, 22);
            this.tgb_startup_test.Name = "tgb_startup_test";
            this.tgb_startup_test.OffBackColor = System.Drawing.Color.Gray;
            this.tgb_startup_test.OffToggleColor = System.Drawing.Color.Gainsboro;
            this.tgb_startup_test.OnBackColor = System.Drawing.Color.MediumSlateBlue;
            this.tgb_startup_test.OnToggleColor = System.Drawing.Color.WhiteSmoke;
            this.tgb_startup_test.Size = new System.Drawing.Size(45, 22);
            this.tgb_startup_test.TabIndex = 24;
            this.tgb_startup_test.UseVisualStyleBackColor = true;
            // 
            // tgb_pressure_compensation
            // 
            this.tgb_pressure_compensation.AutoSize = true;
            this.tgb_pressure_compensation.Location = new System.Drawing.Point(650, 40);
            this.tgb_pressure_compensation.MinimumSize = new System.Drawing.Size(45, 22);
            this.tgb_pressure_compensation.Name = "tgb_pressure_compensation";
            this.tgb_pressure_compensation.OffBackColor = System.Drawing.Color.Gray;
            this.tgb_pressure_compensation.OffToggleColor = System.Drawing.Color.Gainsboro;
            this.tgb_pressure_compensation.OnBackColor = System.Drawing.Color.MediumSlateBlue;
            this.tgb_pressure_compensation.OnToggleColor = System.Drawing.Color.WhiteSmoke;
            this.tgb_pressure_compensation.Size = new System.Drawing.Size(45, 22);
            this.tgb_pressure_compensation.TabIndex = 21;
            this.tgb_pressure_compensation.UseVisualStyleBackColor = true;
            // 
            // tgb_sensorpower
            // 
            this.tgb_sensorpower.AutoSize = true;
            this.tgb_sensorpower.Location = new System.Drawing.Point(173, 73);
            this.tgb_sensorpower.MinimumSize = new System.Drawing.Size(45, 22);
            this.tgb_sensorpower.Name = "tgb_sensorpower";
            this.tgb_sensorpower.OffBackColor = System.Drawing.Color.Gray;
            this.tgb_sensorpower.OffToggleColor = System.Drawing.Color.Gainsboro;
            this.tgb_sensorpower.OnBackColor = System.Drawing.Color.MediumSlateBlue;
            this.tgb_sensorpower.OnToggleColor = System.Drawing.Color.WhiteSmoke;
            this.tgb_sensorpower.Size = new System.Drawing.Size(45, 22);
            this.tgb_sensorpower.TabIndex = 9;
            this.tgb_sensorpower.UseVisualStyleBackColor = true;
            // 
            // tpModemLog
            // 
            this.tpModemLog.Controls.Add(this.bt_save_modem_log);
            this.tpModemLog.Controls.Add(this.label46);
            this.tpModemLog.Controls.Add(this.tbModemLog);
            this.tpModemLog.Controls.Add(this.bt_clear_modem_log);
            this.tpModemLog.Controls.Add(this.bt_read_modem_log);
            this.tpModemLog.Location = new System.Drawing.Point(244, 4);
            this.tpModemLog.Name = "tpModemLog";
            this.tpModemLog.Size = new System.Drawing.Size(769, 478);
            this.tpModemLog.TabIndex = 10;
            this.tpModemLog.Text = "Modem LOG";
            this.tpModemLog.UseVisualStyleBackColor = true;
            // 
            // bt_save_modem_log
            // 
            this.bt_save_modem_log.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_save_modem_log.ForeColor = System.Drawing.Color.White;
            this.bt_save_modem_log.Location = new System.Drawing.Point(367, 545);
            this.bt_save_modem_log.Margin = new System.Windows.Forms.Padding(2);
            this.bt_save_modem_log.Name = "bt_save_modem_log";
            this.bt_save_modem_log.Size = new System.Drawing.Size(150, 75);
            this.bt_save_modem_log.TabIndex = 37;
            this.bt_save_modem_log.Text = "SAVE\r\nTO CSV";
            this.bt_save_modem_log.UseVisualStyleBackColor = false;
            this.bt_save_modem_log.Click += new System.EventHandler(this.on_click_event);
            // 
            // label46
            // 
            this.label46.AutoSize = true;
            this.label46.Location = new System.Drawing.Point(25, 5);
            this.label46.Name = "label46";
            this.label46.Size = new System.Drawing.Size(79, 16);
            this.label46.TabIndex = 36;
            this.label46.Text = "MODEM LOG";
            // 
            // tbModemLog
            // 
            this.tbModemLog.Location = new System.Drawing.Point(28, 24);
            this.tbModemLog.Name = "tbModemLog";
            this.tbModemLog.Size = new System.Drawing.Size(904, 516);
            this.tbModemLog.TabIndex = 35;
            this.tbModemLog.Text = "";
            // 
            // bt_clear_modem_log
            // 
            this.bt_clear_modem_log.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_clear_modem_log.ForeColor = System.Drawing.Color.White;
            this.bt_clear_modem_log.Location = new System.Drawing.Point(197, 545);
            this.bt_clear_modem_log.Margin = new System.Windows.Forms.Padding(2);
            this.bt_clear_modem_log.Name = "bt_clear_modem_log";
            this.bt_clear_modem_log.Size = new System.Drawing.Size(150, 75);
            this.bt_clear_modem_log.TabIndex = 34;
            this.bt_clear_modem_log.Text = "CLEAR\rLOG";
            this.bt_clear_modem_log.UseVisualStyleBackColor = false;
            this.bt_clear_modem_log.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_read_modem_log
            // 
            this.bt_read_modem_log.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_read_modem_log.ForeColor = System.Drawing.Color.White;
            this.bt_read_modem_log.Location = new System.Drawing.Point(28, 545);
            this.bt_read_modem_log.Margin = new System.Windows.Forms.Padding(2);
            this.bt_read_modem_log.Name = "bt_read_modem_log";
            this.bt_read_modem_log.Size = new System.Drawing.Size(150, 75);
            this.bt_read_modem_log.TabIndex = 33;
            this.bt_read_modem_log.Text = "READ\rLOG";
            this.bt_read_modem_log.UseVisualStyleBackColor = false;
            this.bt_read_modem_log.Click += new System.EventHandler(this.on_click_event);
            // 
            // tpDataLog
            // 
            this.tpDataLog.Controls.Add(this.bt_save_data_log);
            this.tpDataLog.Controls.Add(this.label47);
            this.tpDataLog.Controls.Add(this.tb_data_log);
            this.tpDataLog.Controls.Add(this.bt_read_data_log);
            this.tpDataLog.Location = new System.Drawing.Point(244, 4);
            this.tpDataLog.Name = "tpDataLog";
            this.tpDataLog.Size = new System.Drawing.Size(769, 478);
            this.tpDataLog.TabIndex = 11;
            this.tpDataLog.Text = "Data LOG";
            this.tpDataLog.UseVisualStyleBackColor = true;
            // 
            // bt_save_data_log
            // 
            this.bt_save_data_log.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_save_data_log.ForeColor = System.Drawing.Color.White;
            this.bt_save_data_log.Location = new System.Drawing.Point(187, 545);
            this.bt_save_data_log.Margin = new System.Windows.Forms.Padding(2);
            this.bt_save_data_log.Name = "bt_save_data_log";
            this.bt_save_data_log.Size = new System.Drawing.Size(150, 75);
            this.bt_save_data_log.TabIndex = 41;
            this.bt_save_data_log.Text = "SAVE\r\nTO CSV";
            this.bt_save_data_log.UseVisualStyleBackColor = false;
            this.bt_save_data_log.Click += new System.EventHandler(this.on_click_event);
            // 
            // label47
            // 
            this.label47.AutoSize = true;
            this.label47.Location = new System.Drawing.Point(18, 5);
            this.label47.Name = "label47";
            this.label47.Size = new System.Drawing.Size(65, 16);
            this.label47.TabIndex = 40;
            this.label47.Text = "DATA LOG";
            // 
            // tb_data_log
            // 
            this.tb_data_log.Location = new System.Drawing.Point(21, 24);
            this.tb_data_log.Name = "tb_data_log";
            this.tb_data_log.Size = new System.Drawing.Size(904, 516);
            this.tb_data_log.TabIndex = 39;
            this.tb_data_log.Text = "";
            // 
            // bt_read_data_log
            // 
            this.bt_read_data_log.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_read_data_log.ForeColor = System.Drawing.Color.White;
            this.bt_read_data_log.Location = new System.Drawing.Point(21, 545);
            this.bt_read_data_log.Margin = new System.Windows.Forms.Padding(2);
            this.bt_read_data_log.Name = "bt_read_data_log";
            this.bt_read_data_log.Size = new System.Drawing.Size(150, 75);
            this.bt_read_data_log.TabIndex = 37;
            this.bt_read_data_log.Text = "READ\rLOG";
            this.bt_read_data_log.UseVisualStyleBackColor = false;
            this.bt_read_data_log.Click += new System.EventHandler(this.on_click_event);
            // 
            // tpAtCommands
            // 
            this.tpAtCommands.Controls.Add(this.label43);
            this.tpAtCommands.Controls.Add(this.bt_clear_AT_command_result);
            this.tpAtCommands.Controls.Add(this.cb_default_atcommands);
            this.tpAtCommands.Controls.Add(this.tbRawATcommand);
            this.tpAtCommands.Controls.Add(this.bt_send_AT_command);
            this.tpAtCommands.Controls.Add(this.lv_AT_command_result);
            this.tpAtCommands.Controls.Add(this.bt_radio_switch_on);
            this.tpAtCommands.Controls.Add(this.bt_radio_switch_off);
            this.tpAtCommands.Location = new System.Drawing.Point(244, 4);
            this.tpAtCommands.Margin = new System.Windows.Forms.Padding(2);
            this.tpAtCommands.Name = "tpAtCommands";
            this.tpAtCommands.Size = new System.Drawing.Size(769, 478);
            this.tpAtCommands.TabIndex = 8;
            this.tpAtCommands.Text = "direct at interface";
            this.tpAtCommands.UseVisualStyleBackColor = true;
            // 
            // label43
            // 
            this.label43.AutoSize = true;
            this.label43.Location = new System.Drawing.Point(525, 97);
            this.label43.Name = "label43";
            this.label43.Size = new System.Drawing.Size(80, 16);
            this.label43.TabIndex = 52;
            this.label43.Text = "TX message:";
            // 
            // bt_clear_AT_command_result
            // 
            this.bt_clear_AT_command_result.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_clear_AT_command_result.ForeColor = System.Drawing.Color.White;
            this.bt_clear_AT_command_result.Location = new System.Drawing.Point(33, 492);
            this.bt_clear_AT_command_result.Margin = new System.Windows.Forms.Padding(2);
            this.bt_clear_AT_command_result.Name = "bt_clear_AT_command_result";
            this.bt_clear_AT_command_result.Size = new System.Drawing.Size(150, 49);
            this.bt_clear_AT_command_result.TabIndex = 51;
            this.bt_clear_AT_command_result.Text = "Clear";
            this.bt_clear_AT_command_result.UseVisualStyleBackColor = false;
            this.bt_clear_AT_command_result.Click += new System.EventHandler(this.on_click_event);
            // 
            // cb_default_atcommands
            // 
            this.cb_default_atcommands.FormattingEnabled = true;
            this.cb_default_atcommands.Location = new System.Drawing.Point(779, 115);
            this.cb_default_atcommands.Margin = new System.Windows.Forms.Padding(2);
            this.cb_default_atcommands.Name = "cb_default_atcommands";
            this.cb_default_atcommands.Size = new System.Drawing.Size(157, 24);
            this.cb_default_atcommands.TabIndex = 50;
            this.cb_default_atcommands.SelectedValueChanged += new System.EventHandler(this.selected_index_changed);
            // 
            // tbRawATcommand
            // 
            this.tbRawATcommand.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tbRawATcommand.Location = new System.Drawing.Point(525, 115);
            this.tbRawATcommand.Margin = new System.Windows.Forms.Padding(2);
            this.tbRawATcommand.Name = "tbRawATcommand";
            this.tbRawATcommand.Size = new System.Drawing.Size(250, 23);
            this.tbRawATcommand.TabIndex = 49;
            // 
            // bt_send_AT_command
            // 
            this.bt_send_AT_command.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_send_AT_command.ForeColor = System.Drawing.Color.White;
            this.bt_send_AT_command.Location = new System.Drawing.Point(525, 144);
            this.bt_send_AT_command.Margin = new System.Windows.Forms.Padding(2);
            this.bt_send_AT_command.Name = "bt_send_AT_command";
            this.bt_send_AT_command.Size = new System.Drawing.Size(250, 50);
            this.bt_send_AT_command.TabIndex = 48;
            this.bt_send_AT_command.Text = "send AT command";
            this.bt_send_AT_command.UseVisualStyleBackColor = false;
            this.bt_send_AT_command.Click += new System.EventHandler(this.on_click_event);
            // 
            // lv_AT_command_result
            // 
            this.lv_AT_command_result.AutoArrange = false;
            this.lv_AT_command_result.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.lv_AT_command_result.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lv_AT_command_result.HideSelection = false;
            this.lv_AT_command_result.HoverSelection = true;
            this.lv_AT_command_result.Location = new System.Drawing.Point(33, 97);
            this.lv_AT_command_result.Margin = new System.Windows.Forms.Padding(2);
            this.lv_AT_command_result.Name = "lv_AT_command_result";
            this.lv_AT_command_result.ShowItemToolTips = true;
            this.lv_AT_command_result.Size = new System.Drawing.Size(468, 391);
            this.lv_AT_command_result.TabIndex = 46;
            this.lv_AT_command_result.UseCompatibleStateImageBehavior = false;
            this.lv_AT_command_result.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Width = 1000;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Width = 5;
            // 
            // bt_radio_switch_on
            // 
            this.bt_radio_switch_on.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_radio_switch_on.ForeColor = System.Drawing.Color.White;
            this.bt_radio_switch_on.Location = new System.Drawing.Point(33, 32);
            this.bt_radio_switch_on.Margin = new System.Windows.Forms.Padding(2);
            this.bt_radio_switch_on.Name = "bt_radio_switch_on";
            this.bt_radio_switch_on.Size = new System.Drawing.Size(150, 49);
            this.bt_radio_switch_on.TabIndex = 45;
            this.bt_radio_switch_on.Text = "Switch ON";
            this.bt_radio_switch_on.UseVisualStyleBackColor = false;
            this.bt_radio_switch_on.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_radio_switch_off
            // 
            this.bt_radio_switch_off.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_radio_switch_off.ForeColor = System.Drawing.Color.White;
            this.bt_radio_switch_off.Location = new System.Drawing.Point(200, 32);
            this.bt_radio_switch_off.Margin = new System.Windows.Forms.Padding(2);
            this.bt_radio_switch_off.Name = "bt_radio_switch_off";
            this.bt_radio_switch_off.Size = new System.Drawing.Size(150, 49);
            this.bt_radio_switch_off.TabIndex = 44;
            this.bt_radio_switch_off.Text = "Switch OFF";
            this.bt_radio_switch_off.UseVisualStyleBackColor = false;
            this.bt_radio_switch_off.Click += new System.EventHandler(this.on_click_event);
            // 
            // tpModemCommands
            // 
            this.tpModemCommands.Controls.Add(this.bt_modem_command_clear);
            this.tpModemCommands.Controls.Add(this.cbRawModemCommand);
            this.tpModemCommands.Controls.Add(this.tbRawModemCommand);
            this.tpModemCommands.Controls.Add(this.bt_modem_command);
            this.tpModemCommands.Controls.Add(this.lv_modem_command_result);
            this.tpModemCommands.Location = new System.Drawing.Point(244, 4);
            this.tpModemCommands.Name = "tpModemCommands";
            this.tpModemCommands.Size = new System.Drawing.Size(769, 478);
            this.tpModemCommands.TabIndex = 9;
            this.tpModemCommands.Text = "Direct modem interface";
            this.tpModemCommands.UseVisualStyleBackColor = true;
            // 
            // bt_modem_command_clear
            // 
            this.bt_modem_command_clear.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_modem_command_clear.ForeColor = System.Drawing.Color.White;
            this.bt_modem_command_clear.Location = new System.Drawing.Point(62, 499);
            this.bt_modem_command_clear.Margin = new System.Windows.Forms.Padding(2);
            this.bt_modem_command_clear.Name = "bt_modem_command_clear";
            this.bt_modem_command_clear.Size = new System.Drawing.Size(150, 49);
            this.bt_modem_command_clear.TabIndex = 56;
            this.bt_modem_command_clear.Text = "Clear";
            this.bt_modem_command_clear.UseVisualStyleBackColor = false;
            this.bt_modem_command_clear.Click += new System.EventHandler(this.on_click_event);
            // 
            // cbRawModemCommand
            // 
            this.cbRawModemCommand.FormattingEnabled = true;
            this.cbRawModemCommand.Location = new System.Drawing.Point(816, 22);
            this.cbRawModemCommand.Margin = new System.Windows.Forms.Padding(2);
            this.cbRawModemCommand.Name = "cbRawModemCommand";
            this.cbRawModemCommand.Size = new System.Drawing.Size(157, 24);
            this.cbRawModemCommand.TabIndex = 55;
            // 
            // tbRawModemCommand
            // 
            this.tbRawModemCommand.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tbRawModemCommand.Location = new System.Drawing.Point(562, 22);
            this.tbRawModemCommand.Margin = new System.Windows.Forms.Padding(2);
            this.tbRawModemCommand.Name = "tbRawModemCommand";
            this.tbRawModemCommand.Size = new System.Drawing.Size(250, 23);
            this.tbRawModemCommand.TabIndex = 54;
            // 
            // bt_modem_command
            // 
            this.bt_modem_command.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_modem_command.ForeColor = System.Drawing.Color.White;
            this.bt_modem_command.Location = new System.Drawing.Point(562, 51);
            this.bt_modem_command.Margin = new System.Windows.Forms.Padding(2);
            this.bt_modem_command.Name = "bt_modem_command";
            this.bt_modem_command.Size = new System.Drawing.Size(250, 50);
            this.bt_modem_command.TabIndex = 53;
            this.bt_modem_command.Text = "send command";
            this.bt_modem_command.UseVisualStyleBackColor = false;
            this.bt_modem_command.Click += new System.EventHandler(this.on_click_event);
            // 
            // lv_modem_command_result
            // 
            this.lv_modem_command_result.AutoArrange = false;
            this.lv_modem_command_result.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4});
            this.lv_modem_command_result.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lv_modem_command_result.HideSelection = false;
            this.lv_modem_command_result.HoverSelection = true;
            this.lv_modem_command_result.Location = new System.Drawing.Point(62, 22);
            this.lv_modem_command_result.Margin = new System.Windows.Forms.Padding(2);
            this.lv_modem_command_result.Name = "lv_modem_command_result";
            this.lv_modem_command_result.ShowItemToolTips = true;
            this.lv_modem_command_result.Size = new System.Drawing.Size(468, 473);
            this.lv_modem_command_result.TabIndex = 52;
            this.lv_modem_command_result.UseCompatibleStateImageBehavior = false;
            this.lv_modem_command_result.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Width = 1000;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Width = 5;
            // 
            // tpProduction
            // 
            this.tpProduction.BackColor = System.Drawing.Color.White;
            this.tpProduction.Controls.Add(this.cb_productiontest_preconfig);
            this.tpProduction.Controls.Add(this.label45);
            this.tpProduction.Controls.Add(this.bt_start_productiontest);
            this.tpProduction.Controls.Add(this.gb_productiontest_results);
            this.tpProduction.Controls.Add(this.gbModemSettings);
            this.tpProduction.Location = new System.Drawing.Point(244, 4);
            this.tpProduction.Name = "tpProduction";
            this.tpProduction.Size = new System.Drawing.Size(769, 478);
            this.tpProduction.TabIndex = 3;
            this.tpProduction.Text = "production test";
            // 
            // cb_productiontest_preconfig
            // 
            this.cb_productiontest_preconfig.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cb_productiontest_preconfig.Font = new System.Drawing.Font("Bahnschrift", 12F);
            this.cb_productiontest_preconfig.ForeColor = System.Drawing.Color.DarkRed;
            this.cb_productiontest_preconfig.FormattingEnabled = true;
            this.cb_productiontest_preconfig.Location = new System.Drawing.Point(150, 11);
            this.cb_productiontest_preconfig.Name = "cb_productiontest_preconfig";
            this.cb_productiontest_preconfig.Size = new System.Drawing.Size(200, 27);
            this.cb_productiontest_preconfig.TabIndex = 33;
            this.cb_productiontest_preconfig.SelectedIndexChanged += new System.EventHandler(this.selected_index_changed);
            // 
            // label45
            // 
            this.label45.AutoSize = true;
            this.label45.Font = new System.Drawing.Font("Bahnschrift", 12F);
            this.label45.ForeColor = System.Drawing.Color.DarkRed;
            this.label45.Location = new System.Drawing.Point(14, 14);
            this.label45.Name = "label45";
            this.label45.Size = new System.Drawing.Size(130, 19);
            this.label45.TabIndex = 32;
            this.label45.Text = "Load pre-config:";
            // 
            // bt_start_productiontest
            // 
            this.bt_start_productiontest.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_start_productiontest.Font = new System.Drawing.Font("Bahnschrift", 12F, System.Drawing.FontStyle.Bold);
            this.bt_start_productiontest.ForeColor = System.Drawing.Color.White;
            this.bt_start_productiontest.Location = new System.Drawing.Point(3, 423);
            this.bt_start_productiontest.Name = "bt_start_productiontest";
            this.bt_start_productiontest.Size = new System.Drawing.Size(435, 78);
            this.bt_start_productiontest.TabIndex = 31;
            this.bt_start_productiontest.Text = "Start Productiontest";
            this.bt_start_productiontest.UseVisualStyleBackColor = false;
            this.bt_start_productiontest.Click += new System.EventHandler(this.on_click_event);
            // 
            // gb_productiontest_results
            // 
            this.gb_productiontest_results.Controls.Add(this.lv_productiontest_results);
            this.gb_productiontest_results.Location = new System.Drawing.Point(500, 3);
            this.gb_productiontest_results.Name = "gb_productiontest_results";
            this.gb_productiontest_results.Size = new System.Drawing.Size(518, 629);
            this.gb_productiontest_results.TabIndex = 30;
            this.gb_productiontest_results.TabStop = false;
            this.gb_productiontest_results.Text = "Test results:";
            // 
            // lv_productiontest_results
            // 
            this.lv_productiontest_results.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lv_productiontest_results.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.cMessage,
            this.cResult});
            this.lv_productiontest_results.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lv_productiontest_results.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lv_productiontest_results.HideSelection = false;
            this.lv_productiontest_results.Location = new System.Drawing.Point(3, 19);
            this.lv_productiontest_results.Name = "lv_productiontest_results";
            this.lv_productiontest_results.Size = new System.Drawing.Size(512, 607);
            this.lv_productiontest_results.TabIndex = 6;
            this.lv_productiontest_results.UseCompatibleStateImageBehavior = false;
            this.lv_productiontest_results.View = System.Windows.Forms.View.Details;
            // 
            // cMessage
            // 
            this.cMessage.Width = 300;
            // 
            // cResult
            // 
            this.cResult.Width = 150;
            // 
            // gbModemSettings
            // 
            this.gbModemSettings.Controls.Add(this.lbl_sensor_connections);
            this.gbModemSettings.Controls.Add(this.label44);
            this.gbModemSettings.Controls.Add(this.cb_qr_page_productiontest);
            this.gbModemSettings.Controls.Add(this.lbl_qr_page_productiontest);
            this.gbModemSettings.Controls.Add(this.cb_ntp_server_productiontest);
            this.gbModemSettings.Controls.Add(this.label15);
            this.gbModemSettings.Controls.Add(this.tb_serialnumber_productiontest);
            this.gbModemSettings.Controls.Add(this.cb_mqtt_port_productiontest);
            this.gbModemSettings.Controls.Add(this.cb_mqtt_address_productiontest);
            this.gbModemSettings.Controls.Add(this.cb_apn_address_productiontest);
            this.gbModemSettings.Controls.Add(this.label11);
            this.gbModemSettings.Controls.Add(this.label12);
            this.gbModemSettings.Controls.Add(this.label13);
            this.gbModemSettings.Controls.Add(this.cb_art_name_productiontest);
            this.gbModemSettings.Controls.Add(this.cb_art_number_productiontest);
            this.gbModemSettings.Controls.Add(this.label8);
            this.gbModemSettings.Controls.Add(this.label7);
            this.gbModemSettings.Controls.Add(this.label4);
            this.gbModemSettings.Location = new System.Drawing.Point(3, 69);
            this.gbModemSettings.Name = "gbModemSettings";
            this.gbModemSettings.Size = new System.Drawing.Size(435, 328);
            this.gbModemSettings.TabIndex = 3;
            this.gbModemSettings.TabStop = false;
            this.gbModemSettings.Text = "Modem Settings";
            // 
            // lbl_sensor_connections
            // 
            this.lbl_sensor_connections.Font = new System.Drawing.Font("Bahnschrift Light", 10F);
            this.lbl_sensor_connections.Location = new System.Drawing.Point(161, 112);
            this.lbl_sensor_connections.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbl_sensor_connections.Name = "lbl_sensor_connections";
            this.lbl_sensor_connections.Size = new System.Drawing.Size(250, 45);
            this.lbl_sensor_connections.TabIndex = 20;
            this.lbl_sensor_connections.Text = "> Diver\r\n";
            this.lbl_sensor_connections.Click += new System.EventHandler(this.on_click_event);
            // 
            // label44
            // 
            this.label44.AutoSize = true;
            this.label44.Location = new System.Drawing.Point(37, 112);
            this.label44.Name = "label44";
            this.label44.Size = new System.Drawing.Size(124, 16);
            this.label44.TabIndex = 19;
            this.label44.Text = "Sensor connections:";
            // 
            // cb_qr_page_productiontest
            // 
            this.cb_qr_page_productiontest.FormattingEnabled = true;
            this.cb_qr_page_productiontest.Location = new System.Drawing.Point(164, 281);
            this.cb_qr_page_productiontest.Name = "cb_qr_page_productiontest";
            this.cb_qr_page_productiontest.Size = new System.Drawing.Size(250, 24);
            this.cb_qr_page_productiontest.TabIndex = 18;
            this.cb_qr_page_productiontest.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // lbl_qr_page_productiontest
            // 
            this.lbl_qr_page_productiontest.AutoSize = true;
            this.lbl_qr_page_productiontest.Location = new System.Drawing.Point(37, 284);
            this.lbl_qr_page_productiontest.Name = "lbl_qr_page_productiontest";
            this.lbl_qr_page_productiontest.Size = new System.Drawing.Size(79, 16);
            this.lbl_qr_page_productiontest.TabIndex = 17;
            this.lbl_qr_page_productiontest.Text = "QR address:";
            // 
            // cb_ntp_server_productiontest
            // 
            this.cb_ntp_server_productiontest.FormattingEnabled = true;
            this.cb_ntp_server_productiontest.Location = new System.Drawing.Point(164, 251);
            this.cb_ntp_server_productiontest.Name = "cb_ntp_server_productiontest";
            this.cb_ntp_server_productiontest.Size = new System.Drawing.Size(250, 24);
            this.cb_ntp_server_productiontest.TabIndex = 16;
            this.cb_ntp_server_productiontest.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_ntp_server_productiontest.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(37, 253);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(77, 16);
            this.label15.TabIndex = 15;
            this.label15.Text = "NTP server:";
            // 
            // tb_serialnumber_productiontest
            // 
            this.tb_serialnumber_productiontest.Location = new System.Drawing.Point(164, 82);
            this.tb_serialnumber_productiontest.Name = "tb_serialnumber_productiontest";
            this.tb_serialnumber_productiontest.Size = new System.Drawing.Size(250, 23);
            this.tb_serialnumber_productiontest.TabIndex = 12;
            this.tb_serialnumber_productiontest.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // cb_mqtt_port_productiontest
            // 
            this.cb_mqtt_port_productiontest.FormattingEnabled = true;
            this.cb_mqtt_port_productiontest.Location = new System.Drawing.Point(164, 221);
            this.cb_mqtt_port_productiontest.Name = "cb_mqtt_port_productiontest";
            this.cb_mqtt_port_productiontest.Size = new System.Drawing.Size(250, 24);
            this.cb_mqtt_port_productiontest.TabIndex = 11;
            this.cb_mqtt_port_productiontest.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_mqtt_port_productiontest.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // cb_mqtt_address_productiontest
            // 
            this.cb_mqtt_address_productiontest.FormattingEnabled = true;
            this.cb_mqtt_address_productiontest.Location = new System.Drawing.Point(164, 190);
            this.cb_mqtt_address_productiontest.Name = "cb_mqtt_address_productiontest";
            this.cb_mqtt_address_productiontest.Size = new System.Drawing.Size(250, 24);
            this.cb_mqtt_address_productiontest.TabIndex = 10;
            this.cb_mqtt_address_productiontest.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_mqtt_address_productiontest.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // cb_apn_address_productiontest
            // 
            this.cb_apn_address_productiontest.FormattingEnabled = true;
            this.cb_apn_address_productiontest.Location = new System.Drawing.Point(164, 161);
            this.cb_apn_address_productiontest.Name = "cb_apn_address_productiontest";
            this.cb_apn_address_productiontest.Size = new System.Drawing.Size(250, 24);
            this.cb_apn_address_productiontest.TabIndex = 9;
            this.cb_apn_address_productiontest.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_apn_address_productiontest.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(37, 224);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(114, 16);
            this.label11.TabIndex = 8;
            this.label11.Text = "MQTT Portnumber:";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(37, 194);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(86, 16);
            this.label12.TabIndex = 7;
            this.label12.Text = "MQTT Broker:";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(37, 164);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(78, 16);
            this.label13.TabIndex = 6;
            this.label13.Text = "APN setting:";
            // 
            // cb_art_name_productiontest
            // 
            this.cb_art_name_productiontest.FormattingEnabled = true;
            this.cb_art_name_productiontest.Location = new System.Drawing.Point(164, 52);
            this.cb_art_name_productiontest.Name = "cb_art_name_productiontest";
            this.cb_art_name_productiontest.Size = new System.Drawing.Size(250, 24);
            this.cb_art_name_productiontest.TabIndex = 4;
            this.cb_art_name_productiontest.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_art_name_productiontest.SelectedIndexChanged += new System.EventHandler(this.selected_index_changed);
            this.cb_art_name_productiontest.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // cb_art_number_productiontest
            // 
            this.cb_art_number_productiontest.FormattingEnabled = true;
            this.cb_art_number_productiontest.Location = new System.Drawing.Point(164, 22);
            this.cb_art_number_productiontest.Name = "cb_art_number_productiontest";
            this.cb_art_number_productiontest.Size = new System.Drawing.Size(250, 24);
            this.cb_art_number_productiontest.TabIndex = 3;
            this.cb_art_number_productiontest.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_art_number_productiontest.SelectedIndexChanged += new System.EventHandler(this.selected_index_changed);
            this.cb_art_number_productiontest.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(37, 85);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(95, 16);
            this.label8.TabIndex = 2;
            this.label8.Text = "Serial Number:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(37, 55);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(69, 16);
            this.label7.TabIndex = 1;
            this.label7.Text = "Art. Name:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(37, 25);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(81, 16);
            this.label4.TabIndex = 0;
            this.label4.Text = "Art. Number:";
            // 
            // tpStickers
            // 
            this.tpStickers.Controls.Add(this.bt_check_stickers);
            this.tpStickers.Controls.Add(this.bt_preview_stickers);
            this.tpStickers.Controls.Add(this.tb_stickers_qrtext);
            this.tpStickers.Controls.Add(this.tb_stickers_comment);
            this.tpStickers.Controls.Add(this.cb_stickers_artname);
            this.tpStickers.Controls.Add(this.cb_stickers_artnumber);
            this.tpStickers.Controls.Add(this.tb_stickers_serialnumber);
            this.tpStickers.Controls.Add(this.label20);
            this.tpStickers.Controls.Add(this.label19);
            this.tpStickers.Controls.Add(this.label18);
            this.tpStickers.Controls.Add(this.label17);
            this.tpStickers.Controls.Add(this.label16);
            this.tpStickers.Controls.Add(this.bt_print_stickers);
            this.tpStickers.Controls.Add(this.pbx_sticker_preview);
            this.tpStickers.Location = new System.Drawing.Point(244, 4);
            this.tpStickers.Name = "tpStickers";
            this.tpStickers.Size = new System.Drawing.Size(769, 478);
            this.tpStickers.TabIndex = 4;
            this.tpStickers.Text = "stickers";
            this.tpStickers.UseVisualStyleBackColor = true;
            // 
            // bt_check_stickers
            // 
            this.bt_check_stickers.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_check_stickers.Font = new System.Drawing.Font("Bahnschrift", 12F, System.Drawing.FontStyle.Bold);
            this.bt_check_stickers.ForeColor = System.Drawing.Color.White;
            this.bt_check_stickers.Location = new System.Drawing.Point(208, 409);
            this.bt_check_stickers.Name = "bt_check_stickers";
            this.bt_check_stickers.Size = new System.Drawing.Size(118, 78);
            this.bt_check_stickers.TabIndex = 15;
            this.bt_check_stickers.Text = "Check stickers";
            this.bt_check_stickers.UseVisualStyleBackColor = false;
            this.bt_check_stickers.Click += new System.EventHandler(this.on_click_event);
            // 
            // bt_preview_stickers
            // 
            this.bt_preview_stickers.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_preview_stickers.Font = new System.Drawing.Font("Bahnschrift", 12F, System.Drawing.FontStyle.Bold);
            this.bt_preview_stickers.ForeColor = System.Drawing.Color.White;
            this.bt_preview_stickers.Location = new System.Drawing.Point(208, 325);
            this.bt_preview_stickers.Name = "bt_preview_stickers";
            this.bt_preview_stickers.Size = new System.Drawing.Size(118, 78);
            this.bt_preview_stickers.TabIndex = 13;
            this.bt_preview_stickers.Text = "Preview test stickers";
            this.bt_preview_stickers.UseVisualStyleBackColor = false;
            this.bt_preview_stickers.Click += new System.EventHandler(this.on_click_event);
            // 
            // tb_stickers_qrtext
            // 
            this.tb_stickers_qrtext.Location = new System.Drawing.Point(126, 165);
            this.tb_stickers_qrtext.Multiline = true;
            this.tb_stickers_qrtext.Name = "tb_stickers_qrtext";
            this.tb_stickers_qrtext.Size = new System.Drawing.Size(200, 122);
            this.tb_stickers_qrtext.TabIndex = 12;
            this.tb_stickers_qrtext.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // tb_stickers_comment
            // 
            this.tb_stickers_comment.Location = new System.Drawing.Point(126, 136);
            this.tb_stickers_comment.Name = "tb_stickers_comment";
            this.tb_stickers_comment.Size = new System.Drawing.Size(200, 23);
            this.tb_stickers_comment.TabIndex = 11;
            this.tb_stickers_comment.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // cb_stickers_artname
            // 
            this.cb_stickers_artname.FormattingEnabled = true;
            this.cb_stickers_artname.Location = new System.Drawing.Point(126, 106);
            this.cb_stickers_artname.Name = "cb_stickers_artname";
            this.cb_stickers_artname.Size = new System.Drawing.Size(200, 24);
            this.cb_stickers_artname.TabIndex = 10;
            this.cb_stickers_artname.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_stickers_artname.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // cb_stickers_artnumber
            // 
            this.cb_stickers_artnumber.FormattingEnabled = true;
            this.cb_stickers_artnumber.Location = new System.Drawing.Point(126, 76);
            this.cb_stickers_artnumber.Name = "cb_stickers_artnumber";
            this.cb_stickers_artnumber.Size = new System.Drawing.Size(200, 24);
            this.cb_stickers_artnumber.TabIndex = 9;
            this.cb_stickers_artnumber.DropDown += new System.EventHandler(this.dropdown_event);
            this.cb_stickers_artnumber.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // tb_stickers_serialnumber
            // 
            this.tb_stickers_serialnumber.Location = new System.Drawing.Point(126, 47);
            this.tb_stickers_serialnumber.Name = "tb_stickers_serialnumber";
            this.tb_stickers_serialnumber.Size = new System.Drawing.Size(200, 23);
            this.tb_stickers_serialnumber.TabIndex = 8;
            this.tb_stickers_serialnumber.TextChanged += new System.EventHandler(this.textchanged_event);
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(25, 168);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(53, 16);
            this.label20.TabIndex = 7;
            this.label20.Text = "QR text:";
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(25, 139);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(66, 16);
            this.label19.TabIndex = 6;
            this.label19.Text = "Comment:";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(25, 109);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(69, 16);
            this.label18.TabIndex = 5;
            this.label18.Text = "Art. Name:";
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(25, 79);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(81, 16);
            this.label17.TabIndex = 4;
            this.label17.Text = "Art. Number:";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(25, 50);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(95, 16);
            this.label16.TabIndex = 3;
            this.label16.Text = "Serial Number:";
            // 
            // bt_print_stickers
            // 
            this.bt_print_stickers.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_print_stickers.Font = new System.Drawing.Font("Bahnschrift", 12F, System.Drawing.FontStyle.Bold);
            this.bt_print_stickers.ForeColor = System.Drawing.Color.White;
            this.bt_print_stickers.Location = new System.Drawing.Point(28, 325);
            this.bt_print_stickers.Name = "bt_print_stickers";
            this.bt_print_stickers.Size = new System.Drawing.Size(118, 78);
            this.bt_print_stickers.TabIndex = 2;
            this.bt_print_stickers.Text = "Print test stickers";
            this.bt_print_stickers.UseVisualStyleBackColor = false;
            this.bt_print_stickers.Click += new System.EventHandler(this.on_click_event);
            // 
            // pbx_sticker_preview
            // 
            this.pbx_sticker_preview.Location = new System.Drawing.Point(400, 50);
            this.pbx_sticker_preview.Name = "pbx_sticker_preview";
            this.pbx_sticker_preview.Size = new System.Drawing.Size(250, 353);
            this.pbx_sticker_preview.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbx_sticker_preview.TabIndex = 14;
            this.pbx_sticker_preview.TabStop = false;
            // 
            // tpSettings
            // 
            this.tpSettings.Controls.Add(this.label42);
            this.tpSettings.Controls.Add(this.num_xdimension);
            this.tpSettings.Controls.Add(this.cbPrinterSelect);
            this.tpSettings.Controls.Add(this.label1);
            this.tpSettings.Controls.Add(this.txtBaroValue);
            this.tpSettings.Controls.Add(this.btReadPower);
            this.tpSettings.Controls.Add(this.btReadBaro);
            this.tpSettings.Controls.Add(this.cbPowerCOM);
            this.tpSettings.Controls.Add(this.cbBaroCOM);
            this.tpSettings.Controls.Add(this.label10);
            this.tpSettings.Controls.Add(this.label9);
            this.tpSettings.Controls.Add(this.label6);
            this.tpSettings.Location = new System.Drawing.Point(244, 4);
            this.tpSettings.Margin = new System.Windows.Forms.Padding(2);
            this.tpSettings.Name = "tpSettings";
            this.tpSettings.Size = new System.Drawing.Size(769, 478);
            this.tpSettings.TabIndex = 6;
            this.tpSettings.Text = "SETTINGS";
            this.tpSettings.UseVisualStyleBackColor = true;
            // 
            // label42
            // 
            this.label42.AutoSize = true;
            this.label42.Location = new System.Drawing.Point(17, 221);
            this.label42.Name = "label42";
            this.label42.Size = new System.Drawing.Size(99, 16);
            this.label42.TabIndex = 12;
            this.label42.Text = "QR XDimension:";
            // 
            // num_xdimension
            // 
            this.num_xdimension.DecimalPlaces = 3;
            this.num_xdimension.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.num_xdimension.Location = new System.Drawing.Point(150, 219);
            this.num_xdimension.Name = "num_xdimension";
            this.num_xdimension.Size = new System.Drawing.Size(118, 23);
            this.num_xdimension.TabIndex = 11;
            this.num_xdimension.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.num_xdimension.Value = new decimal(new int[] {
            23,
            0,
            0,
            131072});
            this.num_xdimension.ValueChanged += new System.EventHandler(this.textchanged_event);
            // 
            // cbPrinterSelect
            // 
            this.cbPrinterSelect.FormattingEnabled = true;
            this.cbPrinterSelect.Location = new System.Drawing.Point(83, 162);
            this.cbPrinterSelect.Margin = new System.Windows.Forms.Padding(2);
            this.cbPrinterSelect.Name = "cbPrinterSelect";
            this.cbPrinterSelect.Size = new System.Drawing.Size(185, 24);
            this.cbPrinterSelect.TabIndex = 10;
            this.cbPrinterSelect.DropDown += new System.EventHandler(this.dropdown_event);
            this.cbPrinterSelect.SelectedIndexChanged += new System.EventHandler(this.selected_index_changed);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 162);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(51, 16);
            this.label1.TabIndex = 9;
            this.label1.Text = "Printer:";
            // 
            // txtBaroValue
            // 
            this.txtBaroValue.Location = new System.Drawing.Point(367, 65);
            this.txtBaroValue.Margin = new System.Windows.Forms.Padding(2);
            this.txtBaroValue.Name = "txtBaroValue";
            this.txtBaroValue.Size = new System.Drawing.Size(101, 23);
            this.txtBaroValue.TabIndex = 8;
            this.txtBaroValue.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtBaroValue_KeyDown);
            // 
            // btReadPower
            // 
            this.btReadPower.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.btReadPower.Enabled = false;
            this.btReadPower.ForeColor = System.Drawing.Color.White;
            this.btReadPower.Location = new System.Drawing.Point(283, 97);
            this.btReadPower.Margin = new System.Windows.Forms.Padding(2);
            this.btReadPower.Name = "btReadPower";
            this.btReadPower.Size = new System.Drawing.Size(67, 23);
            this.btReadPower.TabIndex = 7;
            this.btReadPower.Text = "READ";
            this.btReadPower.UseVisualStyleBackColor = false;
            // 
            // btReadBaro
            // 
            this.btReadBaro.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.btReadBaro.ForeColor = System.Drawing.Color.White;
            this.btReadBaro.Location = new System.Drawing.Point(283, 65);
            this.btReadBaro.Margin = new System.Windows.Forms.Padding(2);
            this.btReadBaro.Name = "btReadBaro";
            this.btReadBaro.Size = new System.Drawing.Size(67, 23);
            this.btReadBaro.TabIndex = 6;
            this.btReadBaro.Text = "READ";
            this.btReadBaro.UseVisualStyleBackColor = false;
            this.btReadBaro.Click += new System.EventHandler(this.on_click_event);
            // 
            // cbPowerCOM
            // 
            this.cbPowerCOM.Enabled = false;
            this.cbPowerCOM.FormattingEnabled = true;
            this.cbPowerCOM.Location = new System.Drawing.Point(150, 97);
            this.cbPowerCOM.Margin = new System.Windows.Forms.Padding(2);
            this.cbPowerCOM.Name = "cbPowerCOM";
            this.cbPowerCOM.Size = new System.Drawing.Size(118, 24);
            this.cbPowerCOM.TabIndex = 5;
            this.cbPowerCOM.DropDown += new System.EventHandler(this.dropdown_event);
            this.cbPowerCOM.SelectedIndexChanged += new System.EventHandler(this.selected_index_changed);
            // 
            // cbBaroCOM
            // 
            this.cbBaroCOM.FormattingEnabled = true;
            this.cbBaroCOM.Location = new System.Drawing.Point(150, 65);
            this.cbBaroCOM.Margin = new System.Windows.Forms.Padding(2);
            this.cbBaroCOM.Name = "cbBaroCOM";
            this.cbBaroCOM.Size = new System.Drawing.Size(118, 24);
            this.cbBaroCOM.TabIndex = 4;
            this.cbBaroCOM.DropDown += new System.EventHandler(this.dropdown_event);
            this.cbBaroCOM.SelectedIndexChanged += new System.EventHandler(this.selected_index_changed);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(17, 65);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(99, 16);
            this.label10.TabIndex = 3;
            this.label10.Text = "Baro reference:";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Enabled = false;
            this.label9.Location = new System.Drawing.Point(17, 97);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(89, 16);
            this.label9.TabIndex = 2;
            this.label9.Text = "Power Supply:";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Bahnschrift", 12F, System.Drawing.FontStyle.Underline);
            this.label6.Location = new System.Drawing.Point(7, 6);
            this.label6.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(81, 19);
            this.label6.TabIndex = 0;
            this.label6.Text = "SETTINGS";
            // 
            // tpAbout
            // 
            this.tpAbout.Controls.Add(this.button4);
            this.tpAbout.Controls.Add(this.bt_goto_local);
            this.tpAbout.Controls.Add(this.tb_about);
            this.tpAbout.Controls.Add(this.pictureBox1);
            this.tpAbout.Location = new System.Drawing.Point(244, 4);
            this.tpAbout.Name = "tpAbout";
            this.tpAbout.Size = new System.Drawing.Size(769, 478);
            this.tpAbout.TabIndex = 5;
            this.tpAbout.Text = "about";
            this.tpAbout.UseVisualStyleBackColor = true;
            // 
            // button4
            // 
            this.button4.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.button4.ForeColor = System.Drawing.Color.White;
            this.button4.Location = new System.Drawing.Point(833, 376);
            this.button4.Margin = new System.Windows.Forms.Padding(2);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(150, 75);
            this.button4.TabIndex = 13;
            this.button4.Text = "Open User Manual";
            this.button4.UseVisualStyleBackColor = false;
            // 
            // bt_goto_local
            // 
            this.bt_goto_local.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(81)))), ((int)(((byte)(147)))));
            this.bt_goto_local.ForeColor = System.Drawing.Color.White;
            this.bt_goto_local.Location = new System.Drawing.Point(833, 455);
            this.bt_goto_local.Margin = new System.Windows.Forms.Padding(2);
            this.bt_goto_local.Name = "bt_goto_local";
            this.bt_goto_local.Size = new System.Drawing.Size(150, 75);
            this.bt_goto_local.TabIndex = 12;
            this.bt_goto_local.Text = "Local File location";
            this.bt_goto_local.UseVisualStyleBackColor = false;
            this.bt_goto_local.Click += new System.EventHandler(this.on_click_event);
            // 
            // tb_about
            // 
            this.tb_about.Enabled = false;
            this.tb_about.Location = new System.Drawing.Point(57, 169);
            this.tb_about.Margin = new System.Windows.Forms.Padding(2);
            this.tb_about.Multiline = true;
            this.tb_about.Name = "tb_about";
            this.tb_about.Size = new System.Drawing.Size(393, 113);
            this.tb_about.TabIndex = 3;
            this.tb_about.Text = "Prime Pro servicetool\r\n\r\n(C) Royal Quametec 2025";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(7, 6);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(2);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(515, 148);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // lbl_debug
            // 
            this.lbl_debug.AutoSize = true;
            this.lbl_debug.Font = new System.Drawing.Font("Bahnschrift", 18F, System.Drawing.FontStyle.Underline);
            this.lbl_debug.ForeColor = System.Drawing.Color.Red;
            this.lbl_debug.Location = new System.Drawing.Point(508, -4);
            this.lbl_debug.Name = "lbl_debug";
            this.lbl_debug.Size = new System.Drawing.Size(334, 29);
            this.lbl_debug.TabIndex = 3;
            this.lbl_debug.Text = " --- R&D DEBUG VERSION!! ---";
            this.lbl_debug.UseMnemonic = false;
            // 
            // Frm_Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(1154, 661);
            this.Controls.Add(this.lbl_debug);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.tbDataLog);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Frm_Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Royal Quametec - GDT Pro Configtool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Frm_Main_FormClosing);
            this.Load += new System.EventHandler(this.Frm_Main_Load);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.tbDataLog.ResumeLayout(false);
            this.tpDashboard.ResumeLayout(false);
            this.tpDashboard.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pb_modem_time)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_modem_status)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.tpModemInfo.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nud_server_port)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nud_NTP_port)).EndInit();
            this.tpNetworkSettings.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.tpLoggerSettings.ResumeLayout(false);
            this.tpLoggerSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nud_send_delay)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nud_sensor_warmup_time)).EndInit();
            this.tpModemLog.ResumeLayout(false);
            this.tpModemLog.PerformLayout();
            this.tpDataLog.ResumeLayout(false);
            this.tpDataLog.PerformLayout();
            this.tpAtCommands.ResumeLayout(false);
            this.tpAtCommands.PerformLayout();
            this.tpModemCommands.ResumeLayout(false);
            this.tpModemCommands.PerformLayout();
            this.tpProduction.ResumeLayout(false);
            this.tpProduction.PerformLayout();
            this.gb_productiontest_results.ResumeLayout(false);
            this.gbModemSettings.ResumeLayout(false);
            this.gbModemSettings.PerformLayout();
            this.tpStickers.ResumeLayout(false);
            this.tpStickers.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbx_sticker_preview)).EndInit();
            this.tpSettings.ResumeLayout(false);
            this.tpSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.num_xdimension)).EndInit();
            this.tpAbout.ResumeLayout(false);
            this.tpAbout.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
