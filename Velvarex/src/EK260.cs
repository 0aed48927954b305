/*
 * Drives a volume corrector over a serial line. OpenSession wakes the device, completes the
 * sign-on and moves the port to the baud rate the device announces. After that, each read method
 * sends a framed request through WriteZapros and gets a framed reply through ReadAnswer, which
 * tags the reply EndOfData or Not_End_Of_Data once its XOR checksum matches. Values are then taken
 * from between parentheses. GetChasData pulls a multi-block archive, which DecodeFrame,
 * ConvertIntervalToChas and ConvertChasToSut turn into interval rows, hourly totals and then
 * commercial-day totals. Status text, password, commercial hour and last corrector time are
 * static, so every instance shares them, and reads belong between OpenSession and CloseSession.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Velvarex
{
    /// <summary>
    /// Corrector driver whose public methods run one request/reply exchange each over the shared
    /// Port and report progress through the static SystemStatus text.
    /// </summary>
    public class EK260 : ICorrector
    {
        /// <summary>
        /// Static, so the status last written by any EK260 instance is what GetCorrectorStatus
        /// returns for all of them.
        /// </summary>
        private static string SystemStatus = "Ожидание";
        /// <summary>
        /// Set through the static SetPotrebitelPassword before OpenSession; when it is non-empty,
        /// OpenSession sends it right after the speed change.
        /// </summary>
        private static string Password = "";
        /// <summary>
        /// Refreshed by GetChasData from the device clock and read by the static GetOneDayData to
        /// reject days that end after it. Until the first refresh it holds the PC time from when
        /// the type was initialised.
        /// </summary>
        private static DateTime CorrectorCurrentDate = DateTime.Now;
        private SerialPort Port;
        /// <summary>
        /// Commercial hour at which a day starts. It is static because the static ConvertChasToSut
        /// reads it, so the most recently constructed instance decides it for all of them.
        /// </summary>
        private static int ComHour;
        /// <summary>
        /// Frame control bytes: SOH opens each command, ETX marks a final reply block and EOT marks
        /// a block after which more data follows, as ReadAnswer tags them.
        /// </summary>
        private byte ETX = 3;
        private byte EOT = 4;
        private byte SOH = 1;

        #region ИНТЕРФЕЙСНЫЕ МЕТОДЫ

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="SerialPort">Объект системного класса SerialPort</param>
        public EK260(SerialPort SerialPort, int CommercialHour)
        {
            Port = SerialPort;
            // The control lines stay low until OpenSession raises them, and CloseSession lowers
            // them again.
            Port.RtsEnable = false;
            Port.DtrEnable = false;
            ComHour = CommercialHour;
            SystemStatus = "Ожидание";
        }

        /// <summary>
        /// Возвращает текущее состояние корректора
        /// </summary>
        /// <returns>Возвращает текущее состояние корректора</returns>
        public string GetCorrectorStatus()
        {
            return SystemStatus;
        }

        /// <summary>
        /// Устанавливает пароль для доступа к данным пользователя прибора
        /// </summary>
        /// <param name="PotrebitelPassword">Пароль доступа</param>
        public static void SetPotrebitelPassword(string PotrebitelPassword)
        {
            Password = PotrebitelPassword;
        }

        /// <summary>
        /// Открывает сессию обмена с корректором
        /// </summary>
        /// <returns>True если сессия открыта</returns>
        public bool OpenSession()
        {
            try
            {
                // A port that cannot be opened ends the session attempt with false, before any
                // status text is set.
                if (!Port.IsOpen) Port.Open();
            }
            catch
            {
                return false;
            }
            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();
            // The sign-on always starts at 300 baud. The higher rate is only chosen later from the
            // device's identification line.
            Port.BaudRate = 300;
            // The 5 s read timeout bounds the ReadLine that waits for the identification line
            // below.
            Port.ReadTimeout = 5000;
            Port.WriteTimeout = 2000;
            Port.RtsEnable = true;
            Port.DtrEnable = true;

            SystemStatus = "Пробуждение корректора.";
            // Wake-up burst: 60 zero bytes, each followed by two 30 ms pauses, about 3.6 s of
            // traffic in all. A write failure here is reported as the head possibly not being
            // connected.
            for (int i = 0; i < 60; i++)
            {
                byte[] toSend = new byte[1] { 0 };
                try
                {
                    Port.Write(toSend, 0, 1);
                    Thread.Sleep(30);
                }
                catch
                {
                    SystemStatus = "Ошибка. Возможно головка не подключена.";
                    return false;
                }
                Thread.Sleep(30);
            }
            // The request "/?!" plus CR LF is sent one character at a time with 30 ms gaps, then
            // 500 ms is allowed before reading the reply.
            Port.Write("/");
            Thread.Sleep(30);
            Port.Write("?");
            Thread.Sleep(30);
            Port.Write("!");
            Thread.Sleep(30);
            Port.Write("\r");
            Thread.Sleep(30);
            Port.Write("\n");
            Thread.Sleep(500);
            string ReadedString = "";
            try
            {
                // ReadLine uses the port's NewLine as it stands at this point; NewLine is only set
                // to CR LF further down.
                ReadedString = Port.ReadLine();
                // The acknowledge byte (6) goes out before the identification is checked, so it is
                // sent even for a reply that is then rejected.
                Port.Write(new byte[1] { 6 }, 0, 1);
            }
            catch
            {
                SystemStatus = "Ошибка. Корректор не отвечает.";
                return false;
            }
            // The identification must contain "Els" or "EK260". Otherwise the line is treated as
            // faulty and no speed change is attempted.
            if (!(ReadedString.Contains("Els") || ReadedString.Contains("EK260")))
            {
                SystemStatus = "Ошибка. Неполадки на линии связи с корректором.";
                return false;
            }

            // Определение текущей скорости линии связи
            int NewBautRate = 300;
            string BaudRateSymbol = "061";
            // The character just before "EK260" picks the new speed. For example, '5' gives 9600
            // baud and the option line "051", while any character other than '0'–'6' falls back to
            // 300 baud with "001".
            switch (ReadedString[ReadedString.IndexOf("EK260") - 1])
            {
                case '0':
                    NewBautRate = 300;
                    BaudRateSymbol = "001";
                    break;
                case '1':
                    NewBautRate = 600;
                    BaudRateSymbol = "011";
                    break;
                case '2':
                    NewBautRate = 1200;
                    BaudRateSymbol = "021";
                    break;
                case '3':
                    NewBautRate = 2400;
                    BaudRateSymbol = "031";
                    break;
                case '4':
                    NewBautRate = 4800;
                    BaudRateSymbol = "041";
                    break;
                case '5':
                    NewBautRate = 9600;
                    BaudRateSymbol = "051";
                    break;
                case '6':
                    NewBautRate = 19200;
                    BaudRateSymbol = "061";
                    break;
                default:
                    NewBautRate = 300;
                    BaudRateSymbol = "001";
                    break;
            }
            SystemStatus = "Переключение скорости связи на " + NewBautRate.ToString() + " Бод";
            // From here on WriteLine ends lines with CR LF, so the option line goes out as, for
            // example, "051\r\n".
            Port.NewLine = "\r\n";
            Port.WriteLine(BaudRateSymbol);
            Thread.Sleep(100);
            // The port is closed and reopened so that the new BaudRate takes effect. The 1 s pause
            // gives the device time to switch before the reply is read.
            Port.Close();
            Port.BaudRate = NewBautRate;
            Port.Open();
            Thread.Sleep(1000);

            // The first reply at the new speed must contain both "1234567" and the EndOfData tag.
            // Anything else makes OpenSession return false while the port stays open at the new
            // rate.
            ReadedString = ReadAnswer();
            if (ReadedString.Contains("1234567") && ReadedString.Contains("EndOfData"))
            {
                SystemStatus = "Переключение скорости прошло успешно. Сессия открыта.";
            }
            else
            {
                return false; //Сбой при перключении скорости
            }

            // Password login only happens when a password was set. Its reply is read off the line
            // but does not change the return value.
            if (!string.IsNullOrEmpty(Password))
            {
                //Код для аутентификации клиента по паролю
                ReadedString = "\x0001W1\x00024:171.0(InPassword)\x0003";
                // Leading zeros are dropped, and an all-zero password is kept as a single "0". For
                // example, "0042" is sent as 42 and "000" as 0.
                string p = Password.TrimStart('0');
                if (p == "")
                {
                    p = "0";
                }
                ReadedString = ReadedString.Replace("InPassword", p);
                WriteZapros(ReadedString);
                ReadedString = ReadAnswer();
            }
            return true;
        }

        /// <summary>
        /// Закрывает сессию обмена с корректором
        /// </summary>
        /// <returns>True если сессия закрыта</returns>
        public bool CloseSession()
        {
            ASCIIEncoding myEncode = new ASCIIEncoding();
            // A four-byte command: SOH, the bytes 66 and 48, and ETX. WriteZapros appends the
            // checksum, here 66^48^3 = 113.
            byte[] toSend = { SOH, Convert.ToByte("66"), Convert.ToByte("48"), ETX }; // 66 0   Выход из меню
            String Message = myEncode.GetString(toSend);
            // The exit command is sent twice. Write failures are not checked, and the method
            // returns true whatever happens.
            WriteZapros(Message);
            WriteZapros(Message);
            // The port is only closed and its control lines dropped if it is still open, so
            // CloseSession can be called again safely.
            if (Port.IsOpen)
            {
                Port.Close();
                Port.RtsEnable = false;
                Port.DtrEnable = false;
            }
            SystemStatus = "Сессия закрыта.";
            return true;
        }

        /// <summary>
        /// Возвращает текущие дату и время корректора
        /// </summary>
        /// <returns>Текущие дату и время</returns>
        public DateTime GetCorrectorTime()
        {
            char[] sep1 = { '(', ')' };
            SystemStatus = "Чтение текущей даты.";
            // Request for the value the status text calls the current date. The reply's first
            // parenthesised field is parsed as the date.
            string ReadedString = "\x0001R1\x00021:400.0(1)\x0003";
            WriteZapros(ReadedString);
            ReadedString = ReadAnswer();
            if (!ReadedString.Contains("EndOfData"))
            {
                return default(DateTime);
            }
            // Splitting on both parentheses puts the text between the first '(' and ')' at index
            // 1.
            var ReadedValues = ReadedString.Split(sep1);
            DateTime date1 = default(DateTime);
            try
            {
                // Parsed with Convert.ToDateTime under the current culture. A parse failure is
                // swallowed, so the method returns default(DateTime) both when the parse fails and
                // when the EndOfData tag is missing.
                date1 = Convert.ToDateTime(ReadedValues[1]);
                SystemStatus = "Текущая дата - " + date1.ToString();
                Thread.Sleep(1000);
            }
            catch { }
            return date1;
        }

        /// <summary>
        /// Возвращает общие параметры корректора: версию программного обеспечения и серийный номер
        /// </summary>
        /// <returns>Общие параметры корректора</returns>
        public CorrectorProperties GetGeneralCurrentData()
        {
            CorrectorProperties Constants = new CorrectorProperties();
            char[] sep1 = { '(', ')' };

            SystemStatus = "Чтение версии программного обеспечения корректора.";
            // The software version and then the serial number are read with separate requests.
            // Each reply must carry the EndOfData tag and a parenthesised field, or the whole
            // result is default(CorrectorProperties).
            string ReadedString = "\x0001R1\x00022:190.0(1)\x0003";
            WriteZapros(ReadedString);
            ReadedString = ReadAnswer();
            if (!ReadedString.Contains("EndOfData")) { return default(CorrectorProperties); }
            var ReadedValues = ReadedString.Split(sep1);
            try
            {
                Constants.SoftVersion = ReadedValues[1];
            }
            catch
            {
                return default(CorrectorProperties);
            }

            SystemStatus = "Чтение серийного номера корректора.";
            ReadedString = "\x0001R1\x00021:180.0(1)\x0003";
            WriteZapros(ReadedString);
            ReadedString = ReadAnswer();
            if (!ReadedString.Contains("EndOfData")) { return default(CorrectorProperties); }
            ReadedValues = ReadedString.Split(sep1);
            try
            {
                Constants.SerialNumber = ReadedValues[1];
                SystemStatus = "Серийный номер корректора - " + Constants.SerialNumber;
                Thread.Sleep(1000);
            }
            catch
            {
                return default(CorrectorProperties);
            }
            return Constants;
        }

        /// <summary>
        /// Возвращает текущие данные: температуру, давление, нарастающие объёмы и расходы
        /// </summary>
        /// <returns>Текущие данные</returns>
        public CorrectorChangableData GetChangableCurrentData()
        {
            CorrectorChangableData Data = new CorrectorChangableData();
            char[] sep1 = { '(', ')', '*' };

            //Чтение текущей температуры
            SystemStatus = "Чтение текущей температуры.";
            // All six readings follow the same pattern: request, EndOfData check, split and
            // invariant-culture parse. The first failure at any step returns
            // default(CorrectorChangableData) and skips the readings after it.
            string ReadedString = "\x0001R1\x00025:210.1(1)\x0003";
            WriteZapros(ReadedString);
            ReadedString = ReadAnswer();
            if (!ReadedString.Contains("EndOfData")) { return default(CorrectorChangableData); }
            var ReadedValues = ReadedString.Split(sep1);
            try
            {
                Data.T = Convert.ToDouble(ReadedValues[1], CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(CorrectorChangableData);
            }
            // Temperatures above 200 are taken as kelvin and converted to degrees Celsius. For
            // example, 293.15 becomes 20.0.
            if(Data.T>200) Data.T = Data.T - 273.15;

            //Чтение текущего давления
            SystemStatus = "Чтение текущего давления.";
            ReadedString = "\x0001R1\x00026:210.0(1)\x0003";
            WriteZapros(ReadedString);
            ReadedString = ReadAnswer();
            if (!ReadedString.Contains("EndOfData")) { return default(CorrectorChangableData); }
            ReadedValues = ReadedString.Split(sep1);
            try
            {
                Data.P = Convert.ToDouble(ReadedValues[1], CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(CorrectorChangableData);
            }

            // Первая труба
            // Чтение нарастающего объёма стандартного
            SystemStatus = "Чтение нарастающего объёма стандартного.";
            ReadedString = "\x0001R1\x00022:302.0(1)\x0003";
            WriteZapros(ReadedString);
            ReadedString = ReadAnswer();
            if (!ReadedString.Contains("EndOfData")) { return default(CorrectorChangableData); }
            ReadedValues = ReadedString.Split(sep1);
            try
            {
                Data.Vc_narast = Convert.ToDouble(ReadedValues[1], CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(CorrectorChangableData);
            }

            // Чтение нарастающего объёма рабочего
            SystemStatus = "Чтение нарастающего объёма рабочего.";
            ReadedString = "\x0001R1\x00024:302.0(1)\x0003";
            WriteZapros(ReadedString);
            ReadedString = ReadAnswer();
            if (!ReadedString.Contains("EndOfData")) { return default(CorrectorChangableData); }
            ReadedValues = ReadedString.Split(sep1);
            try
            {
                Data.Vp_narast = Convert.ToDouble(ReadedValues[1], CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(CorrectorChangableData);
            }

            // Чтение расхода стандартного
            SystemStatus = "Чтение расхода стандартного.";
            ReadedString = "\x0001R1\x00022:310.0(1)\x0003";
            WriteZapros(ReadedString);
            ReadedString = ReadAnswer();
            if (!ReadedString.Contains("EndOfData")) { return default(CorrectorChangableData); }
            ReadedValues = ReadedString.Split(sep1);
            try
            {
                Data.Qc = Convert.ToDouble(ReadedValues[1], CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(CorrectorChangableData);
            }

            // Чтение расхода рабочего
            SystemStatus = "Чтение расхода рабочего.";
            ReadedString = "\x0001R1\x00024:310.0(1)\x0003";
            WriteZapros(ReadedString);
            ReadedString = ReadAnswer();
            if (!ReadedString.Contains("EndOfData")) { return default(CorrectorChangableData); }
            ReadedValues = ReadedString.Split(sep1);
            try
            {
                Data.Qp = Convert.ToDouble(ReadedValues[1], CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(CorrectorChangableData);
            }
            return Data;
        }

        /// <summary>
        /// Возвращает архивные суточные данные за период
        /// </summary>
        /// <param name="FirstDate">Начальная дата для чтения архива</param>
        /// <param name="LastDate">Конечная дата для чтения архива</param>
        /// <returns>Архивные суточные данные</returns>
        public List<MainData> GetSutData(DateTime FirstDate, DateTime LastDate)
        {
            SystemStatus = "Чтение суточного архива.";
            // The start is moved back one day, so hourly records exist before the first
            // commercial-hour boundary from which ConvertChasToSut begins its daily windows.
            var Result = GetChasData(FirstDate.AddDays(-1), LastDate);
            return ConvertChasToSut(Result);
        }

        /// <summary>
        /// Возвращает архивные часовые данные за период
        /// </summary>
        /// <param name="FirstDate">Начальная дата для чтения архива</param>
        /// <param name="LastDate">Конечная дата для чтения архива</param>
        /// <returns>Архивные часовые данные</returns>
        public List<MainData> GetChasData(DateTime FirstDate, DateTime LastDate)
        {
            // The device clock is read first, so GetOneDayData can later leave out days that have
            // not yet ended on the corrector.
            CorrectorCurrentDate = GetCorrectorTime();
            List<IntervalData> List = new List<IntervalData>();
            SystemStatus = "Чтение часового архива.";
            // Archive request covering one hour before FirstDate up to LastDate. Both times are
            // formatted as yyyy-MM-dd,HH:mm:ss.
            string Zapros = "\x0001R3\x00023:V.0(3;" + FirstDate.AddHours(-1).ToString("yyyy-MM-dd,HH:mm:ss") + ";" + LastDate.ToString("yyyy-MM-dd,HH:mm:ss") + ";5)\x0003";
            WriteZapros(Zapros);

            string ReadedString = "";
            int Count = 0;
            int RetryCount = 0;
            do
            {
                // One loop pass handles one reply block. Count counts consecutive bad blocks and
                // RetryCount counts silent timeouts.
                ReadedString = ReadAnswer();
                // A silent line means the whole request is sent again, with 2 s pauses before and
                // after.
                if (ReadedString.Contains("not answer"))
                {
                    Thread.Sleep(2000);
                    WriteZapros(Zapros);
                    Thread.Sleep(2000);
                    RetryCount++;
                }
                else if (ReadedString != "error")
                {
                    // DecodeFrame returns null for blocks containing "(#". Such a block adds
                    // nothing but is still acknowledged below.
                    var NewPart = DecodeFrame(ReadedString);
                    if (NewPart != null && NewPart.Count > 0)
                    {
                        List.AddRange(NewPart);
                        SystemStatus = " Текущая позиция: " + NewPart[0].Date.ToString("dd.MM.yyyy  HH:mm:ss");
                    }
                    // Acknowledging each good block prompts the next block. Count is reset because
                    // only consecutive errors are counted.
                    Port.Write("\x0006");
                    Count = 0;
                    // An ETX-terminated block (EndOfData) is the last one. EOT-terminated blocks
                    // keep the loop going.
                    if (ReadedString.Contains("EndOfData"))
                    {
                        break;
                    }
                }
                else
                {
                    // A garbled block is answered with NAK (0x15), and after a 2 s pause the loop
                    // reads again.
                    Port.Write("\x0015");
                    Thread.Sleep(2000);
                    Count++;
                }
                // The third silent timeout ends the loop. Count is forced to 10 so that the check
                // below returns an empty list.
                if (RetryCount > 2)
                {
                    Count = 10;
                    break;
                }
            } while (Count < 10);
            // Ten consecutive bad blocks, or too many timeouts, give an empty list and discard any
            // rows already collected.
            if (Count >= 10) return new List<MainData>();
            return ConvertIntervalToChas(List);
        }
        #endregion


        #region ОСНОВНЫЕ МЕТОДЫ
        /// <summary>
        /// Декодирует сообщение, полученное от корректора
        /// </summary>
        /// <param name="Frame">Текстовое сообщение, полученное от корректора</param>
        /// <returns>Считанные параметры в виде списка записей</returns>
        private List<IntervalData> DecodeFrame(string Frame)
        {
            List<IntervalData> List = new List<IntervalData>();
            IntervalData line = new IntervalData();
            // STX bytes are removed anywhere in the block, and the text is cut at the first EOT
            // and then at the first ETX. This strips the block end, its checksum and the tag
            // ReadAnswer appended.
            Frame = Frame.Replace("\x0002", "");
            int i = Frame.IndexOf("\x0004");
            if (i >= 0)
            {
                Frame = Frame.Remove(i);
            }
            i = Frame.IndexOf("\x0003");
            if (i >= 0)
            {
                Frame = Frame.Remove(i);
            }
            // A block containing "(#" gives null instead of a list.
            if (Frame.Contains("(#")) return null;
            string[] str1 = new string[1] { "\r\n" };
            // Each CR LF line is one archive row. Splitting on both parentheses with empty entries
            // removed turns the fields into a flat array.
            var lines = Frame.Split(str1, StringSplitOptions.RemoveEmptyEntries);
            var sep1 = new string[2] { "(", ")" };
            for (int l = 0; l < lines.Length; l++)
            {
                try
                {
                    // line is a struct reused for every row. Available and Avariya are reset here,
                    // otherwise the ORs below would carry flags over from the previous row;
                    // List.Add stores a copy.
                    line.Available = 0;
                    line.Avariya = 0;
                    // Fields are read by fixed index: 2 date, 4 and 6 cumulative volumes, 7
                    // pressure, 8 temperature, and 11 to 16 status fields. A row with too few
                    // fields or an unparsable value throws and is skipped.
                    var ReadValue = lines[l].Split(sep1, StringSplitOptions.RemoveEmptyEntries);
                    line.Date = Convert.ToDateTime(ReadValue[2]);
                    line.Vc_narast = Convert.ToDouble(ReadValue[4], CultureInfo.InvariantCulture);
                    line.Vp_narast = Convert.ToDouble(ReadValue[6], CultureInfo.InvariantCulture);
                    line.P = Convert.ToDouble(ReadValue[7], CultureInfo.InvariantCulture);
                    line.T = Convert.ToDouble(ReadValue[8], CultureInfo.InvariantCulture);
                    if (line.T>200)
                    {
                        line.T = line.T - 273.15;
                    }

                    // Проверка нарушений
                    if (ReadValue[11] == "6") line.Avariya = line.Avariya | 4;
                    if (ReadValue[13] == "1") line.Avariya = line.Avariya | 8;
                    if (ReadValue[14] == "1") line.Avariya = line.Avariya | 16;
                    if (ReadValue[14] == "2") line.Avariya = line.Avariya | 8;
                    if (ReadValue[15] == "4") line.Avariya = line.Avariya | 1;
                    if (ReadValue[15] == "9") line.Avariya = line.Avariya | 1;
                    if (ReadValue[16].Contains("2105")) line.Avariya = line.Avariya | 16;
                    if (ReadValue[16].Contains("2006")) line.Avariya = line.Avariya | 16;
                    if (ReadValue[16].Contains("2106")) line.Avariya = line.Avariya | 8;
                    if (ReadValue[16].Contains("2007")) line.Avariya = line.Avariya | 8;
                    if (ReadValue[16].Contains("3302")) line.Avariya = line.Avariya | 1;
                    if (ReadValue[16].Contains("3802")) line.Avariya = line.Avariya | 1;
                    if (ReadValue[16].Contains("2502")) line.Avariya = line.Avariya | 4;
                    line.Status = ReadValue[16];
                    // A row counts as having data when either temperature or pressure is non-zero.
                    // A row with both at zero is still added, with Available 0.
                    if (line.T != 0 | line.P != 0)
                    {
                        line.Available = 1;
                    }
                    else
                    {
                        line.Available = 0;
                    }
                    List.Add(line);
                }
                catch
                {
                    continue;
                }
            }
            return List;
        }

        /// <summary>
        /// Приводит считанный из корректора интервальный архив в записи с коммерческими часами
        /// </summary>
        /// <param name="Lines">Интервальный архив в виде записей</param>
        /// <returns>Часовой архив в виде записей</returns>
        private List<MainData> ConvertIntervalToChas(List<IntervalData> Lines)
        {
            List<MainData> ChasList = new List<MainData>();
            // At least two rows are needed before any hour can be formed.
            if (Lines.Count < 2) return ChasList;
            // Rows are sorted by date, so the volume differences below always run from an earlier
            // hour mark to a later one.
            Lines = Lines.OrderBy(p => p.Date).ToList();
            IntervalData PredLine = default(IntervalData);
            // The first row whose status contains "8104" becomes the starting mark. Without such a
            // row no hourly record can be built.
            foreach (IntervalData L in Lines)
            {
                if (L.Status.Contains("8104"))//Изменение показаний часов
                {
                    PredLine = L;
                    break;
                }
            }
            if (PredLine.Status == null || !PredLine.Status.Contains("8104")) return ChasList;
            long Avariya=0;
            foreach (IntervalData L in Lines)
            {
                // Fault bits from every row since the last emitted hour are ORed together. For the
                // first hour this includes rows before the starting mark.
                Avariya = Avariya | L.Avariya;
                if (L.Status.Contains("8104"))
                {

                    // Only "8104" rows with a date different from the previous mark close an hour.
                    // The starting mark itself is skipped because its date equals PredLine.Date.
                    if (L.Date != PredLine.Date) //Значит, прошел час
                    {
                        MainData Data = new MainData();
                        Data.Available = 1;
                        Data.Avariya = Avariya;
                        // The hour record is stamped with the mark's time cut to whole hours, so
                        // 14:00:07 becomes 14:00:00.
                        Data.Date = new DateTime(L.Date.Year, L.Date.Month, L.Date.Day, L.Date.Hour, 0, 0);
                        Data.P = L.P;
                        Data.T = L.T;
                        Data.Vc_narast = L.Vc_narast;
                        Data.Vp_narast = L.Vp_narast;
                        // The hourly volume is the change in the cumulative counter between marks.
                        // For example, 1500.0 at the previous mark and 1512.5 now give Vc 12.5.
                        Data.Vc = L.Vc_narast - PredLine.Vc_narast;
                        Data.Vp = L.Vp_narast - PredLine.Vp_narast;
                        ChasList.Add(Data);
                        Avariya = 0;
                        PredLine = L;
                    }
                }
            }
            return ChasList;
        }

        /// <summary>
        /// Преобразует часовой архив в суточный архив
        /// </summary>
        /// <param name="ChasData">Массив значений в виде структур данных MainData с часовым архивом</param>
        /// <returns>Массив значений в виде структур данных MainData с суточным архивом</returns>
        public static List<MainData> ConvertChasToSut(List<MainData> ChasData)
        {
            // Null input, or fewer than two hourly records, gives an empty list.
            if (ChasData == null) return new List<MainData>();
            if (ChasData.Count < 2) return new List<MainData>();
            List<MainData> Data = ChasData.ToList();
            List<MainData> DataList = new List<MainData>();
            DateTime Start = Data.Min(res => res.Date);
            DateTime Final = Data.Max(res => res.Date);
            DateTime Current = default(DateTime);
            // The first day starts at the first commercial hour not earlier than Start's hour.
            // With ComHour 10, a Start at 14:00 on day D gives day D+1 10:00, and a Start at 08:00
            // gives day D 10:00.
            if (Start.Hour > ComHour)
            {
                Current = new DateTime(Start.AddDays(1).Year, Start.AddDays(1).Month, Start.AddDays(1).Day, ComHour, 0, 0);
            }
            else
            {
                Current = new DateTime(Start.Year, Start.Month, Start.Day, ComHour, 0, 0);
            }
            // Each pass asks GetOneDayData for the window (date, date + 1 day]. Only days marked
            // available are kept, and the last window may reach past Final.
            for (DateTime date = Current; date <= Final; date = date.AddDays(1))
            {
                MainData OneData = GetOneDayData(date, date.AddDays(1), Data);
                if (OneData.Available == 1)
                {
                    DataList.Add(OneData);
                }
            }
            return DataList;
        }

        /// <summary>
        /// Считывает ответ на запрос, в том числе и всю сессию обмена
        /// </summary>
        /// <returns>Считанный из корректора ответ</returns>
        private string ReadAnswer()
        {
            string Answer = "";
            int Counter = 0;
            do
            {
                // Data is appended as it arrives. Counter only advances during idle 100 ms pauses,
                // so about 3 s of silence in total ends the wait.
                if (Port.BytesToRead != 0)
                {
                    Answer = Answer + Port.ReadExisting();
                }
                else
                {
                    Thread.Sleep(100);
                    if (Answer.Length >= 2)
                    {
                        // A complete block ends with ETX or EOT followed by one checksum
                        // character.
                        if (Answer[Answer.Length - 2] == ETX || Answer[Answer.Length - 2] == EOT)
                        {
                            int CRC = 0;
                            // The checksum is the XOR of every character after the first up to the
                            // block end. The leading STX or SOH is excluded and the ETX/EOT is
                            // included.
                            for (int i = 1; i < Answer.Length - 1; i++)
                            {
                                CRC = CRC ^ Answer[i];
                            }
                            // A block ending in ETX is tagged EndOfData and one ending in EOT is
                            // tagged Not_End_Of_Data. Callers look for these tags rather than the
                            // control bytes.
                            if (CRC == Answer[Answer.Length - 1])
                            {
                                if (Answer[Answer.Length - 2] == ETX)
                                {
                                    Answer = Answer + "EndOfData";//Конец данных в сообщении
                                }
                                if (Answer[Answer.Length - 2] == EOT)
                                {
                                    Answer = Answer + "Not_End_Of_Data";//В сообшении могут быть ещё данные
                                }
                                return Answer;
                            }
                        }
                    }
                    Counter++;
                }
            }
            while (Counter < 30);
            // When time runs out, "not answer" means nothing arrived at all and "error" means data
            // arrived without a valid ending or checksum. GetChasData treats the two differently.
            if (Answer.Length == 0)
            {
                return "not answer";
            }
            else
            {
                return "error";
            }
        }

        /// <summary>
        /// Записывает сообщение в корректор
        /// </summary>
        /// <param name="str">Записываемое сообщение</param>
        /// <returns>True если сообщение отправлено, в противном случае False</returns>
        private bool WriteZapros(string str)
        {
            int CRC = 0;
            ASCIIEncoding myEncode = new ASCIIEncoding();
            // The loop starts at index 1, so the leading SOH is left out of the checksum just as
            // ReadAnswer leaves out the first character of replies.
            for (int i = 1; i < str.Length; i++)
            {
                CRC = CRC ^ (int)str[i];
            }
            // The checksum is appended as one extra character, and the whole frame goes out
            // through Port.Write with the port's encoding.
            byte[] ba = { Convert.ToByte(CRC) };
            str = str + myEncode.GetString(ba);
            try
            {
                // A failed write returns false, and none of the callers here check that result.
                Port.Write(str);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Структура с данными за фиксированные интервальные периоды
        /// </summary>
        private struct IntervalData
        {
            /// <summary>
            /// Флаг наличия данных (0 - рассчетные или нет данных, 1 - данные есть)
            /// </summary>
            public long Available;
            /// <summary>
            /// Код аварийной ситуации
            /// </summary>
            public long Avariya;
            /// <summary>
            /// Дата окончания интервального периода
            /// </summary>
            public DateTime Date;
            /// <summary>
            /// Объём за интервальный период считанный из корректора (от начала архива)
            /// </summary>
            public double Vc_narast;
            /// <summary>
            /// Объём за интервальный период считанный из корректора (от начала архива)
            /// </summary>
            public double Vp_narast;
            /// <summary>
            /// Среднее за период значени давления
            /// </summary>
            public double P;
            /// <summary>
            /// Среднее за период значени температуры
            /// </summary>
            public double T;
            /// <summary>
            /// Строка состояния корректора на текущий интервал
            /// </summary>
            public string Status;
        }

        /// <summary>
        /// Возвращает статистические данные за одни сутки (если считанных часов за сутки меньше 24, то устанавливает признак аварии 2)
        /// </summary>
        /// <param name="DateFrom">Начало суток</param>
        /// <param name="DateTo">Конец суток</param>
        /// <param name="MList">Часовые архивные данные</param>
        /// <returns>Данные за указанные сутки</returns>
        private static MainData GetOneDayData(DateTime DateFrom, DateTime DateTo, List<MainData> MList)
        {
            MainData Result = new MainData();
            // Windows ending after the corrector time last read by GetChasData are reported as
            // unavailable, so incomplete days are never returned.
            if (MList == null || DateTo > CorrectorCurrentDate)
            {
                Result.Available = 0;
                return Result;
            }
            int Count = 0;
            // Hours are matched by their stamp inside (DateFrom, DateTo], so the hour stamped
            // exactly at the commercial hour belongs to the day that ends there.
            var List = MList.Where(M => M.Date > DateFrom & M.Date <= DateTo).ToList();
            if (List != null)
            {
                foreach (MainData Data in List)
                {
                    if (Data.Available == 1)
                    {
                        // Fault bits are ORed, volumes Vc and Vp are summed, and pressure and
                        // temperature are summed for averaging, over available hours only.
                        Result.Avariya = Result.Avariya | Data.Avariya;
                        Result.P = Result.P + Data.P;
                        Result.T = Result.T + Data.T;
                        Result.Vc = Result.Vc + Data.Vc;
                        Result.Vp = Result.Vp + Data.Vp;
                        Count++;
                    }
                }
            }
            if (Count != 0)
            {
                // Pressure and temperature become averages over the counted hours. For example, 20
                // counted hours divide each sum by 20.
                Result.P = Result.P / Count;
                Result.T = Result.T / Count;
                // The cumulative volumes take the maximum over every hour in the window, including
                // hours not marked available.
                Result.Vc_narast = List.Max(res => res.Vc_narast);
                Result.Vp_narast = List.Max(res => res.Vp_narast);
                Result.Date = DateTo;
                Result.Available = 1;

                // A day built from fewer than 24 available hours gets fault bit 2. Available is
                // only set to 1 when at least one hour was counted.
                if (Count < 24)
                {
                    Result.Avariya = Result.Avariya | 2;
                }
            }
            return Result;
        }
        #endregion
    }
}
