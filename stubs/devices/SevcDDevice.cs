/*
 * Stand-in SevcD: requests are 01 cmd 03 crc, replies 01 cmd data 03 crc (low, high). The event
 * journal and the hourly archive come in 245-byte frames of 40 or 20 rows, newest first, packed in
 * swapped nibbles; each next frame is sent on ACK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace StandInDevices
{
    /// <summary>
    /// Handles one request per Command call: it reads the four bytes after the 01 and silently
    /// skips frames whose CRC fails. It answers by command byte, sends nothing for unknown
    /// commands, and returns false only for 0xB0. The journal (events at hours 2 and 3 of the last
    /// ten days, codes 2 and 32) and the archive (one row per hour back sixty days) are built as
    /// rows, cut into zero-padded frames by Frames and sent through SendFrames.
    /// </summary>
    class SevcDDevice : MinicorDevice
    {
        const int ArchiveDays = 60, JournalFrames = 5, CommercialHour = 10;

        static List<byte> Frame(int command, IEnumerable<byte> data)
        {
            List<byte> frame = new List<byte> { 0x01, (byte)command };
            frame.AddRange(data);
            frame.Add(0x03);
            return WithCrc(frame);
        }

        static byte Swap(int b)
        {
            return (byte)((b & 0x0F) << 4 | (b >> 4 & 0x0F));
        }

        /// <summary>A date as the decimal number YYMMDD, or a time as HHMMSS.</summary>
        static int Decimal(int a, int b, int c)
        {
            return (a % 100) * 10000 + b * 100 + c;
        }

        /// <summary>One hourly row: volumes B and C, T (0.1 K), P (0.01), the date and the hour.</summary>
        static byte[] ArchiveRow(DateTime end)
        {
            int b = (int)RateVp, c = (int)RateVc, t = (int)Math.Round((T(end) + 273.15) * 10), p = (int)Math.Round(P(end) * 100);
            int date = Decimal(end.Year, end.Month, end.Day);
            return new byte[]
            {
                Swap(b), Swap(b >> 8), Swap(c), Swap(c >> 8), Swap(c >> 16),
                Swap(t), (byte)((t >> 8 & 0x0F) << 4 | (p & 0x0F)), (byte)((p >> 4 & 0x0F) << 4 | (p >> 8 & 0x0F)),
                (byte)((p >> 12 & 0x0F) << 4 | (date & 0x0F)), Swap(date >> 4), Swap(date >> 12), Swap(end.Hour * 4)
            };
        }

        /// <summary>One journal event: the date, the time and the code.</summary>
        static byte[] Event(DateTime at, int code)
        {
            int date = Decimal(at.Year, at.Month, at.Day), time = Decimal(at.Hour, at.Minute, at.Second);
            return new byte[] { Swap(date), Swap(date >> 8), (byte)((date >> 16 & 0x0F) << 4 | (time & 0x0F)), Swap(time >> 4), Swap(time >> 12), Swap(code) };
        }

        /// <summary>Rows cut into frames of the given number of rows; missing rows stay zero.</summary>
        static List<List<byte>> Frames(int command, List<byte[]> rows, int perFrame, int size, int count)
        {
            List<List<byte>> frames = new List<List<byte>>();
            for (int f = 0; f < count; f++)
            {
                List<byte> data = new List<byte>();
                for (int r = f * perFrame; r < (f + 1) * perFrame; r++)
                    data.AddRange(r < rows.Count ? rows[r] : new byte[size]);
                frames.Add(Frame(command, data));
            }
            return frames;
        }

        protected override bool Command()
        {
            List<byte> frame = new List<byte> { 0x01 };
            frame.AddRange(Read(4));
            if (!CrcIsRight(frame))
                return true;
            int command = frame[1];
            DateTime now = Now;

            switch (command)
            {
                case 0xB0:
                    return false;
                case 0x0D:
                    Send(Frame(command, new byte[10].Concat(Encoding.ASCII.GetBytes(Version.Replace(".", "").PadLeft(4, '0') + Serial.Substring(0, 7))).Concat(new byte[13])));
                    break;
                case 0x0F:
                    Send(Frame(command, BitConverter.GetBytes((short)now.Year).Concat(new byte[] { (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second })));
                    break;
                case 0x01:
                    Send(Frame(command, BitConverter.GetBytes((float)(T(now) + 273.15)).Concat(BitConverter.GetBytes((float)P(now))).Concat(new byte[8])
                        .Concat(BitConverter.GetBytes((float)RateVc))));
                    break;
                case 0x07:
                    Send(Frame(command, BitConverter.GetBytes((uint)Vc(now)).Concat(new byte[4]).Concat(BitConverter.GetBytes((uint)Vp(now))).Concat(new byte[4])
                        .Concat(BitConverter.GetBytes((uint)Vc(now))).Concat(new byte[4]).Concat(new byte[] { 0x00 })));
                    break;
                case 0x12:
                    Send(Frame(command, new byte[] { CommercialHour }.Concat(BitConverter.GetBytes((short)60))));
                    break;
                case 0x15:
                    List<byte[]> events = new List<byte[]>();
                    for (DateTime at = Hour(now).AddMinutes(30); at > now.AddDays(-10); at = at.AddHours(-1))
                        if (at < now && (at.Hour == 2 || at.Hour == 3))
                            events.Add(Event(at, at.Hour == 2 ? 2 : 32));
                    SendFrames(Frames(command, events, 40, 6, JournalFrames));
                    break;
                case 0x13:
                    List<byte[]> rows = new List<byte[]>();
                    for (DateTime end = Hour(now); end > now.AddDays(-ArchiveDays); end = end.AddHours(-1))
                        rows.Add(ArchiveRow(end));
                    SendFrames(Frames(command, rows, 20, 12, rows.Count / 20 + 1));
                    break;
            }
            return true;
        }
    }
}
