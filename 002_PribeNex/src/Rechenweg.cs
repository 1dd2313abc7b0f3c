using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PribeNex
{
    // Ein Rechenweg: keine Zahlen aus dem Nichts, sondern
    // die angewendete Regel, die Zwischenschritte mit der ganzen Kette der
    // Einzelrechnungen und das Ergebnis. Die Daten werden mit
    // Schritt() und Summe() abgelegt; so erscheint in allen
    // Fenstern dasselbe Format.
    public sealed class Rechenweg
    {
        // Feste Abschnittsueberschriften, damit jedes Fenster seine
        // Rechenwege gleich darstellt.
        public static class Abschnitte
        {
            /// <summary>
            /// These are writable static fields, not constants; changing one changes the headings
            /// in every Rechenweg shown afterwards.
            /// </summary>
            public static string Regel        = "Regel";
            public static string Kriterien    = "So entscheidet das Programm";
            public static string Rechenweg    = "Rechenweg mit deinen Werten";
            public static string Ergebnis     = "Ergebnis";
            public static string Hinweise     = "Gut zu wissen";
        }

        /// <summary>
        /// All texts start empty and all lists allocated, so AlsText never meets null from a fresh
        /// instance.
        /// </summary>
        public Rechenweg()
        {
            Titel    = string.Empty;
            Bezug    = string.Empty;
            Kurz     = string.Empty;
            Regel    = string.Empty;
            Quelle   = string.Empty;
            Ergebnis = string.Empty;
            Kriterien = new List<string>();
            Schritte  = new List<Rechenschritt>();
            Hinweise  = new List<string>();
        }

        // Kopf: welcher Rechenweg, und worauf er sich bezieht.
        public string Titel  { get; set; }
        public string Bezug  { get; set; }

        // Ein Satz zur Sache.
        public string Kurz   { get; set; }

        // Die angewendete Regel.
        public string Regel  { get; set; }

        // Wo sie im Regelwerk steht.
        public string Quelle { get; set; }

        // Worauf es ankam: die Entscheidungskriterien als Stichpunkte;
        // ungefuellt wird der Abschnitt ausgelassen.
        public List<string> Kriterien { get; private set; }

        // Der Rechenweg mit Einsetzung: in der Reihenfolge des Programms, alle
        // Zwischenwerte, mit Summen. Rechnung ist die Zeile der Einsetzung.
        public List<Rechenschritt> Schritte { get; private set; }

        // Das Endergebnis so, wie es in der Tabelle steht.
        public string Ergebnis { get; set; }

        // Hinweise und Querverweise; ungefuellt wird der Abschnitt ausgelassen.
        public List<string> Hinweise { get; private set; }

        // Einen Rechenschritt anhaengen.
        public Rechenweg Schritt(string text, string rechnung, string wert)
        {
            Schritte.Add(new Rechenschritt
            {
                Text     = text,
                Rechnung = rechnung,
                Wert     = wert
            });
            // Returns this so steps can be chained: weg.Schritt(...).Schritt(...).Summe(...).
            return this;
        }

        // Einen hervorgehobenen Zwischen- oder Endwert anhaengen.
        public Rechenweg Summe(string text, string rechnung, string wert)
        {
            Schritte.Add(new Rechenschritt
            {
                Text     = text,
                Rechnung = rechnung,
                Wert     = wert,
                IstSumme = true
            });
            return this;
        }

        // Der gesamte Rechenweg als Klartext, zum Beispiel fuer die Zwischenablage.
        // Kopf, feste Bezeichnungen, Quelle in Klammern, Schritte mit der
        // Einsetzung, Ergebnis, Hinweise; leere Abschnitte fallen aus.
        public string AlsText()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(Titel);
            if (!string.IsNullOrWhiteSpace(Bezug))
                text.AppendLine(Bezug);

            Absatz(text, null, Kurz);
            // The source is appended in parentheses only when it holds text, e.g. "Regel
            // (Abschnitt 4)".
            Absatz(text, Abschnitte.Regel + (string.IsNullOrWhiteSpace(Quelle) ? string.Empty : " (" + Quelle + ")"), Regel);
            Liste(text, Abschnitte.Kriterien, Kriterien);
            if (Schritte.Count > 0)
            {
                text.AppendLine();
                text.AppendLine(Abschnitte.Rechenweg);
                foreach (Rechenschritt schritt in Schritte)
                    text.AppendLine((schritt.IstSumme ? "= " : "  ") + schritt.AlsZeile());
            }
            Absatz(text, Abschnitte.Ergebnis, Ergebnis);
            Liste(text, Abschnitte.Hinweise, Hinweise);
            // TrimEnd removes the final line break that the last AppendLine left.
            return text.ToString().TrimEnd();
        }

        private static void Absatz(StringBuilder text, string kopf, string inhalt)
        {
            // Whitespace-only content drops the whole paragraph, heading and blank line included.
            if (string.IsNullOrWhiteSpace(inhalt))
                return;
            text.AppendLine();
            if (kopf != null)
                text.AppendLine(kopf);
            text.AppendLine(inhalt.Trim());
        }

        private static void Liste(StringBuilder text, string kopf, IEnumerable<string> punkte)
        {
            // Blank entries are filtered first, so a list holding only empty strings prints no
            // heading.
            List<string> ausgefuellt = punkte.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            if (ausgefuellt.Count == 0)
                return;
            text.AppendLine();
            text.AppendLine(kopf);
            foreach (string punkt in ausgefuellt)
                text.AppendLine("• " + punkt.Trim());
        }

        // Anzeige als Titel, zum Beispiel in Listenfeldern.
        public override string ToString()
        {
            return Titel;
        }
    }

    // Eine Rechenzeile: links der Vorgang, dazwischen die Einsetzung, rechts der
    // Zwischenwert. IstSumme markiert die hervorgehobenen Zwischen- und
    // Endsummen.
    public sealed class Rechenschritt
    {
        public string Text     { get; set; }   // was berechnet wird
        public string Rechnung { get; set; }   // die Einsetzung, zum Beispiel "12 x 3,5 m"
        public string Wert     { get; set; }   // das Zwischenergebnis
        public bool   IstSumme { get; set; }

        // Zusammengesetzte Zeile der Form "Text: Rechnung = Wert", zum Beispiel
        // "Nutzlast je Schraubleitplanke: 2 x 0,1 kN/m² x 4,75 m = 9,5 kN/m".
        // Fehlt Rechnung, entfallen die Einsetzung und ihr Gleichheitszeichen;
        // fehlt weiter der Wert, bleibt nur der Text.
        public string AlsZeile()
        {
            string rechnung = (Rechnung ?? string.Empty).Trim();
            string wert = (Wert ?? string.Empty).Trim();
            string zeile = (Text ?? string.Empty).Trim();
            // Examples: Text "A", Rechnung "2 x 3", Wert "6" gives "A: 2 x 3 = 6"; without
            // Rechnung "A: 6"; with neither just "A".
            if (rechnung.Length > 0)
                zeile = zeile + ": " + rechnung + (wert.Length > 0 ? " = " + wert : string.Empty);
            else if (wert.Length > 0)
                zeile = zeile + ": " + wert;
            return zeile;
        }
    }
}
