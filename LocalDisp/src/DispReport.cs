/*
 * Builds the in-memory ReportDataSet that the daily (Sut), hourly (Chas) and alarm (Avariya)
 * reports read. Each Fill method follows the same order. It adds one ReportInfo header row from
 * ReportParams and one CorrectorInfo row per selected corrector. It then loads readings from
 * Velvarex.SutData or Velvarex.ChasData for a time window derived from the chosen days, and copies
 * them into that report's data table. Alarm codes are bit sets: GetAvariya turns them into text
 * lines for the daily and hourly tables. The alarm report instead splits them into separate
 * boolean columns.
 */
using System;
using System.Collections.Generic;

namespace LocalDisp
{
    public enum ReadingIntervalType
    {
        ByFirst,
        LastRead,
        Select
    }

    public enum ReportType
    {
        Sut,
        Chas,
        Avariya
    }

    public class DispReport
    {
        /// <summary>
        /// Passed by value into each Fill method. IsChart and IsSelectAvaries are only copied into
        /// the header row; the Fill methods do not branch on them.
        /// </summary>
        public struct ReportParams
        {
            public DateTime DateFrom;
            public DateTime DateTo;
            public bool IsChart;
            public bool IsSelectAvaries;
        }

        /// <summary>
        /// Daily report: the header keeps the dates exactly as passed in, but readings are queried
        /// for a window shifted one day later.
        /// </summary>
        public static ReportDataSet FillSutReportDataSet(ReportParams Params, List<Velvarex.Corrector> Correctors)
        {
            ReportDataSet ds = new ReportDataSet();
            ReportDataSet.ReportInfoRow rir = ds.ReportInfo.NewReportInfoRow();
            rir.DateFrom = Params.DateFrom;
            rir.DateTo = Params.DateTo;
            rir.IsAvariaSelect = Params.IsSelectAvaries;
            rir.IsChart = Params.IsChart;
            ds.ReportInfo.AddReportInfoRow(rir);

            ReportDataSet.CorrectorInfoRow cir;
            foreach (Velvarex.Corrector cor in Correctors)
            {
                cir = ds.CorrectorInfo.NewCorrectorInfoRow();
                cir.CorrectorId = cor.CorrectorId;
                cir.CorrectorType = cor.Type.ToString();
                cir.Id = cor.Id;
                cir.PostavshikName = cor.PostavshikName;
                cir.PotrebitelName = cor.PotrebitelName;
                cir.Serial = cor.Serial;

                ds.CorrectorInfo.AddCorrectorInfoRow(cir);
            }

            // Each daily reading is fetched by the 10:00 stamp of the following day. For example,
            // DateFrom on the 5th and DateTo on the 7th give a window from 10:00 on the 6th to
            // 10:00 on the 8th. AddDays handles month ends, so the 31st becomes the 1st of the
            // next month.
            DateTime DateFrom = new DateTime(Params.DateFrom.AddDays(1).Year, Params.DateFrom.AddDays(1).Month, Params.DateFrom.AddDays(1).Day, 10, 0, 0);
            DateTime DateTo = new DateTime(Params.DateTo.AddDays(1).Year, Params.DateTo.AddDays(1).Month, Params.DateTo.AddDays(1).Day, 10, 0, 0);

            // Readings come back already limited to the given correctors and window; every
            // returned row is copied, with no further filtering.
            List<Velvarex.SutData> sds = Velvarex.SutData.FromDatabase(DateFrom, DateTo, Correctors);

            ReportDataSet.CorrectorSutDataRow csr;
            foreach (Velvarex.SutData cs in sds)
            {
                csr = ds.CorrectorSutData.NewCorrectorSutDataRow();
                // The raw code is stored as readable text, one line per set flag, instead of the
                // number.
                csr.Avariya = GetAvariya(cs.Avariya);
                csr.CorrectorId = cs.CorrectorId;
                csr.Date = cs.Date;
                csr.Id = cs.Id;
                csr.Kkop = cs.Kkop;
                csr.P = cs.P;
                csr.Q = cs.Q;
                csr.T = cs.T;
                csr.Vc = cs.Vc;
                csr.Vc_narast = cs.Vc_narast;
                csr.Vp = cs.Vp;
                csr.Vp_narast = cs.Vp_narast;

                ds.CorrectorSutData.AddCorrectorSutDataRow(csr);

            }

            return ds;

        }

