// Stand-in for the serial RF card encoder (a device), wired or behind its Bluetooth bridge. It
// opens a pseudo-terminal, links its slave as /dev/ttyUSB<N> so that the client finds it among
// the serial ports, and answers what BluetoothComHelp sends:
//   wired (the default, first encoder only): "BT" -> "MAC:<mac>";
//   bridge (--bridge): "AT" -> "OK" ("Connected" while linked), "AT+DISC?" -> the encoders found,
//   "AT+CONN<i>" links encoder i, "AT+DISCON" unlinks;
//   framed requests (FB BF, count, index, length, payload, XOR) joined by index go to the encoder:
//   01 read, 02 write (the rest is the card), 03 clear, 04 verify; anything else answers status 0F.
// It prints each request and answer, and removes the link when it stops.
//
//   mono SerialEncoder.exe N [--bridge] MAC=CARDHEX [MAC=CARDHEX ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SerialEncoder
{
    public class SerialEncoder
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);
        [DllImport("libc")] private static extern int unlink(string path);

        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        public readonly string PortName;
        private readonly bool _bridge;
        public readonly List<string> Macs = new List<string>();
        public readonly List<byte[]> Cards = new List<byte[]>();
        private int _master = -1, _slave = -1;
        private volatile bool _stopping;
        private Thread _reader;
        private int _linked = -1;
        private readonly List<byte> _input = new List<byte>();
        private readonly List<byte> _payload = new List<byte>();

        // Each encoder is "MAC=CARDHEX".
        public SerialEncoder(int number, bool bridge, IEnumerable<string> encoders)
        {
            PortName = "/dev/ttyUSB" + number;
            _bridge = bridge;
            foreach (string encoder in encoders)
            {
                string[] parts = encoder.Split('=');
                Macs.Add(parts[0]);
                Cards.Add(Hex(parts[1]));
            }
            _linked = bridge ? -1 : 0;
        }

        public void Start()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            string slave = Marshal.PtrToStringAnsi(ptsname(_master));
            // The slave stays open here too, raw, so that the master reads no hang-up between clients.
            _slave = open(slave, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[60];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);
            unlink(PortName);
            if (symlink(slave, PortName) != 0)
            {
                throw new IOException("cannot link " + PortName + ": errno " + Marshal.GetLastWin32Error());
            }
            Console.WriteLine(PortName + " -> " + slave + (_bridge ? " (bridge)" : " (wired)"));
            _reader = new Thread(ReadLoop) { IsBackground = true };
            _reader.Start();
        }

        public void Stop()
        {
            unlink(PortName);
            _stopping = true;
            _reader.Join();
        }

        // Only this thread closes the pseudo-terminal, so that no read reaches one opened later
        // under the same number.
        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            while (!_stopping)
            {
                int n = (int)read(_master, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                lock (_input)
                {
                    _input.AddRange(buffer.Take(n));
                    while (Next())
                    {
                    }
                }
            }
            close(_master);
            close(_slave);
        }

        // Takes one whole frame or line from the input; false when none is complete yet.
        private bool Next()
        {
            if (_input.Count >= 2 && _input[0] == 0xFB && _input[1] == 0xBF)
            {
                if (_input.Count < 5 || _input.Count < _input[4] + 6)
                {
                    return false;
                }
                byte[] frame = _input.Take(_input[4] + 6).ToArray();
                _input.RemoveRange(0, frame.Length);
                Console.WriteLine("< " + BitConverter.ToString(frame).Replace("-", ""));
                _payload.AddRange(frame.Skip(5).Take(frame[4]));
                if (frame[3] == frame[2])
                {
                    Request(_payload.ToArray());
                    _payload.Clear();
                }
                return true;
            }
            int end = Latin1.GetString(_input.ToArray()).IndexOf("\r\n");
            if (end < 0)
            {
                return false;
            }
            string line = Latin1.GetString(_input.ToArray(), 0, end);
            _input.RemoveRange(0, end + 2);
            Console.WriteLine("< " + line);
            Command(line);
            return true;
        }

        private void Command(string line)
        {
            if (!_bridge)
            {
                if (line == "BT")
                {
                    Answer("MAC:" + Macs[0]);
                }
            }
            else if (line == "AT")
            {
                Answer(_linked >= 0 ? "Connected" : "OK");
            }
            else if (line == "AT+DISC?")
            {
                Answer("Devices Found " + Macs.Count + "\r\n" + string.Concat(Macs.Select((mac, i) => "Device " + (i + 1) + " : 0x" + mac + "\r\n")).TrimEnd());
            }
            else if (line.StartsWith("AT+CONN"))
            {
                _linked = int.Parse(line.Substring(7)) - 1;
                Answer("Connected");
            }
            else if (line == "AT+DISCON")
            {
                _linked = -1;
                Answer("Disconnect");
            }
        }

        private void Request(byte[] payload)
        {
            if (_linked < 0 || _linked >= Cards.Count)
            {
                return;
            }
            byte[] card = Cards[_linked];
            switch (payload.Length > 0 ? payload[0] : 0)
            {
                case 0x01:
                    Answer(Frame(new byte[] { 0xFA, 0xAF, (byte)card.Length }.Concat(card)));
                    break;
                case 0x02:
                    Cards[_linked] = payload.Skip(1).ToArray();
                    Answer(Verify(0x0E, Cards[_linked]));
                    break;
                case 0x03:
                    Cards[_linked] = new byte[card.Length];
                    Answer(Frame(new byte[] { 0xBB, 0xDD, 0x00, 0x0E, 0, 0, 0, 0, 0x01, 0x00 }));
                    break;
                case 0x04:
                    Answer(Verify(0x0E, card));
                    break;
                default:
                    Answer(Verify(0x0F, card));
                    break;
            }
        }

        // The command answer whose verify bytes are the card's first four.
        private static string Verify(byte status, byte[] card)
        {
            return Frame(new byte[] { 0xBB, 0xDD, 0x00, status, 0, 0, 0, 0, 0x05, 0x00 }.Concat(card.Concat(new byte[4]).Take(4)));
        }

        // The bytes followed by the XOR of them all.
        private static string Frame(IEnumerable<byte> bytes)
        {
            byte[] data = bytes.ToArray();
            return Latin1.GetString(data.Concat(new[] { data.Aggregate((a, b) => (byte)(a ^ b)) }).ToArray());
        }

        protected virtual void Answer(string text)
        {
            byte[] data = Latin1.GetBytes(text + "\r\n");
            write(_master, data, (IntPtr)data.Length);
            Console.WriteLine("> " + (text.All(c => c >= 32 && c < 127 || c == '\r' || c == '\n') ? text.Replace("\r\n", " | ") : BitConverter.ToString(data).Replace("-", "")));
        }

        public static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SerialEncoder.exe N [--bridge] MAC=CARDHEX [MAC=CARDHEX ...]");
                Environment.Exit(2);
            }
            SerialEncoder encoder = new SerialEncoder(int.Parse(args[0]), args.Contains("--bridge"), args.Skip(1).Where(a => a != "--bridge"));
            encoder.Start();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => encoder.Stop();
            Console.CancelKeyPress += (s, e) => encoder.Stop();
            Console.In.ReadToEnd();
            encoder.Stop();
        }
    }
}
