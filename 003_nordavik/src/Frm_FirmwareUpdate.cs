/*
 * Lets the user pick an Intel HEX file and sends it to a device over Bluetooth in blocks of seven
 * records, showing progress on this form. The update button starts a background thread running
 * update_threadAsync, which sends a FIRMWARE_UPGRADE command and then steps through the
 * update_tasks states: wait, send "l" and wait for an ACK, wait for ">", send the block size, then
 * send blocks from get_hex_block until all counted records are acknowledged. Bytes from the
 * Bluetooth side arrive in rx_callback and collect in the shared rx_data list, which each
 * wait_for_ method polls. The static running flag ends the worker and every wait_for_ loop;
 * closing the form, a failure or completion clears it.
 */
using Microsoft.Win32;
using nordavik.ANT_Protocol;
using nordavik.bluetooth;
using nordavik.general;
using ServiceTool.GUI_interactions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace nordavik
{
    public partial class Frm_FirmwareUpdate : Form
    {
        /// <summary>
        /// Set by the browse dialog only; the update reads the path from the text box instead.
        /// </summary>
        private static string selected_file = "";
        public delegate void CallbackRawData(byte[] data);

        private static Thread update_thread_object;
        /// <summary>
        /// States of the worker's state machine, in the order they are normally passed through; a
        /// reconnect sends it back to wait_reboot.
        /// </summary>
        private enum update_tasks
        {
            wait_reboot = 0,
            instruct_proceed = 1,
            wait_erase = 2,
            send_number_off_lines_per_block = 3,
            send_block = 4,
            done = 5
        }
        /// <summary>
        /// Static and shared by every instance of this form. The Bluetooth receive thread adds to
        /// it while the update thread reads and clears it, so each use locks it.
        /// </summary>
        static List<byte> rx_data = new List<byte>();

        /// <summary>
        /// Set true by the worker when it starts; cleared on form close, on a failed file read,
        /// when a block cannot be built and when the update is done.
        /// </summary>
        static bool running = false;
        /// <summary>
        /// The form that started the update; the worker passes it to the GUI helpers and uses it as
        /// the dialog owner so control updates are made for that form.
        /// </summary>
        static Form It = null;
        // Constructor
        public Frm_FirmwareUpdate()
        {
            InitializeComponent();
        }
        private void Frm_FirmwareUpdate_Load(object sender, EventArgs e)
        {
            // Assigning Text raises TextChanged when the value differs, so the version box is
            // filled from the stored file as well.
            tb_file_address.Text = Properties.Settings.Default.last_firmware_file;
        }

        private void Frm_FirmwareUpdate_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Clearing the flag makes the worker loop and any pending wait_for_ call stop on their
            // next check.
            running = false;
            helper helper = new helper();
            helper.set_app_setting("last_firmware_file", tb_file_address.Text);
        }
        private void bt_browse_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "HEX files (*.hex)|*.hex|All files (*.*)|*.*";
            openFileDialog.Title = "Select a File";

            // Show the dialog and check if the user selected a file
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                selected_file = openFileDialog.FileName;  // Get the full file path
                Console.WriteLine("Selected file: " + selected_file); // Print the path to the console
                tb_file_address.Text = selected_file; // Display the selected file path in the text box
            }
        }

        private void bt_firmware_update_Click(object sender, EventArgs e)
        {
            // Recorded before the thread starts, because the worker reaches the form only through
            // this static field.
            It = this;
            bt_firmware_update.Enabled = false;
            
            pb_update_progress.Visible = true;

            // Old bytes are dropped before rx_callback is handed to ble_uart as the raw-data
            // callback, so the worker does not see replies left over from before.
            lock (rx_data) rx_data.Clear();
            new ble_uart().set_raw_callback(rx_callback);

            // Read here, on the form's thread, not by the worker.
            string file_path = tb_file_address.Text;
            update_thread_object = new Thread(() =>
            {
                update_threadAsync(file_path);
            });
            // A background thread does not keep the process alive once the application exits.
            update_thread_object.IsBackground = true;
            update_thread_object.Start();
        }
        private async void update_threadAsync(string file_path)
        {
            int progress_steps = 0;
            update_tasks update_task = update_tasks.wait_reboot;
            ble_uart ble = new ble_uart();

            running = true;
            int number_of_lines;
            try
            {
                // ReadAllLines counts every line of the file, not only lines starting with ':'.
                number_of_lines = System.IO.File.ReadAllLines(file_path).Length-3; // Last 3 lines are not needed
            }
            catch (Exception ex)
            {
                // A wrong or unreadable path ends the update before anything is sent.
                new GUI(It).ShowModalDialog(It, "Firmware update failed: " + ex.Message);
                new GUI().enable(bt_firmware_update, It);
                running = false;
                return;
            }
            int lines_send = 0;
            // One step per seven-line block plus five fixed steps; for a 703-line file
            // number_of_lines is 700 and the maximum is 105.
            new GUI().setMaximum(pb_update_progress, number_of_lines/7+5, It);
            new app_logger("firmwareloader",true).debug("Firmware update started");

            new ble_transceiver().restart(null);
            // Cleared after the restart so that only bytes received in reply to the next command
            // are parsed.
            lock (rx_data) rx_data.Clear();
            new ble_transceiver().add_command(new T400().execute_command(T400.actions.FIRMWARE_UPGRADE, new List<byte[]> { Encoding.ASCII.GetBytes("AB") }),false);
            // Waits up to 5 s for a reply whose parsed parameter equals the action code; the
            // result is not checked, so the loop below starts either way.
            wait_for_modem_response((int)T400.actions.FIRMWARE_UPGRADE, 5);
            new GUI().setValue(pb_update_progress, ++progress_steps, It);

            
            while (running)
            {
                // Each pass starts with an empty buffer, so any ACK or prompt a wait looks for
                // must arrive during that pass.
                lock (rx_data) rx_data.Clear();
                new ble_transceiver().restart(null);
                if (!ble.connected())
                {
                    new app_logger("firmwareloader", true).debug("Modem disconnected!");
                    // Reconnecting needs both a stored device name and an address above zero; if
                    // connect_device fails, the current state is kept and the next pass tries
                    // again.
                    if (Properties.Settings.Default.ble_device_name.Length > 0 && Properties.Settings.Default.ble_device_address > 0)
                    {
                        ble = new ble_uart();
                        ble.add_device(Properties.Settings.Default.ble_device_name, Properties.Settings.Default.ble_device_address);
                        if (await ble.connect_device(0))
                        {
                            update_task = update_tasks.wait_reboot;
                            new app_logger("firmwareloader", true).debug("Modem reconnected -> restart");
                        }
                    }
                }
                switch (update_task)
                {
                    case update_tasks.wait_reboot:
                        // Gives the device a second before the proceed command; no reply is
                        // checked here.
                        Thread.Sleep(1000);
                        update_task = update_tasks.instruct_proceed;
                        new GUI().setValue(pb_update_progress, ++progress_steps, It);
                        break;
                    case update_tasks.instruct_proceed:
                        new ble_transceiver().add_command(Encoding.ASCII.GetBytes("l"), false);
                        // Without an ACK within 5 s the state stays the same, so the next pass
                        // sends "l" again.
                        if (wait_for_ack(5))
                        {
                            update_task = update_tasks.wait_erase;                      
                            new GUI().setValue(pb_update_progress, ++progress_steps, It);
                            new app_logger("firmwareloader", true).debug("Bootloader proceed");
                        }
                        break;
                    case update_tasks.wait_erase:
                        // Done when ">" appears anywhere in the ASCII text of the buffer within 5
                        // s; otherwise this state is tried again.
                        if (wait_for_modem_response(">", 5))
                        {
                            update_task = update_tasks.send_number_off_lines_per_block;
                            new GUI().setValue(pb_update_progress, ++progress_steps, It);
                            new app_logger("firmwareloader", true).debug("Flash erased");
                        }
                        break;
                    case update_tasks.send_number_off_lines_per_block:
                        // The block size sent here is the same 7 used as recordCount for
                        // get_hex_block and as the step of lines_send.
                        new ble_transceiver().add_command(new byte[] { 0x07 }, false);
                        update_task = update_tasks.send_block;
                        new GUI().setValue(pb_update_progress, ++progress_steps, It);
                        // The state is only left once the transceiver queue is empty, polling
                        // every 100 ms.
                        while (new ble_transceiver().get_queued_items() > 0)
                        {
                            Thread.Sleep(100);
                        }
                        new app_logger("firmwareloader", true).debug("Number of lines send");
                        break;
                    case update_tasks.send_block:
                        new app_logger("firmwareloader", true).trace("Lines send: " + lines_send + ".." + (lines_send+7));
                        // Integer percentage of records acknowledged so far; with lines_send 350
                        // and number_of_lines 700 the label shows "50%".
                        new GUI().setText(lbl_percent, ((100 * lines_send) / number_of_lines).ToString() + "%",It);
                        byte[] block = get_hex_block(file_path, lines_send, 7);
                        if (block == null)
                        {
                            // A record that cannot be read ends the update; nothing of it is sent.
                            new GUI(It).ShowModalDialog(It, "Firmware update failed: HEX file not readable from record " + lines_send);
                            new GUI().enable(bt_firmware_update, It);
                            running = false;
                            // Leaves the switch only; with running cleared the while loop then
                            // ends.
                            break;
                        }
                        new ble_transceiver().add_command(block, false);
                        // The ACK timeout below starts only after the queue has drained, so
                        // sending time is not counted against its 3 s.
                        while (new ble_transceiver().get_queued_items() > 0)
                        {
                            Thread.Sleep(1);
                        }
                        if (wait_for_ack(3))
                        {
                            new GUI().setValue(pb_update_progress, ++progress_steps, It);

                            new app_logger("firmwareloader", true).trace("Lines ACK: " + (lines_send-7) + ".." + (lines_send));
                            lines_send += 7;
                            // For number_of_lines 14 the blocks start at records 0, 7 and 14;
                            // after the third is acknowledged lines_send is 21, which is greater
                            // than 14, so the next pass finishes.
                            if (lines_send > number_of_lines)
                            {
                                update_task = update_tasks.done;
                            }
                        }
                        else
                        {
                            // lines_send is left unchanged, so the next pass rebuilds and resends
                            // the same block.
                            new app_logger("firmwareloader", true).debug("Line send failed -> retry");
                        }
                        break;
                    case update_tasks.done:
                        new app_logger("firmwareloader", true).debug("Firmware update DONE!");
                        new GUI().setText(lbl_percent, "100%", It);

                        // MessageBox is shown on the thread that owns the form, using Invoke when
                        // called from the worker.
                        if (It.InvokeRequired) {
                            It.Invoke((MethodInvoker) delegate ()
                            {
                                MessageBox.Show(It, "Firmware update completed", "completed", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                            );
                        }else
                            MessageBox.Show(It, "Firmware update completed", "completed", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                        // The button is enabled again after a completed update, as after a failed file read.
                        new GUI().enable(bt_firmware_update, It);
                        running = false;
                        break;
                }
                // Short pause between passes so the loop does not spin while no state is waiting.
                Thread.Sleep(1);
            }
            running = false;
        }

        /// <summary>
        /// Polls every 50 ms for the text in the ASCII form of the buffer; it reports false only
        /// when the full timeout has elapsed.
        /// </summary>
        bool wait_for_modem_response(string response,int timeout_sec = 5)
        {
            string rx_data_string;
            lock (rx_data) rx_data_string = Encoding.ASCII.GetString(rx_data.ToArray());
            Stopwatch sw = Stopwatch.StartNew();
            while (running && !rx_data_string.Contains(response) && sw.ElapsedMilliseconds < (timeout_sec*1000))
            {
                lock (rx_data) rx_data_string = Encoding.ASCII.GetString(rx_data.ToArray());
                Thread.Sleep(50);
            }
            if (sw.ElapsedMilliseconds >= (timeout_sec * 1000))
            {
                lock (rx_data) Console.WriteLine("RX FAIL - received: " + Encoding.Default.GetString(rx_data.ToArray()) + " (must contain " + response + ")");
                return false;
            }
            else
            {
                Console.WriteLine(sw.ElapsedMilliseconds.ToString() + "msec -> RX OK:" + rx_data_string);
                return true;
            }
        }
        /// <summary>
        /// Looks only at the newest byte in the buffer and succeeds once it is 0x06; it polls
        /// without sleeping.
        /// </summary>
        bool wait_for_ack(int timeout_sec = 5)
        {
            byte ack = 0x00;
            Stopwatch sw = Stopwatch.StartNew();
            while (running && ack != 0x06 && sw.ElapsedMilliseconds < (timeout_sec * 1000))
            {
                lock (rx_data)
                {
                    if(rx_data.Count > 0)
                    {
                        ack = rx_data.ElementAt(rx_data.Count-1);
                    }
                }
            }
            if (sw.ElapsedMilliseconds >= (timeout_sec * 1000))
            {
                Console.WriteLine("No ACK received");
                return false;
            }
            else
            {
                Console.WriteLine(sw.ElapsedMilliseconds.ToString() + "msec -> ACK received");
                return true;
            }
        }
        /// <summary>
        /// Parses the whole buffer with T400.parse_command every 50 ms until the parsed parameter
        /// matches or the timeout elapses.
        /// </summary>
        bool wait_for_modem_response(int parameter, int timeout_sec = 5)
        {
            string rx_data_string;
            T400.command cmd;
            lock (rx_data)
            {
                rx_data_string = Encoding.ASCII.GetString(rx_data.ToArray());
                cmd = new T400().parse_command(rx_data);
            }

            Stopwatch sw = Stopwatch.StartNew();
            while (running && cmd.parameter != parameter && sw.ElapsedMilliseconds < (timeout_sec * 1000))
            {
                lock (rx_data)
                {
                    cmd = new T400().parse_command(rx_data);
                    rx_data_string = Encoding.ASCII.GetString(rx_data.ToArray());
                }
                Thread.Sleep(50);
            }
            if (sw.ElapsedMilliseconds >= (timeout_sec * 1000))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Builds one block by converting recordCount Intel HEX records, starting at record number
        /// offset, from hex text to raw bytes, leading ':' removed. The file is reopened and
        /// scanned from its start on every call.
        /// </summary>
        public byte[] get_hex_block(string filePath, int offset, int recordCount)
        {
            List<byte> bytes = new List<byte>();
            try
            {
                using (FileStream fileStream = File.OpenRead(filePath))
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    // Counts only lines starting with ':', so blank or other lines do not shift
                    // the offset.
                    int lineIndex = 0;

                    // Skipped records also advance lineIndex, so the loop stops after offset +
                    // recordCount records or at the end of the file.
                    while (!reader.EndOfStream && (lineIndex - offset) < recordCount)
                    {
                        string line = reader.ReadLine();
                        if (line?.StartsWith(":") == true)
                        {
                            // Ensure we skip 'offset' number of records before processing
                            if (lineIndex++ >= offset)
                            {
                                line = line.Substring(1);  // Remove leading ':'

                                int length = line.Length;
                                // A record such as ":0400000001020304F6" gives 4 + 1 + 2 + 1 + 1
                                // bytes: length, address, type, data and checksum. An odd number
                                // of hex digits makes Substring throw, which returns null.
                                byte[] hexBytes = new byte[length / 2];

                                // Convert hex string to byte array
                                for (int i = 0; i < length; i += 2)
                                {
                                    hexBytes[i / 2] = Convert.ToByte(line.Substring(i, 2), 16);
                                }
                                bytes.AddRange(hexBytes);
                                // The end-of-file record is included in the block and ends it
                                // early, so the last block may hold fewer than recordCount
                                // records.
                                if (line.StartsWith("00000001FF")) {
                                    Console.WriteLine("LAST!!");
                                    return bytes.ToArray(); // End of file
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any read or parse error no block is returned, so none of it is sent.
                Console.WriteLine("Error reading HEX file: " + ex.Message);
                return null;
            }
            return bytes.ToArray();
        }
        /// <summary>
        /// Runs on the Bluetooth receive thread; it keeps only the newest 100 bytes, so with 100
        /// held and 5 arriving the 5 oldest are removed.
        /// </summary>
        public void rx_callback(byte[] data)
        {
            lock (rx_data)
            {
                foreach(byte received in data)
                {
                    rx_data.Add(received);
                    if(rx_data.Count>100)
                        rx_data.RemoveAt(0);
                }
            }
        }

        private void tb_file_address_TextChanged(object sender, EventArgs e)
        {
            string version = "";
            try
            {
                string fileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(tb_file_address.Text);
                // Reads lines lazily up to the last one; a missing file, an empty path or a last
                // line without "CREATED=" throws, and the catch leaves the version empty.
                string lastLine = System.IO.File.ReadLines(tb_file_address.Text).Last();
                // Keeps the text after "CREATED=" with double quotes removed, so a last line
                // ending in CREATED="abc" shows "abc" after the file name.
                lastLine = lastLine.Replace("CREATED=", "|").Split('|')[1].Replace("\"","");
                version = fileNameWithoutExt + "  :  " + lastLine;
            }
            catch
            {

            }
            txt_version.Text = version;
        }
    }
}
