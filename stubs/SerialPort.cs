// Stand-in for the serial line and the tracker mount on it, compiled only in builds that are not for
// Windows: Mono's own SerialPort never raises DataReceived, and no mount is wired to these machines.
// It offers one port, COM1, where the mount sits. What Form1 writes goes to the mount, or to the
// position unit while the mount lends it the bus (Q); every reply is computed from the mount's state,
// and comes back in the input buffer, with DataReceived raised on a worker thread as the real port does.
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.IO.Ports
{
    public class SerialPort : Component
    {
        public event SerialDataReceivedEventHandler DataReceived;

        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; }
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        public int ReadTimeout { get; set; } = -1;
        public string PortName { get; set; } = "COM1";
        public bool IsOpen { get; private set; }

        private List<byte> input = new List<byte>();
        private Task line = Task.FromResult(0);

        // The mount: firmware, mode (upper nibble of the status byte), guide rates in arc-sec per
        // second, the position (RA in hours, Dec in degrees) and the go-to target.
        private string firmware = "Ver 2.0";
        private byte mode = 0x80;
        private byte rateAZ = 120;
        private byte rateEL = 120;
        private int rateBytes = 0;
        private double ra = 0, dec = 90;
        private double targetRA = 0, targetDec = 90;
        private DateTime slewEnd;
        private char moving = 'b';
        private DateTime moveStart;

        // The position unit holds the bus from Q until q, or until it has sent a position report.
        private bool busHeld = false;
        private StringBuilder unitLine = new StringBuilder();

        public SerialPort(IContainer container)
        {
            container.Add(this);
        }

        public static string[] GetPortNames()
        {
            return new string[] { "COM1" };
        }

        public void Open()
        {
            if (PortName != "COM1")
                throw new IOException("The port '" + PortName + "' does not exist.");
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
            DiscardInBuffer();
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");

            List<byte> reply = new List<byte>();
            lock (this)
            {
                for (int i = offset; i < offset + count; i++)
                    Take(buffer[i], reply);

                if (reply.Count == 0)
                    return;

                // The reply comes back after the bytes have crossed the line both ways.
                int ms = 1 + (count + reply.Count) * 11000 / BaudRate;
                line = line.ContinueWith(t => Deliver(reply.ToArray(), ms));
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (input)
            {
                count = Math.Min(count, input.Count);
                input.CopyTo(0, buffer, offset, count);
                input.RemoveRange(0, count);
                return count;
            }
        }

        public int BytesToRead
        {
            get { lock (input) { return input.Count; } }
        }

        public string ReadExisting()
        {
            byte[] bytes = new byte[BytesToRead];
            return Encoding.ASCII.GetString(bytes, 0, Read(bytes, 0, bytes.Length));
        }

        public void DiscardInBuffer()
        {
            lock (input) { input.Clear(); }
        }

        private void Deliver(byte[] reply, int ms)
        {
            Thread.Sleep(ms);
            if (!IsOpen)
                return;
            lock (input) { input.AddRange(reply); }
            SerialDataReceivedEventHandler handler = DataReceived;
            if (handler != null)
                handler(this, null);
        }

        // One byte from the line, as the mount takes it.
        private void Take(byte b, List<byte> reply)
        {
            if (rateBytes > 0)
            {
                if (rateBytes-- == 2)
                    rateAZ = b;
                else
                    rateEL = b;
                return;
            }

            if (busHeld)
            {
                TakeUnit(b, reply);
                return;
            }

            Settle();
            switch ((char)b)
            {
                case 'V': reply.AddRange(Encoding.ASCII.GetBytes(firmware + "\r")); break;
                case 'R': reply.Add(mode); break;
                case 'T': mode = 0x00; break;
                case 'D': mode = 0x20; break;
                case 'B': mode = 0x40; break;
                case 'U': mode = 0x80; break;
                case 'K': rateBytes = 2; break;
                case 'k': reply.Add(rateAZ); reply.Add(rateEL); break;
                case 'Q': busHeld = true; unitLine.Clear(); reply.Add((byte)'A'); break;
                case 'G': mode = 0x10; slewEnd = DateTime.UtcNow.AddSeconds(1); break;
                case 'u': case 'd': case 'l': case 'r': case 'b': moving = (char)b; break;
            }
        }

        // One byte for the position unit: lines ended by a carriage return.
        private void TakeUnit(byte b, List<byte> reply)
        {
            if (b == 'q')
            {
                busHeld = false;
                return;
            }

            if (b != '\r')
            {
                unitLine.Append((char)b);
                return;
            }

            string text = unitLine.ToString();
            unitLine.Clear();

            if (text.Length == 0)
            {
                Settle();
                string report = "P " + ra.ToString("00.000", CultureInfo.InvariantCulture) + " "
                    + dec.ToString("+00.00;-00.00", CultureInfo.InvariantCulture) + "\r";
                reply.AddRange(Encoding.ASCII.GetBytes(report));
                busHeld = false;
            }
            else if (text.StartsWith("L99 "))
            {
                string[] words = text.Split(' ');
                targetRA = double.Parse(words[1], CultureInfo.InvariantCulture);
                targetDec = double.Parse(words[2], CultureInfo.InvariantCulture);
                reply.Add((byte)'A');
            }
        }

        // Brings the position up to now: a slew that has run its second ends on the target in
        // tracking, and an arrow held moves the scope by its guide rate times the time held.
        private void Settle()
        {
            DateTime now = DateTime.UtcNow;
            if (mode == 0x10 && now >= slewEnd)
            {
                ra = targetRA;
                dec = targetDec;
                mode = 0x00;
            }

            double seconds = (now - moveStart).TotalSeconds;
            moveStart = now;
            if (moving == 'u') dec += rateEL * seconds / 3600;
            if (moving == 'd') dec -= rateEL * seconds / 3600;
            if (moving == 'r') ra += rateAZ * seconds / 54000;
            if (moving == 'l') ra -= rateAZ * seconds / 54000;
            dec = Math.Max(-90, Math.Min(90, dec));
            ra = (ra + 24) % 24;
        }
    }
}
