using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Velvarex;
using Xunit;

namespace LocalDisp.Tests
{
    /// <summary>
    /// A stand-in device of one type behind a socat pty, the way the start script attaches it.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Each instance gets a unique link path in the temp folder, so devices from different
        /// tests never share a port name.
        /// </summary>
        public readonly string Port = Path.Combine(Path.GetTempPath(), "localdisp-tty-" + Guid.NewGuid().ToString("N"));
        readonly Process socat;

        /// <summary>
        /// The lockCode argument is passed straight to the device process as its last argument;
        /// tests use it to pick a device behaviour such as "cr", "nopass", "stall", "nocurrent" or
        /// "blank".
        /// </summary>
        public StandIn(string type, string lockCode = "")
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInDevice.exe");
            // socat creates a raw pty without echo, links it at Port and runs the device under
            // mono, which gets the same link path so both ends agree.
            socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + Port + ",raw,echo=0 \"EXEC:mono " + exe + " " + type + " " + Port + " " + lockCode + "\"") { UseShellExecute = false });
            // Polls up to 50 times at 100 ms, about five seconds, for the link to appear; if it
            // never does, the constructor still returns and the later read fails instead.
            for (int i = 0; i < 50 && !File.Exists(Port); i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            // Killing socat ends the pty, and waiting for exit means the next test starts without
            // this process still running.
            socat.Kill();
            socat.WaitForExit();
        }
    }

    public class ReadingTests
    {
        /// <summary>
        /// Captured once when the class loads, so every date computed in these tests shares the
        /// same midnight.
        /// </summary>
        internal static readonly DateTime Today = DateTime.Today;

        public ReadingTests()
        {
            // xUnit builds a new instance for each test, so this gives each test its own database
            // and undoes setting changes made by earlier tests.
            NewDatabaseAndSettings();
        }

        /// <summary>A new database, and current values and archives read over a Select period.</summary>
        internal static void NewDatabaseAndSettings()
        {
            MainForm.OpenDatabase(Path.Combine(Path.GetTempPath(), "localdisp-" + Guid.NewGuid().ToString("N") + ".sdf"));
            Properties.Settings.Default.IsCurrentReading = true;
            Properties.Settings.Default.IsArhivReading = true;
            // Select makes the worker use the dates passed to its constructor, which
            // ReadingIntervalTypesGiveTheirPeriods checks first.
            Properties.Settings.Default.ReadingIntervalType = ReadingIntervalType.Select.ToString();
        }

        /// <summary>Stores a corrector with the dialog's port defaults and loads it back.</summary>
        internal static Corrector Stored(CorrectorType type, string port, int baudrate, int dataBits, Parity parity, bool isUseLock = false, string lockCode = "")
        {
            // Fails the test at once if the save is refused, rather than later with a confusing
            // lookup error.
            Assert.True(new Corrector { Type = type, ComName = port, ComBaundrate = baudrate, ComDataBits = dataBits, ComParity = parity, IsUseLock = isUseLock, Lock = lockCode }.SetInDatabase());
            // Reloads by port name, which is unique per StandIn, so the returned corrector carries
            // the Id assigned by the database.
            return Corrector.FromDatabase().Single(c => c.ComName == port);
        }

        /// <summary>Runs a read as MainForm does, pumping messages until EndReading; returns the status texts seen.</summary>
        internal static List<string> Read(CorrectorWorker worker, Action whileReading = null)
        {
            // The EndReading handler and the loop share this flag; the loop only stops once the
            // worker signals the end or three minutes pass.
            bool ended = false;
            List<string> statuses = new List<string>();
            worker.EndReading += () => ended = true;
            worker.StartReading();
            Stopwatch watch = Stopwatch.StartNew();
            while (!ended && watch.Elapsed < TimeSpan.FromMinutes(3))
            {
                // Application.DoEvents processes queued window messages while the loop waits.
                Application.DoEvents();
                string status = worker.GetStatus();
                // Records a status only when it differs from the last one recorded, so repeated
                // polls of the same text add one entry; for example A, A, B, A gives A, B, A.
                if (statuses.LastOrDefault() != status)
                    statuses.Add(status);
                // The callback runs once, on the first pass after two seconds, and is then
                // cleared; tests use it to act in the middle of a read.
                if (whileReading != null && watch.Elapsed > TimeSpan.FromSeconds(2))
                {
                    whileReading();
                    whileReading = null;
                }
                Thread.Sleep(20);
            }
            Assert.True(ended, "the read did not end");
            return statuses;
        }

        internal static List<string> ReadLastTwoDays(Corrector corrector)
        {
            // Both test dates are fixed relative to Today, so the expected rows can be computed
            // from the same values.
            return Read(new CorrectorWorker(corrector, Today.AddDays(-2), Today.AddDays(-1)));
        }

        internal static void AssertRead(Corrector before, string correctorId, Func<Corrector, bool> lastValues)
        {
            Corrector after = Corrector.FromDatabase(before.Id);
            Assert.Equal(correctorId, after.CorrectorId);
            // Serial is expected to be the text after the first underscore, for example
            // "Corus_26041977" gives "26041977"; with no underscore IndexOf gives -1 and the whole
            // id is expected.
            Assert.Equal(correctorId.Substring(correctorId.IndexOf('_') + 1), after.Serial);
            Assert.True(lastValues(after), "last values");
            // The read must have set LastReadDate within the last five minutes.
            Assert.True((DateTime.Now - after.LastReadDate).TotalMinutes < 5, "read date");
        }

        [Fact]
        public void CorusReadStoresValuesAndArchivesOnce()
        {
            using (StandIn device = new StandIn("Corus"))
            {
                Corrector corrector = Stored(CorrectorType.Corus, device.Port, 9600, 8, Parity.None);
                ReadLastTwoDays(corrector);

                AssertRead(corrector, "Corus_26041977", c => c.LastVp_narast > 50000 && c.LastVc_narast > 62500 && c.LastP > 1.2 && c.LastT >= 10 && c.LastQp == 16);
                List<ChasData> hours = ChasData.FromDatabase().OrderBy(r => r.Date).ToList();
                // Under Select the read ends at 10:00 today, or at the current whole hour if that
                // is still earlier, for example 08:00 when the clock shows 08:40.
                DateTime last = DateTime.Now < Today.AddHours(10) ? new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0) : Today.AddHours(10);
                Assert.Equal(Today.AddDays(-2), hours.First().Date);
                Assert.Equal(last, hours.Last().Date);
                // The range is inclusive at both ends: from midnight two days ago to 10:00 today
                // is 58 hours, so 59 rows.
                Assert.Equal((int)(last - Today.AddDays(-2)).TotalHours + 1, hours.Count);
                ChasData three = hours.First(r => r.Date.Hour == 3), four = hours.First(r => r.Date.Hour == 4);
                Assert.Equal(new[] { 16, 20, 1.25, 8 }, new double[] { three.Vp, three.Vc, three.Kkop, three.Avariya });
                Assert.Equal(0, four.Avariya);
                Assert.Equal(1.23, three.P, 3);
                Assert.Equal(11.5, three.T, 3);
                List<SutData> days = SutData.FromDatabase().OrderBy(r => r.Date).ToList();
                Assert.Equal(Today.AddDays(-2).AddHours(10), days.First().Date);
                // Day totals of 384 and 480 are 24 times the hour-3 volumes of 16 and 20.
                Assert.Equal(new[] { 384.0, 480 }, new[] { days[0].Vp, days[0].Vc });

                // A second read of the same period must add no rows, so already stored hours and
                // days are not duplicated.
                ReadLastTwoDays(Corrector.FromDatabase(corrector.Id));
                Assert.Equal(hours.Count, ChasData.FromDatabase().Count);
                Assert.Equal(days.Count, SutData.FromDatabase().Count);
            }
        }

        [Fact]
        public void SevcDReadStoresValuesAndDaysFoldedFromHours()
        {
            using (StandIn device = new StandIn("SevcD"))
            {
                Corrector corrector = Stored(CorrectorType.SevcD, device.Port, 1200, 7, Parity.Even);
                ReadLastTwoDays(corrector);

                AssertRead(corrector, "SevcD_2604197", c => c.LastVp_narast > 50000 && c.LastVc_narast > 62500 && c.LastP > 1.2 && c.LastT >= 10 && c.LastT < 30 && c.LastQc == 20);
                List<ChasData> hours = ChasData.FromDatabase().OrderBy(r => r.Date).ToList();
                // For this device the stored hours reach back at least four days, earlier than the
                // requested period.
                Assert.True(hours.First().Date <= Today.AddDays(-4));
                ChasData three = hours.First(r => r.Date.Hour == 3), four = hours.First(r => r.Date.Hour == 4);
                Assert.Equal(new[] { 16, 20, 8.0 }, new double[] { three.Vp, three.Vc, three.Avariya });
                Assert.Equal(0, four.Avariya);
                Assert.Equal(1.23, three.P, 3);
                List<SutData> days = SutData.FromDatabase().OrderBy(r => r.Date).ToList();
                Assert.True(days.Count >= 3);
                // Every day row is stamped at 10:00, matching the day rows of the Corus test.
                Assert.All(days, d => Assert.Equal(10, d.Date.Hour));
                // The day alarm value 8 matches the hour-3 alarm value.
                Assert.Equal(new[] { 384.0, 480, 8 }, new double[] { days[0].Vp, days[0].Vc, days[0].Avariya });
            }
        }

        [Fact]
        public void PortThatDoesNotExistEndsWithNothingStored()
        {
            // No StandIn is started, so opening this path fails before any exchange with a device.
            Corrector corrector = Stored(CorrectorType.Corus, "/tmp/localdisp-no-such-port", 9600, 8, Parity.None);
            List<string> statuses = ReadLastTwoDays(corrector);

            Assert.Contains("Ошибка открытия сессии.", statuses);
            // An empty Serial shows that the corrector record was not updated by the failed read.
            Assert.Equal("", Corrector.FromDatabase(corrector.Id).Serial);
            Assert.Empty(ChasData.FromDatabase());
        }

        [Fact]
        public void MinicorSignOnAcceptsAnIdentLineEndedByCarriageReturn()
        {
            // With archives off only current values are read, so the test covers the sign-on and
            // current read alone.
            Properties.Settings.Default.IsArhivReading = false;
            foreach (CorrectorType type in new[] { CorrectorType.Corus, CorrectorType.SevcD })
                using (StandIn device = new StandIn(type.ToString(), "cr"))
                {
                    Corrector corrector = Stored(type, device.Port, 9600, 8, Parity.None);
                    ReadLastTwoDays(corrector);
                    Assert.StartsWith(type + "_", Corrector.FromDatabase(corrector.Id).CorrectorId);
                }
        }

        [Fact]
        public void MinicorSignOnThatGetsNoAnswerToPassRestoresThePortSettings()
        {
            foreach (CorrectorType type in new[] { CorrectorType.Corus, CorrectorType.SevcD })
                using (StandIn device = new StandIn(type.ToString(), "nopass"))
                {
                    // The port is set to 1200 baud, 7 data bits and even parity before the driver
                    // touches it, so the check below can compare against these exact values.
                    SerialPort port = new SerialPort(device.Port, 1200, Parity.Even, 7, StopBits.One);
                    ICorrector driver = type == CorrectorType.Corus ? (ICorrector)new Corus(port) : new SevcD(port);
                    // The driver is used directly without a worker; the device in "nopass" mode
                    // makes OpenSession return false.
                    Assert.False(driver.OpenSession());
                    Assert.Equal(new object[] { 1200, 7, Parity.Even }, new object[] { port.BaudRate, port.DataBits, port.Parity });
                }
        }

        [Fact]
        public void CorusArchiveThatCannotBeReadWholeStoresNothingAndClosesThePort()
        {
            foreach (Tuple<string, string> mode in new[] { Tuple.Create("stall", "Ошибка. Считаны не все данные."), Tuple.Create("nocurrent", "Ошибка. Считаны не все данные."), Tuple.Create("blank", "Системная ошибка. Перезапустите программу.") })
                using (StandIn device = new StandIn("Corus", mode.Item1))
                {
                    Corrector corrector = Stored(CorrectorType.Corus, device.Port, 9600, 8, Parity.None);
                    CorrectorWorker worker = new CorrectorWorker(corrector, Today.AddDays(-2), Today.AddDays(-1));

                    Assert.Contains(mode.Item2, Read(worker));
                    Assert.Equal("", Corrector.FromDatabase(corrector.Id).Serial);
                    Assert.Empty(ChasData.FromDatabase());
                    // ReadingPort is private, so reflection is used to confirm the worker closed
                    // it after the failure; the mode name labels the assertion when it fails.
                    Assert.False(((SerialPort)typeof(CorrectorWorker).GetField("ReadingPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker)).IsOpen, mode.Item1);
                }
        }

        [Fact]
        public void ReadWhoseDatabaseWriteFailsSaysSo()
        {
            // Archives are off, so only current values are read before the write is attempted.
            Properties.Settings.Default.IsArhivReading = false;
            using (StandIn device = new StandIn("Corus"))
            {
                Corrector corrector = Stored(CorrectorType.Corus, device.Port, 9600, 8, Parity.None);
                // The file path is taken by stripping the "Data Source=" prefix, which assumes the
                // connection string has exactly that form.
                string file = LocalDatabase.ConnectionString.Substring("Data Source=".Length);

                // The database file is deleted through the Read callback about two seconds into
                // the read, so the later write fails and its status text must appear.
                Assert.Contains("Ошибка записи в базу данных.", Read(new CorrectorWorker(corrector, Today.AddDays(-2), Today.AddDays(-1)), () => File.Delete(file)));
            }
        }

        [Fact]
        public void StopReadingEndsReadInProgress()
        {
            using (StandIn device = new StandIn("Corus"))
            {
                Corrector corrector = Stored(CorrectorType.Corus, device.Port, 9600, 8, Parity.None);
                CorrectorWorker worker = new CorrectorWorker(corrector, Today.AddDays(-2), Today.AddDays(-1));
                Stopwatch watch = Stopwatch.StartNew();
                // StopReading is passed as the mid-read callback, so it runs about two seconds
                // after the read starts.
                Read(worker, worker.StopReading);

                // With the stop at about two seconds, the read must end within four seconds in
                // all.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));
                // Waits two more seconds so that any late write from the stopped read would show
                // up in the checks below.
                Thread.Sleep(2000);
                Assert.Equal("", Corrector.FromDatabase(corrector.Id).Serial);
                Assert.Empty(ChasData.FromDatabase());
            }
        }

        static Tuple<DateTime, DateTime> Period(CorrectorWorker worker)
        {
            // CalculateDates is private and sets the private DateFrom and DateTo fields, which are
            // then read back by reflection.
            typeof(CorrectorWorker).GetMethod("CalculateDates", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, null);
            Func<string, DateTime> field = name => (DateTime)typeof(CorrectorWorker).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);
            return Tuple.Create(field("DateFrom"), field("DateTo"));
        }

        [Fact]
        public void ReadingIntervalTypesGiveTheirPeriods()
        {
            // Under Select the end is 10:00 today, not the day before that was passed in.
            Assert.Equal(Tuple.Create(Today.AddDays(-2), Today.AddHours(10)), Period(new CorrectorWorker(new Corrector(), Today.AddDays(-2), Today.AddDays(-1))));

            Properties.Settings.Default.ReadingIntervalType = ReadingIntervalType.LastRead.ToString();
            DateTime hour = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
            // LastRead starts at the last read time cut down to the whole hour, for example five
            // hours ago plus 37 minutes gives exactly five hours ago, and ends at the current
            // whole hour.
            Assert.Equal(Tuple.Create(hour.AddHours(-5), hour), Period(new CorrectorWorker(new Corrector { LastReadDate = hour.AddHours(-5).AddMinutes(37) })));
            // A corrector that was never read starts six months before the current hour.
            Assert.Equal(Tuple.Create(hour.AddMonths(-6), hour), Period(new CorrectorWorker(new Corrector())));

            Properties.Settings.Default.ReadingIntervalType = ReadingIntervalType.ByFirst.ToString();
            // ByFirst starts on the first of this month, or the first of last month while today is
            // still day 5 or earlier; on day 3 the start falls in the previous month, on day 6 in
            // this one.
            DateTime first = Today.AddDays(1 - Today.Day).AddMonths(Today.Day <= 5 ? -1 : 0);
            Tuple<DateTime, DateTime> byFirst = Period(new CorrectorWorker(new Corrector()));
            Assert.Equal(first, byFirst.Item1);
            // The end of a ByFirst period is the current time, so it is compared within five
            // seconds rather than exactly.
            Assert.True((DateTime.Now - byFirst.Item2).TotalSeconds < 5);
        }
    }
}
