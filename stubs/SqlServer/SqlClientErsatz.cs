// Stand-in für SQL Server und seinen Client (System.Data.SqlClient), nur außerhalb von Windows:
// Diese Datei wird über SqlServer.props in jedes Projekt übersetzt, das den Stand-in nutzt.
// Ein using-Alias geht dem „using System.Data.SqlClient;“ der Dateien vor, so landen die Sql*-Typen beim Stand-in.
global using SqlConnection = SqlServerErsatz.SqlConnection;
global using SqlCommand = SqlServerErsatz.SqlCommand;
global using SqlParameter = SqlServerErsatz.SqlParameter;
global using SqlParameterCollection = SqlServerErsatz.SqlParameterCollection;
global using SqlDataReader = SqlServerErsatz.SqlDataReader;
global using SqlTransaction = SqlServerErsatz.SqlTransaction;
global using SqlException = SqlServerErsatz.SqlException;
global using SqlError = SqlServerErsatz.SqlError;
global using SqlConnectionStringBuilder = SqlServerErsatz.SqlConnectionStringBuilder;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Voll ausgeschriebenes System.Data.SqlClient.SqlConnection erreicht kein Alias; ein Typ aus dem
    /// eigenen Quelltext geht dem aus System.Data aber vor (Warnung CS0436), also auch dieser.
    /// </summary>
    internal sealed class SqlConnection : SqlServerErsatz.SqlConnection
    {
        public SqlConnection(string connectionString) : base(connectionString) { }
    }
}
