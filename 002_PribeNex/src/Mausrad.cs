/*
 * Redirects mouse wheel messages from a closed combo box, an up-down field or a date picker to the
 * nearest auto-scrolling ancestor or DataGridView. Umleiten takes the raw message; a true result
 * tells the caller the message has been forwarded and must be dropped. Auswahlfeld walks up from
 * the control owning the message handle, and ScrollbarerBereich walks up from that field's parent.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Leitet das Mausrad über einem geschlossenen Auswahlfeld, einem Zahlfeld oder einer
    /// Datumsanzeige an den scrollbaren Bereich darüber weiter. So ändert das Rad nicht
    /// versehentlich den Wert unter dem Mauszeiger, sondern rollt die Liste.
    /// </summary>
    public static class Mausrad
    {
        /// <summary>
        /// Windows message number of WM_MOUSEWHEEL.
        /// </summary>
        private const int WmMouseWheel = 0x020A;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Gibt true zurück, wenn die Nachricht weitergeleitet wurde und nicht mehr verarbeitet werden soll.
        /// </summary>
        public static bool Umleiten(ref Message m)
        {
            if (m.Msg != WmMouseWheel) return false;

            // FromChildHandle also resolves inner child windows, such as the edit part of a combo
            // box, to their owning control.
            var feld = Auswahlfeld(Control.FromChildHandle(m.HWnd));
            if (feld == null) return false;

            var liste = ScrollbarerBereich(feld.Parent);
            if (liste == null || !liste.IsHandleCreated) return false;

            // The original wParam and lParam are passed unchanged, so the scroll area receives the
            // same wheel delta and cursor position.
            SendMessage(liste.Handle, WmMouseWheel, m.WParam, m.LParam);
            return true;
        }

        /// <summary>Das Auswahlfeld unter dem Mauszeiger, aber nicht die offene Liste.</summary>
        private static Control Auswahlfeld(Control control)
        {
            for (var feld = control; feld != null && !(feld is Form); feld = feld.Parent)
            {
                if (feld is ComboBox box)
                {
                    // An open list or a Simple-style box keeps the wheel for itself.
                    return box.DroppedDown || box.DropDownStyle == ComboBoxStyle.Simple ? null : box;
                }
                if (feld is UpDownBase || feld is DateTimePicker) return feld;
                // Reaching a scrollable container or a grid first means the pointer is not inside
                // a field, so nothing is redirected; the walk also stops at the Form.
                if (feld is ScrollableControl || feld is DataGridView) return null;
            }
            return null;
        }

        private static Control ScrollbarerBereich(Control control)
        {
            for (var feld = control; feld != null; feld = feld.Parent)
            {
                // Only AutoScroll containers count; a ScrollableControl with AutoScroll off is
                // skipped, while a DataGridView always qualifies.
                if (feld is ScrollableControl bereich && bereich.AutoScroll || feld is DataGridView)
                {
                    return feld;
                }
            }
            return null;
        }
    }
}
