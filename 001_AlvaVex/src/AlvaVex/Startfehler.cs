/*
 * Reports unhandled exceptions and appends a diagnostic entry for each one to a log under the
 * local application-data folder. Program.Main calls Einrichten first, which routes UI-thread
 * exceptions and domain-wide ones into Melde, and Main also passes startup failures to Melde
 * directly. Melde always writes the log entry through Schreibe and only then tries to show a
 * message box. A shared flag makes sure only one box is open at a time. Every helper catches its
 * own exceptions and returns a placeholder text, so the reporting itself does not throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlvaVex
{
    /// <summary>
    /// Meldet unbehandelte Fehler beim Start und im Betrieb und schreibt sie
    /// ins Fehlerprotokoll.
    /// </summary>
    internal static class Startfehler
    {
        /// <summary>
        /// Programmname für Meldungen und den Ordner des Fehlerprotokolls.
        /// </summary>
        private const string Programmname = "AlvaVex";
        /// <summary>
        /// 0 means no message box is open and 1 means one is; it is only changed through
        /// Interlocked so that concurrent reports see a consistent value.
        /// </summary>
        private static int _meldungOffen;

        /// <summary>
        /// Voller Pfad des Fehlerprotokolls.
        /// </summary>
        internal static string Protokollpfad
        {
            // The path is rebuilt on each access, for example <LocalAppData>\AlvaVex\fehler.log.
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Programmname, "fehler.log");
            }
        }

        /// <summary>
        /// Fängt unbehandelte Ausnahmen in Fenstern und in der ganzen Anwendung ab.
        /// </summary>
        internal static void Einrichten()
        {
            // With CatchException, exceptions on the UI thread go to ThreadException and the
            // application keeps running, instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
                Melde(e.Exception, Art.ImFenster);
            // ExceptionObject need not be an Exception, in which case null is passed and the
            // message shows "ohne Angabe".
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                Melde(e.ExceptionObject as Exception, Art.Endet);
        }

        internal static void Melde(Exception ausnahme, Art art)
        {
            // The log is written before the guard, so every error is recorded even when its
            // message box is suppressed.
            string pfad = Schreibe(ausnahme, art);

            /* Solange eine Meldung offen ist, wird keine zweite gezeigt. */
            if (Interlocked.Exchange(ref _meldungOffen, 1) == 1) return;

            try
            {
                string kopf, zusatz;
                // The default branch covers Art.Endet.
                switch (art)
                {
                    case Art.Start:
                        kopf = Programmname + " konnte nicht starten.";
                        zusatz = "Deine Codefragmente in der Datenbank bleiben unverändert.";
                        break;
                    case Art.ImFenster:
                        kopf = "Da ist etwas schiefgegangen.";
                        zusatz = Programmname + " läuft weiter. Prüf, ob dein letztes "
                            + "Fragment gespeichert ist, und starte neu, wenn etwas nicht stimmt.";
                        break;
                    default:
                        kopf = "Da ist etwas schiefgegangen.";
                        zusatz = Programmname + " muss beenden. Deine gespeicherten Codefragmente bleiben erhalten.";
                        break;
                }

                // A null path from Schreibe turns into a note that no log could be written, in
                // place of the file location.
                MessageBox.Show(kopf
                    + "\n\nUrsache: " + (ausnahme == null ? "ohne Angabe" : ausnahme.Message)
                    + "\n\n" + zusatz
                    + "\n\n" + (pfad == null
                        ? "Ein Fehlerprotokoll ließ sich nicht schreiben."
                        : "Einzelheiten stehen in " + pfad + ".")
                    + "\n\nHilft ein Neustart nicht, installier AlvaVex neu. Die aktuelle Fassung "
                    + "gibt es auf programme.example.",
                    Programmname, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception)
            {
                /* Kein Fenster möglich, das Protokoll ist schon geschrieben. */
            }
            finally
            {
                // Resetting the flag lets a later error show its own box again.
                Interlocked.Exchange(ref _meldungOffen, 0);
            }
        }

        private static string Schreibe(Exception ausnahme, Art art)
        {
            try
            {
                string pfad = Protokollpfad;
                // Creates the AlvaVex folder on first use; the call does nothing when the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(pfad));

                FileInfo fi = new FileInfo(pfad);
                // Rotation happens past 1048576 bytes (1 MiB). The previous backup is deleted and
                // the current log becomes fehler.alt.log, so at most two files remain.
                if (fi.Exists && fi.Length > 1048576)
                {
                    string alt = Path.Combine(fi.DirectoryName, "fehler.alt.log");
                    File.Delete(alt);
                    File.Move(pfad, alt);
                }

                StringBuilder eintrag = new StringBuilder();
                eintrag.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");
                eintrag.AppendLine("Programm:  AlvaVex " + Version());
                eintrag.AppendLine("Anlass:    " + (art == Art.ImFenster
                    ? "Unerwarteter Fehler im Fenster, Programm läuft weiter"
                    : art == Art.Start ? "Fehler beim Start, Programm endet" : "Unerwarteter Fehler, Programm endet"));
                // Also logs the program's path and the version, size and time of the PribeNex.dll
                // next to it, to help trace load errors.
                eintrag.AppendLine("EXE:       " + Assembly.GetExecutingAssembly().Location);
                eintrag.AppendLine("Windows:   " + Windowsfassung() + ", .NET " + Environment.Version?.ToString());
                eintrag.AppendLine("PribeNex:   " + BeschreibeDatei(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PribeNex.dll")));
                if (ausnahme == null)
                {
                    eintrag.AppendLine("Ausnahme:  ohne Angabe");
                }
                else
                {
                    // Walks the InnerException chain. A TargetInvocationException wrapping an
                    // IOException, for example, gives a "Fehler:" line followed by "Ursache 1:".
                    int n = 0;
                    Exception e = ausnahme;
                    while (e != null)
                    {
                        eintrag.AppendLine((n == 0 ? "Fehler:    " : "Ursache " + n + ": ")
                            + e.GetType().FullName + ": " + e.Message);
                        FileLoadException fle = e as FileLoadException;
                        // The fusion log of the assembly loader is added when it is present.
                        if (fle != null && !string.IsNullOrEmpty(fle.FusionLog))
                            eintrag.AppendLine(fle.FusionLog);
                        ReflectionTypeLoadException rle = e as ReflectionTypeLoadException;
                        if (rle != null && rle.LoaderExceptions != null)
                            foreach (Exception ladefehler in rle.LoaderExceptions)
                                if (ladefehler != null) eintrag.AppendLine("  Laden: " + ladefehler.GetType().FullName
                                    + ": " + ladefehler.Message);
                        e = e.InnerException;
                        n++;
                    }
                    eintrag.AppendLine("Verlauf:");
                    // The full ToString adds the stack traces of the whole chain beneath the
                    // summary lines.
                    eintrag.AppendLine(ausnahme.ToString());
                }
                eintrag.AppendLine();
                File.AppendAllText(pfad, eintrag.ToString(), Encoding.UTF8);
                return pfad;
            }
            catch (Exception)
            {
                // Any failure while writing returns null, and Melde reports that no log exists.
                return null;
            }
        }


        private static string Version()
        {
            try
            {
                Assembly programm = Assembly.GetExecutingAssembly();
                AssemblyInformationalVersionAttribute fassung = (AssemblyInformationalVersionAttribute)
                    Attribute.GetCustomAttribute(programm, typeof(AssemblyInformationalVersionAttribute));
                // The informational version is preferred, with the assembly version used when that
                // attribute is missing.
                return fassung != null ? fassung.InformationalVersion : programm.GetName().Version.ToString();
            }
            catch (Exception)
            {
                return "unbekannt";
            }
        }

        /// <summary>
        /// Windows-Fassung mit Releasename. Environment.OSVersion.Version lügt ab 8.1.
        /// </summary>
        private static string Windowsfassung()
        {
            try
            {
                using (RegistryKey schluessel = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // Each registry value may be missing; the null-conditional ToString then
                    // yields null, which concatenates as an empty piece.
                    if (schluessel != null)
                        return schluessel.GetValue("ProductName")?.ToString()
                            + " " + schluessel.GetValue("DisplayVersion")?.ToString()
                            + ", Build " + schluessel.GetValue("CurrentBuild")?.ToString();
                }
            }
            catch (Exception) { }
            // Used when the key cannot be opened or reading it throws.
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Gibt die Fassung einer Datei zurück, mit Größe und Zeit.
        /// </summary>
        private static string BeschreibeDatei(string pfad)
        {
            try
            {
                // A missing file is reported as text instead of an exception.
                if (!File.Exists(pfad)) return "fehlt neben der EXE";
                FileInfo fi = new FileInfo(pfad);
                return "Version " + FileVersionInfo.GetVersionInfo(pfad).FileVersion
                    + ", " + fi.Length + " Bytes, geändert "
                    + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception)
            {
                return "nicht lesbar";
            }
        }

        /// <summary>
        /// Was gerade passiert ist, bestimmt den Ton und den Ausgang.
        /// </summary>
        internal enum Art
        {
            /// <summary>
            /// Die Anwendung war noch nicht aufgebaut.
            /// </summary>
            Start,

            /// <summary>
            /// Ein Fenster ist abgestürzt, die übrigen Fenster laufen weiter.
            /// </summary>
            ImFenster,

            /// <summary>
            /// Der Fehler trifft außerhalb eines Fensters, die Anwendung endet.
            /// </summary>
            Endet
        }
    }
}
