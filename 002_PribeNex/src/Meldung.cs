/*
 * Shows a modal message window in place of the system message box. Zeige and its shorthands work
 * out a message kind from icon and buttons, move to the UI thread of an open form when needed, and
 * build the window in the private constructor. The constructor builds the button footer first,
 * because its width can widen the window, then the header with title and drawn symbol, then a
 * scrolling panel that holds a Textflaeche. Absaetze splits the text into paragraphs with optional
 * upper-case headings, and Textflaeche measures and draws them through one routine, so the
 * measured height matches what is painted. All sizes pass through S and all colors through F or Z.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Der hauseigene Ersatz für <see cref="MessageBox"/>.
    ///
    /// Die Meldungsfenster von Windows sind stur schwarz-weiß, können nicht skaliert werden und kennen
    /// Absätze nicht. Dieses hier passt sich an Bildschirm und Schriftgröße an, zeichnet ein Symbol
    /// und macht die Meldungsart mit einer Kennfarbe kenntlich.
    /// <see cref="Zeige"/> nimmt dieselben Angaben wie <see cref="MessageBox.Show(string)"/>.
    /// Mit Strg+C wird der Meldungstext samt Überschrift in die Zwischenablage gelegt.
    /// Beginnt ein Absatz mit einem großgeschriebenen Stichwort samt Doppelpunkt oder Punkt, wird es
    /// als Zwischenüberschrift über den Absatz gesetzt.
    /// </summary>
    public sealed class Meldung : Form
    {
        /// <summary>Hervorgehobene Stichwörter zu Beginn eines Absatzes, z. B. „WIRKUNG:“.</summary>
        private static readonly Regex Anfang = new Regex(
            @"^(?<kopf>[A-ZÄÖÜ0-9][A-ZÄÖÜß0-9 ,\-""„“'/()]{2,}?[:.])\s+(?<rest>.*)$",
            RegexOptions.Singleline);

        /// <summary>Ein Absatz des Meldungstextes.</summary>
        private sealed class Absatz
        {
            /// <summary>
            /// Upper-case heading cut from the start of the paragraph, without its trailing colon
            /// or period; null when the paragraph has none.
            /// </summary>
            public string Kopf;
            /// <summary>
            /// Paragraph body, or the whole block when no heading matched; it may still contain
            /// single line breaks.
            /// </summary>
            public string Text;
        }

        /// <summary>Die Beschriftungen der Knöpfe.</summary>
        public static Meldungstexte Texte = new Meldungstexte();

        /// <summary>
        /// Eine Textfläche, die die Absätze samt Zwischenüberschriften in ihrer Breite umbricht.
        /// Messen und Zeichnen laufen durch dieselbe Methode, so stimmt die Höhe immer mit dem Gezeichneten überein.
        /// </summary>
        private sealed class Textflaeche : Control
        {
            /// <summary>
            /// Read by Messe on every measure and every paint.
            /// </summary>
            private readonly List<Absatz> absaetze;
            private readonly Font schrift;
            /// <summary>
            /// Heading font created and owned by this control, so its Dispose releases it; the body
            /// font belongs to the form.
            /// </summary>
            private readonly Font zwischen;
            /// <summary>
            /// Used only to read the form's accent color for headings, so headings follow the
            /// message kind.
            /// </summary>
            private readonly Meldung meldung;

            public Textflaeche(List<Absatz> absaetze, int breite, Font schrift, Meldung meldung)
            {
                this.absaetze = absaetze;
                this.schrift = schrift;
                this.meldung = meldung;
                // Headings are bold at 90 percent of the body size, e.g. a 9.75 pt body gives
                // about 8.78 pt headings.
                this.zwischen = new Font("Segoe UI Semibold", schrift.Size * 0.9f, FontStyle.Bold);
                // User painting with double buffering; ResizeRedraw repaints when Breite changes
                // the size.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = F(Color.White);
                // Sets the width and the height that fits the wrapped text, so the control has its
                // final size before the form reads Height.
                Breite(breite);
            }

            /// <summary>Stellt die Breite ein und misst, wie der Text darin umbricht.</summary>
            public void Breite(int breite)
            {
                // Width must come first, because Messe wraps against the current Width; in the
                // other order the height would be measured for the old width.
                Width = breite;
                Height = Messe(null);
            }

            /// <summary>
            /// Misst die Höhe des Textes; ist ein <see cref="Graphics"/> angegeben, wird er dabei auch gezeichnet.
            /// </summary>
            private int Messe(Graphics g)
            {
                // Running top offset. The same loop measures (g null) and draws, so height and
                // painted layout cannot drift apart.
                int y = 0;
                Color textfarbe = Meldung.Z(Color.FromArgb(27, 31, 35));
                for (int i = 0; i < absaetze.Count; i++)
                {
                    Absatz abs = absaetze[i];
                    if (i > 0)
                        y += Meldung.S(10);
                    if (!string.IsNullOrEmpty(abs.Kopf))
                    {
                        // A height of 0 in the proposed size lets the measurement grow downward
                        // while wrapping at Width.
                        Size kopfmass = TextRenderer.MeasureText(abs.Kopf, zwischen, new Size(Width, 0), Umbruch);
                        if (g != null)
                            TextRenderer.DrawText(g, abs.Kopf, zwischen,
                                new Rectangle(0, y, Width, kopfmass.Height), meldung.Farbe, Umbruch);
                        // One extra pixel separates a heading from its body.
                        y += kopfmass.Height + 1;
                    }
                    if (!string.IsNullOrEmpty(abs.Text))
                    {
                        Size textmass = TextRenderer.MeasureText(abs.Text, schrift, new Size(Width, 0), Umbruch);
                        if (g != null)
                            TextRenderer.DrawText(g, abs.Text, schrift,
                                new Rectangle(0, y, Width, textmass.Height), textfarbe, Umbruch);
                        y += textmass.Height;
                    }
                }
                // Four pixels of slack below the last line; with no paragraphs the height is just
                // 4.
                return y + 4;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Clears first, because Messe only draws text and leaves the background untouched.
                e.Graphics.Clear(BackColor);
                Messe(e.Graphics);
            }

            protected override void Dispose(bool disposing)
            {
                // Only the heading font is released here; the body font is disposed by the form's
                // Disposed handler.
                if (disposing)
                    zwischen.Dispose();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Message kind, read by Farbe, Zeichen and the label of the single default button.
        /// </summary>
        private readonly Meldungsart art;
        /// <summary>
        /// Scrolling container for the text; its height is capped, so long text scrolls instead of
        /// growing the window.
        /// </summary>
        private readonly Panel rolle;
        /// <summary>
        /// NoPrefix shows ampersands literally rather than as mnemonics; WordBreak wraps at the
        /// given width. Measuring and drawing share these flags, so both wrap the same way.
        /// </summary>
        private const TextFormatFlags Umbruch =
            TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;

        /// <summary>Der eigentliche Aufbau des Fensters; <see cref="Zeige"/> sorgt für den UI-Thread.</summary>
        private Meldung(string text, string titel, Meldungsart art, MessageBoxButtons knoepfe,
                        MessageBoxDefaultButton vorgabe)
        {
            this.art = art;
            string rohtext = text ?? string.Empty;
            // An empty or whitespace title falls back to the product name, which may itself be
            // empty.
            titel = string.IsNullOrWhiteSpace(titel) ? Anwendungsname() : titel;

            Text = titel;                   // in der Titelleiste; die Überschrift zeichnen wir selbst
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;          // bleibt Hilfsfenster
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.None;   // alle Maße in echten Pixeln, eigenes DPI-Skalieren
            // This base font also sizes the buttons and the body text; it is disposed with the
            // form further down.
            Font = new Font("Segoe UI", Lesehilfe.Skaliere(9.75f));
            BackColor = F(Color.White);
            ForeColor = F(Color.FromArgb(27, 31, 35));

            // Breite und größte lesbare Höhe nach dem Bildschirm unter dem Mauszeiger
            Rectangle arbeit = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Explanations get a wider window, and the width stays 40 scaled pixels inside the
            // working area. Example at scale 1 on a 1024-wide area: min(470, 984) = 470.
            int breite = Math.Min(S(art == Meldungsart.Erklaerung ? 600 : 470), arbeit.Width - S(40));

            // Knopfleiste zuerst: ihre Breite bestimmt die Mindestbreite des Fensters
            var fuss = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(S(16), S(12), S(16), S(12)),
                BackColor = F(Color.FromArgb(247, 248, 250)),
                WrapContents = false
            };
            // Draws a one-pixel separator along the top edge of the footer.
            fuss.Paint += (s, e) =>
            {
                using (var linie = new Pen(Z(Color.FromArgb(226, 230, 235))))
                    e.Graphics.DrawLine(linie, 0, 0, fuss.Width, 0);
            };
            BaueKnoepfe(fuss, knoepfe, vorgabe);
            var liste = fuss.Controls.Cast<Control>().ToList();
            // BaueKnoepfe always adds at least one button, so Max and Sum never see an empty list.
            fuss.Height = Math.Max(S(60), liste.Max(k => k.Height) + S(26));
            // Widens the window when the buttons, their margins and the padding don't fit, e.g.
            // three 110-pixel buttons with 8-pixel margins and 32 padding need 386.
            breite = Math.Max(breite, liste.Sum(k => k.Width + k.Margin.Horizontal) + fuss.Padding.Horizontal);

            // Symbol und Überschrift
            var kopf = new Panel { Dock = DockStyle.Top, BackColor = F(Color.White) };
            kopf.Paint += (s, e) => ZeichneKopf(e.Graphics);

            // Überschrift: darf umbrechen, die Höhe richtet sich nach ihr
            var schriftTitel = new Font("Segoe UI Semibold", Lesehilfe.Skaliere(12f), FontStyle.Bold);
            // Grundschrift und Überschrift gehören dem Fenster und gehen mit ihm.
            Font grundschrift = Font;
            Disposed += (s, e) => { grundschrift.Dispose(); schriftTitel.Dispose(); };
            // The title starts at x 72, next to the symbol, so 88 leaves 16 free on the right.
            int titelBreite = breite - S(88);   // links ist Platz für das Symbol
            // The title height follows its wrapped measurement and is at least 40, so a long title
            // makes the header taller.
            int titelHoehe = Math.Max(S(40),
                TextRenderer.MeasureText(titel, schriftTitel, new Size(titelBreite, 0), Umbruch).Height + S(4));
            var ueberschrift = new Label
            {
                Text = titel,
                Font = schriftTitel,
                AutoSize = false,
                UseMnemonic = false,
                Location = new Point(S(72), S(12)),
                Size = new Size(titelBreite, titelHoehe),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            kopf.Controls.Add(ueberschrift);
            // The header has 12 above and below the title and is at least 64 high, so the 34-pixel
            // circle at y 16 fits.
            kopf.Height = Math.Max(S(64), S(12) + titelHoehe + S(12));

            // Text, scrollbar, falls er das Fenster sprengt
            int abstand = kopf.Height + S(8);
            int breiteRolle = breite - S(88);
            // Largest text height is two thirds of the working area minus header, footer and a
            // margin, never below 120. At scale 1 with a 1040-high area, a 64 header and a 60
            // footer: 686 - 64 - 60 - 40 = 522.
            int hoechst = Math.Max(S(120), (int)(arbeit.Height * 0.66) - kopf.Height - fuss.Height - S(40));
            // The text is laid out 16 narrower than its panel, which leaves room on the right.
            var textflaeche = new Meldung.Textflaeche(
                absaetze: Absaetze(rohtext),
                breite: breiteRolle - S(16),
                schrift: Font,
                meldung: this);
            // On overflow the text is rewrapped narrower by the scrollbar width, so the vertical
            // scrollbar does not cover it; Breite recomputes the now taller height.
            if (textflaeche.Height > hoechst)
                textflaeche.Breite(breiteRolle - SystemInformation.VerticalScrollBarWidth - S(4));

            // Not docked: it sits at a fixed spot right of the symbol, below the header.
            rolle = new Panel
            {
                Location = new Point(S(72), abstand),
                Width = breiteRolle,
                AutoScroll = true,
                BackColor = F(Color.White)
            };
            rolle.Controls.Add(textflaeche);

            Controls.Add(rolle);        // Dock-Reihenfolge: erst der Fuß, dann der Kopf
            Controls.Add(fuss);
            Controls.Add(kopf);

            // Höhe der Rolle wird erst nach dem Umbruch aus der Textfläche abgelesen
            rolle.Height = Math.Max(S(24), Math.Min(textflaeche.Height, hoechst));

            // Client height is the header plus gap, the text panel, 18 spare and the footer; the
            // width is the value already widened for the buttons.
            ClientSize = new Size(breite, abstand + rolle.Height + S(18) + fuss.Height);

            // KeyPreview lets the form see Ctrl+C even while a button has focus.
            KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.C)
                {
                    // Copies the title and the raw text, separated by a blank line. When the
                    // clipboard can't be set, ExternalException is swallowed and the message stays
                    // open.
                    try { Clipboard.SetText(titel + Environment.NewLine + Environment.NewLine + rohtext); }
                    catch (System.Runtime.InteropServices.ExternalException) { }
                }
            };

            // With an active scheme the form is registered with Farbschema; otherwise, in dark
            // mode, only the title bar is switched once the window handle exists.
            if (Farbschema.Aktiv)
                Farbschema.Anmelden(this);
            else if (Farbschema.IstDunkel)
                HandleCreated += (s, e) => Farbschema.Titelleiste(this, true);

            Shown += (s, e) =>
            {
                // Focusing the default button lets Enter trigger it right away.
                if (AcceptButton is Control k)
                    k.Focus();      // Strg+C wird vom Knopf weitergereicht, das Fenster bleibt erreichbar
            };
        }

        // --- bisherige Signaturen der MessageBox -------------------------------------------------

        public static DialogResult Zeige(string text) =>
            Zeige(null, text, null, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

        /// <summary>
        /// Each shorthand overload fills the missing arguments with no owner, no icon, an OK button
        /// and the first button as default, then forwards to the six-argument Zeige.
        /// </summary>
        public static DialogResult Zeige(string text, string titel) =>
            Zeige(null, text, titel, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

        public static DialogResult Zeige(string text, string titel, MessageBoxButtons knoepfe) =>
            Zeige(null, text, titel, knoepfe, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

        public static DialogResult Zeige(string text, string titel, MessageBoxButtons knoepfe, MessageBoxIcon symbol) =>
            Zeige(null, text, titel, knoepfe, symbol, MessageBoxDefaultButton.Button1);

        public static DialogResult Zeige(string text, string titel, MessageBoxButtons knoepfe,
                                         MessageBoxIcon symbol, MessageBoxDefaultButton vorgabe) =>
            Zeige(null, text, titel, knoepfe, symbol, vorgabe);

        public static DialogResult Zeige(IWin32Window besitzer, string text) =>
            Zeige(besitzer, text, null, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel) =>
            Zeige(besitzer, text, titel, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel,
                                         MessageBoxButtons knoepfe) =>
            Zeige(besitzer, text, titel, knoepfe, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel,
                                         MessageBoxButtons knoepfe, MessageBoxIcon symbol) =>
            Zeige(besitzer, text, titel, knoepfe, symbol, MessageBoxDefaultButton.Button1);

        /// <summary>
        /// Die zentrale Einstiegsstelle des Programms. Rückgabe wie bei <see cref="MessageBox.Show(string)"/>;
        /// kann — wie jene — auch aus Hintergrund-Threads aufgerufen werden.
        /// </summary>
        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel,
                                         MessageBoxButtons knoepfe, MessageBoxIcon symbol,
                                         MessageBoxDefaultButton vorgabe)
        {
            // Icon and buttons are turned into a message kind, which then decides the symbol and
            // the accent color.
            var art = ArtVon(symbol, knoepfe);
            return Zeige(besitzer, text, titel, art, knoepfe, vorgabe);
        }

        /// <param name="art">
        /// Die Meldungsart, die Symbol und Kennfarbe des Fensters bestimmt; ohne sie wird sie
        /// aus Symbol und Knöpfen abgeleitet (siehe <see cref="ArtVon"/>).
        /// </param>
        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel,
                                         Meldungsart art,
                                         MessageBoxButtons knoepfe = MessageBoxButtons.OK,
                                         MessageBoxDefaultButton vorgabe = MessageBoxDefaultButton.Button1)
        {
            // The UI thread is found through the owner, or else through the first open form that
            // has a live handle.
            Control anker = besitzer as Control
                ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed);
            // Called off the UI thread, the whole call is rerun there through Invoke, which blocks
            // until the dialog closes and returns its result. With no open form there is nothing
            // to marshal to, so the dialog is built on the calling thread.
            if (anker != null && anker.IsHandleCreated && anker.InvokeRequired)
                return (DialogResult)anker.Invoke(new Func<DialogResult>(() =>
                    Zeige(besitzer, text, titel, art, knoepfe, vorgabe)));

            // The using block disposes the form, and with it its fonts, once ShowDialog returns.
            using (var m = new Meldung(text, titel, art, knoepfe, vorgabe))
            {
                IWin32Window b = besitzer ?? Form.ActiveForm;
                // Centers over the owner only when it resolves to a visible, non-minimized form; a
                // Control owner is resolved to its form.
                if ((b as Form ?? (b as Control)?.FindForm()) is Form ziel && ziel.Visible
                        && ziel.WindowState != FormWindowState.Minimized)
                {
                    m.StartPosition = FormStartPosition.CenterParent;
                    return m.ShowDialog(b);
                }
                // Otherwise the dialog is centered on screen and kept on top.
                m.StartPosition = FormStartPosition.CenterScreen;
                m.TopMost = true;       // sonst verschwände das Fenster bei verdecktem Programm
                return m.ShowDialog();
            }
        }

        /// <summary>Eine Ja/Nein-Frage. Wahr nur bei Ja.</summary>
        public static bool Frage(string text, string titel = null, IWin32Window besitzer = null) =>
            Zeige(besitzer, text, titel, Meldungsart.Frage,
                  MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button1) == DialogResult.Yes;

        /// <summary>
        /// Eine Erklärung: der Text wird in Absätze gebrochen, hervorgehobene Stichwörter kommen
        /// als eigene Zeile darüber. Lange Erklärungen lassen sich im Fenster rollen.
        /// </summary>
        public static void Erklaerung(string text, string titel, IWin32Window besitzer = null) =>
            Zeige(besitzer, text, titel, Meldungsart.Erklaerung,
                  MessageBoxButtons.OK, MessageBoxDefaultButton.Button1);

        /// <summary>Welche Meldungsart ein Aufruf mit der alten Symbol-/Knopfangabe meint.</summary>
        private static Meldungsart ArtVon(MessageBoxIcon symbol, MessageBoxButtons knoepfe)
        {
            // Hand and Stop share Error's value, Exclamation shares Warning's and Asterisk shares
            // Information's, so they map the same way.
            switch (symbol)
            {
                case MessageBoxIcon.Error: return Meldungsart.Fehler;
                case MessageBoxIcon.Warning: return Meldungsart.Warnung;
                case MessageBoxIcon.Question: return Meldungsart.Frage;
                case MessageBoxIcon.Information: return Meldungsart.Hinweis;
            }
            // With no recognized icon, a lone OK button means a notice and any other buttons a
            // question; e.g. YesNo without an icon becomes Frage.
            return knoepfe == MessageBoxButtons.OK ? Meldungsart.Hinweis : Meldungsart.Frage;
        }

        private static string Anwendungsname()
        {
            // Returns an empty title when the product name can't be read.
            try { return Application.ProductName; }
            catch (Exception) { return string.Empty; }
        }

        // --- Knöpfe ------------------------------------------------------------------------

        private void BaueKnoepfe(FlowLayoutPanel fuss, MessageBoxButtons knoepfe, MessageBoxDefaultButton vorgabe)
        {
            // Each entry holds the label, the dialog result and a style icon name passed to
            // Knopfstil; the third button of a set gets no icon.
            var liste = new List<Tuple<string, DialogResult, string>>();
            switch (knoepfe)
            {
                case MessageBoxButtons.YesNo:
                    liste.Add(Tuple.Create(Texte.Ja, DialogResult.Yes, "checkmark"));
                    liste.Add(Tuple.Create(Texte.Nein, DialogResult.No, "dismiss"));
                    break;
                case MessageBoxButtons.YesNoCancel:
                    liste.Add(Tuple.Create(Texte.Ja, DialogResult.Yes, "checkmark"));
                    liste.Add(Tuple.Create(Texte.Nein, DialogResult.No, "dismiss"));
                    liste.Add(Tuple.Create(Texte.Abbrechen, DialogResult.Cancel, (string)null));
                    break;
                case MessageBoxButtons.OKCancel:
                    liste.Add(Tuple.Create(Texte.Ok, DialogResult.OK, "checkmark"));
                    liste.Add(Tuple.Create(Texte.Abbrechen, DialogResult.Cancel, "dismiss"));
                    break;
                case MessageBoxButtons.RetryCancel:
                    liste.Add(Tuple.Create(Texte.Wiederholen, DialogResult.Retry, "arrow_clockwise"));
                    liste.Add(Tuple.Create(Texte.Abbrechen, DialogResult.Cancel, "dismiss"));
                    break;
                case MessageBoxButtons.AbortRetryIgnore:
                    liste.Add(Tuple.Create(Texte.Beenden, DialogResult.Abort, "dismiss"));
                    liste.Add(Tuple.Create(Texte.Wiederholen, DialogResult.Retry, "arrow_clockwise"));
                    liste.Add(Tuple.Create(Texte.Ignorieren, DialogResult.Ignore, (string)null));
                    break;
                // OK and every value not listed get a single button, labeled for closing when the
                // message is an explanation.
                default:
                    liste.Add(Tuple.Create(
                        art == Meldungsart.Erklaerung ? Texte.Schliessen : Texte.Ok,
                        DialogResult.OK, "checkmark"));
                    break;
            }
            // Default index from 0 to 2, clamped to the buttons present: Button3 with YesNo gives
            // min(2, 1) = 1, the No button.
            int standard = vorgabe == MessageBoxDefaultButton.Button3 ? 2
                         : vorgabe == MessageBoxDefaultButton.Button2 ? 1 : 0;
            standard = Math.Min(standard, liste.Count - 1);

            // Dark button colors are passed only in dark mode with no active scheme.
            Knopffarben sonder = !Farbschema.Aktiv && Farbschema.IstDunkel
                ? Farbschema.DunkleKnopffarben() : null;
            var erzeugt = new List<Button>();
            for (int i = 0; i < liste.Count; i++)
            {
                var k = new Button
                {
                    Text = liste[i].Item1,
                    DialogResult = liste[i].Item2,
                    Height = Math.Max(S(34), Font.Height + S(14)),
                    Margin = new Padding(S(8), 0, 0, 0),
                    Font = Font
                };
                // Only the default button gets the main style; all others get the secondary one.
                Knopfstil.Anwenden(k, liste[i].Item3,
                    i == standard ? Knopfart.Haupt : Knopfart.Neben, sonder);
                // At least 110 scaled pixels wide, more if the label needs it.
                k.Width = Math.Max(S(110), Knopfstil.NoetigeBreite(k));
                erzeugt.Add(k);
            }
            // RightToLeft: die ersten Knöpfe stehen ganz links, wie in Windows üblich
            for (int i = erzeugt.Count - 1; i >= 0; i--)
                fuss.Controls.Add(erzeugt[i]);

            // Enter triggers the default button.
            AcceptButton = erzeugt[standard];
            // Escape goes to Cancel if present, else No, else the single button. For
            // Abort/Retry/Ignore none of these applies, so no CancelButton is set.
            var abbruch = erzeugt.FirstOrDefault(k => k.DialogResult == DialogResult.Cancel)
                      ?? erzeugt.FirstOrDefault(k => k.DialogResult == DialogResult.No)
                      ?? (erzeugt.Count == 1 ? erzeugt[0] : null);
            if (abbruch != null)
                CancelButton = abbruch;
        }

        /// <summary>
        /// Darkens a light color only in dark mode with no active scheme; with an active scheme the
        /// light value passes through.
        /// </summary>
        private static Color F(Color hell) => Farbschema.Aktiv || !Farbschema.IstDunkel
            ? hell : Farbschema.Dunkelfarbe(hell);

        /// <summary>
        /// Darkens in dark mode whether or not a scheme is active.
        /// </summary>
        private static Color Z(Color hell) => Farbschema.IstDunkel
            ? Farbschema.Dunkelfarbe(hell) : hell;

        // --- Maße ----------------------------------------------------------------------------

        /// <summary>Der Anzeige-Faktor des Bildschirms selbst, ohne den Schriftfaktor der Barrierefreiheit.</summary>
        private static readonly Lazy<float> Anzeige = new Lazy<float>(() =>
        {
            // Reads the vertical DPI of the screen device context once, e.g. 144 DPI gives 1.5.
            // Values below 1 and any failure give 1.
            try
            {
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                    return Math.Max(1f, g.DpiY / 96f);
            }
            catch (Exception) { return 1f; }
        });

        /// <summary>
        /// Scales design pixels by the reading-aid factor and the screen DPI, then rounds: S(40) at
        /// factor 1.25 and 1.5 gives 75.
        /// </summary>
        private static int S(int punkte) =>
            (int)Math.Round(punkte * Lesehilfe.Faktor * Anzeige.Value);

        // --- Symbol und Darstellung ----------------------------------------------------------

        private Color Farbe
        {
            // Error and warning each have their own accent; every other kind shares one. Z darkens
            // it in dark mode.
            get
            {
                switch (art)
                {
                    case Meldungsart.Fehler: return Z(Color.FromArgb(196, 43, 28));
                    case Meldungsart.Warnung: return Z(Color.FromArgb(202, 94, 16));
                    default: return Z(Color.FromArgb(0, 103, 192));
                }
            }
        }

        private string Zeichen
        {
            get
            {
                // Questions and explanations share the question mark; notices fall through to the
                // default.
                switch (art)
                {
                    case Meldungsart.Frage:
                    case Meldungsart.Erklaerung: return "?";
                    case Meldungsart.Fehler: return "×";
                    case Meldungsart.Warnung: return "!";
                    default: return "i";
                }
            }
        }

        /// <summary>Kennfarbstreifen und Symbolkreis mit Zeichen.</summary>
        private void ZeichneKopf(Graphics g)
        {
            // A 4-pixel accent stripe on the header's left edge.
            using (var streifen = new SolidBrush(Farbe))
                g.FillRectangle(streifen, 0, 0, 4, Height);

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var kreis = new Rectangle(S(24), S(16), S(34), S(34));
            // The circle fill is the accent at low alpha: 36 of 255 in light mode, 60 in dark
            // mode.
            using (var innen = new SolidBrush(Color.FromArgb(Farbschema.IstDunkel ? 60 : 36, Farbe)))
            using (var umriss = new Pen(Farbe, 1.6f))
            using (var buchstabe = new SolidBrush(Farbe))
            using (var schrift = new Font("Segoe UI Semibold", Lesehilfe.Skaliere(13f), FontStyle.Bold))
            using (var format = new StringFormat { Alignment = StringAlignment.Center,
                                                   LineAlignment = StringAlignment.Center })
            {
                g.FillEllipse(innen, kreis);
                g.DrawEllipse(umriss, kreis);
                // The letter is drawn one pixel above the circle's center.
                g.DrawString(Zeichen, schrift, buchstabe,
                    new RectangleF(kreis.X, kreis.Y - 1, kreis.Width, kreis.Height), format);
            }
        }

        /// <summary>
        /// Repeats the stripe on the form itself, so it also runs down the left edge below the
        /// header.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var streifen = new SolidBrush(Farbe))
                e.Graphics.FillRectangle(streifen, 0, 0, 4, Height);
        }

        // --- Text ----------------------------------------------------------------------------

        private static List<Meldung.Absatz> Absaetze(string text)
        {
            // Windows line breaks are normalized first, so blank lines are found by one pattern.
            var liste = new List<Meldung.Absatz>();
            // Empty pieces are dropped. Three newlines leave a leading newline, e.g. a\n\n\nb
            // yields a and \nb, which the Trim below reduces to b.
            foreach (string block in text.Replace("\r\n", "\n")
                                         .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string inhalt = block.Trim('\n');
                string kopf = null;
                // Singleline lets the rest span the whole paragraph. The lazy quantifier stops at
                // the first colon or period followed by whitespace: "WIRKUNG: Sofort." gives
                // heading WIRKUNG and text Sofort. A heading needs three characters plus the mark,
                // so "OK:" stays plain text.
                Match treffer = Anfang.Match(inhalt);
                if (treffer.Success && !Regex.IsMatch(treffer.Groups["kopf"].Value, "[a-zäöü]"))
                {
                    // The mark and any surrounding spaces are stripped from the heading.
                    kopf = treffer.Groups["kopf"].Value.TrimEnd(':', '.').Trim();
                    inhalt = treffer.Groups["rest"].Value;
                }
                liste.Add(new Absatz { Kopf = kopf, Text = inhalt });
            }
            // An empty text, or one made only of line breaks, gives an empty list; the text area
            // is then 4 pixels tall and the panel falls back to its 24-pixel minimum.
            return liste;
        }
    }
}
