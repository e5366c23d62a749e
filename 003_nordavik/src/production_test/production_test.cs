/*
 * Runs a production test of one modem over a Bluetooth link as a state machine on a background
 * thread. start() loads the modem_info, sets the first state and starts or reuses the thread.
 * run_test() then executes one step per pass. Most steps send a command through ble_transceiver
 * and wait in wait_for_modem_response for the reply that add_modem_message stores in the shared
 * modem_message. Results are reported through call_callback and collected in test_results for the
 * log step. Most failures, and stop(), lead to finish_settings and then done; the run state is
 * static, so every instance shares one run.
 */
using nordavik.ANT_Protocol;
using nordavik.print;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static nordavik.ANT_Protocol.T400;
using static nordavik.general.settings;

namespace nordavik.production_test
{
    public class production_test
    {
        /// <summary>
        /// Bit flags, one bit per sensor type, so modem_info.connected_sensors can hold any
        /// combination; write_sensor_config and the check steps test single bits with has_flag.
        /// Example: Diver | SDI12 is 0b00000011, and both the Diver and the SDI-12 probe get
        /// configured and checked.
        /// </summary>
        public enum sensors
        {
            Diver = 0b00000001,
            SDI12 = 0b00000010,
            pulse = 0b00000100,
            analog_current = 0b00001000,
            analog_voltage = 0b00010000
        }

        /// <summary>
        /// Bit flags for modem_info.connected_accessories. Only External_power is tested in this
        /// class: when it is set, check_external_power asks the operator to connect a supply and
        /// measures it; when it is clear, that step is passed over.
        /// </summary>
        public enum accessories
        {
            External_power = 0b00000001,
            GNSS = 0b00000010
        }

        /// <summary>
        /// Steps of a run in execution order. Most steps advance with state++, so the declared
        /// order is the run order: inserting or moving a member changes which step follows which.
        /// finish_succesfull sits directly before finish_settings, so a passed run also goes
        /// through the cleanup, and finish_settings sits directly before done.
        /// </summary>
        private enum state_machine
        {
            idle = 0,
            check_azure,
            check_serialnumber,
            check_modem_settings,
            get_firmware_version,
            get_pcb_number,
            get_sim_number,
            write_config,
            write_sensor_config,
            read_baro_reference,
            read_sensors,
            check_baro,
            check_Diver,
            check_SDI12,
            check_internal_power,
            check_external_power,
            start_modem,
            get_modem_info,
            set_modem_settings,
            restart_modem,
            test_network,
            get_network_strength,
            write_serialnumber,
            write_password_vault,
            write_testresult_log,
            print_stickers,
            check_stickers,
            finish_succesfull,
            finish_settings,
            done
        }
        /// <summary>
        /// The one thread that executes run_test. start() joins it when a run has reached done, and
        /// reuses it when it is still alive and waiting at idle.
        /// </summary>
        private static Thread test_thread;
        /// <summary>
        /// Settings and collected facts of the current run. start() replaces it; steps fill in
        /// firmware, PCB, SIM, IMEI, module type, signal, password and send delay, and the
        /// database, log and label steps read them back.
        /// </summary>
        private static modem_info modem_settings;
        /// <summary>
        /// Latest reply from the modem, written by add_modem_message from outside the test thread
        /// and read by the waiting steps. wait_for_modem_response marks a matched reply as consumed
        /// by setting its parameter to -1.
        /// </summary>
        private static T400.command modem_message;
        /// <summary>
        /// Sticker check dialog of the current run, created and shown on the window's thread in
        /// print_stickers; its verdict comes back through sticker_callback.
        /// </summary>
        private static Frm_CheckStickers frm_check_stickers;
        /// <summary>
        /// Limit for the status polling in read_sensors: after 10 000 ms without a finished
        /// reading, the attempt counts as failed and is retried.
        /// </summary>
        private readonly int sensor_timeout_msec = 10000;
        /// <summary>
        /// Allowed difference between the modem's pressure reading and the reference, in the units
        /// both values share; a reading exactly this far away still passes.
        /// </summary>
        private readonly double baro_deviation_max = 4;
        /// <summary>
        /// Retry limit shared by the sensor steps and check_external_power. All of them count in
        /// the one retry_counter of run_test, so retries used by one step reduce those left for a
        /// later one until the counter is reset.
        /// </summary>
        private readonly int sensor_max_retries = 3;
        /// <summary>
        /// Retry limit for reading the module type and IMEI in get_modem_info. It is compared
        /// against the same retry_counter, which may already hold retries from
        /// check_external_power.
        /// </summary>
        private readonly int modem_max_retries = 3;
        private readonly int modem_timeout_msec = 30000;

        public enum callback_type
        {
            task_completed,
            task_fail,
            test_completed,
            test_aborted
        }

        public struct callback_data
        {
            public callback_type type;
            public string message;
        }

        /// <summary>
        /// Main form's handler for progress messages. It is static, so it survives instances made
        /// later with a null callback; while it is null, call_callback neither reports nor records
        /// results.
        /// </summary>
        private static Frm_Main.CallbackProductiontest callback = null;
        /// <summary>
        /// Outcome of the sticker check: 99 while the check dialog has not reported, 1 after a pass
        /// and 2 after a failure, as set by print_stickers and sticker_callback.
        /// </summary>
        private static int sticker_check;
        /// <summary>
        /// Every result of the current run, in order, for the test result log.
        /// </summary>
        private static List<string> test_results = new List<string>();
        /// <summary>
        /// Current step, shared by the test thread and by callers of start(), stop() and
        /// add_modem_message. idle and done are the only states in which start() accepts a new run;
        /// the thread ends when it reads done.
        /// </summary>
        private static state_machine state = state_machine.idle;
        /// <summary>
        /// Set by stop: the step that was running goes to finish_settings whatever it set itself.
        /// </summary>
        private static bool aborted = false;
        /// <summary>
        /// Scale passed both to the printed label bitmaps and to the check dialog, so the printed
        /// QR code and the one shown for checking use the same size setting. It keeps its value
        /// across runs until set_qr_xdimension changes it.
        /// </summary>
        private static decimal qr_xdimension = 1;
        /// <summary>
        /// Everything the run needs and produces for one modem. The caller fills in the serial
        /// number, article, server settings, QR URL, connected sensors and accessories, and test
        /// user; the steps fill in the other fields. apn_server holds three slash-separated parts,
        /// and ntp_server holds a host and a port after '/'.
        /// </summary>
        public struct modem_info
        {
            public string serialnumber;
            public string article_name;
            public string article_number;
            public string apn_server;
            public string mqtt_address;
            public string mqtt_port;
            public string mqtt_password;
            public string ntp_server;
            public string send_delay;
            public string start_time;
            public string sample_interval;
            public string save_interval;
            public string send_interval;
            public string QR_url;
            public string pcb_number;
            public string sim_number;
            public string firmware_version;
            public string imei_number;
            public string modem_module;
            public string rssi;
            public sensors connected_sensors;
            public accessories connected_accessories;
            public string test_user;
        }

        /// <summary>
        /// Form whose Invoke runs the dialogs and label drawing in on_window; while it is null,
        /// those run on the test thread.
        /// </summary>
        private static Frm_Main mainfrm = null;

