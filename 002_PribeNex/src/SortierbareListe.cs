using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace PribeNex
{
    /// <summary>
    /// Liste, die sich per Klick auf den Spaltenkopf sortieren lässt.
    ///
    /// Die Sortierung sitzt in der Liste: Wer die Liste an einen DataGridView
    /// bindet, bekommt die Sortierung mit, denn ein Datenraster sortiert nur
    /// Sammlungen, die sortieren können.
    ///
    /// Sie arbeitet im Speicher. Wird die Sortierung entfernt, kehren die Zeilen
    /// in die Reihenfolge zurück, in der sie hinzugefügt wurden. Die Werte
    /// vergleicht <see cref="Wertvergleich"/>.
    /// </summary>
    public class SortierbareListe<T> : BindingList<T>
    {
        /// <summary>
        /// Zeilen in der Reihenfolge, in der sie hinzugefügt wurden; RemoveSortCore stellt daraus
        /// die Reihenfolge ohne Sortierung wieder her. Es ist eine eigene Liste und kein Verweis
        /// auf Items, denn Ersetze leert Items bei jedem Sortieren.
        /// </summary>
        private readonly List<T> ursprung;
        private bool sortiert;
        private ListSortDirection richtung;
        private PropertyDescriptor eigenschaft;

        /// <summary>
        /// Bei null entsteht eine leere Liste statt einer Ausnahme. Die übergebene Folge wird
        /// kopiert, also verändern spätere Änderungen an ihr die Liste nicht.
        /// </summary>
        public SortierbareListe(IEnumerable<T> inhalt)
            : base(new List<T>(inhalt ?? Enumerable.Empty<T>()))
        {
            // Die Reihenfolge, in der die Zeilen hinzugefügt wurden.
            ursprung = new List<T>(Items);
        }

        protected override bool SupportsSortingCore
        {
            get { return true; }
        }

        protected override bool IsSortedCore
        {
            get { return sortiert; }
        }

        protected override ListSortDirection SortDirectionCore
        {
            get { return richtung; }
        }

        protected override PropertyDescriptor SortPropertyCore
        {
            get { return eigenschaft; }
        }

        /// <summary>
        /// Ohne Eigenschaft bleibt alles, wie es ist, auch der Sortierzustand. Sortiert wird immer
        /// die aktuelle Reihenfolge und nicht ursprung, also bleiben bei gleichen Werten die Zeilen
        /// in der Reihenfolge der vorigen Sortierung stehen, weil OrderBy stabil ist.
        /// </summary>
        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            if (prop == null)
            {
                return;
            }

            List<T> geordnet = direction == ListSortDirection.Ascending
                ?
                    Items.OrderBy(x => prop.GetValue(x), Wertvergleich.Instanz).ToList()
                :
                    Items.OrderByDescending(x => prop.GetValue(x), Wertvergleich.Instanz).ToList();

            // Die Zeilen werden erst ganz sortiert und dann auf einmal übernommen. Während Ersetze
            // läuft, gehen keine Einzelmeldungen hinaus, das Raster hört nur den Reset am Ende.
            Ersetze(geordnet);
            eigenschaft = prop;
            richtung = direction;
            sortiert = true;
            // Ein einziger Reset anstelle vieler ItemAdded-Meldungen: Das Raster liest danach alle
            // Zeilen neu ein.
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            // Neue Zeilen kommen in ursprung immer ans Ende, auch wenn sie in der Mitte eingefügt
            // wurden. Nach dem Entfernen der Sortierung stehen sie deshalb hinten. Ersetze geht an
            // Items vorbei und löst diese Methode nicht aus, deshalb werden dort keine Zeilen
            // doppelt aufgenommen.
            ursprung.Add(item);
        }

        protected override void SetItem(int index, T item)
        {
            // Die ersetzte Zeile wird auch in ursprung ersetzt, an ihrer Stelle.
            ursprung[ursprung.IndexOf(Items[index])] = item;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            // Die Zeile wird entfernt, bevor base sie aus Items nimmt, denn danach zeigt index
            // schon auf eine andere Zeile. Remove nimmt nur den ersten gleichen Eintrag: Steht
            // eine Zeile doppelt in der Liste, verschwindet aus ursprung womöglich eine andere
            // Stelle als die, die im Raster gelöscht wurde.
            ursprung.Remove(Items[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            ursprung.Clear();
            base.ClearItems();
        }

        /// <summary>
        /// Baut die Reihenfolge aus ursprung neu auf. Die Richtung bleibt stehen, zählt aber nicht
        /// mehr, weil sortiert false ist.
        /// </summary>
        protected override void RemoveSortCore()
        {
            Ersetze(new List<T>(ursprung));
            eigenschaft = null;
            sortiert = false;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        /// <summary>
        /// Ersetzt den Inhalt, ohne bei jeder einzelnen Zeile neu zu zeichnen –
        /// das Raster zeichnet einmal, wenn der Reset gemeldet wird.
        /// </summary>
        private void Ersetze(List<T> neu)
        {
            // Der vorige Zustand wird gemerkt und im finally wiederhergestellt. So bleibt eine
            // Liste, deren Meldungen schon abgeschaltet waren, auch weiter still, selbst wenn beim
            // Kopieren eine Ausnahme auftritt.
            bool vorher = RaiseListChangedEvents;
            RaiseListChangedEvents = false;
            try
            {
                Items.Clear();
                foreach (T z in neu)
                {
                    Items.Add(z);
                }
            }
            finally
            {
                RaiseListChangedEvents = vorher;
            }
        }
    }

    /// <summary>
    /// Vergleicht Werte so, wie sie zusammengehören – eine Zahl als Text, ein
    /// Datum, eine Zahl mit dem deutschen Tausendertrennzeichen.
    ///
    /// Rein textlich verglichen stände die 10 vor der 9, und das Datum
    /// 03.02.2015 stände vor dem 01.01.2013.
    ///
    /// Leere Werte kommen zuerst, Zahlen vor Text, Daten werden als Datum
    /// verglichen, alles Übrige als Text ohne Beachtung der Groß- und
    /// Kleinschreibung.
    /// </summary>
    public sealed class Wertvergleich : IComparer<object>
    {
        public static readonly Wertvergleich Instanz = new Wertvergleich();

        private Wertvergleich()
        {
        }

        public int Compare(object x, object y)
        {
            return Vergleiche(x, y);
        }

        public static int Vergleiche(object a, object b)
        {
            // Leer sind null, DBNull und Text aus lauter Leerzeichen. Zwei leere Werte gelten als
            // gleich.
            bool leerA = IstLeer(a);
            bool leerB = IstLeer(b);

            // Leeres vor allem anderen.
            if (leerA || leerB)
            {
                if (leerA == leerB)
                {
                    return 0;
                }
                return leerA ? -1 : 1;
            }

            // Gleiche, vergleichbare Typen vergleichen sich selbst.
            if (a.GetType() == b.GetType() && (a is IComparable) && !(a is string))
            {
                return ((IComparable)a).CompareTo(b);
            }

            decimal zahlA, zahlB;
            bool zahlA_ja = AlsZahl(a, out zahlA);
            bool zahlB_ja = AlsZahl(b, out zahlB);

            // Beispiel: „1.234,50 €“ wird zu 1234,50 und steht damit hinter „999“. Ein int und ein
            // decimal kommen ebenfalls hier an, weil ihre Typen verschieden sind.
            if (zahlA_ja && zahlB_ja)
            {
                return zahlA.CompareTo(zahlB);
            }

            // Zahlen vor Text.
            if (zahlA_ja != zahlB_ja)
            {
                return zahlA_ja ? -1 : 1;
            }

            DateTime datumA, datumB;
            // Daten kommen erst hier an die Reihe, denn eine Zeichenfolge mit höchstens einem
            // Punkt wie „15.02“ ist schon oben zur Zahl geworden.
            if (AlsDatum(a, out datumA) && AlsDatum(b, out datumB))
            {
                return datumA.CompareTo(datumB);
            }

            // Alles Übrige wird als Text nach der aktuellen Kultur verglichen, ohne auf Groß- und
            // Kleinschreibung zu achten.
            return string.Compare(
                Convert.ToString(a, CultureInfo.CurrentCulture),
                Convert.ToString(b, CultureInfo.CurrentCulture),
                CultureInfo.CurrentCulture,
                CompareOptions.IgnoreCase);
        }

        private static bool IstLeer(object wert)
        {
            return wert == null
                || wert is DBNull
                || (wert is string && ((string)wert).Trim().Length == 0);
        }

        private static bool AlsZahl(object wert, out decimal zahl)
        {
            zahl = 0;

            // Andere Zahlentypen wie uint, sbyte oder ulong gelten hier nicht als Zahl und kommen
            // nur dann zum Vergleich, wenn beide Seiten denselben Typ haben.
            if (wert is decimal || wert is double || wert is float || wert is int
                || wert is long || wert is short || wert is byte)
            {
                zahl = Convert.ToDecimal(wert, CultureInfo.InvariantCulture);
                return true;
            }

            string text = wert as string;
            if (text == null)
            {
                return false;
            }

            // Währung, Prozent und geschützte Leerzeichen fallen weg.
            string s = text
                .Replace("€", string.Empty)
                .Replace("%", string.Empty)
                .Replace("\u00A0", string.Empty)
                .Replace("\u202F", string.Empty)
                .Trim();

            if (s.Length == 0)
            {
                return false;
            }

            // Mehr als ein Punkt ohne Komma gilt nicht als Zahl – „15.02.10“
            // ist ein Datum.
            if (s.Count(c => c == '.') > 1 && !s.Contains(","))
            {
                return false;
            }

            // Das Lesen folgt der aktuellen Kultur. Nur wenn diese Deutsch ist, gilt der Punkt als
            // Tausendertrennzeichen und das Komma als Dezimalzeichen.
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out zahl);
        }

        private static bool AlsDatum(object wert, out DateTime datum)
        {
            datum = DateTime.MinValue;

            if (wert is DateTime)
            {
                datum = (DateTime)wert;
                return true;
            }

            string text = wert as string;
            return text != null
                && DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out datum);
        }
    }
}
