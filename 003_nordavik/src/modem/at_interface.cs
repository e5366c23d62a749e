/*
 * Runs an AT command tunnel. Commands queued with add_command are sent one at a time to the modem
 * on a background thread, and each exchange is reported through a callback with a status code. The
 * thread starts the modem with force and works the queue until stop_AT_tunnel clears the run flag
 * or a newer tunnel replaces it, then it stops the modem. The run flag, thread, queue and callback
 * are static, so all instances drive the same tunnel.
 */
using nordavik.ANT_Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using static nordavik.Frm_Main;
using static nordavik.AT_Interface.modem_module;

namespace nordavik.modem
{
    public class at_interface
    {
        public struct default_item
        {
            public string name;
            public string command;
        }

        /// <summary>
        /// Ready-made commands, each with a display name. The two Set APN entries fill contexts 1
        /// and 2 with the same default APN that network_test uses.
        /// </summary>
        public static readonly List<default_item> default_list = new List<default_item>()
        {
                new default_item() { name = "Network registration (CREG)", command =  "AT+CREG?" },
                new default_item() { name = "Signal quality (CSQ)", command =          "AT+CSQ" },
                new default_item() { name = "Current operator (COPS)", command =       "AT+COPS?" },
                new default_item() { name = "Pin status (CPIN)", command =             "AT+CPIN?" },
                new default_item() { name = "Get IMEI (WIMEI)", command =              "AT+WIMEI?" },
                new default_item() { name = "Get SIM ID (CCID)", command =             "AT+CCID" },
                new default_item() { name = "Get model (ATI3)", command =              "ATI3" },
                new default_item() { name = "Get APN (CGDCONT)", command =             "AT+CGDCONT?" },
                new default_item() { name = "Set APN (CGDCONT)", command =             "at+cgdcont=1,\"IP\",\"super\"" },
                new default_item() { name = "Set APN (CGDCONT)", command =             "at+cgdcont=2,\"IPV4V6\",\"super\"" },
        };

        static bool run_interface = false;
        static Thread tunnel = null;
        static List<string> commands = new List<string>();
        static CallbackAtInterface callback = null;

        /// <summary>
        /// A null callback keeps the one set by an earlier instance.
        /// </summary>
        public at_interface(CallbackAtInterface callback_ = null)
        {
            if (callback_ != null)
                callback = callback_;
        }

        public void start_AT_tunnel()
        {
            // Only one tunnel thread runs at a time: a new one first waits for the one stopped
            // before, which leaves its loop once it is no longer the current tunnel.
            if (run_interface == true) return;
            run_interface = true;

            Thread previous = tunnel;
            tunnel = new Thread(() => { previous?.Join(); run_fsm(); });
            tunnel.IsBackground = true;
            tunnel.Start();
        }

        public void stop_AT_tunnel()
        {
            run_interface = false;
        }

        public void add_command(string command)
        {
            lock (commands) commands.Add(command);
        }

        private void run_fsm()
        {
            HL78xx hl_module = new HL78xx();

            if (hl_module.start_modem(true) == modem_connection_status.started)
            {
                call_callback("modem module started", 1);

                while (run_interface == true && tunnel == Thread.CurrentThread)
                {
                    if (commands != null && commands.Count() > 0)
                    {
                        try
                        {
                            string command;
                            lock (commands) command = commands.First();
                            // Builds the reply filter by removing AT, at, + and ?, keeping the
                            // part before '=', and upper-casing it. "AT+CREG?" gives "CREG",
                            // "at+cgdcont=1,..." gives "CGDCONT", and "ATI3" gives "I3".
                            string filter = command.Replace("AT", "").Replace("at", "").Replace("+", "").Replace("?", "").Split('=')[0].ToUpper();

                            // Removes every queued copy of the same text, so a command queued
                            // twice before it is taken is sent once.
                            lock (commands) commands.RemoveAll(item => item.SequenceEqual(command));

                            call_callback("TX -> " + command, 0);

                            // Status codes passed to the callback: 0 for sent and received text, 1
                            // for modem start and stop, 2 for failures.
                            string response = hl_module.send(command, filter);
                            if (response == null || response == String.Empty)
                            {
                                call_callback("No response", 2);
                            }
                            else
                            {
                                // Shows the raw reply with only the line ends removed, not the
                                // filtered text returned by send.
                                call_callback("RX <- " + hl_module.get_AT_response("no-filter"), 0);
                            }
                        }
                        catch (Exception ex) { new app_logger("application", true).exception("at_interface.cs", ex); }
                    }
                    Thread.Sleep(1);
                }
                // Stops the modem only after stop_AT_tunnel has cleared the run flag, or a newer
                // tunnel waits for this one.
                hl_module.stop_modem(true);
                call_callback("modem module stopped", 1);

            }
            else
            {
                call_callback("start modem module failed", 2);
            }
            return;
        }

        void call_callback(string message, int status = 0)
        {
            if (callback != null)
            {
                callback(message, status);
            }
        }
    }

}
