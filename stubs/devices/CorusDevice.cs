/*
 * Stand-in Corus: requests and replies are framed 01 N data 03 crc (low, high); archives come in
 * numbered frames, the last one marked with 0x80, each next one sent on ACK. Mode "stall" sends
 * only the first frame of an archive; mode "nocurrent" leaves current data unanswered; mode
 * "blank" leaves the first hourly record blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace StandInDevices
{
    /// <summary>
    /// Answers each request frame with values computed from the clock and the fixed hourly rates,
    /// where a real Corus reports gas it has actually metered. A frame whose CRC does not match
    /// gets no reply, and the session goes on. Command 0x42 ends the session, and a 0xBF request
    /// with an unlisted code gets no reply. The clock, identity, current values and archives are
    /// built afresh for each request, the archive for just the period packed into that request, so
    /// no record is kept between requests.
    /// </summary>
    class CorusDevice : MinicorDevice
    {
        const int HourRecord = 52, DayRecord = 57, FrameData = 200;

        static List<byte> Frame(IEnumerable<byte> data)
        {
            List<byte> frame = new List<byte> { 0x01, 0 };
            frame.AddRange(data);
            frame[1] = (byte)(frame.Count - 2);
            frame.Add(0x03);
            return WithCrc(frame);
        }

        /// <summary>The packed date: year-2000, month, day, hour, minute, second in 6,4,5,5,6,6 bits.</summary>
        static byte[] PackDate(DateTime d)
        {
            return BitConverter.GetBytes((uint)((d.Year - 2000) << 26 | d.Month << 22 | d.Day << 17 | d.Hour << 12 | d.Minute << 6 | d.Second));
        }

        static DateTime UnpackDate(byte[] b, int at)
        {
            uint v = BitConverter.ToUInt32(b, at);
            return new DateTime((int)(v >> 26) + 2000, (int)(v >> 22 & 0xF), (int)(v >> 17 & 0x1F), (int)(v >> 12 & 0x1F), (int)(v >> 6 & 0x3F), (int)(v & 0x3F));
        }

        /// <summary>Pressure as a 16-bit value in thousandths (the top bit clear).</summary>
        static byte[] Pressure(DateTime time)
        {
            return BitConverter.GetBytes((ushort)Math.Round(P(time) * 1000));
        }

        static byte[] Bytes(ulong value, int count)
        {
            return BitConverter.GetBytes(value).Take(count).ToArray();
        }

        static byte[] Volume(double value)
        {
            int whole = (int)Math.Floor(value);
            return BitConverter.GetBytes(whole).Concat(BitConverter.GetBytes((int)Math.Round((value - whole) * 100000000))).ToArray();
        }

        protected override bool Command()
        {
            int command = ReadByte(), length = ReadByte();
            List<byte> frame = new List<byte> { 0x01, (byte)command, (byte)length };
            frame.AddRange(Read(length + 3));
            if (!CrcIsRight(frame))
                return true;
            byte[] data = frame.Skip(3).Take(length).ToArray();
            DateTime now = Now;

            if (command == 0x42)
                return false;
            if (command == 0xBF && data[0] == 0x6A)
                Send(Frame(PackDate(now)));
            else if (command == 0xBF && data[0] == 0x50)
                Send(Frame(Encoding.ASCII.GetBytes(Serial.PadRight(20, '\0') + Version.PadRight(8, '\0'))));
            else if (command == 0xBF && data[0] == 0x01 && Mode != "nocurrent")
                Send(Frame(BitConverter.GetBytes(1f).Concat(Volume(Vp(now))).Concat(Volume(Vc(now)))
                    .Concat(BitConverter.GetBytes((float)RateVp)).Concat(BitConverter.GetBytes((float)RateVc))
                    .Concat(BitConverter.GetBytes((float)T(now))).Concat(BitConverter.GetBytes((float)P(now)))));
            else if (command == 0xBE)
                SendFrames(Archive(data[0] == 0x11, UnpackDate(data, 9), UnpackDate(data, 5)).Take(Mode == "stall" ? 1 : int.MaxValue).ToList());
            return true;
        }

        /// <summary>
        /// Records at each hour (hourly) or each day at 10:00 (daily) from DateFrom up to DateTo
        /// and the clock, cut into frames: 01 N block(2) [size(3) in the first] data 03 crc.
        /// </summary>
        List<List<byte>> Archive(bool hourly, DateTime from, DateTime to)
        {
            List<byte> records = new List<byte>();
            DateTime date = hourly ? Hour(from) : from.Date.AddHours(10);
            if (date < from)
                date = date.AddHours(hourly ? 1 : 24);
            for (; date <= to && date <= Now; date = date.AddHours(hourly ? 1 : 24))
            {
                double hours = hourly ? 1 : 24;
                byte status = (byte)(hourly && IsAlarmP(date) ? 1 : 0);
                List<byte> record = new List<byte>();
                if (Mode == "blank" && hourly && records.Count == 0)
                {
                    records.AddRange(new byte[HourRecord]);
                    continue;
                }
                if (hourly)
                {
                    record.AddRange(new byte[] { 0, status });
                    record.AddRange(PackDate(date));
                    record.AddRange(Bytes((ulong)(RateVp * hours), 2));
                    record.AddRange(Bytes((ulong)(RateVc * hours * 1000), 4));
                    record.AddRange(new byte[10]);
                }
                else
                {
                    record.AddRange(new byte[] { 0, 0, status });
                    record.AddRange(PackDate(date));
                    record.AddRange(Bytes((ulong)(RateVp * hours), 3));
                    record.AddRange(Bytes((ulong)(RateVc * hours * 1000), 5));
                    record.AddRange(new byte[12]);
                }
                record.AddRange(BitConverter.GetBytes((short)Math.Round(T(date) * 100)));
                record.AddRange(new byte[4]);
                record.AddRange(Pressure(date));
                record.AddRange(new byte[(hourly ? HourRecord : DayRecord) - record.Count]);
                records.AddRange(record);
            }

            List<List<byte>> frames = new List<List<byte>>();
            int block = 0;
            do
            {
                int count = Math.Min(FrameData, records.Count - block * FrameData);
                bool last = (block + 1) * FrameData >= records.Count;
                List<byte> data = new List<byte> { (byte)block, (byte)((block >> 8) | (last ? 0x80 : 0)) };
                if (block == 0)
                    data.AddRange(new byte[] { 0 }.Concat(BitConverter.GetBytes((ushort)Math.Min(records.Count, ushort.MaxValue))));
                data.AddRange(records.Skip(block * FrameData).Take(count));
                frames.Add(Frame(data));
                block++;
            }
            while (block * FrameData < records.Count);
            return frames;
        }
    }
}
