using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AlvaVex;
using Microsoft.Win32;
using PribeNex;
using Xunit;

// Fenster, Registrierung und Datenbank sind prozessweit: die Tests laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvaVex.Tests
{
    /// <summary>
    /// Bedient modale Fenster, sobald deren Schleife leerläuft: erwartete nach der Reihe der
    /// Anmeldung, unerwartete werden geschlossen. Der Text jedes bedienten Fensters landet in
    /// <see cref="Gezeigt"/>.
    /// </summary>
    internal static class Dialog
    {
        public static readonly List<string> Gezeigt = new List<string>();
        public static readonly List<Tuple<Func<Form, bool>, Action<Form>>> Erwartet = new List<Tuple<Func<Form, bool>, Action<Form>>>();
        private static readonly HashSet<Form> Bedient = new HashSet<Form>();

        static Dialog()
        {
            Application.Idle += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Visible && x.Modal).ToList())
                {
                    if (!Bedient.Add(f)) continue;
                    Gezeigt.Add(f.Text + ": " + string.Join(" ", Alle(f).Select(Inhalt)));
                    var passend = Erwartet.FirstOrDefault(x => x.Item1(f));
                    Erwartet.Remove(passend);
                    // Kein Wurf aus der Nachrichtenschleife: das Fenster schließt, die Prüfung danach schlägt fehl.
                    try { if (passend != null) passend.Item2(f); else f.Close(); }
                    catch (Exception) { f.Close(); }
                }
            };
        }

        public static void Bediene<T>(Action<T> tun) where T : Form => Erwartet.Add(Tuple.Create<Func<Form, bool>, Action<Form>>(f => f is T, f => tun((T)f)));

        /// <summary>Beantwortet die nächste Meldung.</summary>
        public static void Antworte(DialogResult antwort) => Bediene<Meldung>(f => f.DialogResult = antwort);

        /// <summary>Text eines Steuerelements; die Textfläche der Meldung zeichnet ihre Absätze selbst.</summary>
        private static string Inhalt(Control k)
        {
            var absaetze = k.GetType().GetField("absaetze", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(k) as System.Collections.IEnumerable;
            return absaetze == null ? k.Text : string.Join(" ", absaetze.Cast<object>()
                .SelectMany(a => a.GetType().GetFields().Select(x => x.GetValue(a) as string)));
        }

        public static IEnumerable<Control> Alle(Control wurzel) =>
            wurzel.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k)));

        public static T Finde<T>(Control wurzel, string name = null) where T : Control =>
            Alle(wurzel).OfType<T>().First(k => name == null || k.Name == name || k.Text == name);

        public static T Feld<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        /// <summary>Das Menü des Zahnrads, gefüllt wie nach einem Klick.</summary>
        public static ContextMenuStrip Zahnradmenue(Form f)
        {
            Button zahnrad = Feld<Button>(f, "_zahnrad");
            zahnrad.PerformClick();
            var schluessel = (typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic)
                ?? typeof(Control).GetField("EventClick", BindingFlags.Static | BindingFlags.NonPublic)).GetValue(null);
            var ereignisse = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component)
                .GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(zahnrad);
            return ereignisse[schluessel].GetInvocationList().Select(d => d.Target).Where(t => t != null)
                .SelectMany(t => t.GetType().GetFields().Select(x => x.GetValue(t))).OfType<ContextMenuStrip>().First();
        }

        public static ToolStripMenuItem Punkt(ToolStripItemCollection punkte, string text) =>
            punkte.OfType<ToolStripMenuItem>().First(p => p.Text == text);

        /// <summary>Löst ein geschütztes On...-Ereignis eines Steuerelements aus, etwa OnKeyDown.</summary>
        public static void Ereignis(Control k, string name, EventArgs e) =>
            k.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)
                .Invoke(k, new object[] { e });
    }

    /// <summary>
    /// Eine frische Umgebung je Test: eigener Ordner für die Datenbanken des SQL-Server-Stand-ins
    /// und die HTML-Ausgabe, leerer Registrierungsschlüssel, dann der Start wie hinter der
    /// Lizenzprüfung (DatabaseInitializer.Initialisieren).
    /// </summary>
    internal sealed class Umgebung : IDisposable
    {
        public readonly string Pfad = Path.Combine(Path.GetTempPath(), "alvavex-" + Guid.NewGuid().ToString("N"));

        public Umgebung(bool mitDatenbank = true)
        {
            Directory.CreateDirectory(Pfad);
            Registry.CurrentUser.DeleteSubKeyTree(AppSettings.RegistryPfad, false);
            if (File.Exists(Hilfedatei)) File.Delete(Hilfedatei);
            Dialog.Gezeigt.Clear();
            Dialog.Erwartet.Clear();
            Environment.SetEnvironmentVariable("SQLSERVER_ERSATZ_ORDNER", this["sql"]);
            Environment.SetEnvironmentVariable("SQLSERVER_ERSATZ_INSTANZEN", null);
            AppSettings.AusgabeOrdner = this["html"];
            if (mitDatenbank)
                Assert.True(DatabaseInitializer.Initialisieren());
        }

        public string this[string name] => Path.Combine(Pfad, name);

        public List<Dictionary<string, object>> Abfrage(string sql) =>
            new SqlDatenbank(DatabaseInitializer.ConnectionString).ExecuteQuery(sql).ToList();

        /// <summary>Wohin die Hilfe zum Öffnen im Browser kopiert wird.</summary>
        public static readonly string Hilfedatei = Path.Combine(Path.GetTempPath(), "AlvaVex", "hilfe.html");

        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(AppSettings.RegistryPfad, false);
            try { Directory.Delete(Pfad, true); } catch (IOException) { }
        }
    }
}
