/*
 * Drives the category window, the settings dialog, the fragment editor and the HTML exporter
 * through their real controls, inside a Umgebung that each test disposes at the end. Controls are
 * found by name through the Dialog helpers. Windows opened by a click or by ShowDialog are handled
 * by callbacks passed to Dialog.Bediene before the call that opens them. Dialog.Antworte supplies
 * answers ahead of the click that raises the prompts, and Dialog.Gezeigt is then checked for the
 * texts that appeared, in order. Results are checked both on the controls and directly in the
 * database or settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PribeNex;
using PribeNex.Bibliothek;
using Xunit;

namespace AlvaVex.Tests
{
    /// <summary>Kategorien, Einstellungen, der Editor mit seiner Kachelleiste und der HTML-Export.</summary>
    public class DialogTests
    {
        /// <summary>
        /// Uses PerformClick, so the button's Click handler runs as it would for a user click.
        /// </summary>
        private static void Klicke(Control f, string name) => Dialog.Finde<Button>(f, name).PerformClick();

        [Fact]
        public void Kategorienfenster_legt_an_aendert_setzt_zurueck_und_loescht()
        {
            // Both windows are created here. The browser opens its own category window, while k is
            // the instance whose controls the rest of the test drives.
            using (new Umgebung())
            using (var browser = new CodeFragmentsBrowserForm())
            using (var k = new CategoryManagerForm(DatabaseInitializer.ConnectionString))
            {
                browser.Show();
                // The close callback is set up before the button click, so the category window
                // opened by the click is closed again and only its title is recorded.
                Dialog.Bediene<CategoryManagerForm>(x => x.Close());
                Klicke(browser, "ManageCategoriesButton");
                Assert.StartsWith("AlvaVex, Kategorien", Dialog.Gezeigt.Single());

                k.Show();
                // Lets pending window messages run so the list is filled before it is counted. Six
                // is the seeded number of categories.
                Application.DoEvents();
                var liste = Dialog.Feld<ListBox>(k, "listBoxCategories");
                var name = Dialog.Feld<TextBox>(k, "textBoxName");
                var beschreibung = Dialog.Feld<TextBox>(k, "textBoxDescription");
                Assert.Equal(6, liste.Items.Count);

                // Add and then Update store the new category Test. The OK answer comes first
                // because the Update click raises a message.
                Klicke(k, "buttonAdd");
                name.Text = "Test";
                beschreibung.Text = "angelegt";
                Dialog.Antworte(DialogResult.OK);
                Klicke(k, "buttonUpdate");
                // Single also proves the name was stored once, not twice.
                Category neu = liste.Items.Cast<Category>().Single(c => c.Name == "Test");

                liste.SelectedItem = neu;
                beschreibung.Text = "geändert";
                Dialog.Antworte(DialogResult.OK);
                Klicke(k, "buttonUpdate");
                // A fresh CategoryManager is used, so the change must have reached the database
                // and not just the list.
                var manager = new CategoryManager(DatabaseInitializer.ConnectionString);
                Assert.Equal("geändert", manager.GetCategoryById(neu.Id).Description);

                liste.SelectedItem = liste.Items.Cast<Category>().Single(c => c.Name == "Test");
                beschreibung.Text = "verworfen";
                // Clear reloads the fields from the selected item, so the unsaved text is replaced
                // by the stored one rather than emptied.
                Klicke(k, "buttonClear");
                Assert.Equal("geändert", beschreibung.Text);

                // Delete needs two answers in this order: Yes for the confirmation, then OK for
                // the success message checked at the end.
                Dialog.Antworte(DialogResult.Yes);
                Dialog.Antworte(DialogResult.OK);
                Klicke(k, "buttonDelete");
                // The count is back to six, and GetCategoryById returns null for the deleted id.
                Assert.Equal(6, liste.Items.Count);
                Assert.Null(manager.GetCategoryById(neu.Id));
                Assert.Contains("Kategorie erfolgreich gelöscht!", Dialog.Gezeigt.Last());
            }
        }

        [Fact]
        public void Kategorie_gleichen_Namens_wird_abgelehnt_oder_mit_alter_Nummer_und_Zuordnung_wiederbelebt()
        {
            using (var u = new Umgebung())
            {
                var manager = new CategoryManager(DatabaseInitializer.ConnectionString);
                // Names are compared after trimming, so " LINQ " clashes with the seeded LINQ. A
                // name of only spaces fails with its own message.
                Assert.False(manager.TryCreateCategory(" LINQ ", "", out string fehler));
                Assert.Equal("Eine aktive Kategorie mit diesem Namen existiert bereits.", fehler);
                Assert.False(manager.TryCreateCategory("  ", "", out fehler));
                Assert.Equal("Kategorie-Name ist erforderlich.", fehler);

                int id = manager.GetCategoryByName("LINQ").Id;
                // Deleting only hides the category. It drops out of the active list, while its id
                // stays in use further down.
                Assert.True(manager.DeleteCategory(id));
                Assert.DoesNotContain(manager.GetAllActiveCategories(), c => c.Name == "LINQ");

                // Ein Fragment der ausgeblendeten Kategorie zeigt keine; speichern lässt die Zuordnung stehen.
                var fragment = new CodeFragment { ID = "2", Title = "Liste gruppieren und sortieren (LINQ)", Category = "" };
                using (var e = new CodeFragmentEditorForm(fragment, DatabaseInitializer.ConnectionString))
                {
                    // The editor is saved straight away, without picking a category.
                    Dialog.Bediene<CodeFragmentEditorForm>(x => Klicke(x, "btnSpeichern"));
                    Assert.Equal(DialogResult.OK, e.ShowDialog());
                }
                // Compares the raw Category column with the id, which shows the column stores
                // category ids, not names.
                Assert.Equal(id, u.Abfrage("SELECT Id, Category FROM CodeFragments").Single(z => (long)z["Id"] == 2)["Category"]);

                // Creating the same name again revives the hidden row with the same id and the new
                // description. The active count is back at six.
                Assert.True(manager.TryCreateCategory("LINQ", "wieder da", out fehler));
                Category wieder = manager.GetCategoryByName("LINQ");
                Assert.Equal(id, wieder.Id);
                Assert.Equal("wieder da", wieder.Description);
                Assert.Equal(6, manager.GetAllActiveCategories().Count);
            }
        }

        [Fact]
        public void Einstellungen_aus_dem_Zahnrad_setzen_Ordner_Schrift_und_schreiben_die_HTML_neu()
        {
            using (var u = new Umgebung())
            using (var f = new CodeFragmentsBrowserForm())
            {
                f.Show();
                string standard = null, neu = u["neu"];
                // Runs on the settings dialog opened from the gear menu. It reads the folder set
                // by the default button, then replaces it with the test folder and picks 115 %.
                Dialog.Bediene<EinstellungenForm>(d =>
                {
                    Klicke(d, "Standardordner verwenden");
                    standard = Dialog.Feld<TextBox>(d, "_txtOrdner").Text;
                    Dialog.Feld<TextBox>(d, "_txtOrdner").Text = neu;
                    Dialog.Feld<ComboBox>(d, "_cmbSchrift").SelectedItem = "115 %";
                    Klicke(d, "OK");
                });
                try
                {
                    // Clicking the settings item opens the dialog handled above. The menu is
                    // closed afterwards.
                    ContextMenuStrip menue = Dialog.Zahnradmenue(f);
                    Dialog.Punkt(menue.Items, "Einstellungen …").PerformClick();
                    menue.Close();

                    // OK must apply all three changes: the folder, a freshly written
                    // codeFragments.html in it, and the font size.
                    Assert.Equal(AppSettings.StandardAusgabeOrdner, standard);
                    Assert.Equal(neu, AppSettings.AusgabeOrdner);
                    Assert.True(File.Exists(Path.Combine(neu, "codeFragments.html")));
                    Assert.Equal(115, Lesehilfe.Prozent);
                }
                finally
                {
                    // Lesehilfe holds its percentage on the type itself, so it is reset to 100
                    // even when an assertion fails.
                    Lesehilfe.Setze(100);
                }
            }
        }

        /// <summary>
        /// Verbinden only reports on the instance in _lblStatus. In both rows the active server
        /// stays .\SQLEXPRESS.
        /// </summary>
        [Theory]
        [InlineData(@".\SQLEXPRESS", "Verbindung erfolgreich")]
        [InlineData(@"NIRGENDS\X", "konnte nicht erreicht werden")]
        public void Einstellungen_Verbinden_prueft_die_Instanz(string server, string status)
        {
            using (new Umgebung())
            using (var d = new EinstellungenForm())
            {
                d.Show();
                Dialog.Feld<TextBox>(d, "_txtServer").Text = server;
                Klicke(d, "Verbinden");
                Assert.Contains(status, Dialog.Feld<Label>(d, "_lblStatus").Text);
                Assert.Equal(@".\SQLEXPRESS", DatabaseInitializer.AktuellerServer);
            }
        }

        [Fact]
        public void Einstellungen_OK_mit_unerreichbarer_Instanz_behaelt_die_Verbindung_und_bleibt_offen()
        {
            using (new Umgebung())
            using (var d = new EinstellungenForm())
            {
                // The OK answer is for the message about the unreachable instance. That message
                // sits at index 1, behind the entry recorded for the dialog itself.
                Dialog.Antworte(DialogResult.OK);
                Dialog.Bediene<EinstellungenForm>(x =>
                {
                    Dialog.Feld<TextBox>(x, "_txtServer").Text = @"NIRGENDS\X";
                    Klicke(x, "OK");
                    // If OK had closed the dialog, its result would be OK and this line would be
                    // skipped. Setting Abort only while the result is still None lets the
                    // assertion below prove the dialog stayed open.
                    if (x.DialogResult == DialogResult.None) x.DialogResult = DialogResult.Abort;
                });
                Assert.Equal(DialogResult.Abort, d.ShowDialog());
                Assert.Contains("Die bisherige Verbindung bleibt bestehen.", Dialog.Gezeigt[1]);
                Assert.Equal(@".\SQLEXPRESS", DatabaseInitializer.AktuellerServer);
            }
        }

        [Theory]
        [InlineData("  ", null, "Bitte gib eine Bezeichnung ein.")]
        [InlineData("Neu", "KEINE", "Das Fragment konnte nicht gespeichert werden")]
        public void Editor_bleibt_ohne_Titel_oder_bei_Speicherfehler_mit_Meldung_offen(string titel, string instanzen, string meldung)
        {
            using (var u = new Umgebung())
            using (var e = new CodeFragmentEditorForm(DatabaseInitializer.ConnectionString))
            {
                Dialog.Antworte(DialogResult.OK);
                Dialog.Bediene<CodeFragmentEditorForm>(x =>
                {
                    Dialog.Finde<TextBox>(x, "txtTitel").Text = titel;
                    // The variable is set only around the click and cleared right after it. With
                    // KEINE the save is expected to fail.
                    Environment.SetEnvironmentVariable("SQLSERVER_ERSATZ_INSTANZEN", instanzen);
                    Klicke(x, "btnSpeichern");
                    Environment.SetEnvironmentVariable("SQLSERVER_ERSATZ_INSTANZEN", null);
                    // A result of Abort shows that neither the empty title nor the failed save
                    // closed the editor.
                    if (x.DialogResult == DialogResult.None) x.DialogResult = DialogResult.Abort;
                });

                Assert.Equal(DialogResult.Abort, e.ShowDialog());
                Assert.Contains(meldung, Dialog.Gezeigt[1]);
                // Still the seven seeded rows, so neither attempt wrote anything.
                Assert.Equal(7, u.Abfrage("SELECT Id FROM CodeFragments").Count);
            }
        }

        [Fact]
        public void Editor_zeigt_die_anderen_Fragmente_als_Kacheln_und_eine_gezogene_Kachel_wird_Verweis()
        {
            using (new Umgebung())
            {
                // A stored color for fragment 2 and a bar width are set before the editor is
                // created, and the assertions below expect it to use both.
                AppSettings.SchreibeWert("Kachelfarbe_2", "#123456");
                AppSettings.Fragmentleistenbreite = 250;
                var fragment = new CodeFragment { ID = "1", Title = "Textdatei zeilenweise einlesen", Description = "Siehe ", Category = "C#" };
                using (var e = new CodeFragmentEditorForm(fragment, DatabaseInitializer.ConnectionString))
                {
                    e.Show();
                    Application.DoEvents();
                    var kacheln = Dialog.Alle(e).OfType<CodeFragmentControl>().ToList();
                    // The editor for fragment 1 shows the six other fragments as tiles in exactly
                    // this order, and no tile for itself.
                    Assert.Equal(new[] { "2", "6", "3", "4", "7", "5" }, kacheln.Select(k => k.Id));
                    // ToArgb includes the alpha byte, so the value is masked with 0xFFFFFF to
                    // compare only red, green and blue with #123456.
                    Assert.Equal(0x123456, kacheln[0].CategoryColor.ToArgb() & 0xFFFFFF);
                    // On this tile color the title text is expected in white.
                    Assert.Equal(System.Drawing.Color.White, Dialog.Feld<Label>(kacheln[0], "titleLabel").ForeColor);
                    Panel leiste = Dialog.Feld<Panel>(e, "_leiste");
                    Assert.Equal(250, leiste.Width);

                    var beschreibung = Dialog.Finde<TextBox>(e, "txtBeschreibung");
                    // Puts the caret at the end, so the dropped tile is inserted after "Siehe ".
                    beschreibung.SelectionStart = beschreibung.TextLength;
                    // Raises the drop directly with a DataObject holding the tile. The text gains
                    // a link of the form [title](#id).
                    Dialog.Ereignis(beschreibung, "OnDragDrop",
                        new DragEventArgs(new DataObject(kacheln[0]), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                    Assert.Equal("Siehe [Liste gruppieren und sortieren (LINQ)](#2)", beschreibung.Text);

                    // The width is saved by the SplitterMoved handler, so that event is raised
                    // after the panel is resized.
                    leiste.Width = 300;
                    Dialog.Ereignis(Dialog.Alle(e).OfType<Splitter>().First(), "OnSplitterMoved", new SplitterEventArgs(0, 0, 0, 0));
                    Assert.Equal(300, AppSettings.Fragmentleistenbreite);
                }
            }
        }

        [Fact]
        public void HTML_Export_macht_Verweise_zu_Spruengen_und_trennt_Tags_am_Semikolon()
        {
            using (var u = new Umgebung(false))
            {
                var export = new CodeFragmentExportManager(u["export"]);
                // An empty list writes no file and returns false.
                Assert.False(export.GenerateHtmlSilent(new List<CodeFragment>()));
                Assert.False(export.HtmlFileExists());

                Assert.True(export.GenerateHtmlSilent(new List<CodeFragment>
                {
                    new CodeFragment { ID = "1", Title = "Erstes", Description = "Siehe [Zweites](#2) <b>", Code = "x", Category = "C#", CreatorName = "t", Tags = "C#; LINQ;;IO" },
                    new CodeFragment { ID = "2", Title = "Zweites", Description = "", Code = "SELECT 1", Category = "SQL", CreatorName = "t", Tags = "" }
                }));
                string html = File.ReadAllText(export.GetHtmlPath());
                Assert.Contains("<div class=\"code-fragment\" id=\"2\"", html);
                // The reference becomes a link to anchor 2, while the literal <b> is escaped to
                // &lt;b&gt;.
                Assert.Matches("<a href=\"#2\"[^>]*>Zweites</a> &lt;b&gt;", html);
                // The tags "C#; LINQ;;IO" give three spans: C#, LINQ and IO. The empty piece
                // between the two semicolons is dropped, the space before LINQ is trimmed, and the
                // empty Tags of the second fragment add none.
                Assert.Equal(3, Regex.Matches(html, "<span class=\"tag\">").Count);
                Assert.Contains("<span class=\"tag\">LINQ</span>", html);
            }
        }
    }
}
