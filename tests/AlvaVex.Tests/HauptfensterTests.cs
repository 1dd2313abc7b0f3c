/*
 * Tests the main browser window by opening a real CodeFragmentsBrowserForm inside a Umgebung and
 * working its list, search box, buttons, context menu, gear menu and links. Small helpers find the
 * list, read its titles and select a fragment by title, so each test can work against the seven
 * seeded fragments. Editor windows opened by a click are handled through callbacks passed to
 * Dialog.Bediene beforehand, and prompts are answered with Dialog.Antworte. Results are checked on
 * the controls, in the database, the clipboard, files and stored settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PribeNex;
using PribeNex.Bibliothek;
using Xunit;

namespace AlvaVex.Tests
{
    /// <summary>Das Hauptfenster mit Liste, Suche, Knöpfen, Menüs und Links.</summary>
    public class HauptfensterTests
    {
        /// <summary>
        /// Shows the window and lets pending messages run, so the list is filled before a test
        /// reads it.
        /// </summary>
        private static CodeFragmentsBrowserForm Oeffne()
        {
            var f = new CodeFragmentsBrowserForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        private static ListBox Liste(Form f) => Dialog.Finde<ListBox>(f, "codeFragmentsListBox");

        /// <summary>
        /// Titles in display order. The list items are CodeFragment objects.
        /// </summary>
        private static string[] Titel(Form f) => Liste(f).Items.Cast<CodeFragment>().Select(x => x.Title).ToArray();

        /// <summary>
        /// First throws if no fragment has the given title, which fails the test early.
        /// </summary>
        private static void Waehle(Form f, string titel) =>
            Liste(f).SelectedItem = Liste(f).Items.Cast<CodeFragment>().First(x => x.Title == titel);

        private static void Klicke(Form f, string name) => Dialog.Finde<Button>(f, name).PerformClick();

        [Fact]
        public void Liste_ist_nach_Titel_sortiert_und_zeigt_Details_der_Auswahl()
        {
            using (new Umgebung())
            using (var f = Oeffne())
            {
                string[] titel = Titel(f);
                Assert.Equal(7, titel.Length);
                // The list must equal a copy of itself sorted by German culture rules, ignoring
                // case.
                Assert.Equal(titel.OrderBy(t => t, StringComparer.Create(new System.Globalization.CultureInfo("de-DE"), true)), titel);

                // Selecting a fragment fills the category, description and code fields.
                Waehle(f, "Willkommen bei AlvaVex");
                Assert.Equal("Allgemein", Dialog.Feld<TextBox>(f, "_txtCategory").Text);
                Assert.StartsWith("Kurze Einführung", Dialog.Feld<TextBox>(f, "_txtDescription").Text);
                Assert.StartsWith("So arbeitest du mit AlvaVex", Dialog.Feld<RichTextBox>(f, "_txtCode").Text);
            }
        }

        [Fact]
        public void Suche_filtert_zeigt_den_Leerhinweis_und_Esc_leert_sie()
        {
            using (new Umgebung())
            using (var f = Oeffne())
            {
                TextBox suche = Dialog.Feld<TextBox>(f, "_suche");
                // Upper-case input still finds the mixed-case title, and the label counts the
                // matches against all seven.
                suche.Text = "POWERSHELL";
                Assert.Equal(new[] { "PowerShell: Alte Dateien aufräumen" }, Titel(f));
                Assert.Equal("Fragmente (1 von 7):", Dialog.Feld<Label>(f, "_lblCodeFragments").Text);

                suche.Text = "gibt es nirgends";
                // With no match the list is empty and the hint label becomes visible.
                Label hinweis = Dialog.Finde<Label>(f, "codeFragmentsListBoxLeerhinweis");
                Assert.Empty(Titel(f));
                Assert.True(hinweis.Visible);
                Assert.StartsWith("Kein Fragment passt zu deiner Suche", hinweis.Text);

                // Escape clears the search, brings back all seven fragments and hides the hint
                // again.
                Dialog.Ereignis(suche, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.Equal("", suche.Text);
                Assert.Equal(7, Titel(f).Length);
                Assert.False(hinweis.Visible);
            }
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("DATEI", true)]
        [InlineData("system.io", true)]
        [InlineData("c#", true)]
        [InlineData("stream", true)]
        [InlineData("ZEILENWEISE", true)]
        [InlineData("gibt es nirgends", false)]
        public void Suche_trifft_Teile_von_Titel_Beschreibung_Code_Kategorie_und_Tags_ohne_Gross_und_Klein(string suche, bool passt)
        {
            // Each row hits a different field: DATEI the title, ZEILENWEISE the description,
            // system.io the code, c# the category and stream one tag. An empty search matches
            // anything.
            var fragment = new CodeFragment { Title = "Datei lesen", Description = "Liest zeilenweise", Code = "using System.IO;", Category = "C#", Tags = "IO;Stream" };
            // Passt is private and static, so it is reached by reflection and invoked with a null
            // target.
            MethodInfo passtMethode = typeof(CodeFragmentsBrowserForm).GetMethod("Passt", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(passt, passtMethode.Invoke(null, new object[] { fragment, suche }));
        }

        [Fact]
        public void Neu_legt_das_Fragment_ueber_den_Editor_mit_der_naechsten_Nummer_an()
        {
            using (var u = new Umgebung())
            using (var f = Oeffne())
            {
                // Fills and saves the editor that the add button below opens. It must be
                // registered before that click.
                Dialog.Bediene<CodeFragmentEditorForm>(e =>
                {
                    Dialog.Finde<TextBox>(e, "txtTitel").Text = "Aus dem Test";
                    Dialog.Finde<TextBox>(e, "txtTags").Text = "Test;Neu";
                    var kategorie = Dialog.Finde<ComboBox>(e, "cmbKategorie");
                    kategorie.SelectedItem = kategorie.Items.Cast<Category>().First(k => k.Name == "LINQ");
                    Klicke(e, "btnSpeichern");
                });
                Klicke(f, "AddCodeFragmentButton");

                Assert.Contains("Aus dem Test", Titel(f));
                var zeile = u.Abfrage("SELECT Id, Title, Category, CreatorName, Tags, LastUpdateDate FROM CodeFragments")
                    .Single(z => (string)z["Title"] == "Aus dem Test");
                // The seeds use ids 1 to 7, so the new fragment gets 8. Id comes back as a long.
                Assert.Equal(8L, zeile["Id"]);
                // Category holds the id of LINQ rather than its name, and CreatorName is
                // Environment.UserName.
                Assert.Equal(new CategoryManager(DatabaseInitializer.ConnectionString).GetCategoryByName("LINQ").Id, zeile["Category"]);
                Assert.Equal(Environment.UserName, zeile["CreatorName"]);
                Assert.Equal("Test;Neu", zeile["Tags"]);
                Assert.IsType<DateTime>(zeile["LastUpdateDate"]);
            }
        }

        [Theory]
        [InlineData("Knopf")]
        [InlineData("Doppelklick")]
        [InlineData("Kontextmenue")]
        public void Bearbeiten_oeffnet_den_Editor_mit_dem_Fragment_und_speichert_die_Aenderung(string weg)
        {
            using (var u = new Umgebung())
            using (var f = Oeffne())
            {
                // Records the title and category the editor showed on opening, to prove it was
                // loaded with the selected fragment.
                string gelesen = null;
                Dialog.Bediene<CodeFragmentEditorForm>(e =>
                {
                    var titel = Dialog.Finde<TextBox>(e, "txtTitel");
                    gelesen = titel.Text + "|" + Dialog.Finde<ComboBox>(e, "cmbKategorie").Text;
                    titel.Text = "Datei einlesen";
                    Klicke(e, "btnSpeichern");
                });
                Waehle(f, "Textdatei zeilenweise einlesen");
                // Three ways to open the editor: the edit button, a double click on the list, or
                // the first context menu entry.
                if (weg == "Knopf") Klicke(f, "EditCodeFragmentButton");
                else if (weg == "Doppelklick") Dialog.Ereignis(Liste(f), "OnDoubleClick", EventArgs.Empty);
                else Dialog.Feld<ContextMenuStrip>(f, "_listenmenue").Items[0].PerformClick();

                Assert.Equal("Textdatei zeilenweise einlesen|C#", gelesen);
                Assert.Contains("Datei einlesen", Titel(f));
                // Still seven entries, so editing replaced the fragment instead of adding one.
                Assert.Equal(7, Titel(f).Length);
                Assert.Equal("Datei einlesen", u.Abfrage("SELECT Id, Title FROM CodeFragments").Single(z => (long)z["Id"] == 1)["Title"]);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Loeschen_fragt_nach_und_entfernt_das_Fragment_auch_nach_HTML_aktualisieren(bool ja)
        {
            using (var u = new Umgebung())
            using (var f = Oeffne())
            {
                // Answers follow the order of the prompts: OK for the refresh message, Yes or No
                // for the delete question, and one more OK after a confirmed delete.
                Dialog.Antworte(DialogResult.OK);
                Klicke(f, "RefreshHtmlButton");
                Waehle(f, "Willkommen bei AlvaVex");
                Dialog.Antworte(ja ? DialogResult.Yes : DialogResult.No);
                if (ja) Dialog.Antworte(DialogResult.OK);
                Klicke(f, "DeleteCodeFragmentButton");

                // Index 0 holds the refresh message and index 1 the delete question. Refreshing
                // the HTML first must not block the later delete.
                Assert.Contains("HTML wurde erfolgreich aktualisiert!", Dialog.Gezeigt[0]);
                Assert.Contains("Möchtest du das Fragment 'Willkommen bei AlvaVex' wirklich löschen?", Dialog.Gezeigt[1]);
                Assert.Equal(!ja, Titel(f).Contains("Willkommen bei AlvaVex"));
                Assert.Equal(ja ? 6 : 7, u.Abfrage("SELECT Id FROM CodeFragments").Count);
            }
        }

        [Fact]
        public void Code_kopieren_legt_den_Code_in_die_Zwischenablage()
        {
            using (new Umgebung())
            using (var f = Oeffne())
            {
                Waehle(f, "Willkommen bei AlvaVex");
                // The second context menu entry copies the selected code and reports it in the
                // list label.
                Dialog.Feld<ContextMenuStrip>(f, "_listenmenue").Items[1].PerformClick();

                Assert.Equal(((CodeFragment)Liste(f).SelectedItem).Code, Clipboard.GetText());
                Assert.Equal("Code kopiert: Willkommen bei AlvaVex", Dialog.Feld<Label>(f, "_lblCodeFragments").Text);
            }
        }

        [Fact]
        public void HTML_entsteht_beim_Start_und_Im_Browser_oeffnen_meldet_ihr_Fehlen()
        {
            using (var u = new Umgebung())
            using (var f = Oeffne())
            {
                // Opening the window has already written the HTML into the folder given by
                // u["html"].
                string datei = Path.Combine(u["html"], "codeFragments.html");
                Assert.Contains("Willkommen bei AlvaVex", File.ReadAllText(datei));
                // Unter Mono öffnet Process.Start keinen Browser; dann meldet das Programm den Fehler.
                Klicke(f, "OpenHtmlButton");
                Assert.DoesNotContain(Dialog.Gezeigt, g => g.Contains("existiert nicht"));

                // Once the file is deleted, the same button reports it as missing.
                File.Delete(datei);
                Klicke(f, "OpenHtmlButton");
                Assert.Contains("HTML-Datei existiert nicht", Dialog.Gezeigt.Last());
            }
        }

        [Fact]
        public void Zahnrad_stellt_Schriftgroesse_und_Dunkel_um_und_oeffnet_die_Hilfe()
        {
            using (new Umgebung())
            using (var f = Oeffne())
            {
                // The stored Dunkel setting is applied before the menu is used. The finally block
                // restores font size and scheme for later tests.
                Farbschema.Aktivieren(AppSettings.Dunkel);
                try
                {
                    ContextMenuStrip menue = Dialog.Zahnradmenue(f);
                    // The font entry is labelled with the current size. Its submenu item 130 %
                    // gives a scale factor of 1.3, compared to two decimal places.
                    Dialog.Punkt(Dialog.Punkt(menue.Items, "Schriftgröße 100 %").DropDownItems, "130 %").PerformClick();
                    Assert.Equal(1.3f, LesehilfeFenster.Faktor(f), 2);

                    Dialog.Punkt(menue.Items, "Dunkel").PerformClick();
                    Assert.True(Farbschema.Dunkel);
                    // With the dark scheme the form no longer has the light background color.
                    Assert.NotEqual(DesignSystem.BG_LIGHT.ToArgb(), f.BackColor.ToArgb());

                    // The help entry writes the built-in help page to Umgebung.Hilfedatei, which
                    // is checked by its heading.
                    Dialog.Punkt(menue.Items, "Hilfe").PerformClick();
                    Assert.Contains("<h1>AlvaVex</h1>", File.ReadAllText(Umgebung.Hilfedatei));
                    menue.Close();
                }
                finally
                {
                    Lesehilfe.Setze(100);
                    Farbschema.Setze(false);
                }
            }
        }

        [Theory]
        [InlineData("F1")]
        [InlineData("Hilfe")]
        public void F1_und_der_Hilfelink_legen_die_eingebettete_Hilfe_zum_Oeffnen_ab(string wie)
        {
            using (new Umgebung())
            using (var f = Oeffne())
            {
                // F1 is raised as a key event on the form, and the help link through its
                // LinkClicked event. Both must write the same help page.
                if (wie == "F1")
                    Dialog.Ereignis(f, "OnKeyDown", new KeyEventArgs(Keys.F1));
                else
                {
                    LinkLabel link = Dialog.Finde<LinkLabel>(f, wie);
                    Dialog.Ereignis(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
                }
                Assert.Contains("<h1>AlvaVex</h1>", File.ReadAllText(Umgebung.Hilfedatei));
            }
        }

        [Fact]
        public void Listenbreite_und_Fensterlage_bleiben_in_der_Registrierung()
        {
            using (new Umgebung())
            {
                using (var f = Oeffne())
                {
                    // The width is stored only by the SplitterMoved handler, so that event is
                    // raised after resizing. Closing the form stores the window placement.
                    Dialog.Feld<Panel>(f, "_panelLeftContainer").Width = 320;
                    Dialog.Ereignis(Dialog.Alle(f).OfType<Splitter>().First(), "OnSplitterMoved", new SplitterEventArgs(0, 0, 0, 0));
                    f.Close();
                }
                Assert.Equal(320, AppSettings.Listenbreite);
                Assert.NotNull(AppSettings.LeseWert("FensterHauptfenster"));

                // A new window reads the stored width back.
                using (var f = Oeffne())
                    Assert.Equal(320, Dialog.Feld<Panel>(f, "_panelLeftContainer").Width);
            }
        }
    }
}
