/*
 * Hooks the application's message loop to route keyboard input and Ctrl+mouse wheel to Lesehilfe
 * before controls see it. Key presses go to Lesehilfe.VerarbeiteTaste, whose result decides
 * whether the message is swallowed. Ctrl+wheel is collected into whole wheel steps unless the
 * control under the pointer handles zooming itself, and other wheel messages may be redirected by
 * Mausrad.Umleiten.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Leitet Tastendrücke und Strg+Rad an die Lesehilfe weiter.
    /// </summary>
    public sealed class LesehilfeTasten : IMessageFilter
    {
        /// <summary>
        /// Wheel delta not yet used up, so high-resolution wheels that send small steps still add
        /// up to whole steps.
        /// </summary>
        private int _rest;

        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        private static extern nint WindowFromPoint(Point punkt);

        public bool PreFilterMessage(ref Message m)
        {
            const int WM_KEYDOWN = 0x0100;
            const int WM_MOUSEWHEEL = 0x020A;

            const int WHEEL_DELTA = 120;

            if (m.Msg == WM_KEYDOWN)
            {
                // The virtual key code from WParam combined with the modifier keys held at this
                // moment.
                var taste = (Keys)(long)m.WParam
                            | Control.ModifierKeys;

                return Lesehilfe.VerarbeiteTaste(taste);
            }

            // Only when Ctrl is the sole modifier; Ctrl+Shift+wheel and similar are passed on.
            if (m.Msg == WM_MOUSEWHEEL
                && Control.ModifierKeys == Keys.Control)
            {
                // Das Fenster unter dem Zeiger, nicht das gerade aktive.
                if (HatEigenenZoom(Control.FromChildHandle(WindowFromPoint(Cursor.Position))))
                    return false;

                // The wheel delta is the signed high word of WParam, positive for turning away
                // from the user.
                var schritt = (short)((long)m.WParam >> 16);
                _rest += schritt;

                // Three messages of 40 add up to 120 and give one Groesser call; the remainder
                // stays stored for the next message.
                while (_rest >= WHEEL_DELTA)
                {
                    Lesehilfe.Groesser();
                    _rest -= WHEEL_DELTA;
                }

                while (_rest <= -WHEEL_DELTA)
                {
                    Lesehilfe.Kleiner();
                    _rest += WHEEL_DELTA;
                }

                // Swallowed, so the control under the pointer does not scroll as well.
                return true;
            }

            if (m.Msg == WM_MOUSEWHEEL
                && Mausrad.Umleiten(ref m))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Steuerelemente, die Strg+Rad selbst auswerten.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> EigenerZoomListe = new();

        /// <summary>
        /// Meldet ein Steuerelement an, das Strg+Rad selbst auswertet.
        /// </summary>
        public static void EigenerZoom(Control control)
        {
            if (control != null)
                EigenerZoomListe.GetValue(control, _ => new object());
        }

        /// <summary>
        /// Ob dieses Steuerelement oder eines seiner übergeordneten Elemente Strg+Rad selbst
        /// auswertet: <c>RichTextBox</c>, <c>WebBrowser</c>, angemeldete Elemente, Diagramme
        /// und Zeichenflächen.
        /// </summary>
        private static bool HatEigenenZoom(Control control)
        {
            for (var f = control; f != null; f = f.Parent)
            {
                // Walks up the parent chain, so a registered container covers all its children.
                if (f is RichTextBox || f is WebBrowser || EigenerZoomListe.TryGetValue(f, out _))
                    return true;

                // Matched by type name, so chart and canvas types are found without referencing
                // their assemblies.
                var art = f.GetType().Name;
                if (art == "Chart" || art.IndexOf("Canvas", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }
    }
}
