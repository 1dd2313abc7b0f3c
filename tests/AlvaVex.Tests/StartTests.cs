/*
 * Checks start-up work from the outside: creating and seeding the database, choosing the SQL
 * Server instance, writing the error log, and reading stored settings. Tests using Umgebung(false)
 * call the start-up steps themselves and then check the prompts shown, the values returned and
 * what was stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PribeNex.Bibliothek;
using Xunit;

namespace AlvaVex.Tests
{
    /// <summary>Der Start hinter der Lizenzprüfung: Datenbank, Server, Fehlerprotokoll, Einstellungen.</summary>
    public class StartTests
    {
        [Fact]
        public void Initialisieren_legt_Datenbank_Schema_Kategorien_und_Beispiele_einmalig_an()
        {
            using (var u = new Umgebung())
            {
                // Six categories and seven fragments are seeded. Fragment 7 carries the welcome
                // tags and the id of the Allgemein category.
                Assert.Equal(6, u.Abfrage("SELECT Id FROM Categories").Count);
                Assert.Equal(7, u.Abfrage("SELECT Id FROM CodeFragments").Count);
                var willkommen = u.Abfrage("SELECT Id, Category, Tags FROM CodeFragments").Single(z => (long)z["Id"] == 7);
                Assert.Equal("Hilfe;Einstieg;Anleitung", willkommen["Tags"]);
                Assert.Equal("Allgemein", new CategoryManager(DatabaseInitializer.ConnectionString).GetCategoryById((int)willkommen["Category"]).Name);

                // Ein zweiter Start ändert nichts.
                Assert.True(DatabaseInitializer.VerwendeServer(@".\SQLEXPRESS"));
                Assert.Equal(7, u.Abfrage("SELECT Id FROM CodeFragments").Count);
                Assert.Equal(6, u.Abfrage("SELECT Id FROM Categories").Count);
            }
        }

        [Theory]
        [InlineData("ZWEI", "SQLEXPRESS,ZWEI", @".\ZWEI")]
        [InlineData("WEG", "MSSQLSERVER,SQLEXPRESS", @".\SQLEXPRESS")]
        [InlineData(null, "SQLEXPRESS01", @".\SQLEXPRESS01")]
        public void Initialisieren_nimmt_zuerst_den_gemerkten_Server_dann_die_Standardnamen(string gemerkt, string laufend, string erwartet)
        {
            using (var u = new Umgebung(false))
            {
                // ZWEI is remembered and in the list of running instances, so it is used. WEG is
                // remembered but not running, so .\SQLEXPRESS is taken from the standard names.
                // With nothing remembered, SQLEXPRESS01 is used. The choice is also written back
                // to the stored connection string.
                if (gemerkt != null)
                    AppSettings.SchreibeWert("ConnectionString", @"Data Source=.\" + gemerkt + ";Initial Catalog=AlvaVex;Integrated Security=True");
                Environment.SetEnvironmentVariable("SQLSERVER_ERSATZ_INSTANZEN", laufend);

                Assert.True(DatabaseInitializer.Initialisieren());
                Assert.Equal(erwartet, DatabaseInitializer.AktuellerServer);
                Assert.Contains(erwartet, AppSettings.LeseWert("ConnectionString"));
            }
        }

        [Fact]
        public void Ohne_erreichbaren_Server_fragt_der_Dialog_nach_bis_Abbrechen()
        {
            using (var u = new Umgebung(false))
            {
                // Prompts come in this order: the server dialog gets an unreachable name and OK,
                // the error message gets OK, and the second server dialog is cancelled. So
                // Initialisieren returns false after three recorded texts.
                Environment.SetEnvironmentVariable("SQLSERVER_ERSATZ_INSTANZEN", "KEINE");
                Dialog.Bediene<Form>(f =>
                {
                    Dialog.Finde<TextBox>(f).Text = @"NIRGENDS\X";
                    f.DialogResult = DialogResult.OK;
                });
                Dialog.Antworte(DialogResult.OK);
                Dialog.Bediene<Form>(f => f.DialogResult = DialogResult.Cancel);

                Assert.False(DatabaseInitializer.Initialisieren());
                Assert.Equal(3, Dialog.Gezeigt.Count);
                Assert.StartsWith("AlvaVex, SQL-Server auswählen", Dialog.Gezeigt[0]);
                Assert.Contains(@"'NIRGENDS\X' konnte nicht erreicht werden", Dialog.Gezeigt[1]);
            }
        }

        [Fact]
        public void Startfehler_schreibt_das_Protokoll_und_meldet()
        {
            using (new Umgebung(false))
            {
                // A Guid makes the message unique, so it cannot match text left in the log by an
                // earlier run.
                string kennung = "Testfehler " + Guid.NewGuid();
                Startfehler.Melde(new InvalidOperationException(kennung), Startfehler.Art.Start);

                string protokoll = File.ReadAllText(Startfehler.Protokollpfad);
                Assert.Contains("Fehler beim Start, Programm endet", protokoll);
                Assert.Contains("System.InvalidOperationException: " + kennung, protokoll);
                Assert.Single(Dialog.Gezeigt);
            }
        }

        [Fact]
        public void Einstellungen_fallen_bei_ungueltigen_Registrierungswerten_auf_Vorgaben_zurueck()
        {
            using (new Umgebung(false))
            {
                // Values that cannot be parsed fall back to 100 %, the light scheme and no
                // remembered tile color.
                AppSettings.SchreibeWert("Schriftgroesse", "viel");
                AppSettings.SchreibeWert("Dunkel", "ja");
                AppSettings.SchreibeWert("Kachelfarbe_3", "keine Farbe");
                Assert.Equal(100, AppSettings.Schriftgroesse);
                Assert.False(AppSettings.Dunkel);
                Assert.Null(CodeFragmentControl.GemerkteFarbe("3"));
            }
        }
    }
}
