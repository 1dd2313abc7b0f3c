/*
 * Tests the shared WinForms helpers: the Meldung message box, Lesehilfe font steps with their keys
 * and window rescaling, mouse-wheel forwarding, Farbschema light/dark recolouring, button and
 * tooltip styling, the gear menu, saved window placement, Rechenweg text and its window, hint
 * wrapping and icons. Modal forms are operated through Dialog.Bediene, whose handler must be
 * registered before the call that shows the form. Lesehilfe, Farbschema and Meldung.Texte are
 * static state shared by all tests. Every test that changes them restores 100 %, light or the
 * previous texts in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PribeNex.Tests
{
    public class OberflaecheTests
    {
        /// <summary>
        /// Twelve 11-letter words with 11 spaces make 143 characters, which is long enough to force
        /// wrapping.
        /// </summary>
        private static readonly string Lang = string.Join(" ", Enumerable.Repeat("Hinweiswort", 12));

        /// <summary>
        /// Each row gives the button set, the default button, the expected left-to-right texts, the
        /// accept and cancel texts, the button to click and the expected result. Button3 on an OK
        /// box still makes OK the main button. Only Ja is overridden, to Jawohl. AbortRetryIgnore
        /// has no cancel button.
        /// </summary>
        [Theory]
        [InlineData(MessageBoxButtons.OK, MessageBoxDefaultButton.Button3, "OK", "OK", "OK", "OK", DialogResult.OK)]
        [InlineData(MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button2, "Jawohl|Nein", "Nein", "Nein", "Jawohl", DialogResult.Yes)]
        [InlineData(MessageBoxButtons.YesNoCancel, MessageBoxDefaultButton.Button1, "Jawohl|Nein|Abbrechen", "Jawohl", "Abbrechen", "Nein", DialogResult.No)]
        [InlineData(MessageBoxButtons.AbortRetryIgnore, MessageBoxDefaultButton.Button1, "Beenden|Wiederholen|Ignorieren", "Beenden", null, "Ignorieren", DialogResult.Ignore)]
        public void Meldung_zeigt_Knoepfe_aus_Meldungstexte_und_gibt_Ergebnis(MessageBoxButtons knoepfe,
            MessageBoxDefaultButton vorgabe, string texte, string haupt, string abbruch, string klick, DialogResult ergebnis)
        {
            // The texts are static, so the old value is kept and put back in finally even if Zeige
            // throws.
            var vorher = Meldung.Texte;
            Meldung.Texte = new Meldungstexte { Ja = "Jawohl" };
            string gesehen = null, titel = null;
            IButtonControl annehmen = null, abbrechen = null;
            Dialog.Bediene(f => f is Meldung, f =>
            {
                // Sorting by Left gives the on-screen order rather than the collection order.
                var liste = Dialog.Alle(f).OfType<Button>().OrderBy(k => k.Left).ToList();
                gesehen = string.Join("|", liste.Select(k => k.Text));
                titel = f.Text;
                annehmen = f.AcceptButton;
                abbrechen = f.CancelButton;
                liste.First(k => k.Text == klick).PerformClick();
            });
            try { Assert.Equal(ergebnis, Meldung.Zeige("Erster Absatz.\n\nHINWEIS: zweiter.", "Frage", knoepfe, MessageBoxIcon.None, vorgabe)); }
            finally { Meldung.Texte = vorher; }
            Assert.Equal(texte, gesehen);
            Assert.Equal("Frage", titel);
            Assert.Equal(haupt, (annehmen as Button)?.Text);
            Assert.Equal(abbruch, (abbrechen as Button)?.Text);
        }

        [Fact]
        public void Meldung_Erklaerung_schliesst_mit_Schliessen()
        {
            string gesehen = null;
            Dialog.Bediene(f => f is Meldung, f =>
            {
                gesehen = string.Join("|", Dialog.Alle(f).OfType<Button>().Select(k => k.Text));
                f.AcceptButton.PerformClick();
            });
            // Erklaerung must show one button, Schließen, which is also the accept button.
            Meldung.Erklaerung(Lang, "Erklärung");
            Assert.Equal("Schließen", gesehen);
        }

        [Fact]
        public void Lesehilfe_nimmt_naechste_Stufe_und_bleibt_an_den_Enden()
        {
            int geaendert = 0;
            EventHandler zaehle = (s, e) => geaendert++;
            // The reset happens before subscribing, so it is not counted.
            Lesehilfe.Setze(100);
            Lesehilfe.Geaendert += zaehle;
            try
            {
                Assert.Equal(new[] { 80, 90, 100, 115, 130, 150 }, Lesehilfe.Stufen);
                // 120 is not a step and lands on 115, the nearest one. Scaling then uses 1.15, so
                // 200 becomes 230 and 20f becomes 23f.
                Lesehilfe.Setze(120);
                Assert.Equal(115, Lesehilfe.Prozent);
                Assert.Equal(1.15f, Lesehilfe.Faktor, 3);
                Assert.Equal(230, Lesehilfe.Skaliere(200));
                Assert.Equal(23f, Lesehilfe.Skaliere(20f), 3);
                // 114 also maps to 115, the current step, so no event fires and the count stays 1.
                Lesehilfe.Setze(114);
                Assert.Equal(1, geaendert);
                // The steps go 115 → 130 → 150, and the third call stays at the top: two more
                // events, three in total.
                Lesehilfe.Groesser(); Lesehilfe.Groesser(); Lesehilfe.Groesser();
                Assert.Equal(150, Lesehilfe.Prozent);
                // A negative value falls to the lowest step, 80, which is the fourth event.
                // Kleiner at the bottom changes nothing, so the count ends at 4.
                Lesehilfe.Setze(-7);
                Lesehilfe.Kleiner();
                Assert.Equal(80, Lesehilfe.Prozent);
                Assert.Equal(4, geaendert);
            }
            finally { Lesehilfe.Geaendert -= zaehle; Lesehilfe.Setze(100); }
        }

        /// <summary>
        /// Ctrl with plus or numpad add steps up, Ctrl with minus or subtract steps down, and
        /// Ctrl+0 on either row resets to 100. Without Ctrl, or with another letter, the key is not
        /// handled and the level stays the same.
        /// </summary>
        [Theory]
        [InlineData(100, Keys.Control | Keys.Oemplus, true, 115)]
        [InlineData(100, Keys.Control | Keys.Add, true, 115)]
        [InlineData(100, Keys.Control | Keys.OemMinus, true, 90)]
        [InlineData(100, Keys.Control | Keys.Subtract, true, 90)]
        [InlineData(150, Keys.Control | Keys.D0, true, 100)]
        [InlineData(80, Keys.Control | Keys.NumPad0, true, 100)]
        [InlineData(100, Keys.Add, false, 100)]
        [InlineData(100, Keys.Control | Keys.A, false, 100)]
        public void Lesehilfe_Tasten(int start, Keys taste, bool verarbeitet, int danach)
        {
            Lesehilfe.Setze(start);
            try
            {
                Assert.Equal(verarbeitet, Lesehilfe.VerarbeiteTaste(taste));
                Assert.Equal(danach, Lesehilfe.Prozent);
            }
            finally { Lesehilfe.Setze(100); }
        }

        [Fact]
        public void LesehilfeTasten_und_Mausrad_leiten_das_Rad_ueber_Feldern_um()
        {
            using (var f = new Form())
            {
                // Four fields sit inside a scrolling panel, and one number field sits outside it.
                var rolle = new Panel { AutoScroll = true, Size = new Size(200, 200) };
                var zahl = new NumericUpDown();
                var datum = new DateTimePicker { Top = 40 };
                var text = new TextBox { Top = 80 };
                var einfach = new ComboBox { Top = 120, DropDownStyle = ComboBoxStyle.Simple };
                rolle.Controls.AddRange(new Control[] { zahl, datum, text, einfach });
                var ohneRolle = new NumericUpDown { Left = 220 };
                f.Controls.AddRange(new Control[] { rolle, ohneRolle });
                f.Show();
                // Builds a mouse-wheel message with delta 120 in the high word for the control's
                // handle and asks Mausrad whether to redirect it.
                bool Rad(Control c)
                {
                    var m = Message.Create(c.Handle, 0x020A, (IntPtr)(120 << 16), IntPtr.Zero);
                    return Mausrad.Umleiten(ref m);
                }
                // Number and date fields inside a scrolling parent are redirected. A text box, a
                // simple combo box and a number field without a scrolling parent are not.
                Assert.True(Rad(zahl));
                Assert.True(Rad(datum));
                Assert.False(Rad(text));
                Assert.False(Rad(einfach));
                Assert.False(Rad(ohneRolle));

                // The filter must swallow the wheel message on the number field but pass a bare
                // Add key-down, so the level stays 100.
                var filter = new LesehilfeTasten();
                var rad = Message.Create(zahl.Handle, 0x020A, (IntPtr)(120 << 16), IntPtr.Zero);
                Assert.True(filter.PreFilterMessage(ref rad));
                var taste = Message.Create(text.Handle, 0x0100, (IntPtr)Keys.Add, IntPtr.Zero);
                Assert.False(filter.PreFilterMessage(ref taste));
                Assert.Equal(100, Lesehilfe.Prozent);
            }
        }

        /// <summary>
        /// Builds a 400x300 form without auto-scaling, with a 10 pt label and a 100x30 button
        /// anchored top-right 10 px from the edge (290 + 100 = 390). It is registered before it is
        /// shown.
        /// </summary>
        private static Form Testfenster(out Label beschriftung, out Button knopf)
        {
            var f = new Form { AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(400, 300) };
            beschriftung = new Label { Font = new Font(FontFamily.GenericSansSerif, 10f), Location = new Point(10, 10), Size = new Size(100, 20) };
            knopf = new Button { Location = new Point(290, 50), Size = new Size(100, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            f.Controls.AddRange(new Control[] { beschriftung, knopf });
            LesehilfeFenster.Anmelden(f);
            return f;
        }

        [Fact]
        public void LesehilfeFenster_rechnet_angemeldete_Fenster_neu()
        {
            try
            {
                using (var f = Testfenster(out var beschriftung, out var knopf))
                {
                    f.Show();
                    Assert.Equal(1f, LesehilfeFenster.Faktor(knopf));
                    // At 150 % the font goes from 10 to 15 pt, the button to 150x45 and the right
                    // margin from 10 to 15. Mass turns 20 into 30.
                    Lesehilfe.Setze(150);
                    Assert.Equal(15f, beschriftung.Font.Size, 2);
                    Assert.Equal(new Size(150, 45), knopf.Size);
                    Assert.Equal(15, f.ClientSize.Width - knopf.Right);
                    Assert.Equal(1.5f, LesehilfeFenster.Faktor(beschriftung));
                    Assert.Equal(30, LesehilfeFenster.Mass(knopf, 20));
                    // Going back to 100 % must restore the original sizes instead of scaling the
                    // already scaled ones.
                    Lesehilfe.Setze(100);
                    Assert.Equal(10f, beschriftung.Font.Size, 2);
                    Assert.Equal(new Size(100, 30), knopf.Size);
                }
                // Ein Fenster, das erst bei 130 % entsteht, wird beim Laden gleich gerechnet.
                Lesehilfe.Setze(130);
                using (var spaet = Testfenster(out var beschriftung, out _))
                {
                    spaet.Show();
                    Assert.Equal(13f, beschriftung.Font.Size, 2);
                }
            }
            finally { Lesehilfe.Setze(100); }
        }

        /// <summary>
        /// This light grey surface colour must be mapped through Dunkelfarbe in the dark scheme.
        /// </summary>
        private static readonly Color Grau = Color.FromArgb(247, 248, 250);

        [Fact]
        public void Farbschema_faerbt_angemeldete_Fenster_und_Knoepfe_um()
        {
            // Aktivieren runs before subscribing, so it is not counted among the two changes.
            Farbschema.Aktivieren(false);
            int geaendert = 0;
            EventHandler zaehle = (s, e) => geaendert++;
            Farbschema.Geaendert += zaehle;
            using (var f = new Form { BackColor = Color.White })
            {
                var flaeche = new Panel { BackColor = Grau };
                var marke = new Panel { BackColor = Color.Navy, ForeColor = Color.White };
                var knopf = new Button();
                var mitwechselnd = new Button();
                var fest = new Button();
                // Three buttons are set up. The first has the default palette and follows the dark
                // button palette. The second has a palette wrapped in Mitwechseln and follows
                // Dunkelfarbe. The third has a plain custom palette and keeps its grey in both
                // schemes.
                Knopfstil.Anwenden(knopf, null, Knopfart.Neben, null);
                Knopfstil.Anwenden(mitwechselnd, null, Knopfart.Neben, Farbschema.Mitwechseln(new Knopffarben { Flaeche = Grau }));
                Knopfstil.Anwenden(fest, null, Knopfart.Neben, new Knopffarben { Flaeche = Grau });
                f.Controls.AddRange(new Control[] { flaeche, marke, knopf, mitwechselnd, fest });
                // marke is excluded and must keep navy while dark.
                Farbschema.Ausnehmen(marke);
                Farbschema.Anmelden(f);
                f.Show();
                try
                {
                    Farbschema.Setze(true);
                    Assert.True(Farbschema.Dunkel && Farbschema.IstDunkel);
                    Assert.True(f.BackColor.GetBrightness() < 0.3f);
                    Assert.Equal(Farbschema.Dunkelfarbe(Grau).ToArgb(), flaeche.BackColor.ToArgb());
                    Assert.Equal(Farbschema.Dunkelfarbe(Grau).ToArgb(), Farbschema.Farbe(Grau).ToArgb());
                    Assert.Equal(Color.Navy.ToArgb(), marke.BackColor.ToArgb());
                    Assert.Equal(Farbschema.DunkleKnopffarben().Flaeche.ToArgb(), knopf.BackColor.ToArgb());
                    Assert.Equal(Farbschema.Dunkelfarbe(Grau).ToArgb(), mitwechselnd.BackColor.ToArgb());
                    Assert.Equal(Grau.ToArgb(), fest.BackColor.ToArgb());
                    // A control added while dark takes the form's dark back colour and returns to
                    // white when the scheme goes back to light.
                    var spaet = new Label { BackColor = Color.White };
                    f.Controls.Add(spaet);
                    Assert.Equal(f.BackColor.ToArgb(), spaet.BackColor.ToArgb());

                    Farbschema.Setze(false);
                    Assert.Equal(Color.White.ToArgb(), f.BackColor.ToArgb());
                    Assert.Equal(Grau.ToArgb(), flaeche.BackColor.ToArgb());
                    Assert.Equal(Color.White.ToArgb(), spaet.BackColor.ToArgb());
                    Assert.Equal(new Knopffarben().Flaeche.ToArgb(), knopf.BackColor.ToArgb());
                    Assert.Equal(Grau.ToArgb(), mitwechselnd.BackColor.ToArgb());
                    // Two Setze calls must raise exactly two events.
                    Assert.Equal(2, geaendert);
                }
                finally { Farbschema.Geaendert -= zaehle; Farbschema.Setze(false); }
            }
        }

        [Fact]
        public void Farbschema_faerbt_nach_den_Load_Handlern_und_laesst_zweimal_Ausgenommenes_in_seiner_Farbe()
        {
            // Dark is active from the start, so colours set in the constructor and again in Load
            // must still be darkened after the Load handlers run.
            Farbschema.Aktivieren(true);
            try
            {
                using (var f = new Form())
                {
                    var kopf = new Panel();
                    var liste = new ListBox();
                    f.Controls.AddRange(new Control[] { kopf, liste });
                    Farbschema.Anmelden(f);
                    // Wie die Fenster von AlvaVex: helle Farben im Konstruktor und noch einmal in Load.
                    Action gestalte = () => { liste.BackColor = Grau; kopf.BackColor = Color.Navy; Farbschema.Ausnehmen(kopf); };
                    // gestalte runs twice, so kopf is excluded twice, and it must keep navy both
                    // while dark and after switching to light.
                    gestalte();
                    f.Load += (s, e) => gestalte();
                    f.Show();
                    // Processes pending messages before the colours are checked.
                    Application.DoEvents();
                    Assert.Equal(Farbschema.Dunkelfarbe(Grau).ToArgb(), liste.BackColor.ToArgb());
                    Assert.Equal(Color.Navy.ToArgb(), kopf.BackColor.ToArgb());
                    Farbschema.Setze(false);
                    Assert.Equal(Color.Navy.ToArgb(), kopf.BackColor.ToArgb());
                }
            }
            finally { Farbschema.Setze(false); }
        }

        [Fact]
        public void Knopfstil_gestaltet_nach_Art_und_Palette()
        {
            var haupt = new Button { Text = "Speichern" };
            // The 10 px width is far too narrow and must be widened by Reihe below.
            var gefahr = new Button { Text = "Löschen", Width = 10 };
            Knopfstil.Anwenden(haupt, "save", Knopfart.Haupt, null);
            Knopfstil.Anwenden(gefahr, null, Knopfart.Gefahr, new Knopffarben { Gefahr = Color.Purple });
            Assert.Equal(FlatStyle.Flat, haupt.FlatStyle);
            Assert.Equal(new Knopffarben().Akzent.ToArgb(), haupt.BackColor.ToArgb());
            Assert.NotNull(haupt.Image);
            Assert.Equal(Color.Purple.ToArgb(), gefahr.BackColor.ToArgb());
            Assert.Null(gefahr.Image);
            // The required width must be larger than text plus icon, which leaves room for
            // padding.
            Assert.True(Knopfstil.NoetigeBreite(haupt) > TextRenderer.MeasureText(haupt.Text, haupt.Font).Width + haupt.Image.Width);

            // Reihe places the buttons with an 8 px gap and sets each to its required width.
            Knopfstil.Reihe(8, haupt, gefahr);
            Assert.Equal(haupt.Right + 8, gefahr.Left);
            Assert.Equal(Knopfstil.NoetigeBreite(gefahr), gefahr.Width);

            int klicks = 0;
            var punkt = Knopfstil.Menuepunkt("Öffnen", "open", "Öffnet etwas.", (s, e) => klicks++, Color.Red);
            punkt.PerformClick();
            Assert.Equal(1, klicks);
            Assert.Equal("Öffnet etwas.", punkt.ToolTipText);
            // Without an icon name the menu item gets no image.
            Assert.Null(Knopfstil.Menuepunkt("Untermenü", null, null, null, Color.Red).Image);
        }

        [Fact]
        public void Tooltipstil_gestaltet_Kurzinfos_von_Fenster_und_Menue()
        {
            // The tooltip is created outside the form. After registration the form must style it
            // (owner-drawn, at least 20 s display) and dispose it together with the form.
            var tipp = new ToolTip();
            bool entsorgt = false;
            tipp.Disposed += (s, e) => entsorgt = true;
            using (var f = new Form())
            {
                var knopf = new Button();
                f.Controls.Add(knopf);
                tipp.SetToolTip(knopf, Lang);
                LesehilfeFenster.Anmelden(f);
                f.Show();
                Assert.True(tipp.OwnerDraw);
                Assert.True(tipp.AutoPopDelay >= 20000);
                // Calling FuerFenster again must not dispose the tooltip while the form is still
                // open.
                Tooltipstil.FuerFenster(f, tipp);
                Assert.False(entsorgt);
            }
            Assert.True(entsorgt);

            using (var menue = new ContextMenuStrip())
            {
                var punkt = new ToolStripMenuItem("Ober");
                punkt.DropDownItems.Add(new ToolStripMenuItem("Unter") { ToolTipText = Lang });
                menue.Items.Add(punkt);
                Tooltipstil.FuerMenue(menue);
                // Nested menu items must have their tooltip text wrapped by Hinweistext.Umbrechen.
                Assert.Equal(Hinweistext.Umbrechen(Lang), punkt.DropDownItems[0].ToolTipText);
            }
        }

        [Fact]
        public void Zahnradmenue_bietet_Einstellungen_Schriftstufen_Hell_Dunkel_und_Hilfe()
        {
            Farbschema.Aktivieren(false);
            int einstellungen = 0, hilfe = 0;
            var optionen = new Zahnradoptionen { Einstellungen = (s, e) => einstellungen++, Hilfe = (s, e) => hilfe++ };
            using (var f = new Form())
            using (var menue = new ContextMenuStrip())
            {
                var knopf = Zahnradmenue.Knopf(optionen);
                f.Controls.Add(knopf);
                f.Show();
                Assert.Equal("Einstellungen und Hilfe", knopf.AccessibleName);
                Assert.NotNull(knopf.Image);
                try
                {
                    // With the full options the groups are settings, the font-size submenu, the
                    // Hell/Dunkel pair and help, with separators between them. Hell is checked
                    // because the scheme is light.
                    Zahnradmenue.Fuelle(menue.Items, optionen, menue);
                    var punkte = menue.Items.Cast<ToolStripItem>().ToList();
                    Assert.Equal(new[] { "Einstellungen …", "", "Schriftgröße 100 %", "", "Hell", "Dunkel", "", "Hilfe" },
                        punkte.Select(p => p is ToolStripSeparator ? "" : p.Text));
                    Assert.Contains(Environment.NewLine, punkte[2].ToolTipText);
                    var stufen = ((ToolStripMenuItem)punkte[2]).DropDownItems.Cast<ToolStripMenuItem>().ToList();
                    Assert.Equal(new[] { "80 %", "90 %", "100 %", "115 %", "130 %", "150 %" }, stufen.Select(s => s.Text));
                    Assert.True(stufen[2].Checked);
                    Assert.True(((ToolStripMenuItem)punkte[4]).Checked);
                    Assert.Equal("F1", ((ToolStripMenuItem)punkte[7]).ShortcutKeyDisplayString);

                    // The clicks call the settings and help callbacks once each, choose 115 % and
                    // switch to dark.
                    punkte[0].PerformClick();
                    stufen[3].PerformClick();
                    punkte[5].PerformClick();
                    punkte[7].PerformClick();
                    Assert.Equal(1, einstellungen);
                    Assert.Equal(1, hilfe);
                    Assert.Equal(115, Lesehilfe.Prozent);
                    Assert.True(Farbschema.Dunkel);

                    // Ohne Einstellungen und Schriftgröße beginnt das Menü ohne Trennlinie.
                    Zahnradmenue.Fuelle(menue.Items, new Zahnradoptionen { Schriftgroesse = false }, menue);
                    // Fuelle replaces the items, and Dunkel is now checked because of the earlier
                    // click.
                    Assert.Equal(new[] { "Hell", "Dunkel" }, menue.Items.Cast<ToolStripItem>().Select(p => p.Text));
                    Assert.True(((ToolStripMenuItem)menue.Items[1]).Checked);
                }
                finally { Lesehilfe.Setze(100); Farbschema.Setze(false); }
            }
        }

        [Fact]
        public void FensterLage_stellt_wieder_her_und_merkt_auf_100_Prozent()
        {
            string gemerkt = null;
            // At 150 % the stored 300x200 appears as 450x300 at the same position, while the value
            // saved on close is the unscaled 100 % size.
            Lesehilfe.Setze(150);
            try
            {
                using (var f = new Form())
                {
                    LesehilfeFenster.Anmelden(f);
                    FensterLage.Merken(f, () => "40;50;300;200;0", w => gemerkt = w);
                    f.Show();
                    Assert.Equal(new Rectangle(40, 50, 450, 300), f.Bounds);
                    f.Close();
                }
                Assert.Equal("40;50;300;200;0", gemerkt);
            }
            finally { Lesehilfe.Setze(100); }
        }

        [Theory]
        [InlineData("")]
        [InlineData("40;50;breit;200;0")]
        [InlineData("-9000;-9000;300;200;0")]
        [InlineData(null)]
        public void FensterLage_uebergeht_unbrauchbare_Werte(string wert)
        {
            using (var f = new Form { Size = new Size(321, 234) })
            {
                // The reader throws in the null row, and the writer throws if it is ever called.
                // Empty, non-numeric and far off-screen values, as well as a failing reader, must
                // all leave the 321x234 size unchanged.
                FensterLage.Merken(f, () => wert ?? throw new InvalidOperationException(), w => throw new InvalidOperationException(), true);
                f.Show();
                Assert.Equal(new Size(321, 234), f.Size);
                f.Close();
            }
        }

        [Fact]
        public void Rechenweg_als_Text_und_im_Erklaerfenster()
        {
            var weg = new Rechenweg { Titel = "Nutzlast", Bezug = "Feld 3", Kurz = "Kurz.", Regel = "Last mal Breite", Quelle = "Abschnitt 4", Ergebnis = "13 kN" };
            weg.Kriterien.Add("Breite über 4 m");
            weg.Kriterien.Add(" ");
            // The blank criterion must be dropped. The step with an empty expression shows only
            // its name and value, and Summe starts its line with "=".
            weg.Schritt("Last", "2 x 3", "6").Schritt("Ohne", "", "7").Summe("Summe", null, "13");
            Assert.Equal(string.Join(Environment.NewLine, "Nutzlast", "Feld 3", "", "Kurz.", "", "Regel (Abschnitt 4)", "Last mal Breite",
                "", "So entscheidet das Programm", "• Breite über 4 m", "", "Rechenweg mit deinen Werten",
                "  Last: 2 x 3 = 6", "  Ohne: 7", "= Summe: 13", "", "Ergebnis", "13 kN"), weg.AlsText());

            var zweiter = new Rechenweg { Titel = "Zweiter" };
            var gesehen = new List<string>();
            // There are two handlers for the two windows expected; the call with the empty array
            // must show nothing.
            for (int i = 0; i < 2; i++)
                Dialog.Bediene(f => f is Erklaerfenster, f =>
                {
                    var e = (Erklaerfenster)f;
                    gesehen.Add(e.Text + "|" + e.Gezeigt.Titel + "|" + (e.Teiler != null));
                    e.AcceptButton.PerformClick();
                });
            // With the null entry and the out-of-range index 7, the window must open on Zweiter
            // and show a Teiler. The single-entry call must show none.
            Erklaerfenster.Zeige(null, new[] { weg, null, zweiter }, 7, null);
            Erklaerfenster.Zeige(null, weg);
            Erklaerfenster.Zeige(null, new Rechenweg[0], 0, null);
            Assert.Equal(new[] { "Wie gerechnet?  Zweiter|Zweiter|True", "Wie gerechnet?  Nutzlast|Nutzlast|False" }, gesehen);
        }

        [Fact]
        public void Hinweistext_bricht_an_Leerstellen_um()
        {
            // A long text, a CRLF and a double space are followed by a 70-character word. The text
            // wraps within Zeilenlaenge, the double space collapses, and the unbreakable word
            // stays whole on its own line.
            string umbrochen = Hinweistext.Umbrechen(Lang + "\r\nNeuer  Absatz " + new string('x', 70));
            var zeilen = umbrochen.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.All(zeilen.Take(zeilen.Length - 2), z => Assert.True(z.Length <= Hinweistext.Zeilenlaenge));
            Assert.Equal(Lang, string.Join(" ", zeilen.Take(zeilen.Length - 2)));
            Assert.Equal("Neuer Absatz", zeilen[zeilen.Length - 2]);
            Assert.Equal(new string('x', 70), zeilen.Last());
            // Null input gives null.
            Assert.Null(Hinweistext.Umbrechen((string)null));
        }

        [Fact]
        public void Programmsymbol_und_Symbole_liefern_Bilder()
        {
            using (var f = new Form())
            {
                Programmsymbol.Setzen(f);
                // Ohne eingebettetes Symbol (die Testumgebung hat keine Startassembly) gilt das der Programmdatei.
                Assert.NotNull(Programmsymbol.Symbol);
                Assert.Same(Programmsymbol.Symbol, f.Icon);
            }
            // Bild(0) must return null.
            Assert.Null(Programmsymbol.Bild(0));

            // A request for 4 comes back as 8x8 and is the very instance returned for 8 in the
            // same colour. A different colour gives a new image.
            var bild = Symbole.Bild("settings", 4, Color.Red);
            Assert.Equal(new Size(8, 8), bild.Size);
            Assert.Same(bild, Symbole.Bild("settings", 8, Color.Red));
            Assert.NotSame(bild, Symbole.Bild("settings", 8, Color.Blue));
            Assert.False(Symbole.Gibt("gibt_es_nicht"));
        }
    }
}
