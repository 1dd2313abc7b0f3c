using System;
using System.IO;
using System.Text;
using System.Threading;

namespace PribeNex
{
    /// <summary>
    /// Liest und schreibt die Einstellungsdatei. Die Schreibfolge lässt bei
    /// Abbruch oder Speicherfehler entweder die vollständige alte Fassung oder
    /// die vollständig geschriebene neue Fassung zurück.
    /// </summary>
    public static class Einstellungsdatei
    {
        /// <summary>Anzahl der Schreibversuche.</summary>
        public const int Versuche = 3;

        /// <summary>
        /// Liest die Einstellungsdatei. Gibt null zurück, wenn sie fehlt.
        /// </summary>
        public static string Lies(string pfad)
        {
            if (!File.Exists(pfad))
            {
                return null;
            }
            return File.ReadAllText(pfad, Encoding.UTF8);
        }

        /// <summary>
        /// Prüft, ob der Inhalt wie eine abgeschlossene JSON-Datei aussieht
        /// (beginnt mit <c>{</c>, endet mit <c>}</c>). Eine unvollständig geschriebene
        /// Datei endet sonst mitten im Inhalt.
        /// </summary>
        public static bool IstUnvollstaendig(string json)
        {
            string inhalt = (json ?? string.Empty).Trim();
            // Whitespace around the content is ignored; null or empty content counts as
            // incomplete.
            return !inhalt.StartsWith("{") || !inhalt.EndsWith("}");
        }

        /// <summary>
        /// Schiebt eine nicht lesbare Datei beiseite, statt sie zu entfernen.
        /// Liefert den neuen Pfad oder <c>null</c>, wenn das Verschieben scheitert.
        /// </summary>
        public static string Beiseitelegen(string pfad)
        {
            try
            {
                // The timestamp to the second keeps earlier set-aside copies; two in the same
                // second make the move fail and return null.
                string ziel = pfad + ".defekt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Move(pfad, ziel);
                return ziel;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Schreibt die Einstellungsdatei über eine Ersatzdatei und <c>File.Replace</c>.
        /// So erscheint weder eine leere noch eine halb geschriebene Datei am Zielpfad.
        /// </summary>
        public static void Schreibe(string pfad, string inhalt, Encoding kodierung)
        {
            string ordner = Path.GetDirectoryName(pfad);
            if (!string.IsNullOrEmpty(ordner))
            {
                Directory.CreateDirectory(ordner);
            }

            // A fixed replacement name means a leftover ".neu" from an earlier run is simply
            // overwritten by FileMode.Create.
            string ersatz = pfad + ".neu";
            Exception letzter = null;
            for (int versuch = 1; versuch <= Versuche; versuch++)
            {
                try
                {
                    using (FileStream strom = new FileStream(ersatz, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (StreamWriter schreiber = new StreamWriter(strom, kodierung))
                    {
                        schreiber.Write(inhalt);
                        schreiber.Flush();
                        // Flushing to disk before the swap ensures the replacement's content is
                        // stored before it takes the target's place.
                        strom.Flush(true);
                    }
                    if (File.Exists(pfad))
                    {
                        // File.Replace needs an existing target, so a first write falls back to a
                        // plain move.
                        File.Replace(ersatz, pfad, null);
                    }
                    else
                    {
                        File.Move(ersatz, pfad);
                    }
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    letzter = ex;
                    if (versuch < Versuche)
                    {
                        // The short pause gives another process holding the file time to release
                        // it; no pause follows the last attempt.
                        Thread.Sleep(120);
                    }
                }
            }

            try
            {
                if (File.Exists(ersatz))
                {
                    // Cleanup errors are swallowed so the last write error is the one rethrown.
                    File.Delete(ersatz);
                }
            }
            catch (Exception) { }
            // Only IO and access errors are retried; any other exception leaves the loop at once
            // and bypasses this cleanup.
            throw letzter;
        }

        /// <summary>UTF-8 ohne Byte-Reihenfolge-Marke.</summary>
        public static Encoding Utf8OhneMarke => new UTF8Encoding(false);

        /// <summary>UTF-8 mit Byte-Reihenfolge-Marke.</summary>
        public static Encoding Utf8MitMarke => new UTF8Encoding(true);
    }
}
