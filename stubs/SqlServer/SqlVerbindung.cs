// Stand-in für SQL Server und seinen Client (System.Data.SqlClient), nur außerhalb von Windows:
// Verbindung, Verbindungszeichenfolge, Transaktion und Fehler. Die Arbeit macht SQLite über
// Mono.Data.Sqlite; jede Datenbank ist eine Datei im Ordner ihrer Instanz.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerErsatz
{
    /// <summary>Der „Server“: welche lokalen Instanzen laufen und wo ihre Datenbanken liegen.</summary>
    internal static class Server
    {
        /// <summary>Wurzelordner der Datenbankdateien, je Instanz ein Unterordner.</summary>
        internal const string OrdnerVariable = "SQLSERVER_ERSATZ_ORDNER";

        /// <summary>Laufende lokale Instanzen, durch Komma getrennt; MSSQLSERVER ist die Standardinstanz.</summary>
        internal const string InstanzenVariable = "SQLSERVER_ERSATZ_INSTANZEN";

        /// <summary>Liefert den Ordner der Instanz, die die Datenquelle nennt, oder scheitert wie ein unerreichbarer Server.</summary>
        internal static string Ordner(string datenquelle)
        {
            string[] teile = (datenquelle ?? "").Trim().Split('\\');
            string rechner = teile[0].Trim(), instanz = teile.Length > 1 ? teile[1].Trim() : "MSSQLSERVER";

            string[] lokal = { ".", "(local)", "localhost", "127.0.0.1", Environment.MachineName };
            string[] laufend = (Environment.GetEnvironmentVariable(InstanzenVariable) ?? "MSSQLSERVER,SQLEXPRESS")
                .Split(',').Select(s => s.Trim()).ToArray();
            // In this stub only local machine names and listed instances are accepted. Any other
            // host fails at once with this message, where the real client would try to reach that
            // server over the network.
            if (!lokal.Contains(rechner, StringComparer.OrdinalIgnoreCase) || !laufend.Contains(instanz, StringComparer.OrdinalIgnoreCase))
                throw new SqlException(-1, "A network-related or instance-specific error occurred while establishing a connection to SQL Server. " +
                    "The server was not found or was not accessible. (provider: SQL Network Interfaces, error: 26 - Error Locating Server/Instance Specified)");

            string wurzel = Environment.GetEnvironmentVariable(OrdnerVariable);
            if (string.IsNullOrEmpty(wurzel))
                wurzel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SqlServerErsatz");
            string ordner = Path.Combine(wurzel, instanz.ToUpperInvariant());
            Directory.CreateDirectory(ordner);
            return ordner;
        }

        internal static string Datei(string ordner, string datenbank) => Path.Combine(ordner, datenbank.ToLowerInvariant() + ".sqlite");

        /// <summary>DB_ID: master ist 1, die übrigen Datenbanken zählen ab 5.</summary>
        internal static object DatenbankId(string ordner, string name)
        {
            if (string.Equals(name, "master", StringComparison.OrdinalIgnoreCase)) return 1;
            var namen = Directory.GetFiles(ordner, "*.sqlite").Select(Path.GetFileNameWithoutExtension)
                .Where(n => n != "master").OrderBy(n => n, StringComparer.Ordinal).ToList();
            int i = namen.IndexOf(name.ToLowerInvariant());
            return i < 0 ? null : (object)(i + 5);
        }

        internal static void DatenbankAnlegen(string ordner, string name)
        {
            string datei = Datei(ordner, name);
            if (File.Exists(datei))
                throw new SqlException(1801, "Database '" + name + "' already exists. Choose a different database name.");
            File.Create(datei).Dispose();
        }
    }

    /// <summary>
    /// NOCASE wie die Standardsortierung von SQL Server: deutsch und ohne Groß- und Kleinschreibung,
    /// Ü steht also bei U und „Äpfel“ gleicht „äpfel“. Ersetzt das NOCASE von SQLite, das nur
    /// ASCII-Buchstaben faltet und sonst Bytes vergleicht. Mono.Data.Sqlite meldet sie über ihr
    /// Attribut bei jeder SQLite-Verbindung an.
    /// </summary>
    [SqliteFunction(Name = "NOCASE", FuncType = FunctionType.Collation)]
    internal sealed class Sortierung : SqliteFunction
    {
        private static readonly CompareInfo Deutsch = CultureInfo.GetCultureInfo("de-DE").CompareInfo;

        public override int Compare(string param1, string param2) => Deutsch.Compare(param1, param2, CompareOptions.IgnoreCase);
    }

    public class SqlConnection : DbConnection
    {
        private string connectionString = "";
        internal SqliteConnection Sqlite;
        internal string Ordner;
        internal SqlTransaction Transaktion;

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? ""; }
        }

        public override string Database => new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        public override string DataSource => new SqlConnectionStringBuilder(connectionString).DataSource;
        /// <summary>
        /// In this stub this is "SQLite " followed by the SQLite version; the real SqlConnection
        /// reports the SQL Server version number.
        /// </summary>
        public override string ServerVersion => "SQLite " + Sqlite?.ServerVersion;
        public override ConnectionState State => Sqlite == null ? ConnectionState.Closed : ConnectionState.Open;

        public override void Open()
        {
            if (Sqlite != null)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            var builder = new SqlConnectionStringBuilder(connectionString);
            string ordner = Server.Ordner(builder.DataSource);
            string datenbank = string.IsNullOrEmpty(builder.InitialCatalog) ? "master" : builder.InitialCatalog;
            string datei = Server.Datei(ordner, datenbank);
            if (!File.Exists(datei))
            {
                // master gibt es immer; jede andere Datenbank muss erst angelegt sein.
                if (!string.Equals(datenbank, "master", StringComparison.OrdinalIgnoreCase))
                    throw new SqlException(4060, "Cannot open database \"" + datenbank + "\" requested by the login. The login failed.");
                File.Create(datei).Dispose();
            }

            var sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = datei }.ConnectionString);
            sqlite.Open();
            using (SqliteCommand befehl = sqlite.CreateCommand())
            {
                // Gespeicherte Prozeduren liegen in der Datenbank selbst; '#' kann kein SQL-Server-Tabellenname tragen.
                befehl.CommandText = "CREATE TABLE IF NOT EXISTS \"#Prozeduren\" (Name TEXT PRIMARY KEY COLLATE NOCASE, Text TEXT)";
                befehl.ExecuteNonQuery();
            }
            Ordner = ordner;
            Sqlite = sqlite;
        }

        public override void Close()
        {
            Transaktion?.Rollback();
            Sqlite?.Dispose();
            Sqlite = null;
        }

        public new SqlTransaction BeginTransaction()
        {
            if (Sqlite == null)
                throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            if (Transaktion != null)
                throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            return Transaktion = new SqlTransaction(this);
        }

        /// <summary>
        /// The requested isolation level is ignored in this stub, and the transaction always
        /// reports ReadCommitted; the real client uses the requested level.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction();
        /// <summary>
        /// Throws in this stub; the real SqlConnection switches the connection's current database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        protected override DbCommand CreateDbCommand() => new SqlCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlTransaction : DbTransaction
    {
        private SqlConnection verbindung;
        internal readonly SqliteTransaction Sqlite;

        internal SqlTransaction(SqlConnection verbindung)
        {
            this.verbindung = verbindung;
            Sqlite = verbindung.Sqlite.BeginTransaction();
        }

        public new SqlConnection Connection => verbindung;
        protected override DbConnection DbConnection => verbindung;
        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
        public override void Commit() => Beenden(true);
        public override void Rollback() => Beenden(false);

        private void Beenden(bool bestaetigen)
        {
            if (verbindung == null)
                throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            if (bestaetigen) Sqlite.Commit(); else Sqlite.Rollback();
            verbindung.Transaktion = null;
            verbindung = null;
        }

        protected override void Dispose(bool disposing)
        {
            // Eine offene Transaktion wird beim Freigeben zurückgerollt.
            if (disposing && verbindung != null) Rollback();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder() { }

        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource { get { return Lies("Data Source"); } set { this["Data Source"] = value; } }
        public string InitialCatalog { get { return Lies("Initial Catalog"); } set { this["Initial Catalog"] = value; } }

        public bool IntegratedSecurity
        {
            get { return new[] { "true", "yes", "sspi" }.Contains(Lies("Integrated Security").ToLowerInvariant()); }
            set { this["Integrated Security"] = value; }
        }

        public int ConnectTimeout
        {
            get { string wert = Lies("Connect Timeout"); return wert == "" ? 15 : int.Parse(wert); }
            set { this["Connect Timeout"] = value; }
        }

        private string Lies(string schluessel) => TryGetValue(schluessel, out object wert) ? Convert.ToString(wert) : "";
    }

    [Serializable]
    public sealed class SqlException : DbException
    {
        internal SqlException(int nummer, string text) : base(text)
        {
            Errors = new[] { new SqlError(nummer, text) };
        }

        /// <summary>
        /// In this stub Errors is a plain array and the exception has no Number property. The real
        /// SqlException exposes a SqlErrorCollection and a Number property taken from the first
        /// error.
        /// </summary>
        public SqlError[] Errors { get; }

        /// <summary>Fehler von SQLite mit seinem Text; eine eigene SQL-Server-Nummer liest kein Aufrufer.</summary>
        internal static SqlException Aus(SqliteException fehler) =>
            new SqlException(0, fehler.Message.Substring(fehler.Message.IndexOf('\n') + 1).Trim());
    }

    [Serializable]
    public sealed class SqlError
    {
        internal SqlError(int nummer, string text)
        {
            Number = nummer;
            Message = text;
        }

        public int Number { get; }
        public string Message { get; }
        public override string ToString() => Message;
    }
}
