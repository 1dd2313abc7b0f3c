/*
 * Runs the SQL helpers against a local instance: plain commands, row dictionaries, the query
 * builder, a stored procedure, transactions, sessions, reader and parameter extensions, and
 * DBLogging. xUnit builds a new instance of the class for every test. The constructor first points
 * SQLSERVER_ERSATZ_ORDNER at a fresh Ordner folder, then creates database Test through master,
 * then creates the Settings table, so every test starts with an empty Settings. Einfuegen and
 * Schluessel write and read Settings through the same db, and the tests check both returned counts
 * and the rows that remain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace PribeNex.Tests
{
    /// <summary>
    /// Die SQL-Helfer gegen eine lokale Instanz; außerhalb von Windows ist das der Stand-in aus
    /// stubs/SqlServer, dessen Datenordner jeder Test frisch bekommt: mit Datenbank Test und Tabelle Settings.
    /// </summary>
    public sealed class SqlTests : IDisposable
    {
        /// <summary>
        /// The string ends in "Initial Catalog=", so the database name is appended to it: Server +
        /// "Test" opens Test and Server + "master" opens master.
        /// </summary>
        private const string Server = @"Data Source=.\SQLEXPRESS;Integrated Security=True;Initial Catalog=";
        private readonly Ordner ordner = new Ordner();
        /// <summary>
        /// This field initializer runs before the constructor body, so db exists before the
        /// environment variable is set; the first command through it runs only after the variable
        /// and the database are in place.
        /// </summary>
        private readonly SqlDatenbank db = new SqlDatenbank(Server + "Test");

        public SqlTests()
        {
            // This must come before any command, so that the instance works in this test's own
            // folder.
            Environment.SetEnvironmentVariable("SQLSERVER_ERSATZ_ORDNER", ordner.Pfad);
            // CREATE DATABASE goes through master because Test does not exist yet;
            // CreateSettingsTable then runs on Test.
            new SqlDatenbank(Server + "master").Ausfuehren("CREATE DATABASE [Test]");
            db.CreateSettingsTable();
        }

        public void Dispose()
        {
            // Setting the variable to null removes it before the folder is disposed.
            Environment.SetEnvironmentVariable("SQLSERVER_ERSATZ_ORDNER", null);
            ordner.Dispose();
        }

        /// <summary>
        /// Returns the affected-row count from Insert. Description is passed as null, and the
        /// Insert test expects it back as DBNull.Value.
        /// </summary>
        private int Einfuegen(string schluessel, string wert, bool benutzer) => db.Insert("Settings", new Dictionary<string, object>
        {
            { "SettingKey", schluessel }, { "SettingValue", wert }, { "IsUserSpecific", benutzer },
            { "LastModifiedDate", new DateTime(2024, 5, 1, 12, 30, 0) }, { "Description", null }
        });

        /// <summary>
        /// Ordering by Id returns the keys in insertion order, as the Id assertions elsewhere show
        /// (the second insert gets Id 2).
        /// </summary>
        private string[] Schluessel() => db.Abfragen("SELECT SettingKey FROM Settings ORDER BY Id", r => r.GetString(0)).ToArray();

        [Fact]
        public void Insert_und_Select_liefern_Zeilen_mit_den_Typen_des_Servers()
        {
            Assert.Equal(1, Einfuegen("Farbe", "blau", true));
            Einfuegen("Sprache", "de", false);

            var zeile = Assert.Single(db.Select("Settings", new[] { "Id", "IsUserSpecific", "LastModifiedDate", "Description" }, "SettingKey = 'Sprache'"));
            // Select returns values typed by the server (int, bool, DateTime, DBNull), not
            // strings. Id is 2 because "Sprache" was inserted second.
            Assert.Equal(2, zeile["Id"]);
            Assert.Equal(false, zeile["IsUserSpecific"]);
            Assert.Equal(new DateTime(2024, 5, 1, 12, 30, 0), zeile["LastModifiedDate"]);
            Assert.Equal(DBNull.Value, zeile["Description"]);
            // A null condition adds no WHERE, so both rows come back.
            Assert.Equal(2, db.Select("Settings", new[] { "Id" }, null).Count());
            // Parameters named in the condition are passed as trailing SqlParameter arguments.
            Assert.Equal("Farbe", Assert.Single(db.Select("Settings", new[] { "SettingKey" }, "SettingValue = @Wert", new SqlParameter("@Wert", "blau")))["SettingKey"]);
            // Only "Farbe" was inserted with benutzer = true.
            Assert.Equal(new object[] { "Farbe" }, db.ExecuteQuery("SELECT SettingKey FROM Settings WHERE IsUserSpecific = 1").Select(z => z["SettingKey"]));
        }

        [Fact]
        public void Update_und_Delete_treffen_nur_die_Bedingung_und_verlangen_eine()
        {
            Einfuegen("a", "1", true);
            Einfuegen("b", "2", true);
            Einfuegen("c", "3", false);

            Assert.Equal(1, db.Update("Settings", new Dictionary<string, object> { { "SettingValue", "neu" } }, "SettingKey = 'a'"));
            // Both "a" and "b" have IsUserSpecific = true, so two rows change.
            Assert.Equal(2, db.Update("Settings", new Dictionary<string, object> { { "SettingType", "x" } }, "IsUserSpecific = @Benutzer", new SqlParameter("@Benutzer", true)));
            Assert.Equal("neu", db.Skalar<string>("SELECT SettingValue FROM Settings WHERE SettingKey = 'a'"));
            Assert.Equal(1, db.Delete("Settings", "SettingKey = @Key", new SqlParameter("@Key", "b")));
            // Trace: "a" and "b" received SettingType 'x' and "b" was then deleted, so only "c"
            // still has a NULL SettingType.
            Assert.Equal(1, db.Delete("Settings", "SettingType IS NULL"));
            Assert.Equal(new[] { "a" }, Schluessel());

            // Eine leere Bedingung lehnt der Server ab, statt alle Zeilen zu treffen.
            Assert.Throws<SqlException>(() => db.Delete("Settings", ""));
            Assert.Throws<SqlException>(() => db.Update("Settings", new Dictionary<string, object> { { "SettingValue", "x" } }, ""));
            // The failed Update left "a" unchanged, and it is the only row left, so a query
            // without WHERE is unambiguous.
            Assert.Equal("neu", db.Skalar<string>("SELECT SettingValue FROM Settings"));
        }

        [Fact]
        public void CreateSettingsTable_scheitert_wenn_die_Tabelle_besteht()
        {
            Assert.Equal(0, db.Skalar<int>("SELECT COUNT(*) FROM Settings"));
            // The constructor already created the table, so a second creation fails on the server.
            Assert.Throws<SqlException>(() => db.CreateSettingsTable());
        }

        [Fact]
        public void BuildSqlQuery_setzt_die_Teile_in_SQL_Reihenfolge()
        {
            Einfuegen("a", "1", true);
            Einfuegen("b", "2", true);
            Einfuegen("c", "3", false);

            // The arguments are table, columns, DISTINCT flag, WHERE, null, TOP, GROUP BY, HAVING
            // and an ORDER BY map from column to direction.
            string sql = db.BuildSqlQuery("Settings", new List<string> { "IsUserSpecific", "COUNT(*) AS Anzahl" }, false, "SettingKey <> 'x'", null, 1,
                new List<string> { "IsUserSpecific" }, "COUNT(*) > 0", new Dictionary<string, string> { { "Anzahl", "DESC" } });
            // With DISTINCT off, an extra space stays after SELECT. Trace: group true holds a and
            // b (count 2), group false holds c (count 1); ordering DESC with TOP 1 leaves true
            // with 2.
            Assert.Equal("SELECT  TOP 1 IsUserSpecific, COUNT(*) AS Anzahl FROM Settings WHERE SettingKey <> 'x' GROUP BY IsUserSpecific HAVING COUNT(*) > 0 ORDER BY Anzahl DESC", sql);
            var zeile = Assert.Single(db.ExecuteQuery(sql));
            Assert.Equal(true, zeile["IsUserSpecific"]);
            Assert.Equal(2, Convert.ToInt32(zeile["Anzahl"]));

            // Null columns become *, and DISTINCT fills the slot left by the space. Joining each
            // row to itself on Id gives one row per row, so 3.
            sql = db.BuildSqlQuery("Settings s", null, true, joinClauses: new List<string> { "JOIN Settings t ON t.Id = s.Id" });
            Assert.Equal("SELECT DISTINCT  * FROM Settings s JOIN Settings t ON t.Id = s.Id", sql);
            Assert.Equal(3, db.ExecuteQuery(sql).Count());
            // An empty table name is rejected with ArgumentException before any SQL runs.
            Assert.Throws<ArgumentException>(() => db.BuildSqlQuery(""));
        }

        [Fact]
        public void ExecuteProcedure_liefert_den_Ausgabewert_NextTan()
        {
            // The procedure returns MAX(Id) + 1 of the named table through @NextTan, or 1 when the
            // table is empty. QUOTENAME wraps the table name before it is placed in the dynamic
            // SQL.
            db.Ausfuehren(@"CREATE PROCEDURE dbo.NaechsteNummer @TargetTable NVARCHAR(255), @NextTan BIGINT OUTPUT AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Sql NVARCHAR(MAX) = N'SELECT @Result = ISNULL(MAX(Id), 0) + 1 FROM ' + QUOTENAME(@TargetTable);
    EXEC sp_executesql @Sql, N'@Result BIGINT OUTPUT', @Result = @NextTan OUTPUT;
END");
            Einfuegen("a", "1", true);
            Einfuegen("b", "2", true);

            // After two inserts MAX(Id) is 2, so the output is 3.
            db.ExecuteProcedure("NaechsteNummer", out long naechste, new SqlParameter("@TargetTable", "Settings"),
                new SqlParameter("@NextTan", SqlDbType.BigInt) { Direction = ParameterDirection.Output });
            Assert.Equal(3, naechste);
            // Without the @NextTan parameter the server rejects the call.
            Assert.Throws<SqlException>(() => db.ExecuteProcedure("NaechsteNummer", out _, new SqlParameter("@TargetTable", "Settings")));
        }

        [Fact]
        public void Ausfuehren_Skalar_und_Abfragen_mit_Parametern()
        {
            // Hinzu with a null value sends DBNull.Value, which is why the count below finds one
            // NULL.
            Assert.Equal(1, db.Ausfuehren("INSERT INTO Settings (SettingKey, SettingValue, IsSystemSetting) VALUES (@k, @v, 1)",
                p => { p.Hinzu("@k", "Zoom"); p.Hinzu("@v", null); }));

            Assert.Equal(1, db.Skalar<int>("SELECT COUNT(*) FROM Settings WHERE SettingValue IS NULL"));
            // A NULL column value comes back as null for int?.
            Assert.Null(db.Skalar<int?>("SELECT SettingValue FROM Settings WHERE SettingKey = @k", p => p.AddWithValue("@k", "Zoom")));
            // When no row matches, Skalar<string> returns null.
            Assert.Null(db.Skalar<string>("SELECT SettingKey FROM Settings WHERE SettingKey = @k", p => p.AddWithValue("@k", "fehlt")));
            // Lies reads by column name; the bit column becomes a bool and prints as True.
            Assert.Equal(new[] { "Zoom:True" }, db.Abfragen("SELECT SettingKey, IsSystemSetting FROM Settings", r => r.Lies<string>("SettingKey") + ":" + r.Lies<bool>("IsSystemSetting")));
            // No row has Id 99, so AbfragenEinzeln returns null instead of throwing.
            Assert.Null(db.AbfragenEinzeln("SELECT SettingKey FROM Settings WHERE Id = @id", r => r.GetString(0), p => p.AddWithValue("@id", 99)));
        }

        [Fact]
        public void Text_sortiert_und_vergleicht_Umlaute_wie_der_Server_ohne_Gross_und_Kleinschreibung()
        {
            foreach (string k in new[] { "zebra", "Übersicht", "Apfel" })
                Einfuegen(k, null, false);
            // An ordinal comparison would place "Übersicht" after "zebra"; the server's collation
            // sorts it between "Apfel" and "zebra".
            Assert.Equal(new[] { "Apfel", "Übersicht", "zebra" }, db.Abfragen("SELECT SettingKey FROM Settings ORDER BY SettingKey", r => r.GetString(0)));
            // The lowercase parameter still matches because the comparison ignores case.
            Assert.Equal("Übersicht", db.Skalar<string>("SELECT SettingKey FROM Settings WHERE SettingKey = @k", p => p.AddWithValue("@k", "übersicht")));
        }

        [Fact]
        public void InTransaktion_rollt_bei_einem_Fehler_alles_zurueck()
        {
            Einfuegen("a", "1", true);

            // The command has to be bound to the transaction t. The thrown exception rolls back
            // the DELETE and reaches the caller unchanged.
            var fehler = Assert.Throws<InvalidOperationException>(() => db.InTransaktion((v, t) =>
            {
                new SqlCommand("DELETE FROM Settings", v, t).ExecuteNonQuery();
                throw new InvalidOperationException("Abbruch");
            }));
            Assert.Equal("Abbruch", fehler.Message);
            Assert.Equal(new[] { "a" }, Schluessel());
            // Without an exception the transaction commits, so the DELETE remains.
            db.InTransaktion((v, t) => new SqlCommand("DELETE FROM Settings", v, t).ExecuteNonQuery());
            Assert.Empty(Schluessel());

            // SettingKey darf nicht leer sein: der zweite Befehl scheitert und nimmt den ersten mit.
            Assert.Throws<SqlException>(() => db.InTransaktion(s =>
            {
                s.Ausfuehren("INSERT INTO Settings (SettingKey) VALUES ('b')");
                s.Ausfuehren("INSERT INTO Settings (SettingValue) VALUES ('ohne Schlüssel')");
            }));
            Assert.Empty(Schluessel());
            db.InTransaktion(s => s.Ausfuehren("INSERT INTO Settings (SettingKey) VALUES ('b')"));
            Assert.Equal(new[] { "b" }, Schluessel());
        }

        [Fact]
        public void SqlSitzung_bestaetigt_nur_Bestaetigtes()
        {
            // A session disposed without Bestaetigen rolls back. Inside the session its own
            // uncommitted insert is visible; afterwards Schluessel, working on its own connection,
            // sees nothing.
            using (SqlSitzung sitzung = db.OeffneSitzung(mitTransaktion: true))
            {
                sitzung.Ausfuehren("INSERT INTO Settings (SettingKey) VALUES (@k)", p => p.Hinzu("@k", "offen"));
                Assert.Equal(1, sitzung.Skalar<int>("SELECT COUNT(*) FROM Settings"));
                Assert.Equal("offen", sitzung.AbfragenEinzeln("SELECT SettingKey FROM Settings", r => r.GetString(0)));
            }
            Assert.Empty(Schluessel());

            using (SqlSitzung sitzung = db.OeffneSitzung(mitTransaktion: true))
            {
                sitzung.Ausfuehren("INSERT INTO Settings (SettingKey) VALUES ('fest')");
                sitzung.Bestaetigen();
                // A second Bestaetigen does not throw, and the committed row stays.
                sitzung.Bestaetigen();
            }
            Assert.Equal(new[] { "fest" }, Schluessel());

            // Ohne Transaktion steht jeder Befehl sofort in der Datenbank.
            using (SqlSitzung sitzung = db.OeffneSitzung())
            {
                sitzung.Ausfuehren("DELETE FROM Settings");
                // This read runs through db while the session is still open, and it already sees
                // the DELETE.
                Assert.Empty(Schluessel());
            }
        }

        [Fact]
        public void SqlErweiterungen_lesen_Leeres_Aufzaehlungen_und_setzen_DBNull()
        {
            db.Ausfuehren("INSERT INTO Settings (SettingKey, SettingType, IsUserSpecific) VALUES ('k', @Art, @Leer)", p =>
            {
                p.Hinzu("@Art", 2);
                // Hinzu returns the parameter it created, which shows null stored as DBNull.Value.
                Assert.Equal(DBNull.Value, p.Hinzu("@Leer", null).Value);
            });
            var gelesen = db.AbfragenEinzeln("SELECT SettingType, IsUserSpecific, LastModifiedDate FROM Settings",
                r => Tuple.Create(r.Lies<LogLevel>("SettingType"), r.Lies<int>("SettingType"), r.Lies<bool?>("IsUserSpecific"), r.Lies<DateTime>("LastModifiedDate")));
            Assert.Equal(Tuple.Create(LogLevel.Warning, 2, (bool?)null, default(DateTime)), gelesen);
        }

        [Fact]
        public void DBLogging_schreibt_in_Tabelle_Log_und_Textdatei()
        {
            // The constructor creates only Settings, so the Log table is created here.
            db.Ausfuehren("CREATE TABLE Log (Id INT IDENTITY(1,1) PRIMARY KEY, LogMessage NVARCHAR(MAX), LogLevel INT, LogTimestamp DATETIME)");
            string datei = ordner["log.txt"];
            var log = new DBLogging(db.ConnectionString, datei);
            // The earliest accepted timestamp is one second before the call.
            DateTime vorher = DateTime.Now.AddSeconds(-1);

            log.Log("Start", LogLevel.Warning);
            var zeile = Assert.Single(db.ExecuteQuery("SELECT LogMessage, LogLevel, LogTimestamp FROM Log"));
            Assert.Equal("Start", zeile["LogMessage"]);
            // The level is stored as its integer value; Warning is stored as 2.
            Assert.Equal(2, zeile["LogLevel"]);
            Assert.InRange((DateTime)zeile["LogTimestamp"], vorher, DateTime.Now);
            Assert.EndsWith("[Warning] Start", Assert.Single(File.ReadAllLines(datei)));

            LogLevel mindestens = LogLevelExtensions.MinimumLogLevel;
            // MinimumLogLevel is static and shared, so the old value is restored in finally. Info
            // is below Error, so nothing is written.
            LogLevelExtensions.MinimumLogLevel = LogLevel.Error;
            try { log.Log("leise", LogLevel.Info); }
            finally { LogLevelExtensions.MinimumLogLevel = mindestens; }
            Assert.Single(File.ReadAllLines(datei));

            // Ohne Tabelle Log meldet DBLogging den Fehler; die Textdatei bekommt dann nichts.
            db.Ausfuehren("DROP TABLE Log");
            bool gemeldet = false;
            // When a Meldung form appears, the handler sets the flag and closes the form, so the
            // test does not stop waiting for it.
            Dialog.Bediene(f => f is Meldung, f => { gemeldet = true; f.Close(); });
            log.Log("verloren", LogLevel.Error);
            Assert.True(gemeldet);
            // Writing to the database fails first, so the file still holds only the "Start" line.
            Assert.Single(File.ReadAllLines(datei));
        }
    }
}
