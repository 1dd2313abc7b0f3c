/*
 * Shows a modal dialog that creates or edits one code fragment and writes it to the CodeFragments
 * table itself. The constructor builds the layout and fills the fields from the passed fragment.
 * It then loads a side strip with one tile for every other fragment. Dragging a tile onto the
 * description inserts a [Title](#Id) link at the caret. Speichern checks the title, then either
 * inserts a new row with an ID from the GetNextTan procedure or updates the existing row by its
 * ID. It sets DialogResult to OK only after the write succeeds, so callers reload only then. The
 * strip width is stored in AppSettings divided by the reading-aid factor and scaled back on Load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AlvaVex;

namespace PribeNex.Bibliothek
{
    /// <summary>
    /// Legt ein Fragment an oder ändert es und speichert es selbst in der Datenbank.
    /// OK kommt nur nach erfolgreichem Speichern zurück. Links steht eine Leiste mit
    /// Kacheln der anderen Fragmente; eine Kachel auf die Beschreibung gezogen fügt
    /// einen Verweis [Titel](#Id) ein, den der HTML-Export zum Sprung macht.
    /// </summary>
    public class CodeFragmentEditorForm : Form
    {
        // Kachelfarben je Kategorie, solange der Anwender keine eigene gewählt hat.
        private static readonly Color[] Kategoriefarben =
        {
            Color.FromArgb(187, 222, 251), Color.FromArgb(200, 230, 201), Color.FromArgb(255, 236, 179),
            Color.FromArgb(248, 187, 208), Color.FromArgb(209, 196, 233), Color.FromArgb(178, 235, 242)
        };

        /// <summary>
        /// Null for a new fragment. It then decides the window caption, whether Speichern inserts
        /// or updates, and whether LadeKacheln skips a tile for the fragment itself.
        /// </summary>
        private readonly CodeFragment _fragment;
        /// <summary>
        /// Serves both the tile query in LadeKacheln and the insert or update in Speichern.
        /// </summary>
        private readonly SqlDatenbank _sqlDatenbank;
        /// <summary>
        /// Active categories, read once here. They fill the combo box, and LadeKacheln uses them to
        /// turn a stored category ID into a name and a tile colour.
        /// </summary>
        private readonly List<Category> _kategorien;

        private readonly TextBox _txtTitel = new TextBox { Name = "txtTitel", MaxLength = 255 };
        private readonly ComboBox _cmbKategorie = new ComboBox { Name = "cmbKategorie", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _txtTags = new TextBox { Name = "txtTags" };
        private readonly TextBox _txtDatei = new TextBox { Name = "txtDatei" };
        /// <summary>
        /// AllowDrop is what lets the DragEnter and DragDrop handlers below receive tiles.
        /// AcceptsReturn makes Enter start a new line here instead of pressing the save button.
        /// </summary>
        private readonly TextBox _txtBeschreibung = new TextBox
        {
            Name = "txtBeschreibung", Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, AllowDrop = true
        };
        /// <summary>
        /// AcceptsTab keeps Tab inside the code as indentation instead of moving focus. WordWrap
        /// off, together with both scroll bars, keeps long lines unbroken.
        /// </summary>
        private readonly TextBox _txtCode = new TextBox
        {
            Name = "txtCode", Multiline = true, AcceptsReturn = true, AcceptsTab = true, WordWrap = false, ScrollBars = ScrollBars.Both
        };
        /// <summary>
        /// Width 200 is only the default; the Load handler replaces it with the remembered width
        /// when one is stored.
        /// </summary>
        private readonly Panel _leiste = new Panel { Name = "Fragmentleiste", Dock = DockStyle.Left, Width = 200, Padding = new Padding(8) };
        private readonly FlowLayoutPanel _kacheln = new FlowLayoutPanel
        {
            Name = "Kacheln", Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false
        };
        private readonly ToolTip _tipps = new ToolTip { AutoPopDelay = 20000, InitialDelay = 500, ReshowDelay = 200 };

        /// <summary>Neues Fragment.</summary>
        public CodeFragmentEditorForm(string connectionString) : this(null, connectionString)
        {
        }

        /// <summary>Vorhandenes Fragment ändern; null legt ein neues an.</summary>
        public CodeFragmentEditorForm(CodeFragment fragment, string connectionString)
        {
            _fragment = fragment;
            _sqlDatenbank = new SqlDatenbank(connectionString);
            _kategorien = new CategoryManager(connectionString).GetAllActiveCategories();

            Programmsymbol.Setzen(this);
            LesehilfeFenster.Anmelden(this);
            Text = fragment == null ? "AlvaVex, Neues Fragment" : "AlvaVex, Fragment bearbeiten";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ClientSize = new Size(780, 560);
            BackColor = DesignSystem.BG_LIGHT;
            Font = DesignSystem.GetBodyFont();

            var kopf = new Panel { Dock = DockStyle.Top, Height = 41, BackColor = DesignSystem.PRIMARY_COLOR };
            var lblKopf = new Label
            {
                Text = fragment == null ? "Neues Fragment" : "Fragment bearbeiten",
                AutoSize = true, Location = new Point(12, 8), ForeColor = Color.White, Font = DesignSystem.GetTitleFont()
            };
            kopf.Controls.Add(lblKopf);
            Farbschema.Ausnehmen(kopf);

            // Die Felder werden für diese Größe angelegt; die Anker ziehen sie danach mit.
            var felder = new Panel { Size = new Size(572, 519), BackColor = DesignSystem.BG_WHITE };
            // Local helper for the field labels, all placed at fixed coordinates in the primary
            // text colour.
            Label Beschriftung(string text, int x, int y) =>
                new Label { Text = text, AutoSize = true, Location = new Point(x, y), ForeColor = DesignSystem.TEXT_PRIMARY };
            var lblTitel = Beschriftung("Bezeichnung:", 12, 10);
            _txtTitel.SetBounds(12, 28, 548, 22);
            var lblKategorie = Beschriftung("Kategorie:", 12, 58);
            _cmbKategorie.SetBounds(12, 76, 260, 22);
            var lblTags = Beschriftung("Tags (mit ; getrennt):", 284, 58);
            _txtTags.SetBounds(284, 76, 276, 22);
            var lblDatei = Beschriftung("Datei:", 12, 106);
            _txtDatei.SetBounds(12, 124, 548, 22);
            var lblBeschreibung = Beschriftung("Beschreibung:", 12, 154);
            _txtBeschreibung.SetBounds(12, 172, 548, 70);
            var lblCode = Beschriftung("Code:", 12, 250);
            _txtCode.SetBounds(12, 268, 548, 196);
            _txtCode.Font = DesignSystem.GetCodeFont();
            var btnSpeichern = new Button { Name = "btnSpeichern", Text = "Speichern", Bounds = new Rectangle(364, 478, 96, 28) };
            // A button with DialogResult.Cancel closes the modal dialog on its own. Speichern has
            // no DialogResult, so the dialog stays open until that method sets OK.
            var btnAbbrechen = new Button { Text = "Abbrechen", Bounds = new Rectangle(466, 478, 94, 28), DialogResult = DialogResult.Cancel };
            btnSpeichern.Click += (s, e) => Speichern();

            foreach (Control c in new Control[] { _txtTitel, _txtTags, _txtDatei, _txtBeschreibung })
                c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtCode.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            btnSpeichern.Anchor = btnAbbrechen.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            felder.Controls.AddRange(new Control[]
            {
                lblTitel, _txtTitel, lblKategorie, _cmbKategorie, lblTags, _txtTags, lblDatei, _txtDatei,
                lblBeschreibung, _txtBeschreibung, lblCode, _txtCode, btnSpeichern, btnAbbrechen
            });
            // Fill is set only after the controls are placed at the 572 by 519 design size. The
            // anchors therefore keep their offsets relative to that size as the panel grows.
            felder.Dock = DockStyle.Fill;

            var lblLeiste = new Label { Text = "Andere Fragmente:", Dock = DockStyle.Top, Height = 20, ForeColor = DesignSystem.TEXT_PRIMARY };
            _leiste.Controls.Add(_kacheln);
            _leiste.Controls.Add(lblLeiste);
            // MinSize 100 keeps the strip at least 100 px wide, and MinExtra 300 leaves at least
            // 300 px for the fields.
            var teiler = new Splitter { Dock = DockStyle.Left, Width = 6, MinSize = 100, MinExtra = 300 };
            // The stored width is divided by the reading-aid factor: at factor 1.5, a 300 px strip
            // is saved as 200.
            teiler.SplitterMoved += (s, e) =>
                AppSettings.Fragmentleistenbreite = (int)Math.Round(_leiste.Width / LesehilfeFenster.Faktor(this));

            // Controls added later are docked first. The header therefore takes the full top edge,
            // the strip docks left below it, the splitter sits right of the strip, and the fields
            // fill what remains.
            Controls.Add(felder);
            Controls.Add(teiler);
            Controls.Add(_leiste);
            Controls.Add(kopf);
            MinimumSize = new Size(560, 420);

            foreach (Category kategorie in _kategorien)
                _cmbKategorie.Items.Add(kategorie);
            if (fragment != null)
            {
                _txtTitel.Text = fragment.Title;
                _txtBeschreibung.Text = fragment.Description;
                _txtCode.Text = fragment.Code;
                _txtTags.Text = fragment.Tags;
                _txtDatei.Text = fragment.FilePath;
                // Matched by name. If no active category has the fragment's name, the combo box
                // stays empty and Speichern leaves the stored category untouched.
                _cmbKategorie.SelectedItem = _kategorien.FirstOrDefault(k => k.Name == fragment.Category);
            }

            LadeKacheln();
            _kacheln.SizeChanged += (s, e) => KachelnEinpassen();
            // Only drag data carrying a CodeFragmentControl is accepted; dragged text or files get
            // no drop effect.
            _txtBeschreibung.DragEnter += (s, e) =>
                e.Effect = e.Data.GetDataPresent(typeof(CodeFragmentControl)) ? DragDropEffects.Copy : DragDropEffects.None;
            _txtBeschreibung.DragDrop += (s, e) =>
            {
                if (e.Data.GetData(typeof(CodeFragmentControl)) is CodeFragmentControl kachel)
                    FuegeVerweisEin(kachel);
            };
            // Die gemerkte Breite ist ungeskaliert gespeichert, wie die der Fragmentliste.
            Load += (s, e) =>
            {
                // A stored width of zero or less means none was saved yet, so the 200 px default
                // stays.
                if (AppSettings.Fragmentleistenbreite > 0)
                    _leiste.Width = LesehilfeFenster.Mass(this, AppSettings.Fragmentleistenbreite);
            };

            DesignSystem.StyleButtonPrimary(btnSpeichern, "save");
            DesignSystem.StyleButtonSecondary(btnAbbrechen, "dismiss");
            // Enter in a single-line field presses Speichern, and Esc presses Abbrechen.
            AcceptButton = btnSpeichern;
            CancelButton = btnAbbrechen;

            _tipps.SetToolTip(_txtTitel, "Bezeichnung des Fragments, unter der es in der Liste steht. Pflichtfeld.");
            _tipps.SetToolTip(_cmbKategorie, "Kategorie des Fragments. Neue Kategorien legst du im Hauptfenster unter Kategorien an.");
            _tipps.SetToolTip(_txtTags, "Stichwörter, mit Semikolon getrennt, etwa C#;LINQ;Liste. Die Suche findet sie.");
            _tipps.SetToolTip(_txtDatei, "Freiwillig: Datei, aus der das Fragment stammt oder zu der es gehört.");
            _tipps.SetToolTip(_txtBeschreibung,
                "Wofür das Fragment gut ist. Zieh eine Kachel von links hierher, dann steht hier ein Verweis "
                + "[Titel](#Id), der in der HTML-Datei zu jenem Fragment springt.");
            _tipps.SetToolTip(_txtCode, "Der Code. Tab rückt ein.");
            _tipps.SetToolTip(_kacheln,
                "Die anderen Fragmente. Auf die Beschreibung ziehen fügt einen Verweis ein, "
                + "Rechtsklick gibt einer Kachel eine eigene Farbe.");
            _tipps.SetToolTip(teiler, "Ziehen, um die Leiste breiter oder schmaler zu machen. Die Breite bleibt gespeichert.");
            _tipps.SetToolTip(btnSpeichern, "Speichert das Fragment in der Datenbank und schließt das Fenster.");
            _tipps.SetToolTip(btnAbbrechen, "Schließt ohne zu speichern. Geht auch mit Esc.");
            PribeNex.Tooltipstil.FuerFenster(this, _tipps);
        }

        /// <summary>Eine Kachel je anderem Fragment, nach Bezeichnung.</summary>
        private void LadeKacheln()
        {
            // Any query error leaves the strip without tiles, and the empty hint below then shows.
            try
            {
                foreach (var zeile in _sqlDatenbank.ExecuteQuery(
                    "SELECT Id, Title, Description, Category FROM CodeFragments ORDER BY Title"))
                {
                    string id = zeile["Id"].ToString();
                    // IDs are compared as strings. The fragment being edited gets no tile, so it
                    // cannot link to itself.
                    if (_fragment != null && id == _fragment.ID)
                        continue;
                    // A Category value that is not a boxed int, such as DBNull, or whose ID is not
                    // among the active categories, gives no category.
                    Category kategorie = zeile["Category"] is int kategorieId ? _kategorien.FirstOrDefault(k => k.Id == kategorieId) : null;
                    var kachel = new CodeFragmentControl
                    {
                        Id = id,
                        Title = zeile["Title"].ToString(),
                        Category = kategorie?.Name,
                        AutoSize = false,
                        Height = 40
                    };
                    kachel.Description = zeile["Description"].ToString();
                    // A colour chosen for this tile wins. Otherwise a tile without category gets
                    // BG_LIGHT, and one with a category takes the palette entry at its ID modulo
                    // six, so ID 8 uses the third colour.
                    kachel.CategoryColor = CodeFragmentControl.GemerkteFarbe(id)
                        ?? (kategorie == null ? DesignSystem.BG_LIGHT : Kategoriefarben[kategorie.Id % Kategoriefarben.Length]);
                    Farbschema.Ausnehmen(kachel);
                    _kacheln.Controls.Add(kachel);
                }
            }
            catch (Exception)
            {
                // Ohne Leiste bleibt das Fragment trotzdem bearbeitbar.
            }
            // The hint shows whenever the strip holds no tiles, including after a failed query.
            Leerhinweis.An(_kacheln, () => _kacheln.Controls.Count == 0, () => "Noch keine anderen Fragmente.");
            KachelnEinpassen();
        }

        /// <summary>
        /// Fits every tile to the strip's inner width and leaves room for a vertical scroll bar, so
        /// no horizontal one appears. A client width of 184, a 17 px scroll bar and a 6 px
        /// horizontal margin give tiles 161 px wide. Tiles are never narrower than 40.
        /// </summary>
        private void KachelnEinpassen()
        {
            int breite = _kacheln.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            foreach (Control kachel in _kacheln.Controls)
                kachel.Width = Math.Max(40, breite - kachel.Margin.Horizontal);
        }

        /// <summary>Setzt an der Einfügemarke der Beschreibung einen Verweis auf das Fragment der Kachel.</summary>
        private void FuegeVerweisEin(CodeFragmentControl kachel)
        {
            // A tile titled Liste with ID 42 gives [Liste](#42).
            string verweis = "[" + kachel.Title + "](#" + kachel.Id + ")";
            // The link goes in at the start of any selection without replacing the selected text.
            // Setting Text resets the caret, so the caret is then put just after the inserted
            // link.
            int stelle = _txtBeschreibung.SelectionStart;
            _txtBeschreibung.Text = _txtBeschreibung.Text.Insert(stelle, verweis);
            _txtBeschreibung.SelectionStart = stelle + verweis.Length;
            _txtBeschreibung.Focus();
        }

        private void Speichern()
        {
            // The title is trimmed, so a title of only spaces counts as empty.
            string titel = _txtTitel.Text.Trim();
            if (titel.Length == 0)
            {
                // Returning without a DialogResult keeps the dialog open with all entries intact.
                Meldung.Zeige("Bitte gib eine Bezeichnung ein.", "Fragment",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtTitel.Focus();
                return;
            }

            // Description and code are stored as typed; tags and file path are trimmed.
            // LastUpdateDate is set from local time on every save.
            var werte = new Dictionary<string, object>
            {
                { "Title", titel },
                { "Description", _txtBeschreibung.Text },
                { "Code", _txtCode.Text },
                { "Tags", _txtTags.Text.Trim() },
                { "FilePath", _txtDatei.Text.Trim() },
                { "LastUpdateDate", DateTime.Now }
            };
            // Ohne Auswahl bleibt die gespeicherte Kategorie, auch eine ausgeblendete, die mit
            // einer gleichnamigen neuen Kategorie samt Zuordnung zurückkehrt.
            if (_cmbKategorie.SelectedItem is Category kategorie)
                werte["Category"] = kategorie.Id;
            try
            {
                if (_fragment == null)
                {
                    // For a new fragment, the ID comes from the GetNextTan procedure for the
                    // CodeFragments table before the insert.
                    var naechste = new SqlParameter("@NextTan", SqlDbType.BigInt) { Direction = ParameterDirection.Output };
                    _sqlDatenbank.ExecuteProcedure("GetNextTan", out long id,
                        new SqlParameter("@TargetTable", "CodeFragments"), naechste);
                    werte["Id"] = id;
                    // Creator and creation date are written only on insert, so an update never
                    // changes them.
                    werte["CreatorName"] = Environment.UserName;
                    werte["CreateDate"] = DateTime.Now;
                    _sqlDatenbank.Insert("CodeFragments", werte);
                }
                else
                {
                    // The existing row is matched by its ID converted to a long. A non-numeric ID
                    // throws here and ends in the error message below.
                    _sqlDatenbank.Update("CodeFragments", werte, "Id = @Id",
                        new SqlParameter("@Id", Convert.ToInt64(_fragment.ID)));
                }
            }
            catch (Exception ex)
            {
                // After a failed write the dialog stays open, so nothing typed is lost.
                Meldung.Zeige("Das Fragment konnte nicht gespeichert werden:\n\n" + ex.Message, "Fehler",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Reached only after a successful write. Setting DialogResult closes the modal dialog
            // and tells the caller to reload.
            DialogResult = DialogResult.OK;
        }
    }
}
