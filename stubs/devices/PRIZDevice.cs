/*
 * Stand-in PRIZ: it is never asked anything. It streams its 118 frames of 261 bytes (type 0 with
 * the clock and current values, 8..100 the hourly ring, 104..127 the daily ring) one after another,
 * then pauses for a second, over and over. Frames go out 20 ms apart, the pace of a line: sent at
 * once they would fill the pty's input buffer, where the kernel can leave them stuck while the
 * driver waits for a whole frame. Each frame: type, 256 data bytes, the serial (big-endian)
 * and a CRC over type and data (low, high). The daily ring keeps less than a year, so that no
 * day and month in it stands for two dates. Mode "stop" sends part of one cycle, ending in half a
 * frame, and then nothing more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace StandInDevices
{
    class PRIZDevice : Device
    {
        const int SerialNumber = 26041, RingDays = 62, DayRingDays = 360, OddHalf = 760, HourSlots = 93 * 16, DaySlots = 24 * 16;

        public override void Run()
        {
            for (;;)
            {
                DateTime now = Now;
                List<byte[]> hours = HourRing(now), days = DayRing(now);
                List<List<byte>> frames = new List<List<byte>> { Frame(0, Current(now)) };
                for (int type = 8; type <= 100; type++)
                    frames.Add(Frame(type, hours.Skip((type - 8) * 16).Take(16).SelectMany(r => r)));
                for (int type = 104; type <= 127; type++)
                    frames.Add(Frame(type, days.Skip((type - 104) * 16).Take(16).SelectMany(r => r)));
                if (Mode == "stop")
                {
                    frames.Take(40).ToList().ForEach(Send);
                    Send(frames[40].Take(100));
                    for (;;)
                        ReadByte();
                }
                foreach (List<byte> frame in frames)
                {
                    Send(frame);
                    Thread.Sleep(20);
                }
                Thread.Sleep(1000);
            }
        }

        static List<byte> Frame(int type, IEnumerable<byte> data)
        {
            List<byte> frame = new List<byte> { (byte)type };
            frame.AddRange(data);
            frame.AddRange(new byte[257 - frame.Count]);
            ushort crc = Crc16(frame);
            frame.AddRange(new byte[] { SerialNumber >> 8, SerialNumber & 0xFF, (byte)crc, (byte)(crc >> 8) });
            return frame;
        }

        static byte[] BigEndian(int value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>A 16-bit mantissa and a 7-bit exponent of two: exponent byte, mantissa low, high.</summary>
        static byte[] ModFloat(double value)
        {
            int exponent = (int)Math.Floor(Math.Log(value, 2)) - 15;
            int mantissa = (int)Math.Round(value / Math.Pow(2, exponent));
            if (mantissa > 0xFFFF)
                mantissa = (int)Math.Round(value / Math.Pow(2, ++exponent));
            return new byte[] { (byte)(exponent & 0x7F), (byte)mantissa, (byte)(mantissa >> 8) };
        }

        /// <summary>Running Vc (ten-thousands, units), the clock, and T (K), P (/10), Qp, Qc at the end.</summary>
        static byte[] Current(DateTime now)
        {
            byte[] data = new byte[256];
            int vc = (int)Vc(now);
            BigEndian(vc / 10000).Concat(BigEndian(vc % 10000)).ToArray().CopyTo(data, 0);
            new byte[] { (byte)now.Minute, (byte)now.Hour, (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000) }.CopyTo(data, 8);
            ModFloat(T(now) + 273.15).Concat(ModFloat(P(now) / 10)).Concat(ModFloat(RateVp)).Concat(ModFloat(RateVc)).ToArray().CopyTo(data, 243);
            return data;
        }

        /// <summary>
        /// Hourly records (hour 1..24 of a day; hour 24 is the next day's 00:00) in a two-month
        /// ring: odd months fill the first 760 slots, even months the rest, each at (day - 1) * 24 +
        /// hour - 1; the month is kept as the pair's base, month - 1 or month - 2.
        /// </summary>
        static List<byte[]> HourRing(DateTime now)
        {
            byte[][] ring = Enumerable.Range(0, HourSlots).Select(i => new byte[16]).ToArray();
            for (DateTime date = Hour(now).AddDays(-RingDays); date <= now; date = date.AddHours(1))
            {
                DateTime day = date.AddHours(-1);
                int hour = date.Hour == 0 ? 24 : date.Hour, odd = day.Month % 2;
                int slot = (odd == 1 ? 0 : OddHalf) + (day.Day - 1) * 24 + hour - 1;
                if (slot >= (odd == 1 ? OddHalf : HourSlots))
                    continue;
                ring[slot] = new byte[] { (byte)((day.Month - 2 + odd) << 4 | hour), (byte)day.Day }
                    .Concat(BigEndian((int)Math.Round(P(date) * 100))).Concat(BigEndian((int)Math.Round(T(date) * 10)))
                    .Concat(BigEndian((int)RateVc)).Concat(BigEndian((int)RateVp))
                    .Concat(new byte[] { (byte)(IsAlarmP(date) ? 2 : 0), 0, 0, 0, 0, 0 }).ToArray();
            }
            return ring.ToList();
        }

        /// <summary>Daily records of each gas day (ending at 10:00 next day) that has ended: day, month, P, T, Vc, Vp.</summary>
        static List<byte[]> DayRing(DateTime now)
        {
            List<byte[]> ring = new List<byte[]>();
            for (DateTime day = now.Date.AddDays(-DayRingDays); day.AddDays(1).AddHours(10) <= now; day = day.AddDays(1))
            {
                DateTime end = day.AddDays(1).AddHours(10);
                ring.Add(new byte[] { (byte)day.Day, (byte)day.Month }.Concat(BigEndian((int)Math.Round(P(end) * 100))).Concat(BigEndian((int)Math.Round(T(end) * 10)))
                    .Concat(new byte[] { (byte)(RateVc * 24 / 10000) }).Concat(BigEndian((int)(RateVc * 24 % 10000))).Concat(BigEndian((int)(RateVp * 24)))
                    .Concat(new byte[5]).ToArray());
            }
            ring.AddRange(Enumerable.Range(0, DaySlots - ring.Count).Select(i => new byte[16]));
            return ring;
        }
    }
}
