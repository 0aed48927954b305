using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Velvarex;
using Xunit;
using static LocalDisp.Tests.ReadingTests;

namespace LocalDisp.Tests
{
    /// <summary>
    /// Reads of EK260, mElcor2, PRIZ and SPG741 correctors on their stand-in devices, through
    /// CorrectorWorker with current values and archives on, over a short Select period.
    /// </summary>
    public class MoreReadingTests
    {
        public MoreReadingTests()
        {
            NewDatabaseAndSettings();
        }

        static void AssertArchives(int hourlyVp, int dailyVp)
        {
            List<ChasData> hours = ChasData.FromDatabase().OrderBy(r => r.Date).ToList();
            // At least a full day of hourly rows must have arrived; the message shows the count on
            // failure.
            Assert.True(hours.Count >= 24, "hourly rows: " + hours.Count);
            Assert.All(hours, h => Assert.Equal(hourlyVp, h.Vp));
            Assert.Equal(8, hours.First(r => r.Date.Hour == 3).Avariya);
            Assert.Equal(0, hours.First(r => r.Date.Hour == 4).Avariya);
            List<SutData> days = SutData.FromDatabase();
            Assert.NotEmpty(days);
            Assert.All(days, d => Assert.Equal(10, d.Date.Hour));
            Assert.Equal(dailyVp, days[0].Vp);
        }

        [Fact]
        public void EK260ReadWithItsLockCodeStoresValuesAndDaysFoldedFromHours()
        {
            using (StandIn device = new StandIn("EK260", "12345678"))
            {
                // The device opens only with code 12345678, and the corrector is stored with the
                // lock on and that same code.
                Corrector corrector = Stored(CorrectorType.EK260, device.Port, 9600, 7, Parity.Even, true, "12345678");
                ReadLastTwoDays(corrector);

                // The corrector id is the type and the serial joined by an underscore; LastQp of
                // 16 matches the hourly Vp of 16.
                AssertRead(corrector, "EK260_26041977", c => c.LastVp_narast > 50000 && c.LastVc_narast > 62500 && c.LastP > 1.2 && c.LastT >= 10 && c.LastT < 30 && c.LastQp == 16);
                AssertArchives(16, 384);
                Assert.Equal("12345678", Corrector.FromDatabase(corrector.Id).Lock);
            }
        }

        [Fact]
        public void EK260LockOpenedOnlyByDefaultCodeIsReadOnRetryAndKeepsIt()
        {
            using (StandIn device = new StandIn("EK260", "00000000"))
            {
                // The stored code 12345 does not open the lock; only the default code does.
                Corrector corrector = Stored(CorrectorType.EK260, device.Port, 9600, 7, Parity.Even, true, "12345");
                List<string> statuses = ReadLastTwoDays(corrector);

                // On the retry with the default code the reader reports the closed lock, then goes
                // on reading.
                Assert.Contains("Ошибка. Замок потребителя закрыт. Используем стандартый код..", statuses);
                Corrector after = Corrector.FromDatabase(corrector.Id);
                Assert.Equal("EK260_26041977", after.CorrectorId);
                Assert.True(after.IsUseLock);
                // After the read, the default code that worked replaces the stored one, and the
                // lock stays on.
                Assert.Equal("00000000", after.Lock);
                Assert.NotEmpty(ChasData.FromDatabase());
            }
        }

        [Fact]
        public void EK260LockOpenedByNeitherCodeStoresNothing()
        {
            using (StandIn device = new StandIn("EK260", "777"))
            {
                // Stored without lock arguments, and the device accepts neither the stored code
                // nor the default one.
                Corrector corrector = Stored(CorrectorType.EK260, device.Port, 9600, 7, Parity.Even);
                List<string> statuses = ReadLastTwoDays(corrector);

                Assert.Contains("Ошибка открытия замка потребителя по умолчанию.", statuses);
                // The serial stays empty, so the corrector was never identified, and no hourly
                // rows were written.
                Assert.Equal("", Corrector.FromDatabase(corrector.Id).Serial);
                Assert.Empty(ChasData.FromDatabase());
            }
        }

