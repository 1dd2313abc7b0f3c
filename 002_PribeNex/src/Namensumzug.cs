/*
 * Moves a program's data from an old name to a new one by copying folders, files and registry
 * trees under HKEY_CURRENT_USER, and renames its Run autostart value. Each public method first
 * checks that the source exists and the target does not, then does the work. It reports the
 * outcome through the optional protokoll callback. Any exception is caught, logged when a callback
 * is given, and returned as false. Sources stay in place except the old autostart value, which is
 * deleted after the new one is written. KopiereOrdner and KopiereSchluessel recurse through whole
 * subtrees.
 */
using System;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;

namespace PribeNex
{
    public static class Namensumzug
    {
        /// <summary>
        /// Returns false without logging when either path is empty, the source folder is missing or
        /// the target folder already exists. If copying fails partway, the files already copied
        /// stay behind, so a retry with the same target returns false because that folder now
        /// exists.
        /// </summary>
        public static bool Ordner(string alterPfad, string neuerPfad, Action<string> protokoll = null)
        {
            try
            {
                if (string.IsNullOrEmpty(alterPfad) || string.IsNullOrEmpty(neuerPfad) ||
                    !Directory.Exists(alterPfad) || Directory.Exists(neuerPfad))
                {
                    return false;
                }
                KopiereOrdner(alterPfad, neuerPfad);
                if (protokoll != null)
                {
                    protokoll("Namensumzug: Ordner " + alterPfad + " nach " + neuerPfad + " kopiert.");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (protokoll != null)
                {
                    protokoll("Namensumzug: Ordner " + alterPfad + " nicht kopiert: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// File.Copy is called without overwrite, but the File.Exists check already returns false
        /// for an existing target.
        /// </summary>
        public static bool Datei(string alterPfad, string neuerPfad, Action<string> protokoll = null)
        {
            try
            {
                if (string.IsNullOrEmpty(alterPfad) || string.IsNullOrEmpty(neuerPfad) ||
                    !File.Exists(alterPfad) || File.Exists(neuerPfad))
                {
                    return false;
                }
                File.Copy(alterPfad, neuerPfad);
                if (protokoll != null)
                {
                    protokoll("Namensumzug: Datei " + alterPfad + " nach " + neuerPfad + " kopiert.");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (protokoll != null)
                {
                    protokoll("Namensumzug: Datei " + alterPfad + " nicht kopiert: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Both names are subkey paths relative to HKEY_CURRENT_USER. Opening the target read-only
        /// only tests whether it exists: an existing target returns false so nothing gets merged
        /// into it.
        /// </summary>
        public static bool Registry(string alterSchluessel, string neuerSchluessel, Action<string> protokoll = null)
        {
            try
            {
                using (RegistryKey alt = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(alterSchluessel))
                using (RegistryKey neu = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(neuerSchluessel))
                {
                    if (alt == null || neu != null)
                    {
                        return false;
                    }
                    // CreateSubKey returns a writable key, which KopiereSchluessel needs to write
                    // values and create subkeys.
                    using (RegistryKey ziel = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(neuerSchluessel))
                    {
                        KopiereSchluessel(alt, ziel);
                    }
                }
                if (protokoll != null)
                {
                    protokoll("Namensumzug: Registry " + alterSchluessel + " nach " + neuerSchluessel + " kopiert.");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (protokoll != null)
                {
                    protokoll("Namensumzug: Registry " + alterSchluessel + " nicht kopiert: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Needs the old value to exist under the current user's Run key, which is opened writable.
        /// The new value is written before the old one is deleted, so a failure between the two
        /// steps leaves an entry under at least one name.
        /// </summary>
        public static bool Autostart(string alterName, string neuerName, string exePfad, Action<string> protokoll = null)
        {
            try
            {
                using (RegistryKey lauf = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (lauf == null || lauf.GetValue(alterName) == null)
                    {
                        return false;
                    }
                    // The path is wrapped in quotes so a path containing spaces stays one command.
                    lauf.SetValue(neuerName, "\"" + exePfad + "\"");
                    // With false, DeleteValue does not throw if the value is already gone.
                    lauf.DeleteValue(alterName, false);
                }
                if (protokoll != null)
                {
                    protokoll("Namensumzug: Autostart " + alterName + " auf " + neuerName + " umgestellt.");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (protokoll != null)
                {
                    protokoll("Namensumzug: Autostart " + alterName + " nicht umgestellt: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// CreateDirectory also succeeds on an existing folder. File.Copy without overwrite throws
        /// on a name clash, and Ordner turns that into false. Recursion depth equals the folder
        /// nesting depth.
        /// </summary>
        private static void KopiereOrdner(string quelle, string ziel)
        {
            Directory.CreateDirectory(ziel);
            foreach (string datei in Directory.GetFiles(quelle))
            {
                File.Copy(datei, Path.Combine(ziel, Path.GetFileName(datei)));
            }
            foreach (string ordner in Directory.GetDirectories(quelle))
            {
                KopiereOrdner(ordner, Path.Combine(ziel, Path.GetFileName(ordner)));
            }
        }

        /// <summary>
        /// DoNotExpandEnvironmentNames keeps expandable strings as their stored text, for example
        /// with %VAR% unresolved, and GetValueKind keeps each value's type. Together the copied
        /// value matches the source instead of becoming a plain expanded string.
        /// </summary>
        private static void KopiereSchluessel(RegistryKey quelle, RegistryKey ziel)
        {
            foreach (string name in quelle.GetValueNames())
            {
                ziel.SetValue(name,
                    quelle.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                    quelle.GetValueKind(name));
            }
            // Each subkey pair is disposed after its subtree is copied, so open handles stay
            // bounded by the nesting depth.
            foreach (string unter in quelle.GetSubKeyNames())
            {
                using (RegistryKey uAlt = quelle.OpenSubKey(unter))
                using (RegistryKey uNeu = ziel.CreateSubKey(unter))
                {
                    KopiereSchluessel(uAlt, uNeu);
                }
            }
        }
    }
}
