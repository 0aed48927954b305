/*
 * Reads a PRIZ corrector's memory by listening on a serial port for fixed 261-byte frames,
 * checking each one with a CRC, and decoding them into current readings, hourly records and daily
 * records. All the work happens in the static GetAllCorrectorData. It rebuilds the frame table
 * with IndexingFrames and collects frames through SetBytesInDictionary until IsDictionaryFull
 * holds. It then passes each frame, by its type byte, to DecodeCurrentDataBlock, DecodeChasBlock
 * or DecodeSutBlock. The type 0 frame sets the device clock, which the hour and day decoders use
 * to pick the year. All state is static, so every PRIZ instance shares one port, one frame table
 * and one status string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.IO.Ports;

namespace Velvarex
{
    /// <summary>
    /// The ICorrector instance methods return empty or default values; archive data comes only from
    /// the static GetAllCorrectorData.
    /// </summary>
    public class PRIZ : ICorrector
    {
        /// <summary>
        /// Static, so each constructor call replaces the port used by every instance and by
        /// GetAllCorrectorData.
        /// </summary>
        static SerialPort Port;

        public PRIZ(SerialPort SerialPort)
        {
            Port = SerialPort;
        }

        /// <summary>
        /// Progress text read through GetCorrectorStatus; IsDictionaryFull rewrites it on every
        /// check, so it follows reception while frames arrive.
        /// </summary>
        static string CorrectorStatus = "Приз. Ожидание";
        /// <summary>
        /// Maps each frame type (byte 0) to the last CRC-valid 261-byte frame of that type; a null
        /// value means the type has not arrived yet.
        /// </summary>
        static Dictionary<Int32, List<Byte>> Frames = new Dictionary<Int32, List<Byte>>();
        /// <summary>
        /// Device clock taken from the type 0 frame; the hour and day decoders take the year from
        /// it.
        /// </summary>
        static DateTime CorrectorDatePrivate = new DateTime(2000, 1, 1, 0, 0, 0);
        /// <summary>
        /// Caps the number of accepted frames per read, replacements included, so the loop ends
        /// even if the same types keep repeating.
        /// </summary>
        static Int32 FramesCount = 800;

        static List<MainData> ChasList = new List<MainData>();
        static List<MainData> SutList = new List<MainData>();

        /// <summary>
        /// Returns true without touching the port; GetAllCorrectorData opens and closes the port
        /// itself.
        /// </summary>
        public bool OpenSession()
        {
            return true;
        }

        public bool CloseSession()
        {
            try
            {
                Port.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public String GetCorrectorStatus()
        {
            return CorrectorStatus;
        }

        public DateTime GetCorrectorTime()
        {
            // Returns a fixed date, not the clock decoded by GetAllCorrectorData, which is only
            // handed out through that method's ref argument.
            return new DateTime(2000, 1, 1, 0, 0, 0);
        }

        public CorrectorProperties GetGeneralCurrentData()
        {
            return new CorrectorProperties();
        }

        public CorrectorChangableData GetChangableCurrentData()
        {
            return new CorrectorChangableData();
        }

        public List<MainData> GetSutData(DateTime FirstDate, DateTime LastDate)
        {
            return new List<MainData>();
        }

        public List<MainData> GetChasData(DateTime FirstDate, DateTime LastDate)
        {
            return new List<MainData>();
        }

        /// <summary>
        /// Results go out through the ref arguments. Returns true only if every frame type arrived
        /// and the current-data frame decoded; on false the two archive lists are left unassigned.
        /// </summary>
        public static bool GetAllCorrectorData(ref DateTime CorrectorDate, ref CorrectorChangableData CorrectorCD, ref CorrectorProperties CorrectorProp, ref List<MainData> ChasData, ref List<MainData> SutData)
        {
            CorrectorStatus = "Приз. Ожидание";
            ChasList.Clear();
            SutList.Clear();

            FramesCount = 800;

            CorrectorCD = new CorrectorChangableData();
            CorrectorProp = new CorrectorProperties();

            // The large buffer lets a whole burst of frames queue up while the loop sleeps between
            // polls.
            Port.ReadBufferSize = 100000;
            Port.ReadTimeout = 500;

            // Resets every expected frame type to null, so frames from an earlier call never count
            // toward this one.
            IndexingFrames();

            try
            {
                Port.Open();
                Port.DiscardInBuffer();

                Byte[] RecBuf = new Byte[261];

                {
                    // Counts consecutive polls that found no new bytes, plus failed reads.
                    Int32 RetryCount = 0;

                    // Nothing is written to the port; the code only listens. Reading characters
                    // until ReadChar times out after 500 ms of silence drops any transmission
                    // already in progress, so the 261-byte reads below start after a quiet gap.
                    try
                    {
                        while (true)
                            Port.ReadChar();
                    }
                    catch
                    {
                        // Longer timeout for the frame reads, which only start once 261 bytes are
                        // buffered.
                        Port.ReadTimeout = 1500;

                        // Stops after ten retries in a row (about two seconds of silence at 200 ms
                        // per idle poll), once every frame type is held, or when FramesCount runs
                        // out.
                        while ((RetryCount < 10) && (!IsDictionaryFull()) & (FramesCount > 0))
                        {
                            try
                            {
                                if (Port.BytesToRead >= 261)
                                {
                                    Port.Read(RecBuf, 0, 261);
                                    SetBytesInDictionary(RecBuf.ToList());
                                }
                                else
                                {
                                    // Compares the buffered byte count before and after a 200 ms
                                    // pause; growth means a frame is still arriving, which resets
                                    // the retry count.
                                    Int32 BytesWaiting = Port.BytesToRead;
                                    Thread.Sleep(200);
                                    if (Port.BytesToRead == BytesWaiting)
                                        RetryCount++;
                                    else
                                        RetryCount = 0;
                                }
                            }
                            catch
                            {
                                RetryCount++;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Reached when opening or flushing the port throws; the pause keeps this status
                // visible before later steps overwrite it.
                CorrectorStatus = "Приз. Ошибка ком-порта.";
                Thread.Sleep(3000);
            }
            finally
            {
                Port.Close();
            }

            // A single missing frame type aborts the whole read; each status text stays visible
            // for a pause before it reverts.
            if (!IsDictionaryFull())
            {
                CorrectorStatus = "Приз. Не все данные получены.";
                Thread.Sleep(2000);
                CorrectorStatus = "Приз. Ожидание.";
                return false;
            }

            Int32 FrameType;
            List<MainData> TempData;
            // The type 0 frame must be decoded first, because it sets CorrectorDatePrivate for the
            // hour and day decoders; IndexingFrames adds key 0 first. Decoding strips bytes from
            // each stored frame, so a frame table can only be decoded once.
            foreach (List<Byte> Frame in Frames.Values)
            {
                FrameType = Frame[0];

                if (FrameType == 0)
                {
                    if (!DecodeCurrentDataBlock(Frame, ref CorrectorCD, ref CorrectorProp, ref CorrectorDatePrivate))
                        return false;
                }
                else if ((FrameType >= 8) & (FrameType <= 100))
                {
                    // Types 8 to 100 are 93 hourly frames of 16 records each, up to 1488 hours.
                    TempData = DecodeChasBlock(Frame);
                    if (TempData != null)
                        ChasList.AddRange(TempData);
                }
                else if ((FrameType >= 104) & (FrameType <= 127))
                {
                    // Types 104 to 127 are 24 daily frames, up to 384 days.
                    TempData = DecodeSutBlock(Frame);
                    if (TempData != null)
                        SutList.AddRange(TempData);
                }
            }

            CorrectorDate = CorrectorDatePrivate;
            SutData = SutList;
            ChasData = ChasList;

            CorrectorStatus = "Приз. Ожидание.";

            return true;
        }

        /// <summary>
        /// Drops frames that are null, are not 261 bytes, fail the CRC, or carry a type
        /// IndexingFrames did not set up. An accepted frame overwrites any earlier copy of its type
        /// and always uses up one of FramesCount.
        /// </summary>
        static void SetBytesInDictionary(List<Byte> Bytes)
        {
            if (Bytes == null)
                return;
            if (Bytes.Count != 261)
                return;

            if (!IsCrcOk(Bytes))
                return;

            Int32 Type = Convert.ToInt32(Bytes[0]);


            if (Frames.Keys.Contains(Type))
            {
                Frames[Type] = Bytes;
                FramesCount--;
            }
        }

        static Boolean IsDictionaryFull()
        {
            // Besides answering, it refreshes the status with how many of the 118 expected types
            // are held.
            Int32 Count = (from k in Frames.Values where k != null select k).ToList().Count;
            CorrectorStatus = "Приз. Получено " + Count.ToString() + " из " + Frames.Count.ToString();
            foreach (Int32 i in Frames.Keys)
                if (Frames[i] == null)
                    return false;

            return true;
        }

        /// <summary>
        /// Runs the first 257 bytes (the type byte and 256 payload bytes) through a bitwise CRC
        /// kept in two 8-bit halves, crcval high and crc0 low. The result is compared with the
        /// little-endian value in bytes 259 (low) and 260 (high); bytes 257 and 258 are outside the
        /// check.
        /// </summary>
        static Boolean IsCrcOk(List<Byte> Frame)
        {
            UInt16 crcval = 0;
            UInt16 crc0 = 0;
            UInt16 bit = 0;
            UInt16 crc = 0;
            Int32 x;

            foreach (Byte val in Frame.GetRange(0, (261 - 4)))
            {
                // Each byte is XORed into the high half, then the 16-bit register is shifted left
                // eight times.
                crcval ^= val;
                for (x = 0; x < 8; x++)
                {
                    bit = 0;
                    // The bit carried out of the low half moves into bit 0 of the high half.
                    crc0 <<= 1;
                    if (crc0 > 255)
                    {
                        bit = 1;
                        crc0 -= 256;
                    }
                    crcval <<= 1;
                    crcval += bit;
                    if (crcval > 255)
                    {
                        bit = 1;
                        crcval -= 256;
                    }
                    else
                        bit = 0;
                    // When a bit falls out of the high half, the register is XORed with 0x8005: 5
                    // into the low half and 0x80 into the high half.
                    if (bit != 0)
                    {
                        crc0 ^= 5;
                        crcval ^= (1 << 7);
                    }
                }
            }

            crc = (UInt16)((crcval << 8) + crc0);

            Int32 CrcSendedToUs = Frame[260] * 256 + Frame[259];

            if (crc == CrcSendedToUs)
                return true;

            return false;
        }

        /// <summary>
        /// Decodes one hourly frame into up to 16 records. Removing the four trailing bytes and the
        /// type byte leaves 256 payload bytes, read as 16 records of 16 bytes; the frame list is
        /// shortened in place.
        /// </summary>
        static List<MainData> DecodeChasBlock(List<Byte> OneFrame)
        {
            if (OneFrame == null)
                return null;
            if (OneFrame.Count < 261)
                return null;
            Int32 Type = Convert.ToInt32(OneFrame[0]);
            if ((Type < 8) | (Type > 100))
                return null;

            OneFrame.RemoveRange(257, 4);
            OneFrame.RemoveAt(0);

            List<MainData> ListDM = new List<MainData>();

            Int32 i;

            for (i = 0; i < 16; i++)
            {
                // Any record whose fields make an invalid date, such as month 13 or day 0, throws
                // and is skipped by the empty catch.
                try
                {
                    // Bytes are removed before the record is decoded, so a skipped record does not
                    // shift the records after it.
                    List<Byte> OneChas = OneFrame.GetRange(0, 16);
                    OneFrame.RemoveRange(0, 16);

                    MainData DM = new MainData();

                    // Byte 0 holds the hour in its low five bits and a month value in its top
                    // three bits.
                    Int32 Kmoment = Convert.ToInt32(OneChas[0] & 0x1F);

                    OneChas[0] = (Byte)(OneChas[0] & 0xE0);
                    // The masked top bits divided by 16 give an even number, and the frame type
                    // adds one or two. For example, byte 0x47 gives hour 7 and the value 4, so
                    // month 5 in types up to 54 and month 6 in types 56 and up; type 55 adds one
                    // for its first eight records and two for the rest.
                    Int32 Month = Convert.ToInt32(OneChas[0]) / 16;
                    if (Type <= 54)
                    {
                        Month++;
                    }
                    else if (Type == 55)
                    {
                        if (i < 8)
                            Month++;
                        else
                            Month += 2;
                    }
                    else if (Type >= 56)
                    {
                        Month += 2;
                    }

                    Int32 Data = Convert.ToInt32(OneChas[1]);
                    Int32 Year = CorrectorDatePrivate.Year;

                    // Hour 24 is built as 23:00 plus one hour, which gives midnight of the next
                    // day.
                    if (Kmoment == 24)
                        DM.Date = new DateTime(Year, Month, Data, Kmoment - 1, 0, 0).AddHours(1);
                    else
                        DM.Date = new DateTime(Year, Month, Data, Kmoment, 0, 0);
                    // Records dated after the device clock belong to the previous year: with the
                    // clock at 2 January 2021, a record for 31 December becomes 31 December 2020.
                    if (DM.Date > CorrectorDatePrivate)
                        DM.Date = DM.Date.AddYears(-1);

                    // Pressure is bytes 2-3 big-endian divided by 100. Temperature is bytes 4-5
                    // read as signed, so 0xFF38 gives -20.0. The volumes are bytes 6-7 and 8-9.
                    DM.P = ((Convert.ToInt32(OneChas[2]) * 256 + Convert.ToInt32(OneChas[3])) / 100.0);
                    DM.T = (((Int16)(OneChas[4] * 256 + OneChas[5])) / 10.0);
                    DM.Vc = Convert.ToInt32(OneChas[6]) * 256 + Convert.ToInt32(OneChas[7]);
                    DM.Vp = Convert.ToInt32(OneChas[8]) * 256 + Convert.ToInt32(OneChas[9]);

                    // Status bits in bytes 10 and 11 are folded onto Avariya bits 0, 2 and 3;
                    // several device bits share one Avariya bit.
                    if ((OneChas[10] & 0x01) != 0)
                        DM.Avariya |= 1 << 2;
                    if ((OneChas[10] & 0x02) != 0)
                        DM.Avariya |= 1 << 3;
                    if ((OneChas[10] & 0x04) != 0)
                        DM.Avariya |= 1 << 0;
                    if ((OneChas[10] & 0x18) != 0)
                        DM.Avariya |= 1 << 0;
                    if ((OneChas[10] & 0x80) != 0)
                        DM.Avariya |= 1 << 2;

                    if ((OneChas[11] & 0x03) != 0)
                        DM.Avariya |= 1 << 2;
                    if ((OneChas[11] & 0x0C) != 0)
                        DM.Avariya |= 1 << 3;

                    DM.Available = 1;

                    ListDM.Add(DM);
                }
                catch
                {
                }
            }

            return ListDM;
        }

        /// <summary>
        /// Decodes one daily frame into up to 16 records, stripping and shortening the frame as
        /// DecodeChasBlock does; the day is byte 0 and the month is byte 1.
        /// </summary>
        static List<MainData> DecodeSutBlock(List<Byte> OneFrame)
        {
            if (OneFrame == null)
                return null;
            if (OneFrame.Count < 261)
                return null;
            Int32 Type = Convert.ToInt32(OneFrame[0]);
            if ((Type < 104) | (Type > 127))
                return null;

            OneFrame.RemoveRange(257, 4);
            OneFrame.RemoveAt(0);

            List<MainData> ListDM = new List<MainData>();

            Int32 i;

            for (i = 0; i < 16; i++)
            {
                try
                {
                    List<Byte> OneChas = OneFrame.GetRange(0, 16);
                    OneFrame.RemoveRange(0, 16);

                    MainData DM = new MainData();

                    Int32 Data = Convert.ToInt32(OneChas[0]);
                    Int32 Month = Convert.ToInt32(OneChas[1]);
                    Int32 Year = CorrectorDatePrivate.Year;
                    // The year comes from the clock, goes back one if the month is later than the
                    // clock's month, and goes back one more if the day does not exist in that
                    // month of that year, such as 29 February.
                    if (Month > CorrectorDatePrivate.Month)
                        Year--;
                    if (Data > DateTime.DaysInMonth(Year, Month))
                        Year--;

                    // Each record is stamped 10:00 on the following day. With the clock at 5 March
                    // 2021, day 4 gives 5 March 2021 10:00, while day 5 would end after the
                    // clock's date and moves to 6 March 2020 10:00.
                    DateTime DT = new DateTime(Year, Month, Data, 10, 0, 0);
                    if (DT.AddDays(1).Date > CorrectorDatePrivate.Date)
                        DT = DT.AddYears(-1);
                    DM.Date = DT.AddDays(1);

                    DM.P = ((OneChas[2] * 256 + OneChas[3]) / 100.0);
                    DM.T = (((Int16)(OneChas[4] * 256 + OneChas[5])) / 10.0);
                    // Byte 6 counts ten-thousands added to bytes 7-8, so 02 01 00 gives 20256.
                    DM.Vc = (OneChas[6] * 10000) + (OneChas[7] * 256 + OneChas[8]);
                    DM.Vp = OneChas[9] * 256 + OneChas[10];
                    // Any nonzero byte among bytes 11 to 13 sets the matching Avariya bit.
                    if (OneChas[11] != 0)
                        DM.Avariya |= 1 << 0;
                    if (OneChas[12] != 0)
                        DM.Avariya |= 1 << 2;
                    if (OneChas[13] != 0)
                        DM.Avariya |= 1 << 2;

                    DM.Available = 1;

                    ListDM.Add(DM);
                }
                catch
                {
                }
            }

            return ListDM;
        }

        /// <summary>
        /// Reads the type 0 frame. The serial number is bytes 257-258, outside the CRC range. The
        /// clock is bytes 9 to 13 as minute, hour, day, month and year since 2000, written to the
        /// caller's CurrentDate. An impossible clock makes it return false, which aborts
        /// GetAllCorrectorData.
        /// </summary>
        static Boolean DecodeCurrentDataBlock(List<Byte> OneFrame, ref CorrectorChangableData CCD, ref CorrectorProperties CP, ref DateTime CurrentDate)
        {
            if (OneFrame == null)
                return false;
            if (OneFrame.Count < 261)
                return false;
            if (OneFrame[0] != 0)
                return false;

            try
            {
                CP.SoftVersion = "1.0";
                CP.SerialNumber = (OneFrame[257] * 256 + OneFrame[258]).ToString();

                Int32 Minute = OneFrame[9];
                Int32 Hour = OneFrame[10];
                Int32 Day = OneFrame[11];
                Int32 Month = OneFrame[12];
                Int32 Year = OneFrame[13] + 2000;
                CurrentDate = new DateTime(Year, Month, Day, Hour, Minute, 0);

                // Bytes 1-2 count ten-thousands and bytes 3-4 hold the remainder: 00 05 12 34
                // gives 5 × 10000 + 4660 = 54660.
                CCD.Vc_narast = ((OneFrame[1] * 256 + OneFrame[2]) * 10000) + OneFrame[3] * 256 + OneFrame[4];
                CCD.Vp_narast = 0;
                // Each value is a three-byte float from the tail of the payload; temperature is
                // converted from kelvin and pressure is scaled by ten.
                CCD.T = GetModFloat321(OneFrame.GetRange(244, 3)) - 273.15;
                CCD.P = GetModFloat321(OneFrame.GetRange(247, 3)) * 10;
                CCD.Qp = GetModFloat321(OneFrame.GetRange(250, 3));
                CCD.Qc = GetModFloat321(OneFrame.GetRange(253, 3));
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decodes a three-byte float. The last two bytes form the mantissa, with the last byte as
        /// the high byte. The first byte holds the mantissa sign (bit 7), the exponent sign (bit 6)
        /// and a six-bit exponent. Reverse reorders the list passed in, which the callers build
        /// with GetRange.
        /// </summary>
        static Double GetModFloat321(List<Byte> Bytes)
        {
            Bytes.Reverse();

            Int32 M = Bytes[0] * 256 + Bytes[1];
            Int32 Sm = 1, Se = 1;
            if ((Bytes[2] & 0x80) != 0)
                Sm = -1;
            if ((Bytes[2] & 0x40) != 0)
                Se = -1;
            // A negative exponent is stored as six-bit two's complement. For 0x7E, E is 62, the OR
            // gives -2 and the negation gives 2, so the result is M × 2^-2; with mantissa bytes 90
            // 01 that is 400 / 4 = 100.
            Int32 E = Bytes[2] % 0x40;
            if (Se == -1)
                E = -1 * (unchecked((Int32)((UInt32)(E) | 0xFFFFFFC0)));

            return (Sm * M * Math.Pow(2, (E * Se)));
        }

        /// <summary>
        /// Sets up the 118 expected frame types (0, 8 to 100 and 104 to 127), all empty;
        /// SetBytesInDictionary therefore ignores frames of types 1 to 7 and 101 to 103.
        /// </summary>
        static void IndexingFrames()
        {
            Frames.Clear();
            for (Int32 i = 0; i < 128; i++)
            {
                if (i == 0)
                    Frames.Add(i, null);
                else if ((i >= 8) & (i <= 100))
                    Frames.Add(i, null);
                else if ((i >= 104) & (i <= 127))
                    Frames.Add(i, null);
            }
        }
    }
}
