/*
 * Modal dialog for choosing the HTML/PDF output folder, the SQL Server instance and the font
 * scale, committing them only when OK is clicked. The constructor lays out fixed-position controls
 * and fills each one from its current stored value: AppSettings.AusgabeOrdner,
 * DatabaseInitializer.AktuellerServer and Lesehilfe.Prozent. Durchsuchen and Standardordner only
 * change the folder text box, and Verbinden tries the typed instance and reports the outcome in
 * the status label. BtnOk_Click applies font, folder and server in that order, and it keeps the
 * dialog open by setting DialogResult back to None when a step fails.
 */
using PribeNex;
using PribeNex.Bibliothek;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AlvaVex
{
    /// <summary>
    /// Einstellungsfenster für AlvaVex.
    /// </summary>
    public class EinstellungenForm : Form
    {
        private readonly TextBox _txtOrdner = new TextBox();
        private readonly TextBox _txtServer = new TextBox();
        /// <summary>
        /// Kept as a field because BtnTesten_Click rewrites its text and colour after each
        /// connection attempt.
        /// </summary>
        private readonly Label _lblStatus = new Label();
        /// <summary>
        /// Its items are added in the same order as Lesehilfe.Stufen, so BtnOk_Click can map
        /// SelectedIndex straight back to a Stufen entry.
        /// </summary>
        private readonly ComboBox _cmbSchrift = new ComboBox();
        /// <summary>
        /// Delays are in milliseconds: a tip appears after half a second and stays for twenty
        /// seconds, which leaves time to read the long font-size tip.
        /// </summary>
        private readonly ToolTip _tipps = new ToolTip
        {
            AutoPopDelay = 20000,
            InitialDelay = 500,
            ReshowDelay = 200
        };

        public EinstellungenForm()
        {
            PribeNex.Programmsymbol.Setzen(this);
            PribeNex.LesehilfeFenster.Anmelden(this);
            Text = "AlvaVex, Einstellungen";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(500, 300);

            var lblOrdner = new Label
            {
                Text = "Ausgabeordner für HTML/PDF:",
                Bounds = new Rectangle(12, 15, 300, 18)
            };
            _txtOrdner.SetBounds(12, 36, 372, 22);
            // The stored folder is only shown here; edits reach AppSettings in BtnOk_Click, so
            // Abbrechen discards them.
            _txtOrdner.Text = AlvaVex.AppSettings.AusgabeOrdner;

            var btnDurchsuchen = new Button
            {
                Text = "Durchsuchen…",
                Bounds = new Rectangle(392, 35, 96, 24)
            };
            btnDurchsuchen.Click += BtnDurchsuchen_Click;

            var btnStandard = new Button
            {
                Text = "Standardordner verwenden",
                Bounds = new Rectangle(12, 64, 175, 24)
            };
            // Only the text box changes; the default takes effect when OK stores it.
            btnStandard.Click += (s, e) => _txtOrdner.Text =
                AlvaVex.AppSettings.StandardAusgabeOrdner;

            var lblServer = new Label
            {
                Text = "SQL-Server-Instanz:",
                Bounds = new Rectangle(12, 104, 300, 18)
            };
            _txtServer.SetBounds(12, 125, 372, 22);
            // Prefilled with the server in use, so BtnOk_Click can tell whether the user actually
            // changed it.
            _txtServer.Text = DatabaseInitializer.AktuellerServer;

            var btnTesten = new Button
            {
                Text = "Verbinden",
                Bounds = new Rectangle(392, 124, 96, 24)
            };
            btnTesten.Click += BtnTesten_Click;

            _lblStatus.SetBounds(12, 153, 476, 34);
            _lblStatus.ForeColor = Color.DimGray;
            _lblStatus.Text = "Die Datenbank wird bei Bedarf automatisch angelegt.";

            /*
             * Schriftgröße für alle Fenster. Vorausgewählt wird über die wirkliche
             * Größe statt über den Index, damit ein späterer Ersatz der Stufen nichts
             * vorauswählt, was es nicht mehr gibt.
             */
            var lblLesehilfe = new Label
            {
                Text = "Schriftgröße:",
                Bounds = new Rectangle(12, 195, 300, 18)
            };
            _cmbSchrift.SetBounds(12, 216, 120, 22);
            _cmbSchrift.DropDownStyle = ComboBoxStyle.DropDownList;
            // Each entry reads like "115 %". Preselection compares against the same text, so the
            // current percentage must appear in Stufen for an item to be selected.
            foreach (int stufe in PribeNex.Lesehilfe.Stufen)
                _cmbSchrift.Items.Add(stufe + " %");
            _cmbSchrift.SelectedItem = PribeNex.Lesehilfe.Prozent + " %";

            var btnOk = new Button
            {
                Text = "OK",
                Bounds = new Rectangle(322, 255, 80, 28),
                DialogResult = DialogResult.OK
            };
            // Because the button carries DialogResult.OK, clicking it closes the dialog unless
            // BtnOk_Click resets DialogResult to None.
            btnOk.Click += BtnOk_Click;
            var btnCancel = new Button
            {
                Text = "Abbrechen",
                Bounds = new Rectangle(408, 255, 80, 28),
                DialogResult = DialogResult.Cancel
            };

            // The buttons are styled after they have been added to the form.
            Controls.AddRange(new Control[]
            {
                lblOrdner, _txtOrdner, btnDurchsuchen, btnStandard,
                lblServer, _txtServer, btnTesten, _lblStatus,
                lblLesehilfe, _cmbSchrift, btnOk, btnCancel
            });
            DesignSystem.StyleButtonSecondary(btnDurchsuchen, "folder_open");
            DesignSystem.StyleButtonSecondary(btnStandard, "arrow_undo");
            DesignSystem.StyleButtonSecondary(btnTesten, "plug_connected");
            DesignSystem.StyleButtonPrimary(btnOk, "checkmark");
            DesignSystem.StyleButtonSecondary(btnCancel, "dismiss");
            // Enter runs the OK button, including BtnOk_Click and its checks, and Esc runs
            // Abbrechen.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            _tipps.SetToolTip(lblOrdner,
                "Wohin die HTML-Datei mit allen Fragmenten geschrieben wird.");
            _tipps.SetToolTip(_txtOrdner,
                "Ordner für codeFragments.html. Ohne Angabe Dokumente\\CodeFragmente.");
            _tipps.SetToolTip(btnDurchsuchen, "Ordner über ein Auswahlfenster wählen.");
            _tipps.SetToolTip(btnStandard, "Setzt den Ordner auf Dokumente\\CodeFragmente zurück.");
            _tipps.SetToolTip(lblServer,
                "SQL Server, auf dem die Datenbank AlvaVex liegt.");
            _tipps.SetToolTip(_txtServer,
                "Name der SQL-Server-Instanz, etwa .\\SQLEXPRESS oder SERVER\\INSTANZ.");
            _tipps.SetToolTip(btnTesten,
                "Verbindet sich mit der Instanz und legt Datenbank und Tabellen an, wenn sie fehlen.");
            _tipps.SetToolTip(_lblStatus, "Ergebnis des Verbindungsversuchs.");
            _tipps.SetToolTip(lblLesehilfe,
                "Stellt Schrift, Felder und Knöpfe in allen Fenstern kleiner oder größer.");
            _tipps.SetToolTip(_cmbSchrift,
                "Schrift in allen Fenstern auf 80, 90, 100, 115, 130 oder 150 Prozent. "
                + "Gilt nach OK sofort, auch für offene Fenster. Schneller geht es überall mit "
                + "Strg+Plus und Strg+Minus oder Strg+Mausrad, Strg+0 stellt auf 100 Prozent zurück.");
            _tipps.SetToolTip(btnOk,
                "Übernimmt Ordner und Server. Eine neue Datenbankverbindung gilt nach einem Neustart.");
            _tipps.SetToolTip(btnCancel, "Schließt ohne zu speichern.");
            // Runs last, after every SetToolTip call above, so it sees the complete tooltip set.
            PribeNex.Tooltipstil.FuerFenster(this, _tipps);
        }

        private void BtnDurchsuchen_Click(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Ordner für die HTML- und PDF-Ausgabe auswählen";
                dlg.ShowNewFolderButton = true;
                // An existing path is preselected so the browser opens there; otherwise the
                // dialog's own start folder is used.
                if (Directory.Exists(_txtOrdner.Text))
                    dlg.SelectedPath = _txtOrdner.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _txtOrdner.Text = dlg.SelectedPath;
            }
        }

        private void BtnTesten_Click(object sender, EventArgs e)
        {
            // The connection attempt runs on the UI thread and blocks; finally restores the cursor
            // even if it throws. Only OK keeps the instance, so Abbrechen leaves the stored one.
            Cursor = Cursors.WaitCursor;
            try
            {
                // A blank or whitespace-only name skips the attempt and shows the failure text at
                // once. Otherwise the trimmed name is tried, and both out values are discarded.
                if (!string.IsNullOrWhiteSpace(_txtServer.Text)
                    && DatabaseInitializer.VersucheEinrichtung(_txtServer.Text.Trim(), out _, out _))
                {
                    _lblStatus.ForeColor = Color.Green;
                    _lblStatus.Text = "Verbindung erfolgreich. Datenbank und Tabellen sind vorhanden.";
                }
                else
                {
                    _lblStatus.ForeColor = Color.Firebrick;
                    _lblStatus.Text = "Die Instanz konnte nicht erreicht werden. "
                        + "Bitte Namen und SQL-Server-Dienst prüfen.";
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// The order matters: the font is set first, then the folder, then the server. A failed
        /// folder or server step returns early and the dialog stays open.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            /* Die Schrift greift sofort, für dieses Fenster und alle offenen. */
            if (_cmbSchrift.SelectedIndex >= 0)
                PribeNex.Lesehilfe.Setze(
                    PribeNex.Lesehilfe.Stufen[_cmbSchrift.SelectedIndex]);

            try
            {
                // Any exception from storing the folder is shown to the user, and setting
                // DialogResult to None keeps the dialog open so the path can be corrected.
                AlvaVex.AppSettings.AusgabeOrdner = _txtOrdner.Text;
            }
            catch (Exception ex)
            {
                Meldung.Zeige("Der Ausgabeordner konnte nicht gespeichert werden:\n\n"
                    + ex.Message, "Einstellungen",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // An empty server field keeps the current instance rather than clearing it.
            string neu = (_txtServer.Text ?? string.Empty).Trim();
            // The comparison ignores case, so ".\sqlexpress" against a stored ".\SQLEXPRESS"
            // counts as unchanged and nothing is switched.
            if (!string.IsNullOrEmpty(neu)
                && !string.Equals(neu, DatabaseInitializer.AktuellerServer, StringComparison.OrdinalIgnoreCase))
            {
                // When the switch fails, the dialog stays open with the old connection still in
                // place.
                if (!DatabaseInitializer.VerwendeServer(neu))
                {
                    Meldung.Zeige("Die SQL-Server-Instanz konnte nicht erreicht werden.\n\n"
                        + "Die bisherige Verbindung bleibt bestehen.",
                        "Einstellungen",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.None;
                    return;
                }
                // Shown only after a successful switch to a different instance.
                Meldung.Zeige("Die neue Datenbankverbindung wird nach einem Neustart der Anwendung verwendet.",
                    "Einstellungen",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
