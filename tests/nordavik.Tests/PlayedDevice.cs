using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace nordavik.Tests
{
    /// <summary>
    /// Plays a logger on loopback for the BLE stand-in: each frame "@>…<" it receives is answered
    /// with "@>" + its header (R07, E02, …) + the payload given for that header, if any, + "<"; a
    /// header given null gets no answer. Reply, when set, may answer a frame or an AT line (what
    /// the modem pass-through sends, ending in CR) with a whole text of its own; Raw, when set,
    /// is handed every chunk received and the link to answer on (the bootloader).
    /// </summary>
    public sealed class PlayedDevice : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        public readonly List<string> Received = new List<string>();
        public Func<string, string> Reply;
        public Action<byte[], Stream> Raw;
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
                        Action<byte[], Stream> raw = Raw;
                        if (raw != null)
                        {
                            byte[] chunk = new byte[n];
                            Array.Copy(buffer, chunk, n);
                            lock (Received)
                            {
                                Received.Add(Encoding.ASCII.GetString(chunk));
                            }
                            raw(chunk, stream);
                            continue;
                        }
                        frame.Append(Encoding.ASCII.GetString(buffer, 0, n));
                        int end;
                        while (frame.Length > 0 && (end = frame.ToString().IndexOf(char.ToUpper(frame.ToString()[0]) == 'A' ? '\r' : '<')) >= 0)
                        {
                            string text = frame.ToString(0, end + 1);
                            frame.Remove(0, end + 1);
                            lock (Received)
                            {
                                Received.Add(text);
                            }
                            string reply = Reply?.Invoke(text);
                            if (reply == null && text.Contains("@>"))
                            {
                                string header = text.Substring(text.IndexOf('@') + 2, 3);
                                bool known = Answers.TryGetValue(header, out string payload);
                                if (!known || payload != null)
                                    reply = "@>" + header + (known ? "," + payload : "") + "<";
                            }
                            if (reply == null)
                                continue;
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
