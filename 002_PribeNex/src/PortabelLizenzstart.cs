/*
 * Checks the portable license when the program starts. A valid license is returned at once, and
 * the start is reported to the license server in the background at most once per day and program
 * version. Any other status opens a modal activation window that offers two routes: online
 * activation, or a manual route with a request code and an activation code from a mail. Both
 * routes end in Uebernehmen, which checks the code and saves the license file, and only then sets
 * Ergebnis and closes with OK. Freischalten returns that data, or null when the user cancels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Der Programmstart der portablen Varianten: Lizenz prüfen und, falls nötig, ein kleines Freischaltfenster
    /// zeigen. Die Schrift wird mit <see cref="Lesehilfe"/> auf die eingestellte Größe gestreckt.
    /// </summary>
    public static class PortabelLizenzstart
    {
        /// <summary>
        /// Prüft die Portable Lizenz des Programms. Ist sie gültig, kommt das Ergebnis sofort zurück, und der Start
        /// wird im Hintergrund gemeldet. Ist sie es nicht, zeigt <see cref="Freischaltdialog"/>, warum, und bietet
        /// die Freischaltung an.
        /// </summary>
        public static PortabelLizenzDaten Pruefe(Portabeloptionen optionen)
        {
            // Null options or an empty product throw before anything is read, because the license
            // check, the marker file and the server calls all key on Produkt.
            if (optionen == null || string.IsNullOrEmpty(optionen.Produkt)) throw new ArgumentException("Produkt fehlt.", nameof(optionen));
            // daten is filled through the out parameter. For a status other than valid it is
            // passed on as the previous license, and the code below treats it as possibly null.
            var status = PortabelLizenz.Pruefe(optionen.Produkt, out var daten);
            Schreibe(optionen, "Portable Lizenz: " + status);
            if (status == PortabelStatus.Gueltig)
            {
                // Not awaited: the report runs on the thread pool, so a slow or missing network
                // never delays the return.
                MeldeWennFaellig(optionen);
                return daten;
            }
            // Every status other than Gueltig leads to the dialog, so the caller gets either fresh
            // license data or null.
            return Freischalten(optionen, status, daten);
        }

        /// <summary>
        /// Zeigt das Freischaltfenster und gibt die neue Lizenz zurück, wenn die Freischaltung gelungen ist.
        /// </summary>
        /// <param name="anlass">Warum gerade nachgefragt wird.</param>
        /// <param name="bisher">Die bisherige, ungültige Lizenz, falls es eine gab; ihr Name und ihre E-Mail-Adresse stehen vor.</param>
        public static PortabelLizenzDaten Freischalten(Portabeloptionen optionen, PortabelStatus anlass, PortabelLizenzDaten bisher)
        {
            // The using block disposes the form, including its ToolTip, after the modal loop ends.
            // Ergebnis is read before that happens, and the returned data object outlives the
            // form.
            using (var dialog = new Freischaltdialog(optionen, anlass, bisher))
            {
                // OK is set only in Uebernehmen, after the license file was written. Abbrechen,
                // Escape and the title bar close button all end with a different result.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    Schreibe(optionen, "Portable Lizenz: freigeschaltet für " + dialog.Ergebnis.Kennung);
                    return dialog.Ergebnis;
                }
            }
            // Reached for every result other than OK, so the caller must handle a null return.
            Schreibe(optionen, "Portable Lizenz: Freischaltung abgebrochen.");
            return null;
        }

        /// <summary>
        /// Der Satz über dem Freischaltformular, in einfachen Worten.
        /// </summary>
        public static string Anlasstext(PortabelStatus anlass, PortabelLizenzDaten bisher)
        {
            // Gueltig and any status not listed here give an empty string. The dialog uses that to
            // skip the hint paragraph and the prefill of name and e-mail.
            switch (anlass)
            {
                case PortabelStatus.AndereAnmeldung:
                    // bisher?. keeps a missing previous license from throwing: its Kennung then
                    // concatenates as empty text. The name in parentheses appears only when it is
                    // non-empty.
                    return "Die Lizenz neben dem Programm gehört zur Windows-Anmeldung " + bisher?.Kennung +
                        (string.IsNullOrEmpty(bisher?.Name) ? "" : " (" + bisher.Name + ")") +
                        ". Du bist als " + PortabelLizenz.Kennung +
                        " angemeldet. Hat sich deine Anmeldung geändert, schalte mit derselben E-Mail-Adresse neu frei, dann gehen deine Daten wieder auf.";
                case PortabelStatus.Abgelaufen:
                    // The date is formatted as two-digit day, two-digit month and four-digit year.
                    // If bisher or GueltigBis is null, the date part is simply empty.
                    return "Deine Lizenz ist am " + bisher?.GueltigBis?.ToString("dd.MM.yyyy") + " abgelaufen. Schalte neu frei.";
                case PortabelStatus.Beschaedigt:
                    return "Die Lizenzdatei neben dem Programm ist beschädigt oder unvollständig. Schalte neu frei.";
                case PortabelStatus.AnderesProgramm:
                    return "Die Lizenzdatei neben dem Programm gehört zu einem anderen Programm. Schalte neu frei.";
                default:
                    return string.Empty;
            }
        }

        // ---------------------------------------------------------------------
        // Der stille Kontakt zum Lizenzserver beim Start
        // ---------------------------------------------------------------------

        /// <summary>
        /// Meldet den Start dieses Tages und dieser <b>Programmversion</b> im Hintergrund, damit das Programm sofort
        /// erscheint und auch ohne Internet nutzbar bleibt. Merker in <see cref="PortabelLizenz.Programmordner"/>,
        /// Inhalt Datum + Version; er wird nur nach einer gelungenen Meldung geschrieben.
        /// </summary>
        internal static void MeldeWennFaellig(Portabeloptionen optionen)
        {
            // The outer try covers building the stamp, the marker path and reading the marker. Any
            // exception there skips the report for this start.
            try
            {
                // The stamp joins today's date and the program version with '|'. A new day or a
                // new version therefore no longer matches the stored marker and triggers a report
                // again.
                string stand = DateTime.Today.ToString("yyyy-MM-dd") + "|" + Anwendung.Programmversion;
                // Null when the path cannot be built. The marker check is then skipped and a
                // report is sent on every start.
                string merker = Meldedatei(optionen.Produkt);
                // Trim tolerates a trailing line break in the file. Only an exact match with
                // today's stamp means this day and version were already reported.
                if (merker != null && System.IO.File.Exists(merker) && System.IO.File.ReadAllText(merker).Trim() == stand) return;
                // The task is never awaited, so every exception is caught inside it and no faulted
                // task is left behind.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // ConfigureAwait(false) keeps the continuation on the thread pool. Nothing
                        // after it touches the UI.
                        await PortabelLizenz.MeldeAsync(optionen.Produkt).ConfigureAwait(false);
                        // The marker is written only after MeldeAsync completed without throwing,
                        // so a failed report is retried on the next start.
                        if (merker != null) System.IO.File.WriteAllText(merker, stand);
                    }
                    catch { /* still */ }
                });
            }
            catch { /* nicht schreibbar: diesmal keine Meldung */ }
        }

        /// <summary>
        /// Builds the marker path in the program folder from the product name plus ".meldung". Any
        /// exception, for example from Programmordner or from invalid path characters, becomes
        /// null.
        /// </summary>
        private static string Meldedatei(string produkt)
        {
            try { return System.IO.Path.Combine(PortabelLizenz.Programmordner, produkt + ".meldung"); }
            catch { return null; }
        }

        internal static void Schreibe(Portabeloptionen optionen, string zeile)
        {
            // The log callback is optional. Its exceptions are swallowed so that logging can
            // interrupt neither the start nor the dialog.
            try { optionen.Protokoll?.Invoke(zeile); } catch { /* ohne Belang */ }
        }

        // ---------------------------------------------------------------------
        // Das Freischaltfenster
        // ---------------------------------------------------------------------

        /// <summary>
        /// Das Freischaltfenster: Name, E-Mail-Adresse und die beiden Wege, Freischalten über das Internet und
        /// manuell über die Produktseite. Bei der manuellen Freischaltung zeigt das Fenster den Anfragecode,
        /// der die Windows-Anmeldung trägt, und nimmt den Freischaltcode aus der Mail entgegen.
        /// </summary>
        private sealed class Freischaltdialog : Form
        {
            private readonly Portabeloptionen optionen;
            private readonly string programm;
            private readonly TextBox feldName = new TextBox { MaxLength = 128 };
            private readonly TextBox feldEmail = new TextBox { MaxLength = 254 };
            /// <summary>
            /// Read-only but reachable with Tab, so the user can select the request code. The
            /// offline hint after a network error also moves focus here.
            /// </summary>
            private readonly TextBox feldAnfrage = new TextBox { ReadOnly = true, TabStop = true };
            private readonly TextBox feldCode = new TextBox { MaxLength = 2000 };
            /// <summary>
            /// Hidden until Melde shows the first message; one label holds only the latest message.
            /// </summary>
            private readonly Label status = new Label { AutoSize = true, Visible = false };
            private readonly Button knopfFreischalten = new Button { Text = "Freischalten" };
            private readonly Button knopfKopieren = new Button { Text = "Kopieren" };
            private readonly Button knopfSeite = new Button { Text = "Produktseite öffnen" };
            private readonly Button knopfCode = new Button { Text = "Code übernehmen" };
            /// <summary>
            /// With DialogResult Cancel, a click on this button ends ShowDialog without a handler.
            /// CancelButton below maps Escape to it.
            /// </summary>
            private readonly Button knopfAbbrechen = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            /// <summary>
            /// The long hints stay visible for 20 seconds and appear after 400 milliseconds.
            /// </summary>
            private readonly ToolTip hinweise = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400 };

            /// <summary>Die frische Lizenz, wenn das Freischalten gelungen ist; sonst nichts.</summary>
            public PortabelLizenzDaten Ergebnis { get; private set; }

            /// <summary>
            /// Builds the whole window as one vertical TableLayoutPanel. Every pixel size goes
            /// through Lesehilfe.Skaliere, so the layout grows together with the font factor.
            /// </summary>
            public Freischaltdialog(Portabeloptionen optionen, PortabelStatus anlass, PortabelLizenzDaten bisher)
            {
                this.optionen = optionen;
                // An empty Programmname falls back to Produkt for the title and texts.
                programm = string.IsNullOrEmpty(optionen.Programmname) ? optionen.Produkt : optionen.Programmname;
                Text = programm + " freischalten";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = true;
                Programmsymbol.Setzen(this);
                StartPosition = FormStartPosition.CenterScreen;
                // Scaling is done by hand through Lesehilfe, so WinForms must not rescale the
                // controls a second time by font or DPI.
                AutoScaleMode = AutoScaleMode.None;
                BackColor = Color.White;
                // The dialog font is the system message box font, multiplied by Lesehilfe.Faktor.
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, SystemFonts.MessageBoxFont.Size * Lesehilfe.Faktor);
                // Together with GrowAndShrink, the window takes exactly the size of its content.
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                CancelButton = knopfAbbrechen;

                // breite is the wrap width for every text paragraph; the other widths are derived
                // from it.
                int breite = Lesehilfe.Skaliere(560);
                int abstand = Lesehilfe.Skaliere(10);

                // Creates a paragraph label that wraps at breite, since a MaximumSize height of 0
                // leaves the height unbounded. A title is bold at 1.2 times the size. The label
                // gets a top margin of oben and half the spacing below, for example 5 when abstand
                // is 10.
                Label Absatz(string inhalt, bool fett = false, Color? farbe = null, int oben = 0)
                {
                    var absatz = new Label { Text = inhalt, AutoSize = true, MaximumSize = new Size(breite, 0) };
                    absatz.Font = fett ? new Font(Font.FontFamily, Font.Size * 1.2f, FontStyle.Bold) : Font;
                    absatz.ForeColor = farbe ?? Color.FromArgb(27, 31, 35);
                    absatz.Margin = new Padding(0, oben, 0, abstand / 2);
                    return absatz;
                }

                // Grey for secondary texts such as the login line and the privacy note.
                var erlaeutert = Color.FromArgb(90, 96, 102);
                int ohne = Lesehilfe.Skaliere(3);
                // Rows indented by ohne get the width voll, so their right edge lines up with the
                // text paragraphs.
                int voll = breite - ohne;
                var gestapelt = new TableLayoutPanel
                {
                    ColumnCount = 1,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(Lesehilfe.Skaliere(20)),
                    Location = new Point(0, 0)
                };
                // A single auto-size column stacks all parts from top to bottom.
                gestapelt.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                var titel = Absatz(programm + " freischalten", true, null);
                var untertitel = Absatz(programm + " läuft ohne Installation, auch vom USB-Stick. Du schaltest es einmal frei, danach startet es an jedem Rechner, an dem du dich mit deiner Windows-Anmeldung anmeldest.", false, null);
                gestapelt.Controls.Add(titel);
                gestapelt.Controls.Add(untertitel);
                hinweise.SetToolTip(untertitel, "Die Lizenz liegt danach als Datei " + optionen.Produkt + ".lizenz neben dem Programm.");

                // An empty text means no hint paragraph and no prefill.
                string anlasstext = PortabelLizenzstart.Anlasstext(anlass, bisher);
                if (anlasstext.Length > 0)
                {
                    var hinweis = Absatz(anlasstext, false, Color.FromArgb(157, 93, 0), abstand / 2);
                    gestapelt.Controls.Add(hinweis);
                    hinweise.SetToolTip(hinweis, "Warum das Programm gerade nach einer Freischaltung fragt.");
                    // Name and e-mail are prefilled from the previous license only when there is a
                    // reason text and a previous license, so the user can reactivate with the same
                    // address.
                    if (bisher != null)
                    {
                        feldName.Text = bisher.Name;
                        feldEmail.Text = bisher.Email;
                    }
                }

                // A two-column grid, with labels on the left and input fields on the right.
                var persoenlich = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, abstand, 0, 0) };
                persoenlich.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                persoenlich.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                var statsname = new Label { Text = "Name", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, abstand, 0) };
                var statsmail = new Label { Text = "E-Mail-Adresse", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, abstand, 0) };
                // The fonts must be set before PreferredWidth is read on the next line.
                statsname.Font = statsmail.Font = Font;
                // The fields fill the rest of breite after the widest label and the gap. For
                // example, with breite 560, a widest label of 100 and abstand 10, each field is
                // 450 wide.
                int eingabe = breite - Math.Max(statsname.PreferredWidth, statsmail.PreferredWidth) - abstand;
                feldName.Width = feldEmail.Width = eingabe;
                feldName.Margin = feldEmail.Margin = new Padding(0, 0, 0, abstand / 2);
                persoenlich.Controls.Add(statsname, 0, 0);
                persoenlich.Controls.Add(feldName, 1, 0);
                persoenlich.Controls.Add(statsmail, 0, 1);
                persoenlich.Controls.Add(feldEmail, 1, 1);
                gestapelt.Controls.Add(persoenlich);
                hinweise.SetToolTip(statsname, "Dein Name. Er steht danach in der Titelleiste des Programms.");
                hinweise.SetToolTip(feldName, "Dein Name. Er steht danach in der Titelleiste des Programms.");
                string mailhinweis = "An diese Adresse geht der Freischaltcode, wenn du ohne Internet freischaltest oder deine Windows-Anmeldung wechselt. "
                    + "Mit derselben Adresse bekommst du später dieselbe Lizenz und deine Daten wieder.";
                hinweise.SetToolTip(statsmail, mailhinweis);
                hinweise.SetToolTip(feldEmail, mailhinweis);

                var anmeldung = Absatz("Deine Windows-Anmeldung: " + PortabelLizenz.Kennung, false, erlaeutert);
                gestapelt.Controls.Add(anmeldung);
                hinweise.SetToolTip(anmeldung, "Das Programm liest sie selbst. An sie wird die Lizenz gebunden: Mit einer anderen Anmeldung startet es nicht, auch nicht mit deinem Stick.");

                // The line break puts the address on its own line below the sentence.
                string datenschutz = "Name, E-Mail-Adresse und Windows-Anmeldung werden auf dem Lizenzserver gespeichert, damit du deine kostenlose Lizenz bekommst und sie nach einem Kontowechsel wieder holen kannst. Wir verwenden die Adresse nicht für Werbung und geben sie nicht weiter. Näheres unter\nhttps://lizenzserver.example/datenschutz/";
                var hinweisdatenschutz = new LinkLabel
                {
                    Text = datenschutz,
                    AutoSize = true,
                    MaximumSize = new Size(breite, 0),
                    ForeColor = erlaeutert,
                    LinkColor = Color.FromArgb(0, 103, 192),
                    Margin = new Padding(0, 0, 0, abstand)
                };
                // The link area is found by searching for the same literal, so only the address is
                // clickable. The literal must stay identical in the text and in this search.
                hinweisdatenschutz.LinkArea = new LinkArea(datenschutz.IndexOf("https://lizenzserver.example/datenschutz/", StringComparison.Ordinal), "https://lizenzserver.example/datenschutz/".Length);
                // When the browser cannot be opened, Oeffne shows the address in the status line
                // instead.
                hinweisdatenschutz.LinkClicked += (s, e) => Oeffne("https://lizenzserver.example/datenschutz/");
                gestapelt.Controls.Add(hinweisdatenschutz);
                hinweise.SetToolTip(hinweisdatenschutz, "Öffnet die Datenschutzerklärung von lizenzserver.example im Browser.");

                Knopfstil.Anwenden(knopfFreischalten, "key", Knopfart.Haupt, null);
                // The handler is an async lambda, so the window keeps responding while the server
                // request runs.
                knopfFreischalten.Click += async (s, e) => await OnlineFreischalten();
                var reihe = Reihe(abstand, knopfFreischalten);
                // The left indent ohne matches the indent of the other rows and of the separator
                // line.
                reihe.Margin = new Padding(ohne, 0, 0, 0);
                gestapelt.Controls.Add(reihe);
                hinweise.SetToolTip(knopfFreischalten, "Holt deine Lizenz über das Internet vom Lizenzserver und legt sie neben das Programm.");

                // Status messages wrap at the same width as the paragraphs.
                status.MaximumSize = new Size(breite, 0);
                status.Margin = new Padding(0, abstand / 2, 0, 0);
                gestapelt.Controls.Add(status);
                hinweise.SetToolTip(status, "Was bei der Freischaltung zuletzt passiert ist.");

                // A one-pixel line of width voll separates the online route from the offline
                // route.
                var trennlinie = new Label { AutoSize = false, Height = 1, Width = voll, BackColor = Color.FromArgb(214, 218, 222), Margin = new Padding(ohne, abstand, 0, abstand) };
                gestapelt.Controls.Add(trennlinie);

                var ohneInternet = Absatz("Kein Internet an diesem Rechner?", true, null);
                // Overrides the 1.2 factor from Absatz, so this heading is only slightly larger
                // than the body text.
                ohneInternet.Font = new Font(Font.FontFamily, Font.Size * 1.05f, FontStyle.Bold);
                gestapelt.Controls.Add(ohneInternet);
                var anleitung = Absatz("1. Öffne die Produktseite an einem Gerät mit Internet, auch am Handy.\n2. Gib dort Name, E-Mail-Adresse und diesen Anfragecode ein.\n3. Füge den Freischaltcode aus der Mail hier unten ein.", false, null);
                gestapelt.Controls.Add(anleitung);
                hinweise.SetToolTip(anleitung, "So schaltest du frei, wenn die Firma das Programm nicht ins Internet lässt. Die Produktseite: " + optionen.Produktseite);

                // The request code is computed once, when the window is built.
                feldAnfrage.Text = PortabelLizenz.Anfragecode();
                // Monospace keeps the code easy to read and to type on another device.
                feldAnfrage.Font = new Font(FontFamily.GenericMonospace, Font.Size * 1.15f);
                feldAnfrage.BackColor = Color.FromArgb(243, 245, 247);
                Knopfstil.Anwenden(knopfKopieren, "copy", Knopfart.Neben, null);
                Knopfstil.Anwenden(knopfSeite, "open", Knopfart.Neben, null);
                knopfKopieren.Click += (s, e) => Kopieren();
                knopfSeite.Click += (s, e) => Oeffne(optionen.Produktseite);
                // Field and buttons in one row. The field gets its width only once the button
                // widths are known.
                var anfragezeile = Reihe(abstand, feldAnfrage, knopfKopieren, knopfSeite);
                anfragezeile.Margin = new Padding(ohne, 0, 0, 0);
                gestapelt.Controls.Add(anfragezeile);
                hinweise.SetToolTip(feldAnfrage, "Dein Anfragecode. Er enthält deine Windows-Anmeldung, damit der Freischaltcode genau für sie gilt.");
                hinweise.SetToolTip(knopfKopieren, "Kopiert den Anfragecode in die Zwischenablage.");
                hinweise.SetToolTip(knopfSeite, "Öffnet die Produktseite im Browser: " + optionen.Produktseite);

                // The top margin abstand separates the code field from the request row.
                var mailfeld = Absatz("Freischaltcode aus der Mail", false, null, abstand);
                gestapelt.Controls.Add(mailfeld);
                Knopfstil.Anwenden(knopfCode, "checkmark", Knopfart.Neben, null);
                knopfCode.Click += (s, e) => CodeUebernehmen();
                var codezeile = Reihe(abstand, feldCode, knopfCode);
                codezeile.Margin = new Padding(ohne, 0, 0, 0);
                gestapelt.Controls.Add(codezeile);
                hinweise.SetToolTip(mailfeld, "Die lange Zeile aus der Mail mit dem Betreff „Dein Freischaltcode für " + programm + "“.");
                hinweise.SetToolTip(feldCode, "Füge hier die ganze Zeile aus der Mail ein, am besten mit Strg+V.");
                hinweise.SetToolTip(knopfCode, "Prüft den Freischaltcode und legt die Lizenz neben das Programm.");

                Knopfstil.Anwenden(knopfAbbrechen, "dismiss", Knopfart.Neben, null);
                var unten = Reihe(abstand, knopfAbbrechen);
                // The right anchor aligns the cancel row with the right edge of the column.
                unten.Anchor = AnchorStyles.Right;
                unten.Margin = new Padding(0, abstand * 2, 0, 0);
                gestapelt.Controls.Add(unten);
                hinweise.SetToolTip(knopfAbbrechen, "Schließt das Programm ohne Freischaltung.");

                // Each button gets the width that Knopfstil.NoetigeBreite measures, and a height
                // of two text lines plus a scaled 4 pixels.
                foreach (var knopf in new[] { knopfFreischalten, knopfKopieren, knopfSeite, knopfCode, knopfAbbrechen })
                {
                    // The rows are not in the window yet, so the buttons get the dialog font before
                    // they are measured; otherwise they would measure with the default font.
                    knopf.Font = Font;
                    knopf.Width = Knopfstil.NoetigeBreite(knopf);
                    knopf.Height = Font.Height * 2 + Lesehilfe.Skaliere(4);
                }
                // The request field fills what remains of voll after both buttons and two gaps:
                // its own right margin and the margin of Kopieren. For example, 557 minus 100, 180
                // and 20 is 257.
                feldAnfrage.Width = voll - knopfKopieren.Width - knopfSeite.Width - 2 * abstand;
                // Same rule with one button and one gap.
                feldCode.Width = voll - knopfCode.Width - abstand;
                // The top margin centres the text boxes against the taller buttons, for example
                // (48 − 28) / 2 = 10. The right margin abstand is the gap, because Reihe leaves
                // TextBox margins untouched.
                feldAnfrage.Margin = feldCode.Margin = new Padding(0, (knopfCode.Height - feldCode.PreferredHeight) / 2, abstand, 0);
                // The panel is added only after all sizes are set, so it is laid out once with the
                // final widths.
                Controls.Add(gestapelt);
                // Enter normally starts online activation. While the code field has focus, Enter
                // accepts the code instead, and leaving the field restores the default.
                AcceptButton = knopfFreischalten;
                feldCode.Enter += (s, e) => AcceptButton = knopfCode;
                feldCode.Leave += (s, e) => AcceptButton = knopfFreischalten;
                // An empty name gets focus first. With a prefilled name, focus goes to the e-mail
                // field.
                Shown += (s, e) => (feldName.Text.Length == 0 ? feldName : feldEmail).Focus();
            }

            /// <summary>Eine Zeile von Bedienelementen, durch gleichen Abstand getrennt.</summary>
            private static FlowLayoutPanel Reihe(int abstand, params Control[] teile)
            {
                // WrapContents false keeps the row on one line, and AutoSize lets it take the
                // width of its parts.
                var reihe = new FlowLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = false,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                for (int i = 0; i < teile.Length; i++)
                {
                    // Every part except the last gets abstand as its right margin. TextBoxes keep
                    // the margin their caller sets.
                    if (!(teile[i] is TextBox))
                        teile[i].Margin = new Padding(0, 0, i < teile.Length - 1 ? abstand : 0, 0);
                    reihe.Controls.Add(teile[i]);
                }
                return reihe;
            }

            /// <summary>
            /// Red marks an error and green any other message.
            /// </summary>
            private void Melde(string text, bool fehler)
            {
                status.Text = text;
                status.ForeColor = fehler ? Color.FromArgb(196, 43, 28) : Color.FromArgb(15, 123, 15);
                status.Visible = true;
            }

            /// <summary>
            /// Fragt den Lizenzserver nach einer Lizenz. Name und E-Mail-Adresse prüft das Fenster vorher grob.
            /// </summary>
            private async System.Threading.Tasks.Task OnlineFreischalten()
            {
                string name = feldName.Text.Trim();
                string email = feldEmail.Text.Trim();
                int am = email.IndexOf('@');
                if (name.Length == 0) { Melde("Gib bitte deinen Namen ein.", true); feldName.Focus(); return; }
                if (am <= 0 || email.IndexOf('.', am) <= am + 1 || email.EndsWith(".")) { Melde("Gib bitte eine gültige E-Mail-Adresse ein.", true); feldEmail.Focus(); return; }
                // Disabling the button prevents a second request while one is running; the finally
                // block turns it back on.
                knopfFreischalten.Enabled = false;
                UseWaitCursor = true;
                Melde("Ich frage den Lizenzserver …", false);
                try
                {
                    // Without ConfigureAwait, the continuation returns to the UI thread, so the
                    // status label and focus can be changed directly.
                    var antwort = await PortabelLizenz.FreischaltenAsync(optionen.Produkt, name, email);
                    // On "ok", the returned license goes through the same check and save as a code
                    // pasted from the mail.
                    if (antwort.Status == "ok") { Uebernehmen(antwort.Lizenz); return; }
                    // On "gesendet", the code went by mail to antwort.An. Focusing the code field
                    // also switches Enter to accepting the code.
                    if (antwort.Status == "gesendet")
                    {
                        Melde("Deine Lizenz gehörte bisher zu einer anderen Windows-Anmeldung. "
                            + "Damit niemand mit deiner Adresse an deine Daten kommt, ging der Freischaltcode "
                            + "per Mail an " + antwort.An + ". Füge ihn unten ein.", false);
                        feldCode.Focus();
                        return;
                    }
                    // Any other server status is shown with the server's reason, or with a general
                    // refusal text.
                    Melde(antwort.Grund ?? "Der Lizenzserver hat die Freischaltung abgelehnt.", true);
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException || ex is System.Net.WebException)
                {
                    // Only connection errors and cancellation, for example by a timeout, are
                    // caught here; other exception types are not.
                    PortabelLizenzstart.Schreibe(optionen, "Portable Lizenz: keine Verbindung, " + ex.Message);
                    Melde("Der Lizenzserver ist von diesem Rechner aus nicht erreichbar. "
                        + "Nimm den Weg ohne Internet unten.", true);
                    // Focus moves to the request code to point the user to the offline route.
                    feldAnfrage.Focus();
                }
                finally
                {
                    knopfFreischalten.Enabled = true;
                    UseWaitCursor = false;
                }
            }

            private void CodeUebernehmen()
            {
                // The text is trimmed only for this empty check; Uebernehmen receives it as
                // entered.
                if (feldCode.Text.Trim().Length == 0) { Melde("Füge zuerst den Freischaltcode aus der Mail ein.", true); feldCode.Focus(); return; }
                Uebernehmen(feldCode.Text);
            }

            /// <summary>Prüft einen Code und schließt das Fenster erst, wenn die Lizenz sicher geschrieben wurde.</summary>
            private void Uebernehmen(string code)
            {
                // PruefeCode classifies the code and returns the decoded license through daten.
                var status = PortabelLizenz.PruefeCode(code, optionen.Produkt, out var daten);
                switch (status)
                {
                    case PortabelStatus.AndereAnmeldung:
                        Melde("Dieser Code gilt für die Windows-Anmeldung " + daten.Kennung +
                            ". Du bist als " + PortabelLizenz.Kennung +
                            " angemeldet. Fordere einen Code mit dem Anfragecode dieses Rechners an.", true);
                        return;
                    case PortabelStatus.AnderesProgramm:
                        Melde("Dieser Code gehört zu " + daten.Produkt + ", nicht zu " + programm + ".", true);
                        return;
                    case PortabelStatus.Abgelaufen:
                        Melde("Dieser Code ist abgelaufen. Fordere bitte einen neuen an.", true);
                        return;
                    case PortabelStatus.Gueltig:
                        try
                        {
                            // What is saved is daten.Code, the code as carried by the checked
                            // license data.
                            PortabelLizenz.Speichere(optionen.Produkt, daten.Code);
                        }
                        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                        {
                            // Only I/O and access errors are shown. The window stays open, so the
                            // user can move the program and try again.
                            Melde("Die Lizenzdatei ließ sich nicht neben das Programm schreiben: " + ex.Message
                                + " Ist der Stick schreibgeschützt oder liegt das Programm in einem geschützten Ordner?", true);
                            return;
                        }
                        // Ergebnis must be set before the dialog result, because Freischalten
                        // reads it right after ShowDialog returns OK.
                        Ergebnis = daten;
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    // Beschaedigt and any other status end up here.
                    default:
                        Melde("Der Code ist nicht vollständig oder verändert. Kopiere die ganze Zeile aus der Mail noch einmal.", true);
                        return;
                }
            }

            private void Kopieren()
            {
                // The clipboard can throw when another process holds it, so the error is shown in
                // the status line.
                try { Clipboard.SetText(feldAnfrage.Text); Melde("Der Anfragecode ist in der Zwischenablage.", false); }
                catch (Exception ex) { Melde("Kopieren ging nicht: " + ex.Message, true); }
            }

            private void Oeffne(string adresse)
            {
                // UseShellExecute true lets the shell open the address in the default browser.
                // Without it, Process.Start would try to run the address as a program file.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adresse) { UseShellExecute = true }); }
                catch { Melde("Der Browser ließ sich nicht öffnen. Die Adresse lautet " + adresse, true); }
            }

            protected override void Dispose(bool disposing)
            {
                // The ToolTip was created without a component container, so the form does not
                // dispose it by itself.
                if (disposing) hinweise.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
