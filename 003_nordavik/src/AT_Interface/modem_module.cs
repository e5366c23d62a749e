/*
 * Drives a cellular modem reached over the Bluetooth link. start_modem puts the modem into setup
 * mode and polls its status until bit 0x08 is set, send writes AT commands and waits for the
 * reply, and stop_modem leaves setup mode. Replies arrive through add_modem_message, which
 * overwrites the static modem_message that the wait helpers poll, so one command is in flight at a
 * time. The status field is also static, so every instance, each HL78xx included, shares it, and
 * send can only succeed while it reads started. network_test runs a full check on a background
 * thread and reports each step as text through the callback, ending with "DONE".
 */
using nordavik.ANT_Protocol;
using nordavik.modem;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using static nordavik.Frm_Main;

using static nordavik.modem.HL78xx;

namespace nordavik.AT_Interface
{
    public class modem_module
    {
        public enum modem_connection_status
        {
            disconnected,
            starting,
            started,
            transmitting,
            disconnecting,
            error,
        };

        /// <summary>
        /// The time start_modem waits for the modem-ready bit, and the network test for a
        /// registration, in milliseconds.
        /// </summary>
        static readonly int modem_timeout_msec = 30000;
        /// <summary>
        /// Default wait for an AT reply in send and wait_for_AT_response; HL78xx passes shorter
        /// values for some commands, such as 5000 ms for ATI3.
        /// </summary>
        const int at_response_timeout_msec = 30 * 1000;
        /// <summary>
        /// Set by each network_test call and shared by all instances; send_callback reports nothing
        /// while it is null.
        /// </summary>
        static CallbackNetworktest callback = null;
        /// <summary>
        /// Static and private, so one modem state is shared by all instances. wait_for_AT_response
        /// keeps polling only while this reads started, so a stop from another thread ends a
        /// pending send early.
        /// </summary>
        static modem_connection_status status = modem_connection_status.disconnected;

        /// <summary>
        /// The setters strip spaces. apn_name fills both PDP contexts in network_test, and an empty
        /// PRL or RAT selection leaves that modem setting unchanged.
        /// </summary>
        static string apn_name = "super";
        static string prl_selection = "";
        static string rat_selection = "";

        public void set_apn(string apn_name_)
        {
            // Removes every space, so "my apn" becomes "myapn"; a null argument throws a
            // NullReferenceException from Replace.
            apn_name = apn_name_.Replace(" ", "");
        }

        /// <summary>
        /// Stores the settings and returns at once, and results come only through the callback. A
        /// second call while a test runs replaces the callback and the settings that the running
        /// thread reads.
        /// </summary>
        public void network_test(CallbackNetworktest callback_ = null, string prl = "", string rat = "")
        {
            callback = callback_;
            prl_selection = prl.Replace(" ", "");
            rat_selection = rat.Replace(" ", "");
            Thread thread_mode = new Thread(new ThreadStart(network_test_thread));
            thread_mode.IsBackground = true;
            thread_mode.Start();
        }

