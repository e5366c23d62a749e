/*
 * Defines the delegate that carries a status flag and received bytes.
 */
namespace nordavik.ANT_Protocol
{
    public delegate void Callback_CommandResult(bool status, byte[] message);
}
