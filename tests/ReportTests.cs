/*
 * Tests that store hour and day rows in a fresh database and check which of them the report
 * builders put into a ReportDataSet, along with the report info and the alarm texts and flags.
 * Store builds rows of any row type through dynamic member access and saves them with the save
 * method it is given; Rows reads a filled table back as typed rows. The expected rows show the
 * time windows each report takes from DateFrom and DateTo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velvarex;
using Xunit;

namespace LocalDisp.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Only Corus_1 is listed, so rows stored for any other id must stay out of the reports.
        /// </summary>
        readonly List<Corrector> correctors = new List<Corrector> { new Corrector { CorrectorId = "Corus_1", Serial = "1", Type = CorrectorType.Corus } };
        readonly DispReport.ReportParams param = new DispReport.ReportParams { DateFrom = new DateTime(2026, 3, 5), DateTo = new DateTime(2026, 3, 7), IsChart = true };

        public ReportTests()
        {
            MainForm.OpenDatabase(Path.Combine(Path.GetTempPath(), "localdisp-" + Guid.NewGuid().ToString("N") + ".sdf"));
        }

        static List<T> Rows<T>(System.Data.DataTable table)
        {
            return table.Rows.Cast<T>().ToList();
        }

        /// <summary>
        /// The row type must expose CorrectorId, Date and Avariya; with dynamic these are resolved
        /// only at run time, so a missing member fails when the test runs.
        /// </summary>
        static void Store<T>(Func<List<T>, bool> save, string id, int avariya, params DateTime[] dates) where T : new()
        {
            List<T> rows = new List<T>();
            foreach (DateTime date in dates)
            {
                dynamic row = new T();
                row.CorrectorId = id;
                row.Date = date;
                row.Avariya = avariya;
                rows.Add((T)row);
            }
            // The save must report success, otherwise the report checks below would test an empty
            // table.
            Assert.True(save(rows));
        }

        [Fact]
        public void DailyReportTakesTheWindowShiftedOneDay()
        {
            // Rows at 9:00 and 10:00 on the day after DateFrom and at 10:00 and 11:00 on the day
            // after DateTo; only the two 10:00 rows are expected, one day after each end of the
            // range.
            Store<SutData>(SutData.SetInDatabase, "Corus_1", 0x14, new DateTime(2026, 3, 6, 9, 0, 0), new DateTime(2026, 3, 6, 10, 0, 0), new DateTime(2026, 3, 8, 10, 0, 0), new DateTime(2026, 3, 8, 11, 0, 0));
            // This row lies inside the range but belongs to a corrector that was not passed in, so
            // it must not appear.
            Store<SutData>(SutData.SetInDatabase, "Corus_2", 0, new DateTime(2026, 3, 7, 10, 0, 0));

            ReportDataSet ds = DispReport.FillSutReportDataSet(param, correctors);

            Assert.Equal(new DateTime(2026, 3, 5), Rows<ReportDataSet.ReportInfoRow>(ds.ReportInfo)[0].DateFrom);
            Assert.True(Rows<ReportDataSet.ReportInfoRow>(ds.ReportInfo)[0].IsChart);
            Assert.Equal("Corus", Rows<ReportDataSet.CorrectorInfoRow>(ds.CorrectorInfo)[0].CorrectorType);
            Assert.Equal(new[] { new DateTime(2026, 3, 6, 10, 0, 0), new DateTime(2026, 3, 8, 10, 0, 0) }, Rows<ReportDataSet.CorrectorSutDataRow>(ds.CorrectorSutData).Select(r => r.Date));
            // The alarm value 0x14 is expected to turn into two alarm lines joined by
            // Environment.NewLine.
            Assert.Equal("Авария по температуре." + Environment.NewLine + "Авария по расходу.", Rows<ReportDataSet.CorrectorSutDataRow>(ds.CorrectorSutData)[0].Avariya);
        }

        [Fact]
        public void HourlyAndAlarmReportsTakeElevenToTenNextDay()
        {
            DateTime day = new DateTime(2026, 3, 5);
            // Rows at 10:00, 11:00, 34:00 and 35:00 counted from midnight of the day, so the two
            // ends of the window are tested on both sides.
            Store<ChasData>(ChasData.SetInDatabase, "Corus_1", 0x0C, day.AddHours(10), day.AddHours(11), day.AddHours(34), day.AddHours(35));
            Store<ChasData>(ChasData.SetInDatabase, "Corus_1", 0x20, day.AddHours(12));
            Store<ChasData>(ChasData.SetInDatabase, "Corus_1", 0, day.AddHours(13));
            DispReport.ReportParams oneDay = param;
            oneDay.DateTo = day;

            ReportDataSet chas = DispReport.FillChasReportDataSet(oneDay, correctors);
            Assert.Equal(day.AddHours(10), Rows<ReportDataSet.ReportInfoRow>(chas.ReportInfo)[0].DateTo);
            // The hourly window runs from 11:00 on the day to 10:00 on the next, hour 34; hours 10
            // and 35 fall outside it.
            Assert.Equal(new[] { 11, 12, 13, 34 }, Rows<ReportDataSet.CorrectorChasDataRow>(chas.CorrectorChasData).Select(r => (int)(r.Date - day).TotalHours));
            // Index 2 is the hour-13 row, whose zero alarm value gives empty text.
            Assert.Equal("", Rows<ReportDataSet.CorrectorChasDataRow>(chas.CorrectorChasData)[2].Avariya);

            ReportDataSet avariya = DispReport.FillAvariyaReportDataSet(oneDay, correctors);
            // The alarm report keeps only rows with a nonzero alarm value, so hour 13 drops out.
            Assert.Equal(new[] { 11, 12, 34 }, Rows<ReportDataSet.AvariyaDataRow>(avariya.AvariyaData).Select(r => (int)(r.Date - day).TotalHours));
            List<ReportDataSet.AvariyaDataRow> alarms = Rows<ReportDataSet.AvariyaDataRow>(avariya.AvariyaData);
            ReportDataSet.AvariyaDataRow pq = alarms[0], other = alarms[1];
            // The flag assertions expect 0x0C to set only the pressure and flow flags, while 0x20
            // in the next row sets none of these five flags.
            Assert.Equal(new[] { false, true, true, false, false }, new[] { pq.IsAvT, pq.IsAvP, pq.IsAvQ, pq.IsAvDate, pq.IsAvU });
            Assert.Equal(new[] { false, false, false, false, false }, new[] { other.IsAvT, other.IsAvP, other.IsAvQ, other.IsAvDate, other.IsAvU });
        }
    }
}