        /// <summary>
        /// Runs the test in order: start, PDP contexts, optional PRL and RAT, reset, AT check,
        /// identity queries, registration polling, network details, stop. Each exit path after the
        /// start stops the modem and sends "DONE", so the caller can tell that the test ended.
        /// </summary>
        void network_test_thread()
        {
            send_callback("Start test");

            ble_transceiver ble = new ble_transceiver();
            // Waits, with no time limit, until the Bluetooth transceiver has no queued items
            // before the setup-mode command is added.
            while (ble.get_queued_items() > 0) { Thread.Sleep(1); }

            // The result is not checked here. A failed start shows up as a null or empty device
            // type below, because send cannot succeed unless the status is started.
            start_modem();
            Thread.Sleep(1000);

            send_callback("Module started");

            HL78xx hl_module = new HL78xx();

            string response = hl_module.get_devicetype();

            if (response == null || response.Length == 0)
            {
                // Forced, because a start that failed after setup mode went on leaves the status
                // disconnected.
                stop_modem(true);
                send_callback("Fail to get module info");
                send_callback("DONE");
                return;
            }

            send_callback("Module: " + response);

            hl_module.set_pdp_context('1', "IP", apn_name, 2);
            hl_module.set_pdp_context('2', "IPV4V6", apn_name, 2);

            if (prl_selection.Length > 0)
            {
                // The PRL is sent only when the device type reply does not contain HL7802.4.3.9.0.
                if (response == null || !response.Contains("HL7802.4.3.9.0"))
                {
                    hl_module.set_PRL(prl_selection);
                }
            }

            if (rat_selection.Length > 0)
            {
                // Only the first character is sent, so "12" selects '1'.
                hl_module.set_RAT(rat_selection.ToCharArray()[0]);
            }

            // The reset reply is not checked. After the 5 s pause, the AT check decides whether
            // the module answers again.
            hl_module.send_reset();
            Thread.Sleep(5000);

            if (!hl_module.send_test())
            {
                send_callback("Fail to restart module");
                stop_modem();
                send_callback("DONE");
                return;
            }

            send_callback("IMEI: " + hl_module.get_IMEI());
            send_callback("PIN status: " + hl_module.get_pin_status());
            send_callback("Sim number: " + hl_module.get_simcard_identification());
            send_callback("Selected radio-technology: " + hl_module.get_RAT());

            int state = 0;
            // not_registered, searching and not_available keep polling every 250 ms, so the test
            // ends on home, roaming, denied or unknown, or after modem_timeout_msec.
            Stopwatch registration_time = Stopwatch.StartNew();
            while (state == 0 && registration_time.ElapsedMilliseconds < modem_timeout_msec)
            {
                try
                {
                    switch (hl_module.get_network_registered())
                    {
                        case network_registration_status.registered_home:
                            {
                                send_callback("Registered to network");
                                state = 1;
                            }
                            break;
                        case network_registration_status.denied:
                            {
                                send_callback("Registered to network DENIED!");
                                state = -1;
                            }
                            break;
                        case network_registration_status.unknown:
                            {
                                send_callback("Registered to network UNKNOWN!");
                                state = -2;
                            }
                            break;
                        case network_registration_status.registered_roaming:
                            {
                                send_callback("Registered to network");
                                state = 1;
                            }
                            break;
                        case network_registration_status.not_registered:
                            break;
                        case network_registration_status.searching:
                            break;
                        case network_registration_status.not_available:
                            break;
                        default:
                            {
                                send_callback("Registered to network fails?");
                            }
                            break;
                    }
                }
                catch (Exception ex) { new app_logger("application", true).exception("modem_module.cs", ex); }
                System.Threading.Thread.Sleep(250);
            }
            if (state == 0)
            {
                send_callback("Registered to network TIMEOUT!");
            }

            // Network details are read for registered and denied, not for unknown or timeout.
            if (state == 1 || state == -1)
            {
                try
                {
                    string cops_response = hl_module.get_connected_network();
                    // A reply with four comma fields is split: for 0,0,"X",7 the text reads
                    // Network: "X" (CAT-M1). Fields 7 and 9 name CAT-M1 and NB-IoT, any other
                    // value GPRS; any other field count is shown unparsed.
                    if (cops_response != null && cops_response.Split(',').Length == 4)
                    {
                        string network_type = "GPRS";
                        if (cops_response.Split(',')[3] == "7") network_type = "CAT-M1";
                        if (cops_response.Split(',')[3] == "9") network_type = "NB-IoT";

                        send_callback(("Network: " + cops_response.Split(',')[2]) + " (" + network_type + ")");
                    }
                    else if (cops_response != null)
                    {
                        send_callback("Network: " + cops_response);
                    }

                    // -999 comes back when the CSQ reply can't be read or its value is above 31,
                    // so the text then reads -999dBm.
                    send_callback("Signal strength: " + hl_module.get_network_quality() + "dBm");
                }
                catch (Exception ex) { new app_logger("application", true).exception("modem_module.cs", ex); }
            }
            // Not forced, so an already disconnected status is left as it is.
            stop_modem();

            send_callback("DONE");
        }

