/*
 * Splits CSV text into fields with a character-by-character state machine that tracks whether it
 * is inside quotes. ZerlegeZeile treats its input as one line; ZerlegeText additionally ends rows
 * at line breaks outside quotes, so quoted fields can contain separators and line breaks. Both
 * share Fertig for optional trimming and remove quotes in the same way.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PribeNex
{

    /// <summary>
    /// CSV-Parser, der Zeile für Zeile zerlegt.
    /// </summary>
    public static class Csv
    {
        /// <summary>
        /// Das Standard-Trennzeichen für Excel-CSVs im deutschen Sprachraum.
        /// </summary>
        public const char StandardTrennzeichen = ';';

        /// <summary>
        /// Zerlegt genau eine Zeile in ihre Felder.
        /// </summary>
        /// <param name="zeile">Die Zeile</param>
        /// <param name="trennzeichen">Trennzeichen</param>
        /// <param name="felderKuerzen">Leerzeichen am Anfang und Ende jedes Felds wegtrimmen (Standard: <c>false</c>).</param>
        /// <returns>Die Felder der Zeile</returns>
        public static List<string> ZerlegeZeile(string zeile, char trennzeichen = StandardTrennzeichen, bool felderKuerzen = false)
        {
            // Null gives an empty list; any other input, even an empty string, gives at least one
            // field, and a trailing separator adds an empty last field.
            var felder = new List<string>();
            if (zeile == null)
            {
                return felder;
            }
            var aktuell = new StringBuilder();
            bool inAnfuehrung = false;

            for (int i = 0; i < zeile.Length; i++)
            {
                char c = zeile[i];

                if (c == '"')
                {
                    // Inside quotes a doubled quote becomes one literal quote; any other quote
                    // only toggles the quoted state and is not kept, even in mid-field. Example:
                    // a;"b;""c""" gives a and b;"c".
                    if (inAnfuehrung && i + 1 < zeile.Length && zeile[i + 1] == '"')
                    {
                        aktuell.Append('"');
                        i++;
                    }
                    else
                    {
                        inAnfuehrung = !inAnfuehrung;
                    }
                }
                else if (c == trennzeichen && !inAnfuehrung)
                {
                    felder.Add(Fertig(aktuell, felderKuerzen));
                    aktuell.Clear();
                }
                else
                {
                    aktuell.Append(c);
                }
            }
            // The last field has no separator after it, so it is always added here.
            felder.Add(Fertig(aktuell, felderKuerzen));
            return felder;
        }

        /// <summary>
        /// Zerlegt einen kompletten CSV-Text (mehrere Zeilen) in seine Felder.
        /// </summary>
        /// <param name="text">Der CSV-Text</param>
        /// <param name="trennzeichen">Trennzeichen</param>
        /// <param name="felderKuerzen">Leerzeichen am Anfang und Ende jedes Felds wegtrimmen (Standard: <c>false</c>).</param>
        public static List<List<string>> ZerlegeText(string text, char trennzeichen = StandardTrennzeichen, bool felderKuerzen = false)
        {
            var zeilen = new List<List<string>>();
            // Null or empty text yields no rows at all.
            if (string.IsNullOrEmpty(text))
            {
                return zeilen;
            }
            var felder = new List<string>();
            var aktuell = new StringBuilder();
            bool inAnfuehrung = false;
            // feldBegonnen tells a line holding only quotes or separators apart from a blank line,
            // which is skipped.
            bool feldBegonnen = false;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '"')
                {
                    if (inAnfuehrung && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        aktuell.Append('"');
                        i++;
                    }
                    else
                    {
                        inAnfuehrung = !inAnfuehrung;
                    }
                    feldBegonnen = true;
                }
                else if (c == trennzeichen && !inAnfuehrung)
                {
                    felder.Add(Fertig(aktuell, felderKuerzen));
                    aktuell.Clear();
                    feldBegonnen = true;
                }
                else if ((c == '\r' || c == '\n') && !inAnfuehrung)
                {
                    // CRLF counts as one break; a lone CR or LF also ends a row.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    // Blank lines produce no row, while a line of just "" still gives one row with
                    // one empty field. Example: a;b, an empty line, then c gives the rows [a,b]
                    // and [c].
                    if (feldBegonnen || aktuell.Length > 0 || felder.Count > 0)
                    {
                        felder.Add(Fertig(aktuell, felderKuerzen));
                        zeilen.Add(felder);
                    }
                    felder = new List<string>();
                    aktuell.Clear();
                    feldBegonnen = false;
                }
                else
                {
                    aktuell.Append(c);
                    feldBegonnen = true;
                }
            }
            // Flushes the last row when the text does not end with a break; after a trailing break
            // nothing is pending, so no empty row is added.
            if (feldBegonnen || aktuell.Length > 0 || felder.Count > 0)
            {
                felder.Add(Fertig(aktuell, felderKuerzen));
                zeilen.Add(felder);
            }
            return zeilen;
        }

        private static string Fertig(StringBuilder feld, bool kuerzen)
        {
            string inhalt = feld.ToString();
            // Trimming runs after quotes are removed, so spaces that were inside quotes are
            // trimmed as well.
            return kuerzen ? inhalt.Trim() : inhalt;
        }
    }
}
