using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace nordavik.Tests
{
    /// <summary>
    /// Plays a logger on loopback for the BLE stand-in: each frame "@>…<" it receives is answered
    /// with "@>" + its header (R07, E02, …) + the payload given for that header, if any, + "<".
    /// </summary>
    public sealed class PlayedDevice : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        public readonly List<string> Received = new List<string>();
        public readonly string Name;

        public PlayedDevice(string name)
        {
            Name = name;
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>The NORDAVIK_BLE_DEVICES entry that names this device.</summary>
        public string Setting => Name + "=127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StringBuilder frame = new StringBuilder();
                byte[] buffer = new byte[256];
                int n;
                try
                {
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        frame.Append(Encoding.ASCII.GetString(buffer, 0, n));
                        int end;
                        while ((end = frame.ToString().IndexOf('<')) >= 0)
                        {
                            string text = frame.ToString(0, end + 1);
                            frame.Remove(0, end + 1);
                            string header = text.Substring(text.IndexOf('@') + 2, 3);
                            lock (Received)
                            {
                                Received.Add(text);
                            }
                            string reply = "@>" + header + (Answers.TryGetValue(header, out string payload) ? "," + payload : "") + "<";
                            byte[] bytes = Encoding.ASCII.GetBytes(reply);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
