/*
 * Checks the first Bluetooth radio reported by Windows and switches it on when it is off.
 * enable_bluetooth reads the state through GetBluetoothIsEnabledAsync and returns false only when
 * there is no radio or the radio reports an error while ignore_no_radio is not set. In that case
 * it tells the user and then sets ignore_no_radio, so those cases return true while the setting
 * stays set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Windows.Devices.Radios;

namespace nordavik.bluetooth
{
    public class bluetooth_class
    {
        public enum radio_states
        {
            ON = 0,
            OFF = 1,
            NOT_AVAILABLE = 2,
            UNKNOWN = 3
        }

        public async Task<bool> enable_bluetooth()
        {
            switch (await GetBluetoothIsEnabledAsync())
            {
                case radio_states.OFF:
                    {
                        new app_logger("bluetooth", true).info("Bluetooth radio is of, switch it on");
                        // Returns true without reading the radio state again after the switch-on
                        // request.
                        await SetBluetoothEnabledAsync();
                        return true;
                    }
                case radio_states.ON:
                    {
                        return true;
                    }
                case radio_states.NOT_AVAILABLE:
                    {
                        new app_logger("bluetooth", true).info("No bluetooth radio available");
                        // After the message box, the setting is stored so the user is not asked
                        // again while it stays set.
                        if (!Properties.Settings.Default.ignore_no_radio)
                        {
                            System.Windows.Forms.MessageBox.Show("No bluetooth radio available");
                            new general.helper().set_app_setting("ignore_no_radio", true);
                            return false;
                        }
                        else return true;
                    }
                case radio_states.UNKNOWN:
                    {
                        new app_logger("bluetooth", true).trace("Bluetooth radio error");
                        if (!Properties.Settings.Default.ignore_no_radio)
                        {
                            System.Windows.Forms.MessageBox.Show("Bluetooth radio error");
                            new general.helper().set_app_setting("ignore_no_radio", true);
                            return false;
                        }
                        else return true;
                    }
                default:
                    {
                        return true;
                    }
            }
        }

        public async Task<radio_states> GetBluetoothIsEnabledAsync()
        {
            IReadOnlyList<Radio> radios = await Radio.GetRadiosAsync();
            // Default in case there is no bluetooth chip is this one.
            var result = radio_states.NOT_AVAILABLE;

            // Search for the bluetooth chip in the radios list.
            var radio = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
            // If we have found a bluetooth chip we return its state.
            if (radio != null)
            {
                // Any state other than On or Off, such as Disabled, maps to UNKNOWN.
                result = radio.State == RadioState.On ? radio_states.ON : radio.State == RadioState.Off ? radio_states.OFF : radio_states.UNKNOWN;
            }

            return result;
        }

        public async Task SetBluetoothEnabledAsync()
        {
            IReadOnlyList<Radio> radios = await Radio.GetRadiosAsync();
            // Search for the bluetooth chip in the radios list.
            var radio = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
            // Does nothing when no Bluetooth radio is listed.
            if (radio != null)
                await radio.SetStateAsync(RadioState.On);
        }
    }
}
