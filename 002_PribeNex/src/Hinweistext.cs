using System;
using System.Text;
using System.Windows.Forms;

namespace PribeNex
{
    // Hinweistexte fuer Kurzinfos an Leerstellen umbrechen, damit lange
    // Hinweise nicht seitlich aus dem Bild laufen:
    //   - jeder Absatz fuer sich
    //   - an Leerstellen, nie mitten im Wort
    //   - ein Wort, das laenger als eine Zeile ist, bleibt ganz und laeuft
    //     ueber den Rand hinaus, statt zerteilt zu werden.
    public static class Hinweistext
    {
        // Hoechstzahl Zeichen je Zeile.
        public const int Zeilenlaenge = 60;

        // Den Text umbrechen. Absatzgrenzen (\r?\n) werden uebernommen, jede Zeile
        // richtet sich an Leerstellen aus; zu lange Woerter bleiben ganz.
        public static string Umbrechen(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            StringBuilder ergebnis = new StringBuilder();
            // Plain "\r" is not treated as a break; only "\n" and "\r\n" split paragraphs, and
            // each comes back as Environment.NewLine.
            string[] absaetze = text.Replace("\r\n", "\n").Split('\n');

            for (int a = 0; a < absaetze.Length; a++)
            {
                if (a > 0)
                    ergebnis.Append(Environment.NewLine);

                int spalte = 0;
                foreach (string wort in absaetze[a].Split(' '))
                {
                    // Consecutive spaces produce empty pieces; they are dropped, so multiple
                    // spaces shrink to one.
                    if (wort.Length == 0)
                        continue;

                    // The +1 counts the space that would come before the word. At column 55, a
                    // 5-letter word needs 61 > 60 and goes to a new line.
                    if (spalte > 0 && spalte + 1 + wort.Length > Zeilenlaenge)
                    {
                        ergebnis.Append(Environment.NewLine);
                        // A word longer than 60 still lands whole on its new line, since the check
                        // needs spalte > 0.
                        spalte = 0;
                    }
                    else if (spalte > 0)
                    {
                        ergebnis.Append(' ');
                        spalte++;
                    }

                    ergebnis.Append(wort);
                    spalte += wort.Length;
                }
            }

            return ergebnis.ToString();
        }

        // Die Kurzinfos der Eintraege umbrechen, einschliesslich der
        // verschachtelten (zum Beispiel Hilfe → Rechenweg anzeigen).
        public static void Umbrechen(ToolStripItemCollection punkte)
        {
            foreach (ToolStripItem punkt in punkte)
            {
                punkt.ToolTipText = Umbrechen(punkt.ToolTipText);
                ToolStripDropDownItem aufklappbar = punkt as ToolStripDropDownItem;
                if (aufklappbar != null && aufklappbar.HasDropDownItems)
                    Umbrechen(aufklappbar.DropDownItems);
            }
        }
    }
}
