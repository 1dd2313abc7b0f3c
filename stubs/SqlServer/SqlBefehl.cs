// Stand-in für SQL Server und seinen Client (System.Data.SqlClient), nur außerhalb von Windows:
// Befehl, Parameter und Leser. Ein Befehl läuft als T-SQL-Stapel durch den Interpreter in TSql.cs;
// seine Ergebnisse liegen danach vollständig im Leser.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerErsatz
{
    public sealed class SqlCommand : DbCommand
    {
        private readonly SqlParameterCollection parameter = new SqlParameterCollection();

        public SqlCommand() { }
        public SqlCommand(string commandText) : this(commandText, null, null) { }
        public SqlCommand(string commandText, SqlConnection connection) : this(commandText, connection, null) { }

        public SqlCommand(string commandText, SqlConnection connection, SqlTransaction transaction)
        {
            CommandText = commandText;
            Connection = connection;
            Transaction = transaction;
        }

        public override string CommandText { get; set; }
        /// <summary>
        /// The timeout is stored but never enforced in this stub; the real SqlCommand aborts with a
        /// timeout error after this many seconds.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public new SqlConnection Connection { get; set; }
        public new SqlParameterCollection Parameters => parameter;
        public new SqlTransaction Transaction { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get { return Connection; } set { Connection = (SqlConnection)value; } }
        protected override DbParameterCollection DbParameterCollection => parameter;
        protected override DbTransaction DbTransaction { get { return Transaction; } set { Transaction = (SqlTransaction)value; } }

        /// <summary>
        /// Does nothing in this stub; the real SqlCommand.Cancel asks the server to cancel the
        /// running command.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlParameter();

        public new SqlDataReader ExecuteReader() => Ausfuehren();
        /// <summary>
        /// The behavior argument is ignored in this stub. For example,
        /// CommandBehavior.CloseConnection does not close the connection when the reader closes,
        /// unlike the real client.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Ausfuehren();
        public override int ExecuteNonQuery() => Ausfuehren().RecordsAffected;

        public override object ExecuteScalar()
        {
            SqlDataReader leser = Ausfuehren();
            return leser.Read() ? leser.GetValue(0) : null;
        }

        private SqlDataReader Ausfuehren()
        {
            if (Connection?.Sqlite == null)
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
            if (Connection.Transaktion != Transaction)
                throw new InvalidOperationException(Transaction == null
                    ? "ExecuteReader requires the command to have a transaction when the connection assigned to the command is in a pending local transaction.  The Transaction property of the command has not been initialized."
                    : "The transaction is either not associated with the current connection or has been completed.");

            var sitzung = new Sitzung(Connection);
            try
            {
                if (CommandType == CommandType.StoredProcedure)
                {
                    // Ausgabeparameter bekommen ihren Wert, sobald die Prozedur fertig ist.
                    var argumente = parameter.Cast<SqlParameter>().Select(p => new Argument
                    {
                        Name = SqlParameterCollection.Name(p.ParameterName),
                        Wert = p.Direction == ParameterDirection.Output ? null : p.Wert(),
                        Zurueck = p.Direction == ParameterDirection.Input ? null : (Action<object>)(w => p.Value = w ?? DBNull.Value)
                    }).ToList();
                    new Lauf(sitzung, new List<Token>(), null).Prozedur(CommandText, argumente);
                }
                else
                {
                    var variablen = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                    foreach (SqlParameter p in parameter)
                    {
                        string name = SqlParameterCollection.Name(p.ParameterName);
                        if (variablen.ContainsKey(name))
                            throw new SqlException(134, "The variable name '" + name + "' has already been declared. Variable names must be unique within a query batch or stored procedure.");
                        variablen[name] = new Variable(null, p.Direction == ParameterDirection.Output ? null : p.Wert());
                    }
                    new Lauf(sitzung, TSql.Zerlegen(CommandText), variablen).Alles();
                    foreach (SqlParameter p in parameter.Cast<SqlParameter>().Where(p => p.Direction != ParameterDirection.Input))
                        p.Value = variablen[SqlParameterCollection.Name(p.ParameterName)].Wert ?? DBNull.Value;
                }
            }
            catch (SqliteException fehler)
            {
                throw SqlException.Aus(fehler);
            }
            return new SqlDataReader(sitzung.Ergebnisse, sitzung.Betroffen);
        }
    }

    public sealed class SqlParameter : DbParameter
    {
        internal SqlParameterCollection Sammlung;

        public SqlParameter() { }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = DbType.String;

        /// <summary>Der Wert, wie der Server ihn sieht: Aufzählungen als Zahl, Text für Datumsspalten als Datum.</summary>
        internal object Wert()
        {
            if (Value == null || Value is DBNull) return null;
            if (Value is Enum) return Convert.ChangeType(Value, Enum.GetUnderlyingType(Value.GetType()));
            if (Value is string text && (DbType == DbType.DateTime || SqlDbType == SqlDbType.DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            return Value;
        }
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> liste = new List<SqlParameter>();

        internal static string Name(string name) => name.StartsWith("@") ? name : "@" + name;

        public SqlParameter Add(SqlParameter value)
        {
            if (value.Sammlung != null && value.Sammlung != this)
                throw new ArgumentException("The SqlParameter is already contained by another SqlParameterCollection.");
            value.Sammlung = this;
            liste.Add(value);
            return value;
        }

        public SqlParameter AddWithValue(string parameterName, object value) => Add(new SqlParameter(parameterName, value));

        public new SqlParameter this[int index] => liste[index];

        public new SqlParameter this[string parameterName]
        {
            get
            {
                int i = IndexOf(parameterName);
                if (i < 0)
                    throw new IndexOutOfRangeException("An SqlParameter with ParameterName '" + parameterName + "' is not contained by this SqlParameterCollection.");
                return liste[i];
            }
        }

        public override int Count => liste.Count;
        public override object SyncRoot => liste;
        public override int Add(object value) { Add((SqlParameter)value); return liste.Count - 1; }
        public override void AddRange(Array values) { foreach (object wert in values) Add(wert); }
        public override void Clear() { liste.ForEach(p => p.Sammlung = null); liste.Clear(); }
        public override bool Contains(object value) => IndexOf(value) >= 0;
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)liste).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => liste.GetEnumerator();
        protected override DbParameter GetParameter(int index) => liste[index];
        protected override DbParameter GetParameter(string parameterName) => this[parameterName];
        public override int IndexOf(object value) => liste.IndexOf(value as SqlParameter);
        public override int IndexOf(string parameterName) => liste.FindIndex(p => string.Equals(Name(p.ParameterName), Name(parameterName), StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) { Add(value); liste.RemoveAt(liste.Count - 1); liste.Insert(index, (SqlParameter)value); }
        public override void Remove(object value) => RemoveAt(IndexOf(value));
        public override void RemoveAt(int index) { liste[index].Sammlung = null; liste.RemoveAt(index); }
        public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));
        protected override void SetParameter(int index, DbParameter value) { RemoveAt(index); Insert(index, value); }
        protected override void SetParameter(string parameterName, DbParameter value) => SetParameter(IndexOf(parameterName), value);
    }

    /// <summary>Liest die Ergebnismengen eines schon ausgeführten Stapels.</summary>
    public class SqlDataReader : DbDataReader
    {
        private readonly List<Ergebnis> ergebnisse;
        private int menge, zeile = -1;
        private bool geschlossen;

        internal SqlDataReader(List<Ergebnis> ergebnisse, int betroffen)
        {
            this.ergebnisse = ergebnisse;
            RecordsAffected = betroffen;
        }

        private Ergebnis Menge => menge < ergebnisse.Count ? ergebnisse[menge] : null;

        private object[] Zeile => Menge != null && zeile >= 0 && zeile < Menge.Zeilen.Count
            ? Menge.Zeilen[zeile] : throw new InvalidOperationException("Invalid attempt to read when no data is present.");

        public override bool Read() => Menge != null && ++zeile < Menge.Zeilen.Count;
        public override bool NextResult() { zeile = -1; return ++menge < ergebnisse.Count; }
        public override int FieldCount => Menge?.Namen.Length ?? 0;
        public override bool HasRows => Menge?.Zeilen.Count > 0;
        public override bool IsClosed => geschlossen;
        /// <summary>
        /// In this stub Close only sets the flag, and values can still be read afterwards; the real
        /// SqlDataReader throws InvalidOperationException on reads after Close.
        /// </summary>
        public override void Close() => geschlossen = true;
        public override int RecordsAffected { get; }
        public override int Depth => 0;
        public override string GetName(int ordinal) => Menge.Namen[ordinal];

        public override int GetOrdinal(string name)
        {
            int i = Array.FindIndex(Menge.Namen, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : throw new IndexOutOfRangeException(name);
        }

        public override object GetValue(int ordinal) => Zeile[ordinal];
        public override int GetValues(object[] values) { int n = Math.Min(values.Length, FieldCount); Array.Copy(Zeile, values, n); return n; }
        public override bool IsDBNull(int ordinal) => Zeile[ordinal] is DBNull;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override Type GetFieldType(int ordinal) => Menge.Zeilen.Select(z => z[ordinal]).FirstOrDefault(w => !(w is DBNull))?.GetType() ?? typeof(object);
        /// <summary>
        /// Gives the .NET type name, such as "Int32", where the real SqlDataReader gives the SQL
        /// Server type name, such as "int".
        /// </summary>
        public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(Zeile[ordinal]);
        public override byte GetByte(int ordinal) => Convert.ToByte(Zeile[ordinal]);
        public override char GetChar(int ordinal) => Convert.ToChar(Zeile[ordinal]);
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(Zeile[ordinal], CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(Zeile[ordinal]);
        public override double GetDouble(int ordinal) => Convert.ToDouble(Zeile[ordinal]);
        public override float GetFloat(int ordinal) => Convert.ToSingle(Zeile[ordinal]);
        public override Guid GetGuid(int ordinal) => (Guid)Zeile[ordinal];
        public override short GetInt16(int ordinal) => Convert.ToInt16(Zeile[ordinal]);
        /// <summary>
        /// Convert lets these getters accept values of other types, for example a long in GetInt32.
        /// The real SqlDataReader throws InvalidCastException when the column type does not match.
        /// </summary>
        public override int GetInt32(int ordinal) => Convert.ToInt32(Zeile[ordinal]);
        public override long GetInt64(int ordinal) => Convert.ToInt64(Zeile[ordinal]);
        public override string GetString(int ordinal) => (string)Zeile[ordinal];
        /// <summary>
        /// Both throw in this stub; the real SqlDataReader reads byte and character data in chunks.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    }
}
