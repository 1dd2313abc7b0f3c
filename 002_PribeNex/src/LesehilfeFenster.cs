/*
 * Rescales every control of a form when the reading-aid factor in Lesehilfe changes, by form.Scale
 * for the bounds and separate passes for fonts, grids, list columns, tables, list boxes, splitters
 * and scroll areas. Anmelden hooks a form's Load and, once per process, the Lesehilfe.Geaendert
 * event; both routes end in Anpassen, which runs the other methods in a fixed order. Per-form,
 * per-list-box and per-ComboBox state lives in ConditionalWeakTable instances, so closed controls
 * are not kept alive by it. Anpassen first snapshots anchors, right-edge distances, table sizes,
 * list heights, aligned rows and fonts, then scales, then repairs the layout from those snapshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Rechnet ein Fenster neu, wenn die Lesehilfe verändert wird.
    /// </summary>
    public static class LesehilfeFenster
    {
        /// <summary>
        /// The factor a form was last scaled to; a new entry starts at 1 because a form that has
        /// not been scaled yet is at 100 %.
        /// </summary>
        private sealed class Stufe { public float Wert = 1f; }

        /// <summary>
        /// Weakly keyed by form, so an entry disappears with its form and Faktor falls back to 1.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, Stufe> Stufen = new();

        /// <summary>
        /// Welche Stufe ein Fenster gerade hat.
        ///
        /// <para>Fehlt die Stufe (Fenster nicht angemeldet), ist der Faktor 1.</para>
        /// </summary>
        /// <param name="control">Das Steuerelement, um dessen Fenster es geht.</param>
        /// <returns>Der Faktor der Lesehilfe >> oder 1, wenn das Fenster nicht angemeldet ist.</returns>
        public static float Faktor(Control control)
        {
            // A Form passed in is its own window; any other control looks up the form that
            // contains it, which is null while it is not placed on one.
            var form = control as Form ?? control.FindForm();
            return form != null && Stufen.TryGetValue(form, out var stufe) ? stufe.Wert : 1f;
        }

        /// <summary>
        /// Wie ein Zahlenwert in dem Fenster, in dem das Steuerelement steht, aussehen soll.
        /// </summary>
        /// <param name="control">Das Steuerelement, dessen Fenster die Stufe der Lesehilfe gilt.</param>
        /// <param name="basis">Der Wert bei 100 %.</param>
        /// <returns>
        /// Der Wert bei der eingestellten Stufe.
        /// </returns>
        public static int Mass(Control control, int basis)
            => (int)Math.Round(basis * Faktor(control));

        /// <summary>
        /// Guards MeldeAn so the Geaendert handler is subscribed only once, no matter how many
        /// forms call Anmelden or Anpassen.
        /// </summary>
        private static bool _angemeldet;

        /// <param name="form">Das Fenster.</param>
        public static void Anmelden(Form form)
        {
            // Mass rounds with Math.Round, which rounds halves to even: basis 10 at factor 1.25
            // gives 12.5 and therefore 12.
            MeldeAn();
            // Scaling waits for Load, when the form's children exist and have their designed
            // bounds.
            form.Load += (_, __) => Anpassen(form);

            Farbschema.Anmelden(form);

            Tooltipstil.Anmelden(form);
        }

        /// <summary>
        /// Passt alle offenen Fenster an, sobald sich die Lesehilfe ändert.
        /// </summary>
        private static void MeldeAn()
        {
            if (_angemeldet) return;
            _angemeldet = true;

            Lesehilfe.Geaendert += (_, __) =>
            {
                // The open forms are copied first, so the loop does not enumerate the live
                // collection while forms are being rescaled.
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                    Anpassen(f);
            };
        }

        /// <summary>
        /// Schreibt ein Fenster so neu, als wäre es gleich in der eingestellten Schriftgröße
        /// entstanden.
        /// </summary>
        /// <param name="form">Das Fenster.</param>
        public static void Anpassen(Form form)
        {
            // Also called here, so forms that only ever call Anpassen still follow later changes.
            MeldeAn();
            // Runs before the early return below, so ComboBoxes added since the last call get the
            // handler even when the factor is unchanged.
            AufklapplistenAnpassen(form);

            var ziel = Lesehilfe.Faktor;
            // GetValue creates the entry at 1 the first time, so a form's first call scales from
            // 100 %.
            var stufe = Stufen.GetValue(form, _ => new Stufe());
            // Already at the target: rescaling again would multiply sizes a second time.
            if (Math.Abs(stufe.Wert - ziel) < 0.001f) return;

            // Ratio between the new and the old factor, because the form is scaled from its
            // current size: going from 1.25 to 1.5 gives 1.2, not 1.5.
            var verhaeltnis = ziel / stufe.Wert;
            stufe.Wert = ziel;

            // With AutoScaleMode.Font, the font changes below would also trigger WinForms' own
            // font-based autoscaling on top of form.Scale.
            AutomatischAus(form);

            Size? altSichtbar = null;
            Size altRand = Size.Empty;
            // A scrolled normal window is scrolled to the origin and enlarged to its whole
            // content, so Scale sees unclipped positions; its old visible size is restored,
            // scaled, further down.
            if (form.AutoScroll && form.WindowState == FormWindowState.Normal)
            {
                var koerper = form.DisplayRectangle.Size;
                var sichtbar = form.ClientSize;
                if (koerper.Width > sichtbar.Width || koerper.Height > sichtbar.Height)
                {
                    altSichtbar = sichtbar;
                    altRand = form.Size - sichtbar;

                    form.AutoScrollPosition = Point.Empty;
                    form.ClientSize = new Size(
                        Math.Max(koerper.Width, sichtbar.Width),
                        Math.Max(koerper.Height, sichtbar.Height));
                }
            }

            var verankerungen = new System.Collections.Generic.List<KeyValuePair<Control, AnchorStyles>>();
            SammleVerankerungen(form, verankerungen);
            // For right-anchored controls outside layout panels, stores the distance from the
            // parent's right inner edge: parent width 400 and Right 380 give 20.
            var rechtsbuendig = verankerungen
                .Where(v => v.Key.Parent != null
                            && !(v.Key.Parent is FlowLayoutPanel)
                            && !(v.Key.Parent is TableLayoutPanel)
                            && (v.Value & AnchorStyles.Right) == AnchorStyles.Right)
                .Select(v => new KeyValuePair<Control, int>(v.Key, v.Key.Parent.ClientSize.Width - v.Key.Right))
                .ToList();

            var tabellen = new System.Collections.Generic.List<KeyValuePair<TableLayoutPanel, float[]>>();
            SammleTabellen(form, tabellen);

            // ziel / verhaeltnis is the old factor, which MerkeListenhoehen needs to convert
            // current heights back to 100 %.
            MerkeListenhoehen(form, ziel / verhaeltnis);

            // Rows are taken before scaling, while the vertical centres still line up.
            var zeilen = new System.Collections.Generic.List<System.Collections.Generic.List<Control>>();
            SammleZeilen(form, zeilen);

            // Verankerte Elemente werden während des Skalierens oben links verankert und
            // danach wieder auf ihre alte Verankerung gesetzt.
            form.SuspendLayout();
            try
            {
                // Top-left anchoring keeps the parent's resize during Scale from moving or
                // stretching controls a second time.
                foreach (var v in verankerungen)
                    v.Key.Anchor = AnchorStyles.Top | AnchorStyles.Left;

                // The font snapshot is taken before any font changes, because a child with an
                // inherited font changes along with its parent.
                SkaliereSchriften(form, verhaeltnis, SammleSchriften(form));
                form.Scale(new SizeF(verhaeltnis, verhaeltnis));

                // AutoScrollMinSize is a plain size that Scale leaves alone, so it is multiplied
                // separately.
                SkaliereScrollbereiche(form, verhaeltnis);
                SkaliereTabellen(tabellen, verhaeltnis);
                // Uses the absolute factor, not the ratio, so list heights come from the stored
                // 100 % value and rounding does not pile up over repeated changes.
                SetzeListenhoehen(form, ziel);

                foreach (var v in verankerungen)
                    v.Key.Anchor = v.Value;
            }
            finally
            {
                form.ResumeLayout(true);
            }

            // Restores the scaled right-edge distance: with 20, ratio 1.5 and parent width 600,
            // the right edge must be at 600 − 30 = 570.
            foreach (var feld in rechtsbuendig)
            {
                var erwartet = feld.Key.Parent.ClientSize.Width
                               - (int)Math.Round(feld.Value * verhaeltnis);

                // Left and right anchored controls stretch, so their width changes; right-only
                // controls keep their width and move.
                if ((feld.Key.Anchor & AnchorStyles.Left) == AnchorStyles.Left)
                {
                    var neuBreite = erwartet - feld.Key.Left;
                    if (neuBreite > 0 && neuBreite != feld.Key.Width)
                        feld.Key.Width = neuBreite;
                }
                else if (erwartet - feld.Key.Width != feld.Key.Left)
                {
                    feld.Key.Left = erwartet - feld.Key.Width;
                }
            }

            // Rounding during Scale can shift controls of one row by a pixel or two;
            // RichteZeilenAus centres them again.
            RichteZeilenAus(zeilen);

            // Old window border plus scaled old client: border 16×39, client 300×200, ratio 1.25
            // give 391×289.
            if (altSichtbar.HasValue)
                form.Size = new Size(
                    altRand.Width + (int)Math.Round(altSichtbar.Value.Width * verhaeltnis),
                    altRand.Height + (int)Math.Round(altSichtbar.Value.Height * verhaeltnis));

            // Runs after the final form size is set, because the allowed splitter distance depends
            // on the splitter's current width or height.
            SkaliereTeiler(form, verhaeltnis);

            // Only when shrinking: AutoSize buttons are first reduced to MinimumSize so they can
            // become smaller.
            if (verhaeltnis < 1f)
                MissAutoSizeNeu(form);
            // Lets controls that arrange themselves in their resize handling react to the new
            // sizes.
            LoeseGroessenereignisseAus(form);
        }

        private static void SkaliereScrollbereiche(Control eltern, float verhaeltnis)
        {
            // Only AutoScroll controls with a non-empty minimum size are changed; their children
            // are still visited.
            if (eltern is ScrollableControl scrollbar
                && scrollbar.AutoScroll
                && !scrollbar.AutoScrollMinSize.IsEmpty)
            {
                var minimum = scrollbar.AutoScrollMinSize;
                scrollbar.AutoScrollMinSize = new Size(
                    (int)Math.Round(minimum.Width * verhaeltnis),
                    (int)Math.Round(minimum.Height * verhaeltnis));
            }

            foreach (Control kind in eltern.Controls)
                SkaliereScrollbereiche(kind, verhaeltnis);
        }

        #region Aufklapplisten

        private static readonly ConditionalWeakTable<ComboBox, object> Aufklapplisten = new();

        /// <summary>
        /// Meldet jede Aufklappliste eines Fensters einmalig an, damit ihre Aufklappbreite
        /// beim Öffnen an die Einträge angepasst wird.
        /// </summary>
        /// <param name="eltern">Das Fenster.</param>
        public static void AufklapplistenAnpassen(Control eltern)
        {
            foreach (Control kind in eltern.Controls)
            {
                // The weak table marks lists that already have the handler, so repeated calls
                // never attach it twice.
                if (kind is ComboBox liste && !Aufklapplisten.TryGetValue(liste, out _))
                {
                    Aufklapplisten.Add(liste, new object());
                    liste.DropDown += (_, __) => PasseAufklappbreiteAn(liste);
                }

                AufklapplistenAnpassen(kind);
            }
        }

        private static void PasseAufklappbreiteAn(ComboBox liste)
        {
            try
            {
                // The list's own width is the minimum; each item adds 8 pixels to its measured
                // text width.
                var breite = liste.Width;
                foreach (var eintrag in liste.Items)
                    breite = Math.Max(breite,
                        TextRenderer.MeasureText(liste.GetItemText(eintrag), liste.Font).Width + 8);

                // With more items than MaxDropDownItems the drop-down shows a vertical scroll bar,
                // whose width is added.
                if (liste.Items.Count > liste.MaxDropDownItems)
                    breite += SystemInformation.VerticalScrollBarWidth;

                // Capped to the width of the working area of the screen that shows the list.
                breite = Math.Min(breite, Screen.FromControl(liste).WorkingArea.Width);

                if (breite != liste.DropDownWidth)
                    liste.DropDownWidth = breite;
            }
            catch
            {
                // Die Liste bleibt bei der Breite der Zeile.
            }
        }
        #endregion

        #region Zeilen

        /// <summary>
        /// Einzeilige Eingabefelder, Auswahlfelder und Knöpfe, die zu einer Zeile ausgerichtet werden.
        /// </summary>
        private static bool Zeilenelement(Control c)
            => c.Visible
               && c.Dock == DockStyle.None
               && ((c is TextBoxBase tb && !tb.Multiline)
                   || c is ComboBox || c is DateTimePicker || c is NumericUpDown
                   || c is ButtonBase);

        /// <summary>
        /// Collects groups of at least two row elements per container; the contents of layout
        /// panels are not grouped because those panels position their controls themselves.
        /// </summary>
        private static void SammleZeilen(Control eltern, System.Collections.Generic.List<System.Collections.Generic.List<Control>> zeilen)
        {
            if (!(eltern is FlowLayoutPanel) && !(eltern is TableLayoutPanel))
            {
                var restliche = eltern.Controls.Cast<Control>().Where(Zeilenelement).ToList();

                // The first remaining element always matches itself, so each pass removes at least
                // one element and the loop ends.
                while (restliche.Count > 1)
                {
                    var erstes = restliche[0];
                    var mitte = erstes.Top + erstes.Height / 2;

                    // Gleiche Mitte, ohne das erste Element waagerecht zu überlappen.
                    var zeile = restliche
                        .Where(c => Math.Abs(c.Top + c.Height / 2 - mitte) <= 1
                                    && (c == erstes || c.Right <= erstes.Left || c.Left >= erstes.Right))
                        .ToList();

                    foreach (var c in zeile) restliche.Remove(c);

                    if (zeile.Count > 1)
                        zeilen.Add(zeile);
                }
            }

            foreach (Control kind in eltern.Controls)
                SammleZeilen(kind, zeilen);
        }

        private static void RichteZeilenAus(System.Collections.Generic.List<System.Collections.Generic.List<Control>> zeilen)
        {
            foreach (var zeile in zeilen)
            {
                // The tallest control keeps its position; the others are centred on it. Tallest
                // Top 10 and Height 23 give centre 21, so a control of height 20 gets Top 11.
                var buendig = zeile.OrderByDescending(c => c.Height).First();
                var mitte = buendig.Top + buendig.Height / 2;

                foreach (var c in zeile)
                {
                    var oben = mitte - c.Height / 2;
                    // Gaps larger than 4 pixels are treated as deliberate and left alone.
                    if (!ReferenceEquals(c, buendig)
                        && c.Top != oben
                        && Math.Abs(c.Top - oben) <= 4)
                    {
                        c.Top = oben;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Recurses through the whole tree, because nested user controls and panels can scale by
        /// font as well.
        /// </summary>
        private static void AutomatischAus(Control eltern)
        {
            if (eltern is ContainerControl halter && halter.AutoScaleMode == AutoScaleMode.Font)
                halter.AutoScaleMode = AutoScaleMode.None;

            foreach (Control kind in eltern.Controls)
                AutomatischAus(kind);
        }

        /// <summary>
        /// The four style objects are always returned in this order; SkaliereSchriften relies on
        /// the index matching the snapshot taken by SammleSchriften.
        /// </summary>
        private static DataGridViewCellStyle[] Gitterstile(DataGridView grid)
            => new[]
            {
                grid.DefaultCellStyle,
                grid.ColumnHeadersDefaultCellStyle,
                grid.AlternatingRowsDefaultCellStyle,
                grid.RowsDefaultCellStyle,
            };

        #region Schriften
        private sealed class Schriften
        {
            public readonly System.Collections.Generic.Dictionary<Control, Font> Elemente = new();
            public readonly System.Collections.Generic.Dictionary<DataGridView, Font[]> Gitter = new();
        }

        private static Schriften SammleSchriften(Control form)
        {
            var schriften = new Schriften();
            SammleSchriften(form, schriften);
            return schriften;
        }

        private static void SammleSchriften(Control control, Schriften schriften)
        {
            // Stores the effective font, whether set on the control or inherited.
            schriften.Elemente[control] = control.Font;
            if (control is DataGridView grid)
                schriften.Gitter[grid] = Gitterstile(grid).Select(s => s?.Font).ToArray();

            foreach (Control kind in control.Controls)
                SammleSchriften(kind, schriften);
        }

        /// <summary>
        /// Returns null when nothing has to be set. From 9 pt at ratio 1.2 the target is 10.8 pt; a
        /// child whose inherited font is already 10.8 pt through its parent keeps it.
        /// </summary>
        private static Font Gewachsen(Font vorher, Font jetzt, float verhaeltnis)
        {
            if (vorher == null)
                return null;

            // Dieselbe Schrift in derselben Stufe >> nichts zu tun.
            var ziel = vorher.Size * verhaeltnis;
            // Fonts in a different unit are always rebuilt, because their sizes cannot be
            // compared.
            if (jetzt != null && jetzt.Unit == vorher.Unit && Math.Abs(jetzt.Size - ziel) < .01f)
                return null;

            return new Font(vorher.FontFamily, ziel, vorher.Style, vorher.Unit, vorher.GdiCharSet, vorher.GdiVerticalFont);
        }

        private static void SkaliereSchriften(Control control, float verhaeltnis, Schriften schriften)
        {
            if (schriften.Elemente.TryGetValue(control, out var vorher))
            {
                var neu = Gewachsen(vorher, control.Font, verhaeltnis);
                if (neu != null)
                    control.Font = neu;
            }

            if (control is DataGridView grid && schriften.Gitter.TryGetValue(grid, out var gitter))
            {
                var stile = Gitterstile(grid);
                for (var i = 0; i < stile.Length; i++)
                {
                    var neu = stile[i] != null ? Gewachsen(gitter[i], stile[i].Font, verhaeltnis) : null;
                    if (neu != null)
                        stile[i].Font = neu;
                }

                // Row and header heights are plain pixel values that do not follow the font; the
                // header height is kept at 4 or more.
                grid.RowTemplate.Height = (int)Math.Round(grid.RowTemplate.Height * verhaeltnis);
                grid.ColumnHeadersHeight = Math.Max(4, (int)Math.Round(grid.ColumnHeadersHeight * verhaeltnis));

                foreach (DataGridViewRow zeile in grid.Rows)
                    zeile.Height = (int)Math.Round(zeile.Height * verhaeltnis);

                // Grids in Fill mode widen by themselves; the columns of all others are scaled.
                if (grid.AutoSizeColumnsMode != DataGridViewAutoSizeColumnsMode.Fill)
                    foreach (DataGridViewColumn spalte in grid.Columns)
                        spalte.Width = (int)Math.Round(spalte.Width * verhaeltnis);
            }

            // ListView column widths are pixel values that Scale does not change.
            if (control is ListView liste)
            {
                foreach (ColumnHeader kopf in liste.Columns)
                    kopf.Width = (int)Math.Round(kopf.Width * verhaeltnis);
            }

            // ToolStrip image sizes grow with the text so icons keep their proportion.
            if (control is ToolStrip symbole)
                symbole.ImageScalingSize = new Size(
                    (int)Math.Round(symbole.ImageScalingSize.Width * verhaeltnis),
                    (int)Math.Round(symbole.ImageScalingSize.Height * verhaeltnis));

            foreach (Control kind in control.Controls)
                SkaliereSchriften(kind, verhaeltnis, schriften);
        }
        #endregion

        #region Listenhoehen
        /// <summary>
        /// The height of a list box at 100 %.
        /// </summary>
        private sealed class Hoehe { public int Wert; }

        /// <summary>
        /// Filled once per list box and then never recomputed, so the stored value stays the 100 %
        /// base.
        /// </summary>
        private static readonly ConditionalWeakTable<ListBox, Hoehe> Listenhoehen = new();
        #endregion

        #region Größe und Lage

        // <see cref="Control.OnResize"/> ist <c>protected</c>.
        private static readonly MethodInfo OnResizeMethode =
            typeof(Control).GetMethod("OnResize", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Lässt <c>AutoSize</c>-Knöpfe ihre Größe neu berechnen; rechts oder unten verankerte
        /// Knöpfe behalten dabei ihre rechte bzw. untere Kante.
        /// </summary>
        private static void MissAutoSizeNeu(Control eltern)
        {
            foreach (Control kind in eltern.Controls)
            {
                if (kind is ButtonBase knopf && knopf.AutoSize)
                {
                    // The old bounds are needed to keep the right or bottom edge in place below.
                    var vorher = knopf.Bounds;
                    // Toggling AutoSize off and back on after shrinking to MinimumSize makes the
                    // button compute its preferred size again.
                    knopf.AutoSize = false;
                    knopf.Size = knopf.MinimumSize;
                    knopf.AutoSize = true;

                    var veranker = knopf.Anchor;
                    // Only right-only anchoring counts; a button anchored left and right keeps its
                    // left edge.
                    if ((veranker & (AnchorStyles.Left | AnchorStyles.Right)) == AnchorStyles.Right
                        && knopf.Right != vorher.Right)
                        knopf.Left = vorher.Right - knopf.Width;

                    if ((veranker & (AnchorStyles.Top | AnchorStyles.Bottom)) == AnchorStyles.Bottom
                        && knopf.Bottom != vorher.Bottom)
                        knopf.Top = vorher.Bottom - knopf.Height;
                }

                MissAutoSizeNeu(kind);
            }
        }

        /// <summary>
        /// The form itself is not included; only its descendants get OnResize.
        /// </summary>
        private static void LoeseGroessenereignisseAus(Control eltern)
        {
            foreach (Control kind in eltern.Controls)
            {
                if (OnResizeMethode != null)
                    OnResizeMethode.Invoke(kind, new object[] { EventArgs.Empty });

                LoeseGroessenereignisseAus(kind);
            }
        }

        /// <summary>
        /// Skaliert den Abstand der Teiler mit, sofern der neue Abstand in die Mindestgrößen
        /// beider Seiten passt.
        /// </summary>
        private static void SkaliereTeiler(Control eltern, float verhaeltnis)
        {
            foreach (Control kind in eltern.Controls)
            {
                if (kind is SplitContainer teiler)
                {
                    var breite = teiler.Orientation == Orientation.Vertical ? teiler.Width : teiler.Height;
                    // Example: width 500, Panel2MinSize 25, SplitterWidth 4 allow 25 to 471 with
                    // Panel1MinSize 25; anything outside keeps the old distance.
                    var neu = (int)Math.Round(teiler.SplitterDistance * verhaeltnis);

                    if (neu >= teiler.Panel1MinSize
                        && neu <= breite - teiler.Panel2MinSize - teiler.SplitterWidth)
                    {
                        teiler.SplitterDistance = neu;
                    }
                }

                SkaliereTeiler(kind, verhaeltnis);
            }
        }

        private static void SammleVerankerungen(Control eltern, System.Collections.Generic.List<KeyValuePair<Control, AnchorStyles>> liste)
        {
            foreach (Control kind in eltern.Controls)
            {
                if (kind.Dock == DockStyle.None && kind.Anchor != (AnchorStyles.Top | AnchorStyles.Left))
                    liste.Add(new KeyValuePair<Control, AnchorStyles>(kind, kind.Anchor));

                SammleVerankerungen(kind, liste);
            }
        }
        #endregion

        #region Tabellen
        /// <summary>
        /// Snapshots every table in the tree before scaling, so SkaliereTabellen can tell whether
        /// Scale changed its sizes.
        /// </summary>
        private static void SammleTabellen(Control eltern, System.Collections.Generic.List<KeyValuePair<TableLayoutPanel, float[]>> liste)
        {
            foreach (Control kind in eltern.Controls)
            {
                if (kind is TableLayoutPanel tabelle)
                    liste.Add(new KeyValuePair<TableLayoutPanel, float[]>(tabelle, Masse(tabelle)));

                SammleTabellen(kind, liste);
            }
        }

        /// <summary>
        /// Column widths first, then row heights, as one array for the SequenceEqual comparison.
        /// </summary>
        private static float[] Masse(TableLayoutPanel tabelle)
            => tabelle.ColumnStyles.Cast<ColumnStyle>().Select(s => s.Width)
                .Concat(tabelle.RowStyles.Cast<RowStyle>().Select(s => s.Height))
                .ToArray();

        private static void SkaliereTabellen(System.Collections.Generic.List<KeyValuePair<TableLayoutPanel, float[]>> tabellen, float verhaeltnis)
        {
            foreach (var eintrag in tabellen)
            {
                // Geändert, seit wir nachgesehen haben >> nichts anfassen
                if (!Masse(eintrag.Key).SequenceEqual(eintrag.Value))
                    continue;

                // Only absolute sizes are pixels; Percent and AutoSize styles adjust on their own.
                foreach (ColumnStyle spalte in eintrag.Key.ColumnStyles)
                    if (spalte.SizeType == SizeType.Absolute)
                        spalte.Width *= verhaeltnis;

                foreach (RowStyle zeile in eintrag.Key.RowStyles)
                    if (zeile.SizeType == SizeType.Absolute)
                        zeile.Height *= verhaeltnis;
            }
        }

        /// <summary>
        /// Merkt sich einmalig die Höhe jeder Liste bei 100 %, umgerechnet aus der alten Stufe.
        /// </summary>
        private static void MerkeListenhoehen(Control eltern, float alt)
        {
            foreach (Control kind in eltern.Controls)
            {
                // Docked lists take their height from the dock and are not recorded.
                if (kind is ListBox liste && liste.Dock == DockStyle.None)
                {
                    // Example: height 120 at old factor 1.5 is stored as 80; a later factor of
                    // 1.25 gives 100.
                    Listenhoehen.GetValue(liste, l =>
                        new Hoehe { Wert = (int)Math.Round(l.Height / alt) });

                    // Sonst rundet die Liste ihre Höhe auf ganze Einträge.
                    if (liste.IntegralHeight)
                        liste.IntegralHeight = false;
                }

                MerkeListenhoehen(kind, alt);
            }
        }

        private static void SetzeListenhoehen(Control eltern, float neu)
        {
            foreach (Control kind in eltern.Controls)
            {
                // Lists without a stored base, docked lists for example, are not touched.
                if (kind is ListBox liste && Listenhoehen.TryGetValue(liste, out var gemerkt))
                    liste.Height = (int)Math.Round(gemerkt.Wert * neu);

                SetzeListenhoehen(kind, neu);
            }
        }
        #endregion
    }
}
