using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Das einheitliche Aussehen der Kurzinfos: selbst gezeichnet, an Leerstellen umbrochen
    /// (<see cref="Hinweistext.Umbrechen(string)"/>), in der Schrift der Lesehilfe und den Farben des
    /// Farbschemas, und lange genug sichtbar, um sie zu lesen.
    /// </summary>
    public static class Tooltipstil
    {
        private static readonly ConditionalWeakTable<object, object> Erledigt = new ConditionalWeakTable<object, object>();

        /// <summary>Wie lange eine Kurzinfo mindestens stehen bleibt, in Millisekunden.</summary>
        private const int Lesezeit = 20000;

        /// <summary>Innenabstand um den Text.</summary>
        private const int Rand = 6;

        private const TextFormatFlags Format = TextFormatFlags.NoPrefix | TextFormatFlags.Left | TextFormatFlags.Top;

        private static Font _schrift;

        /// <summary>Die Schrift der Kurzinfos zur eingestellten Lesehilfe.</summary>
        private static Font Schrift()
        {
            float groesse = SystemFonts.StatusFont.Size * Lesehilfe.Faktor;
            if (_schrift == null || Math.Abs(_schrift.Size - groesse) > 0.01f)
                _schrift = new Font(SystemFonts.StatusFont.FontFamily, groesse);
            return _schrift;
        }

        /// <summary>Gestaltet einen ToolTip; ein zweiter Aufruf ändert nichts mehr.</summary>
        /// <returns>Derselbe ToolTip.</returns>
        public static ToolTip Gestaltet(ToolTip tipp)
        {
            if (Erledigt.TryGetValue(tipp, out _))
                return tipp;
            Erledigt.Add(tipp, null);
            tipp.AutoPopDelay = Math.Max(tipp.AutoPopDelay, Lesezeit);
            tipp.OwnerDraw = true;
            tipp.Popup += (s, e) =>
            {
                string text = e.AssociatedControl == null ? null : tipp.GetToolTip(e.AssociatedControl);
                if (string.IsNullOrEmpty(text))
                    return;
                Size mass = TextRenderer.MeasureText(Hinweistext.Umbrechen(text), Schrift(), Size.Empty, Format);
                e.ToolTipSize = new Size(mass.Width + 2 * Rand, mass.Height + 2 * Rand);
            };
            tipp.Draw += (s, e) =>
            {
                bool dunkel = Farbschema.IstDunkel;
                Color flaeche = Color.White, schrift = Color.FromArgb(27, 31, 35), linie = Color.FromArgb(208, 215, 222);
                if (dunkel)
                {
                    flaeche = Farbschema.Dunkelfarbe(flaeche);
                    schrift = Farbschema.Dunkelfarbe(schrift);
                    linie = Farbschema.Dunkelfarbe(linie);
                }
                using (var pinsel = new SolidBrush(flaeche))
                    e.Graphics.FillRectangle(pinsel, e.Bounds);
                using (var stift = new Pen(linie))
                    e.Graphics.DrawRectangle(stift, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
                var innen = Rectangle.Inflate(e.Bounds, -Rand, -Rand);
                TextRenderer.DrawText(e.Graphics, Hinweistext.Umbrechen(e.ToolTipText), Schrift(), innen, schrift, Format);
            };
            return tipp;
        }

        /// <summary>Gestaltet alle Kurzinfos, die an den Steuerelementen eines Fensters hängen.</summary>
        public static void Gestalten(Form form)
        {
            foreach (var tipp in TippsIn(form))
                Gestaltet(tipp);
        }

        /// <summary>
        /// Meldet ein Fenster an: seine Kurzinfos werden gestaltet, sobald es geladen ist und
        /// alle gesetzt sind.
        /// </summary>
        public static void Anmelden(Form form)
        {
            if (Erledigt.TryGetValue(form, out _))
                return;
            Erledigt.Add(form, null);
            form.Load += (s, e) => Gestalten(form);
            if (form.IsHandleCreated)
                Gestalten(form);
        }

        /// <summary>
        /// Bricht die Kurzinfos eines Menüs um, auch die der Untermenüs, und bei jedem Öffnen
        /// erneut, damit neu hinzugekommene Einträge mitkommen.
        /// </summary>
        public static void FuerMenue(ToolStripDropDown menue)
        {
            Hinweistext.Umbrechen(menue.Items);
            if (Erledigt.TryGetValue(menue, out _))
                return;
            Erledigt.Add(menue, null);
            menue.Opening += (s, e) => Hinweistext.Umbrechen(menue.Items);
        }

        /// <summary>Gestaltet den ToolTip eines Fensters; er wird mit dem Fenster entsorgt.</summary>
        public static void FuerFenster(Form form, ToolTip tipp)
        {
            Gestaltet(tipp);
            form.Disposed += (s, e) => tipp.Dispose();
        }

        /// <summary>
        /// Die ToolTips an einem Fenster und seinen Steuerelementen. Ein ToolTip meldet sich bei
        /// SetToolTip an Ereignissen des Steuerelements an, daran wird er erkannt.
        /// </summary>
        private static List<ToolTip> TippsIn(Control control)
        {
            var gefunden = new List<ToolTip>();
            var stapel = new Stack<Control>();
            stapel.Push(control);
            PropertyInfo ereignisse = typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
            while (stapel.Count > 0)
            {
                Control c = stapel.Pop();
                Sammle(ereignisse?.GetValue(c, null), gefunden);
                foreach (Control kind in c.Controls)
                    stapel.Push(kind);
            }
            return gefunden;
        }

        /// <summary>Sucht in der Ereignisliste (einer verketteten Liste) nach Handlern eines ToolTips.</summary>
        private static void Sammle(object knoten, List<ToolTip> gefunden)
        {
            while (knoten != null)
            {
                object weiter = null;
                foreach (FieldInfo feld in knoten.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object wert = feld.GetValue(knoten);
                    if (wert is Delegate handler)
                    {
                        foreach (Delegate einzeln in handler.GetInvocationList())
                            if (einzeln.Target is ToolTip tipp && !gefunden.Contains(tipp))
                                gefunden.Add(tipp);
                    }
                    else if (wert != null && wert.GetType().DeclaringType == typeof(EventHandlerList))
                        weiter = wert;
                }
                knoten = weiter;
            }
        }
    }
}
