/*
 * Builds a gear menu in two forms: a standalone button that opens a context menu, or a
 * right-aligned toolbar drop-down item. Both forms rebuild their entries through Fuelle each time
 * they open, so labels, check marks, font size and colours follow the current Lesehilfe scale and
 * Farbschema state. Zahnradoptionen supplies the callbacks and all texts. A null callback drops
 * its entry. The groups appear in a fixed order: settings, extra items, font size, light/dark,
 * help. Separators go only between groups that are present.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PribeNex
{
    public sealed class Zahnradoptionen
    {
        /// <summary>
        /// Null hides the settings entry; the same applies to Hilfe and Weitere.
        /// </summary>
        public EventHandler Einstellungen;

        public EventHandler Hilfe;

        /// <summary>
        /// Called on every fill, so it can return fresh items each time. A null result adds
        /// nothing. Its items go after the settings entry and before the font size group.
        /// </summary>
        public Func<ToolStripItem[]> Weitere;

        /// <summary>
        /// Runs last, after theme and tooltip styling, and only when Fuelle gets a drop-down. It
        /// can therefore override that styling.
        /// </summary>
        public Action<ToolStripDropDown> Gestalten;

        public bool Schriftgroesse = true;

        public Color Symbolfarbe = Color.FromArgb(27, 31, 35);

        public string Name = "Einstellungen und Hilfe";
        public string TextEinstellungen = "Einstellungen …";
        public string HinweisEinstellungen = "Öffnet die Einstellungen des Programms.";
        /// <summary>
        /// {0} receives Lesehilfe.Prozent, e.g. "Schriftgröße 115 %".
        /// </summary>
        public string TextSchriftgroesse = "Schriftgröße {0} %";
        public string HinweisSchriftgroesse = "Stellt die Schrift im ganzen Programm auf 80, 90, 100, 115, 130 oder 150 Prozent. Schneller geht es in jedem " +
            "Fenster mit Strg+Mausrad oder Strg+Plus und Strg+Minus, Strg+0 stellt zurück auf 100 Prozent.";
        public string HinweisStufeNormal = "Normale Größe, Strg+0.";
        public string HinweisStufe = "Schrift und Fenster {0} Prozent groß.";
        public string TextHell = "Hell";
        public string HinweisHell = "Helles Design: dunkle Schrift auf hellem Grund. Gilt für das ganze Programm und bleibt gemerkt.";
        public string TextDunkel = "Dunkel";
        public string HinweisDunkel = "Dunkles Design: helle Schrift auf dunklem Grund, angenehm am Abend. Gilt für das ganze Programm und bleibt gemerkt.";
        public string TextHilfe = "Hilfe";
        public string HinweisHilfe = "Öffnet die Hilfe zu diesem Programm (F1).";
    }

    public static class Zahnradmenue
    {
        public static Button Knopf(Zahnradoptionen optionen, Knopffarben farben = null)
        {
            var knopf = new Button { Text = string.Empty, AccessibleName = optionen.Name, AccessibleRole = AccessibleRole.ButtonMenu, TabStop = true };
            Knopfstil.Anwenden(knopf, "settings", Knopfart.Neben, farben);
            var menue = new ContextMenuStrip { ShowItemToolTips = true };
            // Filling on Opening as well as on click keeps the entries current, whichever way the
            // menu is opened.
            menue.Opening += (s, e) => Fuelle(menue.Items, optionen, menue);
            knopf.Click += (s, e) =>
            {
                Fuelle(menue.Items, optionen, menue);
                // The anchor is the button's bottom-right corner, and BelowLeft grows the menu
                // leftward, so its right edge lines up with the button's.
                menue.Show(knopf, new Point(knopf.Width, knopf.Height), ToolStripDropDownDirection.BelowLeft);
            };
            // The context menu is not a child of the button, so it would outlive it without this.
            knopf.Disposed += (s, e) => menue.Dispose();
            return knopf;
        }

        public static ToolStripDropDownButton Leistenpunkt(Zahnradoptionen optionen)
        {
            var punkt = new ToolStripDropDownButton
            {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Alignment = ToolStripItemAlignment.Right,
                ToolTipText = optionen.Name,
                AccessibleName = optionen.Name,
                ImageScaling = ToolStripItemImageScaling.None
            };
            // Sets the icon once before the handlers exist, so the item never appears without an
            // image.
            Anpassen();
            // These handlers hold on to the item, so it follows scale and theme changes until it
            // is disposed; then they are removed.
            EventHandler anpassen = (s, e) => Anpassen();
            Lesehilfe.Geaendert += anpassen;
            Farbschema.Geaendert += anpassen;
            punkt.Disposed += (s, e) => { Lesehilfe.Geaendert -= anpassen; Farbschema.Geaendert -= anpassen; };
            var menue = new ToolStripDropDownMenu { ShowItemToolTips = true };
            punkt.DropDown = menue;
            punkt.DropDownDirection = ToolStripDropDownDirection.BelowLeft;
            punkt.DropDownOpening += (s, e) => Fuelle(menue.Items, optionen, menue);
            // The first fill makes entries exist before the first opening; DropDownOpening
            // refreshes them afterwards.
            Fuelle(menue.Items, optionen, menue);
            return punkt;
            // Icon edge is 1.25 × menu font height × scale factor, at least 14 px. For example,
            // height 15 at factor 1.0 gives 18.75, which rounds to 19. Height 12 at factor 0.8
            // gives 12, which is raised to 14.
            void Anpassen() => punkt.Image = Symbole.Bild("settings", Math.Max(14, (int)Math.Round(SystemFonts.MenuFont.Height * 1.25 * Lesehilfe.Faktor)), Farbschema.Farbe(optionen.Symbolfarbe));
        }

        /// <summary>
        /// Rebuilds the collection from scratch. When menue is null, font, theme, tooltip styling
        /// and Gestalten are skipped, and only the hint texts are wrapped.
        /// </summary>
        public static void Fuelle(ToolStripItemCollection punkte, Zahnradoptionen optionen, ToolStripDropDown menue)
        {
            // Without clearing, every opening would append a second copy of all entries.
            punkte.Clear();
            if (menue != null) menue.Font = new Font(SystemFonts.MenuFont.FontFamily, SystemFonts.MenuFont.Size * Lesehilfe.Faktor);
            if (optionen.Einstellungen != null) punkte.Add(Punkt(optionen, optionen.TextEinstellungen, "settings", optionen.HinweisEinstellungen, optionen.Einstellungen));
            if (optionen.Weitere != null) { var weitere = optionen.Weitere(); if (weitere != null) foreach (var punkt in weitere) punkte.Add(punkt); }
            if (optionen.Schriftgroesse)
            {
                // Checking the count avoids a leading separator. Since separators are added only
                // before a group, none can trail either.
                if (punkte.Count > 0) punkte.Add(new ToolStripSeparator());
                var schrift = Punkt(optionen, string.Format(optionen.TextSchriftgroesse, Lesehilfe.Prozent), "text_font_size", optionen.HinweisSchriftgroesse, null);
                // Each level becomes a sub-item. Only the current level is checked, 100 gets the
                // normal-size hint, and clicking calls Lesehilfe.Setze with that level.
                foreach (var stufe in Lesehilfe.Stufen) { var gewaehlt = stufe; var punkt = new ToolStripMenuItem(stufe + " %") { Checked = stufe == Lesehilfe.Prozent, ToolTipText = stufe == 100 ? optionen.HinweisStufeNormal : string.Format(optionen.HinweisStufe, stufe) }; punkt.Click += (s, e) => Lesehilfe.Setze(gewaehlt); schrift.DropDownItems.Add(punkt); }
                punkte.Add(schrift);
            }
            if (Farbschema.Aktiv)
            {
                if (punkte.Count > 0) punkte.Add(new ToolStripSeparator());
                // Exactly one of the two entries is checked, depending on Farbschema.Dunkel.
                var hell = Punkt(optionen, optionen.TextHell, "weather_sunny", optionen.HinweisHell, (s, e) => Farbschema.Setze(false)); hell.Checked = !Farbschema.Dunkel;
                var dunkel = Punkt(optionen, optionen.TextDunkel, "weather_moon", optionen.HinweisDunkel, (s, e) => Farbschema.Setze(true)); dunkel.Checked = Farbschema.Dunkel;
                punkte.Add(hell);
                punkte.Add(dunkel);
            }
            if (optionen.Hilfe != null)
            {
                if (punkte.Count > 0) punkte.Add(new ToolStripSeparator());
                var hilfe = Punkt(optionen, optionen.TextHilfe, "question_circle", optionen.HinweisHilfe, optionen.Hilfe);
                // This only displays "F1" next to the text; it does not register the key.
                hilfe.ShortcutKeyDisplayString = "F1";
                punkte.Add(hilfe);
            }
            // Styling runs after all items are added, so the new items get the colours too.
            if (menue != null) { Farbschema.Anwenden(menue); Tooltipstil.FuerMenue(menue); }
            else Hinweistext.Umbrechen(punkte);
            if (menue != null && optionen.Gestalten != null) optionen.Gestalten(menue);
        }

        /// <summary>
        /// The symbol colour goes through Farbschema.Farbe on every fill, so rebuilt entries use
        /// the scheme active at that moment.
        /// </summary>
        static ToolStripMenuItem Punkt(Zahnradoptionen optionen, string text, string symbol, string hinweis, EventHandler klick) => Knopfstil.Menuepunkt(
            text, symbol, hinweis, klick, Farbschema.Farbe(optionen.Symbolfarbe));
    }
}
