/*
 * Runs the license check at program start and returns whether the program may continue. Pruefe
 * first requires the config file. If no license is stored, it tries to take over a license stored
 * under a former product name, otherwise it asks for an email in a dialog and registers it online.
 * Only after that does it query the server and map the result to true or false. Every server call
 * runs on a pool task and is awaited for at most WarteSekunden, so the calling thread blocks but
 * returns after the timeout. Messages go through Melde and log lines through Schreibe. The email
 * dialog is built in code by FrageEmail, gets its header from Kopfbereich or Programmkopf, and is
 * laid out by OrdneAn.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Alle im Lizenzdialog gezeigten Texte. Ein Programm darf sie vor dem Aufruf ersetzen.
    /// </summary>
    public sealed class Lizenztexte
    {
        /// <summary>Überschrift des Dialogs, in dem nach der E-Mail gefragt wird.</summary>
        public string TitelRegistrierung = "Lizenzregistrierung";

        /// <summary>Titel der Hinweismeldungen.</summary>
        public string TitelHinweis = "Lizenz";

        /// <summary>Titel des Fensters bei der Testversion.</summary>
        public string TitelTestversion = "Testversion";

        /// <summary>Titel der Fehlermeldungen.</summary>
        public string TitelFehler = "Lizenz";

        /// <summary>
        /// Label text shown directly above the email input box.
        /// </summary>
        public string EmailFrage = "Deine E-Mail-Adresse";

        /// <summary>Kopfzeilen des Registrierungsdialogs, ersetzbar wie alle Texte hier.</summary>
        public string TitelKopf = "Lizenz registrieren";
        /// <summary>
        /// Second line under TitelKopf in the dialog header.
        /// </summary>
        public string UnterzeileKopf = "Einmalig und kostenlos, danach startet das Programm.";
        /// <summary>
        /// Tooltip shared by the email label and the input box.
        /// </summary>
        public string HinweisEingabe = "An diese Adresse wird die kostenlose Lizenz gebunden. Sie bleibt bei mir und geht an niemanden weiter.";

        /// <summary>Tooltip des Registrieren Knopfs.</summary>
        public string HinweisRegistrieren = "Holt die kostenlose Lizenz und startet danach das Programm.";
        /// <summary>
        /// Tooltip of the cancel button.
        /// </summary>
        public string HinweisAbbrechen = "Schließt das Fenster, ohne zu registrieren. Das Programm startet dann nicht.";

        /// <summary>Tooltip des Datenschutz Links.</summary>
        public string HinweisDatenschutz = "Öffnet die Datenschutzerklärung auf lizenzdienst.example im Browser.";

        /// <summary>
        /// FrageEmail appends a line break and DatenschutzUrl to this text, and only that URL
        /// becomes the link.
        /// </summary>
        public string Datenschutzhinweis = "Deine E-Mail-Adresse und eine Gerätekennung werden gespeichert, um dir eine kostenlose Lizenz zuzuteilen. Wir verwenden die Adresse nicht für Werbung und geben sie nicht weiter. Näheres unter";
        public string Registrieren = "Registrieren";
        public string Abbrechen = "Abbrechen";
        public string EmailUngueltig = "Bitte gib eine gültige E-Mail-Adresse ein.";
        public string KonfigurationFehlt = "Die Datei lizenzconfig.bin fehlt neben dem Programm. Ohne sie lässt sich die Lizenz nicht prüfen.\n\nBitte installiere das Programm neu.";
        public string RegistrierungZeitueberschreitung = "Die Registrierung konnte nicht abgeschlossen werden, der Lizenzserver hat nicht rechtzeitig geantwortet.\n\nBitte prüfe die Internetverbindung und starte das Programm erneut.";
        /// <summary>
        /// {0} receives the reason returned with a failed registration.
        /// </summary>
        public string RegistrierungFehlgeschlagen = "Die Registrierung ist fehlgeschlagen.\n\n{0}";
        public string PruefungZeitueberschreitung = "Der Lizenzserver hat nicht rechtzeitig geantwortet.\n\nBitte prüfe die Internetverbindung und starte das Programm erneut.";
        /// <summary>
        /// Shown only when StartenOhneServerantwort is set; otherwise PruefungZeitueberschreitung
        /// is used.
        /// </summary>
        public string PruefungZeitueberschreitungStartet = "Der Lizenzserver hat nicht rechtzeitig geantwortet. Das Programm startet trotzdem.\n\nBitte prüfe die Internetverbindung.";

        /// <summary>Hinweis im Fensterkopf der Testversion.</summary>
        public string TestversionAktiv = "Die Testversion ist aktiv.";

        /// <summary>Datumsanzeige im Fensterkopf, das Datum wird vor der Anzeige eingesetzt.</summary>
        public string GueltigBis = "Gültig bis {0}.";

        /// <summary>Meldung bei abgelaufener Lizenz.</summary>
        public string Abgelaufen = "Deine Lizenz ist abgelaufen.\n\nBitte wende dich an den Support.";
        public string ProduktUnbekannt = "Der Lizenzserver kennt dieses Programm nicht.\n\nBitte wende dich an den Support.";
        public string NichtGefunden = "Für diesen Rechner wurde keine Lizenz gefunden.\n\nBitte wende dich an den Support.";
        /// <summary>
        /// {0} receives either an exception message or the Grund of the server result.
        /// </summary>
        public string PruefungFehler = "Die Lizenz konnte nicht geprüft werden.\n\n{0}\n\nBitte prüfe die Internetverbindung und starte das Programm erneut.";
    }

    /// <summary>
    /// Einstellungen für die Lizenzprüfung beim Programmstart.
    /// </summary>
    public sealed class Lizenzstartoptionen
    {
        /// <summary>Lässt den Start zu, wenn der Server nicht rechtzeitig antwortet.</summary>
        public bool StartenOhneServerantwort;

        /// <summary>Namen früherer Produkte des Programms, deren gespeicherte Lizenz auf den neuen Namen übernommen wird.</summary>
        public string[] AlteNamen;

        /// <summary>Ein Programm kann die Texte einzeln ersetzen, unangetastete bleiben deutsch.</summary>
        public Lizenztexte Texte = new Lizenztexte();

        /// <summary>Maximale Wartezeit auf einzelne Antworten des Lizenzservers in Sekunden.</summary>
        public int WarteSekunden = 15;

        /// <summary>Ersatz für MessageBox.Show, alle Meldungen des Lizenzdialogs.</summary>
        public Action<string, string, MessageBoxIcon> Melden;

        /// <summary>
        /// Darf das Fenster, die beiden Schaltflächen und den Datenschutzhinweis gestalten.
        /// Ist es gesetzt, zeigt der Kopf das Symbol des Programms statt des Marken-Logos.
        /// </summary>
        public Action<Form, Button, Button, LinkLabel> Gestalten;

        /// <summary>Protokolliert den Ablauf der Lizenzprüfung.</summary>
        public Action<string> Protokoll;
    }

    /// <summary>
    /// Lizenzprüfung beim Programmstart: findet keine Lizenz, wird sie hier erworben und danach erst geprüft.
    /// </summary>
    public static class Lizenzstart
    {
        /// <summary>
        /// Appended to the privacy note in the dialog and opened through the shell when the link is
        /// clicked.
        /// </summary>
        public const string DatenschutzUrl = "https://lizenzdienst.example/datenschutz/";

        /// <summary>
        /// Prüft die Lizenz des Rechners, registriert bei Bedarf kostenlos. Rückgabe ist der
        /// Erfolg, danach startet das aufrufende Programm.
        /// </summary>
        /// <param name="optionen">Einstellungen der Prüfung, null für die Vorgaben.</param>
        public static bool Pruefe(Lizenzstartoptionen optionen, out bool istTestversion)
        {
            // Null options or null texts fall back to the defaults, so a caller may pass null for
            // either.
            optionen = optionen ?? new Lizenzstartoptionen();
            var r = optionen.Texte ?? new Lizenztexte();
            istTestversion = false;

            // Without the config file the check ends before any registry or network access, and
            // istTestversion stays false.
            if (!File.Exists(OnlineLicenseManager.LizenzKonfigPfadVoll))
            {
                Melde(optionen, r.KonfigurationFehlt, r.TitelFehler, MessageBoxIcon.Error);
                Schreibe(optionen, "Lizenz: lizenzconfig.bin fehlt unter " + OnlineLicenseManager.LizenzKonfigPfadVoll);
                return false;
            }

            try
            {
                // Short-circuit order matters: a stored license skips the takeover and the dialog,
                // and a successful takeover skips the dialog. Only when all three fail does the
                // start stop.
                if (OnlineLicenseManager.LadeLizenzInfo() == null && !UebernimmAlteLizenz(optionen) && !Registriere(optionen, r))
                {
                    return false;
                }

                // Task.Run moves the async check onto a pool thread, so its continuations do not
                // need the UI thread that Wait blocks.
                var ergebnis = System.Threading.Tasks.Task.Run(() => OnlineLicenseManager.PruefeLizenzAsync());
                // Wait does not cancel the task, which keeps running in the background after a
                // timeout; with the default of 15 this returns after at most 15 seconds.
                if (!ergebnis.Wait(TimeSpan.FromSeconds(optionen.WarteSekunden)))
                {
                    Schreibe(optionen, "Lizenz: Zeitüberschreitung bei der Prüfung.");
                    if (optionen.StartenOhneServerantwort)
                    {
                        Melde(optionen, r.PruefungZeitueberschreitungStartet, r.TitelHinweis, MessageBoxIcon.Warning);
                        return true;
                    }
                    Melde(optionen, r.PruefungZeitueberschreitung, r.TitelFehler, MessageBoxIcon.Warning);
                    return false;
                }
                // Faults from the task surface as AggregateException from Wait or Result and land
                // in the catch below.
                return Werte(optionen, r, ergebnis.Result, out istTestversion);
            }
            catch (Exception e)
            {
                // For an AggregateException the first inner message is shown, because the outer
                // one only wraps it.
                var grund = e is AggregateException agg ? (agg.InnerException?.Message ?? agg.Message) : e.Message;
                Melde(optionen, string.Format(r.PruefungFehler, grund), r.TitelFehler, MessageBoxIcon.Error);
                Schreibe(optionen, "Lizenz: Fehler bei der Prüfung: " + grund);
                return false;
            }
        }

        /// <summary>
        /// Goes through the former names in order, skipping blank names and names without a stored
        /// email. Only the first name that has an email is tried: whatever its outcome, the method
        /// returns right after it.
        /// </summary>
        private static bool UebernimmAlteLizenz(Lizenzstartoptionen optionen)
        {
            if (optionen.AlteNamen == null) return false;
            foreach (var name in optionen.AlteNamen)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var alte = OnlineLicenseManager.LadeLizenzInfo(name);
                if (alte == null || string.IsNullOrWhiteSpace(alte.Email)) continue;
                try
                {
                    // The stored email of the old name is registered again through
                    // RegistriereNeueLizenzAsync; success needs both an answer within
                    // WarteSekunden and Item1 set to true.
                    var uebernahme = System.Threading.Tasks.Task.Run(() => OnlineLicenseManager.RegistriereNeueLizenzAsync(alte.Email));
                    if (uebernahme.Wait(TimeSpan.FromSeconds(optionen.WarteSekunden)) && uebernahme.Result.Item1)
                    {
                        Schreibe(optionen, "Lizenz: vom früheren Namen " + name + " übernommen.");
                        return true;
                    }
                    Schreibe(optionen, "Lizenz: Übernahme von " + name + " gelang nicht, weiter mit dem Dialog.");
                }
                catch (Exception e)
                {
                    // A failure is only logged; returning false lets Pruefe continue with the
                    // registration dialog.
                    Schreibe(optionen, "Lizenz: Übernahme von " + name + " gelang nicht: " + e.Message);
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Asks for an email, registers it online and reports every failure itself, so Pruefe only
        /// needs the boolean result.
        /// </summary>
        private static bool Registriere(Lizenzstartoptionen optionen, Lizenztexte texte)
        {
            string email = FrageEmail(optionen, texte);
            // Null means the user cancelled the dialog.
            if (email == null)
            {
                Schreibe(optionen, "Lizenz: Registrierung abgebrochen.");
                return false;
            }
            var versuch = System.Threading.Tasks.Task.Run(() => OnlineLicenseManager.RegistriereNeueLizenzAsync(email));
            if (!versuch.Wait(TimeSpan.FromSeconds(optionen.WarteSekunden)))
            {
                Melde(optionen, texte.RegistrierungZeitueberschreitung, texte.TitelFehler, MessageBoxIcon.Warning);
                Schreibe(optionen, "Lizenz: Zeitüberschreitung bei der Registrierung.");
                return false;
            }
            if (!versuch.Result.Item1)
            {
                // Item2 carries the failure reason and fills the {0} of
                // RegistrierungFehlgeschlagen.
                Melde(optionen, string.Format(texte.RegistrierungFehlgeschlagen, versuch.Result.Item2), texte.TitelFehler, MessageBoxIcon.Error);
                Schreibe(optionen, "Lizenz: Registrierung fehlgeschlagen: " + versuch.Result.Item2);
                return false;
            }
            Schreibe(optionen, "Lizenz: Rechner registriert.");
            return true;
        }

        /// <summary>
        /// Maps the server's DialogModus to the start decision: only the two valid modes return
        /// true. Every other mode shows its message, logs mode and Grund, and returns false.
        /// istTestversion stays false in every branch, including test licenses.
        /// </summary>
        private static bool Werte(Lizenzstartoptionen optionen, Lizenztexte texte, LizenzErgebnis ergebnis, out bool istTestversion)
        {
            istTestversion = false;
            switch (ergebnis.DialogModus)
            {
                case LizenzDialogModus.LizenzGueltigVollversion:
                    Schreibe(optionen, "Lizenz: Vollversion gültig.");
                    return true;

                case LizenzDialogModus.LizenzGueltigTestversion:
                    // Testlizenzen gelten wie jede andere gültige Lizenz, das Protokoll vermerkt sie.
                    Schreibe(optionen, "Lizenz: gültig (Server meldet Status test, gilt wie eine volle Lizenz).");
                    return true;

                case LizenzDialogModus.LizenzAbgelaufen:
                    Melde(optionen, texte.Abgelaufen, texte.TitelFehler, MessageBoxIcon.Warning);
                    break;

                case LizenzDialogModus.ProduktUnbekannt:
                    Melde(optionen, texte.ProduktUnbekannt, texte.TitelFehler, MessageBoxIcon.Warning);
                    break;

                case LizenzDialogModus.LizenzNichtGefunden:
                    Melde(optionen, texte.NichtGefunden, texte.TitelFehler, MessageBoxIcon.Warning);
                    break;

                default:
                    // Covers every mode not listed above, with Grund filling the {0} of
                    // PruefungFehler.
                    Melde(optionen, string.Format(texte.PruefungFehler, ergebnis.Grund), texte.TitelFehler, MessageBoxIcon.Warning);
                    break;
            }
            Schreibe(optionen, "Lizenz ungültig: " + ergebnis.DialogModus.ToString() + ", " + ergebnis.Grund);
            return false;
        }

        /// <summary>
        /// Builds a new modal dialog on each call, disposed by the using block. Returns the trimmed
        /// email, or null on cancel.
        /// </summary>
        private static string FrageEmail(Lizenzstartoptionen optionen, Lizenztexte texte)
        {
            using (var dialog = new Form())
            {
                dialog.Text = texte.TitelRegistrierung;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = true;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                // The font is scaled by Lesehilfe.Faktor, and all sizes in OrdneAn go through
                // Lesehilfe.Skaliere, so text and layout grow together.
                dialog.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, SystemFonts.MessageBoxFont.Size * Lesehilfe.Faktor);

                var beschriftung = new Label { Text = texte.EmailFrage, AutoSize = true };
                var eingabe = new TextBox { MaxLength = 254 };
                var tipps = new ToolTip
                {
                    AutoPopDelay = 20000,
                    InitialDelay = 400,
                    ReshowDelay = 150
                };
                // The ToolTip is not in the dialog's Controls, so it is released explicitly when
                // the dialog is disposed.
                dialog.Disposed += (s, e) => tipps.Dispose();
                string volltext = texte.Datenschutzhinweis + "\n" + DatenschutzUrl;
                var hinweis = new LinkLabel
                {
                    Text = volltext,
                    AutoSize = false,
                    ForeColor = Color.FromArgb(100, 100, 100),
                    LinkColor = Color.FromArgb(0, 103, 255)
                };
                // IndexOf finds the appended URL unless the note text itself already contains it
                // earlier; if it is not found, the empty LinkArea leaves no link at all.
                int stelle = volltext.IndexOf(DatenschutzUrl, StringComparison.Ordinal);
                hinweis.LinkArea = stelle >= 0
                    ? new LinkArea(stelle, DatenschutzUrl.Length)
                    : new LinkArea(0, 0);
                hinweis.LinkClicked += (s, e) =>
                {
                    // A failure to open the browser is ignored, and the dialog stays open.
                    try { Process.Start(new ProcessStartInfo(DatenschutzUrl) { UseShellExecute = true }); }
                    catch { }
                };
                var registrieren = new Button
                {
                    Text = texte.Registrieren,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    MinimumSize = new Size(Lesehilfe.Skaliere(110), 0),
                    Padding = new Padding(8, 3, 8, 3),
                    DialogResult = DialogResult.OK
                };
                var abbrechen = new Button
                {
                    Text = texte.Abbrechen,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    MinimumSize = new Size(Lesehilfe.Skaliere(110), 0),
                    Padding = new Padding(8, 3, 8, 3),
                    DialogResult = DialogResult.Cancel
                };

                dialog.Controls.Add(beschriftung);
                dialog.Controls.Add(eingabe);
                dialog.Controls.Add(hinweis);
                dialog.Controls.Add(registrieren);
                dialog.Controls.Add(abbrechen);
                tipps.SetToolTip(eingabe, texte.HinweisEingabe);
                tipps.SetToolTip(beschriftung, texte.HinweisEingabe);
                tipps.SetToolTip(registrieren, texte.HinweisRegistrieren);
                tipps.SetToolTip(abbrechen, texte.HinweisAbbrechen);
                tipps.SetToolTip(hinweis, texte.HinweisDatenschutz);
                // Order matters: tooltip styling, then the header, then the caller's Gestalten,
                // then brand colors only when no Gestalten is set. Layout comes last because
                // OrdneAn measures preferred sizes that depend on the fonts and styles set before
                // it.
                Tooltipstil.Gestalten(dialog);
                // Programmkopf returns null when no program icon is available; the dialog then has
                // no header, and the brand colors below are skipped as well.
                var kopf = optionen.Gestalten == null ? Kopfbereich(dialog, texte) : Programmkopf(dialog, texte);
                optionen.Gestalten?.Invoke(dialog, registrieren, abbrechen, hinweis);
                if (kopf != null && optionen.Gestalten == null)
                {
                    Knopffarbe(registrieren, true);
                    Knopffarbe(abbrechen, false);
                    dialog.BackColor = System.Drawing.Color.White;
                    eingabe.BorderStyle = BorderStyle.FixedSingle;
                }
                OrdneAn(dialog, kopf, beschriftung, eingabe, hinweis, registrieren, abbrechen);
                dialog.AcceptButton = registrieren;
                dialog.CancelButton = abbrechen;

                while (dialog.ShowDialog() == DialogResult.OK)
                {
                    string eingegeben = eingabe.Text.Trim();
                    int at = eingegeben.IndexOf('@');
                    if (at > 0 && eingegeben.IndexOf('.', at) > at + 1 && !eingegeben.EndsWith("."))
                    {
                        return eingegeben;
                    }
                    Melde(optionen, texte.EmailUngueltig, texte.TitelRegistrierung, MessageBoxIcon.Warning);
                    eingabe.Focus();
                }
                // Cancel, Escape or closing the window end the loop with null.
                return null;
            }
        }

        // Markenfarben für Kopfbereich und Knöpfe; LogoGrund ist der Hintergrund hinter dem Logo.
        private static readonly Color Marine = Color.FromArgb(38, 72, 104);
        private static readonly Color MarineDunkel = Color.FromArgb(26, 52, 78);
        private static readonly Color LogoGrund = Color.FromArgb(245, 246, 247);

        /// <summary>
        /// Builds the brand header with the embedded logo; a missing or unreadable resource leaves
        /// the picture empty instead of failing. The child names are what OrdneAn looks up, and the
        /// missing Tag selects the 124×80 logo size there.
        /// </summary>
        private static Panel Kopfbereich(Form dialog, Lizenztexte texte)
        {
            var panel = new Panel { BackColor = LogoGrund };
            var logo = new PictureBox { Name = "logo", SizeMode = PictureBoxSizeMode.Zoom, BackColor = LogoGrund };
            try
            {
                using (var stream = typeof(Lizenzstart).Assembly.GetManifestResourceStream("PribeNex.Bilder.logo.png"))
                {
                    if (stream != null) logo.Image = Image.FromStream(stream);
                }
            }
            catch (Exception) { }
            var titel = new Label
            {
                Name = "titel",
                Text = texte.TitelKopf,
                AutoSize = true,
                ForeColor = Marine,
                BackColor = LogoGrund,
                Font = new Font(dialog.Font.FontFamily, dialog.Font.Size * 1.45f, FontStyle.Bold)
            };
            var unterzeile = new Label
            {
                Name = "unterzeile",
                Text = texte.UnterzeileKopf,
                AutoSize = true,
                ForeColor = Color.FromArgb(104, 116, 124),
                BackColor = LogoGrund
            };
            panel.Controls.Add(logo);
            panel.Controls.Add(titel);
            panel.Controls.Add(unterzeile);
            dialog.Controls.Add(panel);
            return panel;
        }

        /// <summary>
        /// Tag value that lets OrdneAn tell the program header from the brand header.
        /// </summary>
        private const string Programmkopfkennung = "programmkopf";

        /// <summary>
        /// Kopfbereich mit dem Symbol des Programms, nicht dem Marken-Logo.
        /// </summary>
        private static Panel Programmkopf(Form dialog, Lizenztexte texte)
        {
            // Without a program icon there is no header at all.
            var symbol = Programmsymbol.Bild(96);
            if (symbol == null) return null;
            var panel = new Panel { Tag = Programmkopfkennung, BackColor = Color.Transparent };
            var logo = new PictureBox { Name = "logo", Image = symbol, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            var titel = new Label
            {
                Name = "titel",
                Text = texte.TitelKopf,
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = new Font(dialog.Font.FontFamily, dialog.Font.Size * 1.45f, FontStyle.Bold)
            };
            var unterzeile = new Label
            {
                Name = "unterzeile",
                Text = texte.UnterzeileKopf,
                AutoSize = true,
                BackColor = Color.Transparent
            };
            panel.Controls.Add(logo);
            panel.Controls.Add(titel);
            panel.Controls.Add(unterzeile);
            dialog.Controls.Add(panel);
            // The icon is created here and released when the dialog is disposed.
            dialog.Disposed += (s, e) => symbol.Dispose();
            return panel;
        }

        // Markenfarbe für den Standardknopf, Weiß mit grauem Rand für den anderen
        private static void Knopffarbe(Button knopf, bool haupt)
        {
            // Flat style with UseVisualStyleBackColor off is needed for the BackColor and border
            // settings to show.
            knopf.FlatStyle = FlatStyle.Flat;
            knopf.FlatAppearance.BorderSize = 1;
            knopf.UseVisualStyleBackColor = false;
            if (haupt)
            {
                knopf.BackColor = Marine;
                knopf.ForeColor = Color.White;
                knopf.FlatAppearance.BorderColor = Marine;
                knopf.FlatAppearance.MouseOverBackColor = MarineDunkel;
                return;
            }
            knopf.BackColor = Color.White;
            knopf.ForeColor = Color.FromArgb(38, 48, 56);
            knopf.FlatAppearance.BorderColor = Color.FromArgb(200, 206, 212);
            knopf.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 242, 244);
        }

        /// <summary>Ordnet den Inhalt so an dass er bei jeder Lesehilfe vollständig im Fenster bleibt.</summary>
        private static void OrdneAn(Form dialog, Panel kopf, Label beschriftung, TextBox eingabe, LinkLabel hinweis, Button registrieren, Button abbrechen)
        {
            // Margin around the content and gap between the two buttons.
            int rand = Lesehilfe.Skaliere(20);
            int abstand = Lesehilfe.Skaliere(10);

            // Feste Mindestbreite; der Hinweis umbricht dann in der verbleibenden Breite.
            int inhalt = Lesehilfe.Skaliere(420);
            inhalt = Math.Max(inhalt, beschriftung.PreferredWidth);
            // The content width grows to fit the label text and both buttons side by side with the
            // gap.
            inhalt = Math.Max(inhalt, registrieren.PreferredSize.Width + abbrechen.PreferredSize.Width + abstand);

            int y = rand;
            if (kopf != null)
            {
                var logo = (PictureBox)kopf.Controls["logo"];
                var titel = (Label)kopf.Controls["titel"];
                var unterzeile = (Label)kopf.Controls["unterzeile"];
                bool programmkopf = object.Equals(kopf.Tag, Programmkopfkennung);
                int breiteLogo = Lesehilfe.Skaliere(programmkopf ? 48 : 124);
                int hoeheLogo = Lesehilfe.Skaliere(programmkopf ? 48 : 80);
                // If Skaliere returns its argument unchanged, the brand header gives textX = 20 +
                // 124 + 18 = 162, and a 300-pixel title gives kopfBreite 482, so inhalt becomes at
                // least 442.
                int textX = rand + breiteLogo + Lesehilfe.Skaliere(programmkopf ? 14 : 18);
                int kopfBreite = textX + Math.Max(titel.PreferredWidth, unterzeile.PreferredWidth) + rand;

                inhalt = Math.Max(inhalt, kopfBreite - 2 * rand);

                // The header spans the full client width and is as tall as the logo plus 14 scaled
                // pixels above and below.
                kopf.SetBounds(0, 0, inhalt + 2 * rand, hoeheLogo + 2 * Lesehilfe.Skaliere(14));
                // The brand logo is shifted 6 scaled pixels left of the margin; the program icon
                // sits on the margin.
                logo.SetBounds(programmkopf ? rand : rand - Lesehilfe.Skaliere(6), Lesehilfe.Skaliere(14), breiteLogo, hoeheLogo);

                int textHoehe = titel.PreferredHeight + Lesehilfe.Skaliere(4) + unterzeile.PreferredHeight;
                // Centers the title and subtitle block vertically in the header.
                int textY = (kopf.Height - textHoehe) / 2;
                titel.Location = new Point(textX, textY);
                unterzeile.Location = new Point(textX, titel.Bottom + Lesehilfe.Skaliere(4));
                y = kopf.Bottom + Lesehilfe.Skaliere(18);
            }

            beschriftung.Location = new Point(rand, y);
            eingabe.SetBounds(rand, beschriftung.Bottom + Lesehilfe.Skaliere(6), inhalt, eingabe.PreferredHeight);

            hinweis.Width = inhalt;
            hinweis.Left = rand;
            hinweis.Top = eingabe.Bottom + Lesehilfe.Skaliere(12);
            // The height comes from measuring the word-wrapped text at slightly less than the
            // label width, plus half a line and 6 pixels of slack so the last line is not cut off.
            hinweis.Height = TextRenderer.MeasureText(hinweis.Text, hinweis.Font, new Size(inhalt - Lesehilfe.Skaliere(8), int.MaxValue), TextFormatFlags.WordBreak).Height + hinweis.Font.Height / 2 + 6;

            int hoeheKnoepfe = Math.Max(registrieren.PreferredSize.Height, abbrechen.PreferredSize.Height);
            registrieren.Height = abbrechen.Height = hoeheKnoepfe;
            registrieren.Top = abbrechen.Top = hinweis.Bottom + Lesehilfe.Skaliere(16);
            // Both buttons are right-aligned: cancel sits at the right edge of the content, and
            // register sits to its left after the gap.
            abbrechen.Left = rand + inhalt - abbrechen.Width;
            registrieren.Left = abbrechen.Left - registrieren.Width - abstand;

            // The client size follows the last placed element, so the window always encloses
            // everything.
            dialog.ClientSize = new Size(inhalt + 2 * rand, registrieren.Bottom + rand);
        }

        private static void Melde(Lizenzstartoptionen optionen, string text, string titel, MessageBoxIcon symbol)
        {
            // A Melden callback fully replaces the default message box.
            if (optionen.Melden != null) { optionen.Melden(text, titel, symbol); return; }
            Meldung.Zeige(text, titel, MessageBoxButtons.OK, symbol);
        }

        private static void Schreibe(Lizenzstartoptionen optionen, string zeile)
        {
            // Errors from the log callback are swallowed, so logging never interrupts the license
            // check.
            try { optionen.Protokoll?.Invoke(zeile); } catch { }
        }
    }
}
