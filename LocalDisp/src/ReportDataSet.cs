/*
 * The typed data set that DispReport fills for the report renderer: one ReportInfo header row, a
 * CorrectorInfo row per corrector, the daily and hourly rows, and the alarm rows with one flag
 * column per alarm bit. Each table makes rows of its own typed row class.
 */
using System;
using System.Data;

namespace LocalDisp
{
    /// <summary>
    /// Builds its five tables in code. Each table is a TypedTable subclass whose NewRow returns the
    /// matching row class, so the filling code gets typed properties on new rows. Bool flag columns
    /// default to false and every other column defaults to DBNull, so reading a typed property that
    /// was never set throws. The daily and hourly tables share one column list and one row base
    /// class, so their rows are filled and read the same way.
    /// </summary>
    public class ReportDataSet : DataSet
    {
        /// <summary>
        /// Each property is set once, in the constructor, to the same table object that is placed
        /// in Tables. A row added through the property is therefore part of the set.
        /// </summary>
        public ReportInfoDataTable ReportInfo { get; private set; }
        public CorrectorInfoDataTable CorrectorInfo { get; private set; }
        public CorrectorSutDataDataTable CorrectorSutData { get; private set; }
        public CorrectorChasDataDataTable CorrectorChasData { get; private set; }
        public AvariyaDataDataTable AvariyaData { get; private set; }

        public ReportDataSet()
        {
            DataSetName = "ReportDataSet";
            // The tables are added in a fixed order, each under the name its own constructor gives
            // it.
            Tables.Add(ReportInfo = new ReportInfoDataTable());
            Tables.Add(CorrectorInfo = new CorrectorInfoDataTable());
            Tables.Add(CorrectorSutData = new CorrectorSutDataDataTable());
            Tables.Add(CorrectorChasData = new CorrectorChasDataDataTable());
            Tables.Add(AvariyaData = new AvariyaDataDataTable());
        }

        /// <summary>
        /// A table whose rows are of type TRow, made by the given constructor.
        /// </summary>
        public class TypedTable<TRow> : DataTable where TRow : DataRow
        {
            /// <summary>
            /// Makes a row of the concrete class from the builder that DataTable supplies. Each
            /// subclass passes a lambda that calls its row's internal constructor.
            /// </summary>
            readonly Func<DataRowBuilder, TRow> create;

            /// <summary>
            /// Protected, so only the nested table classes can create one, each giving its table
            /// name and its row factory.
            /// </summary>
            protected TypedTable(string name, Func<DataRowBuilder, TRow> create) : base(name)
            {
                this.create = create;
            }

            /// <summary>
            /// Adds one column per name, all of the given type and default, and a null default
            /// becomes DBNull. For example, (typeof(bool), false, "IsChart") gives new rows IsChart
            /// = false, while (typeof(int), null, "Id") leaves Id as DBNull until it is set.
            /// </summary>
            protected void AddColumns(Type type, object defaultValue, params string[] names)
            {
                foreach (string name in names)
                    Columns.Add(name, type).DefaultValue = defaultValue ?? DBNull.Value;
            }

            /// <summary>
            /// The columns that the daily and hourly tables share.
            /// </summary>
            protected void AddArchiveColumns()
            {
                // The daily and hourly tables get identical columns in this order, which is why a
                // single ArchiveRow class serves both.
                AddColumns(typeof(int), null, "Id");
                AddColumns(typeof(string), null, "CorrectorId", "Avariya");
                AddColumns(typeof(DateTime), null, "Date");
                AddColumns(typeof(double), null, "Vp", "Vp_narast", "Vc", "Vc_narast", "Q", "P", "T", "Kkop");
            }

            /// <summary>
            /// GetRowType tells the DataTable which class its rows have, and NewRow builds each row
            /// through NewRowFromBuilder. Both are overridden so NewRow returns TRow and the casts
            /// in the NewXxxRow methods hold.
            /// </summary>
            protected override Type GetRowType() { return typeof(TRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return create(builder); }
        }

