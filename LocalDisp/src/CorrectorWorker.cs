/*
 * Reads one volume corrector on a background thread and writes what it reads to the database,
 * while the UI polls GetStatus for progress text. StartReading works out the period to read,
 * starts a Windows Forms timer and then the worker thread, whose MainTh runs CorrectorInit,
 * Reading and SetDataInDB in that order. The worker and the UI thread share the Status and
 * IsCorrectorReading fields and the IsBreak flag. When the worker finishes it sets IsBreak, and
 * the timer, ticking on the UI thread, then raises EndReading once. If Reading reports a closed
 * consumer lock, it is retried once with a fixed default lock code.
 */
using Velvarex;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LocalDisp
{
    class CorrectorWorker
    {
        /// <summary>
        /// Text returned by GetStatus whenever no device read is in progress. Error paths set it
        /// and then sleep, so the message stays readable for about three seconds before MainTh
        /// resets it.
        /// </summary>
        string Status = "Ожидание";
        /// <summary>
        /// While true, GetStatus asks the device driver for its own status text. Every exit from
        /// Reading clears it before setting an error, so the error text becomes visible.
        /// </summary>
        bool IsCorrectorReading = false;
        CorrectorProperties Prop = new CorrectorProperties();
        Corrector CurrentCorrector;
        Thread ReadingThread;
        /// <summary>
        /// This starting value falls inside the year-2000-or-earlier range that Reading rejects, so
        /// a time that is never overwritten counts as invalid.
        /// </summary>
        DateTime CorrectorTime = new DateTime(2000, 1, 1, 0, 0, 0);
        CorrectorChangableData ChangableData = new CorrectorChangableData();
        List<MainData> CorrectorChasData = new List<MainData>();
        List<MainData> CorrectorSutData = new List<MainData>();
        ICorrector CurrentICorrector;
        System.Windows.Forms.Timer BreakTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Set only by the worker thread at the end of MainTh. BreakTimer_Tick polls it so that
        /// EndReading is raised from the timer's thread rather than the worker.
        /// </summary>
        bool IsBreak = false;
        SerialPort ReadingPort;

        /// <summary>
        /// The period of hourly and daily archives to read. CalculateDates overwrites both except
        /// in Select mode, where DateTo is only adjusted.
        /// </summary>
        DateTime DateFrom, DateTo;

        public CorrectorWorker(Corrector Corrector, DateTime DateFrom, DateTime DateTo)
        {
            this.DateFrom = DateFrom;
            this.DateTo = DateTo;

            CurrentCorrector = Corrector;
        }

        public CorrectorWorker(Corrector Corrector)
        {
            CurrentCorrector = Corrector;
        }

        /// <summary>
        /// Gives live progress from the driver during a device read, and this class's own stage or
        /// error text otherwise.
        /// </summary>
        public string GetStatus()
        {
            if (IsCorrectorReading)
                return CurrentICorrector.GetCorrectorStatus();
            else
                return Status;
        }

        /// <summary>
        /// The timer is created and started on the caller's thread, which must run a message loop
        /// for Tick to fire. The thread is marked background so it does not keep the process alive
        /// on exit.
        /// </summary>
        public void StartReading()
        {
            CalculateDates();

            BreakTimer.Interval = 100;
            BreakTimer.Tick += BreakTimer_Tick;
            BreakTimer.Start();

            ReadingThread = new Thread(new ThreadStart(MainTh));
            ReadingThread.IsBackground = true;
            ReadingThread.SetApartmentState(ApartmentState.STA);
            ReadingThread.Start();
        }

        /// <summary>
        /// Fires every 100 ms until the worker finishes. It then stops and disposes itself, so
        /// EndReading is raised only once on this path.
        /// </summary>
        void BreakTimer_Tick(object sender, EventArgs e)
        {
            if (IsBreak)
            {
                BreakTimer.Stop();
                BreakTimer.Dispose();
                EndReading();
            }
        }

        /// <summary>
        /// Both steps swallow exceptions, so stopping works even before a session or thread exists.
        /// EndReading is raised directly here, not through the timer.
        /// </summary>
        public void StopReading()
        {
            try
            {
                CurrentICorrector.CloseSession();

            }
            catch { }

            try
            {
                ReadingThread.Abort();
            }
            catch { }

            EndReading();
        }

        /// <summary>
        /// Only builds the port object; opening happens inside the driver sessions. A bad port
        /// setting fails here, returning false after a three-second pause for the message.
        /// </summary>
        bool CorrectorInit()
        {
            try
            {
                ReadingPort = new SerialPort(CurrentCorrector.ComName, CurrentCorrector.ComBaundrate, CurrentCorrector.ComParity, CurrentCorrector.ComDataBits, CurrentCorrector.ComStopBits);
            }
            catch
            {
                Status = "Ошибка инициализации ком-порта. Проверьте настройки.";
                Thread.Sleep(3000);
                return false;
            }

            switch (CurrentCorrector.Type)
            {
                case CorrectorType.Corus:
                    CurrentICorrector = new Corus(ReadingPort);
                    break;
                case CorrectorType.mElcor2:
                    CurrentICorrector = new mElcor2(ReadingPort);
                    break;
                case CorrectorType.SevcD:
                    CurrentICorrector = new SevcD(ReadingPort);
                    break;

                case CorrectorType.EK260:
                    CurrentICorrector = new EK260(ReadingPort, 10);

                    // The consumer password is stored statically on EK260 and is cleared to empty
                    // when no lock is configured, so a code from an earlier corrector is not
                    // reused.
                    if (CurrentCorrector.IsUseLock)
                    {
                        EK260.SetPotrebitelPassword(CurrentCorrector.Lock);
                    }
                    else
                        EK260.SetPotrebitelPassword("");
                    break;
                case CorrectorType.PRIZ:
                    CurrentICorrector = new PRIZ(ReadingPort);
                    break;
                case CorrectorType.SPG741:
                    CurrentICorrector = new SPG741(ReadingPort);
                    break;

            }

            return true;
        }

        /// <summary>
        /// Reading returns 1 on success, 0 on failure and -1 when the consumer lock is closed. For
        /// -1 the lock code is replaced and the read is repeated once. The database is written only
        /// after a result of 1.
        /// </summary>
        void MainTh()
        {
            if (CorrectorInit())
            {
                int Check = Reading();
                if (Check == -1)
                {
                    // This changes the Corrector object itself, so the default code is kept on it
                    // when SetDataInDB later saves the record.
                    CurrentCorrector.IsUseLock = true;
                    CurrentCorrector.Lock = "00000000";
                    EK260.SetPotrebitelPassword(CurrentCorrector.Lock);

                    Check = Reading();
                    if (Check == -1)
                    {
                        Status = "Ошибка открытия замка потребителя по умолчанию.";
                        Thread.Sleep(3000);
                    }
                }

                if (Check == 1 && !SetDataInDB())
                {
                    Status = "Ошибка записи в базу данных.";
                    Thread.Sleep(3000);
                }
            }

            Status = "Ожидание";
            IsBreak = true;
                
        }

        /// <summary>
        /// Non-PRIZ devices go through a session: open, serial number, clock, then optional current
        /// values and archives, and finally close. PRIZ fills every value in one static call
        /// through ref parameters. Any exception becomes a result of 0.
        /// </summary>
        int Reading()
        {
            IsCorrectorReading = true;
            try
            {
                if (CurrentCorrector.Type != CorrectorType.PRIZ)
                {
                    if (!TryToOpenSession())
                    {
                        IsCorrectorReading = false;
                        Status = "Ошибка открытия сессии.";
                        CurrentICorrector.CloseSession();
                        Thread.Sleep(3000);
                        return 0;
                    }

                    Prop = CurrentICorrector.GetGeneralCurrentData();

                    // The driver reports a closed consumer lock by returning this marker in place
                    // of a serial number. This is the only path that yields -1.
                    if (Prop.SerialNumber == "#0018")
                    {
                        IsCorrectorReading = false;
                        Status = "Ошибка. Замок потребителя закрыт. Используем стандартый код..";
                        CurrentICorrector.CloseSession();
                        Thread.Sleep(3000);
                        return -1;
                    }
                        

                    if (string.IsNullOrEmpty(Prop.SerialNumber))
                    {
                        IsCorrectorReading = false;
                        Status = "Ошибка. Невозможно прочитать серийный номер.";
                        CurrentICorrector.CloseSession();
                        Thread.Sleep(3000);
                        return 0;
                    }

                    CorrectorTime = CurrentICorrector.GetCorrectorTime();

                    if (CorrectorTime.Year <= 2000)
                    {
                        IsCorrectorReading = false;
                        Status = "Ошибка. Получена неверная дата корректора. Проверьте замок потребителя.";
                        CurrentICorrector.CloseSession();
                        Thread.Sleep(3000);
                        return 0;
                    }

                    // Current values and archives are each read only when their setting is on.
                    // Otherwise ChangableData and the archive lists keep their earlier contents.
                    if (Properties.Settings.Default.IsCurrentReading)
                        ChangableData = CurrentICorrector.GetChangableCurrentData();

                    if (Properties.Settings.Default.IsArhivReading)
                        GetCorrectorSutAndChasData();

                    // A driver returns null for an archive it could not read whole.
                    if (CorrectorChasData == null || CorrectorSutData == null)
                    {
                        IsCorrectorReading = false;
                        Status = "Ошибка. Считаны не все данные.";
                        CurrentICorrector.CloseSession();
                        Thread.Sleep(3000);
                        return 0;
                    }

                    CurrentICorrector.CloseSession();
                }
                else
                {
                    if (!PRIZ.GetAllCorrectorData(ref CorrectorTime, ref ChangableData, ref Prop, ref CorrectorChasData, ref CorrectorSutData))
                    {
                        IsCorrectorReading = false;
                        Status = "Ошибка. Считаны не все данные.";
                        Thread.Sleep(3000);
                        return 0;
                    }
                }
            }
            catch
            {
                IsCorrectorReading = false;
                Status = "Системная ошибка. Перезапустите программу.";
                try
                {
                    CurrentICorrector.CloseSession();
                }
                catch { }
                Thread.Sleep(3000);
                return 0;
            }

            IsCorrectorReading = false;

            return 1;
        }

        /// <summary>
        /// The corrector record is updated first, and then the hourly and daily archive rows not
        /// already stored are inserted. The first failing write returns false and skips every later
        /// step.
        /// </summary>
        bool SetDataInDB()
        {
            Status = "Запись в базу данных";

            if (Properties.Settings.Default.IsCurrentReading)
            {
                CurrentCorrector.LastP = ChangableData.P;
                CurrentCorrector.LastQc = ChangableData.Qc;
                CurrentCorrector.LastQp = ChangableData.Qp;
                CurrentCorrector.LastT = ChangableData.T;
                CurrentCorrector.LastVc_narast = ChangableData.Vc_narast;
                CurrentCorrector.LastVp_narast = ChangableData.Vp_narast;

                CurrentCorrector.LastReadDate = DateTime.Now;
            }



            
            // The Id joins type and serial, so an EK260 with serial 123 gets "EK260_123". Archive
            // rows are keyed by this Id.
            if (!string.IsNullOrEmpty(Prop.SerialNumber))
            {
                CurrentCorrector.Serial = Prop.SerialNumber;
                CurrentCorrector.CorrectorId = CurrentCorrector.Type.ToString() + "_" + CurrentCorrector.Serial;
            }
                

            Status = "Обновление текущих данных";
            if (!CurrentCorrector.UpdateInDatabase())
                return false;
            
            if (CorrectorChasData.Count > 0)
            {
                // The query covers only the span of the read rows, so the duplicate check needs
                // just the stored rows between the earliest and latest timestamps.
                DateTime dateTo = CorrectorChasData.Max(r => r.Date), dateFrom = CorrectorChasData.Min(r => r.Date);
                var dbData = ChasData.FromDatabase(CurrentCorrector.CorrectorId, dateFrom, dateTo);

                List<ChasData> PushData = new List<ChasData>();
                foreach (var x in CorrectorChasData)
                {
                    if (IsPresentChasData(x, dbData))
                        continue;

                    ChasData Data = new ChasData();

                    Data.Avariya = (int)x.Avariya;
                    Data.CorrectorId = CurrentCorrector.CorrectorId;
                    Data.Date = x.Date;
                    Data.P = x.P;
                    Data.T = x.T;
                    Data.Vc = x.Vc;
                    Data.Vc_narast = x.Vc_narast;
                    Data.Vp = x.Vp;
                    Data.Vp_narast = x.Vp_narast;

                    // The ratio is set only when Vp is nonzero, so Vc 120 and Vp 100 give 1.2.
                    // When Vp is zero, Kkop keeps the default of a new ChasData.
                    if (Data.Vp != 0)
                        Data.Kkop = Data.Vc / Data.Vp;

                    PushData.Add(Data);
                }

                Status = "Запись часовых данных в базу.";
                // The pause keeps this stage text visible to polling callers before the write
                // starts.
                Thread.Sleep(1000);
                if (!ChasData.SetInDatabase(PushData))
                    return false;
            }

            // Mirrors the hourly block, but uses SutData for the query, the duplicate check and
            // the insert.
            if (CorrectorSutData.Count > 0)
            {
                DateTime dateTo = CorrectorSutData.Max(r => r.Date), dateFrom = CorrectorSutData.Min(r => r.Date);
                var dbData = SutData.FromDatabase(CurrentCorrector.CorrectorId, dateFrom, dateTo);

                List<SutData> PushData = new List<SutData>();
                foreach (var x in CorrectorSutData)
                {
                    if (IsPresentSutData(x, dbData))
                        continue;

                    SutData Data = new SutData();

                    Data.Avariya = (int)x.Avariya;
                    Data.CorrectorId = CurrentCorrector.CorrectorId;
                    Data.Date = x.Date;
                    Data.P = x.P;
                    Data.T = x.T;
                    Data.Vc = x.Vc;
                    Data.Vc_narast = x.Vc_narast;
                    Data.Vp = x.Vp;
                    Data.Vp_narast = x.Vp_narast;

                    if (Data.Vp != 0)
                        Data.Kkop = Data.Vc / Data.Vp;

                    PushData.Add(Data);
                }

                Status = "Запись суточных данных в базу.";
                Thread.Sleep(1000);
                if (!SutData.SetInDatabase(PushData))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A row counts as stored when any database row has exactly the same Date, time of day
        /// included. Other fields are not compared.
        /// </summary>
        bool IsPresentChasData(MainData Data, List<ChasData> DataInDB)
        {
            if (DataInDB.Where(r => r.Date == Data.Date).ToList().Count != 0)
                return true;
            else
                return false;
        }

        bool IsPresentSutData(MainData Data, List<SutData> DataInDB)
        {
            if (DataInDB.Where(r => r.Date == Data.Date).ToList().Count != 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Makes up to three attempts. The session is closed after each failed attempt so the next
        /// one starts from a closed state.
        /// </summary>
        bool TryToOpenSession()
        {
            for (int j = 0; j < 3; j++)
            {
                if (CurrentICorrector.OpenSession())
                    return true;

                CurrentICorrector.CloseSession();
            }

            return false;
        }

        /// <summary>
        /// EK260 and SevcD get daily rows by folding the hourly rows already read, so only one
        /// archive request goes to the device. Other types read their daily archive for the same
        /// period.
        /// </summary>
        void GetCorrectorSutAndChasData()
        {
            CorrectorChasData = CurrentICorrector.GetChasData(DateFrom, DateTo);

            switch (CurrentCorrector.Type)
            {
                case CorrectorType.EK260:
                    CorrectorSutData = EK260.ConvertChasToSut(CorrectorChasData);

                    break;

                case CorrectorType.SevcD:
                    CorrectorSutData = SevcD.ConvertChasToSut(CorrectorChasData, 10);

                    break;

                default:
                    CorrectorSutData = CurrentICorrector.GetSutData(DateFrom, DateTo);

                    break;
            }
        }

        /// <summary>
        /// ByFirst reads from the first of the current month, or from the first of the previous
        /// month during the first five days, up to now. On the 3rd that is the 1st of last month;
        /// on the 10th it is the 1st of this month. LastRead spans whole hours from the last read
        /// to the current hour, limited to six months when the gap exceeds 200 days. Select keeps
        /// DateFrom and moves DateTo to 10:00 on the day after the chosen end.
        /// </summary>
        void CalculateDates()
        {
            switch ((ReadingIntervalType)Enum.Parse(typeof(ReadingIntervalType), Properties.Settings.Default.ReadingIntervalType))
            {
                case ReadingIntervalType.ByFirst:
                    DateTime now = DateTime.Now;
                    if (now.Day <= 5)
                    {
                        DateTime prev = now.AddMonths(-1);
                        DateFrom = new DateTime(prev.Year, prev.Month, 1, 0, 0, 0);
                    }
                    else
                    {
                        DateFrom = new DateTime(now.Year, now.Month, 1, 0, 0, 0);
                    }


                    DateTo = now;
                    break;

                case ReadingIntervalType.LastRead:

                    DateFrom = CurrentCorrector.LastReadDate;
                    // Truncates to the hour, so a last read at 14:37 restarts at 14:00 and the
                    // partial hour is read again. The duplicate check in SetDataInDB skips rows
                    // that are already stored.
                    DateFrom = new DateTime(DateFrom.Year, DateFrom.Month, DateFrom.Day, DateFrom.Hour, 0, 0);
                    DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);

                    if ((DateTime.Now - DateFrom).Days > 200)
                        DateFrom = DateTo.AddMonths(-6);

                    break;

                case ReadingIntervalType.Select:
                    DateTime L = DateTo.AddDays(1);
                    DateTo = new DateTime(L.Year, L.Month, L.Day, 10, 0, 0);
                    break;
            }
        }

        /// <summary>
        /// Raised when a read ends, either from BreakTimer_Tick after the worker finishes or
        /// directly from StopReading.
        /// </summary>
        public delegate void EndReadingHandler();
        public event EndReadingHandler EndReading;
    }
}
