/*
 * Keeps gas-flow corrector records in a SQL Server Compact table named Corrector and maps each
 * table row to one Corrector object. Every database method opens its own connection from the
 * shared static ConnectionString, runs one parameterised statement, and disposes the command and
 * then the connection in nested finally blocks. Rows are read back only through ConvertOneRow.
 * Write statements convert enums to their names, and ConvertOneRow parses those names back, so the
 * two directions must stay in step. Failures to open or run a statement are caught and reported
 * through the return value, not thrown.
 */
namespace Velvarex
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlServerCe;
    using System.IO.Ports;

    /// <summary>
    /// One corrector record, mutable through its properties, which doubles as the data-access
    /// object for its own table row; Id is the row key that update and delete match on.
    /// </summary>
    public class Corrector
    {
        /// <summary>
        /// Row key. It is 0 for any object built in code and is only filled in by ConvertOneRow
        /// from the Id column.
        /// </summary>
        private int id;
        private string serial;
        private CorrectorType type;
        private string correctorId;
        private string potrebitelName;
        private string postavshikName;
        private DateTime lastReadDate;
        private double lastT;
        private double lastP;
        private double lastVc_narast;
        private double lastVp_narast;
        private double lastQc;
        private double lastQp;
        private string comName;
        private int comBaundrate;
        private Parity comParity;
        private int comDataBits;
        private StopBits comStopBits;
        private bool isUseLock;
        /// <summary>
        /// Backs the Lock property and maps to the Lock column; no logic in this class reads it
        /// beyond storing and loading it.
        /// </summary>
        private string lock_str;
        //Images
        public object _img_off;
        public object _img_over;
        public object _img_big;
        public object _img_sel;
        public object _img_big1;
        public object _img_big2;
        //Другие поля
        public string doc_file;

        /// <summary>
        /// Every field gets a defined value, so an object that is never loaded still writes
        /// non-null strings and a valid date when passed to SetInDatabase. FromDatabase and
        /// ConvertOneRow also return these defaults when a lookup or conversion fails.
        /// </summary>
        public Corrector()
        { // конструктор класса
            // Default serial settings are 300 baud, 7 data bits, even parity and one stop bit on
            // COM1; these are what a new record is saved with unless the caller changes them.
            this.ComBaundrate = 300;
            this.ComDataBits = 7;
            this.ComName = "COM1";
            this.ComParity = Parity.Even;
            this.ComStopBits = StopBits.One;
            this.CorrectorId = "";
            this.Id = 0;
            this.IsUseLock = false;
            this.LastP = 0.0;
            this.LastQc = 0.0;
            this.LastQp = 0.0;
            // A fixed early date instead of DateTime.MinValue keeps the stored value inside the
            // range that the database date type accepts.
            this.LastReadDate = new DateTime(2000, 1, 1, 0, 0, 0); //конструктор даты
            this.LastT = 0.0;
            this.LastVc_narast = 0.0;
            this.LastVp_narast = 0.0;
            this.Lock = "";
            this.PostavshikName = "";
            this.PotrebitelName = "";
            this.Serial = "";
            this.Type = CorrectorType.Null;
        }

        public int Id
        {
            get
            {
                return this.id;
            }
            // The private setter means only code in this class, in practice ConvertOneRow, can
            // give an object a real key. Records created with new keep Id 0 even after
            // SetInDatabase, because that method does not read the key back.
            private set
            {
                this.id = value;
            }
        }

        public string Serial
        {
            get
            {
                return this.serial;
            }
            set
            {
                this.serial = value;
            }
        }

        /// <summary>
        /// Stored as the enum name text (Type.ToString()) and parsed back with Enum.Parse, so
        /// renaming a CorrectorType member breaks loading of rows saved under the old name.
        /// </summary>
        public CorrectorType Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        public string CorrectorId
        {
            get
            {
                return this.correctorId;
            }
            set
            {
                this.correctorId = value;
            }
        }

        public string PotrebitelName
        {
            get
            {
                return this.potrebitelName;
            }
            set
            {
                this.potrebitelName = value;
            }
        }

        public string PostavshikName
        {
            get
            {
                return this.postavshikName;
            }
            set
            {
                this.postavshikName = value;
            }
        }

        public DateTime LastReadDate
        {
            get
            {
                return this.lastReadDate;
            }
            set
            {
                this.lastReadDate = value;
            }
        }

        public double LastT
        {
            get
            {
                return this.lastT;
            }
            set
            {
                this.lastT = value;
            }
        }

        public double LastP
        {
            get
            {
                return this.lastP;
            }
            set
            {
                this.lastP = value;
            }
        }

        public double LastVc_narast
        {
            get
            {
                return this.lastVc_narast;
            }
            set
            {
                this.lastVc_narast = value;
            }
        }

        public double LastVp_narast
        {
            get
            {
                return this.lastVp_narast;
            }
            set
            {
                this.lastVp_narast = value;
            }
        }

        public double LastQc
        {
            get
            {
                return this.lastQc;
            }
            set
            {
                this.lastQc = value;
            }
        }

        public double LastQp
        {
            get
            {
                return this.lastQp;
            }
            set
            {
                this.lastQp = value;
            }
        }

        public string ComName
        {
            get
            {
                return this.comName;
            }
            set
            {
                this.comName = value;
            }
        }

        public int ComBaundrate
        {
            get
            {
                return this.comBaundrate;
            }
            set
            {
                this.comBaundrate = value;
            }
        }
        
        /// <summary>
        /// Saved as the Parity name, for example Parity.Even is written as "Even" and
        /// Enum.Parse("Even") returns Parity.Even on load.
        /// </summary>
        public Parity ComParity
        {
            get
            {
                return this.comParity;
            }
            set
            {
                this.comParity = value;
            }
        }
        
        public int ComDataBits
        {
            get
            {
                return this.comDataBits;
            }
            set
            {
                this.comDataBits = value;
            }
        }

        /// <summary>
        /// Saved as the StopBits name in the same way, for example StopBits.One round-trips through
        /// the text "One".
        /// </summary>
        public StopBits ComStopBits
        {
            get
            {
                return this.comStopBits;
            }
            set
            {
                this.comStopBits = value;
            }
        }

        public bool IsUseLock
        {
            get
            {
                return this.isUseLock;
            }
            set
            {
                this.isUseLock = value;
            }
        }

        public string Lock
        {
            get
            {
                return this.lock_str;
            }
            set
            {
                this.lock_str = value;
            }
        }

        /// <summary>
        /// The copy has the same Id, so calling UpdateInDatabase or DeleteFromDatabaseById on the
        /// clone affects the same row as the original.
        /// </summary>
        public Corrector Clone()
        { // создание копии объекта (клонирование)
            // String fields are immutable, so sharing them is harmless; the public image objects,
            // however, are the same instances in both copies.
            return (Corrector)MemberwiseClone(); // метод MemberwiseClone() создает не глубокую копию объекта , без клонирования вложенніх объектов
        }

        //выборка всех счетчиков из БД
        public static List<Corrector> FromDatabase()
        {
            // Reads every row. It returns an empty list both when the table is empty and when the
            // connection or query fails, so callers cannot tell those two cases apart.
            SqlCeConnection Connection = new SqlCeConnection(Corrector.ConnectionString);
            try
            {
                SqlCeCommand Command = new SqlCeCommand("", Connection);
                try
                {
                    List<Corrector> list = new List<Corrector>(); //список
                    Command.CommandText = "SELECT * FROM Corrector"; //команда о выборке всего со счетчика
                    SqlCeDataReader Reader;
                    try
                    {
                        // Open and ExecuteReader share one try, so a bad connection string, a
                        // missing database file or a missing table all end in the empty-list
                        // return below.
                        Connection.Open();
                        Reader = Command.ExecuteReader();
                    }
                    catch
                    {
                        return list;
                    }
                    // Exceptions from Read itself are not caught here. A row whose values cannot
                    // be converted still adds an element, because ConvertOneRow returns a default
                    // Corrector with Id 0 in that case.
                    while (Reader.Read())
                    { //отправляем построчно эл-ты в конвертирующий метод
                        list.Add(Corrector.ConvertOneRow(Reader));
                    }
                    // The reader is closed before the connection is disposed by the outer finally.
                    Reader.Close();
                    return list; //вернем список
                }
                finally
                {
                    if (Command != null)
                    {
                        Command.Dispose();
                    }
                }
            }
            finally
            {
                if (Connection != null)
                {
                    Connection.Dispose();
                }
            }
        }

        //перегрузка: выбор по айди
        public static Corrector FromDatabase(int Id)
        {
            // Looks up one row by key. When no row matches or the query fails, it returns a fresh
            // default Corrector, so Id 0 on the result is the only sign that nothing was found.
            SqlCeConnection Connection = new SqlCeConnection(Corrector.ConnectionString);
            try
            {
                SqlCeCommand Command = new SqlCeCommand("", Connection);
                try
                {
                    // Pre-built so that both the failure path and the not-found path return a
                    // usable object, never null.
                    Corrector corrector = new Corrector(); //создаим экземпляр класса
                    Command.CommandText = "SELECT * FROM Corrector WHERE Id=@Id";
                    Command.Parameters.AddWithValue("@Id", Id); //поставим в соответствии
                    SqlCeDataReader Reader;
                    try
                    {
                        Connection.Open();
                        Reader = Command.ExecuteReader();
                    }
                    catch
                    {
                        return corrector;
                    }
                    // Only the first row is read; since Id is the lookup key, at most one match is
                    // expected.
                    if (Reader.Read())
                        corrector = ConvertOneRow(Reader);
                    Reader.Close();
                    return corrector;
                }
                finally
                {
                    if (Command != null)
                        Command.Dispose();
                }
            }
            finally
            {
                if (Connection != null)
                    Connection.Dispose();
            }
        }

        /// <summary>
        /// Inserts this object as a new row with every column except Id. It returns false if
        /// opening or executing fails, for example on a constraint violation, and true once the
        /// insert ran. The object's Id is not updated afterwards, so it stays 0 until the record is
        /// reloaded.
        /// </summary>
        public bool SetInDatabase()
        { //sql запрос на добавление
            SqlCeConnection Connection = new SqlCeConnection(Corrector.ConnectionString);
            try
            {
                SqlCeCommand Command = new SqlCeCommand("", Connection);
                try
                { //с указанием параметров для добавления
                    // Each @name here must have a matching AddWithValue call below; the values are
                    // bound by name, so the order of the calls does not matter.
                    Command.CommandText = "INSERT INTO Corrector(Serial,Type,CorrectorId,PotrebitelName,PostavshikName,LastReadDate,LastT,LastP,LastVc_narast,LastVp_narast,LastQc,LastQp,ComName,ComBaundrate,ComParity,ComDataBits,ComStopBits,IsUseLock,Lock) VALUES(@Serial,@Type,@CorrectorId,@PotrebitelName,@PostavshikName,@LastReadDate,@LastT,@LastP,@LastVc_narast,@LastVp_narast,@LastQc,@LastQp,@ComName,@ComBaundrate,@ComParity,@ComDataBits,@ComStopBits,@IsUseLock,@Lock)";
                    Command.Parameters.AddWithValue("@Serial", this.Serial);
                    // Enums are sent as their names, not their numeric values, matching the
                    // Enum.Parse calls in ConvertOneRow.
                    Command.Parameters.AddWithValue("@Type", this.Type.ToString());
                    Command.Parameters.AddWithValue("@CorrectorId", this.CorrectorId);
                    Command.Parameters.AddWithValue("@PotrebitelName", this.PotrebitelName);
                    Command.Parameters.AddWithValue("@PostavshikName", this.PostavshikName);
                    Command.Parameters.AddWithValue("@LastReadDate", this.LastReadDate);
                    Command.Parameters.AddWithValue("@LastT", this.LastT);
                    Command.Parameters.AddWithValue("@LastP", this.LastP);
                    Command.Parameters.AddWithValue("@LastVc_narast", this.LastVc_narast);
                    Command.Parameters.AddWithValue("@LastVp_narast", this.LastVp_narast);
                    Command.Parameters.AddWithValue("@LastQc", this.LastQc);
                    Command.Parameters.AddWithValue("@LastQp", this.LastQp);
                    Command.Parameters.AddWithValue("@ComName", this.ComName);
                    Command.Parameters.AddWithValue("@ComBaundrate", this.ComBaundrate);
                    Command.Parameters.AddWithValue("@ComParity", this.ComParity.ToString());
                    Command.Parameters.AddWithValue("@ComDataBits", this.ComDataBits);
                    Command.Parameters.AddWithValue("@ComStopBits", this.ComStopBits.ToString());
                    Command.Parameters.AddWithValue("@IsUseLock", this.IsUseLock);
                    Command.Parameters.AddWithValue("@Lock", this.Lock);
                    try
                    {
                        Connection.Open(); //подключаемся
                        // Open is inside the same try as the insert, so a connection failure also
                        // yields false and not an exception.
                        Command.ExecuteNonQuery(); //выполняем
                    }
                    catch
                    {
                        return false; //возвращает не добавлено
                    }
                    return true; //возвращает добавлено
                }
                finally
                {
                    if (Command != null)
                        Command.Dispose();
                }
            }
            finally
            {
                if (Connection != null)
                    Connection.Dispose();
            }
        }

        //метод проверки 
        public bool IsPresentInDatabaseBySerialAndType()
        {
            // Reports whether a row with the same Serial and Type already exists, so a record with
            // the same serial but a different type counts as distinct. If the query cannot run it
            // returns true, which makes a caller that checks before SetInDatabase skip the insert
            // instead of risking a duplicate.
            SqlCeConnection Connection = new SqlCeConnection(Corrector.ConnectionString);
            try
            {
                SqlCeCommand Command = new SqlCeCommand("", Connection);
                try
                {
                    // Type is compared as the enum name text, the same form SetInDatabase writes.
                    Command.CommandText = "SELECT * FROM Corrector WHERE Serial=@Serial AND Type=@Type";
                    Command.Parameters.AddWithValue("@Serial", this.Serial);
                    Command.Parameters.AddWithValue("@Type", this.Type.ToString());
                    SqlCeDataReader Reader;
                    try
                    {
                        Connection.Open();
                        Reader = Command.ExecuteReader();
                    }
                    catch
                    {
                        return true;
                    }
                    bool find; //значение
                    // Read returns true if at least one matching row exists; the row's contents
                    // are not used.
                    find = Reader.Read();
                    Reader.Close(); 
                    return find; // возвращ найдено или нет
                }
                finally
                {
                    if (Command != null)
                        Command.Dispose();
                }
            }
            finally
            {
                if (Connection != null)
                    Connection.Dispose();
            }
        }

        //метод на обновление
        public bool UpdateInDatabase()
        {
            // Writes every column of the row whose key equals this.Id, so the object should come
            // from FromDatabase or Clone of such an object. True only means the statement ran:
            // with Id 0 or a key that no longer exists, zero rows change and the method still
            // returns true.
            SqlCeConnection Connection = new SqlCeConnection(Corrector.ConnectionString);
            try
            {
                SqlCeCommand Command = new SqlCeCommand("", Connection);
                try
                {
                    // Serial and Type are overwritten as well, so changing them here can create a
                    // pair that IsPresentInDatabaseBySerialAndType would report as already taken.
                    Command.CommandText = "UPDATE Corrector SET Serial=@Serial,Type=@Type,CorrectorId=@CorrectorId,PotrebitelName=@PotrebitelName,PostavshikName=@PostavshikName,LastReadDate=@LastReadDate,LastT=@LastT,LastP=@LastP,LastVc_narast=@LastVc_narast,LastVp_narast=@LastVp_narast,LastQc=@LastQc,LastQp=@LastQp,ComName=@ComName,ComBaundrate=@ComBaundrate,ComParity=@ComParity,ComDataBits=@ComDataBits,ComStopBits=@ComStopBits,IsUseLock=@IsUseLock,Lock=@Lock WHERE Id=@Id";
                    Command.Parameters.AddWithValue("@Serial", this.Serial);
                    Command.Parameters.AddWithValue("@Type", this.Type.ToString());
                    Command.Parameters.AddWithValue("@CorrectorId", this.CorrectorId);
                    Command.Parameters.AddWithValue("@PotrebitelName", this.PotrebitelName);
                    Command.Parameters.AddWithValue("@PostavshikName", this.PostavshikName);
                    Command.Parameters.AddWithValue("@LastReadDate", this.LastReadDate);
                    Command.Parameters.AddWithValue("@LastT", this.LastT);
                    Command.Parameters.AddWithValue("@LastP", this.LastP);
                    Command.Parameters.AddWithValue("@LastVc_narast", this.LastVc_narast);
                    Command.Parameters.AddWithValue("@LastVp_narast", this.LastVp_narast);
                    Command.Parameters.AddWithValue("@LastQc", this.LastQc);
                    Command.Parameters.AddWithValue("@LastQp", this.LastQp);
                    Command.Parameters.AddWithValue("@ComName", this.ComName);
                    Command.Parameters.AddWithValue("@ComBaundrate", this.ComBaundrate);
                    Command.Parameters.AddWithValue("@ComParity", this.ComParity.ToString());
                    Command.Parameters.AddWithValue("@ComDataBits", this.ComDataBits);
                    Command.Parameters.AddWithValue("@ComStopBits", this.ComStopBits.ToString());
                    Command.Parameters.AddWithValue("@IsUseLock", this.IsUseLock);
                    Command.Parameters.AddWithValue("@Lock", this.Lock);
                    // The key parameter is the only one not in the column list; without it the
                    // WHERE clause would have no value to bind.
                    Command.Parameters.AddWithValue("@Id", this.Id);
                    try
                    {
                        Connection.Open();
                        Command.ExecuteNonQuery();
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                }
                finally
                {
                    if (Command != null)
                        Command.Dispose();
                }
            }
            finally
            {
                if (Connection != null)
                    Connection.Dispose();
            }
        }

        public bool DeleteFromDatabaseById()
        {
            // Deletes the row whose key equals this.Id. As with update, true means the statement
            // executed, including when no row had that key; false means the open or the delete
            // threw.
            SqlCeConnection Connection = new SqlCeConnection(Corrector.ConnectionString);
            try
            {
                SqlCeCommand Command = new SqlCeCommand("", Connection);
                try
                {
                    Command.CommandText = "DELETE FROM Corrector WHERE Id=@Id";
                    Command.Parameters.AddWithValue("@Id", this.Id);
                    try
                    {
                        Connection.Open();
                        Command.ExecuteNonQuery();
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                }
                finally
                {
                    if (Command != null)
                        Command.Dispose();
                }
            }
            finally
            {
                if (Connection != null)
                    Connection.Dispose();
            }
        }

        //метод, который конвертирует считанные из бд данные в объект класса
        private static Corrector ConvertOneRow(SqlCeDataReader Reader)
        {
            // Starts from defaults, then overwrites every property from the current reader row.
            Corrector corrector = new Corrector(); //создаелся объект класса для запихивания в него полученных данных
            try
            {
                // Columns are read by name, so the column names in the table must match these
                // strings exactly; a missing column throws and is handled by the catch below.
                corrector.ComBaundrate = Convert.ToInt32(Reader["ComBaundrate"]);
                corrector.ComDataBits = Convert.ToInt32(Reader["ComDataBits"]);
                corrector.ComName = Reader["ComName"].ToString();
                // Enum.Parse needs the exact enum name text; an empty or unknown value throws, and
                // the whole row then falls back to defaults.
                corrector.ComParity = (Parity)Enum.Parse(typeof(Parity), Reader["ComParity"].ToString());
                corrector.ComStopBits = (StopBits)Enum.Parse(typeof(StopBits), Reader["ComStopBits"].ToString());
                corrector.CorrectorId = Reader["CorrectorId"].ToString();
                // The only place Id is assigned from stored data, which is why the private setter
                // is enough.
                corrector.Id = Convert.ToInt32(Reader["Id"]);
                corrector.IsUseLock = Convert.ToBoolean(Reader["IsUseLock"]);
                corrector.LastP = Convert.ToDouble(Reader["LastP"]);
                corrector.LastQc = Convert.ToDouble(Reader["LastQc"]);
                corrector.LastQp = Convert.ToDouble(Reader["LastQp"]);
                // Convert.ToDateTime on a DBNull value throws, so a null LastReadDate also makes
                // the whole row fall back to defaults; the same holds for the numeric and boolean
                // columns.
                corrector.LastReadDate = Convert.ToDateTime(Reader["LastReadDate"]);
                corrector.LastT = Convert.ToDouble(Reader["LastT"]);
                corrector.LastVc_narast = Convert.ToDouble(Reader["LastVc_narast"]);
                corrector.LastVp_narast = Convert.ToDouble(Reader["LastVp_narast"]);
                corrector.Lock = Reader["Lock"].ToString();
                corrector.PostavshikName = Reader["PostavshikName"].ToString();
                corrector.PotrebitelName = Reader["PotrebitelName"].ToString();
                corrector.Serial = Reader["Serial"].ToString();
                // Type is parsed last, so any earlier failure has already left a partly filled
                // object that the catch then discards.
                corrector.Type = (CorrectorType)Enum.Parse(typeof(CorrectorType), Reader["Type"].ToString());
            }
            catch
            {
                // Replaces the partly filled object, so the result is never a mix of row values
                // and defaults, but the row's Id is also lost and it cannot be told apart from a
                // not-found result.
                corrector = new Corrector();
            }

            return corrector;
        }

        /// <summary>
        /// Shared by every instance and static method; it must be set once before any database
        /// call. Internal, so only code in the same assembly can change it.
        /// </summary>
        internal static string ConnectionString
        {
            get
            {
                return Corrector.connectionString;
            }
            set
            {
                Corrector.connectionString = value;
            }
        }

        /// <summary>
        /// Static storage behind ConnectionString; every method reads it when it builds its
        /// connection, so a new value affects later calls only.
        /// </summary>
        private static string connectionString;
    }
}
