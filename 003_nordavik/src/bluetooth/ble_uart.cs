/*
 * Finds and talks to BLE modems that expose a serial-style GATT service. StartScanning runs an
 * advertisement watcher. Its handler probes each new address over GATT and lists the address only
 * if the service and both characteristics are found. connect_device then reopens a listed device
 * by its index, subscribes to notifications and marks the link connected. Incoming notification
 * bytes are split into messages at byte 60 and queued for rx_data_available and get_rx_data, while
 * send writes to the other characteristic with a timeout. All state is static, so every instance
 * shares the device list, the watcher, the link and the receive queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace nordavik.bluetooth
{
    class ble_uart
    {
        /// <summary>
        /// Advertisements are matched on this company ID in their manufacturer data, both by the
        /// watcher filter and again inside Watcher_Received.
        /// </summary>
        private static readonly ushort T400_manufacturerId = 0x02CC;   // (0x02CC = 716)

        /// <summary>
        /// A device is listed, and later connected, only if its GATT services include this UUID.
        /// </summary>
        private static readonly Guid UARTServiceUuid = Guid.Parse("49535343-FE7D-4AE5-8FA9-9FAFD205E455");

        /// <summary>
        /// Notifications arrive on the Tx characteristic and send writes to the Rx one;
        /// connect_device explains the naming.
        /// </summary>
        private static readonly Guid UARTTxCharacteristicUuid = Guid.Parse("49535343-1E4D-4BD9-BA61-23C647249616");
        private static readonly Guid UARTRxCharacteristicUuid = Guid.Parse("49535343-8841-43F4-A8D4-ECBE34729BB3");
        
        /// <summary>
        /// One message being assembled from notification bytes; complete turns true once its
        /// closing byte 60 is appended. Being a struct, an instance read from received_data is a
        /// copy and must be stored back after a change.
        /// </summary>
        private struct RX_DATA
        {
            public List<byte> data;
            public bool complete;

            /// <summary>
            /// Not reached by new RX_DATA(): for a struct that expression yields the default value
            /// with data null, which rxCharacteristicValueChanged checks for.
            /// </summary>
            public RX_DATA(bool x = false)
            {
                data = new List<byte>();
                complete = false;
            }
        }
        /// <summary>
        /// Every byte received since the last send or clear_rx_data, each widened to a char, with
        /// message boundaries not marked.
        /// </summary>
        private static string RX_string;

        /// <summary>
        /// Messages in arrival order, oldest first; once anything has arrived, the last entry is
        /// the open one still being filled.
        /// </summary>
        private static List<RX_DATA> received_data = new List<RX_DATA>();

        /// <summary>
        /// Notifications fill received_data and RX_string on the link's thread while the
        /// transceiver reads and clears them on its own, so both sides take this lock.
        /// </summary>
        private static readonly object rx_lock = new object();

        /// <summary>
        /// Replaced on each StartScanning; Watcher_Received stops and restarts it around every
        /// probe.
        /// </summary>
        private static BluetoothLEAdvertisementWatcher watcher;
        /// <summary>
        /// The device chosen by connect_device; send checks its status before writing.
        /// </summary>
        private static BluetoothLEDevice bluetoothLeDevice;
        /// <summary>
        /// Source of notifications, subscribed in connect_device.
        /// </summary>
        private static GattCharacteristic uartTxCharacteristic;
        /// <summary>
        /// Target of send's writes.
        /// </summary>
        private static GattCharacteristic uartRxCharacteristic;

        /// <summary>
        /// Called when a scan lists an address for the first time; shared by all instances.
        /// </summary>
        private static CallbackNewDevice callback_newdevice = null;

        /// <summary>
        /// One scan result; s_address is address formatted by get_mac_address_string.
        /// </summary>
        public struct device_list
        {
            public string local_name;
            public short rssi;
            public ulong address;
            public string s_address;
        }
        /// <summary>
        /// Adds an entry with rssi 0 without checking for a duplicate address and without raising
        /// callback_newdevice.
        /// </summary>
        public void add_device(string local_name_, ulong address_)
        {
            lock (devices)
            {
                devices.Add(new device_list()
                {
                    local_name = local_name_,
                    rssi = 0,
                    address = address_,
                    s_address = get_mac_address_string(address_)
                });
            }
        }

        /// <summary>
        /// Adds or refreshes a scanned device keyed by address. Only a first sighting raises
        /// callback_newdevice, and the callback runs while the list's lock is held.
        /// </summary>
        private static void add_device(string local_name_, short rssi_, ulong address_)
        {
            // Probes of several adverts may end at the same time.
            lock (devices)
            {
                int i = 0;
                foreach (device_list device in devices)
                {
                    if (device.address == address_)
                    {
                        // The entry is a struct, so it is replaced whole in the list rather than
                        // edited through the loop variable; the return right after means the
                        // enumerator never moves on over the changed list.
                        devices[i] = new device_list()
                        {
                            local_name = local_name_,
                            rssi = rssi_,
                            address = address_,
                            s_address = get_mac_address_string(address_),
                        };
                        return;
                    }
                    i++;
                }
                devices.Add(new device_list()
                {
                    local_name = local_name_,
                    rssi = rssi_,
                    address = address_,
                    s_address = get_mac_address_string(address_),
                });
                if (callback_newdevice != null)
                {
                    callback_newdevice(local_name_, rssi_, address_, get_mac_address_string(address_));
                }
            }
        }
        
        /// <summary>
        /// Indices later passed to connect_device refer to the list as rebuilt after this.
        /// </summary>
        public void clear_list()
        {
            lock (devices)
            {
                devices.Clear();
            }
        }

        /// <summary>
        /// A copy, so the caller can read it while a scan adds to the list.
        /// </summary>
        public static List<device_list> get_list()
        {
            lock (devices)
            {
                return new List<device_list>(devices);
            }
        }

        /// <summary>
        /// Addresses whose probe is running. They are claimed under the list's lock together with
        /// the check that the address is not listed, and released when the probe ends.
        /// </summary>
        private static readonly HashSet<ulong> probing = new HashSet<ulong>();

        /// <summary>
        /// Releases an address claimed in Watcher_Received, so a later advert may probe it again if
        /// it was not listed.
        /// </summary>
        private static void probe_ended(ulong address)
        {
            lock (devices)
            {
                probing.Remove(address);
            }
        }

        /// <summary>
        /// Formats the address as upper-case hex split into chunkSize-character groups joined by
        /// colons; for example 0xA1B2C3D4E5F6 gives the 12 characters A1B2C3D4E5F6, six pairs, and
        /// A1:B2:C3:D4:E5:F6.
        /// </summary>
        public static string get_mac_address_string(ulong address, int chunkSize = 2)
        {
            string macAddress = "";
            foreach(string pair in Enumerable.Range(0, address.ToString("X").Length / chunkSize).Select(i => address.ToString("X").Substring(i*chunkSize, chunkSize)))
            {
                if(macAddress.Length > 0)
                {
                    macAddress += ":";
                }
                macAddress += pair;
            }
            return macAddress;
        }


        /// <summary>
        /// All scanned devices in the order found. Its lock also guards probing, and connect_device
        /// reads it by index.
        /// </summary>
        private static List<device_list> devices = new List<device_list>();

        /// <summary>
        /// Receives each notification's raw bytes before they are queued.
        /// </summary>
        private static Frm_FirmwareUpdate.CallbackRawData callback_rawdata = null;

        public static bool is_connected = false;

        /// <summary>
        /// Set by StartScanning; when true the watcher filters on the manufacturer ID and
        /// Watcher_Received also rejects other IDs.
        /// </summary>
        private static bool filter_enabled = true;

        /// <summary>
        /// An earlier callback is kept when none is passed, since the field is static.
        /// </summary>
        public ble_uart(CallbackNewDevice callback_newdevice_ = null)
        {
            if(callback_newdevice_ != null)
            {
                callback_newdevice = callback_newdevice_;
            }
        }

        public void set_raw_callback(Frm_FirmwareUpdate.CallbackRawData _callback)
        {
            callback_rawdata = _callback;
        }

        /// <summary>
        /// Being async void, callers get control back at its first await and can neither wait for
        /// enable_bluetooth nor catch its exceptions.
        /// </summary>
        async void init()
        {
            bluetooth_class ble_class = new bluetooth_class();
            await ble_class.enable_bluetooth();
        }

        /// <summary>
        /// Resets the list and starts a fresh active scan. A connected device is disposed first,
        /// and a running watcher is stopped before being replaced. Passing false lists any device
        /// that has the service, whatever its manufacturer data.
        /// </summary>
        public void StartScanning(bool filter_enabled_ = true)
        {
            init();
            if (bluetoothLeDevice != null)
            {
                if (bluetoothLeDevice.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    bluetoothLeDevice.Dispose();
                }
            }
            this.clear_list();
            filter_enabled = filter_enabled_;
            if (watcher != null)
            {
                if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    watcher.Stop();
                }
            }
            watcher = new BluetoothLEAdvertisementWatcher();
            // Active mode sends scan requests, so scan responses, which may carry the local name
            // the handler requires, are received too.
            watcher.ScanningMode = BluetoothLEScanningMode.Active;

            if(filter_enabled)
            {
                BluetoothLEAdvertisementFilter bLEAdvertisementFilter = new BluetoothLEAdvertisementFilter();
                var manufacturerData = new BluetoothLEManufacturerData();
                manufacturerData.CompanyId = T400_manufacturerId;
                bLEAdvertisementFilter.Advertisement.ManufacturerData.Add(manufacturerData);
                
                watcher.AdvertisementFilter = bLEAdvertisementFilter;
            }

            watcher.Received += Watcher_Received;
            
            watcher.Start();
        }

        /// <summary>
        /// Runs for each advert. It skips nameless or already listed devices and checks the
        /// manufacturer ID. It then probes the device's GATT table and lists the device only if the
        /// UART service and both characteristics exist.
        /// </summary>
        private async void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            var localName = args.Advertisement.LocalName;
            // Adverts with this exact name or with an empty name are ignored.
            if (localName == "16320032" || localName.Length == 0)
            {
                return;
            }
            // Quick exit for known addresses before logging; the check is repeated below together
            // with the claim on the address.
            lock (devices)
            {
                foreach (device_list dev in devices)
                {
                    if(dev.address == args.BluetoothAddress)
                    {
                        return;
                    }
                }
            }

            new app_logger("bluetooth", true).trace($"Discovered BLE device: {localName} ({args.BluetoothAddress})");

            ushort manufacturerId = 0;
            // Ends with the first nonzero CompanyId, because the loop breaks on the iteration
            // after one is stored; IDs 0, 0x02CC, 5 yield 0x02CC, and none at all leaves 0.
            foreach (var data in args.Advertisement.ManufacturerData)
            {
                if (manufacturerId != 0)
                {
                    break;
                }
                manufacturerId = data.CompanyId;

                new app_logger("bluetooth", true).trace("manufacturerId: " + manufacturerId);
            }

            // With the filter off, devices with another ID or no manufacturer data go on to the
            // probe.
            if (manufacturerId != T400_manufacturerId)
            {
                if(filter_enabled)
                {
                    new app_logger("bluetooth", true).trace("Not a Prime Pro modem");
                    return;
                }
            }

            // The watcher is stopped while this device is probed over GATT, and it is restarted on
            // every exit path; there the probe's device object and its GATT session are released
            // too, as connect_device opens the device again when it is chosen. Adverts arriving
            // during the awaits can still run this handler concurrently; only one of them probes an
            // address.
            lock (devices)
            {
                // probing.Add returns false when a concurrent handler already claimed the address,
                // so at most one probe runs per address.
                if (devices.Exists(dev => dev.address == args.BluetoothAddress) || !probing.Add(args.BluetoothAddress))
                {
                    return;
                }
            }
            watcher.Stop();

            //Connect to the BLE device
            BluetoothLEDevice device = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress);
            if (device == null)
            {
                new app_logger("bluetooth", true).trace("Failed to connect to the device.");
                probe_ended(args.BluetoothAddress);
                watcher.Start();
                return;
            }
            else
            {
                //Connect the GATT services
                var gattServicesResult = await device.GetGattServicesAsync();

                if (gattServicesResult.Status == GattCommunicationStatus.Success)
                {
                    var uartService = gattServicesResult.Services.FirstOrDefault(s => s.Uuid == UARTServiceUuid);
                    if (uartService != null)
                    {
                        var characteristicsResult = await uartService.GetCharacteristicsAsync();
                        if (characteristicsResult.Status == GattCommunicationStatus.Success)
                        {
                            // The service is released once its characteristics are read, because
                            // only their presence matters to the probe.
                            uartService.Dispose();
                            var txCharacteristic = characteristicsResult.Characteristics.FirstOrDefault(c => c.Uuid == UARTTxCharacteristicUuid);
                            var rxCharacteristic = characteristicsResult.Characteristics.FirstOrDefault(c => c.Uuid == UARTRxCharacteristicUuid);

                            if (txCharacteristic == null || rxCharacteristic == null)
                            {
                                new app_logger("bluetooth", true).trace("UART characteristics not found.");
                                device.Dispose();
                                probe_ended(args.BluetoothAddress);
                                watcher.Start();
                                return;
                            }

                            // The list entry keeps the signal strength of the advert that
                            // triggered this probe.
                            add_device(args.Advertisement.LocalName, args.RawSignalStrengthInDBm, args.BluetoothAddress);
                        }
                        else
                        {
                            new app_logger("bluetooth", true).trace("Failed to discover characteristics.");
                            device.Dispose();
                            probe_ended(args.BluetoothAddress);
                            watcher.Start();
                            return;
                        }
                    }
                    else
                    {
                        new app_logger("bluetooth", true).trace("UART service not found.");
                        device.Dispose();
                        probe_ended(args.BluetoothAddress);
                        watcher.Start();
                        return;
                    }
                }
                else
                {
                    new app_logger("bluetooth", true).trace("Failed to discover services.");
                    device.Dispose();
                    probe_ended(args.BluetoothAddress);
                    watcher.Start();
                    return;
                }
            }
            device.Dispose();
            probe_ended(args.BluetoothAddress);
            watcher.Start();
        }

        /// <summary>
        /// Opens the device at device_index in the scan list, finds the UART service and both
        /// characteristics, subscribes to notifications and sets is_connected. It returns false,
        /// with an error logged, at the first step that fails. The index must follow the order of
        /// the list built by the current scan.
        /// </summary>
        public async Task<bool> connect_device(int device_index)
        {
            // Scanning stops before connecting; with no watcher yet, init is started instead and
            // not awaited.
            if (watcher != null)
            {
                watcher.Stop();
            }
            else
            {
                init();
            }

            //Connect to the BLE device
            bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(devices[device_index].address);
            if (bluetoothLeDevice == null)
            {
                new app_logger("bluetooth", true).error("Failed to connect to device: " + devices[device_index].local_name);
                return false;
            }
            else
            {
                //Connect the GATT services
                var gattServicesResult = await bluetoothLeDevice.GetGattServicesAsync();

                if (gattServicesResult.Status == GattCommunicationStatus.Success)
                {
                    var uartService = gattServicesResult.Services.FirstOrDefault(s => s.Uuid == UARTServiceUuid);
                    if (uartService != null)
                    {
                        var characteristicsResult = await uartService.GetCharacteristicsAsync();
                        if (characteristicsResult.Status == GattCommunicationStatus.Success)
                        {
                            uartTxCharacteristic = characteristicsResult.Characteristics.FirstOrDefault(c => c.Uuid == UARTTxCharacteristicUuid);
                            uartRxCharacteristic = characteristicsResult.Characteristics.FirstOrDefault(c => c.Uuid == UARTRxCharacteristicUuid);

                            if (uartTxCharacteristic == null || uartRxCharacteristic == null)
                            {
                                new app_logger("bluetooth", true).error("UART characteristics not found: " + devices[device_index].local_name);
                                return false;
                            }
                            // A failure while enabling notify or hooking disconnect fails the
                            // connection, as no reply would be heard.
                            try
                            {
                                // Notifications are subscribed on the characteristic named Tx, and
                                // writes in send go to the one named Rx. The naming follows the
                                // modem's side of the link. Handler registration comes before
                                // enabling notify so that early notifications are not lost.
                                // Picking a device again must not hear each reply twice: the
                                // handler is static, so any ble_uart instance removes the same one.
                                uartTxCharacteristic.ValueChanged -= rxCharacteristicValueChanged;
                                uartTxCharacteristic.ValueChanged += rxCharacteristicValueChanged;
                                if (await uartTxCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify) != GattCommunicationStatus.Success)
                                    throw new Exception("notifications not enabled");

                                // From here any connection status change clears is_connected
                                // through on_disconnect.
                                bluetoothLeDevice.ConnectionStatusChanged += on_disconnect;
                            }
                            catch (Exception ex)
                            {
                                new app_logger("bluetooth", true).error("Failed to enable notifications: " + devices[device_index].local_name + " (" + ex.Message + ")");
                                return false;
                            }

                            
                            // Set only once notifications are enabled, so a true flag means
                            // replies can be heard.
                            is_connected = true;
                            new app_logger("bluetooth", true).info("Connected to device: " + devices[device_index].local_name);

                        }
                        else
                        {
                            new app_logger("bluetooth", true).error("Failed to discover characteristics: " + devices[device_index].local_name);
                            return false;
                        }
                    }
                    else
                    {
                        new app_logger("bluetooth", true).error("UART service not found: " + devices[device_index].local_name);
                        return false;
                    }
                }
                else
                {
                    new app_logger("bluetooth", true).error("Failed to discover services: " + devices[device_index].local_name);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the flag on every status change event without reading the sender's new status.
        /// </summary>
        void on_disconnect(BluetoothLEDevice sender, object args)
        {
            is_connected = false;
        }

        public bool connected()
        {
            return is_connected;
        }

        private void rx_char_change(GattCharacteristic characteristic, GattValueChangedEventArgs args)
        {

        }

        /// <summary>
        /// Handles each notification. It passes the raw bytes to callback_rawdata, then appends
        /// them under rx_lock to RX_string and to the open message, closing that message at byte
        /// 60. Exceptions are logged here and do not leave the handler.
        /// </summary>
        private static void rxCharacteristicValueChanged(GattCharacteristic characteristic, GattValueChangedEventArgs args)
        {
            try
            {
                byte[] data = args.CharacteristicValue.ToArray();


                if (callback_rawdata != null)
                {
                    callback_rawdata(data);
                }


                lock (rx_lock)
                {
                    foreach (byte received in data)
                    {
                        RX_string += ((char)received).ToString();
                        // An empty queue gets an open entry first.
                        if (received_data.Count == 0)
                        {
                            received_data.Add(new RX_DATA());
                        }
                        RX_DATA rx_Data = received_data.Last();
                        // Entries made by new RX_DATA() have data null, so the list is created on
                        // first use.
                        if (rx_Data.data == null)
                        {
                            rx_Data.data = new List<byte>();
                        }
                        rx_Data.data.Add(received);
                        // The struct copy is stored back so that a list created just above stays
                        // in the queue.
                        received_data[received_data.Count - 1] = rx_Data;
                        // Byte 60 ends a message. It stays in that message, the message is marked
                        // complete, and a new open entry follows. For example bytes 1, 2, 60, 3
                        // leave [1, 2, 60] complete and [3] open.
                        if (received == 60)
                        {
                            rx_Data.complete = true;
                            received_data[received_data.Count - 1] = rx_Data;
                            received_data.Add(new RX_DATA());
                            new app_logger("bluetooth_communication", true).trace("RX <- " + Encoding.Default.GetString(rx_Data.data.ToArray()).Replace("\r", "<CR>").Replace("\n", "<LF>"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("ble_uart.cs", ex);
            }

        }

        /// <summary>
        /// Text since the last send or clear, partial messages included.
        /// </summary>
        public string get_rx_data_string()
        {
            return RX_string;
        }

        /// <summary>
        /// True only when the oldest queued message is closed; later complete messages are not
        /// looked at.
        /// </summary>
        public bool rx_data_available()
        {
            lock (rx_lock)
            {
                if (received_data.Count == 0)
                {
                    return false;
                }

                return received_data.First().complete;
            }
        }

        /// <summary>
        /// Removes and returns the oldest complete message, including its closing byte 60. Returns
        /// null when the queue is empty or the oldest message is still open.
        /// </summary>
        public List<byte> get_rx_data()
        {
            lock (rx_lock)
            {
                if (received_data.Count == 0)
                {
                    return null;
                }

                if (received_data.First().complete == false)
                {
                    return null;
                }

                List<byte> data = received_data.First().data;
                received_data.RemoveAt(0);

                return data;
            }
        }

        /// <summary>
        /// Drops all text and queued messages, a partly received one included.
        /// </summary>
        public void clear_rx_data()
        {
            lock (rx_lock)
            {
                RX_string = "";
                received_data.Clear();
            }
        }

        /// <summary>
        /// Writes data to the Rx characteristic with a 5 s limit. It returns without writing if the
        /// device is disconnected or the characteristic is not set, and on errors it logs rather
        /// than throws.
        /// </summary>
        public async Task send(byte[] data)
        {
            try
            {
                if(bluetoothLeDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    return;
                }

                if (uartRxCharacteristic == null)
                {
                    new app_logger("bluetooth", true).error("UART TX characteristic is not available.");
                    return;
                }

                lock (rx_lock)
                {
                    // Clearing RX_string here leaves get_rx_data_string holding only text received
                    // after this write; queued messages are kept.
                    RX_string = "";
                }
                DataWriter writer = new DataWriter();
                writer.WriteBytes(data);
                Windows.Foundation.IAsyncOperation<GattWriteResult> operation =
                uartRxCharacteristic.WriteValueWithResultAsync(writer.DetachBuffer());

                Task<GattWriteResult> writeTask = operation.AsTask();
                Task delayTask = Task.Delay(5000); // 5s timeout

                // Whichever task finishes first decides. On timeout the write is cancelled, and
                // the TimeoutException is logged by the catch below.
                var completed = await Task.WhenAny(writeTask, delayTask);
                if (completed == delayTask)
                {
                    operation.Cancel();
                    throw new TimeoutException("TX timed out");
                }

                // The write task has already finished here, so GetResults returns without
                // blocking.
                var result = operation.GetResults();


                String data_string = Encoding.Default.GetString(data.ToArray()).Replace("\r", "<cr>").Replace("\n", "<lf>");
                // Data starting with 'A' or '@' is logged as text with CR and LF made visible;
                // anything else is logged as space-separated hex, for example 01 0A FF.
                if (!(data[0] == 'A' || data[0] == '@'))
                {
                    data_string = BitConverter.ToString(data).Replace("-", " ");
                }
                if (result.Status == GattCommunicationStatus.Success)
                {
                    new app_logger("bluetooth_communication", true).trace("TX -> " + data_string);
                }
                else
                {
                    new app_logger("bluetooth_communication", true).error("TX ERROR: " + data_string);
                }

                return;
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("ble_uart.cs", ex);
            }
        }

    }
}
