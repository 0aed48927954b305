/*
 * Maps rows of the ChasData table in a SQL Server Compact file to objects and back. Every database
 * method opens its own connection from the static connection string, which must be set first, runs
 * one command and disposes the connection. LocalDatabase sets that string for all tables at once.
 * Reads pass each row through ConvertOneRow, and inserts bind the same eleven columns without Id.
 * Failures never escape the open/execute step: reads and deletes report them as an empty list or
 * false, while the duplicate check reports true.
 */
using System;
using System.Collections.Generic;

using System.Data.SqlServerCe;

namespace Velvarex
{
    public class ChasData
    {
        // атрибуты
        public int Id
        {
            get { return this.id; }
            // Only ConvertOneRow assigns Id, so objects built in code keep 0 until they are read
            // back from the table; DeleteFromDatabaseById relies on this value.
            private set { this.id = value; }
        }
        public string CorrectorId
        {
            get { return this.corrector_id; }
            set { this.corrector_id = value; }
        }
        public DateTime Date
        {
            get { return this.date; }
            set { this.date = value; }
        }
        public double Vp
        {
            get { return this.vp; }
            set { this.vp = value; }
        }
        public double Vp_narast
        {
            get { return this.vp_narast; }
            set { this.vp_narast = value; }
        }
        public double Vc
        {
            get { return this.vc; }
            set { this.vc = value; }
        }
        public double Vc_narast
        {
            get { return this.vc_narast; }
            set { this.vc_narast = value; }
        }
        public double Q
        {
            get { return this.q; }
            set { this.q = value; }
        }
        public double P
        {
            get { return this.p; }
            set { this.p = value; }
        }
        public double T
        {
            get { return this.t; }
            set { this.t = value; }
        }
        public double Kkop
        {
            get { return this.kkop; }
            set { this.kkop = value; }
        }
        public int Avariya
        {
            get { return this.avariya; }
            set { this.avariya = value; }
        }

        /// <summary>
        /// Shared by every instance and every static method, and null until set;
        /// LocalDatabase.ConnectionString sets it together with the other tables' strings.
        /// </summary>
        static internal string ConnectionString
        {
            get { return ChasData.connection_string; }
            set { ChasData.connection_string = value; }
        }


        // инициализация
        public ChasData()
        {
            this.Avariya = 0;
            this.CorrectorId = "";
            // Date starts at 2000-01-01 00:00, the same value a whole row falls back to when
            // ConvertOneRow cannot read it.
            this.Date = new DateTime(2000, 1, 1, 0, 0, 0);
            this.Id = 0;
            this.Kkop = 0;
            this.P = 0;
            this.Q = 0;
            this.T = 0;
            this.Vc = 0;
            this.Vc_narast = 0;
            this.Vp = 0;
            this.Vp_narast = 0;
        }


        // методы для взаимодействия с локальной базой данных
        public static List<ChasData> FromDatabase()
        {
            // Reads the whole table with no filter or ordering.
            using (SqlCeConnection connection = new SqlCeConnection(ChasData.connection_string))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                List<ChasData> data = new List<ChasData>();
                command.CommandText = "SELECT * FROM ChasData";
                SqlCeDataReader reader;
                try
                {
                    connection.Open();
                    reader = command.ExecuteReader();
                }
                catch
                {
                    // A failed open or query returns the still-empty list, so an empty result
                    // means either no rows or an error; errors thrown later by reader.Read are not
                    // caught here.
                    return data;
                }
                // ConvertOneRow never throws, so one unreadable row becomes a default object
                // instead of ending the read.
                while (reader.Read())
                    data.Add(ChasData.ConvertOneRow(reader));
                reader.Close();
                return data;
            }
        }

