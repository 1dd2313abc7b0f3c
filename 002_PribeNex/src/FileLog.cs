using System;
using System.IO;
using System.Text;

namespace PribeNex
{
    /// <summary>
    /// Schreibt Protokolleinträge zeilenweise mit Zeitstempel und Art in eine Textdatei.
    /// </summary>
    public class FileLog
    {
        /// <summary>Die Art eines Eintrags.</summary>
        public enum EntryType
        {
            Error,
            Information,
            Debug
        }

        private static readonly object Sperre = new object();

        private readonly string pfad;

        /// <param name="pfad">Die Protokolldatei; sie und ihr Ordner werden beim ersten Eintrag angelegt.</param>
        public FileLog(string pfad)
        {
            this.pfad = pfad;
        }

        /// <summary>Hängt eine Zeile „Zeitpunkt [Art] Text“ an die Datei an.</summary>
        public void WriteEntry(string text, EntryType art)
        {
            string zeile = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + art + "] " + text + Environment.NewLine;
            lock (Sperre)
            {
                string ordner = Path.GetDirectoryName(Path.GetFullPath(pfad));
                Directory.CreateDirectory(ordner);
                File.AppendAllText(pfad, zeile, Encoding.UTF8);
            }
        }
    }
}