        public class ReportInfoDataTable : TypedTable<ReportInfoRow>
        {
            public ReportInfoDataTable() : base("ReportInfo", b => new ReportInfoRow(b))
            {
                AddColumns(typeof(DateTime), null, "DateFrom", "DateTo");
                // Both flags default to false, so a header row needs only its two dates set before
                // every property can be read.
                AddColumns(typeof(bool), false, "IsAvariaSelect", "IsChart");
            }
            /// <summary>
            /// NewRow returns a detached row with the column defaults applied. It joins the table
            /// only through AddReportInfoRow.
            /// </summary>
            public ReportInfoRow NewReportInfoRow() { return (ReportInfoRow)NewRow(); }
            public void AddReportInfoRow(ReportInfoRow row) { Rows.Add(row); }
        }

        public class CorrectorInfoDataTable : TypedTable<CorrectorInfoRow>
        {
            public CorrectorInfoDataTable() : base("CorrectorInfo", b => new CorrectorInfoRow(b))
            {
                // Id is an int column, while CorrectorId is kept as text, like the other four
                // identity columns.
                AddColumns(typeof(int), null, "Id");
                AddColumns(typeof(string), null, "CorrectorId", "CorrectorType", "Serial", "PotrebitelName", "PostavshikName");
            }
            /// <summary>
            /// As with the header table, a new row stays outside the table until
            /// AddCorrectorInfoRow adds it.
            /// </summary>
            public CorrectorInfoRow NewCorrectorInfoRow() { return (CorrectorInfoRow)NewRow(); }
            public void AddCorrectorInfoRow(CorrectorInfoRow row) { Rows.Add(row); }
        }

        public class CorrectorSutDataDataTable : TypedTable<CorrectorSutDataRow>
        {
            public CorrectorSutDataDataTable() : base("CorrectorSutData", b => new CorrectorSutDataRow(b))
            {
                // Takes the shared archive column list. The hourly table calls the same method, so
                // the two schemas cannot drift apart.
                AddArchiveColumns();
            }
            public CorrectorSutDataRow NewCorrectorSutDataRow() { return (CorrectorSutDataRow)NewRow(); }
            public void AddCorrectorSutDataRow(CorrectorSutDataRow row) { Rows.Add(row); }
        }

        public class CorrectorChasDataDataTable : TypedTable<CorrectorChasDataRow>
        {
            public CorrectorChasDataDataTable() : base("CorrectorChasData", b => new CorrectorChasDataRow(b))
            {
                // Same columns as CorrectorSutData, so code written against ArchiveRow can fill
                // either table.
                AddArchiveColumns();
            }
            public CorrectorChasDataRow NewCorrectorChasDataRow() { return (CorrectorChasDataRow)NewRow(); }
            public void AddCorrectorChasDataRow(CorrectorChasDataRow row) { Rows.Add(row); }
        }

        public class AvariyaDataDataTable : TypedTable<AvariyaDataRow>
        {
            public AvariyaDataDataTable() : base("AvariyaData", b => new AvariyaDataRow(b))
            {
                AddColumns(typeof(string), null, "CorrectorId");
                AddColumns(typeof(DateTime), null, "Date");
                // One bool column per alarm flag, each defaulting to false, so a flag that is
                // never set reads false rather than throwing.
                AddColumns(typeof(bool), false, "IsAvT", "IsAvP", "IsAvQ", "IsAvDate", "IsAvU");
            }
            public AvariyaDataRow NewAvariyaDataRow() { return (AvariyaDataRow)NewRow(); }
            public void AddAvariyaDataRow(AvariyaDataRow row) { Rows.Add(row); }
        }

        public class ReportInfoRow : DataRow
        {
            internal ReportInfoRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Each accessor reads and writes by column name and casts the stored object. If the
            /// column still holds DBNull, the cast throws InvalidCastException. The bool properties
            /// avoid this through their false default.
            /// </summary>
            public DateTime DateFrom { get { return (DateTime)this["DateFrom"]; } set { this["DateFrom"] = value; } }
            public DateTime DateTo { get { return (DateTime)this["DateTo"]; } set { this["DateTo"] = value; } }
            public bool IsAvariaSelect { get { return (bool)this["IsAvariaSelect"]; } set { this["IsAvariaSelect"] = value; } }
            public bool IsChart { get { return (bool)this["IsChart"]; } set { this["IsChart"] = value; } }
        }

