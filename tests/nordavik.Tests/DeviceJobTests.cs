/*
 * Drives the main window's device jobs end to end. Each test clicks a control through MainWindow,
 * the PlayedDevice answers frames over the BLE link, and the test waits through Until or received
 * for the screen or a sent frame. Tests run one at a time because settings, the BLE link and the
 * transceiver queue are static. TestData's module initializer moves the settings folders to a
 * fresh temp folder before anything reads them. The constructor reconnects the played device if
 * needed, waits for queued commands to drain and clears Received; Dispose restores the device's
 * answers and the started state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using nordavik.gui;
using Xunit;

// The tests share the saved settings and the device links, which are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here so that [ModuleInitializer] can be used where the framework lacks the
    /// attribute. C# recognises it by its full name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace nordavik.Tests
{
    static class TestData
    {
        /// <summary>
        /// The saved settings are read once, from where the data folder is when they are first
        /// used; whichever test comes first, that is a new folder, not the user's.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            // Both XDG variables point at the same fresh folder, and the GUID keeps separate runs
            // apart.
            string folder = Path.Combine(Path.GetTempPath(), "nordavik-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }
    }

    /// <summary>
    /// The device jobs of the main window, each through on_click_event, with the played device
    /// answering over the BLE stand-in.
    /// </summary>
    [Collection("main window")]
    public class DeviceJobTests : IDisposable
    {
        readonly MainWindow window;
        readonly PlayedDevice device;

        public DeviceJobTests(MainWindow window_)
        {
            window = window_;
            device = window.Device;
            // The start connects the saved device once the window is shown; another test may have
            // picked another device since.
            window.Until(() => window.Control<ToolStripStatusLabel>("status_label").Text == device.Name);
            // The device is reconnected only if the link is down or another device name is saved.
            // NORDAVIK_BLE_DEVICES tells the BLE layer where the played device answers.
            if (!new bluetooth.ble_uart().connected() || MainWindow.Setting("ble_device_name") as string != device.Name)
            {
                Environment.SetEnvironmentVariable("NORDAVIK_BLE_DEVICES", device.Setting);
                bluetooth.ble_uart ble = new bluetooth.ble_uart();
                ble.add_device(device.Name, MainWindow.Address(device.Name));
                // connect_device takes an index into the static device list, so the device is
                // looked up there by address after add_device.
                int index = bluetooth.ble_uart.get_list().FindIndex(d => d.address == MainWindow.Address(device.Name));
                Assert.True(ble.connect_device(index).Result, "the played device was not connected");
                MainWindow.Setting("ble_device_name", device.Name);
            }
            // What an earlier job still has queued would take the answers given here.
            Stopwatch watch = Stopwatch.StartNew();
            // The loop waits up to 30 s for the transceiver queue to empty. Received is then
            // cleared under the same lock that received() takes.
            while (new ANT_Protocol.ble_transceiver().get_queued_items() > 0 && watch.ElapsedMilliseconds < 30000)
                Thread.Sleep(50);
            lock (device.Received)
            {
                device.Received.Clear();
            }
        }

        public void Dispose()
        {
            // Back to the device the other tests expect, and its status shown again.
            device.Reply = null;
            device.Raw = null;
            // The R07 answer decides the engine status shown: 02 shows as started with wakeup and
            // 00 as stopped. play_modem sets it to 0A.
            device.Answers["R07"] = "02";
            // Clicking start and waiting for its status lets the next test begin with a started
            // device.
            window.Click("bt_start_engine");
            window.Until(() => window.Control<Label>("lbl_modem_status").Text == "Device “STARTED” (wakeup enabled).");
        }

        void set(Action action)
        {
            // The action runs on the UI thread through OnUi. The true only gives OnUi a value to
            // return.
            window.OnUi(() => { action(); return true; });
        }

        T control<T>(string name)
        {
            return window.Control<T>(name);
        }

        /// <summary>The first frame or line received that starts so, waited for.</summary>
        string received(string start, int timeout_msec = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 50 ms under the Received lock and returns the first entry with this
            // start. An earlier matching frame therefore satisfies a later call again.
            while (watch.ElapsedMilliseconds < timeout_msec)
            {
                lock (device.Received)
                {
                    string found = device.Received.FirstOrDefault(text => text.StartsWith(start));
                    if (found != null)
                        return found;
                }
                Thread.Sleep(50);
            }
            lock (device.Received)
            {
                // On timeout the message lists everything received, read under the lock.
                // Assert.Fail throws, so the null below is never returned.
                Assert.Fail("not received: " + start + " (received: " + string.Join(" ", device.Received) + ")");
            }
            return null;
        }

        string[] rows(string list)
        {
            // Reads the texts of the list view's items on the UI thread.
            return window.OnUi(() => control<ListView>(list).Items.Cast<ListViewItem>().Select(item => item.Text).ToArray());
        }

        /// <summary>The modem answers AT commands as the HL78xx does; setup mode is reported on.</summary>
        void play_modem(Dictionary<string, string> answers)
        {
            device.Answers["R07"] = "0A";
            // A null from Reply leaves the frame to device.Answers. The sensor failure test relies
            // on this: with a Reply set only for E60, E80 is still answered.
            device.Reply = text =>
            {
                if (!text.StartsWith("AT"))
                    return null;
                string command = text.TrimEnd('\r');
                // The command is looked up without its CR. A listed answer is wrapped in CR LF,
                // and any other AT command gets OK.
                return answers.TryGetValue(command, out string answer) ? "\r\n" + answer + "\r\n" : "\r\nOK\r\n";
            };
        }

        [Fact]
        public async Task A_scan_closes_the_link_of_each_device_it_probes()
        {
            // A listener on a free loopback port plays a second device, T400-0099, which the scan
            // will connect to.
            TcpListener probed = new TcpListener(IPAddress.Loopback, 0);
            probed.Start();
            Environment.SetEnvironmentVariable("NORDAVIK_BLE_DEVICES", "T400-0099=127.0.0.1:" + ((IPEndPoint)probed.LocalEndpoint).Port);
            try
            {
                // Clicking the status label starts the device scan.
                window.Click("status_label");
                Task<TcpClient> accepted = probed.AcceptTcpClientAsync();
                Assert.True(await Task.WhenAny(accepted, Task.Delay(20000)) == accepted, "the device was not probed");
                using (TcpClient link = await accepted)
                {
                    link.ReceiveTimeout = 10000;
                    int read;
                    try
                    {
                        // A read of 0 bytes means the probe closed its side. Data or a timeout
                        // (IOException, so -1) fails the test.
                        read = link.GetStream().Read(new byte[1], 0, 1);
                    }
                    catch (IOException)
                    {
                        read = -1;
                    }
                    Assert.True(read == 0, "the probe left its link open");
                }
            }
            finally
            {
                // The finally block restores the device list to the played device and reconnects
                // it, so later tests find it connected even if this one fails.
                probed.Stop();
                set(() => control<ContextMenuStrip>("device_menu").Close());
                // The played device is listed before the scan can hear it again, then connected.
                bluetooth.ble_uart ble = new bluetooth.ble_uart();
                ble.add_device(device.Name, MainWindow.Address(device.Name));
                Environment.SetEnvironmentVariable("NORDAVIK_BLE_DEVICES", device.Setting);
                int index = bluetooth.ble_uart.get_list().FindIndex(d => d.address == MainWindow.Address(device.Name));
                Assert.True(await ble.connect_device(index), "the played device was not connected again");
            }
        }

        [Fact]
        public void Dashboard_sets_the_time_starts_and_stops_the_engine_resets_and_reads_the_serial()
        {
            window.Click("bt_set_time");
            DateTime now = DateTime.UtcNow;
            // W01 carries the time as hex fields: year minus 2000, month, day, hour, minute,
            // second. The decoded time must be within 30 s of UTC now.
            string[] time = received("@>W01,").Trim('@', '>', '<').Split(',');
            DateTime sent = new DateTime(2000 + Convert.ToInt32(time[1], 16), Convert.ToInt32(time[2], 16), Convert.ToInt32(time[3], 16),
                Convert.ToInt32(time[4], 16), Convert.ToInt32(time[5], 16), Convert.ToInt32(time[6], 16));
            Assert.True(Math.Abs((sent - now).TotalSeconds) < 30, "the time sent: " + sent);
            // After setting the time, the window sends R01.
            received("@>R01<");

            // With R07 answered 00 the stop shows as STOPPED; with 02 the start shows as STARTED
            // with wakeup.
            device.Answers["R07"] = "00";
            window.Click("bt_stop_engine");
            received("@>E04<");
            Assert.True(window.Until(() => control<Label>("lbl_modem_status").Text == "Device “STOPPED”"), "the stopped state was not shown");
            device.Answers["R07"] = "02";
            window.Click("bt_start_engine");
            received("@>E03<");
            Assert.True(window.Until(() => control<Label>("lbl_modem_status").Text == "Device “STARTED” (wakeup enabled)."));
            window.Click("bt_reset_modem");
            received("@>E00<");

            // The serial appears twice in the R20 fields. Clicking the second serial label must
            // fill both serial labels with it.
            device.Answers["R20"] = "internet.test,mqtt.test,g2p/SN0077/feed_values,SN0077,p2g/SN0077/feed_values,ntp.test,apnuser,apnpass,SN0077,secret";
            window.Click("lbl_serialnumber_2");
            Assert.True(window.Until(() => control<Label>("lbl_serialnumber_1").Text == "SN0077" && control<Label>("lbl_serialnumber_2").Text == "SN0077"),
                "the serial number was not read");
        }

        [Fact]
        public void Modem_settings_are_read_into_the_controls_and_written_back_with_the_toggles()
        {
            // As the asserts below show, the R20 fields are read as: 0 APN, 1 server, 5 NTP
            // address, 6 and 7 APN user and password, 9 user password.
            device.Answers["R20"] = "internet.test,mqtt.test,g2p/SN0042/feed_values,SN0042,p2g/SN0042/feed_values,ntp.test,apnuser,apnpass,SN0042,secret";
            // R21 starts with the server port as two hex bytes, 07 5B = 1883, and bytes 6 and 7
            // hold the NTP port, 00 7B = 123. Writing port 8883 therefore sends 22 B3.
            device.Answers["R21"] = "07,5B,00,00,00,00,00,7B,20,20,20";
            // R08 holds option bytes shared with the sensor tab. Its first byte holds the FTP
            // header and MQTT choices, as the W08 below shows.
            device.Answers["R08"] = "A5,0B,06,01,04,00,00,00";
            window.Click("bt_read_modem_settings");

            // tgb_extended_timeouts turning on is the sign that the reads have landed. The other
            // controls are then checked once each.
            Assert.True(window.Until(() => control<ToggleButton>("tgb_extended_timeouts").Checked), "the options were not read");
            Assert.Equal("internet.test", window.OnUi(() => control<ComboBox>("cb_apn_address").Text));
            Assert.Equal("mqtt.test", window.OnUi(() => control<ComboBox>("cb_server_address").Text));
            Assert.Equal("apnuser", window.OnUi(() => control<ComboBox>("cb_apn_username").Text));
            Assert.Equal("apnpass", window.OnUi(() => control<ComboBox>("cb_apn_password").Text));
            Assert.Equal("ntp.test", window.OnUi(() => control<TextBox>("tb_NTP_address").Text));
            Assert.Equal("secret", window.OnUi(() => control<TextBox>("tb_user_password").Text));
            Assert.Equal("SN0042", window.OnUi(() => control<Label>("lbl_serialnumber_1").Text));
            Assert.Equal(1883m, window.OnUi(() => control<NumericUpDown>("nud_server_port").Value));
            Assert.Equal(123m, window.OnUi(() => control<NumericUpDown>("nud_NTP_port").Value));
            Assert.Equal("MQTT", window.OnUi(() => control<ComboBox>("cb_data_send_mode").Text));
            Assert.True(window.OnUi(() => control<ToggleButton>("tgb_NTP").Checked));
            Assert.False(window.OnUi(() => control<ToggleButton>("tgb_FTP_header").Checked));
            Assert.False(window.OnUi(() => control<ToggleButton>("tgb_clock_usage").Checked));
            Assert.Equal("12V", window.OnUi(() => control<ComboBox>("cb_sensor_voltage").Text));

            set(() =>
            {
                control<ComboBox>("cb_apn_address").Text = "other.test";
                control<NumericUpDown>("nud_server_port").Value = 8883;
                control<ToggleButton>("tgb_FTP_header").Checked = true;
                control<ComboBox>("cb_data_send_mode").SelectedItem = "FTP";
            });
            window.Click("bt_write_modem_settings");
            // Each R20 field is written back as its own W20 with index = position + 1. The APN at
            // position 0 goes out as 01, and the APN password at position 7 as 08.
            received("@>W20,01,other.test<");
            received("@>W20,08,apnpass<");
            received("@>W21,22,B3,00,00,00,00,00,7B,20,20,20<");
            // A5 with the FTP header on and MQTT off; the sensor byte as read.
            received("@>W08,A9,0B,06,");
        }

        [Fact]
        public void Sensor_settings_are_read_and_written_and_the_sensors_read()
        {
            // Every 15 minutes, sent every 4th (1 hour), from 06:48, wakeup delay 120 s.
            device.Answers["R02"] = "00,0F,00,01,04,00,06,30,00,78";
            device.Answers["R08"] = "85,03,0A,01,04,00,00,00";
            window.Click("bt_read_sensor_settings");
            Assert.True(window.Until(() => control<ComboBox>("cb_logger_interval").Text == "15 minutes"), "the logging was not read");
            Assert.Equal("1 hour", window.OnUi(() => control<ComboBox>("cb_send_interval").Text));
            Assert.Equal("06:48", window.OnUi(() => control<DateTimePicker>("dtp_logger_starttime").Value.ToString("HH:mm")));
            Assert.Equal(120m, window.OnUi(() => control<NumericUpDown>("nud_send_delay").Value));
            Assert.True(window.Until(() => control<NumericUpDown>("nud_sensor_warmup_time").Value == 10m), "the options were not read");
            Assert.True(window.OnUi(() => control<ToggleButton>("tgb_pressure_compensation").Checked));
            Assert.Equal("5V", window.OnUi(() => control<ComboBox>("cb_sensor_voltage").Text));

            set(() =>
            {
                control<ComboBox>("cb_logger_interval").SelectedItem = "1 hour";
                control<ComboBox>("cb_send_interval").SelectedItem = "24 hours";
                control<ToggleButton>("tgb_startup_test").Checked = true;
            });
            window.Click("bt_write_sensor_settings");
            // Logging every hour goes out as 01,00 where 15 minutes was 00,0F. A 24-hour send
            // interval is then every 0x18 = 24th reading, while the start time and the delay go
            // back as read.
            received("@>W02,01,00,00,01,18,00,06,30,00,78<");
            // Turning the startup test on changes the second R08 byte from 03 to 07. The warm-up
            // byte 0A is kept.
            received("@>W08,85,07,0A,");

            // E60 gives the readings after an OK field. The window collapses the double spaces and
            // turns name:value(unit) into name: value unit.
            device.Answers["E60"] = "02,00,00,OK,Readings:\r\n 01 DIV  pressure:1013.2(mbar)\r\n 02 DIV  temperature:21.5(C)\r\n";
            window.Click("bt_read_sensors");
            Assert.True(window.Until(() => control<TextBox>("tb_sensor_reading").Text.Contains("01 DIV pressure: 1013.2 mbar")),
                "the reading was not shown: " + window.OnUi(() => control<TextBox>("tb_sensor_reading").Text));
            Assert.Contains("02 DIV temperature: 21.5 C", window.OnUi(() => control<TextBox>("tb_sensor_reading").Text));
        }

        [Fact]
        public void Reading_sensors_fails_on_no_reply_an_ERR_reading_and_a_reply_without_its_end_byte()
        {
            // A null answer leaves E80 unanswered, so the reading fails to start. Removing the
            // entry lets E80 be answered again, which the later cases need.
            device.Answers["E80"] = null;
            window.Click("bt_read_sensors");
            Assert.True(window.Until(() => control<TextBox>("tb_sensor_reading").Text == "Fail to start sensor reading"));
            device.Answers.Remove("E80");

            // ERR where OK belongs is a failed reading.
            device.Answers["E60"] = "02,00,00,ERR";
            window.Click("bt_read_sensors");
            Assert.True(window.Until(() => control<TextBox>("tb_sensor_reading").Text == "Fail to read sensors"));

            // The reply has no closing '<', so no complete reading arrives.
            device.Reply = text => text.StartsWith("@>E60") ? "@>E60,02,00,00,OK,Readings:\r\n 01 DIV  pressure:1013.2(mbar)\r\n" : null;
            window.Click("bt_read_sensors");
            Assert.True(window.Until(() => control<TextBox>("tb_sensor_reading").Text == "Fail to get sensor reading"));
            device.Reply = null;

            // Nothing unanswered is left to block the next job.
            device.Answers["E60"] = "02,00,00,OK,Readings:\r\n 01 DIV  pressure:1000.0(mbar)\r\n";
            window.Click("bt_read_sensors");
            Assert.True(window.Until(() => control<TextBox>("tb_sensor_reading").Text.Contains("1000.0")));
        }

        [Fact]
        public void Logs_are_read_in_blocks_cleared_and_saved_to_csv()
        {
            // Index 1 gives the first block, 101 the second, and past the end the last block again.
            device.Reply = text =>
            {
                if (!text.StartsWith("@>E99,"))
                    return null;
                // The request reads as E99,00,00,00,index,count,kind. Field 4 is the start index
                // in hex: 01, then 65 = 101, with 64 = 100 entries asked each time.
                string[] fields = text.Trim('<').Split(',');
                return fields[4] == "01" ? "@>E99,Date;Pressure\r\n2025-12-01 06:00;1013.2\r\n<" : "@>E99,2025-12-02 06:00;1012.8\r\n<";
            };
            window.Click("bt_read_data_log");
            Assert.True(window.Until(() => control<Button>("bt_read_data_log").Enabled, 60000), "the read did not end");
            string log = window.OnUi(() => control<RichTextBox>("tb_data_log").Text);
            // 1013.2 appearing exactly once shows that the first block was added once.
            Assert.Equal(1, log.Split(new[] { "1013.2" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("2025-12-02 06:00;1012.8", log);
            // When reading ends, the button returns to its two-line idle text.
            Assert.True(window.Until(() => control<Button>("bt_read_data_log").Text == "READ\nLOG"));
            // The last field selects the log: 01 is the data log here, and 02 is the modem log
            // below.
            received("@>E99,00,00,00,01,64,01<");
            received("@>E99,00,00,00,65,64,00<");

            window.Click("bt_save_data_log");
            // The CSV is saved under the data folder's Logfiles subfolder, with exactly the text
            // shown in the box.
            string[] files = Directory.GetFiles(Path.Combine(window.DataFolder, "Royal_Quametec", "DorviVia", "Logfiles"), "*_data_log_*.csv");
            Assert.Single(files);
            Assert.Equal(log, File.ReadAllText(files[0]));

            window.Click("bt_read_modem_log");
            Assert.True(window.Until(() => control<Button>("bt_read_modem_log").Enabled, 60000));
            received("@>E99,00,00,00,01,64,02<");
            Assert.Contains("1012.8", window.OnUi(() => control<RichTextBox>("tbModemLog").Text));
            window.Click("bt_clear_modem_log");
            // Clearing the modem log sends E0D with that log's 02 and empties the box.
            received("@>E0D,02<");
            Assert.Equal("", window.OnUi(() => control<RichTextBox>("tbModemLog").Text));
        }

        [Fact]
        public void A_log_block_that_comes_in_several_frames_is_read_whole()
        {
            device.Reply = text =>
            {
                if (!text.StartsWith("@>E99,"))
                    return null;
                // The first block is split into two E99 frames, and the window must join them into
                // one block.
                return text.Trim('<').Split(',')[4] == "01" ? "@>E99,Date;Pressure\r\n<@>E99,2025-12-01 06:00;1013.2\r\n<" : "@>E99,2025-12-02 06:00;1012.8\r\n<";
            };
            window.Click("bt_read_data_log");
            Assert.True(window.Until(() => control<Button>("bt_read_data_log").Enabled, 60000), "the read did not end");
            Assert.Contains("2025-12-01 06:00;1013.2", window.OnUi(() => control<RichTextBox>("tb_data_log").Text));
        }

        [Fact]
        public void The_AT_console_sends_through_the_modem_and_lists_replies_and_errors()
        {
            play_modem(new Dictionary<string, string>() { { "AT+CSQ", "+CSQ: 20,99\r\n\r\nOK" }, { "AT+XYZ", "ERROR" } });
            set(() => control<TextBox>("tbRawATcommand").Text = "AT+CSQ");
            window.Click("bt_send_AT_command");
            // Sending an AT command first switches the modem module on with E92,02,01. Switching
            // it off later sends E92,02,00.
            received("@>E92,02,01<");
            Assert.True(window.Until(() => rows("lv_AT_command_result").Contains("RX <- +CSQ: 20,99 <OK>"), 30000),
                "no reply listed: " + string.Join(" | ", rows("lv_AT_command_result")));
            // The reply's line breaks are folded: answer lines are joined by spaces, and the final
            // OK is shown in angle brackets.
            Assert.Equal(new[] { "modem module started", "TX -> AT+CSQ", "RX <- +CSQ: 20,99 <OK>" }, rows("lv_AT_command_result"));

            set(() => control<TextBox>("tbRawATcommand").Text = "AT+XYZ");
            window.Click("bt_send_AT_command");
            // An ERROR answer is listed as No response, not as a reply.
            Assert.True(window.Until(() => rows("lv_AT_command_result").Contains("No response"), 30000));

            window.Click("bt_radio_switch_off");
            Assert.True(window.Until(() => rows("lv_AT_command_result").Contains("modem module stopped"), 30000));
            received("@>E92,02,00<");
            window.Click("bt_clear_AT_command_result");
            Assert.Empty(rows("lv_AT_command_result"));
        }

        [Fact]
        public void The_modem_console_sends_a_frame_and_lists_its_reply()
        {
            set(() => control<TextBox>("tbRawModemCommand").Text = "@>R04<");
            window.Click("bt_modem_command");
            // R04 has no override here, so this is the played device's own answer.
            Assert.True(window.Until(() => rows("lv_modem_command_result").Contains("RX <- @>R04,41,AC,00,00<")));
            Assert.Equal("TX -> @>R04<", rows("lv_modem_command_result")[0]);
            window.Click("bt_modem_command_clear");
            Assert.Empty(rows("lv_modem_command_result"));
        }

        [Fact]
        public void Commands_added_and_dropped_while_replies_come_in_leave_no_error()
        {
            // Only log text written after this point is checked.
            int logged = window.Log().Length;
            ANT_Protocol.ble_transceiver transceiver = new ANT_Protocol.ble_transceiver();
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 3000)
            {
                // Adding a status read and restarting the transceiver in a tight loop for 3 s
                // races the replies coming in. No EXCEPT in the log means the queue held together.
                transceiver.add_command(new ANT_Protocol.T400().read_parameter(ANT_Protocol.T400.parameters.STATUS));
                transceiver.restart();
            }
            string log = window.Log().Substring(logged);
            Assert.False(log.Contains("EXCEPT"), log);
        }

        [Fact]
        public async Task Frames_taken_while_more_arrive_come_out_whole()
        {
            const int count = 3000;
            // One request is answered with 3000 frames in a single write.
            device.Raw = (chunk, link) =>
            {
                byte[] frames = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("@>R07,02<", count)));
                link.Write(frames, 0, frames.Length);
            };
            bluetooth.ble_uart ble = new bluetooth.ble_uart();
            // Clears what earlier replies left, so only these frames are counted.
            ble.clear_rx_data();
            await ble.send(Encoding.ASCII.GetBytes("@>R07<"));
            List<string> taken = new List<string>();
            Stopwatch watch = Stopwatch.StartNew();
            while (taken.Count < count && watch.ElapsedMilliseconds < 20000)
            {
                // get_rx_data gives one whole frame or null. The loop spins until all 3000 are
                // taken or 20 s pass.
                List<byte> frame = ble.get_rx_data();
                if (frame != null)
                    taken.Add(Encoding.ASCII.GetString(frame.ToArray()));
            }
            Assert.Equal(Enumerable.Repeat("@>R07,02<", count), taken);
        }

        [Fact]
        public void The_network_test_sets_CAT_M1_and_reports_the_registration()
        {
            play_modem(new Dictionary<string, string>()
            {
                { "ATI3", "HL7800.4.4.14.0\r\n\r\nOK" },
                { "AT+WIMEI?", "+WIMEI: 354000000000001\r\n\r\nOK" },
                { "AT+CPIN?", "+CPIN: READY\r\n\r\nOK" },
                { "AT+CCID", "+CCID: 8931000000000000001\r\n\r\nOK" },
                { "AT+KSRAT?", "+KSRAT: 0\r\n\r\nOK" },
                { "AT+CREG?", "+CREG: 0,5\r\n\r\nOK" },
                { "AT+COPS?", "+COPS: 0,0,\"NET\",7\r\n\r\nOK" },
                { "AT+CSQ", "+CSQ: 20,99\r\n\r\nOK" },
            });
            set(() => control<ComboBox>("cb_apn_address").Text = "iot.test");
            window.Click("bt_set_CATM1");
            Assert.True(window.Until(() => rows("lv_network_test_result").Contains("DONE"), 120000),
                "the test did not end: " + string.Join(" | ", rows("lv_network_test_result")));
            string[] result = rows("lv_network_test_result");
            Assert.Contains("Module: HL7800.4.4.14.0 <OK>", result);
            Assert.Contains("Selected radio-technology: CAT-M1", result);
            // CREG stat 5 (registered, roaming) counts as registered.
            Assert.Contains("Registered to network", result);
            // COPS access technology 7 is shown as CAT-M1.
            Assert.Contains("Network: \"NET\" (CAT-M1)", result);
            // CSQ 20 gives -113 + 2 × 20 = -73 dBm.
            Assert.Contains("Signal strength: -73dBm", result);
            // Setting CAT-M1 also writes the APN from cb_apn_address into PDP context 1.
            received("AT+CGDCONT=1,\"IP\",\"iot.test\"\r");
            received("AT+KSELACQ=0,1\r");
            received("AT+KSRAT=0\r");
            // The button's text comes back when the job ends.
            Assert.True(window.Until(() => control<Button>("bt_set_CATM1").Text == "SET LTE CAT-M1\nNetwork Access"));
        }

        [Fact]
        public void The_network_test_stops_when_the_module_does_not_answer()
        {
            // ATI3 answered with ERROR ends the test at its first step.
            play_modem(new Dictionary<string, string>() { { "ATI3", "ERROR" } });
            window.Click("bt_test_network");
            Assert.True(window.Until(() => rows("lv_network_test_result").Contains("DONE"), 60000));
            Assert.Contains("Fail to get module info", rows("lv_network_test_result"));
        }

        [Fact]
        public void The_network_test_ends_when_the_module_keeps_searching()
        {
            // CREG stat 2 (searching) never turns into registered, so the test reports a TIMEOUT
            // and switches the module off.
            play_modem(new Dictionary<string, string>() { { "ATI3", "HL7800.4.4.14.0\r\n\r\nOK" }, { "AT+CREG?", "+CREG: 0,2\r\n\r\nOK" } });
            window.Click("bt_test_network");
            Assert.True(window.Until(() => rows("lv_network_test_result").Contains("DONE"), 120000),
                "the test did not end: " + string.Join(" | ", rows("lv_network_test_result")));
            Assert.Contains("Registered to network TIMEOUT!", rows("lv_network_test_result"));
            received("@>E92,02,00<");
        }

        [Fact]
        public void Weltalor_update_runs_the_platform_test_and_the_QR_page_is_built_from_the_serial()
        {
            window.Click("bt_update_weltalor");
            // The update sends E95 and then lists the platform's done line.
            received("@>E95<");
            Assert.True(window.Until(() => rows("lv_network_test_result").Contains("WELTALOR: done")));

            // The listed link is this prefix followed by the encrypted serial from the first
            // serial label.
            MainWindow.Setting("qr_page_productiontest", "http://127.0.0.1/qr/?k=");
            set(() => control<Label>("lbl_serialnumber_1").Text = "SN0042");
            window.Click("bt_open_qrpage");
            // Mono opens it with xdg-open where there is one; either way the page is listed.
            Assert.Contains("http://127.0.0.1/qr/?k=" + WELTALOR_platform.weltalor_functions.Encrypt("SN0042"), rows("lv_network_test_result"));
        }

        [Fact]
        public void User_login_asks_and_office365_refuses()
        {
            // The dialog is found among the open forms and filled on the UI thread. Its OK leads
            // to a sign-in that fails here, shown by the red label and the <login> text.
            window.Click("user_login", false);
            Form dialog = null;
            Assert.True(window.Until(() => (dialog = Application.OpenForms.OfType<Frm_AddItem>().FirstOrDefault()) != null), "no login dialog");
            set(() =>
            {
                dialog.Controls["Username"].Text = "operator";
                dialog.Controls["Password"].Text = "pw";
                dialog.DialogResult = DialogResult.OK;
            });
            Assert.True(window.Until(() => control<ToolStripStatusLabel>("user_login").ForeColor == System.Drawing.Color.Red));
            Assert.Equal("<login>", window.OnUi(() => control<ToolStripStatusLabel>("user_login").Text));
        }

        [Fact]
        public void The_firmware_update_loads_the_hex_file_through_the_bootloader()
        {
            string file = Path.Combine(window.DataFolder, "fw_1_2.hex");
            // Ten 16-byte data records at 0x00, 0x10, … 0x90 are followed by the end record, a
            // blank line and a key=value line after it.
            List<string> records = Enumerable.Range(0, 10).Select(i => record(0x10 * i)).ToList();
            File.WriteAllLines(file, records.Concat(new[] { ":00000001FF", "", "CREATED=\"2025-12-01\"" }));
            List<byte> loaded = new List<byte>();
            // The played bootloader echoes @> frames as their first five characters plus '<'. It
            // acknowledges l with 0x06 and then '>' 300 ms later, and it collects every other
            // multi-byte chunk, acknowledging each with 0x06.
            device.Raw = (chunk, link) =>
            {
                string text = Encoding.ASCII.GetString(chunk);
                if (text.StartsWith("@>"))
                    link.Write(Encoding.ASCII.GetBytes(text.Substring(0, 5) + "<"), 0, 6);
                else if (text == "l")
                {
                    link.WriteByte(0x06);
                    // The flash is erased a little later.
                    new Thread(() => { Thread.Sleep(300); link.WriteByte((byte)'>'); }).Start();
                }
                else if (chunk.Length > 1)
                {
                    lock (loaded)
                        loaded.AddRange(chunk);
                    link.WriteByte(0x06);
                }
            };

            window.Click("bt_firmware_update", false);
            Frm_FirmwareUpdate update = null;
            Assert.True(window.Until(() => (update = Application.OpenForms.OfType<Frm_FirmwareUpdate>().FirstOrDefault()) != null), "the update window did not open");
            // The percent label, the file box, the button and the click handler are private, so
            // they are reached by reflection.
            Label percent = (Label)typeof(Frm_FirmwareUpdate).GetField("lbl_percent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update);
            set(() =>
            {
                ((TextBox)typeof(Frm_FirmwareUpdate).GetField("tb_file_address", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update)).Text = file;
                typeof(Frm_FirmwareUpdate).GetMethod("bt_firmware_update_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(update, new object[] { null, EventArgs.Empty });
            });
            Assert.True(window.Until(() => percent.Text == "100%", 60000), "the update did not end: " + window.OnUi(() => percent.Text));
            // The message that it completed, then the window once its worker has ended.
            Button update_button = (Button)typeof(Frm_FirmwareUpdate).GetField("bt_firmware_update", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update);
            Assert.True(window.Until(() =>
            {
                // Closing every other form dismisses the completion message, after which the
                // worker ends and enables the button again.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != window.Form && f != update).ToList())
                    form.Close();
                return update_button.Enabled;
            }), "the update did not finish");
            set(() => update.Close());
            // The window sends E01,AB once the load has ended.
            received("@>E01,AB<");
            // The expected bytes are each record's hex after the colon, checksum included, end
            // record too. A 16-byte record is 1 + 2 + 1 + 16 + 1 = 21 bytes.
            byte[] expected = records.Concat(new[] { ":00000001FF" }).SelectMany(line => Enumerable.Range(0, (line.Length - 1) / 2)
                .Select(i => Convert.ToByte(line.Substring(1 + 2 * i, 2), 16))).ToArray();
            lock (loaded)
                Assert.Equal(expected, loaded.ToArray());
            // The file used is saved as last_firmware_file.
            Assert.Equal(file, MainWindow.Setting("last_firmware_file"));
        }

        [Fact]
        public void The_firmware_update_ends_on_a_path_that_is_not_there()
        {
            window.Click("bt_firmware_update", false);
            Frm_FirmwareUpdate update = null;
            Assert.True(window.Until(() => (update = Application.OpenForms.OfType<Frm_FirmwareUpdate>().FirstOrDefault()) != null), "the update window did not open");
            Button update_button = (Button)typeof(Frm_FirmwareUpdate).GetField("bt_firmware_update", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update);
            set(() =>
            {
                ((TextBox)typeof(Frm_FirmwareUpdate).GetField("tb_file_address", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update)).Text = Path.Combine(window.DataFolder, "missing.hex");
                typeof(Frm_FirmwareUpdate).GetMethod("bt_firmware_update_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(update, new object[] { null, EventArgs.Empty });
            });
            // The message that it failed, then the button again.
            bool told = false;
            // told becomes true once a message box has been closed, so the wait passes only after
            // the failure was shown and the button is enabled again.
            Assert.True(window.Until(() =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != window.Form && f != update).ToList())
                {
                    told = true;
                    form.Close();
                }
                return told && update_button.Enabled;
            }), "the update did not end");
            set(() => update.Close());
        }

        [Fact]
        public void A_hex_block_with_a_record_that_is_not_hex_is_not_given()
        {
            string file = Path.Combine(Path.GetTempPath(), "nordavik-bad-" + Guid.NewGuid().ToString("N") + ".hex");
            // Replacing A with G makes the second record not hex. get_hex_block then gives null
            // rather than part of the block.
            File.WriteAllLines(file, new[] { record(0), record(0x10).Replace('A', 'G'), ":00000001FF" });
            try
            {
                Assert.Null(new Frm_FirmwareUpdate().get_hex_block(file, 0, 7));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void A_hex_block_ends_at_the_end_of_file_record()
        {
            string file = Path.Combine(Path.GetTempPath(), "nordavik-eof-" + Guid.NewGuid().ToString("N") + ".hex");
            File.WriteAllLines(file, new[] { record(0), ":00000001FF", record(0x10) });
            try
            {
                byte[] block = new Frm_FirmwareUpdate().get_hex_block(file, 0, 7);
                // The block is 26 bytes: the 21-byte data record (16 data bytes plus length, two
                // address bytes, type and checksum) and the 5-byte end record. The record after
                // the end record is not read.
                Assert.Equal(16 + 5 + 5, block.Length);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Mono opens a serial port by its name as a path, so "COM43" is a file in the working folder:
        /// the played barometer is a pseudo-terminal linked there, and "COM7" is missing.
        /// </summary>
        [Fact]
        public void The_reference_barometer_is_read_and_refuses_a_port_not_named_COM_and_a_port_it_cannot_open()
        {
            // The played barometer answers 1010.5 cmH2O on its port. The value shown is also
            // stored as reference_baro_pressure.
            using (PlayedBarometer barometer = new PlayedBarometer("1010.5 cmH2O", 43))
            {
                MainWindow.Setting("cbBaroCOM", barometer.PortName);
                window.Click("btReadBaro");
                Assert.True(window.Until(() => control<TextBox>("txtBaroValue").Text == "1010.5 cmH2O"));
                Assert.Equal(1010.5, (double)MainWindow.Setting("reference_baro_pressure"));
            }

            MainWindow.Setting("reference_baro_pressure", 1013.25);
            // A port name not starting with COM is refused as COM error.
            MainWindow.Setting("cbBaroCOM", "ttyS0");
            window.Click("btReadBaro");
            Assert.True(window.Until(() => control<TextBox>("txtBaroValue").Text == "COM error"));

            MainWindow.Setting("cbBaroCOM", "COM7");
            window.Click("btReadBaro");
            Assert.True(window.Until(() => control<TextBox>("txtBaroValue").Text == "error"));
            // Neither failed read changes reference_baro_pressure.
            Assert.Equal(1013.25, (double)MainWindow.Setting("reference_baro_pressure"));
            // none leaves no barometer port chosen for later tests.
            MainWindow.Setting("cbBaroCOM", "none");
        }

        /// <summary>A data record of 16 bytes at this address.</summary>
        static string record(int address)
        {
            // Builds an Intel HEX data record: length 0x10, a 16-bit address, type 00, and data
            // bytes equal to the address plus i.
            byte[] bytes = new byte[] { 0x10, (byte)(address >> 8), (byte)address, 0x00 }.Concat(Enumerable.Range(0, 16).Select(i => (byte)(address + i))).ToArray();
            // The checksum is the two's complement of the byte sum, so all bytes including it add
            // up to 0 mod 256.
            byte sum = (byte)(-bytes.Sum(b => b));
            return ":" + BitConverter.ToString(bytes.Concat(new[] { sum }).ToArray()).Replace("-", "");
        }
    }
}
