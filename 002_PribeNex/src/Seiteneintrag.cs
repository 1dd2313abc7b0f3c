/*
 * Two plain data holders: an entry with symbol, text, hint, a group flag and an optional click
 * action, and a set of colour fields preset to a light palette.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PribeNex
{
    public sealed class Seiteneintrag
    {
        public string Symbol { get; set; }
        public string Text { get; set; }
        public string Hinweis { get; set; }
        public bool IstGruppe { get; set; }
        public Action Klick { get; set; }
    }

    /// <summary>
    /// Public fields rather than properties, so a caller can create one instance and change single
    /// colours before passing it on.
    /// </summary>
    public sealed class Seitenleistenfarben
    {
        public Color Flaeche = Color.White;
        public Color Hover = Color.FromArgb(243, 245, 248);
        public Color Auswahl = Color.FromArgb(225, 236, 252);
        public Color Akzent = Color.FromArgb(31, 111, 235);
        public Color AkzentDunkel = Color.FromArgb(23, 88, 196);
        public Color Text = Color.FromArgb(35, 45, 58);
        public Color TextSchwach = Color.FromArgb(100, 110, 122);
        public Color Linie = Color.FromArgb(218, 223, 230);
    }
}