        public static List<ChasData> FromDatabase(string CorrectorId, DateTime DateFrom, DateTime DateTo)
        {
            using (SqlCeConnection connection = new SqlCeConnection(ChasData.connection_string))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                List<ChasData> data = new List<ChasData>();
                // Both date bounds are inclusive: DateFrom 01:00 and DateTo 03:00 match readings
                // at 01:00, 02:00 and 03:00; rows come back in whatever order the engine returns.
                command.CommandText = "SELECT * FROM ChasData WHERE CorrectorId=@CorrectorId AND Date>=@DateFrom AND Date<=@DateTo";
                command.Parameters.AddWithValue("@CorrectorId", CorrectorId);
                command.Parameters.AddWithValue("@DateFrom", DateFrom);
                command.Parameters.AddWithValue("@DateTo", DateTo);
                SqlCeDataReader reader;
                try
                {
                    connection.Open();
                    reader = command.ExecuteReader();
                }
                catch
                {
                    return data;
                }
                while (reader.Read())
                    data.Add(ChasData.ConvertOneRow(reader));
                reader.Close();
                return data;
            }
        }

        /// <summary>
        /// Returns readings of several correctors for one inclusive date range, sorted by Date
        /// ascending.
        /// </summary>
        public static List<ChasData> FromDatabase(DateTime DateFrom, DateTime DateTo, List<Corrector> Correctors)
        {
            using (SqlCeConnection connection = new SqlCeConnection(ChasData.connection_string))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                List<ChasData> data = new List<ChasData>();
                // The IN list gets one numbered placeholder per corrector, in list order; for two
                // correctors the finished text ends "CorrectorId IN (@CorrectorId0, @CorrectorId1)
                // ORDER BY Date ASC".
                command.CommandText = "SELECT * FROM ChasData WHERE Date>=@DateFrom AND Date<=@DateTo AND CorrectorId IN (";
                for (int i = 0; i < Correctors.Count; i++)
                {
                    if (i == 0) command.CommandText = command.CommandText + "@CorrectorId" + i;
                    else command.CommandText = command.CommandText + ", @CorrectorId" + i;
                }
                command.CommandText += ") ORDER BY Date ASC";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@DateFrom", DateFrom);
                command.Parameters.AddWithValue("@DateTo", DateTo);
                for (int i = 0; i < Correctors.Count; i++)
                    command.Parameters.AddWithValue("@CorrectorId" + i, Correctors[i].CorrectorId ?? "");
                SqlCeDataReader reader;
                try
                {
                    connection.Open();
                    reader = command.ExecuteReader();
                }
                catch
                {
                    return data;
                }
                while (reader.Read())
                    data.Add(ChasData.ConvertOneRow(reader));
                reader.Close();
                return data;
            }
        }

        public bool SetInDatabase()
        {
            using (SqlCeConnection connection = new SqlCeConnection(ChasData.connection_string))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                // Id is left out of the column list, so this object's Id stays 0 after inserting,
                // and DeleteFromDatabaseById will not match the new row until it is read back.
                command.CommandText = "INSERT INTO ChasData(CorrectorId,Date,Vp,Vp_narast,Vc,Vc_narast,Q,P,T,Kkop,Avariya) " +
                                      "VALUES(@CorrectorId,@Date,@Vp,@Vp_narast,@Vc,@Vc_narast,@Q,@P,@T,@Kkop,@Avariya)";
                command.Parameters.AddWithValue("@CorrectorId", this.CorrectorId);
                command.Parameters.AddWithValue("@Date", this.Date);
                command.Parameters.AddWithValue("@Vp", this.Vp);
                command.Parameters.AddWithValue("@Vp_narast", this.Vp_narast);
                command.Parameters.AddWithValue("@Vc", this.Vc);
                command.Parameters.AddWithValue("@Vc_narast", this.Vc_narast);
                command.Parameters.AddWithValue("@Q", this.Q);
                command.Parameters.AddWithValue("@P", this.P);
                command.Parameters.AddWithValue("@T", this.T);
                command.Parameters.AddWithValue("@Kkop", this.Kkop);
                command.Parameters.AddWithValue("@Avariya", this.Avariya);
                // True means the statement ran; no duplicate check is made here, so a caller that
                // needs one calls IsPresentInDatabaseByCorrectorIdAndDate first.
                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }
        public static bool SetInDatabase(List<ChasData> DataList)
        {
            using (SqlCeConnection connection = new SqlCeConnection(ChasData.connection_string))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                try
                {
                    // One connection and one command serve the whole batch; the text is set once
                    // and only the parameters are rebuilt per row.
                    connection.Open();
                    command.CommandText = "INSERT INTO ChasData(CorrectorId,Date,Vp,Vp_narast,Vc,Vc_narast,Q,P,T,Kkop,Avariya) " +
                                          "VALUES(@CorrectorId,@Date,@Vp,@Vp_narast,@Vc,@Vc_narast,@Q,@P,@T,@Kkop,@Avariya)";
                    foreach (ChasData DataOneRow in DataList)
                    {
                        // Clearing is required because AddWithValue would otherwise append a
                        // second set of same-named parameters on the next row.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@CorrectorId", DataOneRow.CorrectorId);
                        command.Parameters.AddWithValue("@Date", DataOneRow.Date);
                        command.Parameters.AddWithValue("@Vp", DataOneRow.Vp);
                        command.Parameters.AddWithValue("@Vp_narast", DataOneRow.Vp_narast);
                        command.Parameters.AddWithValue("@Vc", DataOneRow.Vc);
                        command.Parameters.AddWithValue("@Vc_narast", DataOneRow.Vc_narast);
                        command.Parameters.AddWithValue("@Q", DataOneRow.Q);
                        command.Parameters.AddWithValue("@P", DataOneRow.P);
                        command.Parameters.AddWithValue("@T", DataOneRow.T);
                        command.Parameters.AddWithValue("@Kkop", DataOneRow.Kkop);
                        command.Parameters.AddWithValue("@Avariya", DataOneRow.Avariya);
                        command.ExecuteNonQuery();
                    }
                }
                catch
                {
                    // No transaction wraps the loop: an error stops at the failing row, rows
                    // executed before it stay written, and false is returned; an empty DataList
                    // just opens the connection and returns true.
                    return false;
                }
                return true;
            }
        }
        public bool IsPresentInDatabaseByCorrectorIdAndDate()
        {
            using (SqlCeConnection connection = new SqlCeConnection(ChasData.connection_string))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                // Matches on the exact Date value, so a reading stored with minutes or seconds
                // does not match a whole-hour Date.
                command.CommandText = "SELECT * FROM ChasData WHERE CorrectorId=@CorrectorId AND Date=@Date";
                command.Parameters.AddWithValue("@CorrectorId", this.CorrectorId);
                command.Parameters.AddWithValue("@Date", this.Date);
                SqlCeDataReader reader;
                try
                {
                    connection.Open();
                    reader = command.ExecuteReader();
                }
                catch
                {
                    // If the query cannot run, the row is reported as present, so a
                    // check-then-insert sequence skips the insert on error.
                    return true;
                }
                // Only whether a first row exists matters; extra duplicates do not change the
                // result.
                bool result = reader.Read();
                reader.Close();
                return result;
            }
        }
        public bool DeleteFromDatabaseById()
        {
            using (SqlCeConnection connection = new SqlCeConnection(ChasData.connection_string))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                // Deletes by the Id read from the table; the result is true whenever the statement
                // runs, even when no row had that Id.
                command.CommandText = "DELETE FROM ChasData WHERE Id=@Id";
                command.Parameters.AddWithValue("@Id", this.Id);

                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }
        public static bool DeleteFromDatabaseByCorrectorId(string CorrectorId)
        {
            using (SqlCeConnection connection = new SqlCeConnection(ChasData.connection_string))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                // Removes every reading of that corrector across all dates.
                command.CommandText = "DELETE FROM ChasData WHERE CorrectorId=@CorrectorId";
                command.Parameters.AddWithValue("@CorrectorId", CorrectorId);

                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        private static ChasData ConvertOneRow(SqlCeDataReader Reader)
        {
            ChasData one_row;
            try
            {
                one_row = new ChasData();
                one_row.Avariya = Convert.ToInt32(Reader["Avariya"]);
                one_row.CorrectorId = Reader["CorrectorId"].ToString();
                one_row.Date = Convert.ToDateTime(Reader["Date"]);
                one_row.Id = Convert.ToInt32(Reader["Id"]);
                one_row.Kkop = Convert.ToDouble(Reader["Kkop"]);
                one_row.P = Convert.ToDouble(Reader["P"]);
                one_row.Q = Convert.ToDouble(Reader["Q"]);
                one_row.T = Convert.ToDouble(Reader["T"]);
                one_row.Vc = Convert.ToDouble(Reader["Vc"]);
                one_row.Vc_narast = Convert.ToDouble(Reader["Vc_narast"]);
                one_row.Vp = Convert.ToDouble(Reader["Vp"]);
                one_row.Vp_narast = Convert.ToDouble(Reader["Vp_narast"]);
            }
            catch
            {
                // The whole row is replaced with defaults (Id 0, empty CorrectorId, 2000-01-01,
                // zeros) rather than dropped, so callers still get one object per row read.
                one_row = new ChasData();
            }
            return one_row;
        }


        // закрытые атрибуты
        private int id;
        private string corrector_id;
        private DateTime date;
        private double vp;
        private double vp_narast;
        private double vc;
        private double vc_narast;
        private double q;
        private double p;
        private double t;
        private double kkop;
        private int avariya;

        /// <summary>
        /// Static, so one value serves all instances; every method builds a fresh SqlCeConnection
        /// from it.
        /// </summary>
        private static string connection_string;
    }
}
