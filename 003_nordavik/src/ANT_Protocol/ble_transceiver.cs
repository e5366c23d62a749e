/*
 * Runs one background worker that sends queued T400 or AT frames over a shared BLE UART, one at a
 * time, and reports each reply through a callback. All state is static, so every instance shares
 * the queue, callback, worker and link. add_command and add_commands append to the queue under
 * _lockObject, putting a login frame first when the queue is empty. The worker sends the head of
 * the queue, waits with a timeout chosen from the frame, passes the reply to the callback and only
 * then removes the command. It also queues a status read after a minute without traffic and
 * reports connection changes with an empty message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace nordavik.ANT_Protocol
{
    class ble_transceiver
    {
        // Private Members

        static Callback_CommandResult callback_rxdata = null;
        /// <summary>
        /// The head item is the command being sent, and it stays there until its reply is handled.
        /// Every item equal to it is then removed at once, so identical queued commands are sent
        /// only once.
        /// </summary>
        static List<List<byte>> transmit_commands = null;
        static Thread communication_thread = null;
        /// <summary>
        /// Set by the worker when it starts. Once it is set, later constructors only replace the
        /// callback.
        /// </summary>
        static bool running = false;
        static readonly object _lockObject = new object();
        static bluetooth.ble_uart ble = new bluetooth.ble_uart();
        /// <summary>
        /// The link state last reported through the callback, compared with ble.connected() on each
        /// pass.
        /// </summary>
        static bool connected = false;

        // Public members

        public ble_transceiver(Callback_CommandResult callback = null)
        {
            try
            {
                // A null callback keeps the one given earlier.
                if(callback != null)
                    callback_rxdata = callback;

                if(!running)
                {
                    // A new worker is created only when none is alive, and only then is the queue
                    // replaced with an empty one.
                    if(communication_thread == null || communication_thread.IsAlive == false)
                    {
                        transmit_commands = new List<List<byte>>();
                        communication_thread = new System.Threading.Thread(thread_taskAsync);

                        communication_thread.IsBackground = true;
                        communication_thread.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("ble_transceiver.cs", ex);
            }
        }

        public void restart(Callback_CommandResult callback = null)
        {
            try
            {
                if (callback != null)
                    callback_rxdata = callback;

                // This clears receive data through a fresh ble_uart rather than the shared one,
                // then empties the queue, under the lock so that the worker never takes a reply
                // half-way through the clearing.
                lock (_lockObject)
                {
                    new bluetooth.ble_uart().clear_rx_data();
                    // Emptying the queue also ends a pending wait in the worker, which breaks out
                    // when the count drops to zero and then skips reporting that reply.
                    transmit_commands.Clear();
                }
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("ble_transceiver.cs", ex);
            }
        }
        
        public void add_command(byte[] data, bool send_login = true)
        {
            try
            {
                // Commands are dropped, not queued, while the link reports disconnected.
                if (new bluetooth.ble_uart().connected() == false)
                    return;

                lock (_lockObject)
                {
                    if (send_login == true)
                    {
                        // A login frame is queued only when nothing is waiting, so each new run of
                        // traffic starts with a login. With send_login false, data is queued as it
                        // is.
                        if(transmit_commands == null || transmit_commands.Count == 0)
                        {
                            transmit_commands.Add(new List<byte>(new T400().login_command()));
                        }
                    }

                    transmit_commands.Add(new List<byte>(data));
                }
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("ble_transceiver.cs", ex);
            }
        }

        public void add_commands(List<byte[]> data)
        {
            try
            {
                if (new bluetooth.ble_uart().connected() == false)
                    return;

                lock (_lockObject)
                {
                    // Unlike add_command, this always adds the login frame when the queue is
                    // empty.
                    if (transmit_commands == null || transmit_commands.Count == 0)
                    {
                        transmit_commands.Add(new List<byte>(new T400().login_command()));
                    }

                    foreach (byte[] d in data)
                    {
                        transmit_commands.Add(new List<byte>(d));
                    }
                }
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("ble_transceiver.cs", ex);
            }
        }

        //return number of queued commands..
        public int get_queued_items()
        {
            try
            {
                // Count is read without the lock, so the value can already be out of date when it
                // is returned.
                if (transmit_commands == null)
                {
                    return 0;
                }
                return transmit_commands.Count;
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("ble_transceiver.cs", ex);
                return 0;
            }
        }

        /// <summary>
        /// Started as a thread entry but declared async void. The dedicated thread has no
        /// synchronization context, so after an await that does not complete at once, the loop
        /// continues on a thread-pool thread. An exception in one pass is logged and the loop goes
        /// on.
        /// </summary>
        private async void thread_taskAsync()
        {
            running = true;
            Stopwatch keep_alive = Stopwatch.StartNew(); ;
            while (true)
            {
                try
                {
                    //keep alive..
                    if(keep_alive.ElapsedMilliseconds >= 60000)
                    {
                        // After 60 s with no command handled, a STATUS read is queued, with a
                        // login before it if the queue is empty. While the link is down,
                        // add_command drops it, so this check fires again on every pass.
                        add_command(new T400().read_parameter(T400.parameters.STATUS));
                    }

                    if(transmit_commands != null && transmit_commands.Count > 0)
                    {       
                        
                        byte[] transmit_command = new byte[0];
                        lock (_lockObject)
                        {
                            // Only a copy of the head is taken, and the command stays queued until
                            // its reply has been handled.
                            if (transmit_commands != null && transmit_commands.Count > 0)
                                transmit_command = transmit_commands.First().ToArray();
                        }
                        
                        // Old receive data is cleared before sending so the wait below only sees
                        // the reply to this command. Nothing is sent when restart emptied the
                        // queue before or after the copy.
                        ble.clear_rx_data();
                        if (transmit_command.Length == 0 || transmit_commands == null || transmit_commands.Count == 0)
                            continue;
                        await ble.send(transmit_command);
                            
                        for(int i = 0; i < 1; i++)
                        {
                            // Frames starting with 'A' or '@' wait for a reply. Any other frame
                            // goes straight to the reply step and takes whatever is already
                            // buffered.
                            if(transmit_command[0] == 'A' || transmit_command[0] == '@')
                            {
                                //timeout timer
                                Stopwatch timer = Stopwatch.StartNew();
                                // Default wait of 2 s. The checks below read the type letter and
                                // the hex code: W01 is DATE_TIME, W02 is LOGGING, and 153 = 0x99
                                // gives E99.
                                int timeout = 2000; 

                                //longer timeouts for writing date/time and logging, and for extracting the data log
                                if (transmit_command[0] == '@' && transmit_command[2] == 'W' && transmit_command[3] == '0' && transmit_command[4] == '1')
                                    timeout = 10000;
                                if (transmit_command[0] == '@' && transmit_command[2] == 'W' && transmit_command[3] == '0' && transmit_command[4] == '2')
                                    timeout = 10000;
                                if (transmit_command[0] == '@' && transmit_command[2] == 'E' && transmit_command[3] == '9' && transmit_command[4] == '9')
                                    timeout = 30000;

                                //waiting for response...
                                while(timer.ElapsedMilliseconds < timeout)
                                {
                                    //do we have data in buffer?
                                    if( (ble.rx_data_available() == true) || (transmit_commands == null)
                                        ||(transmit_commands != null && transmit_commands.Count == 0) )
                                        break;
                                    else
                                        Thread.Sleep(10);
                                }
                            }

                            // The queue may have been cleared by restart while waiting, and then
                            // the reply is not reported. restart takes the same lock, so it clears
                            // before this step or after it, never between its reads.
                            lock (_lockObject)
                            {
                                if (transmit_commands != null && transmit_commands.Count > 0)
                                {
                                    // An '@' frame is removed only after a reply. If none came,
                                    // the message is printed and the command stays at the head, so
                                    // it is sent again on the next pass.
                                    if (transmit_command[0] == '@')
                                    {
                                        if (ble.rx_data_available())
                                        {
                                            // The callback runs while the lock is held, so
                                            // add_command, add_commands and restart on other
                                            // threads wait until it, and any trailing frames
                                            // below, are done. callback_rxdata is called without a
                                            // null check, so a callback must have been supplied
                                            // first.
                                            callback_rxdata(true, ble.get_rx_data().ToArray());
                                            // RemoveAll also drops any duplicate of this command
                                            // that was queued in the meantime.
                                            transmit_commands.RemoveAll(item => item.SequenceEqual(transmit_command));
                                            //long message => wait for rest before continueing
                                            if(transmit_command[3] == '9' && transmit_command[4] == '9')
                                            {
                                                // The rest comes as further frames: each one that
                                                // completes within 2 s of the one before is reported
                                                // as well, before the buffer is cleared.
                                                Stopwatch rest = Stopwatch.StartNew();
                                                // The test above checks only the code digits, so any
                                                // '@' frame with code 99, including a W99 write,
                                                // collects frames here. Other threads stay blocked
                                                // on the lock for this whole time.
                                                while (rest.ElapsedMilliseconds < 2000)
                                                {
                                                    if (ble.rx_data_available())
                                                    {
                                                        callback_rxdata(true, ble.get_rx_data().ToArray());
                                                        rest = Stopwatch.StartNew();
                                                    }
                                                    else
                                                        Thread.Sleep(10);
                                                }
                                            }
                                            // Anything left after the reply is discarded, so it
                                            // cannot be taken as the next command's reply.
                                            ble.clear_rx_data();
                                        }
                                        else
                                        {
                                            Console.WriteLine("NO response!");
                                        }
                                    
                                    }
                                    else
                                    {
                                        // Non-'@' frames are removed after one pass whether or not
                                        // a reply came. The payload, which may be empty, is logged
                                        // only when it holds OK or ERROR, and it is always passed
                                        // on as UTF-8.
                                        string payload = ble.get_rx_data_string();
                                        if (payload.Contains("OK"))
                                        {
                                            new app_logger("bluetooth_communication", true).trace("RX-AT <- " + payload.Replace("\r", "<CR>").Replace("\n", "<LF>"));
                                        }
                                        else if (payload.Contains("ERROR"))
                                        {
                                            new app_logger("bluetooth_communication", true).trace("RX-AT ERROR <- " + payload.Replace("\r", "<CR>").Replace("\n", "<LF>"));
                                        }
                                        callback_rxdata(true, System.Text.Encoding.UTF8.GetBytes(payload));
                                        transmit_commands.RemoveAll(item => item.SequenceEqual(transmit_command));
                                        ble.clear_rx_data();
                                    }
                                }
                            }
                        }

                        //reset keep-alive
                        keep_alive = Stopwatch.StartNew();
                    }

                    //check if BLE connection status has changed..
                    if (ble.connected() != connected)
                    {
                        connected = ble.connected();
                        // A link change is reported with an empty message, which tells it apart
                        // from replies. Because connected starts false, the first pass reports
                        // true if the link is already up.
                        callback_rxdata(connected, new byte[0]);
                    }

                    // A short sleep so that an idle loop does not spin at full speed.
                    Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    new app_logger("application", true).exception("ble_transceiver.cs", ex);
                }
            }
        }

        //support for blocking sync response..
        public byte[] wait_for_response()
        {
            // Polls every 10 ms for at most 50 rounds, about 0.5 s. It returns the buffered data,
            // or an empty array if none came, and reads the same shared buffer as the worker.
            for (int i = 0; i < 50; i++)
            {
                Thread.Sleep(10);
                if (ble.rx_data_available())
                    break;
            }

            if (ble.rx_data_available())
                return ble.get_rx_data().ToArray();
            else return new byte[0];
        }
    }
}