        /// <summary>
        /// Only non-null arguments replace the static callback and form, so an instance made with
        /// no arguments uses and keeps what an earlier instance set.
        /// </summary>
        public production_test(Frm_Main.CallbackProductiontest callback_ = null, Frm_Main frm = null)
        {
            if (callback_ != null)
                callback = callback_;

            if (frm != null)
                mainfrm = frm;
        }

        /// <summary>
        /// A question to the operator, or the labels' drawing and check, runs on the window's thread
        /// (through the main form's Invoke, so a dialog stays modal to that form): under Mono a dialog
        /// or drawing of this thread draws beside the window and crashes the process.
        /// </summary>
        private static T on_window<T>(Func<T> dialog)
        {
            return mainfrm != null ? (T)mainfrm.Invoke(dialog) : dialog();
        }

        /// <summary>
        /// Takes effect for labels printed after the call, including in a run already under way,
        /// because print_stickers reads the field when it draws.
        /// </summary>
        public void set_qr_xdimension(decimal value)
        {
            qr_xdimension = value;
        }

        /// <summary>
        /// Returns false while a run is between check_azure and finish_settings, so only one run is
        /// active at a time. It returns true once the run is set to begin at check_azure.
        /// </summary>
        public bool start(modem_info info)
        {
            if (state != state_machine.idle && state != state_machine.done)
                return false;

            // The thread of a finished run ends within one pass; left running it would take up
            // the new run too. A run refused at check_azure leaves its thread waiting at idle,
            // and that thread runs the new one.
            if (state == state_machine.done && test_thread != null)
                test_thread.Join();

            // Results of the previous run are dropped, so this run's log holds only its own lines.
            test_results.Clear();
            // Clears a stop flag that no pass has consumed yet, so it cannot end the new run after
            // its first step.
            aborted = false;
            // Set before a new thread starts, which would otherwise still see done and end.
            modem_settings = info;
            state = state_machine.check_azure;
            // A thread that is still alive sits at idle and picks up check_azure on its next pass.
            // Otherwise a new background thread is started, which does not keep the process alive
            // on exit.
            if (test_thread == null || !test_thread.IsAlive)
            {
                test_thread = new Thread(run_test);
                test_thread.IsBackground = true;
                test_thread.Start();
            }
            return true;
        }

        /// <summary>
        /// Ignored when no run is active. Otherwise it jumps straight to finish_settings, which
        /// also ends a wait_for_modem_response in progress. It sets aborted so that whatever state
        /// the interrupted step sets on its return is overridden, and it reports test_aborted
        /// before the cleanup has run.
        /// </summary>
        public void stop()
        {
            if (state == state_machine.idle)
                return;

            if (state == state_machine.done)
                return;

            aborted = true;
            state = state_machine.finish_settings;
            call_callback(callback_type.test_aborted, "Test Aborted");
        }

