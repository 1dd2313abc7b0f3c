/*
 * Runs the main fragment browser window. On Load, it styles the form and builds the search field,
 * the header gear, the list context menu and the empty-list hint. It then loads every row of
 * CodeFragments into _codeFragments, fills the list and silently writes the HTML export.
 * _codeFragments is the one in-memory copy. AktualisiereListe filters it through Passt by the
 * search text into the list box and restores the selection by ID, and the read-only detail fields
 * follow the selection. Adding and editing open CodeFragmentEditorForm and reload only when it
 * returns OK. Deleting removes the row and then the local entry. In the header, the icon, gear and
 * version notice share one margin from Kopfrand, scaled with the header height.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using PribeNex;
using AlvaVex;

namespace PribeNex.Bibliothek
{
    public partial class CodeFragmentsBrowserForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Window message that BaueSuchfeld sends through SendMessage to set the search box's grey
        /// placeholder text.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Handed to the editor and the category dialog, which build their own database objects
        /// from it.
        /// </summary>
        private string _connectionString = DatabaseInitializer.ConnectionString;        
        /// <summary>
        /// The full set as last loaded. The list box shows a filtered subset of these same objects,
        /// while the HTML export, the heading count and the empty-list hint read the whole set.
        /// </summary>
        private List<CodeFragment> _codeFragments;
        private SqlDatenbank _sqlDatenbank;
        private CodeFragmentExportManager _exportManager;
        private CategoryManager _categoryManager;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListBox _codeFragmentsListBox;
        private System.Windows.Forms.Button _btnAddCodeFragment;
        private System.Windows.Forms.Button _btnEditCodeFragment;
        private System.Windows.Forms.Button _btnDeleteCodeFragment;
        private System.Windows.Forms.Button _btnManageCategories;
        private System.Windows.Forms.Button _btnRefreshHtml;
        private System.Windows.Forms.Button _btnOpenHtml;
        private System.Windows.Forms.Label _lblCodeFragments;
        private System.Windows.Forms.Label _lblDescription;
        private System.Windows.Forms.Label _lblCategory;
        private System.Windows.Forms.Label _lblCode;
        private System.Windows.Forms.TextBox _txtDescription;
        private System.Windows.Forms.TextBox _txtCategory;
        private System.Windows.Forms.RichTextBox _txtCode;
        private System.Windows.Forms.Panel _panelHeader;
        private System.Windows.Forms.Label _lblTitel;
        private System.Windows.Forms.Panel _panelActionButtons;
        private System.Windows.Forms.Panel _panelLeftContainer;
        private System.Windows.Forms.Panel _panelRightContainer;
        private System.Windows.Forms.PictureBox _programmsymbol;
        /// <summary>
        /// Stays null when no program icon is built; Kopfrand then falls back to the title's left
        /// edge.
        /// </summary>
        private Func<int> _kopfrand;
        /// <summary>
        /// Null until BaueLeerhinweis runs, which is why AktualisiereListe checks it before use.
        /// </summary>
        private Leerhinweis _leerhinweis;
        private ContextMenuStrip _listenmenue;
        /// <summary>
        /// Null until ErstelleEinstellungenButton runs. The version notice falls back to the
        /// header's right edge while it is missing.
        /// </summary>
        private Button _zahnrad;
        /// <summary>
        /// Null until RichteFelderAus builds it; every reader treats a missing field as an empty
        /// search.
        /// </summary>
        private TextBox _suche;

        /// <summary>
        /// One tooltip component for the whole form, shared by every SetToolTip call in this class.
        /// </summary>
        private readonly ToolTip _tipps = new ToolTip
        {
            AutoPopDelay = 20000,
            InitialDelay = 500,
            ReshowDelay = 200
        };

        /// <summary>
        /// Gives the horizontal margin shared by the program icon, the gear and the version notice.
        /// </summary>
        private int Kopfrand()
        {
            if (_kopfrand == null)
            {
                // Without the icon, the title's left edge is the margin. With the icon, the layout
                // handler moves the title to the right, so the proportional function from
                // ZeigeProgrammsymbol is used instead.
                return _lblTitel.Left;
            }

            return _kopfrand();
        }

        private void ZeigeProgrammsymbol()
        {
            // Without a symbol, no icon is built and _kopfrand stays null.
            if (PribeNex.Programmsymbol.Symbol == null)
            {
                return;
            }

            // The margin is kept as a share of the header height, so the icon gap grows with the
            // header: a left of 11 on a height of 41 gives about 0.27, and 22 at a height of 82.
            float randAnteil = (float)_lblTitel.Left / Math.Max(1, _panelHeader.Height);
            _kopfrand = () => (int)Math.Round(randAnteil * _panelHeader.Height);
            _programmsymbol = new PictureBox
            {
                Name = "picProgrammsymbol",
                SizeMode = PictureBoxSizeMode.CenterImage,
                BackColor = Color.Transparent,
                TabStop = false
            };
            // The icon goes into the header panel, so the header's Layout event below positions
            // it.
            _panelHeader.Controls.Add(_programmsymbol);
            _tipps.SetToolTip(_programmsymbol,
                "AlvaVex, Version " + PribeNex.Anwendung.Programmversion + ".");

            // Remembers the last rendered size so the bitmap is only regenerated when the header
            // height actually changes.
            int letzteGroesse = 0;
            _panelHeader.Layout += (s, e) =>
            {
                // Inner padding is an eighth of the header height, at least 2 px; with a height of
                // 41 that gives padding 5 and an icon size of 31.
                int abstand = Math.Max(2, _panelHeader.Height / 8);
                int groesse = _panelHeader.Height - 2 * abstand;
                int rand = _kopfrand();
                // A header too small for any icon would give SetBounds a zero or negative size, so
                // layout stops here.
                if (groesse <= 0)
                {
                    return;
                }

                _programmsymbol.SetBounds(rand, abstand, groesse, groesse);
                // The title moves right of the icon with a gap of a quarter of the icon size, at
                // least 4. A margin of 11 and a size of 31 give a gap of 7 and a title left edge
                // of 49.
                _lblTitel.Left = rand + groesse + Math.Max(4, groesse / 4);
                if (groesse != letzteGroesse)
                {
                    Bitmap bild = PribeNex.Programmsymbol.Bild(groesse);
                    if (bild != null)
                    {
                        // The old bitmap is disposed only after the new one is assigned, so the
                        // PictureBox never draws a disposed image; if no bitmap comes back, the
                        // size is left as not rendered and is tried again.
                        Image alt = _programmsymbol.Image;
                        _programmsymbol.Image = bild;
                        alt?.Dispose();
                        letzteGroesse = groesse;
                    }
                }
            };
            // The last bitmap still belongs to the PictureBox and is released with the form.
            Disposed += (s, e) => _programmsymbol.Image?.Dispose();
        }

        private void BaueLinkleiste()
        {
            // A new separator is created for each use, because a control can only have one parent
            // slot in the flow panel.
            Label Trenner()
            {
                return new Label
                {
                    Text = "|",
                    AutoSize = true,
                    ForeColor = Color.FromArgb(189, 189, 189),
                    Margin = new Padding(0, 2, 0, 2)
                };
            }

            // RightToLeft flow puts the first link added at the right edge, so the strip reads
            // from Hilfe on the left to Spenden on the right. AutoSize with GrowAndShrink keeps it
            // exactly one row high.
            var leiste = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(4, 0, 4, 2)
            };
            // Used for both the normal and the visited colour, so a link looks the same after it
            // has been clicked.
            Color blau = Color.FromArgb(0, 120, 215);

            // Local factory for one link with its tooltip and click handler. Each link captures
            // its own url.
            LinkLabel Link(string text, string tipp, string url)
            {
                var link = new LinkLabel
                {
                    Text = text,
                    AutoSize = true,
                    LinkColor = blau,
                    ActiveLinkColor = Color.FromArgb(13, 71, 161),
                    VisitedLinkColor = blau,
                    Margin = new Padding(6, 2, 6, 2)
                };
                link.LinkClicked += (s, e) =>
                {
                    // A null URL marks the help link, which opens the help file embedded in the
                    // program instead of a web page.
                    if (url == null)
                    {
                        OeffneHilfe();
                        return;
                    }

                    // A failed browser start is swallowed; the click then simply does nothing.
                    try
                    {
                        Process.Start(url);
                    }
                    catch (Exception)
                    {
                    }
                };
                _tipps.SetToolTip(link, tipp);
                return link;
            }

            leiste.Controls.Add(Link("Spenden",
                "Freiwillige Unterstützung. Öffnet paypal.me/Beispielkonto im Browser.",
                "https://paypal.me/Beispielkonto"));
            leiste.Controls.Add(Trenner());
            leiste.Controls.Add(Link("Software-Idee?",
                "Du brauchst ein eigenes Programm? Öffnet die Lösungsanfrage auf softwareseite.example.",
                "https://softwareseite.example/loesungsanfrage/"));
            leiste.Controls.Add(Trenner());
            leiste.Controls.Add(Link("softwareseite.example",
                "Öffnet softwareseite.example im Browser.",
                "https://softwareseite.example"));
            leiste.Controls.Add(Trenner());
            leiste.Controls.Add(Link("Hilfe",
                "Öffnet die Hilfe mit allen Funktionen im Browser (F1).",
                null));
            _tipps.SetToolTip(leiste,
                "Hilfe und Links zu softwareseite.example, zur Lösungsanfrage und zum Spenden.");
            Controls.Add(leiste);
        }

        private void BaueVersionshinweis()
        {
            // Captured by the click handler, so a product page supplied later by the version check
            // replaces this default before the link is shown.
            string produktseite = "https://softwareseite.example";
            // Hidden until the version check reports a newer version. Anchored top and right, so
            // it keeps its distance from the right edge when the header widens.
            var hinweis = new LinkLabel
            {
                AutoSize = true,
                Visible = false,
                BackColor = Color.Transparent,
                LinkColor = Color.White,
                ActiveLinkColor = Color.FromArgb(255, 224, 130),
                VisitedLinkColor = Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            hinweis.LinkClicked += (s, e) =>
            {
                try
                {
                    Process.Start(produktseite);
                }
                catch (Exception)
                {
                }
            };
            _panelHeader.Controls.Add(hinweis);

            // The notice is filled and shown only inside this callback, which receives the data of
            // the newer version.
            PribeNex.Versionsabgleich.BeimAnzeigen(this, "AlvaVex",
                Assembly.GetExecutingAssembly().GetName().Version,
                (PribeNex.Versionsabgleich.NeueVersion neu) =>
                {
                    // Only an absolute http or https address is taken over; anything else keeps
                    // the default page, so Process.Start is never handed another scheme.
                    if (!string.IsNullOrWhiteSpace(neu.Produktseite)
                        && Uri.TryCreate(neu.Produktseite, UriKind.Absolute, out Uri seite)
                        && (seite.Scheme == Uri.UriSchemeHttp || seite.Scheme == Uri.UriSchemeHttps))
                    {
                        produktseite = neu.Produktseite;
                    }

                    // Text and font are set before the location, because PreferredWidth and
                    // PreferredHeight below are measured from them. At 70 percent of the title
                    // size, a 15 pt title gives 10.5 pt.
                    hinweis.Font = new Font(_lblTitel.Font.FontFamily, _lblTitel.Font.Size * 0.7f, FontStyle.Bold);
                    hinweis.Text = "Neue Version " + neu.Version;
                    // Placed left of the gear button, or of the header edge if there is no gear
                    // yet, and centred vertically on the title.
                    hinweis.Location = new Point(
                        (_zahnrad != null ? _zahnrad.Left : _panelHeader.ClientSize.Width) - hinweis.PreferredWidth - Kopfrand(),
                        _lblTitel.Top + (_lblTitel.Height - hinweis.PreferredHeight) / 2);
                    _tipps.SetToolTip(hinweis, "AlvaVex " + neu.Version +
                        " ist auf softwareseite.example verfügbar. Öffnet die Produktseite zum Herunterladen.");
                    // Made visible only after text, font and position are final, so it never shows
                    // half laid out.
                    hinweis.Visible = true;
                });
        }

        private void BaueTeiler()
        {
            // MinSize 150 keeps the list panel at least 150 px wide, and MinExtra 250 leaves 250
            // px for the details. The form's BackColor makes the bar blend in.
            Splitter list_splitter = new Splitter
            {
                Dock = DockStyle.Left,
                Width = 6,
                MinSize = 150,
                MinExtra = 250,
                BackColor = BackColor
            };
            Controls.Add(list_splitter);
            // With docking, a higher child index is docked earlier. Placing the splitter just
            // after the fill panel puts it right of the left-docked list panel.
            Controls.SetChildIndex(list_splitter, Controls.GetChildIndex(_panelRightContainer) + 1);

            // The list now stretches with its panel, so dragging the splitter widens it too.
            _codeFragmentsListBox.Anchor |= AnchorStyles.Right;
            // Long titles can be scrolled sideways instead of being cut off.
            _codeFragmentsListBox.HorizontalScrollbar = true;

            _tipps.SetToolTip(list_splitter,
                "Ziehen, um die Fragmentliste breiter oder schmaler zu machen. Die Breite bleibt gespeichert.");
            list_splitter.SplitterMoved += (s, e) =>
            {
                float faktor = PribeNex.LesehilfeFenster.Faktor(this);
                // The width is saved divided by the reading-aid factor, so it survives a later
                // change of text size; at factor 1.25 and 300 px, 240 is stored.
                AppSettings.Listenbreite = (int)Math.Round(_panelLeftContainer.Width / faktor);
            };
        }

        private void CodeFragmentsBrowserForm_Load(object sender, EventArgs e)
        {
            // Order matters: ApplyDesignSystem builds the search field used by the list filter,
            // the gear must exist before the version notice is positioned, and the empty-list hint
            // must exist before the first AktualisiereListe.
            ApplyDesignSystem();

            ErstelleEinstellungenButton();
            BaueListenmenue();
            BaueLeerhinweis();
            LadeCodeFragmente();
            AktualisiereListe();
            StyleButtons();
            SetzeTooltips();

            // Auto-generate HTML file on load
            CreateHtmlFile();
        }

        private void BaueLeerhinweis()
        {
            // The hint text depends on whether the store itself is empty or only the search
            // filtered everything out.
            _leerhinweis = Leerhinweis.An(
                _codeFragmentsListBox,
                () => _codeFragmentsListBox.Items.Count == 0,
                () => _codeFragments.Count == 0
                    ? "Noch keine Fragmente. Leg eines mit Neu an."
                    : "Kein Fragment passt zu deiner Suche. Ändere den Suchtext oder leer ihn mit Esc.",
                _tipps,
                "Die Liste ist leer. Mit Neu legst du ein Fragment an, mit dem Suchfeld darüber " +
                "findest du vorhandene wieder.");
        }

        private void BaueListenmenue()
        {
            // One menu is shared by all list items; Opening adapts it to the current selection.
            _listenmenue = new ContextMenuStrip();

            var symbolpunkte = new List<Tuple<ToolStripMenuItem, string>>();
            // Only items whose symbol exists are recorded, so that their images can be redrawn
            // each time the menu opens.
            ToolStripMenuItem Punkt(string text, string symbol, string tipp, EventHandler tun)
            {
                var punkt = new ToolStripMenuItem(text) { ToolTipText = tipp };
                punkt.Click += tun;
                _listenmenue.Items.Add(punkt);
                if (PribeNex.Symbole.Gibt(symbol))
                {
                    symbolpunkte.Add(Tuple.Create(punkt, symbol));
                }

                return punkt;
            }
            var bearbeiten = Punkt("Bearbeiten", "edit",
                "Öffnet das markierte Fragment zum Ändern. Doppelklick tut dasselbe.",
                EditCodeFragmentButton_Click);
            var kopieren = Punkt("Code kopieren", "copy",
                "Legt den Code des markierten Fragments in die Zwischenablage.",
                (s, e) => KopiereCode());
            _listenmenue.Items.Add(new ToolStripSeparator());
            var loeschen = Punkt("Löschen", "delete",
                "Löscht das markierte Fragment nach Rückfrage endgültig.",
                DeleteCodeFragmentButton_Click);

            // Images are rebuilt on every opening so they follow the current text colour and
            // reading-aid scale.
            _listenmenue.Opening += (s, e) =>
            {
                // Without a selected fragment, all three entries are disabled.
                bool markiert = SelectedFragment != null;
                bearbeiten.Enabled = markiert;
                kopieren.Enabled = markiert;
                loeschen.Enabled = markiert;

                var schriftfarbe = PribeNex.Farbschema.Farbe(DesignSystem.TEXT_PRIMARY);
                // The menu symbols are 16 px, scaled by the reading aid of this window.
                int groesse = PribeNex.LesehilfeFenster.Mass(this, 16);
                foreach (var punkt in symbolpunkte)
                {
                    punkt.Item1.Image = PribeNex.Symbole.Bild(punkt.Item2, groesse, schriftfarbe);
                }
            };

            _codeFragmentsListBox.MouseDown += (s, e) =>
            {
                // A right click first selects the item under the pointer, so the menu acts on that
                // item rather than on the old selection. A click on empty space keeps the
                // selection.
                if (e.Button != MouseButtons.Right)
                {
                    return;
                }

                int eintrag = _codeFragmentsListBox.IndexFromPoint(e.Location);
                if (eintrag >= 0)
                {
                    _codeFragmentsListBox.SelectedIndex = eintrag;
                }
            };
            // Attached after the MouseDown handler, so a right click selects first and the menu
            // then opens on that item.
            _codeFragmentsListBox.ContextMenuStrip = _listenmenue;
            PribeNex.Tooltipstil.FuerMenue(_listenmenue);
        }

        private void KopiereCode()
        {
            // A missing selection or empty code does nothing and shows no message.
            CodeFragment fragment = SelectedFragment;
            if (fragment == null || string.IsNullOrEmpty(fragment.Code))
            {
                return;
            }

            // Clipboard.SetText can throw when another process holds the clipboard, which is why
            // this step is inside try.
            try
            {
                Clipboard.SetText(fragment.Code);

                // Shows the copy notice in the list heading, which AktualisiereUeberschrift later
                // overwrites.
                _lblCodeFragments.Text = "Code kopiert: " + fragment.Title;
                // The heading shows a copy notice for 2.5 s; the one-shot timer disposes itself
                // and then restores the heading, including any search count.
                var zurueck = new Timer { Interval = 2500 };
                zurueck.Tick += (s, e) =>
                {
                    zurueck.Stop();
                    zurueck.Dispose();
                    AktualisiereUeberschrift();
                };
                zurueck.Start();
            }
            catch (Exception ex)
            {
                Meldung.Zeige("Der Code konnte nicht kopiert werden:\n" + ex.Message,
                    "Kopieren", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ErstelleEinstellungenButton()
        {
            // The header colour serves as the gear's face and line colour, so it has no visible
            // outline against the header.
            Color kopffarbe = _panelHeader.BackColor;
            _zahnrad = PribeNex.Zahnradmenue.Knopf(
                new PribeNex.Zahnradoptionen
                {
                    Einstellungen = EinstellungenButton_Click,
                    HinweisEinstellungen = "Ausgabeordner der HTML-Datei, SQL-Server-Instanz und Schriftgröße festlegen.",
                    Hilfe = (s, e) => OeffneHilfe(),
                    HinweisHilfe = "Öffnet die Hilfe mit allen Funktionen im Browser (F1)."
                },
                new PribeNex.Knopffarben
                {
                    Flaeche = kopffarbe,
                    FlaecheHover = DesignSystem.PRIMARY_LIGHT,
                    FlaecheGedrueckt = DesignSystem.PRIMARY_DARK,
                    Text = Color.White,
                    Linie = kopffarbe,
                    Akzent = Color.White
                });
            _zahnrad.Name = "Zahnrad";
            _zahnrad.TabIndex = 7;
            _panelHeader.Controls.Add(_zahnrad);
            PribeNex.Farbschema.Ausnehmen(_panelHeader);
            _panelHeader.Layout += (s, e) =>
            {
                // A header 41 high gives a padding of 5 and a size of 31. In a header 675 wide
                // with a margin of 11, that puts the gear at x 633.
                int abstand = Math.Max(2, _panelHeader.Height / 8);
                int groesse = _panelHeader.Height - 2 * abstand;
                // The gear uses the same size formula as the program icon and sits inside the
                // right margin, mirroring the icon's left margin.
                _zahnrad.SetBounds(_panelHeader.ClientSize.Width - Kopfrand() - groesse, abstand, groesse, groesse);
            };
            _tipps.SetToolTip(_zahnrad, "Einstellungen, Schriftgröße und Hilfe.");

            // KeyPreview lets F1 reach the form even while a child control has focus.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F1)
                {
                    // Marking the key as handled keeps the focused control from acting on F1 as
                    // well.
                    e.Handled = true;
                    OeffneHilfe();
                }
            };
        }

        private void OeffneHilfe()
        {
            try
            {
                // The embedded help is copied to a fixed temp path on every call, so the browser
                // always opens the current content; an open copy being locked leads to the warning
                // below.
                string pfad = Path.Combine(Path.GetTempPath(), "AlvaVex", "hilfe.html");
                // Creates the folder if missing; an existing folder is left as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(pfad));
                using (Stream quelle = typeof(CodeFragmentsBrowserForm).Assembly
                    .GetManifestResourceStream("AlvaVex.hilfe.html"))
                {
                    if (quelle == null)
                    {
                        throw new InvalidOperationException("Die Hilfedatei fehlt im Programm.");
                    }

                    // File.Create overwrites the previous copy with the current resource content.
                    using (FileStream ziel = File.Create(pfad))
                    {
                        quelle.CopyTo(ziel);
                    }
                }

                // Process.Start is given the file path, so the file opens with its associated
                // program.
                Process.Start(pfad);
            }
            catch (Exception ex)
            {
                // Any failing step, including a missing resource, ends here with a warning instead
                // of an exception.
                Meldung.Zeige("Die Hilfe konnte nicht geöffnet werden:\n" + ex.Message,
                    "Hilfe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Used only to send EM_SETCUEBANNER, the gray placeholder text of the search box.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr fenster, int nachricht,
            IntPtr w, string l);

        /// <summary>
        /// On OK, the export manager is replaced by a new one and the HTML is rewritten from the
        /// fragments already in memory. Cancel leaves both as they were.
        /// </summary>
        private void EinstellungenButton_Click(object sender, EventArgs e)
        {
            using (var dlg = new EinstellungenForm())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _exportManager = new CodeFragmentExportManager(null);
                    CreateHtmlFile();
                }
            }
        }

        private void LadeCodeFragmente()
        {
            try
            {
                // Rows come sorted by Title ascending, and the list shows them in that order.
                var command = _sqlDatenbank.BuildSqlQuery("CodeFragments",
                    new List<string> { "Id", "Title", "Description", "Code", "Category", "CreatorName", 
                                     "FilePath", "CreateDate", "Tags" },
                    false, null, null, null, null, null, new Dictionary<string, string> { { "Title", "ASC" } });

                // The query runs before anything in memory is touched.
                IEnumerable<Dictionary<string, object>> models = _sqlDatenbank.ExecuteQuery(command);

                // The list is cleared only after the query has succeeded, so a query error keeps
                // the previously loaded fragments.
                _codeFragments.Clear();

                // Kategorie-IDs zu lesbaren Namen aufloesen.
                var namen = _categoryManager.GetAllActiveCategories()
                    .GroupBy(k => k.Id)
                    .ToDictionary(g => g.Key, g => g.First().Name);

                // namen groups by ID first, so a duplicate category ID keeps its first name
                // instead of making ToDictionary throw. Columns read as DBNull become empty
                // strings through ToString.
                foreach (var model in models)
                {
                    // A missing, non-numeric or inactive category ID shows as an empty category.
                    string kategorie = string.Empty;
                    if (int.TryParse(model["Category"].ToString(), out int kategorieId)
                        && namen.TryGetValue(kategorieId, out string name))
                    {
                        kategorie = name;
                    }

                    // The category is stored as its readable name, not its ID; the detail field
                    // and the search both work on that name.
                    _codeFragments.Add(new CodeFragment
                    {
                        Title = model["Title"].ToString(),
                        Description = model["Description"].ToString(),
                        Code = model["Code"].ToString(),
                        Category = kategorie,
                        CreatorName = model["CreatorName"].ToString(),
                        FilePath = model["FilePath"].ToString(),
                        CreateDate = Convert.ToDateTime(model["CreateDate"]),
                        Tags = model["Tags"].ToString(),
                        ID = model["Id"].ToString(),
                    });
                }
            }
            catch (Exception ex)
            {
                Meldung.Zeige("Fehler beim Laden der Fragmente: " + ex.Message,
                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prüft, ob Edge installiert ist
        /// </summary>
        /// <returns>True, wenn Edge installiert ist</returns>
        public bool IsEdgeInstalled()
        {
            // Tests only that this key exists, in the WOW6432Node view of HKLM; no value is read.
            // The key is disposed right after.
            string regPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Prüft, ob Chrome installiert ist
        /// </summary>
        /// <returns>True, wenn Chrome installiert ist</returns>
        public bool IsChromeInstalled()
        {
            // Same test, for the Chrome uninstall entry in the WOW6432Node view.
            string regPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Prüft, ob Firefox installiert ist
        /// </summary>
        /// <returns>True, wenn Firefox installiert ist</returns>
        public bool IsFirefoxInstalled()
        {
            // Same test, for the Mozilla Firefox key outside WOW6432Node.
            string regPath = @"SOFTWARE\Mozilla\Mozilla Firefox";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
            {
                return key != null;
            }
        }

        private void AktualisiereListe()
        {
            // Items are the CodeFragment objects themselves and show their Title property.
            _codeFragmentsListBox.DisplayMember = "Title";

            // The selection is remembered by ID, because reloading creates new CodeFragment
            // objects and the old reference will no longer match.
            CodeFragment zuvor = SelectedFragment;
            // _suche is still null before the design step builds it, so an empty search, which
            // shows everything, is used then.
            string suche = _suche?.Text.Trim() ?? string.Empty;

            // BeginUpdate and EndUpdate stop the list redrawing once per added item.
            _codeFragmentsListBox.BeginUpdate();
            _codeFragmentsListBox.Items.Clear();
            foreach (CodeFragment fragment in _codeFragments)
            {
                if (Passt(fragment, suche))
                {
                    // Order follows _codeFragments, which LadeCodeFragmente loads sorted by title.
                    _codeFragmentsListBox.Items.Add(fragment);
                }
            }

            if (zuvor != null)
            {
                // A selected fragment that the filter hides is not found, so nothing is
                // reselected.
                var wieder = _codeFragmentsListBox.Items.OfType<CodeFragment>()
                    .FirstOrDefault(f => f.ID == zuvor.ID);
                if (wieder != null)
                {
                    _codeFragmentsListBox.SelectedItem = wieder;
                }
            }
            _codeFragmentsListBox.EndUpdate();

            // Eine Markierung, die es nicht mehr gibt, darf nicht in den Detailfeldern
            // stehenbleiben.
            if (zuvor != null && SelectedFragment == null)
            {
                ClearDetails();
            }

            // The heading and hint are updated last, because both read the new item count.
            AktualisiereUeberschrift();
            if (_leerhinweis != null)
            {
                _leerhinweis.Aktualisieren();
            }
        }

        private void AktualisiereUeberschrift()
        {
            string suche = _suche?.Text.Trim() ?? string.Empty;
            // The count appears only while a search is active, for example "Fragmente (3 von
            // 12):".
            _lblCodeFragments.Text = suche.Length == 0
                ? "Fragmente:"
                : string.Format("Fragmente ({0} von {1}):", _codeFragmentsListBox.Items.Count,
                    _codeFragments.Count);
        }

        /// <summary>
        /// An empty search matches everything; otherwise it is a case-insensitive substring match
        /// on any of the five text fields, and null fields are skipped.
        /// </summary>
        private static bool Passt(CodeFragment fragment, string suche)
        {
            if (suche.Length == 0)
            {
                return true;
            }

            // Creator and file path are not searched. Because case is ignored, "sql" finds a title
            // "MySQL-Abfrage".
            foreach (string wert in new[] { fragment.Title, fragment.Description,
                fragment.Category, fragment.Code, fragment.Tags })
            {
                if (wert != null && wert.IndexOf(suche,
                    StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private void BaueSuchfeld()
        {
            // Placed directly below the heading and as wide as the list. Anchored left and right,
            // so it stretches together with the list.
            _suche = new TextBox
            {
                Left = _codeFragmentsListBox.Left,
                Top = _lblCodeFragments.Bottom,
                Width = _codeFragmentsListBox.Width,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = DesignSystem.GetBodyFont(),
                BorderStyle = BorderStyle.FixedSingle
            };
            _panelLeftContainer.Controls.Add(_suche);

            // A cue banner set before the handle exists would be lost, and a recreated handle
            // drops it, so it is set on every handle creation and also now if the handle already
            // exists.
            _suche.HandleCreated += (s, e) => SendMessage(_suche.Handle, EM_SETCUEBANNER, (IntPtr)1, "Suchen …");
            if (_suche.IsHandleCreated)
            {
                SendMessage(_suche.Handle, EM_SETCUEBANNER, (IntPtr)1, "Suchen …");
            }

            // Every text change refilters the whole list from _codeFragments.
            _suche.TextChanged += (s, e) => AktualisiereListe();

            // Esc leert das Feld.
            _suche.KeyDown += (s, e) =>
            {
                // Esc is consumed only when there is text to clear, so with an empty field it
                // still reaches the form.
                if (e.KeyCode == Keys.Escape && _suche.TextLength > 0)
                {
                    _suche.Clear();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };

            _tipps.SetToolTip(_suche,
                "Sucht in Bezeichnung, Beschreibung, Kategorie, Stichwörtern und Code, " +
                "auch nach Wortteilen.\r\n\r\nGroß und klein ist egal.\r\n\r\nEsc leert das Feld.");
        }

        /// <summary>
        /// Das markierte Fragment.
        /// </summary>
        private CodeFragment SelectedFragment
        {
            // Null when nothing is selected.
            get { return _codeFragmentsListBox.SelectedItem as CodeFragment; }
        }

        private void Browser_SelectedIndexChanged(object sender, EventArgs e)
        {
            CodeFragment selected = SelectedFragment;

            if (selected != null)
            {
                // Description, category and code are copied into the read-only fields as they are.
                _txtDescription.Text = selected.Description;
                _txtCategory.Text = selected.Category;
                _txtCode.Text = selected.Code;
                // The caret is moved to the start so a long code view opens at its first line, not
                // scrolled to where the last fragment was.
                _txtCode.SelectionStart = 0;
                _txtCode.ScrollToCaret();
                return;
            }

            // Also runs when the selection is cleared, so the details never show an unselected
            // fragment.
            ClearDetails();
        }

        private void Browser_DoubleClick(object sender, EventArgs e)
        {
            // Only checks that something is selected, so a double click on empty space below the
            // items still edits the current selection.
            if (_codeFragmentsListBox.SelectedItem != null)
            {
                EditCodeFragmentButton_Click(sender, e);
            }
        }

        private void ClearDetails()
        {
            _txtDescription.Text = string.Empty;
            _txtCategory.Text = string.Empty;
            _txtCode.Text = string.Empty;
        }

        private void StyleButtons()
        {
            DesignSystem.StyleButtonPrimary(_btnAddCodeFragment, "add");
            DesignSystem.StyleButtonSecondary(_btnEditCodeFragment, "edit");
            DesignSystem.StyleButtonDanger(_btnDeleteCodeFragment, "delete");
            DesignSystem.StyleButtonSecondary(_btnManageCategories, "tag");
            DesignSystem.StyleButtonSecondary(_btnRefreshHtml, "arrow_sync");
            DesignSystem.StyleButtonSecondary(_btnOpenHtml, "open");

            // The button rows are arranged when the form is first shown.
            Shown += (s, e) => RichteKnopfreihenAus();

            // Button spacing is recalculated when the reading aid changes, but only while the form
            // is visible. The static event handler is removed on close, so the closed form is not
            // kept alive or called.
            EventHandler stufe = (s, e) =>
            {
                if (Visible)
                {
                    RichteKnopfreihenAus();
                }
            };
            PribeNex.Lesehilfe.Geaendert += stufe;
            FormClosed += (s, e) => PribeNex.Lesehilfe.Geaendert -= stufe;
        }

        private void RichteKnopfreihenAus()
        {
            // One gap, 6 px scaled by the reading aid, is used for both rows: the fragment
            // actions, and the HTML and category actions.
            int abstand = PribeNex.LesehilfeFenster.Mass(this, 6);
            PribeNex.Knopfstil.Reihe(abstand, _btnAddCodeFragment, _btnEditCodeFragment,
                _btnDeleteCodeFragment);
            PribeNex.Knopfstil.Reihe(abstand, _btnRefreshHtml, _btnOpenHtml, _btnManageCategories);
        }
        private void ApplyDesignSystem()
        {
            // The detail fields are set read-only again below, because they are meant only for
            // viewing.
            this.BackColor = DesignSystem.BG_LIGHT;
            this.Font = DesignSystem.GetBodyFont();

            _lblCodeFragments.Font = DesignSystem.GetBodyFont();
            _lblCodeFragments.ForeColor = DesignSystem.TEXT_PRIMARY;
            _lblDescription.Font = DesignSystem.GetBodyFont();
            _lblDescription.ForeColor = DesignSystem.TEXT_PRIMARY;
            _lblCategory.Font = DesignSystem.GetBodyFont();
            _lblCategory.ForeColor = DesignSystem.TEXT_PRIMARY;
            _lblCode.Font = DesignSystem.GetBodyFont();
            _lblCode.ForeColor = DesignSystem.TEXT_PRIMARY;

            Beschriftungen.UeberFelder(_lblCode.Parent);
            _lblTitel.Font = DesignSystem.GetTitleFont();
            _lblTitel.ForeColor = DesignSystem.BG_WHITE;
            _codeFragmentsListBox.Font = DesignSystem.GetBodyFont();
            _codeFragmentsListBox.BackColor = DesignSystem.BG_WHITE;
            _codeFragmentsListBox.BorderStyle = BorderStyle.FixedSingle;

            _txtDescription.Font = DesignSystem.GetBodyFont();
            _txtDescription.BackColor = DesignSystem.BG_WHITE;
            _txtDescription.ReadOnly = true;
            _txtDescription.BorderStyle = BorderStyle.FixedSingle;
            _txtCategory.Font = DesignSystem.GetBodyFont();
            _txtCategory.BackColor = DesignSystem.BG_WHITE;
            _txtCategory.ReadOnly = true;
            _txtCategory.BorderStyle = BorderStyle.FixedSingle;

            // Code als mono Font
            _txtCode.Font = DesignSystem.GetCodeFont();
            _txtCode.BackColor = DesignSystem.BG_WHITE;
            _txtCode.ReadOnly = true;
            _txtCode.BorderStyle = BorderStyle.FixedSingle;

            // Runs last, after the fonts are set, because label and field sizes feed the positions
            // it computes; it also builds the search field.
            RichteFelderAus();
        }

        private void RichteFelderAus()
        {
            // The label's left edge sets the common margin used for the bottom and right gaps of
            // the fields.
            int rand = _lblCodeFragments.Left;

            // With IntegralHeight off, the list takes the exact computed height instead of
            // snapping to whole rows.
            _codeFragmentsListBox.IntegralHeight = false;

            // The list and the code box both end one margin above the bottom. A panel height of
            // 300 and a margin of 9 give a bottom of 291.
            int unten = _panelLeftContainer.ClientSize.Height - rand;
            // The search field must be built before the list top is set, because the list sits 4
            // px below it.
            BaueSuchfeld();
            _codeFragmentsListBox.Top = _suche.Bottom + 4;
            // If the search field ends at 60, the list starts at 64 and is 227 high.
            _codeFragmentsListBox.Height = unten - _codeFragmentsListBox.Top;

            foreach (Control feld in new Control[] { _txtDescription, _txtCategory, _txtCode })
            {
                // The right gap equals the margin: in a 409 wide parent, a field at left 9 becomes
                // 391 wide.
                feld.Width = feld.Parent.ClientSize.Width - feld.Left - rand;
            }
            _txtCode.Height = unten - _txtCode.Top;
        }

        private void AddCodeFragmentButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The using declaration disposes the editor at the end of the try block. The
                // editor's constructor already queries the database, so its failures are caught
                // here too.
                using var fragmentEditor = new CodeFragmentEditorForm(_connectionString);
                if (fragmentEditor.ShowDialog() == DialogResult.OK)
                {
                    // Reloads only on OK, which the editor sets only after a successful write.
                    LadeCodeFragmente();
                    AktualisiereListe();
                }
            }
            catch (Exception ex)
            {
                Meldung.Zeige("Fehler beim Hinzufügen: " + ex.Message,
                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EditCodeFragmentButton_Click(object sender, EventArgs e)
        {
            // A missing selection gets a warning; a non-null SelectedFragment is checked again
            // before the editor opens.
            if (_codeFragmentsListBox.SelectedItem != null)
            {
                try
                {
                    CodeFragment fragment = SelectedFragment;
                    if (fragment != null)
                    {
                        using var fragmentEditor = new CodeFragmentEditorForm(fragment, _connectionString);
                        if (fragmentEditor.ShowDialog() == DialogResult.OK)
                        {
                            LadeCodeFragmente();
                            AktualisiereListe();
                        }
                    }
                    else
                    {
                        Meldung.Zeige("Das ausgewählte Fragment konnte nicht gefunden werden.",
                            "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception ex)
                {
                    Meldung.Zeige("Fehler beim Bearbeiten: " + ex.Message,
                        "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                Meldung.Zeige("Bitte wähle ein Fragment zum Bearbeiten aus.",
                    "Warnung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void DeleteCodeFragmentButton_Click(object sender, EventArgs e)
        {
            // Deleting needs a selected fragment and a Yes in the confirmation.
            CodeFragment fragment = SelectedFragment;
            if (fragment != null)
            {
                DialogResult result = Meldung.Zeige(
                    "Möchtest du das Fragment '" + fragment.Title + "' wirklich löschen?",
                    "Bestätigung", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    try
                    {
                        // The ID is passed as a parameter; a null ID becomes an empty string, so
                        // the delete then matches no row.
                        _sqlDatenbank.Delete("CodeFragments", "Id = @Id",
                            new[] { new SqlParameter("@Id", fragment.ID ?? string.Empty) });

                        // Only the local entry is removed, with no reload; the selection is then
                        // gone, so AktualisiereListe clears the detail fields.
                        _codeFragments.RemoveAll(f => f.ID == fragment.ID);
                        AktualisiereListe();

                        Meldung.Zeige("Das Fragment wurde gelöscht.",
                            "Erfolg", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        Meldung.Zeige("Fehler beim Löschen: " + ex.Message,
                            "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            else
            {
                Meldung.Zeige("Bitte wähle ein Fragment zum Löschen aus.",
                    "Warnung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void CreateHtmlFile()
        {
            try
            {
                // The returned result is ignored here; only exceptions are reported.
                _exportManager.GenerateHtmlSilent(_codeFragments);
            }
            catch (Exception ex)
            {
                Meldung.Zeige("Fehler beim Generieren der HTML-Datei: " + ex.Message,
                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void RefreshAndOpenHtml()
        {
            // Reloads from the database first, so the export that is opened contains the stored
            // state.
            LadeCodeFragmente();
            _exportManager.GenerateAndOpenHtml(_codeFragments);
        }

        public void RefreshHtmlSilent()
        {
            LadeCodeFragmente();
            // The success message appears only when the export reports true; the generator handles
            // failures itself.
            if (_exportManager.GenerateHtmlSilent(_codeFragments))
            {
                Meldung.Zeige("HTML wurde erfolgreich aktualisiert!",
                    "Erfolg", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void RefreshHtmlButton_Click(object sender, EventArgs e)
        {
            // The button reloads the fragments and rewrites the export without opening it.
            RefreshHtmlSilent();
        }

        private void OpenHtmlButton_Click(object sender, EventArgs e)
        {
            // The file is checked first, so a missing export gives a hint instead of a failed
            // browser start.
            if (_exportManager.HtmlFileExists())
            {
                _exportManager.OpenHtmlInBrowser();
            }
            else
            {
                Meldung.Zeige(
                    "HTML-Datei existiert nicht. Bitte erzeuge zuerst die HTML-Datei mit dem 'HTML aktualisieren' Button.",
                    "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ManageCategoriesButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new CategoryManagerForm(_connectionString))
            {
                // The dialog's result is ignored, and the fragments are reloaded after it in any
                // case.
                dialog.ShowDialog(this);
            }
            // Umbenannte oder ausgeblendete Kategorien gleich in Liste und Details zeigen.
            LadeCodeFragmente();
            AktualisiereListe();
        }
        private void SetzeTooltips()
        {
            // Every tooltip uses the shared _tipps component with its long display time.
            _tipps.SetToolTip(_lblTitel, "Deine Sammlung von Code-Schnipseln.");

            _tipps.SetToolTip(_lblCodeFragments,
                "Alle Fragmente, nach Bezeichnung sortiert.");
            _tipps.SetToolTip(_codeFragmentsListBox,
                "Fragment anklicken, rechts stehen Beschreibung, Kategorie und Code.\r\n\r\n" +
                "Doppelklick öffnet es zum Bearbeiten.\r\n\r\n" +
                "Rechte Maustaste: bearbeiten, Code kopieren, löschen.");

            // Die Detailfelder sind nur Lesefenster, geschrieben wird ueber Bearbeiten.
            _tipps.SetToolTip(_lblDescription, "Beschreibung des markierten Fragments.");
            _tipps.SetToolTip(_txtDescription,
                "Beschreibung des markierten Fragments, nur zum Lesen. Ändern über Bearbeiten.");
            _tipps.SetToolTip(_lblCategory, "Kategorie des markierten Fragments.");
            _tipps.SetToolTip(_txtCategory,
                "Kategorie des markierten Fragments, nur zum Lesen.");
            _tipps.SetToolTip(_lblCode, "Code des markierten Fragments.");
            _tipps.SetToolTip(_txtCode,
                "Der Code, nur zum Lesen. Markieren und mit Strg+C kopieren.");

            _tipps.SetToolTip(_btnAddCodeFragment, "Neues Fragment anlegen.");
            _tipps.SetToolTip(_btnEditCodeFragment, "Markiertes Fragment bearbeiten.");
            _tipps.SetToolTip(_btnDeleteCodeFragment,
                "Markiertes Fragment nach Rückfrage endgültig löschen.");
            _tipps.SetToolTip(_btnManageCategories,
                "Kategorien anlegen, umbenennen und entfernen.");
            _tipps.SetToolTip(_btnRefreshHtml,
                "Schreibt die HTML-Datei mit allen Fragmenten neu, zum Durchsuchen im Browser.");
            _tipps.SetToolTip(_btnOpenHtml,
                "Öffnet die HTML-Datei im Browser. Dort gibt es eine Suche und einen Kategorienfilter.");
        }

        /// <summary>
        /// Disposes the designer's component container. Other resources, such as the icon bitmap,
        /// are released by their own Disposed handlers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Sets the layout at a design size of 675 by 427; the Load steps later resize and restyle
        /// much of it. The right panel is added first, so it docks last and fills whatever the
        /// header, the button panel and the list panel leave.
        /// </summary>
        private void InitializeComponent()
        {
            this._codeFragmentsListBox = new System.Windows.Forms.ListBox();
            this._btnAddCodeFragment = new System.Windows.Forms.Button();
            this._btnEditCodeFragment = new System.Windows.Forms.Button();
            this._btnDeleteCodeFragment = new System.Windows.Forms.Button();
            this._btnManageCategories = new System.Windows.Forms.Button();
            this._btnRefreshHtml = new System.Windows.Forms.Button();
            this._btnOpenHtml = new System.Windows.Forms.Button();
            this._lblCodeFragments = new System.Windows.Forms.Label();
            this._lblDescription = new System.Windows.Forms.Label();
            this._lblCategory = new System.Windows.Forms.Label();
            this._lblCode = new System.Windows.Forms.Label();
            this._txtDescription = new System.Windows.Forms.TextBox();
            this._txtCategory = new System.Windows.Forms.TextBox();
            this._txtCode = new System.Windows.Forms.RichTextBox();
            this._panelHeader = new System.Windows.Forms.Panel();
            this._lblTitel = new System.Windows.Forms.Label();
            this._panelActionButtons = new System.Windows.Forms.Panel();
            this._panelLeftContainer = new System.Windows.Forms.Panel();
            this._panelRightContainer = new System.Windows.Forms.Panel();
            this._panelHeader.SuspendLayout();
            this._panelActionButtons.SuspendLayout();
            this._panelLeftContainer.SuspendLayout();
            this._panelRightContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // _codeFragmentsListBox
            // 
            this._codeFragmentsListBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this._codeFragmentsListBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._codeFragmentsListBox.FormattingEnabled = true;
            this._codeFragmentsListBox.Location = new System.Drawing.Point(9, 47);
            this._codeFragmentsListBox.Margin = new System.Windows.Forms.Padding(2);
            this._codeFragmentsListBox.Name = "codeFragmentsListBox";
            this._codeFragmentsListBox.Size = new System.Drawing.Size(240, 204);
            this._codeFragmentsListBox.TabIndex = 0;
            this._codeFragmentsListBox.SelectedIndexChanged += new System.EventHandler(this.Browser_SelectedIndexChanged);
            this._codeFragmentsListBox.DoubleClick += new System.EventHandler(this.Browser_DoubleClick);
            // 
            // _btnAddCodeFragment
            // 
            this._btnAddCodeFragment.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(76)))), ((int)(((byte)(175)))), ((int)(((byte)(80)))));
            this._btnAddCodeFragment.FlatAppearance.BorderSize = 0;
            this._btnAddCodeFragment.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnAddCodeFragment.ForeColor = System.Drawing.Color.White;
            this._btnAddCodeFragment.Location = new System.Drawing.Point(9, 10);
            this._btnAddCodeFragment.Margin = new System.Windows.Forms.Padding(2);
            this._btnAddCodeFragment.Name = "AddCodeFragmentButton";
            this._btnAddCodeFragment.Size = new System.Drawing.Size(82, 28);
            this._btnAddCodeFragment.TabIndex = 1;
            this._btnAddCodeFragment.Text = "Neu";
            this._btnAddCodeFragment.UseVisualStyleBackColor = false;
            this._btnAddCodeFragment.Click += new System.EventHandler(this.AddCodeFragmentButton_Click);
            // 
            // _btnEditCodeFragment
            // 
            this._btnEditCodeFragment.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(150)))), ((int)(((byte)(243)))));
            this._btnEditCodeFragment.FlatAppearance.BorderSize = 0;
            this._btnEditCodeFragment.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnEditCodeFragment.ForeColor = System.Drawing.Color.White;
            this._btnEditCodeFragment.Location = new System.Drawing.Point(96, 10);
            this._btnEditCodeFragment.Margin = new System.Windows.Forms.Padding(2);
            this._btnEditCodeFragment.Name = "EditCodeFragmentButton";
            this._btnEditCodeFragment.Size = new System.Drawing.Size(116, 28);
            this._btnEditCodeFragment.TabIndex = 2;
            this._btnEditCodeFragment.Text = "Bearbeiten";
            this._btnEditCodeFragment.UseVisualStyleBackColor = false;
            this._btnEditCodeFragment.Click += new System.EventHandler(this.EditCodeFragmentButton_Click);
            // 
            // _btnDeleteCodeFragment
            // 
            this._btnDeleteCodeFragment.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(244)))), ((int)(((byte)(67)))), ((int)(((byte)(54)))));
            this._btnDeleteCodeFragment.FlatAppearance.BorderSize = 0;
            this._btnDeleteCodeFragment.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnDeleteCodeFragment.ForeColor = System.Drawing.Color.White;
            this._btnDeleteCodeFragment.Location = new System.Drawing.Point(216, 10);
            this._btnDeleteCodeFragment.Margin = new System.Windows.Forms.Padding(2);
            this._btnDeleteCodeFragment.Name = "DeleteCodeFragmentButton";
            this._btnDeleteCodeFragment.Size = new System.Drawing.Size(103, 28);
            this._btnDeleteCodeFragment.TabIndex = 3;
            this._btnDeleteCodeFragment.Text = "Löschen";
            this._btnDeleteCodeFragment.UseVisualStyleBackColor = false;
            this._btnDeleteCodeFragment.Click += new System.EventHandler(this.DeleteCodeFragmentButton_Click);
            // 
            // _btnManageCategories
            // 
            this._btnManageCategories.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(150)))), ((int)(((byte)(243)))));
            this._btnManageCategories.FlatAppearance.BorderSize = 0;
            this._btnManageCategories.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnManageCategories.ForeColor = System.Drawing.Color.White;
            this._btnManageCategories.Location = new System.Drawing.Point(261, 42);
            this._btnManageCategories.Margin = new System.Windows.Forms.Padding(2);
            this._btnManageCategories.Name = "ManageCategoriesButton";
            this._btnManageCategories.Size = new System.Drawing.Size(145, 28);
            this._btnManageCategories.TabIndex = 6;
            this._btnManageCategories.Text = "Kategorien";
            this._btnManageCategories.UseVisualStyleBackColor = false;
            this._btnManageCategories.Click += new System.EventHandler(this.ManageCategoriesButton_Click);
            // 
            // _btnRefreshHtml
            // 
            this._btnRefreshHtml.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(76)))), ((int)(((byte)(175)))), ((int)(((byte)(80)))));
            this._btnRefreshHtml.FlatAppearance.BorderSize = 0;
            this._btnRefreshHtml.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnRefreshHtml.ForeColor = System.Drawing.Color.White;
            this._btnRefreshHtml.Location = new System.Drawing.Point(9, 42);
            this._btnRefreshHtml.Margin = new System.Windows.Forms.Padding(2);
            this._btnRefreshHtml.Name = "RefreshHtmlButton";
            this._btnRefreshHtml.Size = new System.Drawing.Size(120, 28);
            this._btnRefreshHtml.TabIndex = 4;
            this._btnRefreshHtml.Text = "HTML aktualisieren";
            this._btnRefreshHtml.UseVisualStyleBackColor = false;
            this._btnRefreshHtml.Click += new System.EventHandler(this.RefreshHtmlButton_Click);
            // 
            // _btnOpenHtml
            // 
            this._btnOpenHtml.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(150)))), ((int)(((byte)(243)))));
            this._btnOpenHtml.FlatAppearance.BorderSize = 0;
            this._btnOpenHtml.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnOpenHtml.ForeColor = System.Drawing.Color.White;
            this._btnOpenHtml.Location = new System.Drawing.Point(135, 42);
            this._btnOpenHtml.Margin = new System.Windows.Forms.Padding(2);
            this._btnOpenHtml.Name = "OpenHtmlButton";
            this._btnOpenHtml.Size = new System.Drawing.Size(120, 28);
            this._btnOpenHtml.TabIndex = 5;
            this._btnOpenHtml.Text = "Im Browser öffnen";
            this._btnOpenHtml.UseVisualStyleBackColor = false;
            this._btnOpenHtml.Click += new System.EventHandler(this.OpenHtmlButton_Click);
            // 
            // _lblCodeFragments
            // 
            this._lblCodeFragments.AutoSize = true;
            this._lblCodeFragments.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(33)))), ((int)(((byte)(33)))));
            this._lblCodeFragments.Location = new System.Drawing.Point(9, 10);
            this._lblCodeFragments.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this._lblCodeFragments.Name = "lblCodeFragments";
            this._lblCodeFragments.Size = new System.Drawing.Size(127, 20);
            this._lblCodeFragments.TabIndex = 0;
            this._lblCodeFragments.Text = "Fragmente:";
            this._lblCodeFragments.Visible = true;
            // 
            // _lblDescription
            // 
            this._lblDescription.AutoSize = true;
            this._lblDescription.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(33)))), ((int)(((byte)(33)))));
            this._lblDescription.Location = new System.Drawing.Point(9, 10);
            this._lblDescription.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this._lblDescription.Name = "lblDescription";
            this._lblDescription.Size = new System.Drawing.Size(108, 20);
            this._lblDescription.TabIndex = 1;
            this._lblDescription.Text = "Beschreibung:";
            // 
            // _lblCategory
            // 
            this._lblCategory.AutoSize = true;
            this._lblCategory.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(33)))), ((int)(((byte)(33)))));
            this._lblCategory.Location = new System.Drawing.Point(9, 102);
            this._lblCategory.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this._lblCategory.Name = "lblCategory";
            this._lblCategory.Size = new System.Drawing.Size(81, 20);
            this._lblCategory.TabIndex = 3;
            this._lblCategory.Text = "Kategorie:";
            // 
            // _lblCode
            // 
            this._lblCode.AutoSize = true;
            this._lblCode.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(33)))), ((int)(((byte)(33)))));
            this._lblCode.Location = new System.Drawing.Point(9, 149);
            this._lblCode.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this._lblCode.Name = "lblCode";
            this._lblCode.Size = new System.Drawing.Size(48, 20);
            this._lblCode.TabIndex = 5;
            this._lblCode.Text = "Code:";
            // 
            // _txtDescription
            // 
            this._txtDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._txtDescription.BackColor = System.Drawing.Color.White;
            this._txtDescription.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtDescription.Location = new System.Drawing.Point(9, 27);
            this._txtDescription.Margin = new System.Windows.Forms.Padding(2);
            this._txtDescription.Multiline = true;
            this._txtDescription.Name = "txtDescription";
            this._txtDescription.ReadOnly = true;
            this._txtDescription.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this._txtDescription.Size = new System.Drawing.Size(330, 65);
            this._txtDescription.TabIndex = 2;
            // 
            // _txtCategory
            // 
            this._txtCategory.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._txtCategory.BackColor = System.Drawing.Color.White;
            this._txtCategory.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtCategory.Location = new System.Drawing.Point(9, 118);
            this._txtCategory.Margin = new System.Windows.Forms.Padding(2);
            this._txtCategory.Name = "txtCategory";
            this._txtCategory.ReadOnly = true;
            this._txtCategory.Size = new System.Drawing.Size(330, 23);
            this._txtCategory.TabIndex = 4;
            // 
            // _txtCode
            // 
            this._txtCode.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._txtCode.BackColor = System.Drawing.Color.White;
            this._txtCode.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtCode.Font = new System.Drawing.Font("Consolas", 9F);
            this._txtCode.Location = new System.Drawing.Point(9, 165);
            this._txtCode.Margin = new System.Windows.Forms.Padding(2);
            this._txtCode.Name = "txtCode";
            this._txtCode.ReadOnly = true;
            this._txtCode.Size = new System.Drawing.Size(331, 103);
            this._txtCode.TabIndex = 6;
            this._txtCode.Text = "";
            this._txtCode.WordWrap = false;
            // 
            // _panelHeader
            // 
            this._panelHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(150)))), ((int)(((byte)(243)))));
            this._panelHeader.Controls.Add(this._lblTitel);
            this._panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this._panelHeader.Location = new System.Drawing.Point(0, 0);
            this._panelHeader.Margin = new System.Windows.Forms.Padding(2);
            this._panelHeader.Name = "panelHeader";
            this._panelHeader.Padding = new System.Windows.Forms.Padding(11, 8, 11, 8);
            this._panelHeader.Size = new System.Drawing.Size(675, 41);
            this._panelHeader.TabIndex = 100;
            // 
            // _lblTitel
            // 
            this._lblTitel.AutoSize = true;
            this._lblTitel.ForeColor = System.Drawing.Color.White;
            this._lblTitel.Location = new System.Drawing.Point(11, 10);
            this._lblTitel.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this._lblTitel.Name = "lblTitel";
            this._lblTitel.Size = new System.Drawing.Size(157, 25);
            this._lblTitel.TabIndex = 0;
            this._lblTitel.Text = "AlvaVex";
            // 
            // _panelActionButtons
            // 
            this._panelActionButtons.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this._panelActionButtons.Controls.Add(this._btnManageCategories);
            this._panelActionButtons.Controls.Add(this._btnOpenHtml);
            this._panelActionButtons.Controls.Add(this._btnRefreshHtml);
            this._panelActionButtons.Controls.Add(this._btnDeleteCodeFragment);
            this._panelActionButtons.Controls.Add(this._btnEditCodeFragment);
            this._panelActionButtons.Controls.Add(this._btnAddCodeFragment);
            this._panelActionButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._panelActionButtons.Location = new System.Drawing.Point(0, 341);
            this._panelActionButtons.Margin = new System.Windows.Forms.Padding(2);
            this._panelActionButtons.Name = "panelButtonContainer";
            this._panelActionButtons.Size = new System.Drawing.Size(675, 86);
            this._panelActionButtons.TabIndex = 4;
            // 
            // _panelLeftContainer
            // 
            this._panelLeftContainer.BackColor = System.Drawing.Color.White;
            this._panelLeftContainer.Controls.Add(this._codeFragmentsListBox);
            this._panelLeftContainer.Controls.Add(this._lblCodeFragments);
            this._panelLeftContainer.Dock = System.Windows.Forms.DockStyle.Left;
            this._panelLeftContainer.Location = new System.Drawing.Point(0, 41);
            this._panelLeftContainer.Margin = new System.Windows.Forms.Padding(2);
            this._panelLeftContainer.Name = "panelListContainer";
            this._panelLeftContainer.Padding = new System.Windows.Forms.Padding(8);
            this._panelLeftContainer.Size = new System.Drawing.Size(266, 300);
            this._panelLeftContainer.TabIndex = 5;
            // 
            // _panelRightContainer
            // 
            this._panelRightContainer.AutoScroll = true;
            this._panelRightContainer.BackColor = System.Drawing.Color.White;
            this._panelRightContainer.Controls.Add(this._txtCode);
            this._panelRightContainer.Controls.Add(this._lblCode);
            this._panelRightContainer.Controls.Add(this._txtCategory);
            this._panelRightContainer.Controls.Add(this._lblCategory);
            this._panelRightContainer.Controls.Add(this._txtDescription);
            this._panelRightContainer.Controls.Add(this._lblDescription);
            this._panelRightContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this._panelRightContainer.Location = new System.Drawing.Point(266, 41);
            this._panelRightContainer.Margin = new System.Windows.Forms.Padding(2);
            this._panelRightContainer.Name = "panelDetailsContainer";
            this._panelRightContainer.Padding = new System.Windows.Forms.Padding(8);
            this._panelRightContainer.Size = new System.Drawing.Size(409, 300);
            this._panelRightContainer.TabIndex = 6;
            // 
            // CodeFragmentsBrowserForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.ClientSize = new System.Drawing.Size(675, 427);
            this.Controls.Add(this._panelRightContainer);
            this.Controls.Add(this._panelLeftContainer);
            this.Controls.Add(this._panelActionButtons);
            this.Controls.Add(this._panelHeader);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "CodeFragmentsBrowserForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AlvaVex";
            this.Load += new System.EventHandler(this.CodeFragmentsBrowserForm_Load);
            this._panelHeader.ResumeLayout(false);
            this._panelHeader.PerformLayout();
            this._panelActionButtons.ResumeLayout(false);
            this._panelLeftContainer.ResumeLayout(false);
            this._panelLeftContainer.PerformLayout();
            this._panelRightContainer.ResumeLayout(false);
            this._panelRightContainer.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
