using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Das einheitliche Aussehen der Knöpfe: flach, mit Farbe nach <see cref="Knopfart"/> und
    /// Palette (<see cref="Knopffarben"/>), dazu ein Symbol aus <see cref="Symbole"/> vor dem Text.
    /// Ein gestalteter Knopf folgt Schriftgröße und Farbschema.
    /// </summary>
    public static class Knopfstil
    {
        /// <summary>Womit ein Knopf gestaltet wurde.</summary>
        private sealed class Gestaltung
        {
            public string Symbol;
            public Knopfart Art;
            public Knopffarben Farben;
        }

        private static readonly ConditionalWeakTable<Button, Gestaltung> Gestaltet = new ConditionalWeakTable<Button, Gestaltung>();

        /// <summary>Gestaltet einen Knopf.</summary>
        /// <param name="symbol">Name des Symbols oder null für einen Knopf ohne Symbol.</param>
        /// <param name="farben">Die Palette oder null für die Vorgabe.</param>
        public static void Anwenden(Button knopf, string symbol, Knopfart art, Knopffarben farben)
        {
            if (!Gestaltet.TryGetValue(knopf, out var gestaltung))
            {
                gestaltung = new Gestaltung();
                Gestaltet.Add(knopf, gestaltung);
                // Symbolgröße folgt der Schrift, etwa nach einem Wechsel der Lesehilfe.
                knopf.FontChanged += (s, e) => Zeichne(knopf);
            }
            gestaltung.Symbol = symbol;
            gestaltung.Art = art;
            gestaltung.Farben = farben;
            Zeichne(knopf);
        }

        /// <summary>Zeichnet einen gestalteten Knopf im aktuellen Farbschema neu; falsch für andere Steuerelemente.</summary>
        internal static bool Auffrischen(Control control)
        {
            if (!(control is Button knopf) || !Gestaltet.TryGetValue(knopf, out _))
                return false;
            Zeichne(knopf);
            return true;
        }

        private static void Zeichne(Button knopf)
        {
            Gestaltet.TryGetValue(knopf, out var gestaltung);
            var f = Farbschema.Wirksam(gestaltung.Farben);
            Color flaeche, hover, gedrueckt, schrift, linie;
            switch (gestaltung.Art)
            {
                case Knopfart.Haupt:
                    flaeche = linie = f.Akzent;
                    hover = gedrueckt = f.AkzentDunkel;
                    schrift = Color.White;
                    break;
                case Knopfart.Gefahr:
                    flaeche = linie = f.Gefahr;
                    hover = gedrueckt = f.GefahrDunkel;
                    schrift = Color.White;
                    break;
                default:
                    flaeche = f.Flaeche;
                    hover = f.FlaecheHover;
                    gedrueckt = f.FlaecheGedrueckt;
                    schrift = f.Text;
                    linie = f.Linie;
                    break;
            }
            knopf.FlatStyle = FlatStyle.Flat;
            knopf.UseVisualStyleBackColor = false;
            knopf.BackColor = flaeche;
            knopf.ForeColor = schrift;
            knopf.FlatAppearance.BorderSize = 1;
            knopf.FlatAppearance.BorderColor = linie;
            knopf.FlatAppearance.MouseOverBackColor = hover;
            knopf.FlatAppearance.MouseDownBackColor = gedrueckt;
            if (gestaltung.Symbol == null)
            {
                knopf.Image = null;
                return;
            }
            knopf.Image = Symbole.Bild(gestaltung.Symbol, Symbolgroesse(knopf), schrift);
            knopf.ImageAlign = ContentAlignment.MiddleCenter;
            knopf.TextAlign = ContentAlignment.MiddleCenter;
            knopf.TextImageRelation = string.IsNullOrEmpty(knopf.Text)
                ? TextImageRelation.Overlay : TextImageRelation.ImageBeforeText;
        }

        /// <summary>Das Symbol ist so hoch wie eine Zeile der Knopfschrift, mindestens 12 Pixel.</summary>
        private static int Symbolgroesse(Button knopf) => Math.Max(12, knopf.Font.Height);

        /// <summary>Die Breite, die Text und Symbol samt Rand brauchen.</summary>
        public static int NoetigeBreite(Button knopf)
        {
            int text = string.IsNullOrEmpty(knopf.Text) ? 0
                : TextRenderer.MeasureText(knopf.Text, knopf.Font, Size.Empty, TextFormatFlags.SingleLine).Width;
            int symbol = knopf.Image == null ? 0
                : knopf.Image.Width + (text > 0 ? knopf.Font.Height / 3 : 0);
            // Links und rechts je eine halbe Zeilenhöhe Luft, dazu Innenabstand und Rahmen.
            return text + symbol + knopf.Font.Height + knopf.Padding.Horizontal
                + 2 * knopf.FlatAppearance.BorderSize;
        }

        /// <summary>
        /// Legt Knöpfe von links nach rechts in eine Reihe: der erste bleibt stehen, jeder weitere
        /// folgt im Abstand; zu schmale Knöpfe werden auf ihre nötige Breite gebracht.
        /// </summary>
        public static void Reihe(int abstand, params Button[] knoepfe)
        {
            for (int i = 0; i < knoepfe.Length; i++)
            {
                knoepfe[i].Width = Math.Max(knoepfe[i].Width, NoetigeBreite(knoepfe[i]));
                if (i > 0)
                    knoepfe[i].Left = knoepfe[i - 1].Right + abstand;
            }
        }

        /// <summary>Ein Menüpunkt mit Symbol in Schrifthöhe und Kurzinfo.</summary>
        /// <param name="symbol">Name des Symbols oder null.</param>
        /// <param name="klick">Was ein Klick tut, oder null für einen Punkt ohne eigene Aktion (z. B. mit Untermenü).</param>
        public static ToolStripMenuItem Menuepunkt(string text, string symbol, string hinweis, EventHandler klick, Color symbolfarbe)
        {
            var punkt = new ToolStripMenuItem(text) { ToolTipText = hinweis };
            if (symbol != null)
            {
                int groesse = Math.Max(12, (int)Math.Round(SystemFonts.MenuFont.Height * Lesehilfe.Faktor));
                punkt.Image = Symbole.Bild(symbol, groesse, symbolfarbe);
                punkt.ImageScaling = ToolStripItemImageScaling.None;
            }
            if (klick != null)
                punkt.Click += klick;
            return punkt;
        }
    }
}
