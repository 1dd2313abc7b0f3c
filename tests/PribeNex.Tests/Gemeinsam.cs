using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Fenster, Lesehilfe und Farbschema sind prozessweit: die Tests laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PribeNex.Tests
{
    /// <summary>Bedient modale Fenster, sobald deren Schleife leerläuft.</summary>
    internal static class Dialog
    {
        /// <summary>Führt <paramref name="tun"/> einmal am ersten sichtbaren passenden Fenster aus.</summary>
        public static void Bediene(Func<Form, bool> welches, Action<Form> tun)
        {
            EventHandler h = null;
            h = (s, e) =>
            {
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && welches(x));
                if (f == null) return;
                Application.Idle -= h;
                // Kein Wurf aus der Nachrichtenschleife: das Fenster schließt, die Prüfung danach schlägt fehl.
                try { tun(f); } catch (Exception ex) { Console.WriteLine("DIALOGFEHLER " + ex); f.Close(); }
            };
            Application.Idle += h;
        }

        public static IEnumerable<Control> Alle(Control wurzel) =>
            wurzel.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k)));
    }

    /// <summary>Ein leerer Ordner, der nach dem Test verschwindet.</summary>
    internal sealed class Ordner : IDisposable
    {
        public readonly string Pfad = Path.Combine(Path.GetTempPath(), "pribenex-" + Guid.NewGuid().ToString("N"));
        public Ordner() { Directory.CreateDirectory(Pfad); }
        public string this[string name] => Path.Combine(Pfad, name);
        public void Dispose() { try { Directory.Delete(Pfad, true); } catch (IOException) { } }
    }
}
