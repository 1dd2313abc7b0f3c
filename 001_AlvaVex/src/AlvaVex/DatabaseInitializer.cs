/*
 * Finds a SQL Server instance that the current Windows account can reach, creates the AlvaVex
 * database and its schema there if they are missing, and remembers the working connection string
 * under HKCU. Initialisieren tries the candidates from ErmittleServerKandidaten in order: the
 * remembered server, local Express instances from HKLM, then two fixed Express names. It stops at
 * the first candidate where VersucheEinrichtung succeeds; otherwise it may show an admin script
 * and then asks the user in a loop. VerwendeServer runs one given server through the same setup.
 * Each success stores the string in the static _connectionString field and in the registry, and
 * reading ConnectionString starts the search when that field is empty.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlvaVex
{
    /// <summary>
    /// Stellt die Datenbankverbindung sicher und richtet das Datenbankschema
    /// beim ersten Start selbständig ein.
    ///
    /// Welcher Server genutzt wird, entscheidet nicht der Entwickler, sondern
    /// die jeweilige Installation:
    /// <list type="number">
    ///   <item>zuletzt erfolgreich genutzter Server</item>
    ///   <item>lokal installierte SQL-Server-Instanzen</item>
    ///   <item>Fallback: Nachfrage beim Benutzer</item>
    /// </list>
    /// </summary>
    public static class DatabaseInitializer
    {
        private const string DatenbankName = "AlvaVex";

        /// <summary>
        /// Key under HKEY_CURRENT_USER, so the remembered server is kept per Windows user, not per
        /// machine.
        /// </summary>
        private const string RegistryPfad = @"SOFTWARE\AlvaVex";
        private const string RegistryWert = "ConnectionString";

        /// <summary>
        /// Connection string of the current session; null until Initialisieren, VerwendeServer or
        /// FrageBenutzerNachServer succeeds, and only those three set it.
        /// </summary>
        private static string _connectionString;

        /// <summary>
        /// Server der aktuell genutzten Verbindung.
        /// </summary>
        public static string AktuellerServer
        {
            // Falls back to the string stored in the registry when no connection has been set up
            // in this session, so the server can be shown before initialization; a missing or
            // unparsable string yields an empty string instead of null.
            get { return LeseServerAus(_connectionString ?? LeseGespeichertenConnectionString()) ?? string.Empty; }
        }

        /// <summary>
        /// Gültige Verbindungszeichenfolge für die aktuelle Datenbank-Umgebung.
        /// Wird bei Bedarf automatisch ermittelt (siehe <see cref="Initialisieren"/>).
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                // The first read runs the full server search, which can open dialogs. If every
                // attempt fails and the user cancels, the field stays null, null is returned, and
                // the next read searches again.
                if (string.IsNullOrEmpty(_connectionString))
                {
                    Initialisieren();
                }
                return _connectionString;
            }
        }

        /// <summary>
        /// Ermittelt einen funktionierenden Server, richtet Datenbank und Schema ein
        /// und macht die Verbindung anschließend als <see cref="ConnectionString"/> verfügbar.
        /// </summary>
        /// <returns>True wenn eine nutzbare Datenbank bereit steht.</returns>
        public static bool Initialisieren()
        {
            // Only the last permissions message is kept; grund is non-null only on the permissions
            // branch, so a later unreachable server does not clear an earlier message.
            string rechteFehler = null;

            // Candidates are tried strictly in priority order and the loop returns at the first
            // server where database and schema could be set up, so later candidates are never
            // contacted.
            foreach (string server in ErmittleServerKandidaten())
            {
                string connectionString;
                string grund;
                if (VersucheEinrichtung(server, out connectionString, out grund))
                {
                    _connectionString = connectionString;
                    // The field is set before the registry write, so the connection works for this
                    // session even if remembering it fails silently.
                    SpeichereConnectionString(connectionString);
                    return true;
                }
                if (grund != null)
                {
                    rechteFehler = grund;
                }
            }

            // Berechtigungsfehler ist der wahrscheinlichste Grund wenn eine Instanz
            // gefunden wird aber die Datenbank nicht angelegt werden kann
            if (rechteFehler != null)
            {
                ZeigeRechteHilfe(rechteFehler);
            }

            // Reached when no candidate worked, including an empty candidate list; false from the
            // dialog loop means the user cancelled or left the input blank.
            return FrageBenutzerNachServer();
        }

        /// <summary>
        /// Verwendet den angegebenen Server (z.B. aus den Einstellungen) und richtet
        /// Datenbank und Schema bei Bedarf ein. Bei Erfolg wird der Server gemerkt.
        /// </summary>
        public static bool VerwendeServer(string server)
        {
            // Blank input is rejected without touching the current connection; a failed attempt
            // below also leaves the previous _connectionString and the stored value unchanged.
            if (string.IsNullOrWhiteSpace(server))
            {
                return false;
            }

            string connectionString;
            string grund;
            // The permissions reason is ignored here, unlike in Initialisieren, so no admin script
            // is offered for a server entered this way.
            if (VersucheEinrichtung(server.Trim(), out connectionString, out grund))
            {
                _connectionString = connectionString;
                SpeichereConnectionString(connectionString);
                return true;
            }

            return false;
        }

        // ------------------------------------------------------------------
        // Server-Ermittlung
        // ------------------------------------------------------------------

        /// <summary>
        /// Mögliche Server in Prioritätsreihenfolge.
        /// </summary>
        private static IEnumerable<string> ErmittleServerKandidaten()
        {
            // A list keeps insertion order, which is the priority order; its Contains compares
            // case-sensitively, so '.\sqlexpress' and '.\SQLEXPRESS' would both be tried.
            List<string> kandidaten = new List<string>();

            // Drops null or blank entries, which covers a missing or unparsable remembered string,
            // and skips exact duplicates; for example, a remembered '.\SQLEXPRESS' is not appended
            // again in step 3.
            void Hinzufuegen(string server)
            {
                if (!string.IsNullOrWhiteSpace(server) && !kandidaten.Contains(server))
                {
                    kandidaten.Add(server);
                }
            }

            // 1. Zuletzt erfolgreich genutzter Server
            Hinzufuegen(LeseServerAus(LeseGespeichertenConnectionString()));

            // 2. Lokal installierte Instanzen
            foreach (string instanz in LeseLokaleInstanzen())
            {
                Hinzufuegen(instanz);
            }

            // 3. Häufige Standardnamen
            Hinzufuegen(@".\SQLEXPRESS");
            Hinzufuegen(@".\SQLEXPRESS01");

            // The whole list is built before Initialisieren opens any connection, so all registry
            // reads happen up front.
            return kandidaten;
        }

        /// <summary>
        /// Liest installierte SQL-Server-Instanzen aus der Registry.
        /// Berücksichtigt werden nur Express-Instanzen.
        /// </summary>
        private static IEnumerable<string> LeseLokaleInstanzen()
        {
            List<string> ergebnis = new List<string>();

            // Both registry views are read because 64-bit and 32-bit installations register under
            // separate views; an instance listed in both is added once thanks to the Contains
            // check below.
            RegistryView[] ansichten = { RegistryView.Registry64, RegistryView.Registry32 };

            foreach (RegistryView ansicht in ansichten)
            {
                // Each view has its own try, so an exception while reading one view does not stop
                // the other from being read.
                try
                {
                    using (RegistryKey basis = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, ansicht))
                    using (RegistryKey instanzen = basis.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                    {
                        if (instanzen == null)
                        {
                            continue;
                        }

                        // Each value name under Instance Names\SQL is taken as the instance name,
                        // and its string data is the ID that IstExpress uses to find that
                        // instance's Setup subkey.
                        foreach (string instanzName in instanzen.GetValueNames())
                        {
                            string instanzId = instanzen.GetValue(instanzName) as string;

                            if (!IstExpress(basis, instanzId))
                            {
                                continue;
                            }

                            // The default instance MSSQLSERVER is addressed as '.', the local
                            // machine; a named instance becomes '.\Name', e.g. SQLEXPRESS gives
                            // '.\SQLEXPRESS'.
                            string server = string.Equals(instanzName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                                ? "."
                                : @".\" + instanzName;

                            if (!ergebnis.Contains(server))
                            {
                                ergebnis.Add(server);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Registry nicht lesbar - nächste Kandidaten verwenden
                }
            }

            return ergebnis;
        }

        private static bool IstExpress(RegistryKey basis, string instanzId)
        {
            // A missing or non-string instance ID counts as non-Express, so that instance is
            // skipped rather than tried.
            if (string.IsNullOrWhiteSpace(instanzId))
            {
                return false;
            }

            using (RegistryKey setup = basis.OpenSubKey(
                @"SOFTWARE\Microsoft\Microsoft SQL Server\" + instanzId + @"\Setup"))
            {
                // The edition is matched by substring and case-insensitively, so any edition text
                // containing 'Express' qualifies; a missing Setup key or Edition value gives
                // false.
                string edition = setup?.GetValue("Edition") as string;
                return edition != null && edition.IndexOf("Express", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        // ------------------------------------------------------------------
        // Einrichtung
        // ------------------------------------------------------------------

        internal static bool VersucheEinrichtung(string server, out string connectionString, out string rechteFehler)
        {
            // Both outputs are cleared first so every return path, including the outer catch,
            // leaves them defined; rechteFehler is set only on the permissions branch.
            connectionString = null;
            rechteFehler = null;

            try
            {
                // Zuerst gegen master verbinden, um die Datenbank ggf. anzulegen
                using (SqlConnection masterVerbindung = new SqlConnection(BaueConnectionString(server, "master")))
                {
                    // With the 5-second connect timeout from BaueConnectionString, an unreachable
                    // server fails quickly here and ends in the outer catch with no reason.
                    masterVerbindung.Open();
                    try
                    {
                        ErstelleDatenbankFallsNoetig(masterVerbindung);
                    }
                    catch (SqlException ex) when (IstRechteFehler(ex))
                    {
                        // Verbindung zum Server klappt, aber ohne genug Rechte zum Anlegen
                        rechteFehler = "Auf der Instanz '" + server + "' fehlt die Berechtigung zum Anlegen einer Datenbank.";
                        // Returning here skips the schema step; the using block still disposes the
                        // master connection.
                        return false;
                    }
                }

                // A second connection uses AlvaVex as initial catalog, so the schema batches run
                // in that database without a USE statement.
                string zielConnectionString = BaueConnectionString(server, DatenbankName);

                using (SqlConnection verbindung = new SqlConnection(zielConnectionString))
                {
                    verbindung.Open();
                    // Schema and sample data run on every successful setup, not just the first;
                    // each block checks for existing objects or rows first, so repeated runs leave
                    // existing data as it is.
                    ErstelleSchema(verbindung);
                }

                // Only the string for the target database is handed out; the master string is
                // never stored.
                connectionString = zielConnectionString;
                return true;
            }
            catch (Exception)
            {
                // Every other failure ends here without a reason, including a permissions error
                // raised while creating the schema rather than the database.
                return false;
            }
        }

        private static bool IstRechteFehler(SqlException ex)
        {
            // A SqlException can carry several errors; one matching number anywhere in the
            // collection classifies the whole exception as a permissions problem.
            foreach (SqlError fehler in ex.Errors)
            {
                // 262  - CREATE DATABASE: Berechtigung verweigert
                // 229/230/15247/916 - Objektberechtigung / fehlender Benutzer
                if (fehler.Number == 262 || fehler.Number == 229 || fehler.Number == 230 ||
                    fehler.Number == 15247 || fehler.Number == 916)
                {
                    return true;
                }
            }
            return false;
        }

        private static void ZeigeRechteHilfe(string fehlertext)
        {
            string skript = "USE master;" + Environment.NewLine +
                            "CREATE DATABASE [" + DatenbankName + "];" + Environment.NewLine +
                            "CREATE LOGIN [" + Environment.UserDomainName + @"\" + Environment.UserName + "] FROM WINDOWS;" + Environment.NewLine +
                            "USE [" + DatenbankName + "];" + Environment.NewLine +
                            "CREATE USER [" + Environment.UserDomainName + @"\" + Environment.UserName + "] FOR LOGIN [" + Environment.UserDomainName + @"\" + Environment.UserName + "];" + Environment.NewLine +
                            "ALTER ROLE db_owner ADD MEMBER [" + Environment.UserDomainName + @"\" + Environment.UserName + "];";

            string hinweis = fehlertext + Environment.NewLine + Environment.NewLine +
                             "Ein Administrator kann das Problem einmalig mit diesem Skript beheben " +
                             "(es wurde bereits in die Zwischenablage kopiert und kann im SQL Server Management Studio eingefügt werden):" +
                             Environment.NewLine + Environment.NewLine + skript;

            try
            {
                // Clipboard access needs an STA thread and can fail while another process holds
                // the clipboard; swallowing the exception keeps the message box below from being
                // skipped.
                System.Windows.Forms.Clipboard.SetText(skript);
            }
            catch (Exception)
            {
                // Zwischenablage ist best effort
            }

            // Shown once per Initialisieren call, before the manual server dialog, so the user
            // sees the script before being asked for another instance.
            PribeNex.Meldung.Zeige(hinweis, "Datenbankberechtigung", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static string BaueConnectionString(string server, string datenbank)
        {
            // Integrated security logs in as the current Windows account; the 5-second connect
            // timeout keeps the scan short, e.g. four unreachable candidates cost about 20 seconds
            // before the dialog appears.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder()
            {
                DataSource = server,
                InitialCatalog = datenbank,
                IntegratedSecurity = true,
                ConnectTimeout = 5
            };
            return builder.ConnectionString;
        }

        private static void ErstelleDatenbankFallsNoetig(SqlConnection verbindung)
        {
            // Check and CREATE DATABASE run in one server-side batch; the name goes in as a
            // parameter and is bracketed with QUOTENAME inside dynamic SQL, because CREATE
            // DATABASE does not accept a variable as its name.
            const string sql = @"
IF DB_ID(@Name) IS NULL
BEGIN
    DECLARE @Sql NVARCHAR(MAX) = N'CREATE DATABASE ' + QUOTENAME(@Name);
    EXEC sp_executesql @Sql;
END";

            using (SqlCommand befehl = new SqlCommand(sql, verbindung))
            {
                befehl.Parameters.AddWithValue("@Name", DatenbankName);
                // Raised from the default command timeout of 30 seconds to 60 for the database
                // creation.
                befehl.CommandTimeout = 60;
                befehl.ExecuteNonQuery();
            }
        }

        private static void ErstelleSchema(SqlConnection verbindung)
        {
            // Blocks run one command each, in the order SchemaBloecke yields them: the category
            // seed needs dbo.Categories to exist, and CREATE PROCEDURE has to start its own batch.
            foreach (string block in SchemaBloecke())
            {
                using (SqlCommand befehl = new SqlCommand(block, verbindung))
                {
                    befehl.CommandTimeout = 60;
                    befehl.ExecuteNonQuery();
                }
            }

            // Sample fragments come last because they look up category IDs by name from the seeded
            // dbo.Categories rows.
            FuegeBeispielDatenEin(verbindung);
        }

        /// <summary>
        /// Legt beim ersten Start ein paar Beispiel-Fragmente an, damit die
        /// Anwendung sofort zeigt wie sie funktioniert. Geschieht nur wenn
        /// noch gar keine Fragmente vorhanden sind.
        /// </summary>
        private static void FuegeBeispielDatenEin(SqlConnection verbindung)
        {
            // Any failure is swallowed, so setup still counts as successful when no sample rows
            // were written.
            try
            {
                using (SqlCommand befehl = new SqlCommand(BeispielDatenBlock(), verbindung))
                {
                    befehl.CommandTimeout = 60;
                    befehl.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                // Beispieldaten sind best effort - darf den Start nie verhindern
            }
        }

        /// <summary>
        /// Idempotente Create-if-not-exists Blöcke für das Schema.
        /// </summary>
        private static IEnumerable<string> SchemaBloecke()
        {
            // Each table block only checks whether the object exists, so an existing table is
            // never altered, even if its columns differ from this definition.
            yield return @"
IF OBJECT_ID(N'dbo.Categories', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Categories
    (
        Id          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Categories PRIMARY KEY,
        Name        NVARCHAR(255)     NOT NULL,
        Description NVARCHAR(MAX)     NULL,
        CreatedDate DATETIME          NOT NULL CONSTRAINT DF_Categories_CreatedDate DEFAULT (GETDATE()),
        IsActive    BIT               NOT NULL CONSTRAINT DF_Categories_IsActive DEFAULT (1)
    );
END";

            // Id is a plain BIGINT without IDENTITY or default, so every insert must supply it,
            // for example from dbo.GetNextTan; Category holds a Categories Id, but no foreign key
            // is declared.
            yield return @"
IF OBJECT_ID(N'dbo.CodeFragments', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.CodeFragments
    (
        Id             BIGINT        NOT NULL CONSTRAINT PK_CodeFragments PRIMARY KEY,
        Title          NVARCHAR(255) NULL,
        Description    NVARCHAR(MAX) NULL,
        Code           NVARCHAR(MAX) NULL,
        Category       INT           NULL,
        CreatorName    NVARCHAR(255) NULL,
        FilePath       NVARCHAR(MAX) NULL,
        CreateDate     DATETIME      NOT NULL CONSTRAINT DF_CodeFragments_CreateDate DEFAULT (GETDATE()),
        Tags           NVARCHAR(MAX) NULL,
        LastUpdateDate DATETIME      NULL
    );
END";

            // The procedure is created through sp_executesql because CREATE PROCEDURE cannot sit
            // inside an IF block, so quotes in its body are doubled. It returns MAX(Id) + 1 of the
            // named table, e.g. 8 after the seven sample fragments, and 1 for an empty table.
            yield return @"
IF NOT EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'dbo.GetNextTan') AND type = N'P')
BEGIN
    EXEC sp_executesql N'
CREATE PROCEDURE dbo.GetNextTan
    @TargetTable NVARCHAR(255),
    @NextTan     BIGINT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Sql NVARCHAR(MAX) =
        N''SELECT @Result = ISNULL(MAX(Id), 0) + 1 FROM '' + QUOTENAME(@TargetTable);

    EXEC sp_executesql @Sql, N''@Result BIGINT OUTPUT'', @Result = @NextTan OUTPUT;

    SET @NextTan = ISNULL(@NextTan, 1);
END';
END";

            // Categories are seeded only when the table has no rows at all, so a single deleted
            // category does not come back; if all are deleted, the whole set returns on the next
            // setup.
            yield return @"
IF NOT EXISTS (SELECT 1 FROM dbo.Categories)
BEGIN
    INSERT INTO dbo.Categories (Name, Description) VALUES
        (N'Allgemein',  N'Nicht zugeordnete Fragmente'),
        (N'C#',         N'C#- und .NET-Snippets'),
        (N'LINQ',       N'Abfragen mit LINQ to Objects'),
        (N'SQL Server', N'T-SQL-Abfragen und Datenbankaufgaben'),
        (N'WinForms',   N'Windows Forms Oberflächen'),
        (N'PowerShell', N'Skripte für die Windows-Automatisierung');
END";
        }

        /// <summary>
        /// Beispiel-Fragmente für den Erststart. IDs sind fest vergeben,
        /// damit sie nicht mit dem Anlegen neuer Fragmente kollidieren.
        /// </summary>
        private static string BeispielDatenBlock()
        {
            // Runs only while dbo.CodeFragments is empty. Category IDs are resolved by name; if a
            // seeded category was renamed or removed, the variable stays NULL and the fragment is
            // stored without category. The fixed IDs 1 to 7 are what MAX(Id) + 1 in GetNextTan
            // continues from.
            return @"
IF NOT EXISTS (SELECT 1 FROM dbo.CodeFragments)
BEGIN
    DECLARE @Ersteller NVARCHAR(255) = N'AlvaVex';

    DECLARE @Allgemein  INT = (SELECT Id FROM dbo.Categories WHERE Name = N'Allgemein');
    DECLARE @CSharp     INT = (SELECT Id FROM dbo.Categories WHERE Name = N'C#');
    DECLARE @Linq       INT = (SELECT Id FROM dbo.Categories WHERE Name = N'LINQ');
    DECLARE @Sql        INT = (SELECT Id FROM dbo.Categories WHERE Name = N'SQL Server');
    DECLARE @WinForms   INT = (SELECT Id FROM dbo.Categories WHERE Name = N'WinForms');
    DECLARE @PowerShell INT = (SELECT Id FROM dbo.Categories WHERE Name = N'PowerShell');

    INSERT INTO dbo.CodeFragments
        (Id, Title, Description, Code, Category, CreatorName, FilePath, CreateDate, Tags, LastUpdateDate)
    VALUES
    (1,
     N'Textdatei zeilenweise einlesen',
     N'Liest eine Textdatei mit expliziter UTF-8-Kodierung ein und gibt jede Zeile aus. Der StreamReader wird per using sicher geschlossen.',
     N'using System;
using System.IO;
using System.Text;

public static void DateiLesen(string pfad)
{
    if (!File.Exists(pfad))
    {
        Console.WriteLine(""Datei nicht gefunden: "" + pfad);
        return;
    }

    using (var reader = new StreamReader(pfad, Encoding.UTF8))
    {
        string zeile;
        while ((zeile = reader.ReadLine()) != null)
        {
            Console.WriteLine(zeile);
        }
    }
}',
     @CSharp, @Ersteller, N'', GETDATE(), N'C#;IO;StreamReader;Datei', GETDATE()),

    (2,
     N'Liste gruppieren und sortieren (LINQ)',
     N'Gruppiert eine Objektliste nach einer Eigenschaft, zählt die Treffer je Gruppe und sortiert absteigend nach Anzahl.',
     N'using System;
using System.Collections.Generic;
using System.Linq;

public static void GruppenAusgeben(IEnumerable<string> woerter)
{
    var gruppen = woerter
        .Where(w => !string.IsNullOrWhiteSpace(w))
        .GroupBy(w => w.Substring(0, 1).ToUpperInvariant())
        .Select(g => new { Buchstabe = g.Key, Anzahl = g.Count() })
        .OrderByDescending(g => g.Anzahl)
        .ThenBy(g => g.Buchstabe);

    foreach (var gruppe in gruppen)
    {
        Console.WriteLine($""{gruppe.Buchstabe}: {gruppe.Anzahl}"");
    }
}',
     @Linq, @Ersteller, N'', GETDATE(), N'C#;LINQ;GroupBy;OrderBy', GETDATE()),

    (3,
     N'SQL-Abfrage mit Parameter ausführen',
     N'Sicherer SELECT mit SqlParameter gegen SQL-Injection. Verbindung und Reader werden per using freigegeben.',
     N'using System;
using System.Data;
using System.Data.SqlClient;

public static void FragmenteSuchen(string connectionString, string suchbegriff)
{
    const string sql = @""SELECT Id, Title, CreateDate
                         FROM dbo.CodeFragments
                         WHERE Title LIKE @Suche
                         ORDER BY Title"";

    using (var verbindung = new SqlConnection(connectionString))
    using (var befehl = new SqlCommand(sql, verbindung))
    {
        befehl.Parameters.Add(""@Suche"", SqlDbType.NVarChar, 255).Value = ""%"" + suchbegriff + ""%"";

        verbindung.Open();

        using (var reader = befehl.ExecuteReader())
        {
            while (reader.Read())
            {
                Console.WriteLine($""{reader.GetInt64(0)} - {reader.GetString(1)}"");
            }
        }
    }
}',
     @CSharp, @Ersteller, N'', GETDATE(), N'C#;ADO.NET;SqlCommand;Parameter', GETDATE()),

    (4,
     N'T-SQL: Datensatz einfügen oder aktualisieren (MERGE)',
     N'Klassisches Upsert-Muster: Eine vorhandene Zeile wird aktualisiert, eine fehlende neu angelegt.',
     N'MERGE dbo.Categories AS ziel
USING (SELECT @Name AS Name, @Beschreibung AS Description) AS quelle
    ON ziel.Name = quelle.Name
WHEN MATCHED THEN
    UPDATE SET ziel.Description = quelle.Description,
               ziel.IsActive    = 1
WHEN NOT MATCHED BY TARGET THEN
    INSERT (Name, Description, CreatedDate, IsActive)
    VALUES (quelle.Name, quelle.Description, GETDATE(), 1);',
     @Sql, @Ersteller, N'', GETDATE(), N'SQL;T-SQL;MERGE;Upsert', GETDATE()),

    (5,
     N'WinForms: Ordner auswählen lassen',
     N'Öffnet den Ordner-Auswahldialog, merkt sich den zuletzt gewählten Pfad und legt den Ordner bei Bedarf an.',
     N'using System.IO;
using System.Windows.Forms;

private string OrdnerWaehlen(string startPfad)
{
    using (var dialog = new FolderBrowserDialog())
    {
        dialog.Description = ""Bitte Zielordner auswählen"";
        dialog.ShowNewFolderButton = true;

        if (Directory.Exists(startPfad))
        {
            dialog.SelectedPath = startPfad;
        }

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return startPfad;
        }

        Directory.CreateDirectory(dialog.SelectedPath);
        return dialog.SelectedPath;
    }
}',
     @WinForms, @Ersteller, N'', GETDATE(), N'C#;WinForms;Dialog;Ordner', GETDATE()),

    (6,
     N'PowerShell: Alte Dateien aufräumen',
     N'Löscht in einem Ordner alle Dateien, die älter als eine angegebene Anzahl Tage sind. Mit -WhatIf gefahrlos testbar.',
     N'param(
    [Parameter(Mandatory = $true)]
    [string]$Ordner,

    [int]$AelterAlsTage = 30
)

$grenze = (Get-Date).AddDays(-$AelterAlsTage)

Get-ChildItem -Path $Ordner -File -Recurse |
    Where-Object { $_.LastWriteTime -lt $grenze } |
    ForEach-Object {
        Write-Host ""Lösche: $($_.FullName)""
        Remove-Item -Path $_.FullName -Force -WhatIf
    }',
     @PowerShell, @Ersteller, N'', GETDATE(), N'PowerShell;Dateien;Aufräumen', GETDATE()),

    (7,
     N'Willkommen bei AlvaVex',
     N'Kurze Einführung: So verwaltest du deine eigenen Snippets. Dieses Fragment kannst du jederzeit löschen.',
     N'So arbeitest du mit AlvaVex:

1. ""Neu""                 legt ein neues Fragment an.
2. ""Bearbeiten""          ändert das markierte Fragment.
3. ""Kategorien""          verwaltet deine Kategorien.
4. ""HTML aktualisieren""  erzeugt eine übersichtliche HTML-Datei aller Fragmente.
5. ""Im Browser öffnen""   zeigt diese HTML-Datei an.
6. ""Einstellungen""       legt Ausgabeordner und SQL-Server fest.

Tipp: Vergib Tags (mit Semikolon getrennt),
dann findest du deine Fragmente später deutlich schneller wieder.',
     @Allgemein, @Ersteller, N'', GETDATE(), N'Hilfe;Einstieg;Anleitung', GETDATE());
END";
        }

        /// <summary>
        /// Dialog, falls kein Server gefunden und auch nicht eingerichtet werden konnte.
        /// </summary>
        private static bool FrageBenutzerNachServer()
        {
            // Loops until a server works or the dialog is cancelled or left blank; after each
            // failure a warning appears and the dialog reopens with its default text, not the last
            // entry.
            while (true)
            {
                string server = ZeigeServerDialog();
                if (string.IsNullOrWhiteSpace(server))
                {
                    return false;
                }

                string connectionString;
                string rechteFehler;
                // The permissions reason is discarded, so a server lacking rights gets the same
                // 'not reachable' warning as one that is down.
                if (VersucheEinrichtung(server.Trim(), out connectionString, out rechteFehler))
                {
                    _connectionString = connectionString;
                    SpeichereConnectionString(connectionString);
                    return true;
                }

                PribeNex.Meldung.Zeige(
                    "Die SQL-Server-Instanz '" + server + "' konnte nicht erreicht werden.\n\n" +
                    "Bitte prüfe den Namen sowie die laufenden SQL-Server-Dienste.",
                    "Datenbankverbindung",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private static string ZeigeServerDialog()
        {
            // The dialog is built in code; all controls are disposed when the method returns,
            // after ShowDialog has closed the form.
            using (Form formular = new Form())
            using (Label hinweis = new Label())
            using (TextBox eingabe = new TextBox())
            using (Button ok = new Button())
            using (Button abbrechen = new Button())
            using (ToolTip tipps = new ToolTip { AutoPopDelay = 20000, InitialDelay = 500, ReshowDelay = 200 })
            {
                formular.Text = "AlvaVex, SQL-Server auswählen";
                PribeNex.Programmsymbol.Setzen(formular);
                formular.FormBorderStyle = FormBorderStyle.FixedDialog;
                formular.StartPosition = FormStartPosition.CenterScreen;
                formular.MinimizeBox = false;
                formular.MaximizeBox = false;
                formular.ClientSize = new Size(430, 140);

                hinweis.SetBounds(12, 12, 406, 45);
                hinweis.Text = "Es wurde keine erreichbare SQL-Server-Instanz gefunden." +
                    "\nBitte gib die Instanz an. Die Datenbank 'AlvaVex' wird bei Bedarf angelegt.";

                eingabe.SetBounds(12, 62, 406, 22);
                // Preset to this computer's SQLEXPRESS instance by machine name, e.g.
                // PC01\SQLEXPRESS, while the automatic scan adds it as '.\SQLEXPRESS'.
                eingabe.Text = Environment.MachineName + @"\SQLEXPRESS";

                ok.SetBounds(252, 98, 80, 26);
                ok.Text = "OK";
                // Setting DialogResult on a button closes the modal form with that result without
                // a click handler; AcceptButton and CancelButton below map Enter and Esc to these
                // buttons.
                ok.DialogResult = DialogResult.OK;

                abbrechen.SetBounds(338, 98, 80, 26);
                abbrechen.Text = "Abbrechen";
                abbrechen.DialogResult = DialogResult.Cancel;

                formular.Controls.AddRange(new Control[] { hinweis, eingabe, ok, abbrechen });
                formular.AcceptButton = ok;
                formular.CancelButton = abbrechen;

                tipps.SetToolTip(eingabe, "Name der SQL-Server-Instanz, etwa RECHNER\\SQLEXPRESS. Die Datenbank wird dort angelegt, falls sie fehlt.");
                tipps.SetToolTip(ok, "Mit dieser Instanz verbinden. Sie wird gemerkt und beim nächsten Start wieder verwendet.");
                tipps.SetToolTip(abbrechen, "Ohne Datenbank geht es nicht: AlvaVex wird beendet. Geht auch mit Esc.");
                PribeNex.Tooltipstil.FuerFenster(formular, tipps);
                PribeNex.LesehilfeFenster.Anmelden(formular);
                // Only OK returns the text, untrimmed, and the caller trims it; closing the window
                // any other way yields null, which the caller treats as cancel.
                return formular.ShowDialog() == DialogResult.OK ? eingabe.Text : null;
            }
        }

        // ------------------------------------------------------------------
        // Gemerkter Server (Registry HKCU)
        // ------------------------------------------------------------------

        private static string LeseGespeichertenConnectionString()
        {
            try
            {
                // OpenSubKey returns null while the key does not exist yet, which ?. turns into a
                // null result; a non-string value also gives null.
                using (RegistryKey schluessel = Registry.CurrentUser.OpenSubKey(RegistryPfad))
                {
                    return schluessel?.GetValue(RegistryWert) as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void SpeichereConnectionString(string connectionString)
        {
            try
            {
                // CreateSubKey opens the key or creates it if missing; the value is overwritten on
                // every stored success, so the registry holds the most recently set up server.
                using (RegistryKey schluessel = Registry.CurrentUser.CreateSubKey(RegistryPfad))
                {
                    schluessel?.SetValue(RegistryWert, connectionString, RegistryValueKind.String);
                }
            }
            catch (Exception)
            {
                // Merken ist Komfort - Anwendung läuft auch ohne
            }
        }

        private static string LeseServerAus(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }

            try
            {
                // Only the Data Source part is kept, e.g. 'Data Source=.\SQLEXPRESS;Initial
                // Catalog=AlvaVex;...' gives '.\SQLEXPRESS'; a malformed string makes the builder
                // throw and yields null.
                return new SqlConnectionStringBuilder(connectionString).DataSource;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
