// Replaces RJCP.IO.Ports (SerialPortStream), which no registry serves: only the members that
// BluetoothComHelp calls. Mono's own SerialPort cannot open a pseudo-terminal, so the port is
// opened as a plain file through libc, set raw, and read on a background thread.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RJCP.IO.Ports
{
    public enum StopBits { One, One5, Two }

    public enum Parity { None, Odd, Even, Mark, Space }

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPortStream : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int cfsetspeed(byte[] termios, uint speed);

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const int VTIME = 5, VMIN = 6, CC_OFFSET = 17;
        private static readonly Dictionary<int, uint> Speeds = new Dictionary<int, uint>
        {
            { 9600, 13 }, { 19200, 14 }, { 38400, 15 }, { 57600, 4097 }, { 115200, 4098 }
        };

        private int _fd = -1;
        private volatile bool _closing;
        private Thread _reader;
        private int _baud_rate = 115200;
        private readonly Queue<byte> _received = new Queue<byte>();

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public SerialPortStream(string portName)
        {
            PortName = portName;
        }

        public string PortName { get; private set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
        public int WriteTimeout { get; set; }
        public bool IsOpen { get { return _fd >= 0 && !_closing; } }

        public int BaudRate
        {
            get { return _baud_rate; }
            set { _baud_rate = value; if (IsOpen) SetRaw(); }
        }

        public int BytesToRead
        {
            get { lock (_received) return _received.Count; }
        }

        public static string[] GetPortNames()
        {
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        public void OpenDirect()
        {
            int fd = open(PortName, O_RDWR | O_NOCTTY);
            if (fd < 0)
            {
                throw new System.IO.IOException("open " + PortName + " failed: errno " + Marshal.GetLastWin32Error());
            }
            _fd = fd;
            if (!SetRaw())
            {
                close(fd);
                _fd = -1;
                throw new System.IO.IOException(PortName + " is not a terminal");
            }
            _closing = false;
            _reader = new Thread(ReadLoop) { IsBackground = true };
            _reader.Start();
        }

        // Raw mode, the baud rate, and reads that return after 0.1 s without data, so that the
        // reading thread sees a close. Only that thread closes the descriptor, so that no read
        // reaches a port opened later under the same number.
        private bool SetRaw()
        {
            byte[] termios = new byte[60];
            if (tcgetattr(_fd, termios) != 0)
            {
                return false;
            }
            cfmakeraw(termios);
            uint speed;
            cfsetspeed(termios, Speeds.TryGetValue(_baud_rate, out speed) ? speed : Speeds[115200]);
            termios[CC_OFFSET + VTIME] = 1;
            termios[CC_OFFSET + VMIN] = 0;
            return tcsetattr(_fd, 0, termios) == 0;
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            while (!_closing)
            {
                int n = (int)read(_fd, buffer, (IntPtr)buffer.Length);
                if (n < 0)
                {
                    break;
                }
                if (n == 0)
                {
                    continue;
                }
                lock (_received)
                {
                    for (int i = 0; i < n; i++)
                    {
                        _received.Enqueue(buffer[i]);
                    }
                }
                DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
            }
            close(_fd);
            _fd = -1;
        }

        /// <summary>
        /// Returns 0 at once when nothing has been queued and never waits. RJCP's Read blocks until
        /// data arrives or its read timeout passes.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_received)
            {
                int n = Math.Min(count, _received.Count);
                for (int i = 0; i < n; i++)
                {
                    buffer[offset + i] = _received.Dequeue();
                }
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("port closed");
            }
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            if ((int)write(_fd, data, (IntPtr)count) != count)
            {
                throw new System.IO.IOException("write " + PortName + " failed: errno " + Marshal.GetLastWin32Error());
            }
        }

        public void Write(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            Write(data, 0, data.Length);
        }

        public void Close()
        {
            _closing = true;
            if (_reader != null && Thread.CurrentThread != _reader)
            {
                _reader.Join();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
