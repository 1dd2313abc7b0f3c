using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>Fenstergröße und -lage merken und wiederherstellen.</summary>
    public static class FensterLage
    {
        /// <summary>Merkt sich die Lage eines Formulars und stellt sie beim Öffnen wieder her.</summary>
        /// <param name="form">Das Formular.</param>
        /// <param name="lesen">Liefert den gemerkten Wert.</param>
        /// <param name="schreiben">Merkt den Wert.</param>
        public static void Merken(Form form, Func<string> lesen, Action<string> schreiben)
        { Merken(form, lesen, schreiben, false); }

        /// <summary>
        /// Stellt die gemerkte Lage beim Öffnen wieder her und merkt sie beim Schließen.
        /// Mit <paramref name="sofort"/> wird jede Änderung sofort gemerkt - für
        /// Sekundenfenster, die ohne Schließen beendet sein können.
        /// </summary>
        /// <param name="form">Das Formular.</param>
        /// <param name="lesen">Liefert den gemerkten Wert.</param>
        /// <param name="schreiben">Merkt den Wert.</param>
        /// <param name="sofort">True, wenn die Lage bei jeder Änderung gemerkt werden soll.</param>
        public static void Merken(Form form, Func<string> lesen, Action<string> schreiben,
            bool sofort)
        {
            form.Load += (s, e) => Wiederherstellen(form, lesen);
            form.FormClosing += (s, e) => Speichern(form, schreiben);
            if (!sofort) return;
            bool geladen = false;
            FormWindowState zuletzt = form.WindowState;
            // Events raised while Load restores the layout come before Shown, so the flag stops
            // them from overwriting the saved value with an unfinished state.
            form.Shown += (s, e) => { geladen = true; zuletzt = form.WindowState; };
            form.ResizeEnd += (s, e) => { if (geladen) Speichern(form, schreiben); };
            // Maximising or restoring fires Resize but not ResizeEnd, so a change of window state
            // is saved here, once per change.
            form.Resize += (s, e) =>
            { if (geladen && form.WindowState != zuletzt) { zuletzt = form.WindowState; Speichern(form, schreiben); } };
        }

        /// <summary>Setzt die gemerkte Lage.</summary>
        /// <param name="form">Das Formular.</param>
        /// <param name="lesen">Liefert den gemerkten Wert.</param>
        static void Wiederherstellen(Form form, Func<string> lesen)
        {
            string messwert;
            // A failing reader is treated like having no saved value.
            try { messwert = lesen(); } catch { return; }
            if (string.IsNullOrWhiteSpace(messwert)) return;
            int[] messwerte = messwert.Split(';')
                .Select(t => int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int w) ? w : int.MinValue).ToArray();
            // Any missing or unreadable field among the first five discards the whole value; extra
            // fields are ignored.
            if (messwerte.Length < 5 || messwerte.Take(5).Any(w => w == int.MinValue)) return;
            // Gemerkte Messwerte skalieren - das Formular hat inzwischen seine endgueltige Skalierung
            float f = LesehilfeFenster.Faktor(form);
            var rechteck = new Rectangle(messwerte[0], messwerte[1],
                Math.Max(form.MinimumSize.Width, (int)Math.Round(messwerte[2] * f)),
                Math.Max(form.MinimumSize.Height, (int)Math.Round(messwerte[3] * f)));
            // Nur auf einem noch vorhandenen (ggf. anderen) Bildschirm wiederherstellen, sonst an der alten Stelle lassen
            if (!Screen.AllScreens.Any(b => b.WorkingArea.IntersectsWith(rechteck))) return;
            form.StartPosition = FormStartPosition.Manual;
            form.WindowState = FormWindowState.Normal;
            form.Bounds = rechteck;
            // The bounds are set in Normal state first so they become the restore size; maximising
            // afterwards keeps them for when the window is restored.
            form.WindowState = messwerte[4] == 1 ? FormWindowState.Maximized : FormWindowState.Normal;
        }

        /// <summary>Merkt die Lage.</summary>
        /// <param name="form">Das Formular.</param>
        /// <param name="schreiben">Merkt den Wert.</param>
        static void Speichern(Form form, Action<string> schreiben)
        {
            // A minimised window's position cannot be restored usefully, so the last saved value
            // is kept.
            if (form.WindowState == FormWindowState.Minimized) return;
            // When maximised, Bounds covers the whole screen, so RestoreBounds is taken to keep
            // the size the window returns to on un-maximising.
            Rectangle rechteck = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            if (!Screen.AllScreens.Any(b => b.WorkingArea.IntersectsWith(rechteck))) return;
            // Auf den 100%-Maßstab umrechnen, damit es als Messwert mit dem Bildschirmmaßstab skaliert
            float f = LesehilfeFenster.Faktor(form);
            // Format is "X;Y;Width;Height;Maximised", with sizes at 100% scale. Example: at factor
            // 1.5 a 900-pixel width is stored as 600 and restored as 900.
            var messwert = string.Join(";", new[]
            {
                rechteck.X.ToString(CultureInfo.InvariantCulture),
                rechteck.Y.ToString(CultureInfo.InvariantCulture),
                ((int)Math.Round(rechteck.Width / f)).ToString(CultureInfo.InvariantCulture),
                ((int)Math.Round(rechteck.Height / f)).ToString(CultureInfo.InvariantCulture),
                form.WindowState == FormWindowState.Maximized ? "1" : "0"
            });
            // Errors while saving are swallowed so that closing or resizing the form never fails.
            try { schreiben(messwert); } catch { }
        }
    }
}
