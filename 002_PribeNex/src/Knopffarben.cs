using System.Drawing;

namespace PribeNex
{
    /// <summary>
    /// Die Farben, mit denen <see cref="Knopfstil"/> einen Knopf zeichnet. Die Vorgaben sind die
    /// helle Palette mit blauem Akzent und rotem Gefahrton; wer nur einzelne Farben setzt, behält
    /// für den Rest die Vorgabe. Statt einer Palette steht null für die Vorgabe.
    /// </summary>
    public sealed class Knopffarben
    {
        /// <summary>Fläche eines Nebenknopfs, dazu bei Mauszeiger darüber und beim Drücken.</summary>
        public Color Flaeche = Color.White;
        public Color FlaecheHover = Color.FromArgb(243, 245, 248);
        public Color FlaecheGedrueckt = Color.FromArgb(229, 233, 238);
        /// <summary>Schrift und Symbol eines Nebenknopfs.</summary>
        public Color Text = Color.FromArgb(27, 31, 35);
        /// <summary>Rahmen eines Nebenknopfs.</summary>
        public Color Linie = Color.FromArgb(208, 215, 222);
        /// <summary>Fläche eines Hauptknopfs; die dunklere Stufe gilt bei Mauszeiger darüber und beim Drücken.</summary>
        public Color Akzent = Color.FromArgb(0, 103, 192);
        public Color AkzentDunkel = Color.FromArgb(0, 84, 158);
        /// <summary>Fläche eines Gefahrknopfs (Löschen usw.), ebenso mit dunklerer Stufe.</summary>
        public Color Gefahr = Color.FromArgb(196, 43, 28);
        public Color GefahrDunkel = Color.FromArgb(164, 32, 20);
    }
}
