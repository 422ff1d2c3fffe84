// Stand-in for the float's instruments: the serial end of one instrument. It opens a
// pseudo-terminal and links its other end under the port name in the current folder, so that the
// firmware opens it as a real serial port.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Instruments
{
    public abstract class Instrument : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;
        private readonly int master, slave;
        private readonly string link;
        private readonly Thread reader;
        private volatile bool running = true;

        protected Instrument(string portName)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            byte[] name = new byte[128];
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0 || ptsname_r(master, name, name.Length) != 0)
                throw new IOException("No pseudo-terminal for " + portName);
            string slavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte) 0));
            // Holding the other end open keeps the terminal up while the firmware opens and closes it.
            slave = open(slavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            link = Path.GetFullPath(portName);
            File.Delete(link);
            File.CreateSymbolicLink(link, slavePath);
            reader = new Thread(read) { IsBackground = true, Name = portName };
            reader.Start();
        }

        /// <summary>
        /// Sends one reply line, ending it with CR LF.
        /// </summary>
        public void Send(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            lock (this) write(master, bytes, bytes.Length);
        }

        /// <summary>
        /// Takes what the firmware wrote in one go, as one read of the terminal gives it.
        /// </summary>
        protected abstract void Receive(string text);

        private void read()
        {
            byte[] buffer = new byte[1024];
            PollFd[] fds = { new PollFd { fd = master, events = POLLIN } };
            while (running)
            {
                if (poll(fds, 1, 200) <= 0 || (fds[0].revents & POLLIN) == 0) continue;
                int count = (int) read(master, buffer, buffer.Length);
                if (count > 0 && running) Receive(Encoding.ASCII.GetString(buffer, 0, count));
            }
        }

        public void Dispose()
        {
            running = false;
            reader.Join();
            File.Delete(link);
            close(slave);
            close(master);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern int ptsname_r(int fd, byte[] buffer, nint length);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, nuint count, int timeout);
    }

    /// <summary>
    /// An instrument whose commands end with a line end: each line, without its CRs, goes to Answer.
    /// </summary>
    public abstract class LineInstrument : Instrument
    {
        private readonly StringBuilder pending = new StringBuilder();

        protected LineInstrument(string portName) : base(portName) { }

        protected override void Receive(string text)
        {
            pending.Append(text);
            string all = pending.ToString();
            int end = all.LastIndexOf('\n');
            if (end < 0) return;
            pending.Remove(0, end + 1);
            foreach (string line in all.Substring(0, end).Split('\n'))
                Answer(line.Trim('\r'));
        }

        protected abstract void Answer(string command);
    }
}