        void send_callback(string message)
        {
            // Logs exceptions from the handler instead of passing them on, so a failing callback
            // cannot end the test thread.
            try
            {
                if (callback == null) return;
                callback(message);
            }
            catch (Exception ex) { new app_logger("application", true).exception("modem_module.cs", ex); }
        }

        public modem_connection_status get_status()
        {
            return status;
        }

        /// <summary>
        /// The last message handed in by add_modem_message. start_modem and send clear parts of it
        /// before sending, and the waits poll its parameter and data fields.
        /// </summary>
        static T400.command modem_message;

        /// <summary>
        /// Returns the current status and does nothing unless the status is disconnected or force
        /// is set. Any failure, including a status reply that makes int.Parse throw, ends in
        /// disconnected.
        /// </summary>
        public modem_connection_status start_modem(bool force = false)
        {
            try
            {
                if (status != modem_connection_status.disconnected && force == false)
                {
                    return status;
                }

                status = modem_connection_status.starting;

                List<byte[]> option = new List<byte[]>();
                // stop_modem sends the same setup-mode command with 02,00.
                option.Add(Encoding.ASCII.GetBytes("02,01"));
                // Cleared so the wait does not take the reply of an earlier setup mode command.
                modem_message.parameter = 0;
                new ble_transceiver().add_command(new T400().execute_command(T400.actions.MODEM_SETUP_MODE, option));

                if (wait_for_modem_response((int)T400.actions.MODEM_SETUP_MODE, 10) == false)
                {
                    status = modem_connection_status.disconnected;
                    return status;
                }

                int ready_bit = 0;
                Stopwatch StopWatch = Stopwatch.StartNew();
                do
                {
                    Thread.Sleep(100);
                    // Cleared so each pass waits for its own status reply.
                    modem_message.parameter = 0;
                    new ble_transceiver().add_command(new T400().read_parameter(T400.parameters.STATUS));
                    if (wait_for_modem_response((int)T400.parameters.STATUS, 10) == false)
                    {
                        status = modem_connection_status.disconnected;
                        return modem_connection_status.disconnected;
                    }

                    // Reads the first comma field as hex. A reply starting "0C" gives 0x0C & 0x08
                    // = 8 and ends the loop; "04" gives 0 and polls again after 100 ms.
                    ready_bit = (int.Parse(Encoding.Default.GetString(modem_message.data.ToArray()).Split(',')[0], System.Globalization.NumberStyles.HexNumber)) & 0x08;
                } while (ready_bit == 0 && StopWatch.ElapsedMilliseconds < modem_timeout_msec);

                if (ready_bit == 0)
                {
                    status = modem_connection_status.disconnected;
                }
                else
                {
                    // A ready bit seen only after the deadline still counts as a failed start.
                    if (StopWatch.ElapsedMilliseconds >= modem_timeout_msec)
                    {
                        status = modem_connection_status.disconnected;
                    }
                    else
                    {
                        status = modem_connection_status.started;
                    }
                }
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("modem_module.cs", ex);
                status = modem_connection_status.disconnected;
            }
            return status;
        }

        /// <summary>
        /// Unless forced, does nothing when the status is disconnected or disconnecting. The result
        /// of the reply wait is ignored, and the status ends as disconnected on every path,
        /// exceptions included.
        /// </summary>
        public void stop_modem(bool force = false)
        {
            try
            {
                if (status == modem_connection_status.disconnected || status == modem_connection_status.disconnecting)
                {
                    if (force == false){
                        return;
                    }
                }

                status = modem_connection_status.disconnecting;

                List<byte[]> option = new List<byte[]>();
                option.Add(Encoding.ASCII.GetBytes("02,00"));
                new ble_transceiver().add_command(new T400().execute_command(T400.actions.MODEM_SETUP_MODE, option));

                wait_for_modem_response((int)T400.actions.MODEM_SETUP_MODE, 10);
            }
            catch (Exception ex) { new app_logger("application", true).exception("modem_module.cs", ex); }

            status = modem_connection_status.disconnected;
        }

