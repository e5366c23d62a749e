using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace nordavik.Tests
{
    /// <summary>
    /// Plays the reference barometer on a pseudo-terminal: each command it gets ("U,12;G;R;") is
    /// answered with Answer and a line end. The program only takes a port named COM&lt;n&gt;, which
    /// Mono opens as a file of that name in the current folder, so PortName is a link there to the
    /// terminal. (Mono 6.8 refuses a pseudo-terminal when it sets DTR/RTS on Linux 5.13 and later;
    /// test.sh points that one call at isatty.)
    /// </summary>
    public sealed class PlayedBarometer : IDisposable
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int symlink(string target, string link);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        readonly int master, slave;
        public volatile string Answer;
        public readonly string PortName;
        public int Commands;

        public PlayedBarometer(string answer, int number = 42)
        {
            Answer = answer;
            PortName = "COM" + number;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal");
            string terminal = Marshal.PtrToStringAnsi(ptsname(master));
            // Held open so that the terminal stays up between the program's reads.
            slave = open(terminal, O_RDWR | O_NOCTTY);
            File.Delete(PortName);
            symlink(terminal, PortName);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[256];
            int n;
            while ((n = read(master, buffer, (IntPtr)buffer.Length)) > 0)
            {
                received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                if (received.ToString().Contains("R;"))
                {
                    received.Clear();
                    Commands++;
                    byte[] line = Encoding.ASCII.GetBytes(Answer + "\n");
                    write(master, line, (IntPtr)line.Length);
                }
            }
        }

        public void Dispose()
        {
            File.Delete(PortName);
            close(slave);
            close(master);
        }
    }
}
