/*
 * Reads clock, identity, live readings and hour- or day-stepped archives from a device on a serial
 * port. It uses text commands answered by tab-separated lines and binary archive frames, and both
 * kinds of reply are checked with the same 16-bit checksum routine, GetCRC. OpenSession must run
 * first to open the port. Three static fields are shared by every instance: Status holds the last
 * progress text, CommercialHour is set by GetCorrectorTime and filters UpdateSutData, and kp is
 * set by GetChangableCurrentData and sent in every archive request, so those two reads belong
 * before GetSutData and GetChasData or the defaults 10 and 0 apply. Archive reads pass through
 * GetOneMainDataFrame, ReplaceSymbols, CheckCRCInArhives and DecodeOneArhivFrame, and
 * UpdateSutData or UpdateChasData then turns the collected records into per-period differences.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

namespace Velvarex
{
    /// <summary>
    /// Works over one SerialPort handed in by the caller; the class opens and closes it but never
    /// creates or disposes it.
    /// </summary>
    public class mElcor2 : ICorrector
    {
        SerialPort Port;
        /// <summary>
        /// Returns the static Status text, so it reflects the last step taken by any instance, not
        /// only this one.
        /// </summary>
        public string GetCorrectorStatus()
        {
            return Status;
        }
        /// <summary>
        /// Keeps the port without touching its settings; DTR, RTS, parity, data bits and timeouts
        /// are changed later by the methods that need them.
        /// </summary>
        public mElcor2(System.IO.Ports.SerialPort SerialPort)
        {
            this.Port = SerialPort;
        } 
        /// <summary>
        /// Raises DTR and RTS and sets a 5-second read timeout before opening, so every later
        /// ReadLine in the text commands waits at most 5 s. Returns false if Open throws, for
        /// instance when the port is already open, and Status then still shows the opening message.
        /// </summary>
        public bool OpenSession()
        {
            Status = "mElcor2. Открытие сессии.";
            Port.DtrEnable = true;
            Port.RtsEnable = true;
            Port.ReadTimeout = 5000;
            try
            {
                Port.Open();
                Status = "mElcor2. Сессия открыта.";
            }
            catch
            {
                return false;
            }
            return true;            
        }
        /// <summary>
        /// Returns false if Close throws, leaving Status at the closing message; on success Status
        /// goes back to the idle text.
        /// </summary>
        public bool CloseSession()
        {
            try
            {
                Status = "mElcor2. Закрытие сессии.";
                Port.Close();
            }
            catch
            {
                return false;
            }
            Status = "mElcor2. Ожидание.";
            return true;
        }
        /// <summary>
        /// Makes up to three attempts, each sending 18 bytes of 0xFF, then the command text and CR
        /// LF. A read timeout leaves replyline empty, which fails the check below and leads to the
        /// next attempt.
        /// </summary>
        public System.DateTime GetCorrectorTime()
        {
            Status = "mElcor2. Чтение системного времени.";
            for (int num_try = 0; num_try < 3; num_try++)
            {
                byte[] m_WakeUp = { 255 };
                for (int i = 0; i < 18; i++)
                    Port.Write(m_WakeUp, 0, 1);
                //--send command
                Port.Write("/?000R100000!");
                m_WakeUp = new byte[2] { 13, 10 };
                Port.Write(m_WakeUp, 0, 2);
                //--
                Port.NewLine = "\r\n";
                string replyline = "";
                try
                {
                    replyline = Port.ReadLine();
                }
                catch
                {
                }
                // The line is accepted only if it begins with "se" and its checksum matches; &
                // evaluates both sides, and CheckCRC turns any exception into false.
                if (replyline.IndexOf("se") == 0 & CheckCRC(replyline))
                {
                    string[] S_F = replyline.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);

                    // Field 12 holds ddMMyyHHmmss; e.g. "150324123045" gives 15.03.2024 12:30:45,
                    // the two-digit year being offset by 2000.
                    string Frame = S_F[12];

                    int dd = System.Convert.ToInt32(Frame.Substring(0, 2));
                    int mm = System.Convert.ToInt32(Frame.Substring(2, 2));
                    int yyyy = System.Convert.ToInt32(Frame.Substring(4, 2)) + 2000;
                    int hh = System.Convert.ToInt32(Frame.Substring(6, 2));
                    int nn = System.Convert.ToInt32(Frame.Substring(8, 2));
                    int ss = System.Convert.ToInt32(Frame.Substring(10, 2));
                    // Field 10 is kept in the static CommercialHour, which UpdateSutData uses to
                    // pick the daily records it returns.
                    CommercialHour = System.Convert.ToInt32(S_F[10]);
                    Status = "mElcor2. Системное время - " + new System.DateTime(yyyy, mm, dd, hh, nn, ss).ToString("dd.MM.yyyy HH:mm:ss");
                    return new System.DateTime(yyyy, mm, dd, hh, nn, ss);
                }
            }
            Status = "mElcor2. Ошибка чтения системного времени."; 
            // After three failed attempts the caller gets 01.01.2000 00:00:00 and the error text
            // in Status, not an exception.
            return new System.DateTime(2000, 1, 1, 0, 0, 0);
        }
        /// <summary>
        /// Sends the same request as GetCorrectorTime and expects the same kind of line, but takes
        /// other fields from it.
        /// </summary>
        public CorrectorProperties GetGeneralCurrentData()
        {
            Status = "mElcor2. Чтение настроек корректора."; 
            for (int num_try = 0; num_try < 3; num_try++)
            {
                byte[] m_WakeUp = { 255 };
                for (int i = 0; i < 18; i++)
                    Port.Write(m_WakeUp, 0, 1);
                //--send command
                Port.Write("/?000R100000!");
                m_WakeUp = new byte[2] { 13, 10 };
                Port.Write(m_WakeUp, 0, 2);
                //--
                Port.NewLine = "\r\n";
                string replyline = "";
                try
                {
                    replyline = Port.ReadLine();
                }
                catch
                {
                }
                if (replyline.IndexOf("se") == 0 & CheckCRC(replyline))
                {
                    string[] S_F = replyline.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Keeps the part of field 0 after the first '('; the serial number is
                    // everything from its seventh character on.
                    replyline = S_F[0].Substring(S_F[0].IndexOf('(') + 1);
                    CorrectorProperties ParamsReply = new CorrectorProperties();
                    ParamsReply.SerialNumber = replyline.Substring(6);


                    // The first two characters of field 3 are joined with a dot, so "21" becomes
                    // "2.1".
                    ParamsReply.SoftVersion = S_F[3].Substring(0, 1) + "." + S_F[3].Substring(1, 1);

                    Status = "mElcor2. Серийный номер - " + ParamsReply.SerialNumber;

                    return ParamsReply;
                }
            }
            Status = "mElcor2. Ошибка чтения настроек корректора.";
            // On failure a new CorrectorProperties is returned with no fields set here.
            return new CorrectorProperties();
        }
        /// <summary>
        /// Needs two lines: the first supplies field 7 as the scale code kp, and the second, which
        /// must contain "oh", carries volumes, pressure and temperature. A timeout on the first
        /// line ends the method at once instead of retrying.
        /// </summary>
        public CorrectorChangableData GetChangableCurrentData()
        {
            Status = "mElcor2. Чтение текущих параметров.";
            for (int num_try = 0; num_try < 3; num_try++)
            {
                int kp = 0;
                byte[] m_WakeUp = { 255 };
                for (int i = 0; i < 18; i++)
                    Port.Write(m_WakeUp, 0, 1);
                //--send command
                Port.Write("/?000R200000!");
                m_WakeUp = new byte[2] { 13, 10 };
                Port.Write(m_WakeUp, 0, 2);
                //--
                Port.NewLine = "\r\n";
                string replyline = "";
                try
                {
                    replyline = Port.ReadLine();
                }
                catch
                {
                    Status = "mElcor2. Ошибка чтения текущих параметров.";
                    return new CorrectorChangableData();
                }
                if (CheckCRC(replyline) & replyline.IndexOf("se") == 0)
                {
                    string[] S_F = replyline.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Stored both locally and in the static field, so archive requests built later
                    // by GetOneMainDataFrame carry the same code.
                    mElcor2.kp = kp = System.Convert.ToInt32(S_F[7]);
                    try
                    {
                        replyline = Port.ReadLine();
                    }
                    catch
                    {
                    }
                    if (replyline.Contains("oh") & CheckCRC(replyline))
                    {                 
                           
                        S_F = replyline.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);

                        CorrectorChangableData ParamsReply = new CorrectorChangableData();
                        // kp picks both the scale of field 0 and where the 12-digit field 1 splits
                        // into whole and fractional digits; codes 3 to 5 and any other value leave
                        // both volumes unassigned. For kp 1, field 0 "(500" gives 500 × 0.1 = 50,
                        // and "123456789012" gives 1234567 + 89012 / 100000 = 1234567.89012.
                        switch (kp)
                        {
                            case 0:
                                ParamsReply.Vp_narast = System.Convert.ToDouble(S_F[0].Substring(S_F[0].IndexOf('(') + 1));
                                ParamsReply.Vc_narast = System.Convert.ToDouble(S_F[1].Substring(0, 8)) +
                                System.Convert.ToDouble(S_F[1].Substring(8, 4)) / 10000;
                                break;
                            case 1:
                                ParamsReply.Vp_narast = System.Convert.ToDouble(S_F[0].Substring(S_F[0].IndexOf('(') + 1)) * 0.1;
                                ParamsReply.Vc_narast = System.Convert.ToDouble(S_F[1].Substring(0, 7)) +
                                System.Convert.ToDouble(S_F[1].Substring(7, 5)) / 100000;
                                break;
                            case 2:
                                ParamsReply.Vp_narast = System.Convert.ToDouble(S_F[0].Substring(S_F[0].IndexOf('(') + 1)) * 0.01;
                                ParamsReply.Vc_narast = System.Convert.ToDouble(S_F[1].Substring(0, 6)) +
                                System.Convert.ToDouble(S_F[1].Substring(6, 6)) / 1000000;
                                break;
                            case 6:
                                ParamsReply.Vp_narast = System.Convert.ToDouble(S_F[0].Substring(S_F[0].IndexOf('(') + 1)) * 100;
                                ParamsReply.Vc_narast = System.Convert.ToDouble(S_F[1].Substring(0, 10)) +
                                System.Convert.ToDouble(S_F[1].Substring(10, 2)) / 100;
                                break;
                            case 7:
                                ParamsReply.Vp_narast = System.Convert.ToDouble(S_F[0].Substring(S_F[0].IndexOf('(') + 1)) * 10;
                                ParamsReply.Vc_narast = System.Convert.ToDouble(S_F[1].Substring(0, 9)) +
                                System.Convert.ToDouble(S_F[1].Substring(9, 3)) / 1000;
                                break;
                        }
                        // Field 7 is six digits with two decimals, then divided by 100: "101325"
                        // gives 1013.25 and then 10.1325.
                        ParamsReply.P = System.Convert.ToDouble(S_F[7].Substring(0, 4)) +
                        System.Convert.ToDouble(S_F[7].Substring(4, 2)) / 100;
                        ParamsReply.P = ParamsReply.P / 100;
                        // Field 8 is five digits with two decimals; a value above 200 is reduced
                        // by 273.15, so "29815" gives 298.15 and then 25.
                        ParamsReply.T = System.Convert.ToDouble(S_F[8].Substring(0, 3)) +
                        System.Convert.ToDouble(S_F[8].Substring(3, 2)) / 100;
                        if (ParamsReply.T > 200)
                            ParamsReply.T -= 273.15;
                        Status = "mElcor2. Текущие параметры успешно считаны.";
                        return ParamsReply;

                    }
                }               
            }
            Status = "mElcor2. Ошибка чтения текущих параметров.";
            return new CorrectorChangableData();
        }
        /// <summary>
        /// Wakes the device with 23 bytes of 0xFF, then walks day by day from one day before
        /// FirstDate up to LastDate, asking GetOneMainDataFrame for a frame at each position. The
        /// extra leading day gives the first requested day a predecessor for the differences in
        /// UpdateSutData.
        /// </summary>
        public List<MainData> GetSutData(DateTime FirstDate, DateTime LastDate)
        {
            byte A_Byte = 0XFF;
            Status = "mElcor2. Чтение суточного архива.";
            for (int i = 0; i < 23; i++)
                Port.Write(new byte[] { A_Byte }, 0, 1);
            int NumErrors = 0;
            List<MainData> AllData = new List<MainData>();
            DateTime NeedDate = FirstDate.AddDays(-1);
            for (; NeedDate <= LastDate; NeedDate += new TimeSpan(1, 0, 0, 0))
            {
                List<MainData> OneData = GetOneMainDataFrame(NeedDate, FrameType.Sut);
                if (OneData != null && OneData.Count > 0)
                {
                    NumErrors = 0;
                    AllData.AddRange(OneData);
                    // Jumps to the date of the last record received; the loop's one-day step then
                    // asks for the day after it, so a frame holding several days is not requested
                    // again.
                    NeedDate = OneData[OneData.Count - 1].Date;
                    Status = "mElcor2. Чтение суточного архива. Текущая позиция - " + NeedDate.ToString("dd.MM.yyyy HH:mm:ss"); 
                }
                else
                {
                    // Stepping back one day cancels the loop's step, so the same day is asked for
                    // again; the counter resets on any success, and the walk stops after 21
                    // failures in a row.
                    NeedDate = NeedDate.AddDays(-1);
                    NumErrors++;
                }
                if (NumErrors > 20)
                    break;
            }
            Status = "mElcor2. Суточный архив успешно считан.";
            return UpdateSutData(AllData);
        }
        /// <summary>
        /// Same walk as GetSutData but in hours, starting two hours before FirstDate (one hour from
        /// this line, one from NeedDate below), with a 30 ms pause after the wake bytes.
        /// </summary>
        public List<MainData> GetChasData(DateTime FirstDate, DateTime LastDate)
        {
            FirstDate = FirstDate.AddHours(-1);
            Status = "mElcor2. Чтение часового архива.";
            byte A_Byte = 0XFF;
            for (int i = 0; i < 23; i++)
                Port.Write(new byte[] { A_Byte }, 0, 1);
            System.Threading.Thread.Sleep(30);
            List<MainData> AllData = new List<MainData>();
            int NumErrors = 0;
            DateTime NeedDate = FirstDate.AddHours(-1);
            for (; NeedDate <= LastDate; NeedDate += new TimeSpan(0, 1, 0, 0))
            {

                List<MainData> OneData = GetOneMainDataFrame(NeedDate, FrameType.Chas);
                if (OneData != null && OneData.Count > 0)
                {
                    NumErrors = 0;
                    AllData.AddRange(OneData);
                    DateTime LastDataDate = OneData[OneData.Count - 1].Date;
                    // Advances by the number of records received rather than to the last record's
                    // date, and the loop adds one more hour; e.g. asking at 10:00 and getting 3
                    // records makes the next request 14:00.
                    NeedDate = NeedDate.AddHours(OneData.Count);
                    Status = "mElcor2. Чтение часового архива. Текущая позиция - " + LastDataDate.ToString("dd.MM.yyyy HH:mm:ss"); 
                }
                else
                {
                    NumErrors++;
                    // As in GetSutData, the step back and the loop step together retry the same
                    // hour, and 21 failures in a row end the walk.
                    NeedDate = NeedDate.AddHours(-1);
                }
                if (NumErrors > 20)
                    break;
            }
            Status = "mElcor2. Часовой архив успешно считан.";
            return UpdateChasData(AllData);
        }
        /// <summary>
        /// Returns only records at CommercialHour whose preceding list entry is stamped exactly one
        /// day earlier at the same hour, with Vc and Vp set to the rise of the running totals over
        /// that day. The first record is never returned. E.g. 1500.0 at 10:00 on the 5th after
        /// 1400.0 at 10:00 on the 4th gives Vc 100.0 when CommercialHour is 10.
        /// </summary>
        private List<MainData> UpdateSutData(List<MainData> InData)
        {
            if (InData == null)
                return null;
            else
            {
                List<MainData> OutData = new List<MainData>();
                for (int i = 0; i < InData.Count; i++)
                    if (i != 0)
                    {
                        DateTime CurDataTime = InData[i].Date;
                        DateTime NeedTime = CurDataTime.AddDays(-1);
                        if (CurDataTime.Hour == CommercialHour)
                        {
                            // Compares year, month, day and hour separately, so minutes and
                            // seconds never affect the match.
                            if (InData[i - 1].Date.Year == NeedTime.Year &
                            InData[i - 1].Date.Month == NeedTime.Month &
                            InData[i - 1].Date.Day == NeedTime.Day &
                            InData[i - 1].Date.Hour == NeedTime.Hour)
                            {
                                MainData OneData = new MainData();
                                OneData.Available = 1;
                                OneData.Avariya = InData[i].Avariya;
                                OneData.Date = InData[i].Date;
                                OneData.P = InData[i].P;
                                OneData.T = InData[i].T;
                                OneData.Vc_narast = InData[i].Vc_narast;
                                OneData.Vp_narast = InData[i].Vp_narast;
                                OneData.Vc = InData[i].Vc_narast - InData[i - 1].Vc_narast;
                                OneData.Vp = InData[i].Vp_narast - InData[i - 1].Vp_narast;
                                OutData.Add(OneData);
                            }
                        }
                    }
                return OutData;
            }
        }
        /// <summary>
        /// Same as UpdateSutData but with a one-hour neighbour and no hour filter: a record is
        /// returned only when the previous list entry is exactly one hour earlier, and Vc and Vp
        /// are the differences of the totals between the two.
        /// </summary>
        private List<MainData> UpdateChasData(List<MainData> InData)
        {
            if (InData == null)
                return null;
            else
            {
                List<MainData> OutData = new List<MainData>();
                for (int i = 0; i < InData.Count; i++)
                    if (i != 0)
                    {
                        DateTime CurDataTime = InData[i].Date;
                        DateTime NeedTime = CurDataTime.AddHours(-1);
                        if (InData[i - 1].Date.Year == NeedTime.Year &
                        InData[i - 1].Date.Month == NeedTime.Month &
                        InData[i - 1].Date.Day == NeedTime.Day &
                        InData[i - 1].Date.Hour == NeedTime.Hour)
                        {
                            MainData OneData = new MainData();
                            OneData.Available = 1;
                            OneData.Avariya = InData[i].Avariya;
                            OneData.Date = InData[i].Date;
                            OneData.P = InData[i].P;
                            OneData.T = InData[i].T;
                            OneData.Vc_narast = InData[i].Vc_narast;
                            OneData.Vp_narast = InData[i].Vp_narast;
                            OneData.Vc = InData[i].Vc_narast - InData[i - 1].Vc_narast;
                            OneData.Vp = InData[i].Vp_narast - InData[i - 1].Vp_narast;
                            OutData.Add(OneData);
                        }
                    }
                return OutData;
            }
        }
        /// <summary>
        /// Static and shared by all instances: kp comes from GetChangableCurrentData and goes into
        /// every archive request.
        /// </summary>
        private static int kp = 0;
        private static int CommercialHour = 10;
        private static String Status = "Ожидание";
        /// <summary>
        /// The four characters right after the first ')' are the received checksum, and GetCRC runs
        /// over the bytes from the first '(' through the next ')' inclusive. Any exception, such as
        /// a missing bracket, a too-short line or a character above 255, yields false.
        /// </summary>
        private bool CheckCRC(string str)
        {
            try
            {
                string CRC = str.Substring(str.IndexOf(")") + 1, 4);
                str = str.Substring(str.IndexOf("("));
                str = str.Substring(0, str.IndexOf(")") + 1);
                List<byte> Bytes = new List<byte>();
                for (int i = 0; i < str.Length; i++)
                    Bytes.Add(System.Convert.ToByte(str[i]));
                string CalculatedCRC = GetCRC(Bytes);
                // Each received character contributes only the low digit of its two-digit hex
                // code, compared with one digit of the computed text: '3' (0x33) matches '3', and
                // ':' (0x3A) matches 'a'.
                for (int i = 0; i < 4; i++)
                {
                    string KB = System.Convert.ToString(((int)CRC[i]), 16).PadLeft(2, '0');
                    if (KB[1] != CalculatedCRC[i])
                        return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Temp1 is the high byte and Temp2 the low byte of a 16-bit register starting at 0. Each
        /// input byte is XORed into the high byte; for each of 8 bits the pair shifts left, the bit
        /// leaving Temp2 carries into Temp1, and a bit leaving Temp1 XORs 0x80 into the high and
        /// 0x05 into the low byte, i.e. 0x8005 overall. The result is four zero-padded lowercase
        /// hex digits, which both callers compare as text.
        /// </summary>
        private string GetCRC(List<byte> InByte)
        {
            UInt16 Temp1 = 0, Temp2 = 0, Temp3 = 0, CRC = 0;
            Int32 i;
            foreach (byte TmpByte in InByte)
            {
                Temp1 ^= TmpByte;
                for (i = 0; i < 8; i++)
                {
                    Temp3 = 0;
                    Temp2 <<= 1;
                    if (Temp2 > 255)
                    {
                        Temp3 = 1;
                        Temp2 -= 0x100;
                    }
                    Temp1 <<= 1;
                    Temp1 += Temp3;
                    if (Temp1 > 255)
                    {
                        Temp3 = 1;
                        Temp1 -= 0x100;
                    }
                    else
                        Temp3 = 0;
                    if (Temp3 == 1)
                    {
                        Temp2 ^= 5;
                        Temp1 ^= 0x80;
                    }
                }
            }
            CRC = (UInt16)((Temp1 << 8) + Temp2);
            return System.Convert.ToString(CRC, 16).PadLeft(4, '0');
        }
        /// <summary>
        /// Chooses the letter in the archive request and the record size used when decoding the
        /// reply.
        /// </summary>
        private enum FrameType {Chas, Sut}
        /// <summary>
        /// Builds a request for the archive position at Date, sends it and reads bytes until a CR
        /// arrives, with up to 10 attempts. Only a reply ending in CR is unescaped, checksum-tested
        /// and decoded; otherwise an empty list comes back.
        /// </summary>
        private List<MainData> GetOneMainDataFrame(DateTime Date, FrameType FType)
        {
            List<byte> ByteCommand = new List<byte>();
            List<byte> DataFrame = new List<byte>();            
            //формирование команды
            int NumIter = 0;
            do
            {
                ByteCommand.Clear();
                DataFrame.Clear();
                ByteCommand.AddRange(new byte[] { 0x2F, 0x3F, 0x30, 0x30, 0x30 });//"/?000"
                switch (FType)
                {
                    case FrameType.Chas:
                        ByteCommand.Add(System.Convert.ToByte('H'));
                        break;
                    case FrameType.Sut:
                        ByteCommand.Add(System.Convert.ToByte('D'));
                        break;
                }
                ByteCommand.AddRange(new byte[] { 0x32, 0x30, 0x30, 0x30, 0x30, 0x30 });//32 30 30 30 30 30
                // Each date part's decimal digits are parsed as hex, giving packed BCD: year 2024
                // sends 0x24, month 12 sends 0x12, day 5 sends 0x05. Only years 2000 to 2099 fit
                // in a byte this way; others make Convert.ToByte throw. kp is encoded the same
                // way.
                ByteCommand.Add(System.Convert.ToByte((Date.Year - 2000).ToString(), 16));
                ByteCommand.Add(System.Convert.ToByte(Date.Month.ToString(), 16));
                ByteCommand.Add(System.Convert.ToByte(Date.Day.ToString(), 16));
                ByteCommand.Add(System.Convert.ToByte(Date.Hour.ToString(), 16));
                ByteCommand.Add(System.Convert.ToByte(kp.ToString(), 16));
                // The check byte is the sum of all command bytes so far, wrapping at 256, with bit
                // 6 forced on: a sum of 0x1A becomes 0x5A.
                Byte ByteCRC = 0;
                foreach (byte OneByte in ByteCommand)
                    ByteCRC += OneByte;
                ByteCRC = (byte)(ByteCRC | 0X40);
                ByteCommand.Add(ByteCRC);
                ByteCommand.AddRange(new byte[] { 0x21, 0x0D, 0x0A });//21 0D 0A 
                // The request goes out with 7 data bits and even parity. After 20 ms the port
                // returns to 8 data bits without parity and an 800 ms timeout for the binary
                // reply, with a further 400 ms before reading starts.
                Port.Parity = Parity.Even;
                Port.DataBits = 7;
                Port.Write(ByteCommand.ToArray(), 0, ByteCommand.Count);
                System.Threading.Thread.Sleep(20);
                Port.Parity = Parity.None;
                Port.DataBits = 8;
                Port.ReadTimeout = 800;
                System.Threading.Thread.Sleep(400);
                try
                {
                    bool IsAnswerEnd = false;
                    // Reads byte by byte until CR (13); a timeout ends this attempt, and the outer
                    // loop retries with a freshly built command. Data bytes equal to 13 are
                    // expected to arrive escaped as 27,14 (see ReplaceSymbols), so the first raw
                    // 13 is taken as the end.
                    while (true)
                    {
                        try
                        {
                            Byte ReadedByte = (Byte)Port.ReadByte();
                            DataFrame.Add(ReadedByte);
                            if (ReadedByte == 13)
                            {
                                IsAnswerEnd = true;
                                break;
                            }
                        }
                        catch
                        {
                            break;
                        }
                    }
                    if (IsAnswerEnd)
                        break;

                }
                catch
                { }
                NumIter++;
            } while (NumIter < 10);
            // Restores the 5 s timeout used by the text commands; parity and data bits were
            // already reset after each write.
            Port.ReadTimeout = 5000;
            // NumIter stays below 10 only when the loop was left through the break that follows a
            // CR.
            if (NumIter < 10)
            {
                List<Byte> WorkList = ReplaceSymbols(DataFrame);
                if (CheckCRCInArhives(WorkList))
                {
                    // The first six bytes are dropped so the list starts at the first record.
                    WorkList.RemoveRange(0, 6);
                    return DecodeOneArhivFrame(WorkList, FType);
                }
            }
            return new List<MainData>();
        }

        /// <summary>
        /// Undoes byte escaping: 27,27 becomes 27, 27,14 becomes 13, and 27,15 becomes 141. A 27
        /// followed by anything else, or at the end, is kept, and the next byte is handled
        /// normally. E.g. 05 1B 0E 07 becomes 05 0D 07.
        /// </summary>
        private List<Byte> ReplaceSymbols(List<Byte> InByte)
        {
            List<Byte> OutByte = new List<Byte>();
            for (int i = 0; i < InByte.Count; i++)
            {
                if (InByte[i] ==  27)
                {
                    if (i != InByte.Count - 1)
                    {
                        if (InByte[i + 1] == 27)
                        {
                            OutByte.Add(27);
                            i++;
                        }
                        else if (InByte[i + 1] == 14)
                        {
                            OutByte.Add(13);
                            i++;
                        }
                        else if (InByte[i + 1] == 15)
                        {
                            OutByte.Add(141);
                            i++;
                        }
                        else
                        {
                            OutByte.Add(InByte[i]);
                        }
                    }
                    else
                    {
                        OutByte.Add(InByte[i]);
                    }
                }
                else
                {
                    OutByte.Add(InByte[i]);
                }
            }
            return OutByte;
        }
        /// <summary>
        /// The checked block starts at the first 0xB5 0x45 pair and runs up to, but not including,
        /// the last 13. Its final two bytes are the received checksum, and GetCRC over the rest
        /// must give the same four hex digits. A frame lacking the pair or a 13 after index 0
        /// fails.
        /// </summary>
        private bool CheckCRCInArhives(List<Byte> DataFrame)
        {
            int StartCRCIndex = -1;
            for (int i = 0; i < DataFrame.Count; i++)
                if (i < DataFrame.Count - 2)
                    if (DataFrame[i] == 0xB5 && DataFrame[i + 1] == 0X45)
                    {
                        StartCRCIndex = i;
                        break;
                    }
            int EndCRCIndex = -1;
            for (int i = DataFrame.Count - 1; i > 0; i--)
                if (DataFrame[i] == 13)
                {
                    EndCRCIndex = i;
                    break;
                }
            if (StartCRCIndex != -1 && EndCRCIndex != -1)
            {
                List<Byte> ByteArray = DataFrame.GetRange(StartCRCIndex, EndCRCIndex - StartCRCIndex);
                List<Byte> CRCArray = ByteArray.GetRange(ByteArray.Count - 2, 2);
                // Each checksum byte becomes two zero-padded lowercase hex digits, matching
                // GetCRC's format: bytes 0x0A, 0x3F give "0a3f".
                string CRCByte = System.Convert.ToString(CRCArray[0], 16).PadLeft(2, '0') + System.Convert.ToString(CRCArray[1], 16).PadLeft(2, '0');
                ByteArray.RemoveRange(ByteArray.Count - 2, 2);
                //считаем СRС
                string CRCCalc = GetCRC(ByteArray);
                if (CRCCalc == CRCByte)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
        /// <summary>
        /// Cuts the unescaped data into fixed-size records and decodes each one. A record that
        /// throws is skipped; an error outside the per-record loop returns whatever was decoded so
        /// far.
        /// </summary>
        private List<MainData> DecodeOneArhivFrame(List<Byte> InList, FrameType FType)
        {
            if (InList == null || InList.Count < 4)
                return new List<MainData>();
            List<MainData> OutData = new List<MainData>();
            try
            {
                //считываем структуру
                Int32 RecordDescriptionSize = 0;
                switch (FType)
                {
                    case FrameType.Sut:
                        RecordDescriptionSize = 59;
                        break;
                    case FrameType.Chas:
                        // A Chas frame gets size 29 only when bit 7 of byte 4 is clear. Otherwise
                        // the size stays 0, the division below throws, and the outer catch returns
                        // an empty list.
                        if ((InList[4] & 0X80) == 0)
                            RecordDescriptionSize = 29;
                        break;
                }
                // Trailing bytes short of a whole record are ignored. The fields read below take
                // 29 bytes, so with size 59 the stride passes over the rest of each record.
                Int32 NumRecord = InList.Count / RecordDescriptionSize;
                for (int i = 0; i < NumRecord; i++)
                {                
                    try
                    {
                        MainData OneData = new MainData();
                        //Получаем дату и время очередной записи
                        List<Byte> OneList = InList.GetRange(i * RecordDescriptionSize, RecordDescriptionSize);
                        //4 байта (1-й Байт - год, 2-й - месяц, 3-й - день, 4-й - час)
                        Int32 YYYY = System.Convert.ToInt32(System.Convert.ToString(OneList[0], 16)) + 2000;
                        // Each date byte is packed BCD read back through its hex text: 0x24 gives
                        // "24", so 24. A byte with a digit above 9, such as 0x2A, gives "2a",
                        // which ToInt32 rejects, and the record is skipped.
                        Int32 MM = System.Convert.ToInt32(System.Convert.ToString(OneList[1], 16));
                        Int32 DD = System.Convert.ToInt32(System.Convert.ToString(OneList[2], 16));
                        Int32 HH = System.Convert.ToInt32(System.Convert.ToString(OneList[3], 16));
                        OneData.Date = new DateTime(YYYY, MM, DD, HH, 0, 0);
                        // Drops the four date bytes plus the byte after them, which is not read.
                        OneList.RemoveRange(0, 5);
                        //Получаем данные о расходах
                        //1-й байт
                        //   биты 7,6 - признак часовой/суточной записи  
                        //   биты 5,4,3 - размерности расходов
                        //   биты 2,1,0 - сдвиги расходов (0-1, 1-0.1, 2-0.01, ..., 6-100, 7-10)
                        //   если бит 7 =1 - то это суточные, а 0 - часовые
                        Int32 Pow_Multp = OneList[0] & 7;
                        // Pow_Multp, the low three bits of the flag byte just read, picks the
                        // scale applied after the volumes; codes 3 to 5 leave them as read.
                        OneList.RemoveRange(0, 1);
                        //4 байта прямого расхода в шагах
                        string Value = System.Convert.ToString(OneList[3], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[2], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[1], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[0], 16).PadLeft(2, '0');
                        // Each 4-byte field is little-endian: bytes 10 27 00 00 become the text
                        // "00002710", i.e. 10000.
                        OneData.Vp_narast = System.Convert.ToInt32(Value, 16);
                        OneList.RemoveRange(0, 4);
                        //4 байта прирост обратного расхода в шагах
                        Value = System.Convert.ToString(OneList[3], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[2], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[1], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[0], 16).PadLeft(2, '0');
                        OneData.Vc_narast = System.Convert.ToInt32(Value, 16);
                        OneList.RemoveRange(0, 4);
                        Value = System.Convert.ToString(OneList[3], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[2], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[1], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[0], 16).PadLeft(2, '0');
                        OneList.RemoveRange(0, 4);
                        Value = System.Convert.ToString(OneList[3], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[2], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[1], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[0], 16).PadLeft(2, '0');
                        // Vc_narast ends up as the sum of the second and fourth 4-byte groups.
                        OneData.Vc_narast += System.Convert.ToInt32(Value, 16);
                        OneList.RemoveRange(0, 4);
                        //умножаем на 10 в степени сдвига
                        switch (Pow_Multp)
                        {
                            case 0:
                                OneData.Vc_narast = OneData.Vc_narast * 1;
                                OneData.Vp_narast = OneData.Vp_narast * 1;
                                break;
                            case 1:
                                OneData.Vc_narast = OneData.Vc_narast * 0.1;
                                OneData.Vp_narast = OneData.Vp_narast * 0.1;
                                break;
                            case 2:
                                OneData.Vc_narast = OneData.Vc_narast * 0.01;
                                OneData.Vp_narast = OneData.Vp_narast * 0.01;
                                break;
                            case 6:
                                OneData.Vc_narast = OneData.Vc_narast * 100;
                                OneData.Vp_narast = OneData.Vp_narast * 100;
                                break;
                            case 7:
                                OneData.Vc_narast = OneData.Vc_narast * 10;
                                OneData.Vp_narast = OneData.Vp_narast * 10;
                                break;
                        }
                        //Получаем данные о давлении   
                        //4 байта давление
                        Value = System.Convert.ToString(OneList[3], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[2], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[1], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[0], 16).PadLeft(2, '0');
                        // Pressure is a 4-byte count divided by 100000, e.g. 1013250 gives
                        // 10.1325.
                        OneData.P = (double)(System.Convert.ToInt32(Value, 16)) / 100000;
                        OneList.RemoveRange(0, 4);
                        //Получаем данные о температуре
                        Value = System.Convert.ToString(OneList[1], 16).PadLeft(2, '0');
                        Value += System.Convert.ToString(OneList[0], 16).PadLeft(2, '0');
                        // Temperature is 2 little-endian bytes in hundredths: 0x77 0x74 give
                        // 0x7477 = 29815, i.e. 298.15, which exceeds 200 and becomes 25.
                        OneData.T = (double)(System.Convert.ToInt32(Value, 16)) / 100;
                        if (OneData.T > 200)
                            OneData.T = OneData.T - 273.15;
                        OneList.RemoveRange(0, 2);
                        //получаем аварии
                        Byte AvarByte = OneList[0];
                        OneData.Avariya = 0;
                        // Alarm bits are remapped: bit 0 sets 8, bit 1 sets 16, bit 2 sets 4, and
                        // bit 3 sets 1; higher bits are dropped. E.g. 0x05 gives 8 | 4 = 12.
                        if ((AvarByte & 1) != 0) OneData.Avariya = OneData.Avariya | 8;
                        if ((AvarByte & 2) != 0) OneData.Avariya = OneData.Avariya | 16;
                        if ((AvarByte & 4) != 0) OneData.Avariya = OneData.Avariya | 4;
                        if ((AvarByte & 8) != 0) OneData.Avariya = OneData.Avariya | 1;
                        OneData.Available = 1;
                        OutData.Add(OneData);
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {    

            }
            return OutData;
        }

        
    }
}