        /// <summary>
        /// Loop of the test thread: each pass checks the Bluetooth link, runs the step named by
        /// state, applies a pending stop and sleeps 50 ms, until state reads done. Steps that wait
        /// for something, such as the reference barometer, the transceiver queue, network
        /// registration or the sticker result, leave state unchanged and simply run again on the
        /// next pass.
        /// </summary>
        public void run_test()
        {
            // Counts retries across several steps. read_sensors and the three sensor checks add to
            // it; check_internal_power resets it to 0 on a pass; check_external_power and
            // get_modem_info then add to it again. It is local, so each thread starts from 0.
            int retry_counter = 0;

            // Created once per thread and started in read_baro_reference; check_baro later polls
            // it for the reference value.
            var reference_baro = new reference_baro();
            // Channels from the last good sensor reading; the baro, Diver and SDI-12 checks search
            // it by channel name.
            List<T400.channel_reading> sensor_channels = new List<T400.channel_reading>();

            while (state != state_machine.done)
            {
                // The link is checked at the top of every pass, idle ones included. A lost link
                // sets done, so the switch does nothing and the loop normally ends, without going
                // through finish_settings.
                var ble = new bluetooth.ble_uart(null);
                if (!ble.connected())
                {
                    state = state_machine.done;
                    call_callback(callback_type.task_fail, "Modem bluetooth disconnected");
                }

                switch (state)
                {
                    case state_machine.check_azure:
                        bool azure_result = false;
                        // The test thread blocks in Wait() until the asynchronous vault check has
                        // finished. The operator may go on without the vault, but
                        // write_password_vault calls the vault again later and fails the run if
                        // adding the password does not succeed.
                        Task.Run(async () => { azure_result = await azure.test_connection("test", "test"); }).Wait();

                        if (!azure_result)
                        {
                            DialogResult dialog_result = on_window(() => MessageBox.Show("Azure vault authentication NOT ok. Proceed?", "Azure", MessageBoxButtons.YesNo, MessageBoxIcon.Question));
                            if (dialog_result == DialogResult.No)
                            {
                                call_callback(callback_type.task_fail, "Azure vault NOT ok");
                                state = state_machine.idle;
                            }
                            else
                            {
                                call_callback(callback_type.task_completed, "Azure vault ignored");
                                // Going on without the vault is reported as task_completed, so it
                                // appears in the results as a passed step.
                                state++;
                            }
                        }
                        else
                        {
                            call_callback(callback_type.task_completed, "Azure vault OK");
                            state++;
                        }
                        break;

                    // A serial number already in the used list is replaced only if the settings
                    // offer a next unused one and the operator accepts it. Otherwise the run goes
                    // to the cleanup without writing anything to the modem. The replacement is
                    // kept in modem_settings, so every later step, label and record uses it.
                    case state_machine.check_serialnumber:
                        if (new general.settings().serial_used(modem_settings.serialnumber))
                        {
                            string new_serial = new general.settings().get_next_unused_serial();

                            if (new_serial == null)
                            {
                                call_callback(callback_type.task_fail, "Serialnumber used before: " + modem_settings.serialnumber);
                                state = state_machine.finish_settings;
                            }
                            else if (on_window(() => MessageBox.Show("Serialnumber is used before. Switch to " + new_serial + "?", "Change serialnumber", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) == DialogResult.No)
                            {
                                call_callback(callback_type.task_fail, "Serialnumber used before: " + modem_settings.serialnumber);
                                state = state_machine.finish_settings;
                            }
                            else
                            {
                                modem_settings.serialnumber = new_serial;
                                call_callback(callback_type.task_completed, "Start test for: " + new_serial);
                                // This pushes the replacement serial number to the main form's
                                // production test field (a form built on this thread would measure
                                // its text beside the window's drawing).
                                Frm_Main.It.set_serial_productiontest(new_serial);
                                state++;
                            }
                        }
                        else
                        {
                            call_callback(callback_type.task_completed, "Start test for: " + modem_settings.serialnumber);
                            state++;
                        }
                        break;

                    // Checks the entered settings before anything is written to the modem. Each
                    // failure reports its own message and leaves the case at once with break, so
                    // the first missing value is the one reported.
                    case state_machine.check_modem_settings:
                        if (modem_settings.article_name.Length > 0)
                            call_callback(callback_type.task_completed, "Article name: " + modem_settings.article_name);
                        else
                        {
                            call_callback(callback_type.task_fail, "Please fill article name");
                            state = state_machine.finish_settings;
                            break;
                        }

                        if (modem_settings.article_number.Length > 0)
                            call_callback(callback_type.task_completed, "Article number: " + modem_settings.article_number);
                        else
                        {
                            call_callback(callback_type.task_fail, "Please fill article number");
                            state = state_machine.finish_settings;
                            break;
                        }

                        // write_config takes the APN address, username and password from the three
                        // slash-separated parts and the ports as numbers (NTP: the part after '/').
                        if (modem_settings.apn_server.Split('/').Length >= 3)
                            call_callback(callback_type.task_completed, "APN address: " + modem_settings.apn_server);
                        else
                        {
                            call_callback(callback_type.task_fail, "Please fill APN address");
                            state = state_machine.finish_settings;
                            break;
                        }

                        // port only receives the parsed values; the test is that both ports parse
                        // as integers. Example: an ntp_server of 'host / 123' splits into 'host '
                        // and ' 123'; the second part, with spaces removed, is '123' and parses,
                        // while 'host' alone has one part and fails.
                        int port;
                        if (!int.TryParse(modem_settings.mqtt_port, out port) || modem_settings.ntp_server.Split('/').Length < 2
                            || !int.TryParse(modem_settings.ntp_server.Split('/')[1].Replace(" ", ""), out port))
                        {
                            call_callback(callback_type.task_fail, "Please fill MQTT port and NTP port");
                            state = state_machine.finish_settings;
                            break;
                        }

                        // The label printer has to be chosen now, because print_stickers near the
                        // end of the run prints to it without checking again.
                        if (Properties.Settings.Default.SelectedPrinterName.Length <= 0)
                        {
                            call_callback(callback_type.task_fail, "No printer selected");
                            state = state_machine.finish_settings;
                        }
                        else
                        {
                            state++;
                        }
                        break;

                    // The reply is comma-separated text; its fourth and fifth fields are read as
                    // hexadecimal and shown in decimal. Example: fields '0A' and '03' give
                    // 'Firmware Version: 10.3', and the callback message then reads 'Firmware:
                    // Firmware Version: 10.3'.
                    case state_machine.get_firmware_version:
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().read_parameter(parameters.HW_FW_INFORMATION), true);
                        if (wait_for_modem_response((int)parameters.HW_FW_INFORMATION))
                        {
                            string[] fields = Encoding.Default.GetString(modem_message.data.ToArray()).Split(',');
                            string version = "Firmware Version: " + Convert.ToInt32(fields[3], 16) + "." + Convert.ToInt32(fields[4], 16);
                            modem_settings.firmware_version = version;
                            call_callback(callback_type.task_completed, "Firmware: " + modem_settings.firmware_version);
                            state++;
                        }
                        else
                        {
                            call_callback(callback_type.task_fail, "Fail to get modem firmware version");
                            state = state_machine.finish_settings;
                        }
                        break;

                    case state_machine.get_pcb_number:
                        // The entry is optional. An empty answer, which InputBox also returns on
                        // Cancel, leaves pcb_number as the caller set it, and the run goes on
                        // without a result line.
                        var result = on_window(() => Microsoft.VisualBasic.Interaction.InputBox("Please enter PCB number", "PCB Number"));
                        if (result.Length > 0)
                        {
                            modem_settings.pcb_number = result;
                            call_callback(callback_type.task_completed, "PCB number: " + result);
                        }
                        state++;
                        break;

                    case state_machine.get_sim_number:
                        // Same rules as for the PCB number: an empty answer keeps sim_number as
                        // given, and the run continues.
                        result = on_window(() => Microsoft.VisualBasic.Interaction.InputBox("Please enter SIM number", "PCB Number"));
                        if (result.Length > 0)
                        {
                            modem_settings.sim_number = result;
                            call_callback(callback_type.task_completed, "SIM number: " + result);
                        }
                        state++;
                        break;

                    // Writes the modem configuration one parameter at a time. Each write is
                    // followed by a wait for the reply with the matching parameter number. A
                    // missing reply sends the run to the cleanup, and break skips every later
                    // write. Values taken from apn_server and ntp_server have their spaces
                    // removed, so 'apn / usr / pwd' is written as 'apn', 'usr' and 'pwd'.
                    case state_machine.write_config:

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("01", modem_settings.apn_server.Split('/')[0].Replace(" ", "")), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("02", modem_settings.mqtt_address.Replace(" ", "")), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("06", modem_settings.ntp_server.Split('/')[0].Replace(" ", "")), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        // Packs both ports as two hex byte fields each: the port is formatted with
                        // four hex digits and split into its high and low pair. Example: MQTT port
                        // 1883 is '075B' and NTP port 123 is '007B', giving
                        // '07,5B,00,00,00,00,00,7B,20,20,20'. Ports are expected to fit in four
                        // hex digits, 0 to 65535.
                        string comm_string = "";
                        comm_string += int.Parse(modem_settings.mqtt_port).ToString("X4").Substring(0, 2);
                        comm_string += ",";
                        comm_string += int.Parse(modem_settings.mqtt_port).ToString("X4").Substring(2, 2);
                        comm_string += ",00,00,00,00,";
                        comm_string += int.Parse(modem_settings.ntp_server.Split('/')[1].Replace(" ", "")).ToString("X4").Substring(0, 2);
                        comm_string += ",";
                        comm_string += int.Parse(modem_settings.ntp_server.Split('/')[1].Replace(" ", "")).ToString("X4").Substring(2, 2);
                        comm_string += ",20,20,20";

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.COMMUNICATION_NUMERIC_PARAMETERS, new List<byte[]>() { Encoding.ASCII.GetBytes(comm_string) }), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_NUMERIC_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("07", (modem_settings.apn_server.Split('/')[1].Replace(" ", ""))), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("08", (modem_settings.apn_server.Split('/')[2].Replace(" ", ""))), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        // The serial number is written unchanged here, and again as text parameter
                        // 04 after the two topic names.
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("09", (modem_settings.serialnumber)), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        // A new random password is made for every run and written to the modem
                        // here. The same value is stored later in the database and the vault, so
                        // this step has to come before write_password_vault.
                        modem_settings.mqtt_password = new general.helper().RandomString(10);
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("0A", modem_settings.mqtt_password), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        // Topic names are built from the serial number, so they follow a serial
                        // number replaced in check_serialnumber. Example: serial 123456 gives
                        // 'g2p/123456/feed_values' and 'p2g/123456/feed_values'.
                        string base_name = "g2p/" + modem_settings.serialnumber + "/feed_values";
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("03", base_name), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        base_name = "p2g/" + modem_settings.serialnumber + "/feed_values";
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("05", base_name), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_text_parameter("04", modem_settings.serialnumber), true);
                        if (!wait_for_modem_response((int)parameters.COMMUNICATION_TEXT_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        // Reserved parameters are sent as a list of two ASCII fields, an
                        // identifier and its value. Both writes wait on the same
                        // SET_RESERVED_PARAMETERS reply number, and the consumed-reply marking
                        // keeps the second wait from matching the first reply.
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.SET_RESERVED_PARAMETERS, new List<byte[]>() { Encoding.ASCII.GetBytes("BC"), Encoding.ASCII.GetBytes("1A") }), true);
                        if (!wait_for_modem_response((int)parameters.SET_RESERVED_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.SET_RESERVED_PARAMETERS, new List<byte[]>() { Encoding.ASCII.GetBytes("BA"), Encoding.ASCII.GetBytes("00") }), true);
                        if (!wait_for_modem_response((int)parameters.SET_RESERVED_PARAMETERS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                            break;
                        }

                        // The fixed logging values are stored in modem_settings as the exact
                        // strings sent, so the record and the log show what the modem received.
                        // Only the send delay varies from modem to modem.
                        modem_settings.sample_interval = "01,00,00";
                        modem_settings.save_interval = "01";
                        modem_settings.send_interval = "18";
                        modem_settings.start_time = "06,00";
                        // Random.Next excludes its upper bound, so the delay is 15 to 2699. It is
                        // sent as two hex bytes, high then low: 300 is 0x012C, giving '01,2C' and
                        // the full payload '01,00,00,01,18,00,06,00,01,2C'. The decimal value is
                        // kept in send_delay for the log, which reports it in seconds.
                        int send_delay = new Random().Next(15, 2700);
                        modem_settings.send_delay = send_delay.ToString();
                        string parameter_data = "";
                        parameter_data += modem_settings.sample_interval + ",";
                        parameter_data += modem_settings.save_interval + ",";
                        parameter_data += modem_settings.send_interval + ",";
                        parameter_data += "00,";
                        parameter_data += modem_settings.start_time + ",";
                        parameter_data += ((send_delay >> 8) & 0xFF).ToString("X2") + "," + ((send_delay >> 0) & 0xFF).ToString("X2");


                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.LOGGING, new List<byte[]>() { Encoding.ASCII.GetBytes(parameter_data) }), true);
                        if (!wait_for_modem_response((int)parameters.LOGGING))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set logging configuration");
                            break;
                        }

