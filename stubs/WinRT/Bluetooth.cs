// Stand-in for the WinRT Bluetooth LE API (Windows.Devices.Bluetooth, .Advertisement and
// .GenericAttributeProfile) as 003_nordavik's ble_uart uses it. There is no radio here: the
// devices are played over loopback TCP. The environment variable NORDAVIK_BLE_DEVICES names them,
// "name=host:port" separated by ';' (for example "T400-0001=127.0.0.1:50400"); with no setting
// the watcher finds nothing. Each named device advertises the logger's company id and offers the
// transparent-UART service; its notify characteristic carries the bytes that arrive on the TCP
// connection and its write characteristic sends bytes to it, so whoever listens on that address
// plays the device.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    /// <summary>
    /// The devices that NORDAVIK_BLE_DEVICES names. The address is worked out from the name (a
    /// random static address, top two bits set), so a saved address finds the same device again.
    /// </summary>
    internal static class LoopbackDevices
    {
        internal const string Setting = "NORDAVIK_BLE_DEVICES";
        internal const ushort CompanyId = 0x02CC;

        internal struct Entry
        {
            public string Name;
            public string Host;
            public int Port;
            public ulong Address;
        }

        internal static List<Entry> Read()
        {
            List<Entry> list = new List<Entry>();
            string setting = Environment.GetEnvironmentVariable(Setting) ?? "";
            foreach (string item in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = item.LastIndexOf('=');
                int colon = item.LastIndexOf(':');
                if (eq <= 0 || colon < eq || !int.TryParse(item.Substring(colon + 1), out int port))
                    continue;
                string name = item.Substring(0, eq).Trim();
                list.Add(new Entry { Name = name, Host = item.Substring(eq + 1, colon - eq - 1).Trim(), Port = port, Address = AddressOf(name) });
            }
            return list;
        }

        internal static ulong AddressOf(string name)
        {
            ulong hash = 14695981039346656037UL;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 1099511628211UL;
            }
            return (hash & 0x3FFFFFFFFFFFUL) | 0xC00000000000UL;
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        static readonly Dictionary<ulong, BluetoothLEDevice> open = new Dictionary<ulong, BluetoothLEDevice>();

        readonly LoopbackDevices.Entry entry;
        readonly object sync = new object();
        TcpClient client;
        NetworkStream stream;
        internal readonly GattDeviceService UartService;

        /// <summary>
        /// Raised only when the link is lost, never when it opens; WinRT raises it on every change
        /// of ConnectionStatus.
        /// </summary>
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        BluetoothLEDevice(LoopbackDevices.Entry entry_)
        {
            entry = entry_;
            UartService = new GattDeviceService(this);
        }

        public ulong BluetoothAddress => entry.Address;

        public BluetoothConnectionStatus ConnectionStatus
        {
            get
            {
                lock (sync)
                {
                    return stream != null ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
                }
            }
        }

        /// <summary>
        /// Null when no named device has this address. One object stands for one device until it
        /// is disposed, as the radio keeps one link to it.
        /// </summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return AsyncOperation<BluetoothLEDevice>.From(() =>
            {
                lock (open)
                {
                    if (open.TryGetValue(bluetoothAddress, out BluetoothLEDevice known))
                        return known;
                    foreach (LoopbackDevices.Entry e in LoopbackDevices.Read())
                    {
                        if (e.Address == bluetoothAddress)
                        {
                            BluetoothLEDevice device = new BluetoothLEDevice(e);
                            open[bluetoothAddress] = device;
                            return device;
                        }
                    }
                    return null;
                }
            });
        }

        /// <summary>
        /// Opens the link (the TCP connection) when it isn't open; a device that can't be reached
        /// answers Unreachable.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync()
        {
            return AsyncOperation<GattDeviceServicesResult>.From(() =>
            {
                if (!Link())
                    return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new List<GattDeviceService>());
                return new GattDeviceServicesResult(GattCommunicationStatus.Success, new List<GattDeviceService> { UartService });
            });
        }

        bool Link()
        {
            lock (sync)
            {
                if (stream != null)
                    return true;
                try
                {
                    client = new TcpClient();
                    client.Connect(entry.Host, entry.Port);
                    client.NoDelay = true;
                    stream = client.GetStream();
                }
                catch (SocketException)
                {
                    client?.Close();
                    client = null;
                    return false;
                }
                NetworkStream reading = stream;
                Thread reader = new Thread(() => Receive(reading)) { IsBackground = true, Name = "BLE " + entry.Name };
                reader.Start();
                return true;
            }
        }

        void Receive(NetworkStream reading)
        {
            byte[] chunk = new byte[244];
            try
            {
                int n;
                while ((n = reading.Read(chunk, 0, chunk.Length)) > 0)
                {
                    byte[] value = new byte[n];
                    Array.Copy(chunk, value, n);
                    UartService.Tx.Notify(value);
                }
            }
            catch (Exception)
            {
            }
            bool lost;
            lock (sync)
            {
                lost = stream == reading;
                if (lost)
                {
                    stream = null;
                    client?.Close();
                    client = null;
                }
            }
            if (lost)
                ConnectionStatusChanged?.Invoke(this, null);
        }

        internal bool Write(byte[] data)
        {
            NetworkStream writing;
            lock (sync)
            {
                writing = stream;
            }
            if (writing == null)
                return false;
            try
            {
                writing.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            lock (open)
            {
                if (open.TryGetValue(entry.Address, out BluetoothLEDevice known) && known == this)
                    open.Remove(entry.Address);
            }
            lock (sync)
            {
                stream = null;
                client?.Close();
                client = null;
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopped = 3
    }

    public sealed class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = "";

        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public sealed class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; set; } = new BluetoothLEAdvertisement();

        /// <summary>
        /// Only company ids are compared. A LocalName set on the filter is ignored here, though
        /// WinRT filters on it too.
        /// </summary>
        internal bool Passes(BluetoothLEAdvertisement advert)
        {
            foreach (BluetoothLEManufacturerData wanted in Advertisement.ManufacturerData)
            {
                bool found = false;
                foreach (BluetoothLEManufacturerData data in advert.ManufacturerData)
                {
                    found |= data.CompanyId == wanted.CompanyId;
                }
                if (!found)
                    return false;
            }
            return true;
        }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisement Advertisement { get; internal set; }

        public ulong BluetoothAddress { get; internal set; }

        /// <summary>
        /// A loopback link has no signal, so this is always 0.
        /// </summary>
        public short RawSignalStrengthInDBm { get; internal set; }
    }

    /// <summary>
    /// While started, every named device advertises about once a second, as a device in range does.
    /// </summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        const int advertising_interval_msec = 1000;
        int generation;

        /// <summary>
        /// Has no effect in this stub; in WinRT, Active also asks devices for scan responses.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; set; } = new BluetoothLEAdvertisementFilter();

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            if (Status == BluetoothLEAdvertisementWatcherStatus.Started)
                return;
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            int mine = Interlocked.Increment(ref generation);
            Task.Run(async () =>
            {
                // A device is heard when it next advertises, not the moment the scan starts.
                await Task.Delay(advertising_interval_msec);
                while (Status == BluetoothLEAdvertisementWatcherStatus.Started && generation == mine)
                {
                    foreach (Bluetooth.LoopbackDevices.Entry e in Bluetooth.LoopbackDevices.Read())
                    {
                        BluetoothLEAdvertisement advert = new BluetoothLEAdvertisement { LocalName = e.Name };
                        advert.ManufacturerData.Add(new BluetoothLEManufacturerData { CompanyId = Bluetooth.LoopbackDevices.CompanyId });
                        if (AdvertisementFilter != null && !AdvertisementFilter.Passes(advert))
                            continue;
                        if (Status != BluetoothLEAdvertisementWatcherStatus.Started || generation != mine)
                            break;
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs { Advertisement = advert, BluetoothAddress = e.Address });
                    }
                    await Task.Delay(advertising_interval_msec);
                }
            });
        }

        /// <summary>
        /// Goes straight to Stopped and raises no Stopped event, unlike the WinRT watcher, which
        /// passes through Stopping.
        /// </summary>
        public void Stop()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// Only two of WinRT's values, so ProtocolError and AccessDenied never occur here.
    /// </summary>
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    /// <summary>
    /// The transparent-UART service: one characteristic notifies what the device sends, the
    /// other takes what is written to the device.
    /// </summary>
    public sealed class GattDeviceService : IDisposable
    {
        readonly BluetoothLEDevice device;
        internal readonly GattCharacteristic Tx;
        internal readonly GattCharacteristic Rx;

        internal GattDeviceService(BluetoothLEDevice device_)
        {
            device = device_;
            Tx = new GattCharacteristic(device, Guid.Parse("49535343-1E4D-4BD9-BA61-23C647249616"));
            Rx = new GattCharacteristic(device, Guid.Parse("49535343-8841-43F4-A8D4-ECBE34729BB3"));
        }

        public Guid Uuid => Guid.Parse("49535343-FE7D-4AE5-8FA9-9FAFD205E455");

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return AsyncOperation<GattCharacteristicsResult>.From(() =>
                device.ConnectionStatus == BluetoothConnectionStatus.Connected
                    ? new GattCharacteristicsResult(GattCommunicationStatus.Success, new List<GattCharacteristic> { Tx, Rx })
                    : new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new List<GattCharacteristic>()));
        }

        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        readonly BluetoothLEDevice device;
        volatile bool notifying;

        internal GattCharacteristic(BluetoothLEDevice device_, Guid uuid)
        {
            device = device_;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Bytes from the device reach ValueChanged only once notifications are switched on.
        /// </summary>
        internal void Notify(byte[] value)
        {
            if (notifying)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new Windows.Storage.Streams.Buffer(value)));
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return AsyncOperation<GattCommunicationStatus>.From(() =>
            {
                if (device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                    return GattCommunicationStatus.Unreachable;
                // Notifications are on only for the Notify value; WinRT also has an Indicate
                // value, which this stub lacks.
                notifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
                return GattCommunicationStatus.Success;
            });
        }

        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
        {
            // Only the stub's own Buffer type is accepted: any other IBuffer throws
            // InvalidCastException here, while WinRT takes any IBuffer.
            byte[] data = ((Windows.Storage.Streams.Buffer)value).Data;
            return AsyncOperation<GattWriteResult>.From(() =>
                new GattWriteResult(device.Write(data) ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable));
        }
    }
}
