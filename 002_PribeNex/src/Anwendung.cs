/*
 * Reports assembly name, version, location and directory, plus the class and method names of
 * frames on the current call stack. Most assembly helpers look at the assembly that called them,
 * Programmversion at the started program, and GetAssemblyDirectoryName at the assembly holding
 * this class. The stack helpers count frames relative to their caller and add one for each nested
 * call so index 0 keeps meaning the caller.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.IO;

namespace PribeNex
{

    public static class Anwendung
    {
        public static string GetAssemblyName()
        {
            // GetCallingAssembly reports the assembly whose code called this method, not the one
            // containing this class.
            return Assembly.GetCallingAssembly().GetName().Name;
        }
        public static string GetAssemblyVersion()
        {
            return Assembly.GetCallingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Aktuelle Version der gestarteten Anwendung (Assembly der Startdatei),
        /// z.B. "1.4.0". Anders als <see cref="GetAssemblyVersion"/> wird hier die
        /// Versionsnummer der *eigenen* (gestarteten) Assembly genommen und nicht
        /// der Aufrufer der Methode – praktisch, um die gerade laufende App-Version
        /// in Benutzeroberflaechen (About-Box, Titelzeile ...) anzuzeigen.
        ///
        /// Liefert einen leeren String, falls die Version nicht ermittelt werden
        /// kann (z.B. wenn keine Start-Assembly vorhanden ist).
        /// </summary>
        public static string Programmversion
        {
            get
            {
                try
                {
                    // GetEntryAssembly can be null, for example under an unmanaged host; the catch
                    // turns any other failure into an empty string too.
                    Version version = Assembly.GetEntryAssembly()?.GetName()?.Version;
                    return version == null ? string.Empty : version.ToString();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        public static string GetAssemblyLocation()
        {
            return Assembly.GetCallingAssembly().Location;
        }
        public static string GetAssemblyDirectoryName()
        {
            // Location may be empty, for example for an assembly loaded from a byte array, hence
            // the two checks before the directory is returned.
            string fileLocation = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrWhiteSpace(fileLocation))
            {
                throw new InvalidOperationException("Assembly-Location konnte nicht bestimmt werden.");
            }

            string directory = Path.GetDirectoryName(fileLocation);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("Assembly-Verzeichnis konnte nicht bestimmt werden.");
            }

            return directory;
        }

        public static string GetAssemblyFileName()
        {
            return Path.GetFileName(Assembly.GetCallingAssembly().Location);
        }
        public static string GetAssemblyFileNameWithoutExtension()
        {
            return Path.GetFileNameWithoutExtension(Assembly.GetCallingAssembly().Location);
        }
        public static string GetClassNamespace(int index)
        {
            // Frame 0 is this method, so index + 1 skips it: index 0 names the caller's namespace.
            return new StackTrace().GetFrame(index + 1).GetMethod().DeclaringType.Namespace;
        }
        public static string GetClassName()
        {
            return new StackTrace().GetFrame(1).GetMethod().DeclaringType.Name;
        }
        public static string GetClassName(int index)
        {
            return new StackTrace().GetFrame(index + 1).GetMethod().DeclaringType.Name;
        }
        internal static string GetMethodName(int index)
        {
            return new StackTrace().GetFrame(index + 1).GetMethod().Name;
        }
        public static string GetNamespaceAndClassName(int index)
        {
            // The inner call adds one more frame, so index + 1 is passed on to keep index 0
            // pointing at this method's caller.
            return GetClassNamespace(index + 1) + "." + GetClassName(index + 1);
        }

        public static string GetClassAndMethodName()
        {
            // Trace: GetClassName(1) reads frame 2; there frame 0 is GetClassName, frame 1 this
            // method and frame 2 its caller.
            return GetClassName(1) + "." + GetMethodName(1);
        }
        public static string GetClassAndMethodName(int index)
        {
            return GetClassName(index + 1) + "." + GetMethodName(index + 1);
        }
    }
}
