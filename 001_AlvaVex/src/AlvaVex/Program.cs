using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using PribeNex.Bibliothek;

namespace AlvaVex
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            /* Zuerst, damit auch Fehler beim Laden der Typen in Starte() gemeldet
             * und protokolliert werden. */
            Startfehler.Einrichten();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                Starte();
            }
            catch (Exception ex)
            {
                // Exceptions from Starte, including type-load failures deferred by NoInlining, are
                // reported as start errors.
                Startfehler.Melde(ex, Startfehler.Art.Start);
            }
        }


        /// <summary>
        /// NoInlining, damit Ladefehler erst beim Aufruf dieser Methode auftreten
        /// und in Main gefangen werden.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Starte()
        {
            /* Einstellungen vom alten Registry-Schlüssel auf den neuen umziehen. */
            PribeNex.Namensumzug.Registry(
                @"SOFTWARE\AlvaVex",
                @"SOFTWARE\AlvaVex");

            /* Schriftgröße zuerst, sonst kämen alle Fenster kurz in 100 Prozent hoch. */
            PribeNex.Lesehilfe.Setze(AppSettings.Schriftgroesse);

            // Registered after the first Setze, so the saved value is not written straight back
            // during startup.
            PribeNex.Lesehilfe.Geaendert += (s, e) =>
                AlvaVex.AppSettings.Schriftgroesse = PribeNex.Lesehilfe.Prozent;

            /* Tastenkürzel für die Schriftgröße in allen Fenstern. */
            Application.AddMessageFilter(new PribeNex.LesehilfeTasten());

            /* Gespeichertes Farbschema vor dem ersten Fenster, Änderungen werden
             * wieder gespeichert. */
            PribeNex.Farbschema.Aktivieren(AlvaVex.AppSettings.Dunkel);

            // Same order as the font: activate from the saved value first, then persist later
            // changes.
            PribeNex.Farbschema.Geaendert += (s, e) =>
                AlvaVex.AppSettings.Dunkel = PribeNex.Farbschema.Dunkel;

            PribeNex.Lizenzstartoptionen optionen = new PribeNex.Lizenzstartoptionen();
            optionen.AlteNamen = new string[] { "AlvaVex" };

            bool wartet;
            // When the license check fails the program ends without touching the database.
            if (!PribeNex.Lizenzstart.Pruefe(optionen, out wartet)) return;

            // Without a reachable instance there is nothing to show, so the program ends before
            // the main window is built.
            if (!DatabaseInitializer.Initialisieren())
            {
                PribeNex.Meldung.Zeige(
                    "Es konnte keine Verbindung zu einer SQL-Server-Instanz hergestellt werden.\n\n"
                    + "Die Anwendung wird beendet.",
                    "Datenbankverbindung",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Main window runs the message loop; errors inside it reach Startfehler through the
            // handlers set up in Main.
            Application.Run(new CodeFragmentsBrowserForm());
        }
    }
}
