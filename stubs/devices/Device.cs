/*
 * Stand-in correctors: no device exists here, so this program plays one. socat joins its standard
 * input and output to a pty that the program opens as a serial port, and it answers the driver of
 * the type named by its first argument. Every reply is computed from a small state: the clock (now),
 * a serial number, volumes that run on at fixed hourly rates, P and T that follow the hour of the
 * day, and archive records generated for whatever period is asked. It holds the pty (its second
 * argument) open itself, so that the line survives the driver closing and reopening the port. A
 * third argument is the EK260's lock code, or a mode: a fault of the line or the device to play,
 * or clock=yyyy-MM-dd for a clock set to that day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace StandInDevices
{
    abstract class Device
    {
        public const string Serial = "26041977";
        public const string Version = "1.04";
        /// <summary>Hourly volumes (m3): at working conditions and corrected.</summary>
        public const double RateVp = 16, RateVc = 20;
        static readonly DateTime Installed = new DateTime(2020, 1, 1);
        protected static string Mode = "";
        static TimeSpan ClockShift;

        readonly Stream input = Console.OpenStandardInput();
        readonly Stream output = Console.OpenStandardOutput();

        public abstract void Run();

        static void Main(string[] args)
        {
            FileStream hold = null;
            for (int i = 0; hold == null; i++)
            {
                try { hold = new FileStream(args[1], FileMode.Open, FileAccess.ReadWrite); }
                catch (IOException) { if (i > 50) throw; Thread.Sleep(100); }
            }
            Mode = args.Length > 2 ? args[2] : "";
            if (Mode.StartsWith("clock=", StringComparison.Ordinal))
                ClockShift = DateTime.Parse(Mode.Substring(6), CultureInfo.InvariantCulture) - DateTime.Today;
            Device device;
            switch (args[0])
            {
                case "Corus": device = new CorusDevice(); break;
                case "SevcD": device = new SevcDDevice(); break;
                case "EK260": device = new EK260Device(args.Length > 2 ? args[2] : "00000000"); break;
                case "mElcor2": device = new mElcor2Device(); break;
                case "PRIZ": device = new PRIZDevice(); break;
                case "SPG741": device = new SPG741Device(); break;
                default: throw new ArgumentException("no stand-in for " + args[0]);
            }
            device.Run();
            GC.KeepAlive(hold);
        }

        protected static DateTime Now { get { return DateTime.Now + ClockShift; } }

        protected static DateTime Hour(DateTime time)
        {
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0);
        }

        /// <summary>Running volumes at a moment, from the fixed rates since installation.</summary>
        protected static double Vp(DateTime time) { return 50000 + RateVp * (time - Installed).TotalHours; }
        protected static double Vc(DateTime time) { return 62500 + RateVc * (time - Installed).TotalHours; }
        protected static double P(DateTime time) { return 1.2 + 0.01 * time.Hour; }
        protected static double T(DateTime time) { return 10 + 0.5 * time.Hour; }
        /// <summary>A pressure alarm stands between 02:30 and 03:30 every day.</summary>
        protected static bool IsAlarmP(DateTime hourEnd) { return hourEnd.Hour == 3; }

        protected int ReadByte()
        {
            int b = input.ReadByte();
            if (b < 0)
                Environment.Exit(0);
            return b;
        }

        protected byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = (byte)ReadByte();
            return bytes;
        }

        /// <summary>Reads up to and including the end mark, which may be one or more chars.</summary>
        protected string ReadLine(string end)
        {
            StringBuilder line = new StringBuilder();
            while (!line.ToString().EndsWith(end, StringComparison.Ordinal))
                line.Append((char)ReadByte());
            return line.ToString();
        }

        protected void Send(IEnumerable<byte> bytes)
        {
            byte[] all = bytes.ToArray();
            output.Write(all, 0, all.Length);
            output.Flush();
        }

        protected void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>CRC-16, polynomial 0x8005, initial 0, not reflected.</summary>
        public static ushort Crc16(IEnumerable<byte> bytes)
        {
            int crc = 0;
            foreach (byte b in bytes)
            {
                crc ^= b << 8;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x8005) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return (ushort)crc;
        }

        /// <summary>The bytes followed by their CRC-16, low byte first.</summary>
        protected static List<byte> WithCrc(List<byte> bytes)
        {
            ushort crc = Crc16(bytes);
            bytes.Add((byte)crc);
            bytes.Add((byte)(crc >> 8));
            return bytes;
        }

        protected static bool CrcIsRight(List<byte> frame)
        {
            ushort crc = Crc16(frame.Take(frame.Count - 2));
            return frame[frame.Count - 2] == (byte)crc && frame[frame.Count - 1] == (byte)(crc >> 8);
        }
    }

    /// <summary>
    /// The sign-on that Corus and SevcD share: silence while the driver wakes the line, an ident
    /// line with MINICOR at index 5 and the speed code 7 (9600 8N1) before it, the option line,
    /// then PASS, answered with ACK. A session then runs request by request until the driver
    /// closes it or signs on again. Mode "cr" ends the ident line with a bare CR, as older
    /// versions do; mode "nopass" never answers PASS.
    /// </summary>
    abstract class MinicorDevice : Device
    {
        public const byte Ack = 0x06, Nak = 0x15;

        /// <summary>Frames of an archive transfer still to send, and the one sent last.</summary>
        List<List<byte>> pending = new List<List<byte>>();
        int sent;

        public override void Run()
        {
            string line = ReadLine("\r\n");
            for (;;)
            {
                if (!line.EndsWith("?!\r\n", StringComparison.Ordinal))
                {
                    line = ReadLine("\r\n");
                    continue;
                }
                Send(Mode == "cr" ? "/SID7MINICOR\r" : "/SID7MINICOR\r\n");
                line = ReadLine("\r\n");
                if (line.EndsWith("?!\r\n", StringComparison.Ordinal))
                    continue;
                line = ReadLine("\r\n");
                if (!line.StartsWith("PASS", StringComparison.Ordinal) || Mode == "nopass")
                    continue;
                Send(new byte[] { Ack });
                pending.Clear();
                while (Request(ReadByte())) { }
                line = ReadLine("\r\n");
            }
        }

        /// <summary>Answers one request that starts with the given byte; false ends the session.</summary>
        bool Request(int first)
        {
            switch (first)
            {
                case Ack:
                    if (sent + 1 < pending.Count)
                        Send(pending[++sent]);
                    return true;
                case Nak:
                    if (sent < pending.Count)
                        Send(pending[sent]);
                    return true;
                case 0x01:
                    return Command();
                default:
                    return first != '/' && first != 0;
            }
        }

        /// <summary>Starts sending an archive: the first frame now, each next one on ACK.</summary>
        protected void SendFrames(List<List<byte>> frames)
        {
            pending = frames;
            sent = 0;
            Send(frames[0]);
        }

        /// <summary>Reads and answers the rest of a request frame after its 01; false ends the session.</summary>
        protected abstract bool Command();
    }
}
