/*
 * Gives DateTimePicker controls a dark look by subclassing each picker's window. In dark mode
 * WM_PAINT is handled here: the system draws the control into a white bitmap, every pixel is
 * mapped through Dunkelpunkt, which inverts lightness while keeping hue, and the result is copied
 * to the screen. After WM_NCPAINT the frame is overdrawn in matching colours. An antialiased font
 * is set on the window, and when the calendar drops down its colours are set by message and it is
 * resized. Anhaengen must be called again after the scheme changes so font and painting are
 * refreshed; painting reads the current mode on every message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Färbt jedes eingebundene <see cref="DateTimePicker"/> (auch innerhalb eines
    /// <see cref="DataGridView"/>) passend zum Design: im Dunkelmodus dunkles Feld
    /// inkl. der beim Aufklappen erscheinenden Datumseingabe. WinForms kennt keine per
    /// Code einstellbare Datumsfeld-Farbe – ohne diesen Nachbau bleibt die Datumseingabe
    /// auch im Dunkelmodus weiß.
    ///
    /// Technik: Das Feld wird <em>nach</em> dem
    /// Zeichnen des Systems pixelweise umgekehrt (hell ↔ dunkel); <see cref="System.Windows.Forms.NativeWindow"/>
    /// klinkt sich vor der normalen Zeichenroutine ein. Der eigentliche Kalender (eigenes Fenster)
    /// wird über Monatskalender-Farbnachrichten
    /// (<c>MCM_SETCOLOR</c>) eingefärbt.
    /// </summary>
    public sealed class Datumsfeld : NativeWindow
    {
        // ------------------------------------------------------------------ Verwaltung

        private static readonly ConditionalWeakTable<DateTimePicker, Datumsfeld> Felder =
            new ConditionalWeakTable<DateTimePicker, Datumsfeld>();

        // Zwischenspeicher der bereits umgerechneten Pixelfarben
        private static readonly Dictionary<int, int> Umgekehrt = new Dictionary<int, int>();

        /// <summary>
        /// feld is the picker this instance subclasses. Felder keys instances weakly by picker, so
        /// registering never keeps a discarded picker alive, and Umgekehrt is a colour cache shared
        /// by all instances.
        /// </summary>
        private readonly DateTimePicker feld;

        /// <summary>
        /// Färbt das übergebene Datumsfeld (bzw. die Datumseingabe im von
        /// <see cref="DataGridView"/> erzeugten Editor) dunkel ein – im Dunkelmodus dunkles
        /// Feld mit dunklem Kalender. Das Datumsfeld wird anschließend neu gezeichnet.
        /// </summary>
        public static void Anhaengen(DateTimePicker feld)
        {
            if (feld == null)
            {
                return;
            }
            // The first call creates and subclasses the instance; later calls reuse it and only
            // refresh font and painting, which is how a mode switch is applied.
            Datumsfeld bestehend;
            if (!Felder.TryGetValue(feld, out bestehend))
            {
                Felder.Add(feld, new Datumsfeld(feld));
            }
            // Schrift passend zum aktuellen Modus setzen bzw. die gemerkte Schrift zurücknehmen
            Felder.TryGetValue(feld, out bestehend);
            // Read again because the first TryGetValue only filled bestehend when the entry
            // already existed.
            bestehend.Schrift();
            feld.Invalidate();
            if (feld.IsHandleCreated)
            {
                // Invalidate covers the client area only; RedrawWindow with RDW_FRAME also
                // repaints the border drawn after WM_NCPAINT.
                RedrawWindow(feld.Handle, IntPtr.Zero, IntPtr.Zero, RdwUngueltig | RdwRahmen);
            }
        }

        /// <summary>
        /// Geht einen Controls-Baum durch und färbt alle dort gefundenen
        /// <see cref="DateTimePicker"/> dunkel ein – bitte der Reihe nach auf
        /// jedem Fenster aufrufen.
        /// </summary>
        public static void AlleAnhaengen(Control wurzel)
        {
            if (wurzel == null)
            {
                return;
            }
            // Walks the tree depth-first and only reaches controls present at the time of the
            // call; pickers added later need another call.
            var datum = wurzel as DateTimePicker;
            if (datum != null)
            {
                Anhaengen(datum);
            }
            foreach (Control unter in wurzel.Controls)
            {
                AlleAnhaengen(unter);
            }
        }

        private static bool Dunkel
        {
            // Read on every use, so a scheme change takes effect at the next paint without
            // registering again.
            get { return Farbschema.IstDunkel; }
        }

        private Datumsfeld(DateTimePicker feld)
        {
            this.feld = feld;
            // A recreated control gets a new window handle, so the subclass and font are applied
            // again each time; on destruction the handle is released and the font created here is
            // deleted.
            feld.HandleCreated += (s, e) => { AssignHandle(feld.Handle); Schrift(); };
            feld.HandleDestroyed += (s, e) => { ReleaseHandle(); SchriftFreigeben(); };
            feld.FontChanged += (s, e) => Schrift();
            // der im aufgeklappten Kalender steckende Monatskalender ist ein eigenes Fenster
            feld.DropDown += (s, e) => KalenderFaerben();
            // HandleCreated will not fire for an existing handle, so attach to it now.
            if (feld.IsHandleCreated)
            {
                AssignHandle(feld.Handle);
            }
        }

        // Im Dunkelmodus bekommt das Feld eine eigens erzeugte, geglättete Schriftart;
        // im Hellmodus danach eine Kopie seiner Schrift. Freigegeben wird sie beim Ersetzen.
        private IntPtr grauschrift = IntPtr.Zero;

        // Monatskalender im von Windows aufgeklappten Kalenderfenster mit Theme-Farben besetzen
        // (Nachrichten siehe commctrl.h)
        private const int DtmGetMonthCal = 0x1008;
        /// <summary>
        /// Messages used below: DtmGetMonthCal returns the calendar window, McmSetColor takes one
        /// of the Mcsc slots and a Win32 colour, McmGetMinReqRect fills the minimum size, WmSetFont
        /// assigns a font handle.
        /// </summary>
        private const int McmSetColor = 0x100a;
        private const int McmGetMinReqRect = 0x1009;
        private const int WmSetFont = 0x0030;

        private const int McscBackground = 0;
        private const int McscText = 1;
        private const int McscTitlebk = 2;
        private const int McscTitletext = 3;
        private const int McscMonthbk = 4;
        private const int McscTrailingtext = 5;

        private const uint RdwUngueltig = 0x0001; // RDW_INVALIDATE
        private const uint RdwRahmen = 0x0400; // RDW_FRAME

        /// <summary>
        /// Combined below so SetWindowPos only resizes: position, z-order and activation stay
        /// unchanged.
        /// </summary>
        private const uint SwpKeineVerschiebung = 0x0002; // SWP_NOMOVE
        private const uint SwpKeineReihenfolge = 0x0004; // SWP_NOZORDER
        private const uint SwpKeineAktivierung = 0x0010; // SWP_NOACTIVATE

        /// <summary>
        /// Reads the LOGFONT layout of Schriftbeschreibung; the returned handle belongs to this
        /// class and is freed with DeleteObject.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFontIndirect([In] Schriftbeschreibung beschreibung);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr objekt);

        [DllImport("user32.dll")]
        private static extern IntPtr BeginPaint(IntPtr fenster, ref Malbereich bereich);

        [DllImport("user32.dll")]
        private static extern bool EndPaint(IntPtr fenster, ref Malbereich bereich);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr fenster);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr fenster, IntPtr geraet);

        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr fenster, IntPtr rechteck, IntPtr bereich, uint flags);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr fenster, int nachricht, IntPtr w, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr fenster, int nachricht, IntPtr w, ref Rechteck l);

        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr fenster);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr fenster, IntPtr danach, int x, int y, int breite, int hoehe, uint flags);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr fenster, string thema, string liste);

        private void Schrift()
        {
            // Without a handle there is no window to send the font to; the HandleCreated handler
            // calls this again later.
            if (!feld.IsHandleCreated)
            {
                return;
            }
            if (Dunkel)
            {
                var beschreibung = new Schriftbeschreibung();
                // Copies the picker's current font into the LOGFONT so only the quality changes:
                // an antialiased version of the same face and size.
                feld.Font.ToLogFont(beschreibung);
                beschreibung.Qualitaet = 4; // ANTIALIASED_QUALITY
                IntPtr neu = CreateFontIndirect(beschreibung);
                // lParam 1 asks the control to redraw; the new font is set before the old one is
                // freed so the window never refers to a deleted handle.
                SendMessage(feld.Handle, WmSetFont, neu, (IntPtr)1);
                SchriftFreigeben();
                grauschrift = neu;
            }
            else if (grauschrift != IntPtr.Zero)
            {
                // Back in light mode only if a font was set here before; ToHfont creates a new
                // handle that this instance then owns and frees like the dark one.
                IntPtr hell = feld.Font.ToHfont();
                SendMessage(feld.Handle, WmSetFont, hell, (IntPtr)1);
                SchriftFreigeben();
                grauschrift = hell;
            }
        }

        private void SchriftFreigeben()
        {
            // Frees only the font handle this class created and clears the field so it is never
            // deleted twice.
            if (grauschrift != IntPtr.Zero)
            {
                DeleteObject(grauschrift);
                grauschrift = IntPtr.Zero;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // In dark mode WM_PAINT is handled entirely by Zeichne; a zero width or height is left
            // to the system, since no bitmap can be made for it.
            if (m.Msg == NachrichtMalen && Dunkel && !feld.IsDisposed && feld.Width > 0 && feld.Height > 0)
            {
                Zeichne();
                return;
            }
            base.WndProc(ref m);
            // The system draws the frame first and Rand paints over it, so Rand has to run after
            // base.WndProc.
            if (m.Msg == NachrichtRahmen && Dunkel && !feld.IsDisposed)
            {
                Rand();
            }
        }

        // Farben des aufgeklappten Monatskalenders im Dunkelmodus setzen und
        // Kalender samt Popup-Fenster auf die Mindestgröße bringen.
        private void KalenderFaerben()
        {
            if (!Dunkel || !feld.IsHandleCreated)
            {
                return;
            }
            // Handle is the picker's own window, since this NativeWindow subclasses it.
            IntPtr kalender = SendMessage(Handle, DtmGetMonthCal, IntPtr.Zero, IntPtr.Zero);
            if (kalender == IntPtr.Zero)
            {
                return;
            }
            // Visuelles Design abschalten, damit die gesetzten Farben greifen
            SetWindowTheme(kalender, string.Empty, string.Empty);
            // Colours come from Dunkelpunkt applied to the light defaults, so the calendar matches
            // the inverted field: white becomes a dark grey and black a light grey.
            int hintergrund = System.Drawing.ColorTranslator.ToWin32(Dunkelpunkt(Color.White));
            int text = System.Drawing.ColorTranslator.ToWin32(Dunkelpunkt(Color.Black));
            SendMessage(kalender, McmSetColor, (IntPtr)McscBackground, (IntPtr)hintergrund);
            SendMessage(kalender, McmSetColor, (IntPtr)McscText, (IntPtr)text);
            SendMessage(kalender, McmSetColor, (IntPtr)McscTitlebk, (IntPtr)System.Drawing.ColorTranslator.ToWin32(Color.FromArgb(0x26, 0x84, 0xdb)));
            SendMessage(kalender, McmSetColor, (IntPtr)McscTitletext, (IntPtr)System.Drawing.ColorTranslator.ToWin32(Color.White));
            SendMessage(kalender, McmSetColor, (IntPtr)McscMonthbk, (IntPtr)hintergrund);
            // Tage außerhalb des aktuellen Monats gedämpft
            SendMessage(kalender, McmSetColor, (IntPtr)McscTrailingtext, (IntPtr)System.Drawing.ColorTranslator.ToWin32(Dunkelpunkt(Color.FromArgb(0x96, 0x96, 0x96))));
            Rechteck sollgroesse = new Rechteck();
            // A nonzero return means the rectangle was filled; for example a rectangle 0,0,220,160
            // gives 220 by 160.
            if (SendMessage(kalender, McmGetMinReqRect, IntPtr.Zero, ref sollgroesse) != IntPtr.Zero)
            {
                int breite = sollgroesse.Rechts - sollgroesse.Links;
                int hoehe = sollgroesse.Unten - sollgroesse.Oben;
                // auch die Popup-Fläche selbst auf Größe bringen (mit 1 Pixel Rand)
                IntPtr popup = GetParent(kalender);
                SetWindowPos(kalender, IntPtr.Zero, 0, 0, breite, hoehe, SwpKeineAktivierung | SwpKeineReihenfolge | SwpKeineVerschiebung);
                if (popup != IntPtr.Zero)
                {
                    // Two pixels larger so the popup keeps a one-pixel border on each side around
                    // the calendar.
                    SetWindowPos(popup, IntPtr.Zero, 0, 0, breite + 2, hoehe + 2, SwpKeineAktivierung | SwpKeineReihenfolge | SwpKeineVerschiebung);
                }
            }
        }

        // Randrahmen (nach-Umkehr-Farben direkt auf den DC gezeichnet): äußeres Rechteck
        // über das volle Feld, 1-px-Linie nach innen.
        private void Rand()
        {
            // The window DC includes the non-client frame, which the client-area DC used for
            // painting does not.
            IntPtr dc = GetWindowDC(Handle);
            if (dc == IntPtr.Zero)
            {
                return;
            }
            try
            {
                using (Graphics graphics = Graphics.FromHdc(dc))
                using (Pen aussen = new Pen(Dunkelpunkt(Color.FromArgb(0xe2, 0xe6, 0xeb))))
                using (Pen innen = new Pen(Dunkelpunkt(Color.White)))
                {
                    // Outer line on the outermost pixel ring, inner line one pixel in: a
                    // 100-pixel-wide field gets lines at x 0 and 99, then at 1 and 98.
                    graphics.DrawRectangle(aussen, 0, 0, feld.Width - 1, feld.Height - 1);
                    graphics.DrawRectangle(innen, 1, 1, feld.Width - 3, feld.Height - 3);
                }
            }
            finally
            {
                ReleaseDC(Handle, dc);
            }
        }

        private const int NachrichtMalen = 0x000f; // WM_PAINT
        private const int NachrichtRahmen = 0x0085; // WM_NCPAINT

        // Systemzeichnung in eine Bitmap umleiten, diese umkehren und auf das Feld malen
        private void Zeichne()
        {
            var malbereich = new Malbereich();
            // Every BeginPaint needs its EndPaint, hence the finally; between them the update
            // region is painted exactly once.
            IntPtr empfangsdc = BeginPaint(Handle, ref malbereich);
            try
            {
                using (var bild = new Bitmap(feld.ClientSize.Width, feld.ClientSize.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics bildflaeche = Graphics.FromImage(bild))
                    {
                        // White background so anything the system leaves unpainted turns dark
                        // after inversion, like the rest of the white field.
                        bildflaeche.Clear(Color.White);
                        IntPtr dc = bildflaeche.GetHdc();
                        try
                        {
                            // A WM_PAINT carrying a device context in wParam makes the control
                            // draw into that context instead of the screen, so the system image
                            // lands in the bitmap.
                            Message umgeleitet = Message.Create(Handle, NachrichtMalen, dc, IntPtr.Zero);
                            base.WndProc(ref umgeleitet);
                        }
                        finally
                        {
                            bildflaeche.ReleaseHdc(dc);
                        }
                    }
                    // Runs after the bitmap Graphics is disposed, when the system drawing in the
                    // bitmap is complete.
                    Umkehren(bild);
                    using (Graphics anzeige = Graphics.FromHdc(empfangsdc))
                    {
                        anzeige.DrawImageUnscaled(bild, 0, 0);
                    }
                }
            }
            finally
            {
                EndPaint(Handle, ref malbereich);
            }
        }

        private static void Umkehren(Bitmap bild)
        {
            var flaeche = new Rectangle(0, 0, bild.Width, bild.Height);
            BitmapData daten = bild.LockBits(flaeche, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                // Stride is the row length in bytes and each pixel here is 4 bytes, so this counts
                // every pixel: 100 by 20 gives 2000.
                int anzahl = daten.Stride / 4 * bild.Height;
                int[] pixel = new int[anzahl];
                Marshal.Copy(daten.Scan0, pixel, 0, anzahl);
                for (int i = 0; i < anzahl; i++)
                {
                    // Forcing alpha makes pixels that differ only in transparency share one cache
                    // entry and one result.
                    int deckend = pixel[i] | unchecked((int)0xff000000); // Alpha-Kanal voll deckend setzen
                    int umgekehrt;
                    // Once the cache holds 20000 colours, new ones are still converted but no
                    // longer stored, which bounds its size.
                    if (!Umgekehrt.TryGetValue(deckend, out umgekehrt))
                    {
                        umgekehrt = Dunkelpunkt(Color.FromArgb(deckend)).ToArgb();
                        // Zwischenspeicher nur begrenzt füllen
                        if (Umgekehrt.Count < 20000)
                        {
                            Umgekehrt[deckend] = umgekehrt;
                        }
                    }
                    pixel[i] = umgekehrt;
                }
                Marshal.Copy(pixel, 0, daten.Scan0, anzahl);
            }
            finally
            {
                bild.UnlockBits(daten);
            }
        }

        // Helligkeit umkehren (auf 0,15 bis 0,9 gestaucht), Sättigung leicht dämpfen,
        // Farbton bleibt
        internal static Color Dunkelpunkt(Color farbe)
        {
            // GetBrightness is HSL lightness from 0 to 1; 0.9 minus 0.75 times it maps 1 to 0.15
            // and 0 to 0.9, so white becomes grey near 38,38,38 and black grey near 230,230,230.
            float helligkeit = farbe.GetBrightness();
            float ziel = 0.9f - helligkeit * 0.75f;
            return AusHsl(farbe.GetHue(), farbe.GetSaturation() * 0.8f, ziel);
        }

        private static Color AusHsl(float h, float s, float l)
        {
            // HSL to RGB: q and p are the upper and lower channel levels; with zero saturation
            // both equal l, giving a grey.
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            float hNorm = h / 360f;
            // komponente wraps t into 0..1, then rises from p to q over the first sixth, holds q
            // up to one half, falls back to p by two thirds and stays at p.
            Func<float, float> komponente = t =>
            {
                if (t < 0) t++;
                if (t > 1) t--;
                if (t < 1f / 6f) return p + (q - p) * 6f * t;
                if (t < 0.5f) return q;
                if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
                return p;
            };
            // Red, green and blue are sampled a third of the hue circle apart; the colour is fully
            // opaque.
            return Color.FromArgb(
                (int)Math.Round(komponente(hNorm + 1f / 3f) * 255f),
                (int)Math.Round(komponente(hNorm) * 255f),
                (int)Math.Round(komponente(hNorm - 1f / 3f) * 255f));
        }

        // LOGFONT
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class Schriftbeschreibung
        {
            /// <summary>
            /// Field order and sizes must match LOGFONT exactly; as a class it is passed by
            /// reference to ToLogFont and CreateFontIndirect.
            /// </summary>
            public int Hoehe;
            public int Breite;
            public int Neigung;
            public int Ausrichtung;
            public int Gewicht;
            public byte Kursiv;
            public byte Unterstrichen;
            public byte Durchgestrichen;
            public byte Zeichensatz;
            public byte Ausgabegenauigkeit;
            public byte Schnittgenauigkeit;
            public byte Qualitaet;
            public byte Familie;
            /// <summary>
            /// Face name as a fixed 32-character buffer, as in LOGFONT.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Name;
        }

        // PAINTSTRUCT
        private struct Malbereich
        {
            /// <summary>
            /// Matches PAINTSTRUCT: the bool fields marshal as 4-byte BOOL and Reserviert covers
            /// the 32 reserved bytes.
            /// </summary>
            public IntPtr Geraet;
            public bool Loeschen;
            public Rechteck Flaeche;
            public bool Wiederherstellen;
            public bool Aktualisieren;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Reserviert;
        }

        // RECT
        private struct Rechteck
        {
            /// <summary>
            /// RECT layout: four ints in left, top, right, bottom order.
            /// </summary>
            public int Links;
            public int Oben;
            public int Rechts;
            public int Unten;
        }
    }
}
