/*
 * Declares the delegates for reporting a found device and a named status.
 */
namespace nordavik
{
    public delegate void CallbackNewDevice(string name, short signalstrength, ulong address, string mac_address);
    public delegate void CallbackSetStatus(bool status, string name);
}
