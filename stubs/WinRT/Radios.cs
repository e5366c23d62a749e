// Stand-in for Windows.Devices.Radios as 003_nordavik's bluetooth_class uses it: this machine has
// no Bluetooth radio, so the stand-in lists one Bluetooth radio that is on (the loopback BLE
// stand-in in Bluetooth.cs plays the devices behind it). Switching it keeps the state asked for.
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        Other = 0,
        Bluetooth = 3
    }

    public enum RadioState
    {
        Unknown = 0,
        On = 1,
        Off = 2
    }

    public enum RadioAccessStatus
    {
        Unspecified = 0,
        Allowed = 1
    }

    public sealed class Radio
    {
        static readonly Radio bluetooth = new Radio();

        public RadioKind Kind => RadioKind.Bluetooth;

        public RadioState State { get; private set; } = RadioState.On;

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            return AsyncOperation<IReadOnlyList<Radio>>.From(() => new List<Radio> { bluetooth });
        }

        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            return AsyncOperation<RadioAccessStatus>.From(() =>
            {
                State = value;
                return RadioAccessStatus.Allowed;
            });
        }
    }
}