        /// <summary>
        /// Hourly report: unlike the daily one, the header shows both chosen days at 10:00.
        /// </summary>
        public static ReportDataSet FillChasReportDataSet(ReportParams Params, List<Velvarex.Corrector> Correctors)
        {
            ReportDataSet ds = new ReportDataSet();
            ReportDataSet.ReportInfoRow rir = ds.ReportInfo.NewReportInfoRow();
            rir.DateFrom = new DateTime(Params.DateFrom.Year, Params.DateFrom.Month, Params.DateFrom.Day, 10, 0, 0);
            rir.DateTo = new DateTime(Params.DateTo.Year, Params.DateTo.Month, Params.DateTo.Day, 10, 0, 0);
            rir.IsAvariaSelect = Params.IsSelectAvaries;
            rir.IsChart = Params.IsChart;
            ds.ReportInfo.AddReportInfoRow(rir);

            ReportDataSet.CorrectorInfoRow cir;
            foreach (Velvarex.Corrector cor in Correctors)
            {
                cir = ds.CorrectorInfo.NewCorrectorInfoRow();
                cir.CorrectorId = cor.CorrectorId;
                cir.CorrectorType = cor.Type.ToString();
                cir.Id = cor.Id;
                cir.PostavshikName = cor.PostavshikName;
                cir.PotrebitelName = cor.PotrebitelName;
                cir.Serial = cor.Serial;

                ds.CorrectorInfo.AddCorrectorInfoRow(cir);
            }

            // Hourly readings cover from 11:00 on DateFrom to 10:00 on the day after DateTo. For
            // example, the 5th to the 5th yields 11:00 on the 5th through 10:00 on the 6th, which
            // is 24 hourly stamps.
            DateTime DateFrom = new DateTime(Params.DateFrom.Year, Params.DateFrom.Month, Params.DateFrom.Day, 11, 0, 0);
            DateTime DateTo = new DateTime(Params.DateTo.AddDays(1).Year, Params.DateTo.AddDays(1).Month, Params.DateTo.AddDays(1).Day, 10, 0, 0);

            List<Velvarex.ChasData> cds = Velvarex.ChasData.FromDatabase(DateFrom, DateTo, Correctors);

            ReportDataSet.CorrectorChasDataRow ccr;
            foreach (Velvarex.ChasData cc in cds)
            {
                ccr = ds.CorrectorChasData.NewCorrectorChasDataRow();
                ccr.Avariya = GetAvariya(cc.Avariya);
                ccr.CorrectorId = cc.CorrectorId;
                ccr.Date = cc.Date;
                ccr.Id = cc.Id;
                ccr.Kkop = cc.Kkop;
                ccr.P = cc.P;
                ccr.Q = cc.Q;
                ccr.T = cc.T;
                ccr.Vc = cc.Vc;
                ccr.Vc_narast = cc.Vc_narast;
                ccr.Vp = cc.Vp;
                ccr.Vp_narast = cc.Vp_narast;

                ds.CorrectorChasData.AddCorrectorChasDataRow(ccr);
            }

            return ds;
        }

