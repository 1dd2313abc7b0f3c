using PribeNex;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlvaVex
{
    /// <summary>
    /// Weist auf einer leeren Liste, Baumansicht oder einem anderen Inhaltsfeld darauf
    /// hin, was dort erscheint, statt eine weiße Fläche stehen zu lassen, die nach einem
    /// Fehler aussieht.
    /// <para>
    /// Die Beschriftung liegt <b>über</b> dem Feld, nicht in ihm. Dessen Größe und
    /// seine Zeilen bleiben damit genau wie ohne den Hinweis, und ein vorhandener
    /// Zeileneintrag liegt nie unter der Beschriftung.
    /// </para>
    /// Verschwindet, sobald die Liste etwas enthält. Wird nach jeder Füllung gerufen.
    /// </summary>
    internal sealed class Leerhinweis
    {
        /// <summary>
        /// The list owns the position; the label only follows it through the handlers wired up in
        /// the constructor.
        /// </summary>
        private readonly Control _liste;
        private readonly Label _schild;
        private readonly Func<bool> _leer;
        private readonly Func<string> _text;

        private Leerhinweis(Control liste, Func<bool> leer, Func<string> text, ToolTip tipps, string tipp)
        {
            _liste = liste;
            _leer = leer;
            _text = text;
            _schild = new Label
            {
                Name = liste.Name + "Leerhinweis",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = DesignSystem.TEXT_SECONDARY,
                BackColor = liste.BackColor,
                Font = liste.Font,
                UseMnemonic = false,
                Visible = false
            };
            /* Ein Klick auf die Beschriftung soll wirken wie ein Klick ins Feld,
             * das darunter liegt. Eine Bezeichnung kann den Fokus nicht halten, also
             * wird er an die Liste weitergereicht. */
            _schild.Click += (s, e) =>
            {
                if (_liste.CanFocus) _liste.Focus();
            };

            // The label is added to the list's parent, so it sits beside the list in the same
            // container; the list must already have a parent here.
            liste.Parent.Controls.Add(_schild);
            _schild.BringToFront();    // liegt über der Liste, nicht dahinter

            /* Nachziehen, falls die Liste sich verschiebt oder verändert. */
            EventHandler nachziehen = (s, e) => Aktualisieren();
            liste.SizeChanged += nachziehen;
            liste.LocationChanged += nachziehen;
            liste.VisibleChanged += nachziehen;
            liste.FontChanged += nachziehen;
            liste.BackColorChanged += nachziehen;

            Aktualisieren();
        }

        public static Leerhinweis An(Control liste, Func<bool> leer, Func<string> text,
                                     ToolTip tipps = null, string tipp = null)
        {
            var hinweis = new Leerhinweis(liste, leer, text, tipps, tipp);
            // The tooltip is set after construction because the constructor has no use for it;
            // without both a ToolTip and a non-empty text, no tooltip is set.
            if (tipps != null && !string.IsNullOrEmpty(tipp))
                tipps.SetToolTip(hinweis._schild, tipp);
            return hinweis;
        }

        /// <summary>
        /// Schild zur Liste ziehen und sichtbar machen, wenn die Liste leer ist.
        /// </summary>
        public void Aktualisieren()
        {
            // Layout events can still fire while the form is being torn down, so a disposed label
            // or list ends the update quietly.
            if (_schild.IsDisposed || _liste.IsDisposed) return;

            // A hidden list never shows the hint, even when empty; the text delegate is only
            // called when the hint will show.
            bool soll = _liste.Visible && _leer();
            if (soll) _schild.Text = _text();

            /* Das Schild deckt die Liste mit einem Rand rundum ab. Der Rand wächst
             * mit der Schrift, bleibt aber so klein, dass eine Zeile Platz findet. */
            int rand = System.Math.Max(8, _liste.Font.Height / 2);
            // The margin is capped so the label keeps at least one font line of height; with a 100
            // px list and 16 px font the cap is 42, and a list shorter than its font still gets a
            // margin of 1.
            rand = System.Math.Min(rand, System.Math.Max(1, (_liste.Height - _liste.Font.Height) / 2));
            int breite = System.Math.Max(1, _liste.Width - 2 * rand);
            int hoehe = System.Math.Max(1, _liste.Height - 2 * rand);

            _schild.Font = _liste.Font;
            _schild.BackColor = _liste.BackColor;
            _schild.SetBounds(_liste.Left + rand, _liste.Top + rand, breite, hoehe);

            _schild.Visible = soll;
            // Raised again on each show, since controls added to the parent later would otherwise
            // cover the label.
            if (soll) _schild.BringToFront();
        }
    }
}
