/*
 * Maps each row of the SutData table in a local SQL Server Compact database to a SutData object
 * and back. Every method opens its own connection from the shared static ConnectionString, runs
 * one parameterized command and disposes it, so ConnectionString must be assigned before any call.
 * Reads pass each row through ConvertOneRow, and writes bind the object's properties to named
 * parameters. Failures never reach the caller as exceptions. Loaders return an empty list, writers
 * and deletes return false, and the presence check returns true.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;

namespace Velvarex
{
    /// <summary>
    /// Значения тепловычислителя, записываемые раз в сутки.
    /// Начальные значения каждого параметра в конструкторе присваиваются
    /// Этот класс соответствует таблице SutData базы данных.
    /// </summary>
    public class SutData
    {
        #region Поля
        /// <summary>
        /// Only ConvertOneRow fills this from the table's Id column. A freshly constructed or
        /// just-inserted object keeps 0 here.
        /// </summary>
        int _Id;
        string _CorrectorId;
        DateTime _Date;
        double _Vp;
        double _Vp_narast;
        double _Vc;
        double _Vc_narast;
        double _Q;
        double _P;
        double _T;
        double _Kkop;
        int _Avariya;
        #endregion

        #region Свойства
        public int Id
        {
            get { return _Id; }
            // The setter is private, so Id only comes from a row read back from the database.
            // SetInDatabase leaves Id out of the INSERT and never updates it afterwards.
            private set { _Id = value; }
        }
        public string CorrectorId
        {
            get { return _CorrectorId; }
            set { _CorrectorId = value; }
        }
        public DateTime Date
        {
            get { return _Date; }
            set { _Date = value; }
        }
        public double Vp
        {
            get { return _Vp; }
            set { _Vp = value; }
        }
        public double Vp_narast
        {
            get { return _Vp_narast; }
            set { _Vp_narast = value; }
        }
        public double Vc
        {
            get { return _Vc; }
            set { _Vc = value; }
        }
        public double Vc_narast
        {
            get { return _Vc_narast; }
            set { _Vc_narast = value; }
        }
        public double Q
        {
            get { return _Q; }
            set { _Q = value; }
        }
        public double P
        {
            get { return _P; }
            set { _P = value; }
        }
        public double T
        {
            get { return _T; }
            set { _T = value; }
        }
        public double Kkop
        {
            get { return _Kkop; }
            set { _Kkop = value; }
        }
        public int Avariya
        {
            get { return _Avariya; }
            set { _Avariya = value; }
        }

        /// <summary>
        /// Shared by every instance and every method. The internal setter means it is assigned from
        /// elsewhere in this assembly.
        /// </summary>
        static string _ConnectionString;
        internal static string ConnectionString
        { get { return _ConnectionString; } set { _ConnectionString = value; } }
        #endregion

        #region Конструктор
        /// <summary>
        /// Gives every field a fixed value, so a record that fails conversion in ConvertOneRow is
        /// recognisable. It has Id 0, an empty CorrectorId, the fixed Date below and all readings
        /// 0.
        /// </summary>
        public SutData() // конструктор
        {
            // задаём начальные значения всех полей
            Avariya = 0;
            CorrectorId = "";
            Date = new DateTime(2000, 1, 1, 00, 00, 00);
            Id = 0;
            Kkop = 0;
            P = 0;
            Q = 0;
            T = 0;
            Vc = 0;
            Vc_narast = 0;
            Vp = 0;
            Vp_narast = 0;
        }
        #endregion

        #region Методы

        /// <summary>
        /// Получить все записи из базы данных.
        /// </summary>
        public static List<SutData> FromDatabase()
        {
            using (SqlCeConnection connection = new SqlCeConnection(ConnectionString))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                List<SutData> DataList = new List<SutData>();

                // There is no ORDER BY, so the list comes back in whatever order the engine
                // returns rows.
                command.CommandText = "SELECT * FROM SutData";
                SqlCeDataReader Reader;
                // Only opening and executing are guarded. If either fails, the empty list is
                // returned, so callers cannot tell a failure from an empty table.
                try
                {
                    connection.Open();
                    Reader = command.ExecuteReader();
                }
                catch { return DataList; }

                while (Reader.Read()) { DataList.Add(ConvertOneRow(Reader)); }

                Reader.Close();

                return DataList;
            }
        }
        /// <summary>
        /// Получить записи из базы данных с известным корректором.
        /// </summary>
        public static List<SutData> FromDatabase(string CorrectorId, DateTime DateFrom, DateTime DateTo)
        {
            using (SqlCeConnection connection = new SqlCeConnection(ConnectionString))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                List<SutData> DataList = new List<SutData>();

                // Both bounds are inclusive and compare the full DateTime including time of day. A
                // DateTo at midnight therefore leaves out any later readings stamped on that day.
                command.CommandText = "SELECT * FROM SutData WHERE CorrectorId=@CorrectorId AND Date>=@DateFrom AND Date<=@DateTo";
                command.Parameters.AddWithValue("@CorrectorId", CorrectorId);
                command.Parameters.AddWithValue("@DateFrom", DateFrom);
                command.Parameters.AddWithValue("@DateTo", DateTo);
                SqlCeDataReader Reader;
                try
                {
                    connection.Open();
                    Reader = command.ExecuteReader();
                }
                catch { return DataList; }

                while (Reader.Read()) { DataList.Add(ConvertOneRow(Reader)); }

                Reader.Close();

                return DataList;
            }
        }
        /// <summary>
        /// Получить записи из базы данных за указанное время без указания корректора.
        /// </summary>
        public static List<SutData> FromDatabase(DateTime DateFrom, DateTime DateTo, List<Corrector> Correctors)
        {
            using (SqlCeConnection connection = new SqlCeConnection(ConnectionString))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                List<SutData> DataList = new List<SutData>();

                // Builds one placeholder per corrector so each id travels as its own parameter.
                // For three correctors the text ends with IN (@CorrectorId0, @CorrectorId1,
                // @CorrectorId2) ORDER BY Date ASC.
                command.CommandText = "SELECT * FROM SutData WHERE Date>=@DateFrom AND Date<=@DateTo AND CorrectorId IN (";
                for (int i = 0; i < Correctors.Count; i++)
                {
                    // The first placeholder is written without a leading comma, and every later
                    // one gets a comma in front.
                    if (i == 0) { command.CommandText += "@CorrectorId" + i; continue; }
                    command.CommandText += ", @CorrectorId" + i;
                }
                command.CommandText += ") ORDER BY Date ASC";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@DateFrom", DateFrom);
                command.Parameters.AddWithValue("@DateTo", DateTo);
                // Binds values in the same index order the placeholders were written in. Only
                // CorrectorId is read from each Corrector.
                for (int i = 0; i < Correctors.Count; i++)
                    command.Parameters.AddWithValue("@CorrectorId" + i, Correctors[i].CorrectorId);
                SqlCeDataReader Reader;
                try
                {
                    connection.Open();
                    Reader = command.ExecuteReader();
                }
                catch { return DataList; }

                // Unlike the other loaders, the rows arrive sorted by Date ascending, oldest
                // first.
                while (Reader.Read()) { DataList.Add(ConvertOneRow(Reader)); }

                Reader.Close();

                return DataList;
            }
        }

        /// <summary>
        /// Записать данные в локальную базу данных
        /// </summary>
        public bool SetInDatabase()
        {
            // Returns true once the INSERT ran. It does not read back the new Id. It also does not
            // look for an existing row with the same CorrectorId and Date;
            // IsPresentInDatabaseByCorrectorIdAndDate is the separate check for that.
            using (SqlCeConnection connection = new SqlCeConnection(ConnectionString))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                command.CommandText =
                    "INSERT INTO SutData(CorrectorId,Date,Vp,Vp_narast,Vc,Vc_narast,Q,P,T,Kkop,Avariya) " +
                    "VALUES(@CorrectorId,@Date,@Vp,@Vp_narast,@Vc,@Vc_narast,@Q,@P,@T,@Kkop,@Avariya)";

                command.Parameters.AddWithValue("@CorrectorId", CorrectorId);
                command.Parameters.AddWithValue("@Date", Date);
                command.Parameters.AddWithValue("@Vp", Vp);
                command.Parameters.AddWithValue("@Vp_narast", Vp_narast);
                command.Parameters.AddWithValue("@Vc", Vc);
                command.Parameters.AddWithValue("@Vc_narast", Vc_narast);
                command.Parameters.AddWithValue("@Q", Q);
                command.Parameters.AddWithValue("@P", P);
                command.Parameters.AddWithValue("@T", T);
                command.Parameters.AddWithValue("@Kkop", Kkop);
                command.Parameters.AddWithValue("@Avariya", Avariya);
                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch { return false; }

                return true;
            }
        }

        /// <summary>
        /// Записать данные в локальную базу данных
        /// </summary>
        /// <param name="DataList"></param>
        public static bool SetInDatabase(List<SutData> DataList)
        {
            // Uses one open connection and one command for the whole list, rebinding parameters
            // for each item. The whole loop sits in a single try with no transaction. The first
            // failing insert returns false, and rows inserted before it stay in the table. An
            // empty list inserts nothing and returns true.
            using (SqlCeConnection connection = new SqlCeConnection(ConnectionString))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                try
                {
                    connection.Open();
                    command.CommandText =
                        "INSERT INTO SutData(CorrectorId,Date,Vp,Vp_narast,Vc,Vc_narast,Q,P,T,Kkop,Avariya) " +
                        "VALUES(@CorrectorId,@Date,@Vp,@Vp_narast,@Vc,@Vc_narast,@Q,@P,@T,@Kkop,@Avariya)";

                    foreach (SutData Data in DataList)
                    {
                        // Clearing is needed because the command is reused. Without it,
                        // AddWithValue would append a second set of parameters under the same
                        // names.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@CorrectorId", Data.CorrectorId);
                        command.Parameters.AddWithValue("@Date", Data.Date);
                        command.Parameters.AddWithValue("@Vp", Data.Vp);
                        command.Parameters.AddWithValue("@Vp_narast", Data.Vp_narast);
                        command.Parameters.AddWithValue("@Vc", Data.Vc);
                        command.Parameters.AddWithValue("@Vc_narast", Data.Vc_narast);
                        command.Parameters.AddWithValue("@Q", Data.Q);
                        command.Parameters.AddWithValue("@P", Data.P);
                        command.Parameters.AddWithValue("@T", Data.T);
                        command.Parameters.AddWithValue("@Kkop", Data.Kkop);
                        command.Parameters.AddWithValue("@Avariya", Data.Avariya);
                        command.ExecuteNonQuery();
                    }
                }
                catch { return false; }

                return true;
            }
        }
        /// <summary>
        /// Проверить существует ли запись в базе данных по CorrectorId и Date.
        /// </summary>
        public bool IsPresentInDatabaseByCorrectorIdAndDate()
        {
            // Returns true when at least one row matches both the CorrectorId and the exact Date,
            // time of day included.
            using (SqlCeConnection connection = new SqlCeConnection(ConnectionString))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                command.CommandText = "SELECT * FROM SutData WHERE CorrectorId=@CorrectorId AND Date=@Date";

                command.Parameters.AddWithValue("@CorrectorId", CorrectorId);
                command.Parameters.AddWithValue("@Date", Date);
                // A failed open or query is reported as present. A caller that saves only absent
                // records will therefore skip saving while the database cannot be reached.
                try { connection.Open(); }
                catch { return true; }

                SqlCeDataReader Reader;

                try { Reader = command.ExecuteReader(); }
                catch { return true; }

                // Read() is true if any row matched. The row's data itself is never used.
                bool Answer = Reader.Read();
                Reader.Close();

                return Answer;
            }
        }
        /// <summary>
        /// Удалить из базы данных запись по Id.
        /// </summary>
        public bool DeleteFromDatabaseById()
        {
            // Matches on Id alone. An object that was not loaded from the database still has Id 0.
            // Success only means the command ran, so this returns true even when no row was
            // removed.
            using (SqlCeConnection connection = new SqlCeConnection(ConnectionString))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                command.CommandText = "DELETE FROM SutData WHERE Id=@Id";
                command.Parameters.AddWithValue("@Id", Id);
                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch { return false; }

                return true;
            }
        }
        /// <summary>
        /// Удалить из базы данных все записи с этим корректором
        /// </summary>
        public static bool DeleteFromDatabaseByCorrectorId(string CorrectorId)
        {
            using (SqlCeConnection connection = new SqlCeConnection(ConnectionString))
            using (SqlCeCommand command = new SqlCeCommand("", connection))
            {
                // Removes every stored reading for that corrector. It returns true even if zero
                // rows matched.
                command.CommandText = "DELETE FROM SutData WHERE CorrectorId=@CorrectorId";
                command.Parameters.AddWithValue("@CorrectorId", CorrectorId);
                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch { return false; }

                return true;
            }
        }

        /// <summary>
        /// Reads columns by name, so the SELECT * queries above must return columns with these
        /// names. Any missing column or failed conversion replaces the whole record with a fresh
        /// default one. The bad row then still appears in the list with Id 0 and an empty
        /// CorrectorId, and reading continues with the next row.
        /// </summary>
        static SutData ConvertOneRow(SqlCeDataReader Reader)
        {
            SutData Data = new SutData();
            try
            {
                Data.Avariya = Convert.ToInt32(Reader["Avariya"]);
                Data.CorrectorId = Reader["CorrectorId"].ToString();
                Data.Date = Convert.ToDateTime(Reader["Date"]);
                Data.Id = Convert.ToInt32(Reader["Id"]);
                Data.Kkop = Convert.ToDouble(Reader["Kkop"]);
                Data.P = Convert.ToDouble(Reader["P"]);
                Data.Q = Convert.ToDouble(Reader["Q"]);
                Data.T = Convert.ToDouble(Reader["T"]);
                Data.Vc = Convert.ToDouble(Reader["Vc"]);
                Data.Vc_narast = Convert.ToDouble(Reader["Vc_narast"]);
                Data.Vp = Convert.ToDouble(Reader["Vp"]);
                Data.Vp_narast = Convert.ToDouble(Reader["Vp_narast"]);
            }
            catch { Data = new SutData(); }

            return Data;
        }
        #endregion
    }
}
