using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Velvarex
{
    /// <summary>
    /// СПГ741 обработчик.
    /// </summary>
    public class SPG741 : ICorrector
    {
        /// <summary>
        /// Серийный порт, работа с ним ведется только через него.
        /// </summary>
        private SerialPort Port;

        /// <summary>
        /// Статус корректора - последнее сообщение или статус открытой сессии.
        /// Обновляется после каждой (удачной или нет) попытки чтения корректора.
        /// </summary>
        private string CorrectorStatus;

        /// <summary>
        /// Стартовый символ команды.
        /// </summary>
        private byte ST = 0x10;

        /// <summary>
        /// Второй стартовый символ команды.
        /// </summary>
        private byte NT = 0xFF;

        /// <summary>
        /// Завершающий символ команды.
        /// </summary>
        private byte END = 0x16;

        /// <summary>
        /// Байт указывающий на то, что пакет нужно интерпретировать как сообщение об ошибке.
        /// </summary>
        private byte ERR = 0x21;

        /// <summary>
        /// Коэффициент перевода в или из бар, определяется при открытии сессии.
        /// </summary>
        private double KoefP = 1;

        /// <summary>
        /// Создает новый экземпляр класса СПГ741 обработчика.
        /// Обязательно открыть OpenSession() перед работой с корректором.
        /// </summary>
        /// <param name="SerialPort">Серийный порт, через который работает устройство.</param>
        public SPG741(SerialPort SerialPort)
        {
            Port = SerialPort;
            CorrectorStatus = "Ожидание";
        }

        /// <summary>
        /// Открыть сессию взаимодействия с корректором.
        /// </summary>
        /// <returns>true если без ошибок, false если ошибка.</returns>
        public bool OpenSession()
        {
            //В случае ошибки - закрыть порт и выдать false.
            if (!Open_Port())
            {
                if (Port.IsOpen) { Port.Close(); }
                return false;
            }
            if (!Wake_Up_Corrector())
            {
                if (Port.IsOpen) { Port.Close(); }
                return false;
            }
            if (!Start_Session())
            {
                if (Port.IsOpen) { Port.Close(); }
                return false;
            }
            CorrectorStatus = "Сессия открыта.";
            return true;
        }

        /// <summary>
        /// Закрыть сессию взаимодействия с корректором.
        /// </summary>
        /// <returns>true если все без ошибок.</returns>
        public bool CloseSession()
        {
            Port.Close();
            CorrectorStatus = "Сессия закрыта.";

            return true;
        }

        /// <summary>
        /// Получает от экземпляра текущий статус - последнее информативное сообщение в случае ошибки и просто информацию в случае удачи.
        /// </summary>
        /// <returns>Текущий статус корректора </returns>
        public string GetCorrectorStatus()
        {
            return CorrectorStatus;
        }

        /// <summary>
        /// Получить текущее время корректора.
        /// </summary>
        /// <returns>Время корректора, в случае ошибки - целый минимум.</returns>
        public DateTime GetCorrectorTime()
        {
            //Встать в состояние чтения времени.
            CorrectorStatus = "Чтение текущей даты корректора.";

            //Команда запроса текущей даты
            byte[] ReadTime = { 0x52, 0xF3, 0, 6, 0 };
            byte[] Answer = Read_Answer(ReadTime);

            DateTime ReturnDate = new DateTime();

            //По ремонтному бюллетеню МС СПГ 741 правильными ответными сообщениями считаются посылки длиной 5 или 11 байт.
            //Длиной 5 будет ответное сообщение, указывающее на ошибку.
            //Длиной 11 ответное сообщение с запрошенными данными. 
            //Проверка на это является единственным ручательством правильности чтения, так как каждое ответное сообщение имеет контрольную сумму.
            if (Answer == null || Answer.Length < 5) { CorrectorStatus = "Ошибка чтения даты корректора.";  return ReturnDate; }
            if (Answer_Is_Error_Message(Answer) != 0) { CorrectorStatus = "Ошибка запроса на чтение даты корректора."; return ReturnDate; }
            if (Answer.Length != 11) { return ReturnDate; }

            //Перевод из последовательности байт в DateTime.
            try
            {
                int Second = Answer[8];
                int Minute = Answer[7];
                int Hour = Answer[6];
                int Day = Answer[5];
                int Month = Answer[4];
                int Year = 2000 + Answer[3];
                ReturnDate = new DateTime(Year, Month, Day, Hour, Minute, Second);

                CorrectorStatus = "Текущая дата - " + ReturnDate.ToString();                
            }
            catch
            {
                CorrectorStatus = "Ошибка чтения времени корректора."; 
            }

            return ReturnDate;
        }

        /// <summary>
        /// Получить основные данные корректора.
        /// </summary>
        /// <returns>В случае проблем со связью значения могут быть нулевыми. Нужна проверка.</returns>
        public CorrectorProperties GetGeneralCurrentData()
        {
            CorrectorProperties ReturningPropertisies = new CorrectorProperties();
            ReturningPropertisies.SoftVersion = "1.1";
            //Встать в состояние чтения серийного номера.
            CorrectorStatus = "Чтение серийного номера корректора.";

            //0x45 0x8 - код запроса на данные для экранов 
            //индексы экранов: 0 - Часы Календарь, 1 - Идентификационные данные, 2 - Текущие значения сигналов, 3 - Текущие параметры настроек, 4 - Пороги аварий. 
            //Тем.4 Протокол обмена, стр.49
            byte[] ReadSerial = { 0x45, 0x8, 0, 1, 0 };
            byte[] Answer = Read_Answer(ReadSerial);

            //По ремонтному бюллетеню МС СПГ 741 правильными ответными сообщениями считаются посылки длиной 5 или 69 байт.
            //Длиной 5 будет ответное сообщение, указывающее на ошибку.
            //Длиной 69 ответное сообщение с запрошенными данными. 
            //Проверка на это является единственным ручательством правильности чтения, так как каждое ответное сообщение имеет контрольную сумму.
            if (Answer == null || Answer.Length < 5) { CorrectorStatus = "Ошибка чтения серийного номера корректора."; return ReturningPropertisies; }
            if (Answer_Is_Error_Message(Answer) != 0) { CorrectorStatus = "Ошибка запроса на чтение серийного номера корректора."; return ReturningPropertisies; }
            if (Answer.Length != 69) { return ReturningPropertisies; }

            List<byte> SerialSetring = Answer.ToList().GetRange(55, 8);

            //Перевод последовательности байт в ASCII-строку.
            string Returning = "";
            try
            {
                foreach (var b in SerialSetring.ToArray())
                {
                    Returning += (char)b;
                }

                Returning = Returning.Replace(" ", string.Empty);
            }
            catch
            {
                ReturningPropertisies.SerialNumber = "0";
                return ReturningPropertisies;
            }

            ReturningPropertisies.SerialNumber = Returning;
            CorrectorStatus = "Серийный номер корректора - " + ReturningPropertisies.SerialNumber;

            return ReturningPropertisies;
        }

        /// <summary>
        /// Получить текущие динамические данные корректора.
        /// Текущие данные - на данный момент показатели.
        /// Так же определяет единицы измерения для кода.
        /// </summary>
        /// <returns>Текущие данные корректора, если возникают проблемы, значения могут быть нулевыми.</returns>
        public CorrectorChangableData GetChangableCurrentData()
        {
            CorrectorStatus = "Чтение текущих данных корректора.";
            CorrectorChangableData ReturningData = new CorrectorChangableData();


            byte[] ReadNerasut = { 0x52, 0x28, 0x2, 0x14, 0 };
            byte[] Answer = Read_Answer(ReadNerasut);

            if (Answer == null || Answer.Length < 5) { CorrectorStatus = "Ошибка чтения текущих данных корректора."; return ReturningData; }
            if (Answer_Is_Error_Message(Answer) != 0) { CorrectorStatus = "Ошибка запроса на чтение текущих данных корректора."; return ReturningData; }
            if (Answer.Length != 25) { return ReturningData; }

            //Давление 
            List<byte> P_Bytes = Answer.ToList().GetRange(3, 4);

            //Температура
            List<byte> T_Bytes = Answer.ToList().GetRange(11, 4);

            //Объемный расход
            List<byte> Qp_Bytes = Answer.ToList().GetRange(15, 4);

            //Расход при стандартных условиях
            List<byte> Qc_Bytes = Answer.ToList().GetRange(19, 4);

            //Определить коэффициент для давления как можно скорее, так как без него не обойтись.
            KoefP = Koef_Conv_To_Bar();

            //Нарастат.объем точный, считанный с частью дроби робочего объема
            byte[] ReadTochVol = { 0x45, 0x84, 0x00, 0x01, 0x00 };
            byte[] Answer2 = Read_Answer(ReadTochVol);

            if (Answer2 == null || Answer2.Length < 5) { CorrectorStatus = "Ошибка чтения текущих данных корректора."; return ReturningData; }
            if (Answer_Is_Error_Message(Answer2) != 0) { CorrectorStatus = "Ошибка запроса на чтение текущих данных корректора."; return ReturningData; }
            if (Answer2.Length != 69) { return ReturningData; }

            List<byte> H_CumVol_Fraction = Answer2.ToList().GetRange(3, 4);
            double ExactRawSummaryVolume = H_CumVol_Fraction[3] * 256 * 256 * 256 + H_CumVol_Fraction[2] * 256 * 256 + H_CumVol_Fraction[1] * 256 + H_CumVol_Fraction[0];

            byte[] ReadHCumVol = { 0x52, 0xC0, 0x2, 0x4, 0x00 };
            byte[] Answer3 = Read_Answer(ReadHCumVol);

            if (Answer3 == null || Answer3.Length < 5) { CorrectorStatus = "Ошибка чтения текущих данных корректора."; return ReturningData; }
            if (Answer_Is_Error_Message(Answer3) != 0) { CorrectorStatus = "Ошибка запроса на чтение текущих данных корректора."; return ReturningData; }
            if (Answer3.Length != 9) { return ReturningData; }

            List<byte> Unaccounted_Hundreds = Answer3.ToList().GetRange(3, 4);

            byte[] ReadNStd = { 0x45, 0x00, 0x00, 0x01, 0x00 };
            byte[] Answer4 = Read_Answer(ReadNStd);

            if (Answer4 == null || Answer4.Length < 5) { CorrectorStatus = "Ошибка чтения текущих данных корректора."; return ReturningData; }
            if (Answer_Is_Error_Message(Answer4) != 0) { CorrectorStatus = "Ошибка запроса на чтение текущих данных корректора."; return ReturningData; }
            if (Answer4.Length != 69) { return ReturningData; }

            List<byte> C_CumVol_Fraction = Answer4.ToList().GetRange(3, 4);
            double ExactSummaryVolume = C_CumVol_Fraction[3] * 256 * 256 * 256 + C_CumVol_Fraction[2] * 256 * 256 + C_CumVol_Fraction[1] * 256 + C_CumVol_Fraction[0];

            byte[] ReadCCum = { 0x52, 0xBC, 0x2, 0x4, 0x00 };
            byte[] Answer5 = Read_Answer(ReadCCum);

            if (Answer5 == null || Answer5.Length < 5) { CorrectorStatus = "Ошибка чтения текущих данных корректора."; return ReturningData; }
            if (Answer_Is_Error_Message(Answer5) != 0) { CorrectorStatus = "Ошибка запроса на чтение текущих данных корректора."; return ReturningData; }
            if (Answer5.Length != 9) { return ReturningData; }

            List<byte> C_CumVol = Answer5.ToList().GetRange(3, 4);

            ReturningData.Vp_narast = ExactRawSummaryVolume + Convert_To_Double(Unaccounted_Hundreds);
            ReturningData.Vc_narast = ExactSummaryVolume + Convert_To_Double(C_CumVol);



            ReturningData.P = KoefP * Convert_To_Double(P_Bytes);
            ReturningData.T = Convert_To_Double(T_Bytes);
            ReturningData.Qc = Convert_To_Double(Qc_Bytes);
            ReturningData.Qp = Convert_To_Double(Qp_Bytes);

            return ReturningData;
        }

        /// <summary>
        /// Получить список суточного архива.
        /// </summary>
        /// <param name="FirstDate">Дата начала (включительно).</param>
        /// <param name="LastDate">Дата конца (включительно).</param>
        /// <returns>Список с данными архива. Первые 10 часов будут израсходованы на 'разворот', 
        /// а значит его показатели буду по-человечески ожидаться только с 11, следующих за текущими, суток. </returns>
        public List<MainData> GetSutData(DateTime FirstDate, DateTime LastDate)
        {
            KoefP = Koef_Conv_To_Bar();

            List<MainData> ArhiveData = new List<MainData>();
            CorrectorStatus = "Чтение суточного архива.";

            //Проходимся по каждому дню определенного промежутка.
            MainData OneSutData = new MainData();

            int i = 0;
            do
            {
                OneSutData = Get_One_Sut(FirstDate);
                if (OneSutData.Avariya == 32) { CorrectorStatus = "СПГ741. Ошибка."; }
                if (OneSutData.Available == 1) { ArhiveData.Add(OneSutData); }
                FirstDate = FirstDate.AddDays(1);
                if (i > 200) { return ArhiveData; }
                i++;
            }
            while (FirstDate <= LastDate);

            return ArhiveData;
        }

        /// <summary>
        /// Получить список часового архива.
        /// </summary>
        /// <param name="DateFrom">Дата начала (включительно).</param>
        /// <param name="DateTo">Дата конца (включительно).</param>
        /// <returns>Часовой архив корректора.</returns>
        public List<MainData> GetChasData(DateTime DateFrom, DateTime DateTo)
        {
            KoefP = Koef_Conv_To_Bar();

            List<MainData> ArhiveData = new List<MainData>();
            CorrectorStatus = "Чтение часового архива.";

            //Проходимся по каждому часу определенного промежутка.
            MainData OneChasData = new MainData();
            int i = 0;
            do
            {
                OneChasData = Get_One_Chas(DateFrom);
                if (OneChasData.Avariya == 32) { CorrectorStatus = "СПГ741.Ошибка."; }
                if (OneChasData.Available == 1) { ArhiveData.Add(OneChasData); }

                DateFrom = DateFrom.AddHours(1);
                if (i > 1500) { return ArhiveData; }
                i++;
            }
            while (DateFrom <= DateTo);

            return ArhiveData;
        }

        #region Функции МС и СПГ741, введенные в отдельный обработчик.

        /// <summary>
        /// Открывает порт корректора. Настойки параметров, коннтактов не долежны быть изменены.
        /// </summary>
        /// <returns>При успешном открытии порта - истина, в случае ошибки - ложь.</returns>
        private bool Open_Port()
        {
            try
            {
                Port.ReadTimeout = 5000;
                Port.WriteTimeout = 2000;
                Port.RtsEnable = true;
                Port.DtrEnable = true;
                if (!Port.IsOpen)
                {
                    Port.Open();
                }
                CorrectorStatus = "Порт открыт.";
            }
            catch
            {
                CorrectorStatus = "Не удалось открыть порт.";

                return false;
            }

            return true;
        }

        /// <summary>
        /// Пробуждает корректор для последующей работы с ним нужно делать это перед каждой работой с прибором.
        /// Обычно нужно ждать первого открытия порта.
        /// Корректор будет находится в рабочем состоянии 15 минут с момента последнего получения сообщения(активные запросы обновляют таймер бездействия).
        /// </summary>
        /// <returns>Возвращает истину - если корректор успешно проснулся, ложь - если произошла ошибка.</returns>
        private bool Wake_Up_Corrector()
        {
            CorrectorStatus = "Пробуждение корректора.";

            //Длина в байтах количества пробуждающих команд отправляемых в порт
            const int length = 32;

            //Пауза между отправками запросов в милисекундах.
            const int wait = 8;


            byte[] WakeUp = { 0xFF };
            for (int i = 0; i < length; i++)
            {
                try
                {
                    Port.Write(WakeUp, 0, 1);
                    Thread.Sleep(wait);
                }
                catch
                {
                    CorrectorStatus = "Ошибка. Проверьте подключение к корректору.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Запускает взаимодействие между программой и корректором.
        /// </summary>
        /// <returns>Возвращает истину - если сеанс успешно открылся, ложь - если произошла ошибка.
        /// Необходимо предварительно открыть порт и пробудить корректор, перед работой с ним.</returns>
        private bool Start_Session()
        {
            Thread.Sleep(1200); //Такой задержки не нужно, если устройство подключено к порту постоянно.

            //Запрос на открытие сессии с СПГ741, тем.5 Протокол обмена, стр.45
            byte[] StartSession = { 0x3F, 0, 0, 0, 0 };
            byte[] Answer = Read_Answer(StartSession);

            //Если ответ неверен, неформата.
            if (Answer == null || Answer.Length < 5)
            {
                CorrectorStatus = "Проверьте верно ли установлен номер COM порта.";
                Thread.Sleep(2000);

                return false;
            }
            if (Answer_Is_Error_Message(Answer) != 0) { return false; }
            if (Answer.Length != 8) { return false; }

            //У каждого устройства есть уникальный код. 
            //Если это фактор СПГ741, то открывает порт, а если нет, то закрывает, выдавая ошибку.
            if (Answer[3] != 0x47 || Answer[4] != 0x29)
            {
                CorrectorStatus = "Ошибка: Неверный код прибора. Прибор не СПГ741.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Возвращает данные суточного архива на запрашиваемый день, если они там есть.
        /// </summary>
        /// <param name="Date">День из архива, интересуемый пользователем.</param>
        /// <returns>Суточные данные на запрашиваемый промежуток. </returns>
        private MainData Get_One_Sut(DateTime Date)
        {
            MainData Return = new MainData();

            //Запрос на чтение суточного архива.
            byte[] Question = { 0x59, (byte)(Date.Year + 100 - 2000), (byte)Date.Month, (byte)Date.Day, 0x00 };
            byte[] Answer = Read_Answer(Question);

            if (Answer == null || Answer.Length < 5) { CorrectorStatus = "Ошибка чтения суточных данных корректора. Дата: " + Date.ToString("dd.MM.yyyy"); Return.Avariya = 32; return Return; }
            //4-х означает, что данные отсутствуют - это не ошибка.
            if (Answer_Is_Error_Message(Answer) == 4) { CorrectorStatus = " Текущая позиция: " + Date.ToString("dd.MM.yyyy") + "  Нет данных."; return Return; }

            if (Answer.Length != 69) { return Return; }

            try
            {
                CorrectorStatus = " Текущая позиция: " + Date.ToString("dd.MM.yyyy");
                List<byte> AnswerList = Answer.ToList();
                Return.Available = 1;
                Return.Date = new DateTime(Date.AddDays(1).Year, Date.AddDays(1).Month, Date.AddDays(1).Day, 10, 0, 0);
                Return.Vp = Convert_To_Double(AnswerList.GetRange(19, 4));
                Return.Vc = Convert_To_Double(AnswerList.GetRange(23, 4));
                Return.P = Convert_To_Double(AnswerList.GetRange(11, 4)) * KoefP;
                Return.T = Convert_To_Double(AnswerList.GetRange(15, 4));
                Return.Vp_narast = 0;
                Return.Vc_narast = 0;
                List<byte> NSBytes = AnswerList.GetRange(7, 4);
                Return.Avariya = Convert_NS(NSBytes);

            }
            catch
            {
                Return = new MainData();
                Return.Date = new DateTime(2000, 1, 1, 00, 00, 00);
            }

            return Return;
        }

        /// <summary>
        /// Возвращает данные часового архива на запрашиваемый день, если они там есть.
        /// </summary>
        /// <param name="Date">час из архива, интересующий пользователя.</param>
        /// <returns>Часовые данные на запрашиваемый промежуток.</returns>
        private MainData Get_One_Chas(DateTime Date)
        {
            MainData Return = new MainData();
            //Запрос на чтение часового архива.
            byte[] Question = { 0x48, (byte)(Date.Year + 100 - 2000), (byte)Date.Month, (byte)Date.Day, (byte)Date.Hour };
            byte[] Answer = Read_Answer(Question);
            //Обработка полученного ответа.
            if (Answer == null || Answer.Length < 5) { CorrectorStatus = "Ошибка чтения часовых данных корректора. Дата: " + Date.ToString("dd.MM.yyyy  HH:mm:ss"); Return.Avariya = 32; return Return; }
            //4-х означает, что данные отсутствуют - это не ошибка.
            if (Answer_Is_Error_Message(Answer) == 4) { CorrectorStatus = " Текущая позиция: " + Date.ToString("dd.MM.yyyy  HH:mm:ss") + "  Нет данных."; return Return; }

            if (Answer.Length != 69) { return Return; }

            //Перевод из байтов в данные. Тема 4 Протокол обмена Формат ответа на запросы часового архива.
            try
            {
                CorrectorStatus = " Текущая позиция: " + Date.ToString("dd.MM.yyyy  HH:mm:ss");
                List<byte> AnswerList = Answer.ToList();
                Return.Available = 1;
                Return.Date = Date;
                Return.Vp = Convert_To_Double(AnswerList.GetRange(19, 4));
                Return.Vc = Convert_To_Double(AnswerList.GetRange(23, 4));
                Return.P = Convert_To_Double(AnswerList.GetRange(11, 4)) * KoefP;
                Return.T = Convert_To_Double(AnswerList.GetRange(15, 4));
                Return.Vp_narast = 0;
                Return.Vc_narast = 0;
                List<byte> NSBytes = AnswerList.GetRange(7, 4);
                Return.Avariya = Convert_NS(NSBytes);

            }
            catch
            {
                Return = new MainData();
                Return.Date = new DateTime(2000, 1, 1, 00, 00, 00);
            }

            return Return;
        }

        /// <summary>
        /// Метод осуществляющий взаимодействие с прибором.
        /// Типизирует отправляемую команду и возвращает байт массив ответа.
        /// </summary>
        /// <param name="ShortCmd">Массив байтов - самой команды.</param>
        /// <returns>Массив байтов - принятого ответа, в случае ошибки - нулевой объект.</returns>
        private byte[] Read_Answer(byte[] ShortCmd)
        {
            //Если запрос пуст.
            if (ShortCmd == null) { CorrectorStatus = "Ошибка: Пустая команда."; return null; }

            //Сгенерировать полную команду(добавить байты синхронизации и конечные байты).
            byte[] CommandForSend = Command_Generator(ShortCmd);
            if (CommandForSend == null) { CorrectorStatus = "Ошибка: Команда сформирована неверно."; return null; }
            //Сформированная команда не пуста, можно ее отправлять.

            //Отравить команду в корректор 50 раз - установлен предел.
            bool RxResult = false;
            int i = 0;
            do
            {
                //В случае успеха - закончить попытки, в случае ошибки - сделать паузу и попробовать еще раз.
                RxResult = Try_To_Write(CommandForSend);
                Thread.Sleep(100);
                i++;
            } while (RxResult == false & i < 50);

            //Ожидает ответ от корректора 3 раза - установлен предел.
            int j = 0;
            do
            {
                //В случае успеха - закончить попытки и вернуть команду, в случае ошибки - сделать паузу и попробовать еще раз.
                List<byte> RawAnswer = Try_To_Read();
                if (RawAnswer != null) { return RawAnswer.ToArray(); }

                //Явных признаков что ответ может прийти все равно нет, но лучше отправить запрос еще раз.
                CorrectorStatus = "Попытка " + (j + 1);
                Try_To_Write(CommandForSend);
                j++;
            } while (j < 3);

            //Предел оотправки - отправляется нулевой объект.
            return null;
        }

        /// <summary>
        /// Функция записывает байты массива в COM-порт.
        /// </summary>
        /// <param name="Command">Массив байтов - команда для записи.</param>
        /// <returns>В случае успеха - истина, в случае ошибки - ложь.</returns>
        private bool Try_To_Write(byte[] Command)
        {
            try
            {
                Port.Write(Command, 0, Command.Length);
                return true;
            }
            catch
            {
                CorrectorStatus = "Ошибка передачи команды корректору.";
                return false;
            }
        }

        /// <summary>
        /// Функция проверяющая наличие входящих байтов в порт, и в случае их наличия считывающая их в список.
        /// </summary>
        /// <returns>Возвращает список байтов - в случае, если пакет корректен - ответ нулевой объект.</returns>
        private List<byte> Try_To_Read()
        {
            //Ожидает, пока придет ответ от корректора 50 раз - установлен предел.
            int i = 0;
            List<byte> Answer = new List<byte>(); //Промежуточный буфер - может набирать байты из нескольких посылок.
            do
            {
                //Количество байт в порту.
                int AvailableBytes = 0;
                try
                {
                    AvailableBytes = Port.BytesToRead;
                }
                catch { return null; }

                //Если байты есть - считывает их.
                if (AvailableBytes != 0)
                {
                    byte[] Rx = new byte[AvailableBytes];
                    try { Port.Read(Rx, 0, AvailableBytes); }
                    catch { return null; }
                    Answer.AddRange(Rx);
                }
                else
                {
                    //Если байтов еще не пришло - ждет.
                    Thread.Sleep(100);
                    int BufferCount = Answer.Count;

                    //Сообщение минимальной длины имеет в себе 5 байт, если байт меньше происходит переход на следующую итерацию.
                    //Проверяется является ли сечнас набранное сообщение последним.
                    if (BufferCount >= 5)
                    {
                        if (Answer[BufferCount - 1] == END & Answer[0] == ST & Answer[1] == NT)
                        {
                            byte ControlSumm = Control_Summ(Answer.GetRange(0, BufferCount - 2));

                            //Если контрольная сумма не верна - отбрасывается.
                            if (ControlSumm == Answer[BufferCount - 2])
                            {
                                return Answer;
                            }
                            else
                            {
                                CorrectorStatus = "Ошибка связи: Получен ответ с ложной контрольной суммой.";
                                return null;
                            }
                        }
                    }
                }
                i++;
            } while (i < 50);

            //Если в буфере после 50-и итераций что-то лежит - вернуть это или вернуть нулевую команду, если буфер пуст.
            if (Answer.Count == 0)
            {
                CorrectorStatus = "Ошибка связи: Корректор не ответил на запрос.";
                return null;
            }
            else
            {
                CorrectorStatus = "Ошибка связи: Получен ответ в неправильной форме.";
                return null;
            }
        }

        /// <summary>
        /// Функция формирует полность готовую для отправки в корректор посылку.
        /// </summary>
        /// <param name="ShortCmd">Команда с запросом без обрамления.</param>
        /// <returns>Возвращает массив байтов, готовый к записи в COM-порт. В случае ошибки нулевое значение.</returns>
        private byte[] Command_Generator(byte[] ShortCmd)
        {
            if (ShortCmd == null) { return null; }

            List<byte> Return = new List<byte>();
            //Формируем список байтов начиная со стартовой последовательности.
            Return.AddRange(new byte[] { ST, NT });

            //Добавляем саму команду
            foreach (byte b in ShortCmd)
            {
                Return.Add(b);
            }

            //Добавляем конрольную сумму
            Return.Add(Control_Summ(Return));

            //Добавляем конец блока текста.
            Return.Add(END);


            return Return.ToArray();
        }

        /// <summary>
        /// Функция являющаяся частью функции вычисления контрольной суммы, разбита для простоты интуитивной понятности алгоритма.
        /// На нее не нужно смотреть.
        /// </summary>
        /// <param name="PartCmd">Ссумма элементов списка.</param>
        /// <returns>Итоговая сумма списка.</returns>
        private byte Control_Summ(List<byte> PartCmd)
        {
            byte RawSumm = 0;
            foreach (var b in PartCmd.ToArray())
            {
                RawSumm += b;
            }
            RawSumm -= ST;
            RawSumm ^= 255;

            return RawSumm;
        }

        /// <summary>
        /// Функция проверяет не является ли команда - запросом об ошибке.
        /// </summary>
        /// <param name="AnswerToCheck">Вопрошаемая команда.</param>
        /// <returns>0 - полученный ответ не является сообщением об ошибке, иначе - код ошибки. 
        /// В случае ошибки - статус запроса выставляется с ее описанием.</returns>
        private int Answer_Is_Error_Message(byte[] AnswerToCheck)
        {
            //Индекс байта, указывающего на то, является ли посылка запросом ошибке или нет.
            //Тема 4 Протокол обмена, стр. 56.

            if (AnswerToCheck[2] == ERR)
            {
                switch (AnswerToCheck[3])
                {
                    case 0x00:
                        CorrectorStatus = "Ошибка запроса: Нарушение структуры запроса.";
                        return 1;
                    case 0x01:
                        CorrectorStatus = "Ошибка запроса: Защита от ввода параметра.";
                        return 2;
                    case 0x02:
                        CorrectorStatus = "Ошибка запроса: Недопустимые значения параметров запроса.";
                        return 3;
                    case 0x03:
                        CorrectorStatus = "Ошибка запроса: Нет данных.";
                        return 4;
                    default:
                        CorrectorStatus = "Ошибка запроса: Неизвестная ошибка.";
                        return 5;
                }
            }
            return 0;
        }

        /// <summary>
        /// Переводит число из последовательности байт в double число.
        /// </summary>
        /// <param name="value">4 байта, формата F4, требующие перевода.</param>
        /// <returns>Выводит их в double.</returns>
        private double Convert_To_Double(List<byte> value)
        {
            //Перемещение нужного бита на место, тема 4 протокол обмена, стр. 9, 10
            byte Pos3 = (byte)((value[2] & 128) | (value[3] >> 1));
            byte Pos2 = (byte)(((value[3] & 1) << 7) | (value[2] - (value[2] >> 7) * 128));

            value[3] = Pos3;
            value[2] = Pos2;

            //Перехода из байтов в число.
            return BitConverter.ToSingle(value.ToArray(), 0);
        }

        /// <summary>
        /// Выдает коэффициент пересчета давления для СПГ741.
        /// </summary>
        /// <returns>Тема 4, стр.2</returns>
        private double Koef_Conv_To_Bar()
        {
            //Состояние чтения единиц измерения корректора.
            CorrectorStatus = "Чтение единиц измерения текущих данных.";

            //Запрос на чтение единиц измерения текущих данных корректора.
            byte[] ReadEI = { 0x45, 0x15, 0x00, 0x01, 0x00 };
            byte[] Answer = Read_Answer(ReadEI);

            //Обработка ответа.
            if (Answer == null || Answer.Length < 5) { CorrectorStatus = "Ошибка чтения единиц измерения текущих данных."; return 1; }
            if (Answer_Is_Error_Message(Answer) != 0) { CorrectorStatus = "Ошибка запроса на чтение единиц измерения текущих данных."; return 1; }
            if (Answer.Length != 69) { return 1; }

            //Индекс байта определяющего единицы измерения см. Тема 4 Протокол обмена, стр. 7.
            switch (Answer[47] % 4)
            {
                case 0: return 0.01;
                case 1: return 10;
                case 2: return 0.98067;
                default: return 0.000098067;
            }
        }

        /// <summary>
        /// Функция пробует перевести диический пакет в слово состояний.
        /// Такой пакет (8 бит) является частью посады архива.
        /// </summary>
        /// <param name="bytes">Байт-выборка из архива, первый байт выборки содержит информацию.</param>
        /// <returns>Результат - число, заполненное двоичным содержимым.</returns>
        private long Convert_NS(List<byte> bytes)
        {
            //Тема 4 Протокол обмена, стр.20
            long Result = 0x00;

            if ((bytes[1] & 0x40) != 0x00) Result |= 0x10;
            if ((bytes[2] & 0x01) != 0x00) Result |= 0x08;
            if ((bytes[1] & 0x02) != 0x00) Result |= 0x08;
            if ((bytes[0] & 0x10) != 0x00) Result |= 0x04;
            if ((bytes[0] & 0x40) != 0x00) Result |= 0x04;
            if ((bytes[2] & 0x04) != 0x00) Result |= 0x04;
            if ((bytes[0] & 0x01) != 0x00) Result |= 0x01;

            return Result;
        }

        #endregion
    }
}
