/*
 * Renders named Fluent system icons from an embedded font: a map resource links names with size
 * suffixes to code points, and the embedded TTF is loaded into a private font collection. Laden
 * runs once under a shared lock, Code looks a name up with size fallbacks, Zeichne turns the glyph
 * into a centred filled path, and Bild caches finished bitmaps by name, size and colour. On Unix
 * the font is also written to a temp file and registered with fontconfig, early through a module
 * initializer, because libgdiplus draws memory fonts only as placeholder boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PribeNex
{
    /// <summary>Zeichnet eine Auswahl der vektorbasierten Fluent-Systemsymbole aus dem Projekt als Winforms-Symbol.</summary>
    public static class Symbole
    {
        private static PrivateFontCollection _sammlung;
        private static FontFamily _familie;
        /// <summary>
        /// Case-insensitive map from "name_size" keys to code points; once non-null it marks that
        /// loading was tried, even if that attempt failed.
        /// </summary>
        private static Dictionary<string, int> _zeichen;

        /// <summary>
        /// Triggers loading on first access; false when the font could not be loaded.
        /// </summary>
        public static bool Verfuegbar { get { return Laden(); } }

        /// <summary>
        /// Since Code falls back through 20, 24 and 16, this is true when the name exists in any of
        /// those sizes.
        /// </summary>
        public static bool Gibt(string name)
        {
            return Code(name, 20) > 0;
        }

        /// <summary>
        /// Guards both the bitmap cache and loading; Bild holds it while Zeichne reaches Laden,
        /// which works because a lock can be re-entered on the same thread.
        /// </summary>
        private static readonly object Sperre = new object();
        private static readonly Dictionary<string, Bitmap> Bilder = new Dictionary<string, Bitmap>();

        public static Bitmap Bild(string name, int pixel, Color farbe)
        {
            // Sizes below 8 are raised to 8 before the key is built, so Bild("x", 4, c) and
            // Bild("x", 8, c) share one cache entry.
            pixel = Math.Max(8, pixel);
            string schlüssel = name + "|" + pixel + "|" + farbe.ToArgb();
            lock (Sperre)
            {
                Bitmap vorhanden;
                // The cache keeps the bitmap, so every call with the same key gets the same shared
                // instance.
                if (Bilder.TryGetValue(schlüssel, out vorhanden)) return vorhanden;
                Bitmap bild = new Bitmap(pixel, pixel);
                using (Graphics g = Graphics.FromImage(bild))
                {
                    Zeichne(g, name, new RectangleF(0, 0, pixel, pixel), farbe);
                }
                // Stored even when Zeichne drew nothing, so an unknown name yields a cached empty
                // bitmap.
                Bilder[schlüssel] = bild;
                return bild;
            }
        }

        public static void Zeichne(Graphics g, string name, RectangleF flaeche, Color farbe)
        {
            float seite = Math.Min(flaeche.Width, flaeche.Height);
            // Picks the glyph size from the shorter side: up to 18 takes 16, up to 22 takes 20,
            // larger takes 24; a 40 by 20 area has side 20 and asks for 20.
            int zeichen = Code(name, seite <= 18 ? 16 : seite <= 22 ? 20 : 24);
            // Nothing is drawn if no glyph exists or the font failed to load.
            if (zeichen <= 0 || !Laden()) return;

            // Code points above U+FFFF become a surrogate pair here.
            string text = System.Char.ConvertFromUtf32(zeichen);
            using (GraphicsPath weg = new GraphicsPath())
            {
                // The outline is added at an em size equal to the side, so the glyph scales with
                // the area.
                weg.AddString(text, _familie, (int)FontStyle.Regular, seite, PointF.Empty, StringFormat.GenericTypographic);
                RectangleF grenzen = weg.GetBounds();
                if (grenzen.Width <= 0 || grenzen.Height <= 0) return;

                // Die Glyphengrenzen werden in ihre Mitte verschoben, dadurch sitzt das
                // VarWidth-Symbol mittig im Zielfeld statt durch die Advance-Breite links zu rücken.
                float links = flaeche.X + (flaeche.Width - seite) / 2f;
                float oben = flaeche.Y + (flaeche.Height - seite) / 2f;
                float zx = grenzen.X + grenzen.Width / 2f;
                float zy = grenzen.Y + grenzen.Height / 2f;
                using (Matrix verschiebung = new Matrix())
                {
                    // For area (0,0,40,20) the side is 20, links is 10 and oben 0, so the glyph's
                    // centre moves to (20,10).
                    verschiebung.Translate(links + seite / 2f - zx, oben + seite / 2f - zy);
                    weg.Transform(verschiebung);
                }

                // The caller's smoothing and pixel offset are saved and restored afterwards,
                // leaving the Graphics as it came in.
                SmoothingMode glättung = g.SmoothingMode;
                PixelOffsetMode versatz = g.PixelOffsetMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using (SolidBrush pinsel = new SolidBrush(farbe))
                {
                    g.FillPath(pinsel, weg);
                }
                g.SmoothingMode = glättung;
                g.PixelOffsetMode = versatz;
            }
        }

        private static int Code(string name, int bevorzugt)
        {
            if (string.IsNullOrWhiteSpace(name) || !Laden()) return 0;
            foreach (int größe in new[] { bevorzugt, 20, 24, 16 })
            {
                int zeichen;
                // For Code("pfeil", 16) the keys tried are pfeil_16, pfeil_20, pfeil_24 and
                // pfeil_16 again; the first hit wins.
                if (_zeichen.TryGetValue(name + "_" + größe, out zeichen)) return zeichen;
            }
            return 0;
        }

        /// <summary>Unter Mono sieht der Textsatz nur Schriften, die vor dem ersten gezeichneten Text
        /// bei fontconfig angemeldet sind: die Symbolschrift wird daher schon beim Laden der Bibliothek geladen.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Vorladen()
        {
            // Other platforms load on first use instead.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Laden();
        }

        [DllImport("libfontconfig.so.1")]
        private static extern bool FcConfigAppFontAddFile(IntPtr konfiguration, string datei);

        private static bool Laden()
        {
            lock (Sperre)
            {
                // No retry after the first attempt: a failed load keeps returning false.
                if (_zeichen != null) return _familie != null;
                // Set before the try, so even a failure leaves it non-null.
                _zeichen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    Assembly anwendung = typeof(Symbole).Assembly;
                    using (Stream karte = anwendung.GetManifestResourceStream("PribeNex.Symbole.Fluent-Regular.map"))
                    using (StreamReader lesen = new StreamReader(karte))
                    {
                        string zeile;
                        while ((zeile = lesen.ReadLine()) != null)
                        {
                            int trenn = zeile.IndexOf('=');
                            // Each line has the form name=hex; lines without '=' or starting with
                            // it are skipped, and a repeated name keeps its last value.
                            if (trenn > 0)
                                _zeichen[zeile.Substring(0, trenn)] = int.Parse(zeile.Substring(trenn + 1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }

                    byte[] schrift;
                    using (Stream stream = anwendung.GetManifestResourceStream("PribeNex.Symbole.FluentSystemIcons-Regular.ttf"))
                    using (MemoryStream merker = new MemoryStream())
                    {
                        stream.CopyTo(merker);
                        schrift = merker.ToArray();
                    }
                    // AddMemoryFont takes a pointer to unmanaged memory, so the bytes are copied
                    // there first.
                    IntPtr adresse = Marshal.AllocCoTaskMem(schrift.Length);
                    Marshal.Copy(schrift, 0, adresse, schrift.Length);
                    _sammlung = new PrivateFontCollection();
                    _sammlung.AddMemoryFont(adresse, schrift.Length);
                    _familie = _sammlung.Families[0];
                    // Unter libgdiplus (Mono auf Linux) zeichnet eine Schrift aus dem Speicher nur
                    // Ersatzkästchen: dort wird sie bei fontconfig angemeldet und über ihren Namen geholt.
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        string datei = Path.Combine(Path.GetTempPath(), "PribeNex-" + _familie.Name + ".ttf");
                        // The file name follows the family name and stays the same across runs; an
                        // existing file of differing length is rewritten.
                        if (!File.Exists(datei) || new FileInfo(datei).Length != schrift.Length) File.WriteAllBytes(datei, schrift);
                        FcConfigAppFontAddFile(IntPtr.Zero, datei);
                        // Re-created by name so libgdiplus finds it through fontconfig instead of
                        // using the memory font.
                        _familie = new FontFamily(_familie.Name);
                    }
                }
                catch (Exception)
                {
                    // Any failure, such as a missing resource, leaves the font unavailable; the
                    // map keeps whatever was read before.
                    _familie = null;
                }
                return _familie != null;
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Kennzeichnet den Modulinitialisierer; .NET Framework 4.8 bringt dieses Attribut nicht mit.</summary>
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