                        // Fixed general options, sent as given; a failed reply ends the run like
                        // the other writes.
                        parameter_data = "85,08,06,01,04,00,00,00";
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.GENERAL_OPTIONS, new List<byte[]>() { Encoding.ASCII.GetBytes(parameter_data) }), true);

                        if (!wait_for_modem_response((int)parameters.GENERAL_OPTIONS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set general configuration");
                            break;
                        }

                        call_callback(callback_type.task_completed, "Modem settings written");
                        state++;

                        break;

                    // Builds the probe and measure tables. probe_index and measure_index count up
                    // from 1 and are formatted as two hex digits, and each measure line names its
                    // probe through the current probe_index. With no extra sensors, this writes
                    // probes 01 and 02 and measures 01 to 04, followed by the closing entries.
                    case state_machine.write_sensor_config:

                        int probe_index = 0;
                        int measure_index = 0;
                        string probe_string = "";
                        string measure_string = "";

                        probe_string = "";
                        probe_string += (++probe_index).ToString("X2");
                        probe_string += ",0F,00,00,00,";
                        probe_string += "L" + modem_settings.serialnumber;

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.PROBES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(probe_string) }), true);

                        if (!wait_for_modem_response((int)parameters.PROBES_CONFIGURATION))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set probe configuration");
                            break;
                        }

                        measure_string = "";
                        measure_string += (++measure_index).ToString("X2");
                        measure_string += ",";
                        measure_string += probe_index.ToString("X2");
                        measure_string += ",00,00,04,07,00";

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(measure_string) }), true);

                        if (!wait_for_modem_response((int)parameters.MEASURES_CONFIGURATION))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set probe configuration");
                            break;
                        }

                        measure_string = "";
                        measure_string += (++measure_index).ToString("X2");
                        measure_string += ",";
                        measure_string += probe_index.ToString("X2");
                        measure_string += ",00,00,05,06,00";

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(measure_string) }), true);

                        if (!wait_for_modem_response((int)parameters.MEASURES_CONFIGURATION))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set probe configuration");
                            break;
                        }

                        probe_string = "";
                        probe_string += (++probe_index).ToString("X2");
                        probe_string += ",0B,02,00,00,";
                        probe_string += "B" + modem_settings.serialnumber;

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.PROBES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(probe_string) }), true);

                        if (!wait_for_modem_response((int)parameters.PROBES_CONFIGURATION))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set probe configuration");
                            break;
                        }

                        measure_string = "";
                        measure_string += (++measure_index).ToString("X2");
                        measure_string += ",";
                        measure_string += probe_index.ToString("X2");
                        measure_string += ",00,00,02,01,00";

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(measure_string) }), true);

                        if (!wait_for_modem_response((int)parameters.MEASURES_CONFIGURATION))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set probe configuration");
                            break;
                        }

                        measure_string = "";
                        measure_string += (++measure_index).ToString("X2");
                        measure_string += ",";
                        measure_string += probe_index.ToString("X2");
                        measure_string += ",00,00,01,02,00";

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(measure_string) }), true);

                        if (!wait_for_modem_response((int)parameters.MEASURES_CONFIGURATION))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set probe configuration");
                            break;
                        }


                        // Runs only with the Diver bit set. The probe takes the next index, 03,
                        // and its two measures take 05 and 06. A break inside this block leaves
                        // the whole case, not just the block, so later entries are not written.
                        if (new general.helper().has_flag((int)modem_settings.connected_sensors, (int)sensors.Diver))
                        {
                            probe_string = "";
                            probe_string += (++probe_index).ToString("X2");
                            probe_string += ",09,01,00,00,";
                            probe_string += "D" + modem_settings.serialnumber;
                            new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.PROBES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(probe_string) }), true);

                            if (!wait_for_modem_response((int)parameters.PROBES_CONFIGURATION))
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to set probe configuration");
                                break;
                            }

                            measure_string = "";
                            measure_string += (++measure_index).ToString("X2");
                            measure_string += ",";
                            measure_string += probe_index.ToString("X2");
                            measure_string += ",00,01,03,01,00";

                            new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(measure_string) }), true);

                            if (!wait_for_modem_response((int)parameters.MEASURES_CONFIGURATION))
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to set probe configuration");
                                break;
                            }

                            measure_string = "";
                            measure_string += (++measure_index).ToString("X2");
                            measure_string += ",";
                            measure_string += probe_index.ToString("X2");
                            measure_string += ",00,02,01,02,00";

                            new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(measure_string) }), true);

                            if (!wait_for_modem_response((int)parameters.MEASURES_CONFIGURATION))
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to set probe configuration");
                                break;
                            }

                        }

                        // Runs only with the SDI12 bit set. Its index depends on the Diver block:
                        // with both sensors, the SDI-12 probe is 04 with measure 07; without the
                        // Diver, it is probe 03 with measure 05.
                        if (new general.helper().has_flag((int)modem_settings.connected_sensors, (int)sensors.SDI12))
                        {
                            probe_string = "";
                            probe_string += (++probe_index).ToString("X2");
                            probe_string += ",10,00,00,00,";
                            probe_string += "SDI12_GUID";
                            new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.PROBES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(probe_string) }), true);

                            if (!wait_for_modem_response((int)parameters.PROBES_CONFIGURATION))
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to set probe configuration");
                                break;
                            }

                            measure_string = "";
                            measure_string += (++measure_index).ToString("X2");
                            measure_string += ",";
                            measure_string += probe_index.ToString("X2");
                            measure_string += ",00,01,01,00,02";

                            new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes(measure_string) }), true);

                            if (!wait_for_modem_response((int)parameters.MEASURES_CONFIGURATION))
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to set probe configuration");
                                break;
                            }
                        }

                        // Closes both tables with an all-zero entry on the next free index.
                        // Example: with Diver and SDI-12 this is probe 05 and measure 08; with
                        // neither, it is probe 03 and measure 05.
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.PROBES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes((++probe_index).ToString("X2") + ",00,00,00,00,") }), true);
                        if (!wait_for_modem_response((int)parameters.PROBES_CONFIGURATION))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set probe configuration");
                            break;
                        }

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes((++measure_index).ToString("X2") + ",00,00,00,00,00,00") }), true);
                        if (!wait_for_modem_response((int)parameters.MEASURES_CONFIGURATION))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set probe configuration");
                            break;
                        }

                        state++;
                        break;

                    // Starts the reference reading and moves on at once. check_baro waits for it,
                    // so the sensor reading runs in the meantime.
                    case state_machine.read_baro_reference:
                        reference_baro.start();
                        state++;
                        break;

                    // Starts a sensor reading and polls its status. A failed start or status reply
                    // goes to the cleanup; a timeout or an 'ERR' result repeats this step on the
                    // next pass.
                    case state_machine.read_sensors:
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().execute_command(actions.READ_SENSORS), true);

                        if (!wait_for_modem_response((int)actions.READ_SENSORS))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to start sensor reading");
                            break;
                        }

                        string sensor_execution = "";
                        string sensor_result = "";
                        Stopwatch stopWatch = Stopwatch.StartNew();
                        // Polls about every 100 ms plus the reply wait. The loop ends when the
                        // second reply field reads '00' or sensor_timeout_msec has passed, and the
                        // fourth field is kept as the result. The break inside leaves only this do
                        // loop.
                        do
                        {
                            Thread.Sleep(100);
                            new ANT_Protocol.ble_transceiver(null).add_command(new T400().execute_command(actions.CHECK_TASK_STATUS, new List<byte[]>() { Encoding.ASCII.GetBytes("02") }), true);

                            if (!wait_for_modem_response((int)actions.CHECK_TASK_STATUS))
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to get sensor reading");
                                break;
                            }

                            sensor_execution = Encoding.Default.GetString(modem_message.data.ToArray()).Split(',')[1];
                            sensor_result = Encoding.Default.GetString(modem_message.data.ToArray()).Split(',')[3];
                        }
                        while (sensor_execution != "00" && stopWatch.ElapsedMilliseconds < sensor_timeout_msec);

                        // Completes the exit for a failed status reply, which the break inside the
                        // do loop could not do.
                        if (state == state_machine.finish_settings)
                            break;

                        // retry_counter++ compares the old value, so with a limit of 3 and a
                        // counter starting at 0, the attempts with counter 0 to 3 are retried and
                        // the fifth failed attempt ends the run. The 1 s pause is taken in both
                        // cases.
                        if (stopWatch.ElapsedMilliseconds >= sensor_timeout_msec || sensor_result == "ERR")
                        {
                            if (retry_counter++ > sensor_max_retries)
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to read sensors");
                            }
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            // The channels are parsed from the last status reply, the one that
                            // reported completion.
                            sensor_channels = new T400().parse_sensor_reading(modem_message.data);
                            state++;
                        }
                        break;

                    // Nothing happens until the reference is ready; meanwhile the step reruns on
                    // each pass. A successful reference is also saved as the app setting
                    // reference_baro_pressure.
                    case state_machine.check_baro:
                        if (reference_baro.isReady())
                        {
                            double ref_baro = 0;
                            if (!reference_baro.hasFailure())
                            {
                                ref_baro = reference_baro.getValueDouble();
                                new general.helper().set_app_setting("reference_baro_pressure", ref_baro);
                            }

                            foreach (var channel in sensor_channels)
                            {
                                if (channel.channel_name == "Pressure")
                                {
                                    double baro_value = double.Parse(channel.channel_value, System.Globalization.CultureInfo.InvariantCulture);

                                    // Fails when the reading lies more than baro_deviation_max
                                    // above or below the reference. Example: with a reference of
                                    // 1013.0, a reading of 1017.5 fails and 1016.9 passes.
                                    if (baro_value > (ref_baro + baro_deviation_max) || baro_value < (ref_baro - baro_deviation_max))
                                    {
                                        state = state_machine.finish_settings;
                                        call_callback(callback_type.task_fail, String.Format("Baro: {0} ; Ref Baro: {1}", baro_value, ref_baro));
                                    }
                                    else
                                    {
                                        call_callback(callback_type.task_completed, String.Format("Baro: {0} ; Ref Baro: {1}", baro_value, ref_baro));
                                        state++;
                                    }
                                    // Leaves only the foreach: the first Pressure channel decides
                                    // the step.
                                    break;
                                }
                            }

                            // No Pressure channel was found, so state is unchanged. The reading is
                            // redone while the shared retry_counter is below sensor_max_retries,
                            // and then the run fails.
                            if (state == state_machine.check_baro)
                            {
                                if (retry_counter < sensor_max_retries)
                                {
                                    retry_counter++;
                                    state = state_machine.read_sensors;
                                }
                                else
                                {
                                    state = state_machine.finish_settings;
                                    call_callback(callback_type.task_fail, "Baro value not found");
                                }
                            }
                        }
                        break;

                    // Looks for the Level channel. A unit containing 'No reply' fails the run at
                    // once, while a missing channel is retried through read_sensors, as in the
                    // baro check. Without the Diver bit, the step is skipped.
                    case state_machine.check_Diver:
                        if (new general.helper().has_flag((int)modem_settings.connected_sensors, (int)sensors.Diver))
                        {
                            foreach (var channel in sensor_channels)
                            {
                                if (channel.channel_name == "Level")
                                {
                                    if (channel.channel_unit.Contains("No reply"))
                                    {
                                        state = state_machine.finish_settings;
                                        call_callback(callback_type.task_fail, "Diver not found");
                                    }
                                    else
                                    {
                                        call_callback(callback_type.task_completed, "Diver found");
                                        state++;
                                    }
                                    break;
                                }
                            }

                            if (state == state_machine.check_Diver)
                            {
                                if (retry_counter < sensor_max_retries)
                                {
                                    retry_counter++;
                                    state = state_machine.read_sensors;
                                }
                                else
                                {
                                    state = state_machine.finish_settings;
                                    call_callback(callback_type.task_fail, "Diver not found");
                                }
                            }
                        }
                        else
                        {
                            state++;
                        }
                        break;

                    // Same pattern for SDI-12, matching a channel named 'C1' or '1'; the first
                    // match decides.
                    case state_machine.check_SDI12:
                        if (new general.helper().has_flag((int)modem_settings.connected_sensors, (int)sensors.SDI12))
                        {
                            foreach (var channel in sensor_channels)
                            {
                                if (channel.channel_name == "C1" || channel.channel_name == "1")
                                {
                                    if (channel.channel_unit.Contains("No reply"))
                                    {
                                        state = state_machine.finish_settings;
                                        call_callback(callback_type.task_fail, "SDI-12 sensor not found");
                                    }
                                    else
                                    {
                                        call_callback(callback_type.task_completed, "SDI-12 sensor found");
                                        state++;
                                    }
                                    break;
                                }
                            }

                            if (state == state_machine.check_SDI12)
                            {
                                if (retry_counter < sensor_max_retries)
                                {
                                    retry_counter++;
                                    state = state_machine.read_sensors;
                                }
                                else
                                {
                                    state = state_machine.finish_settings;
                                    call_callback(callback_type.task_fail, "SDI-12 not found");
                                }
                            }
                        }
                        else
                        {
                            state++;
                        }
                        break;

                    // The first four fields of the VSUPPLY reply are joined into one hex string
                    // and turned into a float by hexstring_to_float. The battery passes only
                    // strictly between 3 and 5.5 V, so exactly 3.00 V fails.
                    case state_machine.check_internal_power:

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().read_parameter(parameters.VSUPPLY), true);
                        if (wait_for_modem_response((int)parameters.VSUPPLY))
                        {
                            string[] vsupply_result = Encoding.Default.GetString(modem_message.data.ToArray()).Split(',');
                            float voltage = new general.helper().hexstring_to_float(vsupply_result[0] + vsupply_result[1] + vsupply_result[2] + vsupply_result[3]);
                            if (voltage > 3 && voltage < 5.5)
                            {
                                call_callback(callback_type.task_completed, "Battery voltage: " + voltage.ToString("0.00 V"));
                                state++;
                                // Resets the shared counter so that check_external_power shows its
                                // prompt on its first pass, which it detects by a counter of 0.
                                retry_counter = 0;
                            }
                            else
                            {
                                call_callback(callback_type.task_fail, "Battery voltage: " + voltage.ToString("0.00 V"));
                                state = state_machine.finish_settings;
                            }
                        }
                        else
                        {
                            call_callback(callback_type.task_fail, "Fail to get modem VSupply");
                            state = state_machine.finish_settings;
                        }
                        break;

                    // Runs only with External_power set. The prompt appears on the first pass and
                    // is followed by 2 s for the supply to settle. The value comes from fields 5
                    // to 8 of the same VSUPPLY reply and passes strictly between 10 and 14 V. Out
                    // of range, the step reruns without the prompt after 1 s, and the fourth
                    // out-of-range reading fails.
                    case state_machine.check_external_power:
                        if (new general.helper().has_flag((int)modem_settings.connected_accessories, (int)accessories.External_power))
                        {
                            if (retry_counter == 0)
                            {
                                on_window(() => MessageBox.Show("1. Please connect external power supply\n2. Click OK", "Connect external power", MessageBoxButtons.OK, MessageBoxIcon.Information));

                                Thread.Sleep(2000);
                            }
                            
                            new ANT_Protocol.ble_transceiver(null).add_command(new T400().read_parameter(parameters.VSUPPLY), true);
                            if (wait_for_modem_response((int)parameters.VSUPPLY))
                            {
                                string[] vsupply_result = Encoding.Default.GetString(modem_message.data.ToArray()).Split(',');
                                float voltage_ext = new general.helper().hexstring_to_float(vsupply_result[4] + vsupply_result[5] + vsupply_result[6] + vsupply_result[7]);
                                if (voltage_ext > 10 && voltage_ext < 14)
                                {
                                    call_callback(callback_type.task_completed, "External voltage: " + voltage_ext.ToString("0.00 V"));
                                    state++;
                                }
                                else if (retry_counter < sensor_max_retries)
                                {
                                    Console.WriteLine("Error external voltage: " + voltage_ext.ToString("0.00 V"));
                                    retry_counter++;
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    call_callback(callback_type.task_fail, "External voltage: " + voltage_ext.ToString("0.00 V"));
                                    state = state_machine.finish_settings;
                                }
                            }
                            else
                            {
                                call_callback(callback_type.task_fail, "Fail to get modem VSupply");
                                state = state_machine.finish_settings;
                            }
                        }
                        else
                        {
                            state++;
                        }
                        break;

                    // Waits until the transceiver has no queued commands, rerunning the step on
                    // each pass. Only then is the modem module started, followed by 5 s before the
                    // first query.
                    case state_machine.start_modem:
                        if (new ANT_Protocol.ble_transceiver(null).get_queued_items() == 0)
                        {
                            if (new modem.HL78xx().start_modem() == AT_Interface.modem_module.modem_connection_status.started)
                            {
                                call_callback(callback_type.task_completed, "Modem module started");
                                Thread.Sleep(5000);
                                state++;
                            }
                            else
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to start modem");
                            }
                        }
                        break;

                    // Reads the module type and the IMEI. An empty or null answer reruns the whole
                    // step after 1 s, so a failed IMEI read also repeats the type read. The
                    // counter check uses the old value, so with retry_counter at 0 the fifth
                    // failed pass ends the run.
                    case state_machine.get_modem_info:
                        string imei;
                        string type;

                        type = new modem.HL78xx().get_devicetype();
                        if (type == null || type.Length == 0)
                        {
                            if (retry_counter++ > modem_max_retries)
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to get module Type");
                                break;
                            }
                            Thread.Sleep(1000);
                            break;
                        }
                        modem_settings.modem_module = type;

                        Thread.Sleep(50);

                        imei = new modem.HL78xx().get_IMEI();
                        if (imei == null || imei.Length == 0)
                        {
                            if (retry_counter++ > modem_max_retries)
                            {
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Fail to get IMEI");
                                break;
                            }
                            Thread.Sleep(1000);
                            break;
                        }
                        modem_settings.imei_number = imei;

                        state++;
                        break;

                    case state_machine.set_modem_settings:

                        new modem.HL78xx().set_PRL("0");
                        new modem.HL78xx().set_RAT('0');

                        // Both PDP contexts, 1 with 'IP' and 2 with 'IPV4V6', get the APN host
                        // from the first part of apn_server, with spaces removed.
                        if (!new modem.HL78xx().set_pdp_context('1', "IP", modem_settings.apn_server.Split('/')[0].Replace(" ", "")))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set module APN");
                            break;
                        }

                        if (!new modem.HL78xx().set_pdp_context('2', "IPV4V6", modem_settings.apn_server.Split('/')[0].Replace(" ", "")))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set module APN");
                            break;
                        }

                        call_callback(callback_type.task_completed, "Modem module settings written");
                        state++;
                        break;

                    case state_machine.restart_modem:
                        // Resets the module and waits 5 s before testing that it answers; a
                        // missing answer fails the run.
                        new modem.HL78xx().send_reset();
                        Thread.Sleep(5000);

                        if (!new modem.HL78xx().send_test())
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to get module Type");
                        }
                        else
                        {
                            call_callback(callback_type.task_completed, "Modem module restarted");
                            state++;
                        }
                        break;

                    case state_machine.test_network:
                        // Not registered, searching and not available leave the state unchanged,
                        // so registration is queried again after a 1 s pause on each pass, until
                        // another status or a stop ends the step. Home and roaming registration
                        // both pass; denied and unknown fail.
                        switch (new modem.HL78xx().get_network_registered())
                        {
                            case modem.HL78xx.network_registration_status.not_registered:
                                Thread.Sleep(1000);
                                break;

                            case modem.HL78xx.network_registration_status.registered_home:
                                state++;
                                break;

                            case modem.HL78xx.network_registration_status.searching:
                                Thread.Sleep(1000);
                                break;

                            case modem.HL78xx.network_registration_status.denied:
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Network registered denied");
                                break;

                            case modem.HL78xx.network_registration_status.unknown:
                                state = state_machine.finish_settings;
                                call_callback(callback_type.task_fail, "Network registered Unknown");
                                break;

                            case modem.HL78xx.network_registration_status.registered_roaming:
                                state++;
                                break;

                            case modem.HL78xx.network_registration_status.not_available:
                                Thread.Sleep(1000);
                                break;

                        }
                        break;

                    case state_machine.get_network_strength:
                        int networkquality = new modem.HL78xx().get_network_quality();
                        // -999 is treated as a failed query. A value of -100 dBm or lower fails as
                        // too weak: -100 fails and -99 passes. On a pass, the value is kept as
                        // text for the record and the log, and the module is stopped.
                        if (networkquality == -999)
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to get network quality");
                        }
                        else if (networkquality <= -100)
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, String.Format("Network LOW, signal: {0} dBm", networkquality));
                        }
                        else
                        {
                            modem_settings.rssi = networkquality.ToString() + " dBm";
                            call_callback(callback_type.task_completed, String.Format("Network OK, signal: {0} dBm", networkquality));
                            new modem.HL78xx().stop_modem();
                            state++;
                        }
                        break;

                    case state_machine.write_serialnumber:

                        // Writes the final serial number as reserved parameter 65, as the same
                        // two-field list the other reserved writes use.
                        var param = new List<byte[]>();
                        param.Add(Encoding.ASCII.GetBytes("65"));
                        param.Add(Encoding.ASCII.GetBytes(modem_settings.serialnumber));
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.SET_RESERVED_PARAMETERS, param), true);
                        if (wait_for_modem_response((int)parameters.SET_RESERVED_PARAMETERS))
                        {
                            state++;
                        }
                        else
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to set modem configuration");
                        }

                        break;

                    case state_machine.write_password_vault:
                        // Collects the modem's record in the order add_item receives it; changing
                        // the order changes what each position holds. The table row is added
                        // before the vault call, so a vault failure still leaves the serial number
                        // in the used_serialnumbers table.
                        List<string> data = new List<string>();
                        data.Add(modem_settings.serialnumber);
                        data.Add(modem_settings.pcb_number);
                        data.Add(modem_settings.sim_number);
                        data.Add(modem_settings.imei_number);
                        data.Add(modem_settings.firmware_version);
                        data.Add(modem_settings.test_user);
                        data.Add(modem_settings.article_number);
                        data.Add(modem_settings.article_name);
                        data.Add(modem_settings.mqtt_address);
                        data.Add(modem_settings.mqtt_port);
                        data.Add(modem_settings.mqtt_password);
                        data.Add(modem_settings.apn_server);
                        data.Add(modem_settings.ntp_server);
                        data.Add(modem_settings.send_delay);
                        data.Add(modem_settings.QR_url);
                        data.Add(modem_settings.modem_module);
                        data.Add(modem_settings.rssi);
                        // The record time as Unix seconds in UTC.
                        data.Add(new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString());

                        new general.settings().add_item(general.settings.tables.table_items.used_serialnumbers, data);

                        call_callback(callback_type.task_completed, "Modem added to database");

                        bool vault_result = false;
                        // The vault entry pairs the serial number with the random MQTT password
                        // written to the modem in write_config; the thread blocks in Wait() until
                        // the call is done.
                        Task.Run(async () =>
                        {
                            vault_result = await azure.add(modem_settings.serialnumber, modem_settings.mqtt_password);
                        }).Wait();

                        if (!vault_result)
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to add modem to vault");
                            break;
                        }

                        call_callback(callback_type.task_completed, "Modem added to vault");
                        state++;

                        break;

                    case state_machine.write_testresult_log:
                        // One log per modem in the modems folder: what was written to it and the
                        // results so far. A retest of the same serial number is appended.
                        List<string> log = new List<string>()
                        {
                            "Production test " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " by " + modem_settings.test_user,
                            "Serialnumber: " + modem_settings.serialnumber,
                            "Article: " + modem_settings.article_number + " " + modem_settings.article_name,
                            "PCB number: " + modem_settings.pcb_number,
                            "SIM number: " + modem_settings.sim_number,
                            "IMEI: " + modem_settings.imei_number,
                            "Modem module: " + modem_settings.modem_module,
                            modem_settings.firmware_version,
                            "APN: " + modem_settings.apn_server,
                            "MQTT server: " + modem_settings.mqtt_address + ":" + modem_settings.mqtt_port,
                            "NTP server: " + modem_settings.ntp_server,
                            "QR page: " + modem_settings.QR_url,
                            "Send delay: " + modem_settings.send_delay + " s",
                            "Signal: " + modem_settings.rssi
                        };
                        // Appends the callback results so far, so the log holds every step
                        // reported up to this one.
                        log.AddRange(test_results);
                        try
                        {
                            // AppendAllLines creates the file if it is missing, but not its
                            // folder. Any exception, such as a missing folder, is logged and fails
                            // the run.
                            System.IO.File.AppendAllLines(new general.helper().get_local_data_location() + "\\Royal_Quametec\\DorviVia\\modems\\" + modem_settings.serialnumber + ".log", log);
                            call_callback(callback_type.task_completed, "Test result log written");
                            state++;
                        }
                        catch (Exception ex)
                        {
                            new app_logger("application", true).exception("production_test.cs", ex);
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to write test result log");
                        }
                        break;

                    case state_machine.print_stickers:
                        // Labels are drawn, printed and checked on the window's thread: libgdiplus (Mono)
                        // crashes when two threads draw text at once.
                        on_window(() =>
                        {
                            stickerPrinter print = new stickerPrinter();
                            // Reset before the dialog opens, so check_stickers can tell a fresh
                            // verdict from the previous run's.
                            sticker_check = 99;
                            List<Bitmap> labels = print.get_DorviVia300_bitmaps(modem_settings.serialnumber, modem_settings.article_number, modem_settings.article_name, "",
                                modem_settings.apn_server.Split('/')[0].Replace(" ", ""), (modem_settings.QR_url + WELTALOR_platform.weltalor_functions.Encrypt(modem_settings.serialnumber)), qr_xdimension);

                            print.print(Properties.Settings.Default.SelectedPrinterName, labels, true);

                            frm_check_stickers = new Frm_CheckStickers(modem_settings.serialnumber, modem_settings.article_number, modem_settings.article_name, "",
                            modem_settings.apn_server.Split('/')[0].Replace(" ", ""), (modem_settings.QR_url + WELTALOR_platform.weltalor_functions.Encrypt(modem_settings.serialnumber)), sticker_callback, qr_xdimension);
                            // ShowDialog blocks the window's thread, and through Invoke the test
                            // thread too, until the check dialog closes. Its return value is not
                            // used; only what sticker_callback stored counts.
                            return frm_check_stickers.ShowDialog();
                        });

                        state++;
                        break;

                    case state_machine.check_stickers:
                        // Only 1 and 2 decide the step. Any other value, such as 99 when the
                        // dialog closed without reporting, leaves the state unchanged, so this
                        // check repeats on each pass until a verdict arrives or the run is
                        // stopped.
                        if (sticker_check == 1)
                        {
                            call_callback(callback_type.task_completed, "Stickers OK");
                            state++;
                        }
                        else if (sticker_check == 2)
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Stickers failed");
                        }

                        break;

                    case state_machine.finish_succesfull:
                        // Clears the probe, measure and monitoring tables; a failed clear is only
                        // logged, and the run goes on. Only a failed START moves to the cleanup
                        // before test_completed is reported.
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.PROBES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes("01,00,00,00,00,") }), true);
                        if (!wait_for_modem_response((int)parameters.PROBES_CONFIGURATION))
                            new app_logger("application", true).error("productiontest: Failed to clear probes config");

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURES_CONFIGURATION, new List<byte[]>() { Encoding.ASCII.GetBytes("01,00,00,00,00,00,00") }), true);
                        if (!wait_for_modem_response((int)parameters.MEASURES_CONFIGURATION))
                            new app_logger("application", true).error("productiontest: Failed to clear measure config");

                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().write_parameter(parameters.MEASURE_MONITORING, new List<byte[]>() { Encoding.ASCII.GetBytes("01,00,00,00,00,00,00,00,00,00,00") }), true);
                        if (!wait_for_modem_response((int)parameters.MEASURE_MONITORING))
                            new app_logger("application", true).error("productiontest: Failed to clear measure monitoring");


                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().execute_command(actions.START), true);

                        if (!wait_for_modem_response((int)actions.START))
                        {
                            state = state_machine.finish_settings;
                            call_callback(callback_type.task_fail, "Fail to start engine");
                            break;
                        }

                        call_callback(callback_type.test_completed, "Test completed successfully");
                        // The next state is finish_settings, so a passed run ends through the same
                        // cleanup as a failed one.
                        state++;
                        break;

                    case state_machine.finish_settings:
                        // Restarts the transceiver and sends the setup-mode command. A failed
                        // reply is only logged, and the state then moves on to done, which ends
                        // the loop.
                        new ANT_Protocol.ble_transceiver(null).restart();
                        new ANT_Protocol.ble_transceiver(null).add_command(new T400().execute_command(actions.MODEM_SETUP_MODE, new List<byte[]>() { Encoding.ASCII.GetBytes("02,00") }), true);
                        if(!wait_for_modem_response((int)actions.MODEM_SETUP_MODE))
                            new app_logger("application", true).error("productiontest: Failed to stop modem module");

                        state++;

                        break;

                    case state_machine.idle:
                        break;

                    case state_machine.done:
                        break;
                }

                // A stop during the step overrides the state the step set afterwards.
                if (aborted)
                {
                    // Cleared here so the flag acts once; finish_settings then runs on the next
                    // pass.
                    aborted = false;
                    state = state_machine.finish_settings;
                }

                // Paces the loop, including idle passes and steps that wait by repeating
                // themselves.
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Reports one result to the main form and records it as 'type: message', for example
        /// 'task_fail: Fail to read sensors', in test_results for the log.
        /// </summary>
        private void call_callback(callback_type type, string message)
        {
            if (callback != null)
            {
                callback_data data = new callback_data();
                data.type = type;
                data.message = message;
                test_results.Add(type + ": " + message);

                callback(data);
            }
        }

        /// <summary>
        /// Polls the shared modem_message until a reply with the given parameter number arrives. It
        /// returns true only if that happens before timeout_sec runs out (5 s by default). A reply
        /// answers one wait only, so the next command's wait can't match it. The loop also exits
        /// when another caller sets state to finish_settings; after a stop the result is false.
        /// </summary>
        private bool wait_for_modem_response(int parameter, int timeout_sec = 5)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            while (state != state_machine.finish_settings)
            {
                // Only a reply whose parameter number matches ends the wait; replies for other
                // commands are left in place and ignored.
                if (modem_message.parameter == parameter)
                {
                    // Marks the reply as consumed, so a later wait for the same parameter, as in
                    // the repeated text parameter writes, waits for a new reply.
                    modem_message.parameter = -1;
                    break;
                }

                // Example: the default of 5 s gives 5000 ms, checked about every 50 ms.
                if (stopWatch.ElapsedMilliseconds >= (timeout_sec * 1000))
                    return false;

                Thread.Sleep(50);
            }

            // Leaving the loop early on finish_settings does not mean the reply arrived: a stop
            // fails the wait, so the step goes to the cleanup.
            if (aborted || stopWatch.ElapsedMilliseconds >= (timeout_sec * 1000))
                return false;
            else
                return true;
        }

        private bool wait_for_AT_response(string at_sequence)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            string message = "";
            while (true)
            {
                if (state == state_machine.idle)
                    return false;

                if (state == state_machine.done)
                    return false;

                if (stopWatch.ElapsedMilliseconds >= modem_timeout_msec)
                    return false;

                if (message.Contains(at_sequence) && message.Contains("OK"))
                    break;

                message = System.Text.Encoding.Default.GetString(modem_message.data.ToArray());
                Thread.Sleep(50);
            }

            return true;
        }

        private string get_AT_response(string at_sequence = "no-filter")
        {
            if (modem_message.data == null)
                return "";

            return System.Text.Encoding.Default.GetString(modem_message.data.ToArray())
                                            .Replace("+" + at_sequence + ":", "")
                                            .Replace("OK\r", "")
                                            .Replace("\r", "")
                                            .Replace("\n", "");
        }

        /// <summary>
        /// Stores a reply from the modem for the waiting step, replacing any earlier reply not yet
        /// consumed.
        /// </summary>
        public void add_modem_message(T400.command message)
        {
            if (state == state_machine.idle)
                return;

            // Replies are dropped in idle and during finish_settings, so nothing arriving then can
            // be matched by a later wait.
            if (state == state_machine.finish_settings)
                return;

            modem_message = message;
        }

        private void clear_modem_message()
        {
            new ble_transceiver(null).restart();
            modem_message = new T400.command();
            modem_message.data = new List<byte>();
        }

        /// <summary>
        /// Signature of sticker_callback, which print_stickers hands to the check dialog.
        /// </summary>
        public delegate void CallbackSticker(Boolean success);

        /// <summary>
        /// Turns the dialog's verdict into the value that check_stickers polls: 1 for success, 2
        /// for failure.
        /// </summary>
        private void sticker_callback(bool success)
        {
            if (success)
                sticker_check = 1;
            else
                sticker_check = 2;
        }
    }
}
