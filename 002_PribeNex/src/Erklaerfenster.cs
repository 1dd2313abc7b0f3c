/*
 * Shows a modal dialog explaining how one or more Rechenweg results were calculated. With several
 * entries, a SplitContainer puts an owner-drawn list of titles on the left and the drawn
 * explanation on the right; with one entry, only the explanation is shown. Choosing a list row
 * stores the index in stelleGewaehlt and calls Zeigen. Zeigen hands the Rechenweg to
 * Inhaltsflaeche, scrolls back to the top and calls InhaltAnpassen to fit the content into the
 * scrolling panel. Inhaltsflaeche measures and paints through the same method, Zeichne, so the
 * computed height always matches what is drawn. Colours pass through F or Z and sizes through S,
 * and both buttons and Ctrl+C copy the explanation as text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Ein Fenster, in dem nachzulesen steht, wie ein Ergebnis
    /// zustande gekommen ist: Regel, Einsetzung, jeder einzelne
    /// Rechenschritt.
    /// </summary>
    public sealed class Erklaerfenster : Form
    {
        /// <summary>
        /// These are public static fields that can be reassigned. The constructor reads the titles
        /// when the window is built, while Kopiert is read each time a copy succeeds.
        /// </summary>
        public static class Texte
        {
            public static string Fenstertitel = "Wie gerechnet?";
            public static string Kopieren = "Kopieren";
            public static string Schliessen = "Schließen";
            public static string KopierenHinweis
                = "Legt die gezeigte Erklärung als Text in die Zwischenablage, etwa für eine E-Mail.";
            public static string Kopiert = "In die Zwischenablage gelegt.";
            public static string ListeHinweis = "Alle Rechenschritte zum gewählten Datensatz. Klick ein Thema an, rechts steht, wie es gerechnet ist.";
        }

        /// <summary>
        /// Shared by every measuring call and its matching drawing call so that both wrap at the
        /// same points. NoPrefix keeps an ampersand from being turned into an underline.
        /// </summary>
        private const TextFormatFlags Umbruch
            = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;

        /// <summary>
        /// A filtered copy of the caller's list with null entries removed, so list indices and
        /// indices into wege always refer to the same entry.
        /// </summary>
        private readonly List<Rechenweg> wege;
        /// <summary>
        /// Stays null when there is only one entry. Every use checks for null first.
        /// </summary>
        private readonly ListBox liste;
        private readonly Panel rolle;
        private readonly Inhaltsflaeche inhalt;
        private readonly Button knopfKopieren;
        private readonly ToolTip hinweise;
        /// <summary>
        /// Holds the last chosen index so ListeNeuMessen can restore the selection after it clears
        /// and refills the list, which drops the selection.
        /// </summary>
        private int stelleGewaehlt;

        /// <summary>
        /// Zeigt einen einzelnen Rechenweg.
        /// </summary>
        public static void Zeige(IWin32Window besitzer, Rechenweg weg)
        {
            // Wraps the single entry in an array and starts at index 0 with no preparation
            // callback.
            Zeige(besitzer, new[] { weg }, 0, null);
        }

        /// <param name="start">Der zuerst gezeigte Eintrag.</param>
        /// <param name="vorbereiten">
        /// Wird mit dem fertig aufgebauten Fenster aufgerufen, noch
        /// bevor es sichtbar wird, damit ihm Farben gegeben und sein
        /// Aufbau verändert werden kann.
        /// </param>
        public static void Zeige(IWin32Window besitzer, IList<Rechenweg> wege, int start,
            Action<Erklaerfenster> vorbereiten)
        {
            // Nothing is shown for a null or empty list, so the constructor's single-entry path is
            // never reached with zero entries from here.
            if (wege == null || wege.Count == 0) { return; }
            // ShowDialog does not dispose the form when it closes, so the using block disposes it
            // once the dialog returns.
            using (var fenster = new Erklaerfenster(wege, start))
            {
                // Runs before ShowDialog, when the window handle does not exist yet. A
                // TeilerSetzen call made here is therefore deferred to Load.
                if (vorbereiten != null) { vorbereiten(fenster); }
                fenster.ShowDialog(besitzer);
            }
        }

        /// <param name="start">Der zuerst gezeigte Eintrag.</param>
        public Erklaerfenster(IList<Rechenweg> wege, int start)
        {
            // A null argument becomes an empty list instead of throwing.
            this.wege = (wege ?? new Rechenweg[0]).Where(w => w != null).ToList();

            Text = Erklaerfenster.Texte.Fenstertitel;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterParent;
            // Automatic scaling is switched off because every size already goes through S. Scaling
            // twice would enlarge everything again.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", Lesehilfe.Skaliere(9.75f));
            // The font object is captured in a local variable so that the instance disposed with
            // the form is the one created here, even if Font is reassigned later, for example in
            // vorbereiten.
            Font grundschrift = Font;
            Disposed += (s, e) => grundschrift.Dispose();
            BackColor = F(Color.White);
            ForeColor = F(Color.FromArgb(27, 31, 35));
            Programmsymbol.Setzen(this);
            hinweise = Tooltipstil.Gestaltet(new ToolTip());

            // The size is capped to the working area of the screen under the mouse, leaving an
            // S(40) margin. Example at scale 1: several entries on an 900-pixel-wide area gives
            // min(980, 860) = 860.
            var bereich = Screen.FromPoint(Cursor.Position).WorkingArea;
            // With more than one entry the window is wider and gets the list. With one entry it
            // stays narrower.
            bool lang = this.wege.Count > 1;
            ClientSize = new Size(
                Math.Min(S(lang ? 980 : 720), bereich.Width - S(40)),
                Math.Min(S(640), bereich.Height - S(40)));
            MinimumSize = new Size(S(lang ? 640 : 480), S(360));

            var fuss = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(S(16), S(12), S(16), S(12)),
                BackColor = F(Color.FromArgb(247, 248, 250)),
                WrapContents = false
            };
            // Draws a one-pixel divider along the top edge of the footer, in the colour Z gives
            // for drawn elements.
            fuss.Paint += (s, e) =>
            {
                using (var linie = new Pen(Z(Color.FromArgb(226, 230, 235))))
                { e.Graphics.DrawLine(linie, 0, 0, fuss.Width, 0); }
            };

            // Explicit button colours are passed only when Farbschema is not active but IstDunkel
            // is true. Otherwise Knopf receives null.
            var farben = !Farbschema.Aktiv && Farbschema.IstDunkel ? Farbschema.DunkleKnopffarben() : null;
            var knopfSchliessen = Knopf(Erklaerfenster.Texte.Schliessen, "dismiss", Knopfart.Haupt, farben);
            // Giving the button a DialogResult makes a click close the modal dialog with OK
            // without any handler.
            knopfSchliessen.DialogResult = DialogResult.OK;

            knopfKopieren = Knopf(Erklaerfenster.Texte.Kopieren, "copy", Knopfart.Neben, farben);
            knopfKopieren.Click += (s, e) => Kopieren();
            hinweise.SetToolTip(knopfKopieren, Erklaerfenster.Texte.KopierenHinweis);

            // With RightToLeft flow, the first control added sits at the right edge, so Schliessen
            // is rightmost and Kopieren is to its left.
            fuss.Controls.Add(knopfSchliessen);
            fuss.Controls.Add(knopfKopieren);
            // The footer is at least S(60) high, or taller when the button is taller, plus S(26)
            // for the vertical padding.
            fuss.Height = Math.Max(S(60), knopfSchliessen.Height + S(26));
            AcceptButton = knopfSchliessen;
            // Both Enter and Escape trigger the close button.
            CancelButton = knopfSchliessen;

            // The content control is not docked. Its position, width and height are set by
            // InhaltAnpassen, and the panel around it scrolls.
            inhalt = new Inhaltsflaeche(this);
            rolle = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = F(Color.White),
                Padding = new Padding(S(24), S(18), S(16), S(18))
            };
            rolle.Controls.Add(inhalt);
            rolle.Resize += (s, e) => InhaltAnpassen();

            if (lang)
            {
                // FixedPanel.Panel1 keeps the list at its width when the window is resized, so
                // only the explanation side grows or shrinks.
                Teiler = new SplitContainer
                {
                    Dock = DockStyle.Fill,
                    FixedPanel = FixedPanel.Panel1,
                    SplitterWidth = S(6),
                    BackColor = F(Color.FromArgb(226, 230, 235))
                };
                Teiler.Panel1.BackColor = F(Color.FromArgb(247, 248, 250));
                Teiler.Panel2.BackColor = F(Color.White);

                liste = new ListBox
                {
                    Dock = DockStyle.Fill,
                    BorderStyle = BorderStyle.None,
                    DrawMode = DrawMode.OwnerDrawVariable,
                    IntegralHeight = false,
                    BackColor = F(Color.FromArgb(247, 248, 250)),
                    ForeColor = F(Color.FromArgb(27, 31, 35)),
                    Font = Font
                };
                // OwnerDrawVariable makes the list ask ListeMessen for each row's height, so long
                // titles can wrap over several lines.
                liste.MeasureItem += ListeMessen;
                liste.DrawItem += ListeZeichnen;
                // The handler ignores changes while messeGerade is set, because ListeNeuMessen
                // sets SelectedIndex while refilling the list and the shown content must not be
                // rebuilt then.
                liste.SelectedIndexChanged += (s, e) =>
                { if (!messeGerade && liste.SelectedIndex >= 0) { stelleGewaehlt = liste.SelectedIndex; Zeigen(); } };
                // Each resize of the list may change title wrapping, so row heights are
                // re-measured.
                liste.Resize += (s, e) => ListeNeuMessen();
                foreach (var w in this.wege) { liste.Items.Add(w); }
                hinweise.SetToolTip(liste, Erklaerfenster.Texte.ListeHinweis);

                Teiler.Panel1.Padding = new Padding(0, S(8), 0, 0);
                Teiler.Panel1.Controls.Add(liste);
                Teiler.Panel2.Controls.Add(rolle);
                Controls.Add(Teiler);

                // Sets the default splitter position when the window loads, unless TeilerSetzen
                // already chose one. Example: a client width of 980 gives min(280, 326) = 280.
                Load += (s, e) => { if (!teilerGesetzt) { Teiler.SplitterDistance = Math.Min(S(280), ClientSize.Width / 3); } };
            }
            else
            {
                Controls.Add(rolle);
            }
            Controls.Add(fuss);

            // KeyPreview lets the form see Ctrl+C first. A focused text box is excluded so that
            // its own copy of selected text still works.
            KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.C && !(ActiveControl is TextBoxBase))
                {
                    Kopieren();
                    e.Handled = true;
                }
            };

            // When Farbschema is active, the form is registered with it. Otherwise, in dark mode,
            // Farbschema.Titelleiste is called with true once the window handle exists.
            if (Farbschema.Aktiv) { Farbschema.Anmelden(this); }
            else if (Farbschema.IstDunkel)
            { HandleCreated += (s, e) => Farbschema.Titelleiste(this, true); }

            // Clamps the start index into range. With 4 entries, start 10 becomes 3 and start -2
            // becomes 0. With no entries the result is 0, but nothing is shown.
            int erst = Math.Max(0, Math.Min(start, this.wege.Count - 1));
            // Setting SelectedIndex raises SelectedIndexChanged, and that handler calls Zeigen, so
            // the content appears without a direct call here.
            if (liste != null) { stelleGewaehlt = erst; liste.SelectedIndex = erst; }
            else if (this.wege.Count > 0) { Zeigen(erst); }

            // Focus goes to the list so the arrow keys switch topics. In the single-entry window
            // it goes to the close button.
            Shown += (s, e) => { if (liste != null) { liste.Focus(); } else { knopfSchliessen.Focus(); } };
        }

        /// <summary>
        /// Der Teiler zwischen der Themenliste und der Erklärung, oder
        /// null beim normalen Fenster mit nur einem Erklärungsblock.
        /// </summary>
        public SplitContainer Teiler { get; private set; }

        /// <summary>
        /// Set by TeilerSetzen so the default Load handler in the constructor leaves the splitter
        /// position alone.
        /// </summary>
        private bool teilerGesetzt;

        /// <summary>
        /// Setzt den Abstand des Teilers. Ist das Fenster noch nicht
        /// erzeugt, wird er erst beim Laden gesetzt und dann so
        /// begrenzt, dass beide Seiten sichtbar bleiben.
        /// </summary>
        public void TeilerSetzen(int abstand)
        {
            // Has no effect in the single-entry window or for a distance of zero or less.
            if (Teiler == null || abstand <= 0) { return; }
            teilerGesetzt = true;
            // When the handle already exists, the value is used unchanged. Otherwise it is applied
            // on Load and limited to max(S(160), width − S(320)). Example: a width of 980 and a
            // distance of 900 give min(900, 660) = 660.
            if (IsHandleCreated) { Teiler.SplitterDistance = abstand; }
            else { Load += (s, e) => Teiler.SplitterDistance = Math.Min(abstand, Math.Max(S(160), ClientSize.Width - S(320))); }
        }

        /// <summary>Der Weg, der gerade gezeigt wird.</summary>
        public Rechenweg Gezeigt { get { return inhalt.Weg; } }

       /// <summary>
       /// Shows the entry selected in the list. It does nothing in the single-entry window or when
       /// no row is selected.
       /// </summary>
       private void Zeigen()
        {
             if (liste != null && liste.SelectedIndex >= 0) { Zeigen(liste.SelectedIndex); }
        }

        /// <summary>
        /// Expects a valid index into wege. The callers clamp it or take it from the list.
        /// </summary>
        private void Zeigen(int stelle)
       {
           Rechenweg weg = wege[stelle];
            // The window title becomes the fixed title, two spaces, then the entry's Titel.
            Text = Erklaerfenster.Texte.Fenstertitel + "  " + weg.Titel;
            inhalt.Weg = weg;
            // Scrolls back to the top so a new explanation does not open at the old scroll offset.
            rolle.AutoScrollPosition = Point.Empty;
            InhaltAnpassen();
        }

        /// <summary>
        /// Fits the content control to the scroll panel and tells the panel how tall the content
        /// is.
        /// </summary>
        private void InhaltAnpassen()
        {
            int breite = rolle.ClientSize.Width - rolle.Padding.Horizontal;
            // Before layout the client width can be zero or less than the padding. Nothing is
            // changed then, and the next Resize calls this again.
            if (breite <= 0) { return; }
            // AutoScrollPosition is negative once scrolled, so adding it moves the content up with
            // the scroll bar.
            inhalt.Location = new Point(
                rolle.Padding.Left + rolle.AutoScrollPosition.X,
                rolle.Padding.Top + rolle.AutoScrollPosition.Y);
            // When no scroll bar is showing yet, its width is subtracted in advance. Example: a
            // client width of 700 with 40 horizontal padding gives 660, and without a visible bar
            // 643.
            inhalt.Breite(breite - (rolle.VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth));
            // Only the height drives scrolling. A width of 0 means the panel never scrolls
            // horizontally.
            rolle.AutoScrollMinSize = new Size(0, inhalt.Height + rolle.Padding.Vertical);
        }

        private void Kopieren()
        {
            // When nothing is shown, there is nothing to copy and no hint appears.
            if (inhalt.Weg == null) { return; }
            try
            {
                Clipboard.SetText(inhalt.Weg.AlsText());
                // Der Hinweis schwebt über dem Knopf, ist er
                // sichtbar, war der Druck angekommen.
                hinweise.Show(Erklaerfenster.Texte.Kopiert,
                              knopfKopieren, 0, -knopfKopieren.Height, 1500);
            }
            catch (ExternalException)
            {
                // Die Zwischenablage war belegt, dann bleibt der
                // Inhalt nur zu lesen.
            }
        }

        /// <summary>
        /// Buttons are at least S(34) high, or the font height plus S(14). After Knopfstil has
        /// styled them, they are at least S(110) wide or as wide as Knopfstil.NoetigeBreite
        /// reports.
        /// </summary>
        private Button Knopf(string text, string symbol, Knopfart art, Knopffarben farben)
        {
            var k = new Button
            {
                Text = text,
                Height = Math.Max(S(34), Font.Height + S(14)),
                Margin = new Padding(S(8), 0, 0, 0),
                Font = Font
            };
            Knopfstil.Anwenden(k, symbol, art, farben);
            k.Width = Math.Max(S(110), Knopfstil.NoetigeBreite(k));
            return k;
        }

        #region Farben und Maße

        /// <summary>
        /// The accent colour goes through Z because it is only used for drawn elements.
        /// </summary>
        private static Color Akzent { get { return Z(Color.FromArgb(0, 103, 192)); } }

        /// <summary>
        /// Farbe für Flächen, die das Farbschema nicht selbst umfärbt.
        /// </summary>
        private static Color F(Color hell)
        {
            // While Farbschema is active, the plain light colour is returned, and conversion
            // happens only in dark mode without it.
            if (Farbschema.Aktiv || !Farbschema.IstDunkel) { return hell; }
            return Farbschema.Dunkelfarbe(hell);
        }

        /// <summary>
        /// Farbe für alles, was selbst gezeichnet wird.
        /// </summary>
        private static Color Z(Color hell)
        {
            // Unlike F, this converts whenever IstDunkel is true, whether or not Farbschema is
            // active.
            if (!Farbschema.IstDunkel) { return hell; }
            return Farbschema.Dunkelfarbe(hell);
        }

        /// <summary>
        /// Scales a size in points by Lesehilfe.Faktor and the screen DPI factor. Example: 10 ×
        /// 1.25 × 1.5 = 18.75, which rounds to 19. Math.Round rounds halves to even, so 12.5
        /// becomes 12.
        /// </summary>
        private static int S(int punkte)
        {
            return (int)Math.Round(punkte * Lesehilfe.Faktor * Anzeige.Value);
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs, one per corner, clockwise from the
        /// top left. Example: radius 6 gives 12-pixel arc boxes. The diameter is never below 1.
        /// </summary>
        private static GraphicsPath Gerundet(Rectangle r, int radius)
        {
            var pfad = new GraphicsPath();
            int d = Math.Max(1, radius * 2);
            pfad.AddArc(r.X, r.Y, d, d, 180f, 90f);
            pfad.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            pfad.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            pfad.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            pfad.CloseFigure();
            return pfad;
        }

        /// <summary>
        /// Computed once, on the first call to S, from the DPI of a screen graphics context divided
        /// by 96. Example: 120 DPI gives 1.25. The factor never drops below 1, and any failure
        /// falls back to 1.
        /// </summary>
        private static readonly Lazy<float> Anzeige = new Lazy<float>(() =>
        {
            try
            {
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                { return Math.Max(1f, g.DpiY / 96f); }
            }
            catch (Exception)
            {
                return 1f;
            }
        });

        #endregion
        #region Themenliste

        /// <summary>
        /// Starts at -1 so the first real width always counts as changed.
        /// </summary>
        private int gemesseneBreite = -1;
        private bool messeGerade;

        /// <summary>
        /// Die Zeilenhöhen der Liste werden nur beim Einfügen der
        /// Einträge gemessen. Ändert sich die Breite der Liste, werden
        /// die Einträge deshalb neu eingefügt, damit die Höhen zum
        /// neuen Umbruch passen; die Auswahl bleibt dabei erhalten.
        /// </summary>
        private void ListeNeuMessen()
        {
            // Does nothing before the list has a handle, and when only the height changed, since
            // the row heights depend only on the width.
            if (liste == null || !liste.IsHandleCreated || liste.Width == gemesseneBreite) { return; }
            gemesseneBreite = liste.Width;
            messeGerade = true;
            // Clamps the remembered index into the list range before it is selected again.
            int auswahl = Math.Max(0, Math.Min(stelleGewaehlt, wege.Count - 1));
            // BeginUpdate avoids repainting while the items are refilled. The finally block ends
            // the update and clears messeGerade even if refilling throws.
            liste.BeginUpdate();
            try
            {
                liste.Items.Clear();
                foreach (var w in wege) { liste.Items.Add(w); }
                liste.SelectedIndex = auswahl;
            }
            finally
            { liste.EndUpdate(); messeGerade = false; }
        }

        private void ListeMessen(object sender, MeasureItemEventArgs e)
        {
            // Skips indices outside the item range.
            if (e.Index < 0 || e.Index >= liste.Items.Count) { return; }
            var weg = liste.Items[e.Index] as Rechenweg;
            // Solange die Liste noch keine brauchbare Breite hat, wird mit
            // einer Vorgabe gemessen; sobald sie ihre Breite bekommt, wird
            // die Höhe neu gemessen.
            int sichtbar = liste.IsHandleCreated && liste.Width > S(60) ? liste.Width : S(280);
            // Subtracts room for a scroll bar and the left and right insets that ListeZeichnen
            // uses around the text, and never measures narrower than S(80).
            int breite = Math.Max(S(80), sichtbar - SystemInformation.VerticalScrollBarWidth - S(28));
            var titel = weg == null ? string.Empty : weg.Titel;
            var groesse = TextRenderer.MeasureText(
                titel, liste.Font,
                new Size(breite, 0),
                Umbruch);
            // The row holds the wrapped title plus S(16), is at least S(36) high, and is capped at
            // 255 because a list box does not accept taller rows. Example: a 40-pixel title gives
            // 56.
            e.ItemHeight = Math.Min(255, Math.Max(S(36), groesse.Height + S(16)));
        }

        /// <summary>
        /// Paints one row: the background first, then, if selected, a rounded translucent accent
        /// area with a thin bar at its left edge, then the title, then the focus frame.
        /// </summary>
        private void ListeZeichnen(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= liste.Items.Count) { return; }
            var weg = liste.Items[e.Index] as Rechenweg;
            bool gewaehlt = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            var gr = e.Graphics;

            using (var leinwand = new SolidBrush(Z(Color.FromArgb(247, 248, 250))))
            { gr.FillRectangle(leinwand, e.Bounds); }

            // The inner area is inset by S(6) on the sides and S(2) at the top and bottom, so
            // neighbouring selected rows do not touch.
            var flaeche = new Rectangle(e.Bounds.X + S(6), e.Bounds.Y + S(2),
                                        e.Bounds.Width - S(12), e.Bounds.Height - S(4));
            if (gewaehlt)
            {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pfad = Gerundet(flaeche, S(6)))
                using (var hell = new SolidBrush(Color.FromArgb(Farbschema.IstDunkel ? 70 : 34, Akzent)))
                { gr.FillPath(hell, pfad); }
                using (var leiste = new SolidBrush(Akzent))
                { gr.FillRectangle(leiste, flaeche.X, flaeche.Y + S(6), S(3), flaeche.Height - S(12)); }
            }

            // The text starts S(10) into the inner area, which clears the accent bar.
            var inhalt = new Rectangle(flaeche.X + S(10), flaeche.Y,
                                       flaeche.Width - S(14), flaeche.Height);
            TextRenderer.DrawText(gr,
                weg == null ? string.Empty : weg.Titel,
                liste.Font, inhalt,
                gewaehlt ? Z(Color.FromArgb(27, 31, 35)) : Z(Color.FromArgb(55, 62, 70)),
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl
                | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);

            // The focus frame is drawn only while the list itself has keyboard focus, not merely
            // because the row carries the focus state.
            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus && liste.Focused)
            { ControlPaint.DrawFocusRectangle(gr, flaeche); }
        }

        #endregion
        #region Aufbau des Rechenwegs

        /// <summary>
        /// Zeichnet einen Rechenweg selbst, statt die einzelnen
        /// Absätze aus <see cref="Rechenweg.AlsText"/> in Textfelder zu
        /// schreiben. So lassen sich die Schritte als Tabelle setzen,
        /// jeder mit seiner Angabe und der Rechnung daneben, und die
        /// Summe als eigene hervorgehobene Zeile.
        /// </summary>
        private sealed class Inhaltsflaeche : Control
        {
            /// <summary>
            /// Three bold derived fonts for the title, section headings and emphasis, at 1.3, 0.9
            /// and 1.0 times the base size. They belong to this control and are released in
            /// Dispose.
            /// </summary>
            private readonly Font titel;
            private readonly Font kopf;
            private readonly Font fett;
            private Rechenweg weg;

            public Inhaltsflaeche(Erklaerfenster fenster)
            {
                Font = fenster.Font;
                titel = new Font("Segoe UI Semibold", Font.Size * 1.3f, FontStyle.Bold);
                kopf = new Font("Segoe UI Semibold", Font.Size * 0.9f, FontStyle.Bold);
                fett = new Font("Segoe UI Semibold", Font.Size, FontStyle.Bold);

                // Double buffering and painting only in WM_PAINT avoid flicker. ResizeRedraw
                // repaints the whole area when the width changes the wrapping.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                         | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Erklaerfenster.F(Color.White);
            }

            public Rechenweg Weg
            {
                get { return weg; }
                set
                {
                    weg = value;
                    // Erst die Höhe, dann neu zeichnen, sonst hat der
                    // Bildlauf die Höhe der vorigen Erklärung.
                    Height = Zeichne(null);
                    Invalidate();
                }
            }

            /// <summary>
            /// Sets the width, never below S(200), then recalculates the height at that width,
            /// because wrapping depends on it.
            /// </summary>
            public void Breite(int breite)
            {
                Width = Math.Max(Erklaerfenster.S(200), breite);
                Height = Zeichne(null);
                Invalidate();
            }

            /// <summary>
            /// The background is cleared in Z's colour before drawing, since all painting is
            /// custom.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(Erklaerfenster.Z(Color.White));
                Zeichne(e.Graphics);
            }

            private Color Textfarbe { get { return Erklaerfenster.Z(Color.FromArgb(27, 31, 35)); } }
            private Color Leise { get { return Erklaerfenster.Z(Color.FromArgb(87, 96, 106)); } }
            private Color Linie { get { return Erklaerfenster.Z(Color.FromArgb(226, 230, 235)); } }

            /// <returns>
            /// Die gesamte Höhe des Inhalts. Liegt <paramref name="g"/>
            /// vor, wird schon dabei gezeichnet, die Messung und das
            /// Zeichnen müssen genau dieselben Maße ergeben.
            /// </returns>
            private int Zeichne(Graphics g)
            {
                if (weg == null) { return 0; }
                int y = 0;

                // The title is always placed, even when empty.
                y = Absatz(g, weg.Titel, titel, Textfarbe, y);
                if (!string.IsNullOrWhiteSpace(weg.Bezug))
                { y = Absatz(g, weg.Bezug, Font, Leise, y + S(2)); }

                if (!string.IsNullOrWhiteSpace(weg.Kurz))
                { y = Absatz(g, weg.Kurz, Font, Textfarbe, y + S(12)); }

                if (!string.IsNullOrWhiteSpace(weg.Regel))
                {
                    y = Kopf(g, Rechenweg.Abschnitte.Regel, y);
                    if (!string.IsNullOrWhiteSpace(weg.Quelle))
                    { y = Absatz(g, weg.Quelle, fett, Erklaerfenster.Akzent, y); }
                    y = Absatz(g, weg.Regel, Font, Textfarbe, y + S(2));
                }

                // Blank criteria are dropped first. If none remain, the heading is left out too.
                var kriterien = weg.Kriterien.Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
                if (kriterien.Count > 0)
                {
                    y = Kopf(g, Rechenweg.Abschnitte.Kriterien, y);
                    y = Punkte(g, kriterien, y);
                }

                if (weg.Schritte.Count > 0)
                {
                    y = Kopf(g, Rechenweg.Abschnitte.Rechenweg, y);
                    y = Tabelle(g, y);
                }

                if (!string.IsNullOrWhiteSpace(weg.Ergebnis))
                {
                    y = Kopf(g, Rechenweg.Abschnitte.Ergebnis, y);
                    y = Ergebnisfeld(g, weg.Ergebnis, y);
                }

                var hinweise = weg.Hinweise.Where(h => !string.IsNullOrWhiteSpace(h)).ToList();
                if (hinweise.Count > 0)
                {
                    y = Kopf(g, Rechenweg.Abschnitte.Hinweise, y);
                    y = Punkte(g, hinweise, y);
                }

                // Adds S(8) below the last section so the scroll area does not end flush with the
                // text.
                return y + S(8);
            }

            /// <summary>
            /// Measures with height 0, which leaves the height unbounded, so the text wraps at the
            /// control width and the measured height is the space it takes.
            /// </summary>
            private int Absatz(Graphics g, string text, Font schrift, Color farbe, int y)
            {
                var groesse = TextRenderer.MeasureText(
                    text, schrift, new Size(Width, 0),
                    Umbruch);
                if (g != null)
                {
                    TextRenderer.DrawText(g, text, schrift,
                        new Rectangle(0, y, Width, groesse.Height),
                        farbe,
                        Umbruch);
                }
                return y + groesse.Height;
            }

            /// <summary>
            /// Puts S(18) above the heading and S(4) below it, and draws it in upper case in the
            /// accent colour. ToUpper uses the current culture.
            /// </summary>
            private int Kopf(Graphics g, string text, int y)
            {
                y += S(18);
                return Absatz(g, text.ToUpper(), kopf, Erklaerfenster.Akzent, y) + S(4);
            }

            /// <summary>
            /// Each point gets a bullet at S(2) and its text indented by S(16), with S(4) between
            /// points. The measuring width matches the drawing width.
            /// </summary>
            private int Punkte(Graphics g, IEnumerable<string> punkte, int y)
            {
                int einzug = S(16);
                foreach (string p in punkte)
                {
                    var groesse = TextRenderer.MeasureText(p, Font, new Size(Width - einzug, 0),
                        Umbruch);
                    if (g != null)
                    {
                        TextRenderer.DrawText(g, "•", Font, new Point(S(2), y), Leise, TextFormatFlags.NoPrefix);
                        TextRenderer.DrawText(g, p, Font,
                            new Rectangle(einzug, y, Width - einzug, groesse.Height),
                            Textfarbe,
                            Umbruch);
                    }
                    y += groesse.Height + S(4);
                }
                return y;
            }

            /// <summary>
            /// Drei Spalten: was gerechnet wird, die Rechnung, der Wert.
            /// Die Wertspalte ist so breit, wie der längste Wert braucht,
            /// höchstens ein Drittel der Breite, die anderen beiden teilen
            /// sich den Rest. So steht jeder Wert unter dem anderen, egal
            /// wie lang die einzelnen Rechnungen sind.
            /// </summary>
            private int Tabelle(Graphics g, int y)
            {
                int luecke = S(14);
                // The value column starts at max(S(110), Width/5) and widens for each non-empty
                // value, up to Width/3. Example: Width 600 starts at 120, a 150-pixel value gives
                // 154, and a 250-pixel value is capped at 200.
                int wertBreit = Math.Max(S(110), Width / 5);
                foreach (var s in weg.Schritte)
                {
                    int breit = TextRenderer.MeasureText(s.Wert ?? string.Empty, fett).Width + S(4);
                    // An einem schmalen Fenster bleibt sonst kein Platz
                    // mehr für die Rechnung und die Angabe zugleich.
                    if (!string.IsNullOrEmpty(s.Wert))
                    { wertBreit = Math.Min(Width / 3, Math.Max(wertBreit, breit)); }
                }
                // What remains after the value column and a gap goes 52 percent to the description
                // and the rest, minus another gap, to the calculation. Example: 600 − 154 − 14 =
                // 432, bezug 224, rechnung 194.
                int rest = Width - wertBreit - luecke;
                int bezug = (int)(rest * 0.52);
                int rechnung = rest - bezug - luecke;

                foreach (var s in weg.Schritte)
                {
                    var schrift = s.IstSumme ? fett : Font;
                    string angabe = s.Text ?? string.Empty;
                    string einsetzung = s.Rechnung ?? string.Empty;
                    string ergebnis = s.Wert ?? string.Empty;
                    // A calculation that is only whitespace counts as missing.
                    bool ohneRechnung = einsetzung.Trim().Length == 0;

                    // Ohne Rechnung reicht die Angabe bis zur Wertspalte,
                    // sonst bliebe ein breiter Streifen leer.
                    int angabeBreit = ohneRechnung ? bezug + luecke + rechnung : bezug;

                    // A sum row gets a darker rule across the full width, with S(4) above and S(4)
                    // below it.
                    if (s.IstSumme)
                    {
                        y += S(4);
                        if (g != null)
                        {
                            using (var strich = new Pen(Erklaerfenster.Z(Color.FromArgb(150, 158, 168))))
                            { g.DrawLine(strich, 0, y, Width, y); }
                        }
                        y += S(4);
                    }

                    var maessAngabe = TextRenderer.MeasureText(angabe, schrift, new Size(angabeBreit, 0),
                        Umbruch);
                    var maessRechnung = ohneRechnung ? Size.Empty
                        : TextRenderer.MeasureText(einsetzung, Font, new Size(rechnung, 0),
                            Umbruch);
                    // Values are right-aligned in their column, so the values line up on the right
                    // edge.
                    var maessWert = TextRenderer.MeasureText(ergebnis, schrift, new Size(wertBreit, 0),
                        TextFormatFlags.NoPrefix | TextFormatFlags.Right
                        | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);

                    // The row is as high as its tallest cell plus S(6). The text is drawn S(3)
                    // below the row top, which leaves equal space above and below.
                    int zeilenhoehe = Math.Max(maessAngabe.Height,
                                      Math.Max(maessRechnung.Height, maessWert.Height)) + S(6);

                    if (g != null)
                    {
                        TextRenderer.DrawText(g, angabe, schrift,
                            new Rectangle(0, y + S(3), angabeBreit, zeilenhoehe), Textfarbe,
                            Umbruch);
                        if (!ohneRechnung)
                        {
                            TextRenderer.DrawText(g, einsetzung, Font,
                                new Rectangle(bezug + luecke, y + S(3), rechnung, zeilenhoehe), Leise,
                                Umbruch);
                        }
                        TextRenderer.DrawText(g, ergebnis, schrift,
                            new Rectangle(Width - wertBreit, y + S(3), wertBreit, zeilenhoehe), Textfarbe,
                            TextFormatFlags.NoPrefix | TextFormatFlags.Right
                            | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);

                        // Ordinary rows get a light line underneath. Sum rows do not, since their
                        // separator is drawn above them.
                        if (!s.IstSumme)
                        {
                            using (var linie = new Pen(Linie))
                            { g.DrawLine(linie, 0, y + zeilenhoehe, Width, y + zeilenhoehe); }
                        }
                    }
                    y += zeilenhoehe;
                }
                return y;
            }

            /// <summary>
            /// Draws the result in bold inside a rounded, lightly tinted box with S(12) padding on
            /// every side, starting S(2) below y. It returns the box's bottom as the new y.
            /// </summary>
            private int Ergebnisfeld(Graphics g, string text, int y)
            {
                int polster = S(12);
                var groesse = TextRenderer.MeasureText(
                    text, fett, new Size(Width - 2 * polster, 0),
                    Umbruch);
                // Width − 1 keeps the right edge of the rounded path inside the control so it is
                // not clipped.
                var rahmen = new Rectangle(0, y + S(2), Width - 1, groesse.Height + 2 * polster);

                if (g != null)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var wegpfad = Gerundet(rahmen, S(8)))
                    {
                        // Der Akzentton, nur durchsichtig, liegt auf jedem
                        // Hintergrund richtig, ein helles Blau auf Weiß
                        // wäre im dunklen Fenster weiß auf weiß.
                        using (var hell = new SolidBrush(
                            Color.FromArgb(Farbschema.IstDunkel ? 46 : 20, Erklaerfenster.Akzent)))
                        { g.FillPath(hell, wegpfad); }
                    }
                    // Smoothing is reset before drawing the text, which is only meant for the
                    // shape.
                    g.SmoothingMode = SmoothingMode.Default;
                    TextRenderer.DrawText(g, text, fett,
                        new Rectangle(polster, rahmen.Y + polster, Width - 2 * polster, groesse.Height),
                        Textfarbe,
                        Umbruch);
                }
                return rahmen.Bottom;
            }

            /// <summary>
            /// Releases the three derived fonts. The base font comes from the window and is
            /// disposed there.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    titel.Dispose();
                    kopf.Dispose();
                    fett.Dispose();
                }
                base.Dispose(disposing);
            }
        }
        #endregion
    }
}
