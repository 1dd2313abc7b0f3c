// Stand-in für SQL Server und seinen Client (System.Data.SqlClient), nur außerhalb von Windows:
// der T-SQL-Teil. Die Ablaufsteuerung (IF/BEGIN/END, DECLARE, SET, SELECT @v =, EXEC,
// sp_executesql, CREATE DATABASE/PROCEDURE) führt dieser Interpreter selbst aus; jede einfache
// Anweisung und jeder Ausdruck geht, ins SQLite-Deutsch übersetzt, an SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerErsatz
{
    internal enum Art { Wort, Name, Text, Zahl, Variable, Zeichen }

    internal sealed class Token
    {
        internal readonly Art Art;
        internal readonly string Text;

        internal Token(Art art, string text)
        {
            Art = art;
            Text = text;
        }

        internal bool Ist(params string[] woerter) => Art == Art.Wort && woerter.Any(w => string.Equals(w, Text, StringComparison.OrdinalIgnoreCase));
        internal bool IstZeichen(string zeichen) => Art == Art.Zeichen && Text == zeichen;

        public override string ToString() => Art == Art.Text ? "'" + Text.Replace("'", "''") + "'"
            : Art == Art.Name ? "\"" + Text.Replace("\"", "\"\"") + "\"" : Text;
    }

    internal sealed class Variable
    {
        internal readonly string Typ;
        internal object Wert;

        internal Variable(string typ, object wert)
        {
            Typ = typ;
            Wert = wert;
        }
    }

    /// <summary>Ein Parameter einer Prozedur oder der Parameterliste von sp_executesql.</summary>
    internal sealed class Param
    {
        internal string Name, Typ;
        internal object Standard;
        internal bool HatStandard, Ausgabe;
    }

    /// <summary>Ein Wert, den ein Aufruf mitgibt; Zurueck nimmt den Ausgabewert entgegen.</summary>
    internal sealed class Argument
    {
        internal string Name;
        internal object Wert;
        internal Action<object> Zurueck;
    }

    internal sealed class Ergebnis
    {
        internal string[] Namen;
        internal readonly List<object[]> Zeilen = new List<object[]>();

        internal static Ergebnis Lesen(SqliteDataReader leser)
        {
            var ergebnis = new Ergebnis { Namen = Enumerable.Range(0, leser.FieldCount).Select(leser.GetName).ToArray() };
            while (leser.Read())
            {
                var zeile = new object[leser.FieldCount];
                leser.GetValues(zeile);
                ergebnis.Zeilen.Add(zeile);
            }
            return ergebnis;
        }
    }

    /// <summary>Was ein Befehl an einer Verbindung hinterlässt: Ergebnismengen und betroffene Zeilen.</summary>
    internal sealed class Sitzung
    {
        internal readonly SqlConnection Verbindung;
        internal readonly List<Ergebnis> Ergebnisse = new List<Ergebnis>();
        internal int Betroffen = -1;
        internal bool NoCount;

        internal Sitzung(SqlConnection verbindung)
        {
            Verbindung = verbindung;
        }

        internal SqliteCommand Befehl(string sql, Dictionary<string, object> werte = null)
        {
            SqliteCommand befehl = Verbindung.Sqlite.CreateCommand();
            befehl.CommandText = sql;
            befehl.Transaction = Verbindung.Transaktion?.Sqlite;
            foreach (var wert in werte ?? new Dictionary<string, object>())
                befehl.Parameters.Add(new SqliteParameter(wert.Key, wert.Value is DateTime zeit ? zeit.ToString(TSql.Zeitformat) : wert.Value ?? DBNull.Value));
            return befehl;
        }
    }

    internal static class TSql
    {
        internal const string Zeitformat = "yyyy-MM-dd HH:mm:ss.fff";
        internal const string Jetzt = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

        /// <summary>sys.objects über Tabellen, Sichten (sqlite_master) und die gespeicherten Prozeduren.</summary>
        internal const string SysObjects = "(SELECT rowid AS object_id, name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type " +
            "FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name <> '#Prozeduren' " +
            "UNION ALL SELECT rowid + 1000000, Name, 'P' FROM \"#Prozeduren\")";

        internal static List<Token> Zerlegen(string sql)
        {
            var liste = new List<Token>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                string zwei = i + 1 < n ? sql.Substring(i, 2) : "";
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (zwei == "--") { while (i < n && sql[i] != '\n') i++; continue; }
                if (zwei == "/*") { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
                if (zwei == "N'" || zwei == "n'") c = sql[++i];
                if (c == '\'' || c == '[' || c == '"')
                {
                    char ende = c == '[' ? ']' : c;
                    var text = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= n) throw new SqlException(105, "Unclosed quotation mark after the character string '" + text + "'.");
                        if (sql[i] != ende) { text.Append(sql[i]); continue; }
                        if (i + 1 < n && sql[i + 1] == ende) { text.Append(sql[++i]); continue; }
                        i++;
                        break;
                    }
                    liste.Add(new Token(c == '\'' ? Art.Text : Art.Name, text.ToString()));
                    continue;
                }
                int anfang = i;
                if (c == '@' || c == '_' || c == '#' || char.IsLetter(c))
                {
                    for (i++; i < n && (char.IsLetterOrDigit(sql[i]) || "_@#$".IndexOf(sql[i]) >= 0); i++) { }
                    liste.Add(new Token(c == '@' ? Art.Variable : Art.Wort, sql.Substring(anfang, i - anfang)));
                }
                else if (char.IsDigit(c))
                {
                    for (i++; i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.'); i++) { }
                    liste.Add(new Token(Art.Zahl, sql.Substring(anfang, i - anfang)));
                }
                else
                {
                    bool doppelt = new[] { "<>", "<=", ">=", "!=", "||" }.Contains(zwei);
                    liste.Add(new Token(Art.Zeichen, doppelt ? zwei : c.ToString()));
                    i += doppelt ? 2 : 1;
                }
            }
            return liste;
        }

        /// <summary>Bringt einen Wert auf den Typ einer Variablen, wie eine Zuweisung in T-SQL es tut.</summary>
        internal static object Umwandeln(object wert, string typ)
        {
            if (wert == null || wert is DBNull) return null;
            // Types not named below (DECIMAL, UNIQUEIDENTIFIER and others) keep the value
            // unconverted, unlike SQL Server, which converts to the declared type.
            switch ((typ ?? "").ToUpperInvariant())
            {
                // Convert.ToInt32 rounds half to even, so assigning 3.5 gives 4, whereas SQL
                // Server truncates to 3.
                case "INT": return Convert.ToInt32(wert, CultureInfo.InvariantCulture);
                case "BIGINT": return Convert.ToInt64(wert, CultureInfo.InvariantCulture);
                // Only numeric strings convert to BIT here; 'TRUE' makes long.Parse throw, while
                // SQL Server accepts 'TRUE' and 'FALSE'.
                case "BIT": return Convert.ToBoolean(wert is string text ? (object)long.Parse(text) : wert, CultureInfo.InvariantCulture);
                case "DATE": case "DATETIME": case "DATETIME2": return Convert.ToDateTime(wert, CultureInfo.InvariantCulture);
                // The declared length is never applied, so a value assigned to NVARCHAR(3) keeps
                // all its characters, unlike SQL Server, which truncates it silently.
                case "NVARCHAR": case "VARCHAR": case "NCHAR": case "CHAR": case "SYSNAME": return Convert.ToString(wert, CultureInfo.InvariantCulture);
                default: return wert;
            }
        }

        /// <summary>Name ohne Schema und Klammern: aus „[dbo].[X]“ wird „X“.</summary>
        internal static string Kurzname(string name) => name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']', '"');

        internal static object Literal(Token token) =>
            token.Art == Art.Text ? token.Text
            : token.Art == Art.Zahl ? (token.Text.Contains('.') ? (object)decimal.Parse(token.Text, CultureInfo.InvariantCulture) : long.Parse(token.Text))
            : null;

        internal static Token AlsToken(object wert) =>
            wert == null ? new Token(Art.Wort, "NULL")
            : wert is string text ? new Token(Art.Text, text)
            : new Token(Art.Zahl, Convert.ToString(wert, CultureInfo.InvariantCulture));
    }

    /// <summary>Führt einen T-SQL-Stapel mit seinen eigenen Variablen aus.</summary>
    internal sealed class Lauf
    {
        /// <summary>
        /// Only IF, BEGIN/END, ELSE and CREATE PROCEDURE get their own handling; WHILE, RETURN,
        /// PRINT and USE end a statement but are passed to SQLite as they are, so WHILE never loops
        /// as it does in SQL Server.
        /// </summary>
        private static readonly string[] Anfaenge = { "IF", "BEGIN", "END", "ELSE", "DECLARE", "SET", "EXEC", "EXECUTE", "SELECT", "INSERT",
            "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "TRUNCATE", "MERGE", "RETURN", "PRINT", "WHILE", "USE" };

        private readonly Sitzung s;
        private readonly List<Token> t;
        private readonly Dictionary<string, Variable> variablen;
        private int p;

        internal Lauf(Sitzung sitzung, List<Token> tokens, Dictionary<string, Variable> variablen)
        {
            s = sitzung;
            t = tokens;
            this.variablen = variablen ?? new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        }

        internal void Alles()
        {
            while (p < t.Count) Anweisung(true);
        }

        private Variable Var(string name) => variablen.TryGetValue(name, out Variable v) ? v
            : throw new SqlException(137, "Must declare the scalar variable \"" + name + "\".");

        /// <summary>Liest eine Anweisung und führt sie aus, wenn los gilt (sonst nur überspringen).</summary>
        private void Anweisung(bool los)
        {
            Token k = t[p];
            if (k.IstZeichen(";")) { p++; return; }
            if (k.Ist("BEGIN"))
            {
                for (p++; p < t.Count && !t[p].Ist("END");) Anweisung(los);
                p++;
                return;
            }
            if (k.Ist("IF"))
            {
                int ende = Ende(p + 1, true);
                bool wahr = los && Wahr(p + 1, ende);
                p = ende;
                Anweisung(los && wahr);
                while (p < t.Count && t[p].IstZeichen(";")) p++;
                if (p < t.Count && t[p].Ist("ELSE")) { p++; Anweisung(los && !wahr); }
                return;
            }
            // No check that CREATE PROCEDURE opens the batch, unlike SQL Server, which rejects it
            // after another statement; anything before it has already run.
            if (k.Ist("CREATE") && p + 1 < t.Count && t[p + 1].Ist("PROC", "PROCEDURE"))
            {
                // Der Rest des Stapels ist der Rumpf der Prozedur.
                if (los) ProzedurAnlegen(p);
                p = t.Count;
                return;
            }
            int e = Ende(p, false);
            if (los) Einfach(p, e);
            p = e;
        }

        /// <summary>Wo die Anweisung (oder Bedingung) ab a endet: am Semikolon oder am Wort, mit dem die nächste beginnt.</summary>
        private int Ende(int a, bool bedingung)
        {
            int tiefe = 0, faelle = 0;
            for (int i = bedingung ? a : a + 1; i < t.Count; i++)
            {
                Token k = t[i];
                if (k.IstZeichen("(")) tiefe++;
                else if (k.IstZeichen(")")) tiefe--;
                else if (k.Ist("CASE")) faelle++;
                else if (k.Ist("END") && faelle > 0) faelle--;
                else if (tiefe == 0 && faelle == 0 && (k.IstZeichen(";") || k.Ist(Anfaenge)
                    && !(k.Ist("SET") && t[a].Ist("UPDATE"))
                    && !(k.Ist("SELECT") && (t[a].Ist("INSERT", "CREATE", "ALTER") || t[i - 1].Ist("UNION", "ALL", "EXCEPT", "INTERSECT")))))
                    return i;
            }
            return t.Count;
        }

        /// <summary>Teilt t[a..e) an den Kommas der obersten Ebene.</summary>
        private List<Tuple<int, int>> Teile(int a, int e)
        {
            var teile = new List<Tuple<int, int>>();
            int tiefe = 0, anfang = a;
            for (int i = a; i < e; i++)
            {
                if (t[i].IstZeichen("(")) tiefe++;
                else if (t[i].IstZeichen(")")) tiefe--;
                else if (tiefe == 0 && t[i].IstZeichen(",")) { teile.Add(Tuple.Create(anfang, i)); anfang = i + 1; }
            }
            if (anfang < e) teile.Add(Tuple.Create(anfang, e));
            return teile;
        }

        private void Einfach(int a, int e)
        {
            Token k = t[a];
            if (k.Ist("DECLARE"))
            {
                foreach (var teil in Teile(a + 1, e))
                {
                    int gleich = t.FindIndex(teil.Item1, teil.Item2 - teil.Item1, z => z.IstZeichen("="));
                    string typ = t[teil.Item1 + 1].Text;
                    // A DECLARE in a branch that is skipped declares nothing, and declaring a name
                    // twice overwrites it, unlike SQL Server, where declarations hold for the
                    // whole batch and a repeat is an error.
                    variablen[t[teil.Item1].Text] = new Variable(typ, gleich < 0 ? null : TSql.Umwandeln(Wert(gleich + 1, teil.Item2), typ));
                }
            }
            else if (k.Ist("SET") && t[a + 1].Art == Art.Variable)
            {
                Variable v = Var(t[a + 1].Text);
                v.Wert = TSql.Umwandeln(Wert(a + 3, e), v.Typ);
            }
            else if (k.Ist("SET"))
            {
                if (t[a + 1].Ist("NOCOUNT")) s.NoCount = t[a + 2].Ist("ON");
            }
            else if (k.Ist("EXEC", "EXECUTE")) Exec(a + 1, e);
            else if (k.Ist("CREATE") && t[a + 1].Ist("DATABASE")) Server.DatenbankAnlegen(s.Verbindung.Ordner, t[a + 2].Text);
            else if (k.Ist("CREATE") && t[a + 1].Ist("TABLE")) Tabelle(a, e);
            else if (k.Ist("SELECT") && t[a + 1].Art == Art.Variable && t[a + 2].IstZeichen("=")) Zuweisen(a, e);
            else Ausfuehren(t.GetRange(a, e - a));
        }

        private void Ausfuehren(List<Token> anweisung)
        {
            using (SqliteCommand befehl = Uebersetzen(anweisung))
            {
                if (anweisung[0].Ist("INSERT", "UPDATE", "DELETE"))
                {
                    int anzahl = befehl.ExecuteNonQuery();
                    if (!s.NoCount) s.Betroffen = Math.Max(s.Betroffen, 0) + anzahl;
                    return;
                }
                using (SqliteDataReader leser = befehl.ExecuteReader())
                    if (leser.FieldCount > 0) s.Ergebnisse.Add(Ergebnis.Lesen(leser));
            }
        }

        /// <summary>Wert eines Ausdrucks; alles außer einer einzelnen Variablen rechnet SQLite aus.</summary>
        private object Wert(int a, int e)
        {
            if (e == a + 1 && t[a].Art == Art.Variable) return Var(t[a].Text).Wert;
            var ausdruck = t.GetRange(a, e - a);
            ausdruck.Insert(0, new Token(Art.Wort, "SELECT"));
            using (SqliteCommand befehl = Uebersetzen(ausdruck))
            {
                object wert = befehl.ExecuteScalar();
                return wert is DBNull ? null : wert;
            }
        }

        private bool Wahr(int a, int e)
        {
            var bedingung = new List<Token> { new Token(Art.Wort, "SELECT CASE WHEN") };
            bedingung.AddRange(t.GetRange(a, e - a));
            bedingung.Add(new Token(Art.Wort, "THEN 1 ELSE 0 END"));
            using (SqliteCommand befehl = Uebersetzen(bedingung))
                return Convert.ToInt32(befehl.ExecuteScalar()) == 1;
        }

        /// <summary>SELECT @a = x, @b = y FROM ...: jede gelesene Zeile weist zu, die letzte bleibt.</summary>
        private void Zuweisen(int a, int e)
        {
            var ziele = new List<string>();
            var abfrage = new List<Token> { t[a] };
            int tiefe = 0;
            for (int i = a + 1; i < e; i++)
            {
                if (tiefe == 0 && t[i].Art == Art.Variable && i + 1 < e && t[i + 1].IstZeichen("=") && (i == a + 1 || t[i - 1].IstZeichen(",")))
                {
                    ziele.Add(t[i++].Text);
                    continue;
                }
                if (t[i].IstZeichen("(")) tiefe++;
                if (t[i].IstZeichen(")")) tiefe--;
                abfrage.Add(t[i]);
            }
            using (SqliteCommand befehl = Uebersetzen(abfrage))
            using (SqliteDataReader leser = befehl.ExecuteReader())
                while (leser.Read())
                    for (int j = 0; j < ziele.Count; j++)
                    {
                        Variable v = Var(ziele[j]);
                        v.Wert = TSql.Umwandeln(leser.GetValue(j), v.Typ);
                    }
        }

        /// <summary>
        /// CREATE TABLE: IDENTITY wird zu einer Spalte, die ein Trigger aus der rowid füllt (so bleibt der
        /// erklärte Typ INT erhalten), und Textspalten vergleichen ohne Rücksicht auf Groß/Klein wie SQL Server.
        /// </summary>
        private void Tabelle(int a, int e)
        {
            int auf = t.FindIndex(a, e - a, z => z.IstZeichen("("));
            int zu = auf;
            for (int tiefe = 0; zu < e; zu++)
                if (t[zu].IstZeichen("(")) tiefe++;
                else if (t[zu].IstZeichen(")") && --tiefe == 0) break;
            string tabelle = t[auf - 1].Text;
            var identitaet = new List<string>();
            var neu = t.GetRange(a, auf + 1 - a);
            foreach (var teil in Teile(auf + 1, zu))
            {
                var spalte = t.GetRange(teil.Item1, teil.Item2 - teil.Item1);
                if (!spalte[0].Ist("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK"))
                {
                    int id = spalte.FindIndex(z => z.Ist("IDENTITY"));
                    if (id >= 0)
                    {
                        // The seed and increment of IDENTITY(seed, increment) are dropped and
                        // values come from the rowid, and the trigger lets an explicit value
                        // stand, unlike SQL Server, which honours the seed and increment and
                        // refuses an explicit value unless IDENTITY_INSERT is ON.
                        spalte.RemoveRange(id, spalte[id + 1].IstZeichen("(") ? spalte.FindIndex(id, z => z.IstZeichen(")")) + 1 - id : 1);
                        for (int nn; (nn = spalte.FindIndex(z => z.Ist("NOT"))) >= 0 && spalte[nn + 1].Ist("NULL");) spalte.RemoveRange(nn, 2);
                        identitaet.Add(spalte[0].Text);
                    }
                    // SQLite's NOCASE folds only ASCII letters, so 'Ä' and 'ä' still compare
                    // unequal, unlike a case-insensitive SQL Server collation.
                    if (spalte.Count > 1 && spalte[1].Ist("NVARCHAR", "VARCHAR", "NCHAR", "CHAR", "NTEXT", "TEXT", "SYSNAME"))
                        spalte.Insert(spalte.Count > 2 && spalte[2].IstZeichen("(") ? spalte.FindIndex(z => z.IstZeichen(")")) + 1 : 2, new Token(Art.Wort, "COLLATE NOCASE"));
                }
                if (neu.Count > auf + 1 - a) neu.Add(new Token(Art.Zeichen, ","));
                neu.AddRange(spalte);
            }
            neu.AddRange(t.GetRange(zu, e - zu));
            Ausfuehren(neu);
            foreach (string spalte in identitaet)
            {
                string q = "\"" + tabelle + "\"", c = "\"" + spalte + "\"";
                using (SqliteCommand befehl = s.Befehl("CREATE TRIGGER \"" + tabelle + "_" + spalte + "_IDENTITY\" AFTER INSERT ON " + q +
                    " FOR EACH ROW WHEN NEW." + c + " IS NULL BEGIN UPDATE " + q + " SET " + c + " = NEW.rowid WHERE rowid = NEW.rowid; END"))
                    befehl.ExecuteNonQuery();
            }
        }

        /// <summary>EXEC sp_executesql ... oder EXEC prozedur ...</summary>
        private void Exec(int a, int e)
        {
            if (t[a].Ist("dbo") && t[a + 1].IstZeichen(".")) a += 2;
            string name = t[a].Text;
            var teile = Teile(a + 1, e);
            if (!name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                Prozedur(name, Argumente(teile));
                return;
            }
            string sql = (string)Wert(teile[0].Item1, teile[0].Item2);
            int i = 0;
            var deklaration = teile.Count > 1 ? Deklarationen(TSql.Zerlegen((string)Wert(teile[1].Item1, teile[1].Item2)), ref i) : new List<Param>();
            Aufrufen(name, deklaration, TSql.Zerlegen(sql), Argumente(teile.Skip(2)));
        }

        /// <summary>[@name =] ausdruck [OUTPUT]; eine Variable mit OUTPUT bekommt den Ausgabewert.</summary>
        private List<Argument> Argumente(IEnumerable<Tuple<int, int>> teile)
        {
            var liste = new List<Argument>();
            foreach (var teil in teile)
            {
                int a = teil.Item1, e = teil.Item2;
                bool ausgabe = t[e - 1].Ist("OUTPUT", "OUT");
                if (ausgabe) e--;
                var argument = new Argument();
                if (t[a].Art == Art.Variable && a + 1 < e && t[a + 1].IstZeichen("=")) { argument.Name = t[a].Text; a += 2; }
                argument.Wert = Wert(a, e);
                if (ausgabe && t[a].Art == Art.Variable)
                {
                    Variable ziel = Var(t[a].Text);
                    argument.Zurueck = w => ziel.Wert = TSql.Umwandeln(w, ziel.Typ);
                }
                liste.Add(argument);
            }
            return liste;
        }

        /// <summary>@name TYP [= standard] [OUTPUT], ... bis AS oder zum Ende.</summary>
        private static List<Param> Deklarationen(List<Token> d, ref int i)
        {
            var liste = new List<Param>();
            while (i < d.Count && d[i].Art == Art.Variable)
            {
                var param = new Param { Name = d[i].Text, Typ = d[i + 1].Text };
                for (i += 2; i < d.Count && !d[i].IstZeichen(",") && !d[i].IstZeichen(")") && !d[i].Ist("AS"); i++)
                {
                    if (d[i].IstZeichen("(")) i = d.FindIndex(i, z => z.IstZeichen(")"));
                    else if (d[i].IstZeichen("=")) { param.Standard = TSql.Literal(d[++i]); param.HatStandard = true; }
                    else if (d[i].Ist("OUTPUT", "OUT")) param.Ausgabe = true;
                }
                liste.Add(param);
                if (i < d.Count && d[i].IstZeichen(",")) i++;
            }
            return liste;
        }

        /// <summary>Führt einen Rumpf mit eigenen Variablen aus und reicht die Ausgabewerte zurück.</summary>
        private void Aufrufen(string name, List<Param> deklaration, List<Token> rumpf, List<Argument> argumente)
        {
            var eigene = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            var zuordnung = new List<Argument>();
            for (int i = 0; i < deklaration.Count; i++)
            {
                Param d = deklaration[i];
                // Arguments whose names match no parameter, and surplus positional ones, are
                // ignored here, unlike SQL Server, which reports them as errors.
                Argument argument = argumente.FirstOrDefault(x => string.Equals(x.Name, d.Name, StringComparison.OrdinalIgnoreCase))
                    ?? (i < argumente.Count && argumente[i].Name == null ? argumente[i] : null);
                if (argument == null && !d.HatStandard)
                    throw new SqlException(201, "Procedure or function '" + name + "' expects parameter '" + d.Name + "', which was not supplied.");
                eigene[d.Name] = new Variable(d.Typ, TSql.Umwandeln(argument != null ? argument.Wert : d.Standard, d.Typ));
                zuordnung.Add(argument);
            }
            // The called body shares this Sitzung, so a SET NOCOUNT inside a procedure stays in
            // force after it returns, unlike SQL Server, which restores the setting.
            new Lauf(s, rumpf, eigene).Alles();
            for (int i = 0; i < deklaration.Count; i++)
                if (deklaration[i].Ausgabe) zuordnung[i]?.Zurueck?.Invoke(eigene[deklaration[i].Name].Wert);
        }

        private void ProzedurAnlegen(int a)
        {
            int i = a + 2;
            if (t[i].Ist("dbo") && t[i + 1].IstZeichen(".")) i += 2;
            var werte = new Dictionary<string, object> { { "@n", t[i].Text }, { "@t", string.Join(" ", t.Skip(a)) } };
            using (SqliteCommand befehl = s.Befehl("INSERT INTO \"#Prozeduren\" (Name, Text) VALUES (@n, @t)", werte))
                befehl.ExecuteNonQuery();
        }

        /// <summary>Ruft eine in der Datenbank gespeicherte Prozedur auf.</summary>
        internal void Prozedur(string name, List<Argument> argumente)
        {
            name = TSql.Kurzname(name);
            object text;
            using (SqliteCommand befehl = s.Befehl("SELECT Text FROM \"#Prozeduren\" WHERE Name = @n", new Dictionary<string, object> { { "@n", name } }))
                text = befehl.ExecuteScalar();
            if (!(text is string))
                throw new SqlException(2812, "Could not find stored procedure '" + name + "'.");
            List<Token> d = TSql.Zerlegen((string)text);
            int i = 2;
            while (i < d.Count && d[i].Art != Art.Variable && !d[i].Ist("AS")) i++;
            var deklaration = Deklarationen(d, ref i);
            while (!d[i].Ist("AS")) i++;
            Aufrufen(name, deklaration, d.GetRange(i + 1, d.Count - i - 1), argumente);
        }

        private object Funktion(string name, List<object> argumente)
        {
            string text = argumente.Count > 0 ? argumente[0] as string : null;
            switch (name.ToUpperInvariant())
            {
                // The optional second argument (the quote character) is ignored and brackets are
                // always used, unlike SQL Server's QUOTENAME.
                case "QUOTENAME": return text == null ? null : "[" + text.Replace("]", "]]") + "]";
                case "DB_ID": return text == null ? null : Server.DatenbankId(s.Verbindung.Ordner, text);
                default:
                    var werte = new Dictionary<string, object> { { "@n", text == null ? null : TSql.Kurzname(text) }, { "@t", argumente.Count > 1 ? argumente[1] : null } };
                    using (SqliteCommand befehl = s.Befehl("SELECT object_id FROM " + TSql.SysObjects + " WHERE name = @n COLLATE NOCASE AND (@t IS NULL OR type = @t)", werte))
                        return befehl.ExecuteScalar();
            }
        }

        /// <summary>Übersetzt eine einfache Anweisung nach SQLite; Variablen werden zu gebundenen Parametern.</summary>
        private SqliteCommand Uebersetzen(List<Token> ein)
        {
            // Schritt 1: Schema dbo, sys.objects und Systemfunktionen mit festen Argumenten.
            var a = new List<Token>();
            for (int i = 0; i < ein.Count; i++)
            {
                Token k = ein[i];
                if ((k.Ist("dbo") || k.Art == Art.Name && k.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase)) && i + 1 < ein.Count && ein[i + 1].IstZeichen("."))
                {
                    i++;
                    continue;
                }
                if (k.Ist("sys") && i + 2 < ein.Count && ein[i + 1].IstZeichen(".") && ein[i + 2].Ist("objects"))
                {
                    a.Add(new Token(Art.Zeichen, TSql.SysObjects));
                    i += 2;
                    continue;
                }
                if (k.Ist("DB_ID", "OBJECT_ID", "QUOTENAME") && i + 1 < ein.Count && ein[i + 1].IstZeichen("("))
                {
                    int j = ein.FindIndex(i, z => z.IstZeichen(")"));
                    var argumente = ein.Skip(i + 2).Take(j - i - 2).Where(z => !z.IstZeichen(",")).ToList();
                    if (j > 0 && argumente.All(z => z.Art == Art.Text || z.Art == Art.Zahl || z.Art == Art.Variable || z.Ist("NULL")))
                    {
                        a.Add(TSql.AlsToken(Funktion(k.Text, argumente.Select(z => z.Art == Art.Variable ? Var(z.Text).Wert : TSql.Literal(z)).ToList())));
                        i = j;
                        continue;
                    }
                }
                a.Add(k);
            }

            // Schritt 2: T-SQL-Schreibweisen in SQLite-Schreibweisen, Variablen als Parameter.
            var sql = new StringBuilder();
            var werte = new Dictionary<string, object>();
            var namen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var limits = new Dictionary<int, string>();
            // + becomes || as soon as either side is text, so '1' + 2 gives '12', whereas SQL
            // Server converts the string to int and gives 3.
            Func<int, bool> istText = x => x >= 0 && x < a.Count && (a[x].Art == Art.Text
                || a[x].Art == Art.Variable && variablen.TryGetValue(a[x].Text, out Variable v) && v.Wert is string);
            for (int i = 0; i < a.Count; i++)
            {
                if (limits.TryGetValue(i, out string limit)) sql.Append(limit);
                Token k = a[i];
                string text = k.ToString();
                if (k.Ist("TOP") && i > 0 && a[i - 1].Ist("SELECT", "DISTINCT", "ALL"))
                {
                    // TOP n wird zu LIMIT n am Ende derselben Klammerebene.
                    bool klammer = a[i + 1].IstZeichen("(");
                    string anzahl = a[klammer ? i + 2 : i + 1].Text;
                    i += klammer ? 3 : 1;
                    int j = i + 1;
                    for (int tiefe = 0; j < a.Count; j++)
                        if (a[j].IstZeichen("(")) tiefe++;
                        else if (a[j].IstZeichen(")") && --tiefe < 0) break;
                    limits[j] = " LIMIT " + anzahl + " ";
                    continue;
                }
                if (k.IstZeichen("(") && i + 2 < a.Count && a[i + 1].Ist("MAX") && a[i + 2].IstZeichen(")"))
                {
                    i += 2;
                    continue;
                }
                if (k.Ist("GETDATE") && i + 2 < a.Count && a[i + 1].IstZeichen("("))
                {
                    text = TSql.Jetzt;
                    i += 2;
                }
                else if (k.Ist("ISNULL")) text = "IFNULL";
                else if (k.IstZeichen("+") && (istText(i - 1) || istText(i + 1))) text = "||";
                else if (k.Art == Art.Variable)
                {
                    Variable v = Var(k.Text);
                    if (!namen.TryGetValue(k.Text, out text)) werte[namen[k.Text] = text = "@p" + namen.Count] = v.Wert;
                }
                sql.Append(text).Append(' ');
            }
            if (limits.TryGetValue(a.Count, out string rest)) sql.Append(rest);
            return s.Befehl(sql.ToString(), werte);
        }
    }
}
