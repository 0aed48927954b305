/*
 * Stand-in mElcor2: text requests /?000R100000! (the settings line) and /?000R200000! (the settings
 * and the counters lines), each line tab-separated inside brackets with a CRC after them written
 * as four characters, one hex digit in the low half of each. Archive requests /?000 H|D 200000 with
 * a BCD date are answered with one frame of every record from that date up to the clock: header,
 * records, CRC (high, low), with 0D, 1B and 8D escaped, ended by a raw 0D. Mode "partial" cuts
 * every other archive reply off halfway, as a line that drops out would.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace StandInDevices
{
    class mElcor2Device : Device
    {
        const int CommercialHour = 10, HourRecord = 29, DayRecord = 59;
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        int archiveReplies;

        static string Line(string name, params string[] fields)
        {
            string body = "(" + string.Join("\t", fields) + ")";
            string crc = Crc16(body.Select(c => (byte)c)).ToString("x4");
            return name + body + new string(crc.Select(d => (char)(0x30 + Convert.ToInt32(d.ToString(), 16))).ToArray()) + "\r\n";
        }

        /// <summary>Fields: serial (after six id chars), version, kp, commercial hour, clock ddMMyyHHmmss.</summary>
        static string Settings(DateTime now)
        {
            return Line("se", "000000" + Serial, "1", "2", "14", "4", "5", "6", "0", "8", "9", CommercialHour.ToString(), "11", now.ToString("ddMMyyHHmmss", Invariant));
        }

        /// <summary>Fields: Vp (whole m3), Vc (8+4 digits), P (bar x 100, 4+2 digits), T (K, 3+2 digits).</summary>
        static string Counters(DateTime now)
        {
            return Line("oh", ((long)Vp(now)).ToString(Invariant), (Vc(now) * 10000).ToString("000000000000", Invariant), "2", "3", "4", "5", "6",
                (P(now) * 10000).ToString("000000", Invariant), ((T(now) + 273.15) * 100).ToString("00000", Invariant));
        }

        static byte Bcd(int value)
        {
            return (byte)(value / 10 * 16 + value % 10);
        }

        static int FromBcd(int b)
        {
            return b / 16 * 10 + b % 16;
        }

        public override void Run()
        {
            for (;;)
            {
                string request = ReadLine("\r\n").TrimStart('\xFF');
                DateTime now = Now;
                if (request.StartsWith("/?000R1", StringComparison.Ordinal))
                    Send(Settings(now));
                else if (request.StartsWith("/?000R2", StringComparison.Ordinal))
                    Send(Settings(now) + Counters(now));
                else if (request.StartsWith("/?000H2", StringComparison.Ordinal) || request.StartsWith("/?000D2", StringComparison.Ordinal))
                {
                    List<byte> frame = Archive(request[5] == 'H', new DateTime(2000 + FromBcd(request[12]), FromBcd(request[13]), FromBcd(request[14]), FromBcd(request[15]), 0, 0));
                    Send(Mode == "partial" && archiveReplies++ % 2 == 0 ? frame.Take(frame.Count / 2) : frame);
                }
            }
        }

        /// <summary>
        /// Records each hour (or each day at the commercial hour) from the date up to the clock:
        /// BCD date and hour, the hourly/daily flag, multiplier 1, running Vp and Vc, P (x 100000),
        /// T (K x 100) and the alarm bits.
        /// </summary>
        static List<byte> Archive(bool hourly, DateTime from)
        {
            List<byte> body = new List<byte> { 0xB5, 0x45 };
            DateTime date = hourly ? from : from.Date.AddHours(CommercialHour);
            if (date < from)
                date = date.AddDays(1);
            for (; date <= Now; date = hourly ? date.AddHours(1) : date.AddDays(1))
            {
                List<byte> record = new List<byte> { Bcd(date.Year - 2000), Bcd(date.Month), Bcd(date.Day), Bcd(date.Hour), (byte)(hourly ? 0 : 0x80), 0 };
                record.AddRange(BitConverter.GetBytes((int)Vp(date)));
                record.AddRange(BitConverter.GetBytes((int)Vc(date)));
                record.AddRange(new byte[8]);
                record.AddRange(BitConverter.GetBytes((int)Math.Round(P(date) * 100000)));
                record.AddRange(BitConverter.GetBytes((short)Math.Round((T(date) + 273.15) * 100)));
                record.Add((byte)(hourly && IsAlarmP(date) ? 1 : 0));
                record.AddRange(new byte[(hourly ? HourRecord : DayRecord) - record.Count]);
                body.AddRange(record);
            }
            ushort crc = Crc16(body);
            body.Add((byte)(crc >> 8));
            body.Add((byte)crc);

            List<byte> frame = new List<byte> { 0x73, 0x65, 0x30, 0x30 };
            foreach (byte b in body)
            {
                if (b == 0x0D) frame.AddRange(new byte[] { 0x1B, 0x0E });
                else if (b == 0x1B) frame.AddRange(new byte[] { 0x1B, 0x1B });
                else if (b == 0x8D) frame.AddRange(new byte[] { 0x1B, 0x0F });
                else frame.Add(b);
            }
            frame.Add(0x0D);
            return frame;
        }
    }
}
