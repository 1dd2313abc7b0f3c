/*
 * Window for listing, creating, editing and hiding categories, working through one CategoryManager
 * built from the connection string. On load it lays out and styles the controls, attaches an
 * empty-list hint and fills the list from GetAllActiveCategories; every successful change reloads
 * the whole list. Picking an entry copies it into the name and description boxes and remembers it
 * for Zurücksetzen. The Speichern button updates when an entry is selected and creates otherwise,
 * so the selection state decides which CategoryManager call runs. Results and errors are shown
 * through Meldung.Zeige message boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PribeNex;
namespace PribeNex.Bibliothek {
    /// <summary>
    /// Form to manage categories (Create, Read, Update, Delete)
    /// </summary>
    public partial class CategoryManagerForm : System.Windows.Forms.Form
    {
        #region Felder

        // Datenbankzugriff und Hilfs-Manager
        private CategoryManager _categoryManager;

        // Liste aller Kategorien, die aktuell angezeigt werden
        private List<Category> _categories;

        // letzte ausgewählte Kategorie für Reset-Funktion
        private Category _lastSelectedCategory;

        // Leerhinweis für die Kategorien-Liste (eingeblendet wenn keine Kategorie vorhanden)
        private AlvaVex.Leerhinweis _leerhinweis;

        #endregion

        /// <summary>
        /// Konstruktor: erstellt die Verbindung und startet den Manager
        /// </summary>
        /// <param name="connectionString">Verbindung zur Datenbank</param>
        public CategoryManagerForm(string connectionString)
        {
            // Controls must exist before the calls below touch them.
            InitializeComponent();
            Programmsymbol.Setzen(this);
            LesehilfeFenster.Anmelden(this);

            _categoryManager = new CategoryManager(connectionString);
            // Runs again in the Load handler.
            ApplyDesignSystem();
        }

        #region Event-Handler

        /// <summary>
        /// Event-Handler für das Laden des Forms
        /// </summary>
        private void CategoryManagerForm_Load(object sender, EventArgs e)
        {
            ApplyDesignSystem();
            // Placed after the styling so the layout reads control positions as they stand after
            // it, and before the list is filled.
            RichteAus();
            // The hint checks the item count each time it is refreshed, so it must exist before
            // LoadCategories, whose RefreshListBox refreshes it.
            _leerhinweis = AlvaVex.Leerhinweis.An(listBoxCategories,
                () => listBoxCategories.Items.Count == 0,
                () => "Noch keine Kategorien. Leg eine mit Neu an.",
                _tipps,
                "Die Liste ist leer. Mit Neu leerst du die Felder, mit Speichern legst du die erste Kategorie an.");
            // A failed query reaches the catch in LoadCategories and is shown as a message.
            LoadCategories();

            // Tips are set on the shared ToolTip whose delays are fixed in the designer file.
            _tipps.SetToolTip(lblTitel, "Kategorien für deine Fragmente.");
            _tipps.SetToolTip(listBoxCategories, "Alle Kategorien. Anklicken füllt Name und Beschreibung zum Ändern.");
            _tipps.SetToolTip(labelName, "Name der Kategorie.");
            _tipps.SetToolTip(textBoxName, "Name der Kategorie, wie er in der Auswahl im Editor steht. Pflichtfeld.");
            _tipps.SetToolTip(labelDescription, "Wofür die Kategorie gedacht ist.");
            _tipps.SetToolTip(textBoxDescription, "Wofür die Kategorie gedacht ist. Freiwillig.");
            _tipps.SetToolTip(labelId, "Interne Kennung der markierten Kategorie.");
            _tipps.SetToolTip(buttonAdd, "Leert die Felder für eine neue Kategorie. Gespeichert wird mit Speichern.");
            _tipps.SetToolTip(buttonUpdate, "Speichert die markierte Kategorie oder legt eine neue an, wenn keine markiert ist.");
            _tipps.SetToolTip(buttonDelete, "Blendet die markierte Kategorie nach Rückfrage aus. Ihre Fragmente zeigen danach keine Kategorie an; legst du eine gleichnamige Kategorie neu an, ist die alte samt Zuordnung wieder da.");
            _tipps.SetToolTip(buttonClear, "Verwirft die Änderungen in den Feldern und zeigt wieder die gespeicherten Werte.");
            // Runs after all SetToolTip calls on the same ToolTip.
            PribeNex.Tooltipstil.FuerFenster(this, _tipps);
        }

        /// <summary>
        /// Lädt Kategorien aus der Datenbank und zeigt sie in der Liste
        /// </summary>
        private void LoadCategories()
        {
            // On failure the previous list and its contents stay as they were; on the first load
            // _categories then remains null.
            try
            {
                _categories = _categoryManager.GetAllActiveCategories();
                // The list is only rebuilt after the query succeeded.
                RefreshListBox();
            }
            catch (System.Exception ex)
            {
                Meldung.Zeige($"Fehler beim Laden der Kategorien: {ex.Message}", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Aktualisiert die ListBox mit den aktuellen Daten
        /// </summary>
        private void RefreshListBox()
        {
            // BeginUpdate and EndUpdate bracket the refill so the list is redrawn once instead of
            // per item.
            listBoxCategories.BeginUpdate();
            listBoxCategories.Items.Clear();

            // Kategorien in ListBox einfügen
            foreach (var category in _categories)
            {
                // The Category objects themselves are stored; the list shows Name because
                // Category.ToString returns it, and SelectedCategory casts the items back.
                listBoxCategories.Items.Add(category);
            }

            listBoxCategories.EndUpdate();
            // After a reload nothing is marked, so a following Speichern creates a new category
            // unless the user picks one again.
            DeselectCategorySelection();
            // The null check skips the hint when the list is refilled before the hint has been
            // created.
            if (_leerhinweis != null) _leerhinweis.Aktualisieren();
        }

        /// <summary>
        /// Gibt die aktuell ausgewählte Kategorie zurück (oder null)
        /// </summary>
        private Category SelectedCategory => listBoxCategories.SelectedItem as Category;

        /// <summary>
        /// Reaktion auf Auswahl in der ListBox: füllt Felder mit Kategorie-Daten
        /// </summary>
        private void listBoxCategories_SelectedIndexChanged(object sender, EventArgs e)
        {
            var category = SelectedCategory;
            if (category != null)
            {
                // Remembered for Zurücksetzen, which can restore it after the list has been
                // reloaded and the selection lost.
                _lastSelectedCategory = category;
                FillFieldsFromCategory(category);
            }
            else
            {
                ClearFields();
            }
        }

        /// <summary>
        /// Button-Handler: Neu -> Felder leeren für neue Kategorie
        /// </summary>
        private void buttonAdd_Click(object sender, EventArgs e)
        {
            // Dropping the selection is what makes the next Speichern create instead of update.
            DeselectCategorySelection();
            ClearFields();
            textBoxName.Focus();
        }

        /// <summary>
        /// Button-Handler für Update/Speichern
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            // Same blank-name rule as TryCreateCategory, checked here because UpdateCategory does
            // not check it.
            if (string.IsNullOrWhiteSpace(textBoxName.Text))
            {
                Meldung.Zeige("Kategorie-Name ist erforderlich!", "Validierung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var selectedCategory = SelectedCategory;
            if (selectedCategory != null)
            {
                // Update (nur wenn vorhanden)
                if (_categoryManager.UpdateCategory(selectedCategory.Id, textBoxName.Text, textBoxDescription.Text))
                {
                    Meldung.Zeige("Kategorie erfolgreich aktualisiert!", "Erfolg", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    LoadCategories();
                }
                else
                {
                    Meldung.Zeige("Fehler beim Aktualisieren der Kategorie!", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                // No selection means a new category; an existing inactive one with the same name
                // is revived instead.
                if (_categoryManager.TryCreateCategory(textBoxName.Text, textBoxDescription.Text, out string createError))
                {
                    Meldung.Zeige("Kategorie erfolgreich erstellt!", "Erfolg", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    ClearFields();
                    LoadCategories();
                }
                else
                {
                    // With an error text the message reads, for example, "Fehler beim Erstellen
                    // der Kategorie: Eine aktive Kategorie mit diesem Namen existiert bereits.";
                    // with none it falls back to the general text.
                    Meldung.Zeige(string.IsNullOrWhiteSpace(createError) ? "Fehler beim Erstellen der Kategorie!" : $"Fehler beim Erstellen der Kategorie: {createError}", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Button-Handler für Delete
        /// </summary>
        private void buttonDelete_Click(object sender, EventArgs e)
        {
            var selectedCategory = SelectedCategory;
            if (selectedCategory == null)
            {
                Meldung.Zeige("Bitte wähle eine Kategorie zum Löschen aus!", "Warnung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only a Yes answer goes on to the soft delete; No or closing the box does nothing.
            var result = Meldung.Zeige(
                $"Wirklich löschen: '{selectedCategory.Name}'?", "Bestätigung", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                if (_categoryManager.DeleteCategory(selectedCategory.Id))
                {
                    Meldung.Zeige("Kategorie erfolgreich gelöscht!", "Erfolg", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Fields are emptied because the hidden category vanishes from the reloaded
                    // list.
                    ClearFields();
                    LoadCategories();
                }
                else
                {
                    Meldung.Zeige("Fehler beim Löschen der Kategorie!", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Button-Handler für Zurücksetzen
        /// </summary>
        private void buttonClear_Click(object sender, EventArgs e)
        {
            // Refills from the selected object, which still holds the values last loaded, so edits
            // in the boxes are discarded.
            if (SelectedCategory != null)
            {
                FillFieldsFromCategory(SelectedCategory);
            }
            else if (_lastSelectedCategory != null)
            {
                // Versuche die zuletzt ausgewählte Kategorie wieder in der Liste zu selektieren
                var found = _categories.Find(c => c.Id == _lastSelectedCategory.Id);
                // The lookup compares Id, not the object, because a reload replaces every Category
                // object; setting SelectedItem then fires SelectedIndexChanged, which fills the
                // fields.
                if (found != null)
                {
                    listBoxCategories.SelectedItem = found;
                }
                else
                {
                    // The category is no longer in the list, for example after it was hidden, so
                    // the fields show its remembered values without a selection.
                    FillFieldsFromCategory(_lastSelectedCategory);
                }
            }
            else
            {
                ClearFields();
            }
        }

        /// <summary>
        /// Deselektiert alle aktuell ausgewählten Elemente in der Kategorienliste
        /// </summary>
        private void DeselectCategorySelection()
        {
            listBoxCategories.ClearSelected();
            // Both the selection set and the index are cleared.
            listBoxCategories.SelectedIndex = -1;
        }

        #endregion

        #region Hilfsmethoden

        /// <summary>
        /// Leert alle Eingabefelder
        /// </summary>
        private void ClearFields()
        {
            textBoxName.Clear();
            textBoxDescription.Clear();
            // Matches the designer's starting text for the Id label.
            labelId.Text = "ID: -";
        }

        /// <summary>
        /// Füllt die Felder mit den Daten der gegebenen Kategorie
        /// </summary>
        private void FillFieldsFromCategory(Category category)
        {
            textBoxName.Text = category.Name;
            textBoxDescription.Text = category.Description;
            // For example "ID: 7" for the category with Id 7.
            labelId.Text = $"ID: {category.Id}";
        }

        /// <summary>
        /// Passt Größe, Lage und Füllung der Bedienelemente an die innere Fläche des Fensters an
        /// (für andere Bildschirme, Skalierungen und ausgezogene Fenster).
        /// </summary>
        private void RichteAus()
        {
            // At the designer sizes: rand = 12, inneresWidth = 480 - 12 = 468, buttonAbstand = 350
            // - 340 = 10 and zweiButtonWidth = (468 - 220 - 10) / 2 = 119; the right margin then
            // equals the left one.
            int rand = listBoxCategories.Left;
            int inneresWidth = ClientSize.Width - rand;
            int buttonAbstand = buttonUpdate.Left - buttonAdd.Right;
            int zweiButtonWidth = (inneresWidth - buttonAdd.Left - buttonAbstand) / 2;
            foreach (Control c in new Control[] { textBoxName, textBoxDescription })
            {
                // At the designer sizes both boxes become 468 - 220 = 248 wide and grow with the
                // window through the right anchor.
                c.Width = inneresWidth - c.Left;
                c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            }
            foreach (Button b in new[] { buttonAdd, buttonDelete })
            {
                b.Width = zweiButtonWidth;
            }
            // Must follow the loop above, since the left edge is taken from buttonAdd.Right after
            // its new width: 220 + 119 + 10 = 349, width 468 - 349 = 119.
            foreach (Button b in new[] { buttonUpdate, buttonClear })
            {
                b.Left = buttonAdd.Right + buttonAbstand;
                b.Width = inneresWidth - b.Left;
            }
            // Height ends one margin below the lowest button, 333 + 12 = 345 at the designer
            // sizes.
            ClientSize = new Size(ClientSize.Width, buttonClear.Bottom + rand);
            // Without IntegralHeight the list keeps the exact height set below (333 - 53 = 280)
            // instead of snapping to whole rows.
            listBoxCategories.IntegralHeight = false;
            listBoxCategories.HorizontalScrollbar = true;
            listBoxCategories.Height = buttonClear.Bottom - listBoxCategories.Top;
            listBoxCategories.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            // The window cannot be made smaller than this computed layout.
            this.MinimumSize = this.Size;
        }

        /// <summary>
        /// Wendet das DesignSystem auf Fenster, Header und Bedienelemente an.
        /// </summary>
        private void ApplyDesignSystem()
        {
            // Called from both the constructor and Load, so every value here is set twice and must
            // stay free of side effects beyond assignment.
            this.BackColor = AlvaVex.DesignSystem.BG_LIGHT;
            this.Font = AlvaVex.DesignSystem.GetBodyFont();

            panelHeader.BackColor = AlvaVex.DesignSystem.PRIMARY_COLOR;
            PribeNex.Farbschema.Ausnehmen(panelHeader);
            lblTitel.ForeColor = Color.White;
            lblTitel.Font = AlvaVex.DesignSystem.GetTitleFont();

            listBoxCategories.BorderStyle = BorderStyle.FixedSingle;
            listBoxCategories.Font = AlvaVex.DesignSystem.GetBodyFont();
            textBoxName.Font = AlvaVex.DesignSystem.GetBodyFont();
            textBoxDescription.Font = AlvaVex.DesignSystem.GetBodyFont();

            labelName.ForeColor = AlvaVex.DesignSystem.TEXT_PRIMARY;
            labelDescription.ForeColor = AlvaVex.DesignSystem.TEXT_PRIMARY;
            labelId.ForeColor = AlvaVex.DesignSystem.TEXT_SECONDARY;

            // Each button gets a style role and an icon key passed as text.
            AlvaVex.DesignSystem.StyleButtonSecondary(buttonAdd, "add");
            AlvaVex.DesignSystem.StyleButtonPrimary(buttonUpdate, "save");
            AlvaVex.DesignSystem.StyleButtonDanger(buttonDelete, "delete");
            AlvaVex.DesignSystem.StyleButtonNeutral(buttonClear, "arrow_undo");
        }

        #endregion
    }
}