        public class CorrectorInfoRow : DataRow
        {
            internal CorrectorInfoRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Id and the text properties hold no default value, so each must be set before it is
            /// read, or the cast throws.
            /// </summary>
            public int Id { get { return (int)this["Id"]; } set { this["Id"] = value; } }
            public string CorrectorId { get { return (string)this["CorrectorId"]; } set { this["CorrectorId"] = value; } }
            public string CorrectorType { get { return (string)this["CorrectorType"]; } set { this["CorrectorType"] = value; } }
            public string Serial { get { return (string)this["Serial"]; } set { this["Serial"] = value; } }
            public string PotrebitelName { get { return (string)this["PotrebitelName"]; } set { this["PotrebitelName"] = value; } }
            public string PostavshikName { get { return (string)this["PostavshikName"]; } set { this["PostavshikName"] = value; } }
        }

        /// <summary>
        /// The columns that the daily and hourly rows share.
        /// </summary>
        public class ArchiveRow : DataRow
        {
            /// <summary>
            /// Rows are created only through a table's NewRow, which reaches this constructor
            /// through the daily and hourly row classes.
            /// </summary>
            internal ArchiveRow(DataRowBuilder builder) : base(builder) { }
            public int Id { get { return (int)this["Id"]; } set { this["Id"] = value; } }
            public string CorrectorId { get { return (string)this["CorrectorId"]; } set { this["CorrectorId"] = value; } }
            /// <summary>
            /// Avariya is a text column here, while the alarm table keeps one bool per flag.
            /// </summary>
            public string Avariya { get { return (string)this["Avariya"]; } set { this["Avariya"] = value; } }
            public DateTime Date { get { return (DateTime)this["Date"]; } set { this["Date"] = value; } }
            /// <summary>
            /// The eight numeric columns are all typed double, so each getter's cast matches what
            /// its setter stores.
            /// </summary>
            public double Vp { get { return (double)this["Vp"]; } set { this["Vp"] = value; } }
            public double Vp_narast { get { return (double)this["Vp_narast"]; } set { this["Vp_narast"] = value; } }
            public double Vc { get { return (double)this["Vc"]; } set { this["Vc"] = value; } }
            public double Vc_narast { get { return (double)this["Vc_narast"]; } set { this["Vc_narast"] = value; } }
            public double Q { get { return (double)this["Q"]; } set { this["Q"] = value; } }
            public double P { get { return (double)this["P"]; } set { this["P"] = value; } }
            public double T { get { return (double)this["T"]; } set { this["T"] = value; } }
            public double Kkop { get { return (double)this["Kkop"]; } set { this["Kkop"] = value; } }
        }

        /// <summary>
        /// Adds nothing to ArchiveRow. The separate class gives the daily table its own row type
        /// for GetRowType and NewRow.
        /// </summary>
        public class CorrectorSutDataRow : ArchiveRow
        {
            internal CorrectorSutDataRow(DataRowBuilder builder) : base(builder) { }
        }

        /// <summary>
        /// The same as the daily row class, so each table's NewRow returns its own row type.
        /// </summary>
        public class CorrectorChasDataRow : ArchiveRow
        {
            internal CorrectorChasDataRow(DataRowBuilder builder) : base(builder) { }
        }

        public class AvariyaDataRow : DataRow
        {
            internal AvariyaDataRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// CorrectorId and Date start as DBNull and must be set before they are read. The five
            /// flags start as false.
            /// </summary>
            public string CorrectorId { get { return (string)this["CorrectorId"]; } set { this["CorrectorId"] = value; } }
            public DateTime Date { get { return (DateTime)this["Date"]; } set { this["Date"] = value; } }
            public bool IsAvT { get { return (bool)this["IsAvT"]; } set { this["IsAvT"] = value; } }
            public bool IsAvP { get { return (bool)this["IsAvP"]; } set { this["IsAvP"] = value; } }
            public bool IsAvQ { get { return (bool)this["IsAvQ"]; } set { this["IsAvQ"] = value; } }
            public bool IsAvDate { get { return (bool)this["IsAvDate"]; } set { this["IsAvDate"] = value; } }
            public bool IsAvU { get { return (bool)this["IsAvU"]; } set { this["IsAvU"] = value; } }
        }
    }
}
