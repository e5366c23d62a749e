/*
 * Turns clicks on the device controls into queued device frames, and reads the device's replies
 * back into those controls. on_click_device_job builds frames with a fresh T400 and hands them to
 * rx_thread, most often a write followed by a read of the same parameter so that the reply
 * refreshes the controls. process_rx_jobs receives every reply and stores it in last_reply. For
 * read replies it parses the comma-separated hex fields into the controls and keeps the numeric,
 * option and logging field arrays. get_general_options and get_logging start from those kept
 * arrays and overlay only what the controls set, so fields without a control go back as last read.
 * read_sensors runs on a pool thread, polls last_reply through wait_reply and posts its text back
 * with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using nordavik.ANT_Protocol;
using nordavik.AT_Interface;
using nordavik.general;
using nordavik.modem;
using nordavik.production_test;
using nordavik.WELTALOR_platform;

namespace nordavik
{
    /// <summary>
    /// The device jobs of the dashboard, modem settings, sensor settings, log, AT console, modem
    /// console, network, firmware, barometer and about controls, and what their replies show.
    /// Reply fields (hex unless text), as the production test writes them:
    /// 20 text parameters, listed 01..0A: APN address, server, publish topic, serial number,
    ///    subscribe topic, NTP server, APN user, APN password, client id, user password;
    /// 21 numeric: server port (2 bytes), 4 reserved, NTP port (2 bytes), 3 reserved;
    /// 08 general options: 0 connection bits (01 NTP sync, 02 local time, 04 MQTT else FTP, 08 FTP
    ///    header, 10 retry on error, 20 extended timeouts), 1 sensor bits (01 power, 02 pressure
    ///    compensation, 04 test at startup, 08 12 V else 5 V), 2 probe warm-up (s), 3 time zone
    ///    (hours, signed), the rest kept;
    /// 02 logging: interval hh,mm,ss, save every n, send every n intervals, 00, start hh,mm, wakeup
    ///    delay (s, 2 bytes).
    /// </summary>
    public partial class Frm_Main
    {
        /// <summary>
        /// The interval lists' entries in seconds; the last entry, "custom", keeps what was read.
        /// </summary>
        static readonly int[] interval_seconds = { 0, 60, 300, 600, 900, 1800, 3600, 7200, 14400, 21600, 43200, 86400 };

        /// <summary>
        /// These are the starting fields until a GENERAL_OPTIONS reply with at least eight fields
        /// replaces the whole array. get_general_options clones it and overlays only the bits and
        /// fields the controls set, so connection bits outside 0x3F, sensor bits outside 0x0F and
        /// fields 4 onward come from here or from the latest reply.
        /// </summary>
        static string[] general_options = "85,08,06,01,04,00,00,00".Split(',');
        /// <summary>
        /// These ten logging fields are replaced whole by each LOGGING reply that has at least ten
        /// fields. get_logging never changes fields 3 and 5, and it keeps fields 0-2 and 4 when no
        /// list entry is chosen.
        /// </summary>
        static string[] logging = "01,00,00,01,18,00,06,00,00,0F".Split(',');
        /// <summary>
        /// A write changes only fields 0-1 (server port) and 6-7 (NTP port) in a clone, so the
        /// other fields go back exactly as last read.
        /// </summary>
        static string[] numeric_parameters = "07,5B,00,00,00,00,00,7B,20,20,20".Split(',');

        /// <summary>
        /// The latest reply, read by the jobs that wait for one; the header a console command waits for.
        /// </summary>
        static T400.command last_reply;
        /// <summary>
        /// Null means no console command is waiting. The modem console job sets it, and the first
        /// reply whose header matches clears it, so only that one reply is listed.
        /// </summary>
        static string console_header = null;

        /// <summary>
        /// Runs the job of a control; false when the control has none here.
        /// </summary>
        bool on_click_device_job(object sender)
        {
            // Frames built here are handed to rx_thread; the controls change only when
            // process_rx_jobs sees the replies.
            T400 t400 = new T400();

            /* dashboard */
            if (sender == bt_set_time)
            {
                // The device keeps local time or UTC, as the clock-usage toggle says.
                DateTime now = tgb_clock_usage.Checked ? DateTime.Now : DateTime.UtcNow;
                // Each part goes as two hex digits, the year less 2000, so hour 14 goes as 0E; the
                // device clock is read back right after the write.
                rx_thread.add_commands(new List<byte[]>() {
                    t400.write_parameter(T400.parameters.DATE_TIME, hex_fields(now.Year - 2000, now.Month, now.Day, now.Hour, now.Minute, now.Second)),
                    t400.read_parameter(T400.parameters.DATE_TIME) });
            }
            else if (sender == bt_start_engine || sender == bt_stop_engine)
            {
                // START or STOP is chosen by the clicked button, and a STATUS read is queued right
                // after the action.
                rx_thread.add_commands(new List<byte[]>() {
                    t400.execute_command(sender == bt_start_engine ? T400.actions.START : T400.actions.STOP),
                    t400.read_parameter(T400.parameters.STATUS) });
            }
            else if (sender == bt_reset_modem)
            {
                // Only the action is queued, with no read after it.
                rx_thread.add_command(t400.execute_command(T400.actions.RESET));
            }
            else if (sender == lbl_serialnumber_1 || sender == lbl_serialnumber_2)
            {
                // The serial number is text parameter 04; the reply fills both labels.
                rx_thread.add_command(t400.read_parameter(T400.parameters.COMMUNICATION_TEXT_PARAMETERS));
            }

            /* modem settings */
            else if (sender == bt_read_modem_settings)
            {
                // Each reply fills its controls in process_rx_jobs. The numeric and general-option
                // replies also replace the kept arrays that the next write starts from, so reading
                // first keeps the reserved fields true to the device.
                rx_thread.add_commands(new List<byte[]>() {
                    t400.read_parameter(T400.parameters.COMMUNICATION_TEXT_PARAMETERS),
                    t400.read_parameter(T400.parameters.COMMUNICATION_NUMERIC_PARAMETERS),
                    t400.read_parameter(T400.parameters.GENERAL_OPTIONS) });
            }
            else if (sender == bt_write_modem_settings)
            {
                // The array is cloned so the kept array changes only when a reply comes in. Ports
                // go high byte first, so 8080 becomes 1F,90 in fields 0-1 or 6-7.
                string[] numeric = (string[])numeric_parameters.Clone();
                Array.Copy(hex_word((int)nud_server_port.Value), 0, numeric, 0, 2);
                Array.Copy(hex_word((int)nud_NTP_port.Value), 0, numeric, 6, 2);

                // Text parameters 03, 04, 05 and 09 are not written. The three reads at the end
                // refill the controls with what the device kept, and the option bits include the
                // sensor tab's toggles.
                rx_thread.add_commands(new List<byte[]>() {
                    t400.write_text_parameter("01", cb_apn_address.Text),
                    t400.write_text_parameter("02", cb_server_address.Text),
                    t400.write_text_parameter("06", tb_NTP_address.Text),
                    t400.write_text_parameter("07", cb_apn_username.Text),
                    t400.write_text_parameter("08", cb_apn_password.Text),
                    t400.write_text_parameter("0A", tb_user_password.Text),
                    t400.write_parameter(T400.parameters.COMMUNICATION_NUMERIC_PARAMETERS, new List<byte[]>() { Encoding.ASCII.GetBytes(string.Join(",", numeric)) }),
                    t400.write_parameter(T400.parameters.GENERAL_OPTIONS, new List<byte[]>() { Encoding.ASCII.GetBytes(string.Join(",", get_general_options())) }),
                    t400.read_parameter(T400.parameters.COMMUNICATION_TEXT_PARAMETERS),
                    t400.read_parameter(T400.parameters.COMMUNICATION_NUMERIC_PARAMETERS),
                    t400.read_parameter(T400.parameters.GENERAL_OPTIONS) });
            }
            else if (sender == bt_firmware_update)
            {
                // The dialog is modal, so the job returns only after the update window closes.
                new Frm_FirmwareUpdate().ShowDialog(this);
            }

            /* sensor settings */
            else if (sender == bt_read_sensor_settings)
            {
                // GENERAL_OPTIONS is read here too, because the sensor bits and the warm-up time
                // live in it.
                rx_thread.add_commands(new List<byte[]>() {
                    t400.read_parameter(T400.parameters.LOGGING),
                    t400.read_parameter(T400.parameters.GENERAL_OPTIONS) });
            }
            else if (sender == bt_write_sensor_settings)
            {
                // The whole GENERAL_OPTIONS array is written, so the modem tab's toggles go out
                // with this write as well.
                rx_thread.add_commands(new List<byte[]>() {
                    t400.write_parameter(T400.parameters.LOGGING, new List<byte[]>() { Encoding.ASCII.GetBytes(string.Join(",", get_logging())) }),
                    t400.write_parameter(T400.parameters.GENERAL_OPTIONS, new List<byte[]>() { Encoding.ASCII.GetBytes(string.Join(",", get_general_options())) }),
                    t400.read_parameter(T400.parameters.LOGGING),
                    t400.read_parameter(T400.parameters.GENERAL_OPTIONS) });
            }
            else if (sender == bt_read_sensors)
            {
                // The text stays like this until read_sensors posts its result.
                tb_sensor_reading.Text = "reading...";
                // read_sensors sleeps and waits for up to about 15 s, so it runs on a pool thread
                // rather than the UI thread.
                Task.Run(() => read_sensors());
            }

            /* logs */
            else if (sender == bt_read_modem_log || sender == bt_read_data_log)
            {
                RichTextBox window = sender == bt_read_modem_log ? tbModemLog : tb_data_log;
                // The window is emptied before the read so the new log does not follow an old one.
                window.Clear();
                ((Button)sender).Enabled = false;
                ((Button)sender).Text = "READING...";
                new logmemory().get_logging(logger_interface_callback, sender == bt_read_modem_log ? logmemory.options.events : logmemory.options.measurements_with_header,
                    window, (Button)sender);
            }
            else if (sender == bt_clear_modem_log)
            {
                tbModemLog.Clear();
                // The option is the events value as two hex digits, the same option the modem log
                // read uses. Only the local window is cleared before the command is queued.
                rx_thread.add_command(t400.execute_command(T400.actions.CLEAR_LOG_MEMORY, new List<byte[]>() { Encoding.ASCII.GetBytes(((int)logmemory.options.events).ToString("X2")) }));
            }
            else if (sender == bt_save_modem_log || sender == bt_save_data_log)
            {
                // Saved beside the app log, in the Logfiles folder made at the start.
                string file = Path.Combine(new helper().get_local_data_location(), "Royal_Quametec", "DorviVia", "Logfiles",
                    Properties.Settings.Default.ble_device_name + (sender == bt_save_modem_log ? "_modem_log_" : "_data_log_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                // The timestamp, down to the second, makes each name unique; the text saved is
                // whatever the window shows.
                File.WriteAllText(file, (sender == bt_save_modem_log ? tbModemLog : tb_data_log).Text);
                rxdata_label.Text = "Saved: " + file;
            }

            /* AT console: commands go through the modem pass-through, which the tunnel starts */
            else if (sender == bt_send_AT_command)
            {
                // The command is added to the same at_interface instance before start_AT_tunnel is
                // called, and its results go to at_interface_callback.
                at_interface at = new at_interface(at_interface_callback);
                at.add_command(tbRawATcommand.Text);
                at.start_AT_tunnel();
            }
            else if (sender == bt_radio_switch_on)
            {
                new at_interface(at_interface_callback).start_AT_tunnel();
            }
            else if (sender == bt_radio_switch_off)
            {
                new at_interface(at_interface_callback).stop_AT_tunnel();
            }
            else if (sender == bt_clear_AT_command_result)
            {
                lv_AT_command_result.Items.Clear();
            }

            /* modem console: a frame as typed, its reply listed by process_rx */
            else if (sender == bt_modem_command)
            {
                string command = tbRawModemCommand.Text;
                // A header is set only when the frame starts with "@>" and has at least five
                // characters: "@>R21,0" waits for "R21". Any other input sets null, so no reply is
                // listed.
                console_header = command.StartsWith("@>") && command.Length >= 5 ? command.Substring(2, 3) : null;
                new ServiceTool.GUI_interactions.GUI().add_listview_item(lv_modem_command_result, "TX -> " + command, "");
                // The frame goes out exactly as typed, converted to ASCII bytes.
                rx_thread.add_command(Encoding.ASCII.GetBytes(command));
            }
            else if (sender == bt_modem_command_clear)
            {
                lv_modem_command_result.Items.Clear();
            }

            /* network test; the SET buttons choose the radio technology first */
            else if (sender == bt_test_network || sender == bt_set_2G || sender == bt_set_NBIOT || sender == bt_set_CATM1)
            {
                // AT+KSELACQ lists 1 CAT-M1, 2 NB-IoT, 3 GSM; AT+KSRAT 0 CAT-M1, 1 NB-IoT, 2 GSM (as get_RAT reads it).
                string prl = sender == bt_set_CATM1 ? "1" : sender == bt_set_NBIOT ? "2" : sender == bt_set_2G ? "3" : "";
                // Each SET button maps to one pair, so NB-IoT gives prl "2" with rat "1". The test
                // button passes two empty strings to network_test.
                string rat = sender == bt_set_CATM1 ? "0" : sender == bt_set_NBIOT ? "1" : sender == bt_set_2G ? "2" : "";
                lv_network_test_result.Items.Clear();
                Cursor.Current = Cursors.WaitCursor;
                set_start_test_button((Button)sender, true, "RUNNING...");
                modem_module module = new modem_module();
                // With an empty APN field, set_apn is not called.
                if (cb_apn_address.Text.Length > 0)
                    module.set_apn(cb_apn_address.Text);
                // Results come back through network_test_callback.
                module.network_test(network_test_callback, prl, rat);
            }
            else if (sender == bt_update_weltalor)
            {
                // The device sends its data to the platform; the reply is listed by process_rx.
                new ServiceTool.GUI_interactions.GUI().add_listview_item(lv_network_test_result, "WELTALOR update", "");
                rx_thread.add_command(t400.execute_command(T400.actions.COMMUNICATION_TEST_IOT));
            }
            else if (sender == bt_open_qrpage)
            {
                // The page the device's QR sticker opens (see production_test print_stickers).
                string url = Properties.Settings.Default.qr_page_productiontest + weltalor_functions.Encrypt(lbl_serialnumber_1.Text);
                // The serial number is taken from the label, which a text-parameter read fills.
                new ServiceTool.GUI_interactions.GUI().add_listview_item(lv_network_test_result, url, "");
                try
                {
                    // Process.Start on a URL opens it with the system's handler; a Win32Exception
                    // from it is listed with state 2 instead of being thrown on.
                    Process.Start(url);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    new ServiceTool.GUI_interactions.GUI().add_listview_item(lv_network_test_result, "No browser: " + ex.Message, "", 2);
                }
            }

            /* settings tab: the reference barometer on the chosen COM port */
            else if (sender == btReadBaro)
            {
                reference_baro barometer = new reference_baro();
                barometer.start();
                // isReady is polled every 100 ms with no time limit. The value is shown even after
                // a failure, but it is saved as the reference pressure only when there is none.
                Task.Run(() =>
                {
                    while (!barometer.isReady())
                        Thread.Sleep(100);
                    It.BeginInvoke((MethodInvoker)delegate
                    {
                        txtBaroValue.Text = barometer.getValueString();
                        if (!barometer.hasFailure())
                            new helper().set_app_setting("reference_baro_pressure", barometer.getValueDouble());
                    });
                });
            }

            /* about tab, login */
            else if (sender == bt_goto_local)
            {
                try
                {
                    // Opens the app's local data folder in the system file browser.
                    Process.Start(Path.Combine(new helper().get_local_data_location(), "Royal_Quametec", "DorviVia"));
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    rxdata_label.Text = "No file browser: " + ex.Message;
                }
            }
            else if (sender == user_login)
            {
                Frm_AddItem frm = new Frm_AddItem(new List<string>() { "Username", "Password" });
                ((TextBox)frm.Controls["Password"]).PasswordChar = '*';
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    // get_item gives name=value pairs joined by ';', and each value is what
                    // follows the first '=', so "Username=x" yields "x".
                    string[] values = frm.get_item().Split(';');
                    string name = values[0].Substring(values[0].IndexOf('=') + 1);
                    bool ok = new office365().login(name, values[1].Substring(values[1].IndexOf('=') + 1));
                    // On a failed login the label goes back to <login> in red.
                    user_login.Text = ok ? name : "<login>";
                    user_login.ForeColor = ok ? Color.Green : Color.Red;
                }
            }
            else return false;
            return true;
        }

        /// <summary>
        /// Reads the sensors: READ_SENSORS starts it, CHECK_TASK_STATUS "02" is asked until field 1
        /// reads "00" (10 s at most); field 3 "ERR" is a failed reading, else the reply holds it.
        /// </summary>
        static void read_sensors()
        {
            T400 t400 = new T400();
            string text;
            string[] fields = null;

            // last_reply is reset before each send so that wait_reply cannot match an earlier
            // reply to the same action.
            last_reply = new T400.command();
            rx_thread.add_command(t400.execute_command(T400.actions.READ_SENSORS));
            if (!wait_reply(T400.actions.READ_SENSORS))
            {
                text = "Fail to start sensor reading";
            }
            else
            {
                Stopwatch watch = Stopwatch.StartNew();
                do
                {
                    // The sleep spaces the status polls 100 ms apart.
                    Thread.Sleep(100);
                    last_reply = new T400.command();
                    rx_thread.add_command(t400.execute_command(T400.actions.CHECK_TASK_STATUS, new List<byte[]>() { Encoding.ASCII.GetBytes("02") }));
                    // A wait timeout gives null fields, which ends the loop. The loop also ends on
                    // fewer than four fields, on field 1 being "00", or after 10 s.
                    fields = wait_reply(T400.actions.CHECK_TASK_STATUS) ? Encoding.Default.GetString(last_reply.data.ToArray()).Split(',') : null;
                }
                while (fields != null && fields.Length > 3 && fields[1] != "00" && watch.ElapsedMilliseconds < 10000);

                // After this check, field 1 not being "00" can only mean the 10 s ran out.
                if (fields == null || fields.Length <= 3)
                    text = "Fail to get sensor reading";
                else if (fields[1] != "00" || fields[3] == "ERR")
                    text = "Fail to read sensors";
                else
                    text = string.Join(Environment.NewLine, t400.parse_sensor_reading(last_reply.data).Select(r =>
                        r.channel_number + " " + r.sensor_name + " " + r.channel_name.Trim() + ": " + r.channel_value.Trim() + " " + r.channel_unit.Trim()));
            }
            // What is left unanswered would be sent again and again.
            if (text.StartsWith("Fail"))
                rx_thread.restart();
            // The result is posted through BeginInvoke because this code runs on a pool thread.
            It.BeginInvoke((MethodInvoker)delegate { It.tb_sensor_reading.Text = text; });
        }

        /// <summary>
        /// Waits up to 5 s for the device to answer this execute command.
        /// </summary>
        static bool wait_reply(T400.actions action)
        {
            // wait_reply polls every 20 ms and matches only on the execute type and the action's
            // number, so callers must reset last_reply before sending.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 5000)
            {
                if (last_reply.type == T400.message_type.execute && last_reply.parameter == (int)action)
                    return true;
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// The replies of these jobs (process_rx hands each one on, on the UI thread).
        /// </summary>
        static void process_rx_jobs(T400.command command, string payload)
        {
            // The reply is stored first, whatever its type, so that wait_reply on the sensor
            // thread sees every reply.
            last_reply = command;
            string[] fields = payload.Split(',');
            // The header is the type as a character plus the parameter as two hex digits, the same
            // form as console_header.
            string header = ((char)command.type).ToString() + command.parameter.ToString("X2");

            if (console_header != null && header == console_header)
            {
                console_header = null;
                // The reply is listed as it would be typed, for example "RX <- @>R21,payload<",
                // and is left out if the payload is empty.
                new ServiceTool.GUI_interactions.GUI().add_listview_item(It.lv_modem_command_result, "RX <- @>" + header + (payload.Length > 0 ? "," + payload : "") + "<", "", 1);
            }

            if (command.type == T400.message_type.execute && command.parameter == (int)T400.actions.COMMUNICATION_TEST_IOT)
            {
                new ServiceTool.GUI_interactions.GUI().add_listview_item(It.lv_network_test_result, "WELTALOR: " + (payload.Length > 0 ? payload : "done"), "", 1);
            }
            else if (command.type == T400.message_type.receive)
            {
                switch ((T400.parameters)command.parameter)
                {
                    case T400.parameters.COMMUNICATION_TEXT_PARAMETERS:
                        // A reply with too few fields leaves the controls as they were.
                        if (fields.Length < 10)
                            break;
                        // Filled from the device, so not saved as the user's choice.
                        It.cb_apn_address.TextChanged -= It.textchanged_event;
                        It.cb_apn_username.TextChanged -= It.textchanged_event;
                        It.cb_apn_password.TextChanged -= It.textchanged_event;
                        It.cb_apn_address.Text = fields[0];
                        It.cb_server_address.Text = fields[1];
                        // Field 3 is text parameter 04, the serial number. Fields 2, 4 and 8 are
                        // not shown.
                        It.lbl_serialnumber_1.Text = It.lbl_serialnumber_2.Text = fields[3];
                        It.tb_NTP_address.Text = fields[5];
                        It.cb_apn_username.Text = fields[6];
                        It.cb_apn_password.Text = fields[7];
                        It.tb_user_password.Text = fields[9];
                        It.cb_apn_address.TextChanged += It.textchanged_event;
                        It.cb_apn_username.TextChanged += It.textchanged_event;
                        It.cb_apn_password.TextChanged += It.textchanged_event;
                        break;
                    case T400.parameters.COMMUNICATION_NUMERIC_PARAMETERS:
                        if (fields.Length < 11)
                            break;
                        // The whole reply is kept, so the next write sends its reserved fields
                        // back.
                        numeric_parameters = fields;
                        // The two bytes are read high byte first: 1F and 90 join to 0x1F90, which
                        // is 8080.
                        It.nud_server_port.Value = Convert.ToInt32(fields[0] + fields[1], 16);
                        It.nud_NTP_port.Value = Convert.ToInt32(fields[6] + fields[7], 16);
                        break;
                    case T400.parameters.GENERAL_OPTIONS:
                        if (fields.Length < 8)
                            break;
                        general_options = fields;
                        int connection = Convert.ToInt32(fields[0], 16);
                        int sensor = Convert.ToInt32(fields[1], 16);
                        It.tgb_NTP.Checked = (connection & 0x01) > 0;
                        It.tgb_clock_usage.Checked = (connection & 0x02) > 0;
                        It.lbl_clock_usage.Text = It.tgb_clock_usage.Checked ? "Local Time" : "UTC";
                        It.cb_data_send_mode.SelectedItem = (connection & 0x04) > 0 ? "MQTT" : "FTP";
                        It.tgb_FTP_header.Checked = (connection & 0x08) > 0;
                        It.tgb_retransmit_onerror.Checked = (connection & 0x10) > 0;
                        It.tgb_extended_timeouts.Checked = (connection & 0x20) > 0;
                        It.tgb_sensorpower.Checked = (sensor & 0x01) > 0;
                        It.tgb_pressure_compensation.Checked = (sensor & 0x02) > 0;
                        It.tgb_startup_test.Checked = (sensor & 0x04) > 0;
                        It.cb_sensor_voltage.SelectedItem = (sensor & 0x08) > 0 ? "12V" : "5V";
                        // The value is clamped because a NumericUpDown value above Maximum throws.
                        It.nud_sensor_warmup_time.Value = Math.Min(It.nud_sensor_warmup_time.Maximum, Convert.ToInt32(fields[2], 16));
                        // The byte is read as signed, so F9 becomes -7 and 02 stays 2.
                        int zone = (sbyte)Convert.ToByte(fields[3], 16);
                        // The first entry with the same whole hours is selected. If none matches,
                        // FindIndex gives -1, which clears the selection.
                        It.cb_Timezone.SelectedIndex = It.cb_Timezone.Items.Cast<string>().ToList().FindIndex(item => zone_hours(item) == zone);
                        break;
                    case T400.parameters.LOGGING:
                        if (fields.Length < 10)
                            break;
                        logging = fields;
                        // The fields are hh, mm and ss in hex, so 00,0F,00 is 15 min, which is 900
                        // s.
                        int interval = Convert.ToInt32(fields[0], 16) * 3600 + Convert.ToInt32(fields[1], 16) * 60 + Convert.ToInt32(fields[2], 16);
                        // An interval that is not in the table maps to the index after the last
                        // one, the custom entry.
                        It.cb_logger_interval.SelectedIndex = interval_index(interval);
                        // The send interval is n times the log interval: 900 s × 4 = 3600 s
                        // selects the one-hour entry.
                        It.cb_send_interval.SelectedIndex = interval_index(interval * Convert.ToInt32(fields[4], 16));
                        It.dtp_logger_starttime.Value = DateTime.Today.AddHours(Convert.ToInt32(fields[6], 16)).AddMinutes(Convert.ToInt32(fields[7], 16));
                        // The two-byte delay is read high byte first and clamped to the control's
                        // maximum.
                        It.nud_send_delay.Value = Math.Min(It.nud_send_delay.Maximum, Convert.ToInt32(fields[8] + fields[9], 16));
                        break;
                }
            }
        }

        /// <summary>
        /// The general options as the controls of both tabs set them; bits and fields they don't
        /// show stay as last read.
        /// </summary>
        string[] get_general_options()
        {
            string[] options = (string[])general_options.Clone();
            // The six shown bits are cleared first and each is then set from its toggle, so 0x40
            // and 0x80 stay as read: C5 with only NTP on becomes C1.
            int connection = Convert.ToInt32(options[0], 16) & ~0x3F;
            if (tgb_NTP.Checked) connection |= 0x01;
            if (tgb_clock_usage.Checked) connection |= 0x02;
            if (cb_data_send_mode.Text == "MQTT") connection |= 0x04;
            if (tgb_FTP_header.Checked) connection |= 0x08;
            if (tgb_retransmit_onerror.Checked) connection |= 0x10;
            if (tgb_extended_timeouts.Checked) connection |= 0x20;
            // The same applies to the sensor byte: bits above 0x0F stay as read.
            int sensor = Convert.ToInt32(options[1], 16) & ~0x0F;
            if (tgb_sensorpower.Checked) sensor |= 0x01;
            if (tgb_pressure_compensation.Checked) sensor |= 0x02;
            if (tgb_startup_test.Checked) sensor |= 0x04;
            if (cb_sensor_voltage.Text == "12V") sensor |= 0x08;
            options[0] = connection.ToString("X2");
            options[1] = sensor.ToString("X2");
            options[2] = ((int)nud_sensor_warmup_time.Value).ToString("X2");
            if (cb_Timezone.SelectedIndex >= 0)
                options[3] = ((byte)(sbyte)zone_hours(cb_Timezone.Text)).ToString("X2");
            return options;
        }

        /// <summary>
        /// The logging fields as the sensor tab sets them; "custom" keeps the interval read.
        /// </summary>
        string[] get_logging()
        {
            string[] fields = (string[])logging.Clone();
            // The interval is computed from the kept fields first, so the custom entry and the
            // send ratio use the device's value.
            int interval = Convert.ToInt32(fields[0], 16) * 3600 + Convert.ToInt32(fields[1], 16) * 60 + Convert.ToInt32(fields[2], 16);
            // Only the fixed entries rewrite fields 0-2; the custom index, one past the table,
            // fails this test.
            if (cb_logger_interval.SelectedIndex >= 0 && cb_logger_interval.SelectedIndex < interval_seconds.Length)
            {
                interval = interval_seconds[cb_logger_interval.SelectedIndex];
                // Fields 0-2 are hours, minutes and seconds, so 1800 s gives 00,1E,00.
                Array.Copy(hex_strings(interval / 3600, interval / 60 % 60, interval % 60), fields, 3);
            }
            if (cb_send_interval.SelectedIndex >= 0 && cb_send_interval.SelectedIndex < interval_seconds.Length)
                fields[4] = (interval > 0 ? interval_seconds[cb_send_interval.SelectedIndex] / interval : 0).ToString("X2");
            fields[6] = dtp_logger_starttime.Value.Hour.ToString("X2");
            fields[7] = dtp_logger_starttime.Value.Minute.ToString("X2");
            // The delay is written high byte first, the same way process_rx_jobs reads it.
            Array.Copy(hex_word((int)nud_send_delay.Value), 0, fields, 8, 2);
            return fields;
        }

        static int interval_index(int seconds)
        {
            int index = Array.IndexOf(interval_seconds, seconds);
            // A value not in the table, such as 1200 s, gives 12, the custom entry.
            return index >= 0 ? index : interval_seconds.Length;
        }

        /// <summary>
        /// The whole hours of a time-zone entry ("01:00:00 W. Europe …", "-05:00:00 …").
        /// </summary>
        static int zone_hours(string item)
        {
            // The first token is parsed as a TimeSpan, and the int cast drops any part hour toward
            // zero: "05:30:00" gives 5 and "-03:30:00" gives -3.
            return (int)TimeSpan.Parse(item.Split(' ')[0]).TotalHours;
        }

        static string[] hex_strings(params int[] values)
        {
            // Each value becomes at least two upper-case hex digits, so 15 gives "0F" and 256
            // gives "100".
            return values.Select(value => value.ToString("X2")).ToArray();
        }

        static List<byte[]> hex_fields(params int[] values)
        {
            // Each hex string becomes its own ASCII byte array, the list form that write_parameter
            // takes.
            return hex_strings(values).Select(value => Encoding.ASCII.GetBytes(value)).ToList();
        }

        static string[] hex_word(int value)
        {
            // The value is written high byte first and anything above 16 bits is dropped, so 8080
            // gives "1F","90".
            return hex_strings((value >> 8) & 0xFF, value & 0xFF);
        }
    }
}
