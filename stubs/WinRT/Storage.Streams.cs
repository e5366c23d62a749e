// Stand-in for Windows.Storage.Streams (IBuffer, DataWriter) as 003_nordavik's ble_uart uses them
// to hand bytes to a GATT write: the writer collects bytes and detaches them as one buffer.
using System.Collections.Generic;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class Buffer : IBuffer
    {
        internal readonly byte[] Data;

        internal Buffer(byte[] data)
        {
            Data = data;
        }
    }

    public sealed class DataWriter
    {
        readonly List<byte> bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new Buffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }
    }
}
