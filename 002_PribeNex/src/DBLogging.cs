/*
 * Writes each log message to a database table called Log, to a text file, or to both, and shows a
 * message box when neither target is chosen or when writing fails. Log checks the chosen targets
 * first and then a shared minimum level in LogLevelExtensions. Only after both checks does it
 * write, database first and then file. CreateConnection picks the database provider from the
 * connection string, and Log chooses the SQL placeholders to fit that provider.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>Trägt Meldungen in die Tabelle <c>Log</c> einer Datenbank ein.</summary>
    public class DBLogging
    {
        /// <summary>
        /// Its text decides the provider in CreateConnection.
        /// </summary>
        private readonly string connectionString;
        private readonly string logFilePath;

        public DBLogging(string connectionString, string logFilePath)
        {
            this.connectionString = connectionString;
            this.logFilePath = logFilePath;
        }

        public void Log(string message, LogLevel level, bool writeToDatabase = true, bool writeToFile = true)
        {
            try
            {
                // This check runs before the level filter, so with both targets off even a message
                // below the minimum level is shown.
                if (!writeToDatabase && !writeToFile)
                {
                    Meldung.Zeige(message, DateTime.Now.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                // Levels are compared by enum order; until MinimumLogLevel is set it holds
                // default(LogLevel).
                if (level < LogLevelExtensions.MinimumLogLevel)
                {
                    return; // Ignorieren sie diese Protokollmeldung basierend auf der eingestellten Mindeststufe
                }

                if (writeToDatabase)
                {
                    using (IDbConnection connection = CreateConnection())
                    {
                        using (IDbCommand command = connection.CreateCommand())
                        {
                            command.CommandType = CommandType.Text;

                            // OleDb binds parameters by position through the ? placeholders, so
                            // the three Add calls must stay in column order; SqlClient binds them
                            // by their @ names.
                            if (connection.GetType() == typeof(OleDbConnection))
                                command.CommandText = "INSERT INTO Log ([LogMessage], [LogLevel], [LogTimestamp]) VALUES (?, ?, ?)";
                            else if (connection.GetType() == typeof(System.Data.SqlClient.SqlConnection))
                                command.CommandText = "INSERT INTO Log ([LogMessage], [LogLevel], [LogTimestamp]) VALUES (@message, @level, @timestamp)";

                            IDbDataParameter parameterMessage = command.CreateParameter();
                            parameterMessage.ParameterName = "@message";
                            parameterMessage.Value = message;
                            command.Parameters.Add(parameterMessage);

                            IDbDataParameter parameterLevel = command.CreateParameter();
                            parameterLevel.ParameterName = "@level";
                            parameterLevel.Value = level;
                            command.Parameters.Add(parameterLevel);

                            IDbDataParameter parameterTimestamp = command.CreateParameter();
                            parameterTimestamp.ParameterName = "@timestamp";
                            parameterTimestamp.DbType = DbType.DateTime;
                            parameterTimestamp.Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            command.Parameters.Add(parameterTimestamp);

                            // The using blocks dispose the connection even when ExecuteNonQuery
                            // throws.
                            connection.Open();
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                    }
                }

                if (writeToFile)
                {
                    using (StreamWriter writer = File.AppendText(logFilePath))
                    {
                        // Each call appends one line, for example "<local time> [Warning] text";
                        // AppendText creates the file if it is missing.
                        writer.WriteLine($"{DateTime.Now} [{level}] {message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed database insert jumps here, so the file write for that message is
                // skipped.
                Meldung.Zeige("Fehler beim Protokollieren aufgetreten: " + ex.Message + ". " + message + " [" + level + "]");
            }
        }

        private IDbConnection CreateConnection()
        {
            IDbConnection connection;
            // For example, "Data Source=C:\Daten.ACCDB" lower-cases to contain ".accdb" and gets
            // OleDb; any other string gets SqlClient.
            if (connectionString.ToLower().Contains(".mdb") || connectionString.ToLower().Contains(".accdb"))
            {
                connection = new OleDbConnection(connectionString);
            }
            else
            {
                connection = new System.Data.SqlClient.SqlConnection(connectionString);
            }
            return connection;
        }
    }

    public static class LogLevelExtensions
    {
        /// <summary>
        /// Static, so the level is shared by every DBLogging instance.
        /// </summary>
        public static LogLevel MinimumLogLevel { get; set; }
    }
}
