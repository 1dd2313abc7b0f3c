using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Die Schriftgröße des ganzen Programms in Prozent („Lesehilfe“). Es gibt feste Stufen von 80
    /// bis 150 Prozent; Fenster, Meldungen und Menüs rechnen ihre Maße mit <see cref="Faktor"/>.
    /// </summary>
    public static class Lesehilfe
    {
        /// <summary>Die wählbaren Stufen in Prozent, aufsteigend.</summary>
        public static readonly ReadOnlyCollection<int> Stufen = Array.AsReadOnly(new[] { 80, 90, 100, 115, 130, 150 });

        /// <summary>Die eingestellte Stufe in Prozent.</summary>
        public static int Prozent { get; private set; } = 100;

        /// <summary>Der Faktor zur Stufe, 1 bei 100 Prozent.</summary>
        public static float Faktor => Prozent / 100f;

        /// <summary>Wird ausgelöst, wenn sich die Stufe ändert.</summary>
        public static event EventHandler Geaendert;

        /// <summary>
        /// Stellt die Stufe ein. Der Wert kommt oft ungeprüft aus den Einstellungen, darum gilt die
        /// nächstgelegene Stufe (bei gleichem Abstand die kleinere).
        /// </summary>
        public static void Setze(int prozent)
        {
            int stufe = Stufen.OrderBy(s => Math.Abs(s - prozent)).First();
            if (stufe == Prozent)
                return;
            Prozent = stufe;
            Geaendert?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Eine Stufe größer; auf der größten bleibt es.</summary>
        public static void Groesser()
        {
            int i = Stufen.IndexOf(Prozent);
            if (i < Stufen.Count - 1)
                Setze(Stufen[i + 1]);
        }

        /// <summary>Eine Stufe kleiner; auf der kleinsten bleibt es.</summary>
        public static void Kleiner()
        {
            int i = Stufen.IndexOf(Prozent);
            if (i > 0)
                Setze(Stufen[i - 1]);
        }

        /// <summary>
        /// Strg+Plus größer, Strg+Minus kleiner, Strg+0 zurück auf 100 Prozent (Haupt- und
        /// Zahlenblock). Wahr nur für diese Tasten, alle anderen gehen unberührt weiter.
        /// </summary>
        public static bool VerarbeiteTaste(Keys taste)
        {
            if ((taste & Keys.Modifiers) != Keys.Control)
                return false;
            switch (taste & Keys.KeyCode)
            {
                case Keys.Oemplus:
                case Keys.Add:
                    Groesser();
                    return true;
                case Keys.OemMinus:
                case Keys.Subtract:
                    Kleiner();
                    return true;
                case Keys.D0:
                case Keys.NumPad0:
                    Setze(100);
                    return true;
            }
            return false;
        }

        /// <summary>Ein Maß bei 100 Prozent auf die eingestellte Stufe gerechnet.</summary>
        public static int Skaliere(int wert) => (int)Math.Round(wert * Faktor);

        /// <summary>Eine Schriftgröße bei 100 Prozent auf die eingestellte Stufe gerechnet.</summary>
        public static float Skaliere(float wert) => wert * Faktor;
    }
}