        /// <summary>
        /// Alarm report: it uses the same header and the same hourly window as
        /// FillChasReportDataSet, but keeps only readings that carry an alarm code.
        /// </summary>
        public static ReportDataSet FillAvariyaReportDataSet(ReportParams Params, List<Velvarex.Corrector> Correctors)
        {
            ReportDataSet ds = new ReportDataSet();
            ReportDataSet.ReportInfoRow rir = ds.ReportInfo.NewReportInfoRow();
            rir.DateFrom = new DateTime(Params.DateFrom.Year, Params.DateFrom.Month, Params.DateFrom.Day, 10, 0, 0);
            rir.DateTo = new DateTime(Params.DateTo.Year, Params.DateTo.Month, Params.DateTo.Day, 10, 0, 0);
            rir.IsAvariaSelect = Params.IsSelectAvaries;
            rir.IsChart = Params.IsChart;
            ds.ReportInfo.AddReportInfoRow(rir);

            ReportDataSet.CorrectorInfoRow cir;
            foreach (Velvarex.Corrector cor in Correctors)
            {
                cir = ds.CorrectorInfo.NewCorrectorInfoRow();
                cir.CorrectorId = cor.CorrectorId;
                cir.CorrectorType = cor.Type.ToString();
                cir.Id = cor.Id;
                cir.PostavshikName = cor.PostavshikName;
                cir.PotrebitelName = cor.PotrebitelName;
                cir.Serial = cor.Serial;

                ds.CorrectorInfo.AddCorrectorInfoRow(cir);
            }

            DateTime DateFrom = new DateTime(Params.DateFrom.Year, Params.DateFrom.Month, Params.DateFrom.Day, 11, 0, 0);
            DateTime DateTo = new DateTime(Params.DateTo.AddDays(1).Year, Params.DateTo.AddDays(1).Month, Params.DateTo.AddDays(1).Day, 10, 0, 0);

            // The alarm list is built from hourly readings, not daily ones.
            List<Velvarex.ChasData> cds = Velvarex.ChasData.FromDatabase(DateFrom, DateTo, Correctors);

            ReportDataSet.AvariyaDataRow adr;

            foreach (Velvarex.ChasData cd in cds)
            {
                // Readings with code 0 produce no row at all.
                if (cd.Avariya != 0)
                {
                    adr = ds.AvariyaData.NewAvariyaDataRow();
                    // Each bit sets its own column: 0x10 temperature, 0x08 pressure, 0x04 flow,
                    // 0x02 clock change, 0x01 battery. For example, code 0x0C sets IsAvP and
                    // IsAvQ. A nonzero code with none of these five bits still adds a row, with
                    // only the corrector and date filled.
                    if ((cd.Avariya & 0x10) != 0)
                    {
                        adr.IsAvT = true;
                    }

                    if ((cd.Avariya & 0x8) != 0)
                    {
                        adr.IsAvP = true;
                    }

                    if ((cd.Avariya & 0x4) != 0)
                    {
                        adr.IsAvQ = true;
                    }

                    if ((cd.Avariya & 0x2) != 0)
                    {
                        adr.IsAvDate = true;
                    }

                    if ((cd.Avariya & 0x1) != 0)
                    {
                        adr.IsAvU = true;
                    }

                    // The corrector id links each alarm row back to its CorrectorInfo row.
                    adr.CorrectorId = cd.CorrectorId;
                    adr.Date = cd.Date;

                    ds.AvariyaData.AddAvariyaDataRow(adr);
                }

            }

            return ds;

        }


        /// <summary>
        /// Checks the same five bits as the alarm report, from 0x10 down to 0x01, so the text
        /// always lists them in that fixed order.
        /// </summary>
        static private string GetAvariya(int Code)
        {
            String res = "";
            if ((Code & 0x10) != 0)
            {
                res += "Авария по температуре.";
            }


            if ((Code & 0x08) != 0)
            {
                // A line break goes in only when earlier text exists, so there is never a leading
                // separator. For example, 0x14 gives the temperature line, then a newline, then
                // the flow line.
                if (!string.IsNullOrEmpty(res))
                {
                    res += Environment.NewLine;
                }

                res += "Авария по давлению.";
            }

            if ((Code & 0x04) != 0)
            {
                if (!string.IsNullOrEmpty(res))
                {
                    res += Environment.NewLine;
                }

                res += "Авария по расходу.";
            }

            if ((Code & 0x02) != 0)
            {
                if (!string.IsNullOrEmpty(res))
                {
                    res += Environment.NewLine;
                }

                res += "Перевод часов.";
            }

            if ((Code & 0x01) != 0)
            {
                if (!string.IsNullOrEmpty(res))
                {
                    res += Environment.NewLine;
                }

                res += "Низкое напряжение аккумулятора.";
            }

            // Returns an empty string when none of the five bits is set, including for code 0.
            return res;
        }

    }
}
