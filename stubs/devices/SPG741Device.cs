/*
 * Stand-in SPG741: requests 10 FF c0..c4 CS 16, replies 10 FF cmd data CS 16, CS being the
 * inverted sum of all bytes after the first. Numbers are 4-byte floats with the exponent moved into
 * the last byte. Archives are read one record a request; a record that does not exist yet is
 * answered with error code 3 (no data). Pressure is in kPa, or in kgf/m2 in mode "kgf".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace StandInDevices
{
    class SPG741Device : Device
    {
        readonly int PressureUnit = Mode == "kgf" ? 3 : 0;
        /// <summary>Pressure units in a bar: kPa, or kgf/m2.</summary>
        double PerBar { get { return PressureUnit == 3 ? 1 / 0.0000980665 : 100; } }

        static List<byte> Reply(int command, IEnumerable<byte> data)
        {
            List<byte> reply = new List<byte> { 0x10, 0xFF, (byte)command };
            reply.AddRange(data);
            reply.Add(Sum(reply));
            reply.Add(0x16);
            return reply;
        }

        static byte Sum(IEnumerable<byte> bytes)
        {
            return (byte)~bytes.Skip(1).Aggregate(0, (sum, b) => sum + b);
        }

        /// <summary>An IEEE single with sign and exponent rearranged: exponent in byte 3, sign in the top of byte 2.</summary>
        static byte[] F4(double value)
        {
            byte[] f = BitConverter.GetBytes((float)value);
            return new byte[] { f[0], f[1], (byte)((f[3] & 0x80) | (f[2] & 0x7F)), (byte)((f[3] << 1) | (f[2] >> 7)) };
        }

        static byte[] Screen(int at, byte[] value)
        {
            byte[] data = new byte[64];
            value.CopyTo(data, at);
            return data;
        }

        public override void Run()
        {
            for (;;)
            {
                if (ReadByte() != 0x10 || ReadByte() != 0xFF)
                    continue;
                List<byte> request = new List<byte> { 0x10, 0xFF };
                request.AddRange(Read(7));
                if (request[8] != 0x16 || request[7] != Sum(request.Take(7)))
                    continue;
                Send(Answer(request[2], request[3], request[4], request[5], request[6]));
            }
        }

        List<byte> Answer(int command, int a, int b, int c, int d)
        {
            DateTime now = Now;
            switch (command << 8 | a)
            {
                case 0x3F00: return Reply(command, new byte[] { 0x47, 0x29, 0 });
                case 0x52F3: return Reply(command, new byte[] { (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second });
                case 0x4508: return Reply(command, Screen(52, Encoding.ASCII.GetBytes(Serial)));
                case 0x4515: return Reply(command, Screen(44, new byte[] { (byte)PressureUnit }));
                case 0x5228: return Reply(command, F4(P(now) * PerBar).Concat(new byte[4]).Concat(F4(T(now))).Concat(F4(RateVp)).Concat(F4(RateVc)));
                case 0x4584: return Reply(command, Screen(0, BitConverter.GetBytes((uint)Vp(now))));
                case 0x52C0: return Reply(command, F4(Vp(now) - Math.Floor(Vp(now))));
                case 0x4500: return Reply(command, Screen(0, BitConverter.GetBytes((uint)Vc(now))));
                case 0x52BC: return Reply(command, F4(Vc(now) - Math.Floor(Vc(now))));
            }
            if (command == 0x48 || command == 0x59)
            {
                bool hourly = command == 0x48;
                DateTime start = new DateTime(1900 + a, b, c, hourly ? d : 0, 0, 0);
                DateTime end = hourly ? start : start.AddDays(1).AddHours(10);
                if (end <= now)
                {
                    double hours = hourly ? 1 : 24;
                    byte[] alarms = { 0, (byte)(hourly && IsAlarmP(end) ? 2 : 0), 0, 0 };
                    return Reply(command, new byte[4].Concat(alarms).Concat(F4(P(end) * PerBar)).Concat(F4(T(end))).Concat(F4(RateVp * hours)).Concat(F4(RateVc * hours)).Concat(new byte[40]));
                }
            }
            return Reply(0x21, new byte[] { 3 });
        }
    }
}
