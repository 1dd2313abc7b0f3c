using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlvaVex
{
    /// <summary>
    /// Dauerhafte Einstellungen des Werkzeugs, abgelegt in der Registrierung unter dem
    /// Benutzerschlüssel (HKCU).
    ///
    /// Aufbau des Registry-Schlüssels "SOFTWARE\AlvaVex":
    ///   AusgabeOrdner              - Ordner der erzeugten HTML-Datei codeFragments.html
    ///   Schriftgroesse             - gesamte Anzeigegroesse in Prozent
    ///   Listenbreite               - Breite der seitlichen Listenleiste
    ///   Fragmentleistenbreite      - Breite der seitlichen Fragmentleiste
    ///   Dunkel                     - Darstellung dunkel ("1") oder hell ("0")
    ///   Kachelfarbe_&lt;Id&gt;           - eigene Farbe einer Kachel
    /// </summary>
    public static class AppSettings
    {
        internal const string RegistryPfad = @"SOFTWARE\AlvaVex";

        private const string WertAusgabeOrdner = "AusgabeOrdner";
        private const string WertSchriftgroesse = "Schriftgroesse";
        private const string WertListenbreite = "Listenbreite";
        private const string WertFragmentleistenbreite = "Fragmentleistenbreite";
        private const string WertDunkel = "Dunkel";

        /// <summary>Festgehaltene Breite der seitlichen Fragmentleiste; 0 nimmt die eingebaute Breite.</summary>
        public static int Fragmentleistenbreite
        {
            // A missing or non-numeric value gives 0, which callers treat as the built-in width.
            get => int.TryParse(LeseWert(WertFragmentleistenbreite), out int zahl) ? zahl : 0;
            set => SchreibeWert(WertFragmentleistenbreite, value.ToString());
        }

        /// <summary>Festgehaltene Breite der seitlichen Listenleiste; 0 nimmt die eingebaute Breite.</summary>
        public static int Listenbreite
        {
            get => int.TryParse(LeseWert(WertListenbreite), out int zahl) ? zahl : 0;
            set => SchreibeWert(WertListenbreite, value.ToString());
        }

        /// <summary>Der vorgegebene Ausgabeordner: "CodeFragmente" in Meine Dokumente.</summary>
        public static string StandardAusgabeOrdner =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CodeFragmente");

        /// <summary>Der Ordner, in dem die HTML-Datei codeFragments.html liegt – wählbar; wurde
        ///          noch keiner gespeichert, gilt der Standardordner. Der Ordner wird bei jedem
        ///          Zugriff nach Möglichkeit angelegt.</summary>
        public static string AusgabeOrdner
        {
            get
            {
                string gespeichert = LeseWert(WertAusgabeOrdner);
                if (string.IsNullOrWhiteSpace(gespeichert))
                    gespeichert = StandardAusgabeOrdner;
                // The folder is created on every read, so each caller gets an existing folder
                // where possible.
                StelleOrdnerSicher(gespeichert);
                return gespeichert;
            }
            set
            {
                // Whitespace or null resets the setting to the standard folder. Any other value is
                // stored trimmed.
                string wert = string.IsNullOrWhiteSpace(value) ? StandardAusgabeOrdner : value.Trim();
                StelleOrdnerSicher(wert);
                SchreibeWert(WertAusgabeOrdner, wert);
            }
        }

        /// <summary>True = die Darstellung ist dunkel (Vorgabe: hell).</summary>
        public static bool Dunkel
        {
            // Only the exact string "1" means dark. A missing or other value means light.
            get => LeseWert(WertDunkel) == "1";
            set => SchreibeWert(WertDunkel, value ? "1" : "0");
        }

        /// <summary>Die gesamte Anzeigegroesse in Prozent; Vorgabe 100.</summary>
        public static int Schriftgroesse
        {
            // A missing or non-numeric value falls back to 100 percent. The value is not
            // range-checked.
            get => int.TryParse(LeseWert(WertSchriftgroesse), out int zahl) ? zahl : 100;
            set => SchreibeWert(WertSchriftgroesse, value.ToString());
        }

        /// <summary>Voller Pfad der codeFragments.html im Ausgabeordner.</summary>
        public static string HtmlAusgabeDatei =>
            Path.Combine(AusgabeOrdner, "codeFragments.html");

        // Legt den Ausgabeordner an, falls er noch nicht existiert.
        private static void StelleOrdnerSicher(string ordner)
        {
            try
            {
                // Failures here are ignored on purpose. Errors surface later, when the HTML file
                // is written.
                if (!Directory.Exists(ordner))
                    Directory.CreateDirectory(ordner);
            }
            catch (Exception)
            {
                // Ein nicht anlegbarer Ordner fällt erst bei der Erzeugung auf.
            }
        }

        internal static string LeseWert(string name)
        {
            try
            {
                // OpenSubKey returns null when the key does not exist yet, and the ?. then yields
                // null. Any registry error also reads as null.
                using (RegistryKey schluessel = Registry.CurrentUser.OpenSubKey(RegistryPfad))
                    return schluessel?.GetValue(name) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void SchreibeWert(string name, string wert)
        {
            try
            {
                // CreateSubKey creates the key on first write. Failures are swallowed, so a
                // setting may quietly not persist.
                using (RegistryKey schluessel = Registry.CurrentUser.CreateSubKey(RegistryPfad))
                    schluessel?.SetValue(name, wert, RegistryValueKind.String);
            }
            catch (Exception)
            {
                // Nicht erreichbar – gilt dann für diesen Lauf.
            }
        }
    }

    /// <summary>
    /// Stellt Beschriftungen über ihre Felder.
    /// </summary>
    internal static class Beschriftungen
    {
        /// <summary>
        /// Setzt jede Beschriftung direkt über das oberste sichtbare Feld, das in ihrer Höhe
        /// beginnt und sie waagerecht überdeckt. Die horizontale Stellung bleibt.
        /// </summary>
        public static void UeberFelder(Control container)
        {
            // The controls are copied into a list once so the inner search for each label runs
            // over a stable snapshot.
            List<Control> oberflaeche = container.Controls.Cast<Control>().ToList();
            foreach (Label beschriftung in oberflaeche.OfType<Label>())
            {
                // Only non-label controls that are visible, start at or below the label's top but
                // above its bottom, and overlap it horizontally count as its field. The topmost of
                // these wins; a label with no such field keeps its position.
                Control feld = oberflaeche
                    .Where(k => !(k is Label) && k.Visible
                        && k.Top >= beschriftung.Top && k.Top < beschriftung.Bottom
                        && k.Left < beschriftung.Right && k.Right > beschriftung.Left)
                    .OrderBy(k => k.Top)
                    .FirstOrDefault();
                if (feld != null)
                    beschriftung.Top = feld.Top - beschriftung.Height;
            }
        }
    }

    public class CodeFragmentControl : UserControl
    {
        private bool isDragging = false;
        private Point dragStartPoint;
        private const int DragThreshold = 5; // Pixel

        private System.ComponentModel.IContainer components;
        private Label titleLabel;
        private ToolTip toolTip1;

        public string Title
        {
            get { return titleLabel.Text; }
            set { titleLabel.Text = value; }
        }


        public string Description
        {
            // With a title the tooltip shows the title, a blank line and then the description.
            // Without a title it shows only the description. The title is read at the moment of
            // setting, so set Title before Description.
            set { toolTip1.SetToolTip(titleLabel, String.IsNullOrEmpty(titleLabel.Text) ? value : titleLabel.Text + Environment.NewLine + Environment.NewLine + value); }
        }


        public string Category { get; set; }

        public Color CategoryColor
        {
            get { return this.BackColor; }
            set
            {
                this.BackColor = value;
                // Determine foreground color based on background brightness for contrast
                double brightness = (value.R * 0.299 + value.G * 0.587 + value.B * 0.114) / 255;
                titleLabel.ForeColor = brightness > 0.5 ? Color.Black : Color.White;
            }
        }

        /// <summary>Die vom Anwender festgelegte Farbe einer Kachel nach deren Kennung; nicht
        ///          gefunden oder ungültig – leer, kein Fehler.</summary>
        public static Color? GemerkteFarbe(string id)
        {
            // A null or empty id would build the shared key "Kachelfarbe_", so it is refused here.
            if (String.IsNullOrEmpty(id))
                return null;
            string wert = AppSettings.LeseWert("Kachelfarbe_" + id);
            try
            {
                // A stored string that FromHtml cannot parse ends in the catch and returns null
                // instead of throwing.
                return !String.IsNullOrEmpty(wert) ? (Color?)ColorTranslator.FromHtml(wert) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string Id
        {
            // The Id lives in Tag. A Tag holding anything other than a string reads as null.
            get { return this.Tag as string; }
            set { this.Tag = value; }
        }
        public CodeFragmentControl()
        {
            InitializeComponent();

            // Accept drops on the control
            this.AllowDrop = true;

            // Handle mouse down event at the control level
            this.MouseDown += CodeFragmentControl_MouseDown;
            this.MouseMove += CodeFragmentControl_MouseMove;
            this.MouseUp += CodeFragmentControl_MouseUp;
            // Der Titel füllt die Kachel: auch von ihm aus lässt sie sich ziehen.
            titleLabel.MouseDown += CodeFragmentControl_MouseDown;
            titleLabel.MouseMove += CodeFragmentControl_MouseMove;
            titleLabel.MouseUp += CodeFragmentControl_MouseUp;

            // Rechtsklick – die eigene Farbe der Kachel wählen.
            var farbenMenue = new ContextMenuStrip();
            var farbeÄndern = new ToolStripMenuItem("Farbe ändern")
            {
                ToolTipText = "Eigene Farbe für diese Kachel wählen, damit du sie leichter wiederfindest."
            };
            farbenMenue.Items.Add(farbeÄndern);
            this.ContextMenuStrip = farbenMenue;

            farbeÄndern.Click += (sender, e) =>
            {
                using (ColorDialog farbdialog = new ColorDialog { Color = CategoryColor })
                {
                    if (farbdialog.ShowDialog() == DialogResult.OK)
                    {
                        CategoryColor = farbdialog.Color;
                        // Die Farbe wird zur Kennung der Kachel gespeichert und bleibt
                        // über den nächsten Start hinaus erhalten.
                        if (!String.IsNullOrEmpty(Id))
                            AppSettings.SchreibeWert("Kachelfarbe_" + Id, ColorTranslator.ToHtml(farbdialog.Color));
                    }
                }
            };
        }

        private void CodeFragmentControl_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isDragging = true;
                // The start point is kept in control coordinates, the same space as e.X and e.Y in
                // MouseMove.
                dragStartPoint = new Point(e.X, e.Y);
            }
        }

        private void CodeFragmentControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging && e.Button == MouseButtons.Left)
            {
                // Calculate the distance moved from drag start point
                int deltaX = Math.Abs(e.X - dragStartPoint.X);
                int deltaY = Math.Abs(e.Y - dragStartPoint.Y);

                // Only initiate drag if moved beyond threshold
                if (deltaX > DragThreshold || deltaY > DragThreshold)
                {
                    // The flag is cleared before DoDragDrop because that call blocks until the
                    // drop ends. A MouseMove arriving afterwards must not start a second drag.
                    isDragging = false;
                    // Start the drag operation
                    this.DoDragDrop(this, DragDropEffects.Copy | DragDropEffects.Move);
                }
            }
        }

        private void CodeFragmentControl_MouseUp(object sender, MouseEventArgs e)
        {
            isDragging = false;
        }

        private void CodeFragmentControl_Load(object sender, EventArgs e)
        {
            // Apply Design System to the UserControl
            ApplyDesignSystem();
        }

        /// <summary>
        /// Apply the Design System colors, fonts, and spacing to the CodeFragment control.
        /// </summary>
        private void ApplyDesignSystem()
        {
            // Title font; the title color follows the tile color for contrast
            titleLabel.Font = DesignSystem.GetSubtitleFont();
            CategoryColor = BackColor;

            // Panel styling
            this.Padding = new Padding(DesignSystem.SPACING_SMALL);
            this.BorderStyle = BorderStyle.FixedSingle;
            titleLabel.AutoSize = false;
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.AutoEllipsis = true;
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.titleLabel = new Label();
            this.toolTip1 = new ToolTip(this.components);
            this.SuspendLayout();
            // 
            // titleLabel
            // 
            this.titleLabel.AutoSize = true;
            this.titleLabel.FlatStyle = FlatStyle.Flat;
            this.titleLabel.Location = new Point(5, 5);
            this.titleLabel.Margin = new Padding(10);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new Size(44, 16);
            this.titleLabel.TabIndex = 0;
            this.titleLabel.Text = "label1";
            this.titleLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // CodeFragmentControl
            // 
            this.AllowDrop = true;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.BorderStyle = BorderStyle.Fixed3D;
            this.Controls.Add(this.titleLabel);
            this.Margin = new Padding(5);
            this.Name = "CodeFragmentControl";
            this.Padding = new Padding(5);
            this.Size = new Size(64, 36);
            this.Load += new EventHandler(this.CodeFragmentControl_Load);
            this.MouseDown += new MouseEventHandler(this.CodeFragmentControl_MouseDown);
            this.MouseMove += new MouseEventHandler(this.CodeFragmentControl_MouseMove);
            this.MouseUp += new MouseEventHandler(this.CodeFragmentControl_MouseUp);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
