using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DalraVio;

/// <summary>
/// Meldet unbehandelte Fehler beim Start und im Betrieb und schreibt sie ins Fehlerprotokoll.
/// Nutzt bewusst nur MessageBox und feste Texte, damit es auch dann noch meldet, wenn PribeNex
/// oder Loc selbst versagen.
/// </summary>
internal static class Startfehler
{
    /// <summary>Programmname für Meldungen und den Ordner des Fehlerprotokolls.</summary>
    private const string Programmname = "DalraVio";
    private static int _meldungOffen;

    /// <summary>Voller Pfad des Fehlerprotokolls.</summary>
    internal static string Protokollpfad => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Programmname, "fehler.log");

    /// <summary>Fängt unbehandelte Ausnahmen in Fenstern und in der ganzen Anwendung ab.</summary>
    internal static void Einrichten()
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => Melde(e.Exception, Art.ImFenster);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Melde(e.ExceptionObject as Exception, Art.Endet);
    }

    internal static void Melde(Exception? ausnahme, Art art)
    {
        // Das Protokoll entsteht vor der Sperre, so wird jeder Fehler festgehalten.
        string? pfad = Protokolliere(ausnahme, art);

        /* Solange eine Meldung offen ist, wird keine zweite gezeigt. */
        if (Interlocked.Exchange(ref _meldungOffen, 1) == 1) return;

        try
        {
            string kopf, zusatz;
            switch (art)
            {
                case Art.Start:
                    kopf = Programmname + " konnte nicht starten.";
                    zusatz = "Deine Tresore im Netzwerk und im lokalen Ordner bleiben unverändert.";
                    break;
                case Art.ImFenster:
                    kopf = "Da ist etwas schiefgegangen.";
                    zusatz = Programmname + " läuft weiter. Prüf, ob dein Tresor ausgecheckt oder "
                        + "zurückgegeben ist, wie du es wolltest, und starte neu, wenn etwas nicht stimmt.";
                    break;
                default:
                    kopf = "Da ist etwas schiefgegangen.";
                    zusatz = Programmname + " muss beenden. Deine Tresore im Netzwerk und im lokalen Ordner bleiben erhalten.";
                    break;
            }

            MessageBox.Show(kopf
                + "\n\nUrsache: " + (ausnahme == null ? "ohne Angabe" : ausnahme.Message)
                + "\n\n" + zusatz
                + "\n\n" + (pfad == null
                    ? "Ein Fehlerprotokoll ließ sich nicht schreiben."
                    : "Einzelheiten stehen in " + pfad + ".")
                + "\n\nHilft ein Neustart nicht, installier " + Programmname + " neu.",
                Programmname, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception)
        {
            /* Kein Fenster möglich, das Protokoll ist schon geschrieben. */
        }
        finally
        {
            Interlocked.Exchange(ref _meldungOffen, 0);
        }
    }

    /// <summary>
    /// Schreibt nur den Eintrag ins Fehlerprotokoll. Gibt dessen Pfad zurück, null wenn es sich
    /// nicht schreiben ließ.
    /// </summary>
    internal static string? Protokolliere(Exception? ausnahme, Art art)
    {
        try
        {
            string pfad = Protokollpfad;
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);

            FileInfo fi = new FileInfo(pfad);
            // Über 1 MiB wird das Protokoll zu fehler.alt.log, so bleiben höchstens zwei.
            if (fi.Exists && fi.Length > 1048576)
            {
                string alt = Path.Combine(fi.DirectoryName!, "fehler.alt.log");
                File.Delete(alt);
                File.Move(pfad, alt);
            }

            StringBuilder k = new StringBuilder();
            k.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");
            k.AppendLine("Programm:  " + Programmname + " " + Version());
            k.AppendLine("Anlass:    " + (art == Art.ImFenster
                ? "Unerwarteter Fehler im Fenster, Programm läuft weiter"
                : art == Art.Start ? "Fehler beim Start, Programm endet" : "Unerwarteter Fehler, Programm endet"));
            k.AppendLine("EXE:       " + Assembly.GetExecutingAssembly().Location);
            k.AppendLine("Windows:   " + Windowsfassung() + ", .NET " + Environment.Version);
            k.AppendLine("PribeNex:  " + BeschreibeDatei(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PribeNex.dll")));
            if (ausnahme == null)
            {
                k.AppendLine("Ausnahme:  ohne Angabe");
            }
            else
            {
                int n = 0;
                // Die Kette der InnerExceptions: außen Fehler, darunter Ursache 1, 2 ...
                for (Exception? e = ausnahme; e != null; e = e.InnerException, n++)
                {
                    k.AppendLine((n == 0 ? "Fehler:    " : "Ursache " + n + ": ") + e.GetType().FullName + ": " + e.Message);
                    if (e is FileLoadException fle && !string.IsNullOrEmpty(fle.FusionLog))
                        k.AppendLine(fle.FusionLog);
                    if (e is ReflectionTypeLoadException rle && rle.LoaderExceptions != null)
                        foreach (Exception l in rle.LoaderExceptions)
                            if (l != null) k.AppendLine("  Laden: " + l.GetType().FullName + ": " + l.Message);
                }
                k.AppendLine("Verlauf:");
                k.AppendLine(ausnahme.ToString());
            }
            k.AppendLine();
            File.AppendAllText(pfad, k.ToString(), Encoding.UTF8);
            return pfad;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Version()
    {
        try
        {
            Assembly a = Assembly.GetExecutingAssembly();
            var v = (AssemblyInformationalVersionAttribute?)Attribute.GetCustomAttribute(a, typeof(AssemblyInformationalVersionAttribute));
            return v != null ? v.InformationalVersion : a.GetName().Version?.ToString() ?? "unbekannt";
        }
        catch (Exception)
        {
            return "unbekannt";
        }
    }

    /// <summary>Windows-Fassung mit Releasename. Environment.OSVersion.Version lügt ab 8.1.</summary>
    private static string Windowsfassung()
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (k != null)
                return k.GetValue("ProductName") + " " + k.GetValue("DisplayVersion") + ", Build " + k.GetValue("CurrentBuild");
        }
        catch (Exception) { }
        return Environment.OSVersion.VersionString;
    }

    /// <summary>Fassung, Größe und Zeit der Datei neben der EXE.</summary>
    private static string BeschreibeDatei(string pfad)
    {
        try
        {
            if (!File.Exists(pfad)) return "fehlt neben der EXE";
            FileInfo fi = new FileInfo(pfad);
            return "Version " + FileVersionInfo.GetVersionInfo(pfad).FileVersion + ", " + fi.Length
                + " Bytes, geändert " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch (Exception)
        {
            return "nicht lesbar";
        }
    }

    /// <summary>Was gerade passiert ist, bestimmt den Ton und den Ausgang.</summary>
    internal enum Art
    {
        /// <summary>Die Anwendung war noch nicht aufgebaut.</summary>
        Start,
        /// <summary>Ein Fenster ist abgestürzt, die übrigen laufen weiter.</summary>
        ImFenster,
        /// <summary>Der Fehler trifft außerhalb eines Fensters, die Anwendung endet.</summary>
        Endet
    }
}