        [Fact]
        public void mElcor2ReadStoresValuesAndBothArchivesFromTheDevice()
        {
            using (StandIn device = new StandIn("mElcor2"))
            {
                Corrector corrector = Stored(CorrectorType.mElcor2, device.Port, 2400, 8, Parity.None);
                ReadLastTwoDays(corrector);

                AssertRead(corrector, "mElcor2_26041977", c => c.LastVp_narast > 50000 && c.LastVc_narast > 62500 && c.LastP > 1.2 && c.LastT >= 10 && c.LastT < 30);
                AssertArchives(16, 384);
                // The earliest hourly row lies one hour before the start of the two-day period.
                Assert.Equal(Today.AddDays(-2).AddHours(-1), ChasData.FromDatabase().Min(r => r.Date));
            }
        }

        [Fact]
        public void mElcor2ArchiveReplyCutOffHalfwayIsReadWholeOnRetry()
        {
            using (StandIn device = new StandIn("mElcor2", "partial"))
            {
                ReadLastTwoDays(Stored(CorrectorType.mElcor2, device.Port, 2400, 8, Parity.None));
                AssertArchives(16, 384);
            }
        }

        [Fact]
        public void PRIZReadStoresItsRingsAndAPortThatCannotOpenStoresNothing()
        {
            using (StandIn device = new StandIn("PRIZ"))
            {
                Corrector corrector = Stored(CorrectorType.PRIZ, device.Port, 300, 7, Parity.Even);
                ReadLastTwoDays(corrector);

                AssertRead(corrector, "PRIZ_26041", c => c.LastVc_narast > 62500 && c.LastP > 1.2 && c.LastT >= 10 && c.LastT < 30 && c.LastQc == 20);
                AssertArchives(16, 384);
                // The newest hourly row is less than two hours old, so the archive was read up to
                // the device clock.
                Assert.True(ChasData.FromDatabase().Max(r => r.Date) > DateTime.Now.AddHours(-2));
            }

            int hours = ChasData.FromDatabase().Count;
            // A path with no port behind it cannot be opened; the read reports missing data and
            // stores neither a serial nor any hourly rows.
            Corrector unopened = Stored(CorrectorType.PRIZ, "/tmp/localdisp-no-such-port", 300, 7, Parity.Even);
            Assert.Contains("Ошибка. Считаны не все данные.", ReadLastTwoDays(unopened));
            Assert.Equal("", Corrector.FromDatabase(unopened.Id).Serial);
            Assert.Equal(hours, ChasData.FromDatabase().Count);

            using (StandIn stopped = new StandIn("PRIZ", "stop"))
                Assert.Contains("Ошибка. Считаны не все данные.", ReadLastTwoDays(Stored(CorrectorType.PRIZ, stopped.Port, 300, 7, Parity.Even)));
            Assert.Equal(hours, ChasData.FromDatabase().Count);
        }

        [Fact]
        public void PRIZDailyRecordOfALeapDayIsKept()
        {
            using (StandIn device = new StandIn("PRIZ", "clock=2029-02-20"))
                ReadLastTwoDays(Stored(CorrectorType.PRIZ, device.Port, 300, 7, Parity.Even));
            // A daily row dated 1 March 2028 at 10:00, the day after 29 February of that leap
            // year, must be among the stored days.
            Assert.Contains(SutData.FromDatabase(), d => d.Date == new DateTime(2028, 3, 1, 10, 0, 0));
        }

        [Fact]
        public void SPG741ReadStoresValuesAndArchivesRecordByRecord()
        {
            using (StandIn device = new StandIn("SPG741"))
            {
                Corrector corrector = Stored(CorrectorType.SPG741, device.Port, 1200, 7, Parity.Even);
                ReadLastTwoDays(corrector);

                AssertRead(corrector, "SPG741_26041977", c => c.LastVp_narast > 50000 && c.LastVc_narast > c.LastVp_narast && Math.Abs(c.LastP - 1.2) < 0.3 && c.LastT >= 10 && c.LastQc == 20);
                AssertArchives(16, 384);
                // The earliest hourly row falls exactly at the start of the two-day period.
                Assert.Equal(Today.AddDays(-2), ChasData.FromDatabase().Min(r => r.Date));
            }
        }

        [Fact]
        public void SPG741PressureInKgfPerSquareMetreIsReadInBar()
        {
            // Turning archive reading off limits the read to current values.
            Properties.Settings.Default.IsArhivReading = false;
            using (StandIn device = new StandIn("SPG741", "kgf"))
            {
                Corrector corrector = Stored(CorrectorType.SPG741, device.Port, 1200, 7, Parity.Even);
                ReadLastTwoDays(corrector);
                AssertRead(corrector, "SPG741_26041977", c => Math.Abs(c.LastP - 1.2) < 0.3);
            }
        }
    }
}