        /// <summary>
        /// Tries up to retries times and returns the filtered reply of the first attempt that
        /// succeeds, or null. With retries at 0, nothing is sent.
        /// </summary>
        public string send(string cmd, string response_filter = "", int timeout = at_response_timeout_msec, int retries = 2)
        {
            for (int attempt = 0; attempt < retries; attempt++)
            {
                try
                {
                    new ble_transceiver().restart();

                    // Empties the shared message before sending, so the wait checks only data
                    // collected after this point.
                    modem_message.data = new List<byte>();
                    modem_message.parameter = 0;
                    modem_message.type = 0;

                    new ble_transceiver().add_command(Encoding.ASCII.GetBytes(cmd + "\r"), false);

                    // With an empty filter, any reply containing OK is accepted, because every
                    // string contains the empty string.
                    if (wait_for_AT_response(response_filter, timeout) == true)
                    {
                        string response = get_AT_response(response_filter);
                        new app_logger("bluetooth_communication", true).trace("AT response OK (" + response + ")");
                        return response;
                    }
                    // A failed attempt logs the raw reply and the attempt number before the next
                    // try.
                    new app_logger("bluetooth_communication", true).trace("AT response NOK (" + get_AT_response("no-filter") + "), try: " + attempt.ToString());
                }
                catch (Exception ex) { new app_logger("application", true).exception("modem_module.cs", ex); }
            }
            return null;
        }

        /// <summary>
        /// Polls every 50 ms until modem_message.parameter equals the wanted id. Callers clear it
        /// to 0 first, so an older reply does not count.
        /// </summary>
        static bool wait_for_modem_response(int parameter, int timeout_sec = 10)
        {
            Stopwatch Timeout = Stopwatch.StartNew();
            // A match found after the deadline still returns false, because the final check looks
            // only at the elapsed time.
            while (modem_message.parameter != parameter && Timeout.ElapsedMilliseconds < timeout_sec * 1000)
            {
                Thread.Sleep(50);
            }

            if (Timeout.ElapsedMilliseconds >= timeout_sec * 1000)
            {
                return false;
            }
            return true;
        }

        static bool wait_for_AT_response(string at_sequence, int timeout = at_response_timeout_msec)
        {
            Stopwatch Timeout = Stopwatch.StartNew();
            string ascii_data = "";
            while (status == modem_connection_status.started)
            {
                if (Timeout.ElapsedMilliseconds >= timeout)
                {
                    return false;
                }
                ascii_data = Encoding.Default.GetString(modem_message.data.ToArray());
                // Checks run in order: the filter together with OK succeeds at once; after 5 s any
                // OK succeeds; ERROR fails. A reply with OK but without the filter is therefore
                // accepted only after 5 s.
                if (ascii_data.Contains(at_sequence) && ascii_data.Contains("OK"))
                {
                    return true;
                }
                else if (Timeout.ElapsedMilliseconds >= 5000 && ascii_data.Contains("OK"))
                {
                    return true;
                }
                else if (ascii_data.Contains("ERROR"))
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public string get_AT_response(string at_sequence = "no-filter")
        {
            if (modem_message.data == null) return "";

            string ascii_data = Encoding.Default.GetString(modem_message.data.ToArray());
            // A CREG reply of "\r\n+CREG: 0,1\r\n\r\nOK\r\n" becomes " 0,1 <OK>": the "+CREG:"
            // prefix goes, "OK\r" turns into " <OK>", and all CR and LF are removed. The
            // "no-filter" default removes nothing but the line ends.
            return ascii_data.Replace("+" + at_sequence + ":", "").Replace("OK\r", " <OK>").Replace("\r", "").Replace("\n", "");
        }

        public void add_modem_message(T400.command message)
        {
            // Replaces the whole shared message; the waits pick up the new value on their next
            // poll.
            modem_message = message;
        }
    }
}
