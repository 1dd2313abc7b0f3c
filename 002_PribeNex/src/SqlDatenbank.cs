using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace PribeNex
{
    public class SqlDatenbank
    {
        private readonly string connectionString;

        /// <summary>
        /// Zeitspanne in Sekunden, bevor der Server einen Befehl aufgibt.
        /// </summary>
        public int CommandTimeout { get; set; } = 60;

        public SqlDatenbank(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Fügt eine neue Zeile in die angegebene Tabelle ein.
        /// </summary>
        public int Insert(string table, Dictionary<string, object> values)
        {
            int affectedRows = 0;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.Text;

                    // Tabellen- und Spaltennamen kommen unverändert in den SQL-Text; nur die Werte
                    // laufen als Parameter. Die Parameternamen entstehen aus den Schlüsseln, darum
                    // muss jeder Schlüssel auch als Parametername gültig sein.
                    string columnNames = string.Join(", ", values.Keys);
                    string parameterNames = string.Join(", ", values.Keys.Select(key => "@" + key));

                    command.CommandText = $"INSERT INTO {table} ({columnNames}) VALUES ({parameterNames})";

                    foreach (var keyValuePair in values)
                    {
                        // null wird zu DBNull, denn ein Parameter mit dem Wert null schickt
                        // SqlClient gar nicht mit, und der Befehl schlägt fehl.
                        command.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value ?? DBNull.Value);
                    }

                    connection.Open();
                    affectedRows = command.ExecuteNonQuery();
                    connection.Close();
                }
            }
            return affectedRows;
        }

        /// <summary>
        /// Wählt Zeilen, die die angegebenen Bedingungen erfüllen.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> Select(string table, string[] columns, string whereClause)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.Text;

                    // Eine leere Bedingung liefert die ganze Tabelle. Die Bedingung kommt
                    // unverändert in den SQL-Text.
                    if (string.IsNullOrEmpty(whereClause))
                        command.CommandText = "SELECT " + string.Join(",", columns) + " FROM " + table;
                    else
                        command.CommandText = "SELECT " + string.Join(",", columns) + " FROM " + table + " WHERE " + whereClause;

                    connection.Open();

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                row[reader.GetName(i)] = reader.GetValue(i);
                            }
                            result.Add(row);
                        }
                    }
                    connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Erlaubt das Ausführen beliebiger SQL-Abfragen und gibt das Ergebnis in Form eines Dictionary-Enumerables zurück.
        /// </summary>
        /// <param name="sqlStatement">Die auszuführende SQL-Anweisung.</param>
        /// <returns>Ein Enumerable mit den Ergebnissen der Abfrage.</returns>
        public IEnumerable<Dictionary<string, object>> ExecuteQuery(string sqlStatement)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.Text;

                    command.CommandText = sqlStatement;

                    connection.Open();

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                row[reader.GetName(i)] = reader.GetValue(i);
                            }
                            result.Add(row);
                        }
                    }
                    connection.Close();
                }
            }

            return result;
        }

        public string BuildSqlQuery(
            string tableName,
            List<string> columnNames = null,
            bool isDistinct = false,
            string whereClause = null,
            List<string> joinClauses = null,
            int? topRows = null,
            List<string> groupByColumns = null,
            string havingClause = null,
            Dictionary<string, string> orderByColumns = null)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException("Tabellenname darf nicht leer sein.");
            }

            string columns = "*";
            if (columnNames != null && columnNames.Any())
            {
                columns = string.Join(", ", columnNames);
            }

            string distinct = isDistinct ? "DISTINCT" : "";
            // TOP steht nach DISTINCT, so wie SQL Server es verlangt. Fehlen beide, bleiben
            // doppelte Leerzeichen im Text zurück, was dem Server nichts ausmacht.
            string top = topRows.HasValue ? $"TOP {topRows.Value}" : "";

            // Die Teile werden in der Reihenfolge angehängt, die SQL vorschreibt: JOIN, WHERE,
            // GROUP BY, HAVING, ORDER BY.
            var sqlStatement = $"SELECT {distinct} {top} {columns} FROM {tableName}";

            if (joinClauses != null && joinClauses.Any())
            {
                string joinStatement = string.Join(" ", joinClauses);
                sqlStatement += $" {joinStatement}";
            }

            if (!string.IsNullOrEmpty(whereClause))
            {
                sqlStatement += $" WHERE {whereClause}";
            }

            if (groupByColumns != null && groupByColumns.Any())
            {
                string groupBy = string.Join(", ", groupByColumns);
                sqlStatement += $" GROUP BY {groupBy}";
            }

            if (!string.IsNullOrEmpty(havingClause))
            {
                sqlStatement += $" HAVING {havingClause}";
            }

            if (orderByColumns != null && orderByColumns.Any())
            {
                // Der Wert jedes Eintrags ist die Richtung, also „ASC“ oder „DESC“. Die
                // Reihenfolge der Sortierspalten folgt der Reihenfolge, in der das Dictionary
                // seine Einträge aufzählt.
                var orderByList = orderByColumns.Select(x => $"{x.Key} {x.Value}");
                string orderBy = string.Join(", ", orderByList);
                sqlStatement += $" ORDER BY {orderBy}";
            }

            return sqlStatement;
        }

        /// <summary>
        /// Aktualisiert eine existierende Zeile in der angegebenen Tabelle.
        /// </summary>
        public int Update(string table, Dictionary<string, object> values, string whereClause)
        {
            int affectedRows = 0;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.Text;

                    List<string> setClauses = new List<string>();
                    foreach (var keyValuePair in values)
                    {
                        string parameterName = "@" + keyValuePair.Key;
                        command.Parameters.AddWithValue(parameterName, keyValuePair.Value ?? DBNull.Value);
                        setClauses.Add($"{keyValuePair.Key} = {parameterName}");
                    }
                    // Der Parameter der Bedingung wird vorausgesetzt. Ist er leer, endet der
                    // SQL-Text mit „WHERE “, und der Server lehnt den Befehl ab, statt alle Zeilen
                    // zu ändern.
                    command.CommandText = $"UPDATE {table} SET {string.Join(", ", setClauses)} WHERE {whereClause}";

                    connection.Open();
                    affectedRows = command.ExecuteNonQuery();
                    connection.Close();
                }
            }
            return affectedRows;
        }

        public void CreateSettingsTable()
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.Text;

                    // Das schlägt fehl, wenn die Tabelle Settings schon besteht; vorher wird das
                    // nicht geprüft.
                    command.CommandText = @"
            CREATE TABLE Settings (
                Id INT PRIMARY KEY IDENTITY(1,1),
                SettingKey NVARCHAR(50) NOT NULL,
                SettingValue NVARCHAR(MAX),
                SettingType NVARCHAR(50),
                IsUserSpecific BIT,
                IsSystemSetting BIT,
                Description NVARCHAR(MAX),
                LastModifiedBy NVARCHAR(50),
                LastModifiedDate DATETIME
            );";

                    connection.Open();
                    command.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        public void ExecuteProcedure(string procedureName, out long outputParameter, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = procedureName;

                    // Parameter zur SqlCommand hinzufügen
                    command.Parameters.Clear();
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(parameter);
                    }

                    connection.Open();
                    command.ExecuteNonQuery();
                    connection.Close();

                    // Der Ausgabewert wird erst nach ExecuteNonQuery gelesen, weil der Server ihn
                    // erst dann füllt. Unter den übergebenen Parametern muss einer „@NextTan“
                    // heißen und als Ausgabe angelegt sein, sonst gibt es eine Ausnahme. Ist sein
                    // Wert DBNull, scheitert die Umwandlung nach long.
                    outputParameter = (long)command.Parameters["@NextTan"].Value;
                }
            }
        }

        /// <summary>
        /// Löscht eine Zeile in der angegebenen Tabelle, die die angegebenen Bedingungen erfüllt.
        /// </summary>
        public int Delete(string table, string whereClause)
        {
            int affectedRows = 0;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.Text;

                    // Auch hier ist die Bedingung Pflicht; eine leere Bedingung führt zu einem
                    // Syntaxfehler und nicht zum Löschen der ganzen Tabelle.
                    command.CommandText = $"DELETE FROM {table} WHERE {whereClause}";

                    connection.Open();
                    affectedRows = command.ExecuteNonQuery();
                    connection.Close();
                }
            }
            return affectedRows;
        }

        /// <summary>Die Verbindungszeichenfolge, mit der diese Instanz arbeitet.</summary>
        public string ConnectionString
        {
            get { return connectionString; }
        }

        /// <summary>
        /// Der Name der Datenbank, auf die die Verbindungszeichenfolge verweist.
        /// </summary>
        public string Datenbankname
        {
            // Der Text wird bei jedem Aufruf neu zerlegt; eine ungültige Verbindungszeichenfolge
            // wirft erst an dieser Stelle.
            get { return new SqlConnectionStringBuilder(connectionString).InitialCatalog; }
        }

        /// <summary>Der Server, auf dem die Datenbank liegt.</summary>
        public string Servername
        {
            get { return new SqlConnectionStringBuilder(connectionString).DataSource; }
        }

        /// <summary>
        /// Öffnet eine neue Verbindung zur SQL Server Datenbank.
        /// </summary>
        /// <returns>Die geöffnete SqlConnection.</returns>
        public SqlConnection OeffneVerbindung()
        {
            SqlConnection verbindung = new SqlConnection(connectionString);
            verbindung.Open();
            return verbindung;
        }

        /// <summary>
        /// Öffnet eine Verbindung auf denselben Server, aber auf die Datenbank
        /// master.
        /// </summary>
        public SqlConnection OeffneMasterVerbindung()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            // Alle übrigen Einstellungen bleiben erhalten, auch die Anmeldung; nur die Datenbank
            // wird ausgetauscht.
            builder.InitialCatalog = "master";

            SqlConnection verbindung = new SqlConnection(builder.ConnectionString);
            verbindung.Open();
            return verbindung;
        }

        /// <summary>
        /// Führt einen SQL-Befehl aus, der keine Ergebnisse zurückgibt.
        /// </summary>
        /// <param name="sql">Die auszuführende SQL-Anweisung.</param>
        /// <param name="parameter">Optional der Platzhalter-Inhalt.</param>
        /// <returns>Die Anzahl der betroffenen Zeilen.</returns>
        public int Ausfuehren(string sql, Action<SqlParameterCollection> parameter = null)
        {
            using (SqlConnection verbindung = OeffneVerbindung())
            using (SqlCommand command = Befehl(verbindung, sql, parameter))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Führt einen SQL-Befehl aus und gibt den ersten Wert der Ergebnis-Tabelle zurück.
        /// </summary>
        /// <typeparam name="T">Die erwartete Rückgabe-Art.</typeparam>
        /// <param name="sql">Die auszuführende SQL-Anweisung.</param>
        /// <param name="parameter">Optional der Platzhalter-Inhalt.</param>
        /// <returns>Der erste Wert der Ergebnis-Tabelle oder der Standardwert, wenn das Ergebnis leer ist.</returns>
        public T Skalar<T>(string sql, Action<SqlParameterCollection> parameter = null)
        {
            using (SqlConnection verbindung = OeffneVerbindung())
            using (SqlCommand command = Befehl(verbindung, sql, parameter))
            {
                // Gibt es keine Zeile, liefert ExecuteScalar null, bei einer NULL-Spalte DBNull.
                // In beiden Fällen kommt default(T) zurück.
                return Umwandeln<T>(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Führt eine Abfrage aus und bildet jede Zeile des Ergebnisses auf ein Objekt ab.
        /// </summary>
        /// <typeparam name="T">Die Art der gelieferten Zeilen.</typeparam>
        /// <param name="sql">Die auszuführende SQL-Anweisung.</param>
        /// <param name="abbildung">Die Vorschrift, die aus einer Zeile ein Objekt macht.</param>
        /// <param name="parameter">Optional der Platzhalter-Inhalt.</param>
        /// <returns>Alle gelieferten Zeilen in Reihenfolge.</returns>
        public List<T> Abfragen<T>(
            string sql,
            Func<IDataRecord, T> abbildung,
            Action<SqlParameterCollection> parameter = null)
        {
            using (SqlConnection verbindung = OeffneVerbindung())
            using (SqlCommand command = Befehl(verbindung, sql, parameter))
            {
                // Lesen holt alle Zeilen vollständig, bevor die Verbindung geschlossen wird. Ein
                // Reader, der erst später ausgewertet würde, ginge hier ins Leere.
                return Lesen(command, abbildung);
            }
        }

        /// <summary>
        /// Wie <see cref="Abfragen{T}"/>, gibt aber nur das erste Objekt zurück.
        /// </summary>
        public T AbfragenEinzeln<T>(
            string sql,
            Func<IDataRecord, T> abbildung,
            Action<SqlParameterCollection> parameter = null) where T : class
        {
            List<T> ergebnis = Abfragen(sql, abbildung, parameter);
            // Auch wenn es mehrere Zeilen gibt, werden alle gelesen und nur die erste
            // zurückgegeben. Ohne Zeile kommt null zurück.
            return ergebnis.Count > 0 ? ergebnis[0] : null;
        }

        /// <summary>
        /// Führt mehrere Arbeitsgänge als ein Ganzes aus: Entweder sie stehen
        /// alle in der Datenbank oder sie stehen gar nicht darin.
        /// </summary>
        public void InTransaktion(Action<SqlConnection, SqlTransaction> arbeit)
        {
            using (SqlConnection verbindung = OeffneVerbindung())
            using (SqlTransaction transaktion = verbindung.BeginTransaction())
            {
                try
                {
                    // Befehle in arbeit müssen die übergebene Transaktion selbst bekommen.
                    // SqlClient lehnt einen Befehl ohne Transaktion an einer Verbindung mit
                    // offener Transaktion ab.
                    arbeit(verbindung, transaktion);
                    transaktion.Commit();
                }
                catch
                {
                    // Schlägt das Rollback fehl, wird dieser Fehler verschluckt; so kommt beim
                    // Aufrufer der ursprüngliche Fehler an und nicht der des Rollbacks.
                    try { transaktion.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Führt mehrere Arbeitsgänge in einer Sitzung mit Transaktion aus und
        /// bestätigt sie am Ende.
        /// </summary>
        public void InTransaktion(Action<SqlSitzung> arbeit)
        {
            // Wirft arbeit eine Ausnahme, wird Bestaetigen übersprungen, und Dispose der Sitzung
            // macht alles rückgängig.
            using (SqlSitzung sitzung = OeffneSitzung(mitTransaktion: true))
            {
                arbeit(sitzung);
                sitzung.Bestaetigen();
            }
        }

        /// <summary>
        /// Eröffnet eine Sitzung – auf Wunsch mit Transaktion.
        ///
        /// Ohne Transaktion läuft jeder Befehl für sich und landet gleich in der
        /// Datenbank.
        /// </summary>
        public SqlSitzung OeffneSitzung(bool mitTransaktion = false)
        {
            // Die Zeitbegrenzung wird beim Öffnen übernommen; spätere Änderungen an CommandTimeout
            // gelten für diese Sitzung nicht mehr.
            return new SqlSitzung(OeffneVerbindung(), mitTransaktion, CommandTimeout);
        }

        /// <summary>
        /// Wählt Zeilen mit parametrisierter Bedingung.  Die Bedingung darf
        /// Parameternamen wie "@Bezeichnung" enthalten.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> Select(string table, string[] columns, string whereClause,
            params SqlParameter[] parameters)
        {
            string sql = "SELECT " + string.Join(",", columns) + " FROM " + table;
            if (!string.IsNullOrEmpty(whereClause))
                sql += " WHERE " + whereClause;
            return ExecuteQuery(sql, parameters);
        }

        /// <summary>
        /// Führt eine beliebige Abfrage mit Parametern aus.  Die Parameter sind
        /// optional und dürfen null sein.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> ExecuteQuery(string sqlStatement,
            params SqlParameter[] parameters)
        {
            return Abfragen(
                sqlStatement,
                r =>
                {
                    var zeile = new Dictionary<string, object>();
                    for (int i = 0; i < r.FieldCount; i++)
                        zeile[r.GetName(i)] = r.GetValue(i);
                    return zeile;
                },
                p =>
                {
                    // Die Parameterobjekte werden dem Befehl übergeben und nicht kopiert.
                    // SqlClient lässt einen Parameter nur in einer einzigen Sammlung zu, solange
                    // der Befehl dazu besteht, deshalb taugt dasselbe Objekt nicht für zwei
                    // Befehle zugleich.
                    if (parameters != null)
                        p.AddRange(parameters);
                });
        }

        /// <summary>
        /// Aktualisiert Zeilen, deren Bedingung über Parameter abgefragt wird.
        /// </summary>
        public int Update(string table, Dictionary<string, object> values, string whereClause,
            params SqlParameter[] parameters)
        {
            // Spalten- und Bedingungsparameter teilen sich einen Namensraum. Trägt ein
            // Bedingungsparameter denselben Namen wie eine Spalte, etwa „@Id“, dann gibt es den
            // Namen doppelt, und der Befehl schlägt fehl.
            List<string> setClauses = values.Keys
                .Select(key => key + " = @" + key)
                .ToList();

            string sql = "UPDATE " + table + " SET " + string.Join(", ", setClauses) +
                         " WHERE " + whereClause;

            return Ausfuehren(sql, p =>
            {
                foreach (var kv in values)
                    p.AddWithValue("@" + kv.Key, kv.Value ?? DBNull.Value);
                if (parameters != null)
                    p.AddRange(parameters);
            });
        }

        /// <summary>
        /// Löscht Zeilen, deren Bedingung über Parameter abgefragt wird.
        /// </summary>
        public int Delete(string table, string whereClause, params SqlParameter[] parameters)
        {
            return Ausfuehren("DELETE FROM " + table + " WHERE " + whereClause, p =>
            {
                if (parameters != null)
                    p.AddRange(parameters);
            });
        }

        /// <summary>
        /// Zentrale Befehlsherstellung.  Jeder Befehl läuft mit Transaktion (falls
        /// vorhanden), Platzhaltern und Zeitbegrenzung.
        /// </summary>
        internal static SqlCommand ErstelleCommand(SqlConnection connection, SqlTransaction transaktion,
            string sql, Action<SqlParameterCollection> parameter, int timeout = 60)
        {
            // Ist transaktion null, läuft der Befehl ohne Transaktion. Ist sie gesetzt, muss sie
            // zu connection gehören.
            SqlCommand command = new SqlCommand(sql, connection, transaktion);
            command.CommandTimeout = timeout;
            // Die Parameter kommen nach dem Anlegen hinzu, damit der Aufrufer eine fertige
            // Sammlung befüllt.
            parameter?.Invoke(command.Parameters);
            return command;
        }

        /// <summary>Wie <see cref="ErstelleCommand"/>, aber ohne Transaktion.</summary>
        private SqlCommand Befehl(SqlConnection connection, string sql, Action<SqlParameterCollection> parameter)
        {
            return ErstelleCommand(connection, null, sql, parameter, CommandTimeout);
        }

        /// <summary>Führt den Befehl aus und bildet jede Zeile auf ein Objekt ab.</summary>
        internal static List<T> Lesen<T>(SqlCommand command, Func<IDataRecord, T> abbildung)
        {
            List<T> ergebnis = new List<T>();
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    ergebnis.Add(abbildung(reader));
            }
            return ergebnis;
        }

        /// <summary>
        /// Leere Spalten liefert der Server als DBNull. Daraus wird der
        /// Standardwert – und kein Wertumwandlungsfehler.
        /// </summary>
        internal static T Umwandeln<T>(object wert)
        {
            if (wert == null || wert == DBNull.Value)
                return default(T);

            // Nullable-Typen werden auf ihren inneren Typ umgewandelt, denn Convert.ChangeType
            // kann nicht in Nullable<T> umwandeln. Beispiel: Aus einem int 5 wird bei T = long?
            // der Wert 5L.
            return (T)Convert.ChangeType(wert, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
    }

    /// <summary>
    /// Arbeitsgänge an einer offenen Verbindung. Mit Transaktion stehen die
    /// Änderungen erst in der Datenbank, wenn sie bestätigt werden.
    /// </summary>
    public sealed class SqlSitzung : IDisposable
    {
        private readonly int timeout;
        private bool bestaetigt;

        internal SqlSitzung(SqlConnection verbindung, bool mitTransaktion, int timeout)
        {
            Verbindung = verbindung;
            this.timeout = timeout;

            // Die Transaktion wird an der schon offenen Verbindung gestartet. Die Sitzung gehört
            // von da an der Verbindung und gibt sie in Dispose frei.
            if (mitTransaktion)
                Transaktion = verbindung.BeginTransaction();
        }

        public SqlConnection Verbindung { get; private set; }

        /// <summary>null, wenn ohne Transaktion gearbeitet wird.</summary>
        public SqlTransaction Transaktion { get; private set; }

        /// <summary>Ein Befehl, an die Transaktion angebunden.</summary>
        public SqlCommand Befehl(string sql, Action<SqlParameterCollection> parameter = null)
        {
            return SqlDatenbank.ErstelleCommand(Verbindung, Transaktion, sql, parameter, timeout);
        }

        public int Ausfuehren(string sql, Action<SqlParameterCollection> parameter = null)
        {
            using (SqlCommand command = Befehl(sql, parameter))
            {
                return command.ExecuteNonQuery();
            }
        }

        public T Skalar<T>(string sql, Action<SqlParameterCollection> parameter = null)
        {
            using (SqlCommand command = Befehl(sql, parameter))
            {
                return SqlDatenbank.Umwandeln<T>(command.ExecuteScalar());
            }
        }

        public List<T> Abfragen<T>(string sql, Func<IDataRecord, T> abbildung,
            Action<SqlParameterCollection> parameter = null)
        {
            using (SqlCommand command = Befehl(sql, parameter))
            {
                return SqlDatenbank.Lesen(command, abbildung);
            }
        }

        public T AbfragenEinzeln<T>(string sql, Func<IDataRecord, T> abbildung,
            Action<SqlParameterCollection> parameter = null) where T : class
        {
            List<T> ergebnis = Abfragen(sql, abbildung, parameter);
            return ergebnis.Count > 0 ? ergebnis[0] : null;
        }

        /// <summary>Übernimmt die Arbeitsgänge. Ohne Transaktion ist das wirkungslos.</summary>
        public void Bestaetigen()
        {
            if (Transaktion != null && !bestaetigt)
            {
                Transaktion.Commit();
            }
            // bestaetigt wird auch ohne Transaktion gesetzt, und ein zweiter Aufruf bestätigt
            // nicht noch einmal. Wirft Commit, bleibt der Wert false, und Dispose versucht ein
            // Rollback.
            bestaetigt = true;
        }

        /// <summary>
        /// Dispose darf mehrfach laufen; beide Felder werden danach auf null gesetzt.
        /// </summary>
        public void Dispose()
        {
            if (Transaktion != null)
            {
                if (!bestaetigt)
                {
                    // Unbestätigt zählt wie Fehlschlag – sonst bestünde ein
                    // halber Arbeitsgang weiter fort.
                    try { Transaktion.Rollback(); } catch { }
                }
                // Die Transaktion wird vor der Verbindung freigegeben, solange die Verbindung noch
                // offen ist.
                Transaktion.Dispose();
                Transaktion = null;
            }

            if (Verbindung != null)
            {
                Verbindung.Dispose();
                Verbindung = null;
            }
        }
    }

    /// <summary>Kleine Helfer zum Lesen von Spalten und Setzen von Parametern.</summary>
    public static class SqlErweiterungen
    {
        /// <summary>Liest einen Wert anhand seines Spaltennamens.</summary>
        public static T Lies<T>(this IDataRecord record, string spalte)
        {
            int index = record.GetOrdinal(spalte);

            if (record.IsDBNull(index))
                return default(T);

            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object wert = record.GetValue(index);

            // Aufzählungen stehen als Zahl in der Datenbank.
            if (type.IsEnum)
                return (T)Enum.ToObject(type, Convert.ToInt32(wert));

            return (T)Convert.ChangeType(wert, type);
        }

        /// <summary>Fügt einen Parameter hinzu – null als DBNull.</summary>
        public static SqlParameter Hinzu(this SqlParameterCollection parameter, string name, object wert)
        {
            // Der Typ des Parameters leitet AddWithValue aus dem Wert ab. Bei DBNull gibt es
            // keinen Typ, den es ableiten könnte.
            return parameter.AddWithValue(name, wert ?? DBNull.Value);
        }
    }
}
