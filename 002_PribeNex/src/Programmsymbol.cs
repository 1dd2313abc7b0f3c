// Zentrales Symbol fuer die gesamte Werkzeugsammlung.
//
// VERDRAHTUNG — eine einzige Zeile je Programm, sonst nichts:
//
//   using PribeNex;
//   Programmsymbol.Setzen(this);          // Titelleiste + Alt-Tab
//
//   Programmsymbol.Bild(96)               // fuer ein Vollbild
//   Programmsymbol.Bild(256)              // in voller Aufloesung
//   Programmsymbol.InGroesse(new Size(32,32))   // Symbolleiste

using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Static holder for the program icon; both the Icon and the raw .ico bytes are read at most
    /// once per process through Lazy, and every failure ends in null rather than an exception.
    /// </summary>
    public static class Programmsymbol
    {
        // Der Name der eingebetteten Ressource.
        public const string Ressourcenname = "Programmsymbol.ico";

        private static readonly Lazy<Icon> symbol =
            new Lazy<Icon>(Laden);

        /// <summary>
        /// Laden and Bild both read these bytes, so the resource stream is opened only once even
        /// when both are used.
        /// </summary>
        private static readonly Lazy<byte[]> eingebettet =
            new Lazy<byte[]>(LeseEingebettet);

        // Das Symbol selbst.
        public static Icon Symbol => symbol.Value;

        // Titelleiste, Alt-Tab und Taskleiste.
        public static void Setzen(Form form)
        {
            Icon s = Symbol;
            if (form != null && s != null)
                form.Icon = s;
        }

        // In gewuenschter Groesse — fuer Symbolleiste, Menue, Notfenster.
        public static Icon InGroesse(Size groesse)
        {
            Icon s = Symbol;
            // The returned Icon is a new object each call; the caller owns it and should dispose
            // it.
            return s == null ? null : new Icon(s, groesse);
        }

        // Bitmap in einer bestimmten Kantenlaenge.
        //
        // Die .ico-Datei enthaelt mehrere Fassungen. Wir suchen die EINE,
        // die am naechsten passt — ein 96er-Bild
        // wird nicht aus einem 16er-Bild aufgeblasen, sondern kommt aus der
        // grossen Fassung. Genau dafuer gibt es die mehreren Groessen.
        public static Bitmap Bild(int groesse)
        {
            // Null bytes (resource missing) or a non-positive edge length give null, never an
            // exception.
            byte[] daten = eingebettet.Value;
            if (daten == null || groesse <= 0)
                return null;

            // Truncated or corrupt .ico data makes BesteFassung throw; the catch turns that into
            // null as well.
            try
            {
                using (Image quelle = BesteFassung(daten, groesse))
                {
                    if (quelle == null)
                        return null;

                    // Always square: the chosen frame is drawn stretched to groesse x groesse, so
                    // a 48 frame for Bild(40) is scaled down to 40.
                    Bitmap ziel = new Bitmap(groesse, groesse);
                    using (Graphics g = Graphics.FromImage(ziel))
                    {
                        g.InterpolationMode =
                            System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode =
                            System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(quelle, 0, 0, groesse, groesse);
                    }
                    return ziel;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ----- Laden --------------------------------------------------

        private static byte[] LeseEingebettet()
        {
            try
            {
                // The entry assembly can be null, for example when hosted by a designer; the ?.
                // then yields a null stream, handled below.
                using (Stream s = Assembly.GetEntryAssembly()
                    ?.GetManifestResourceStream(Ressourcenname))
                {
                    if (s == null)
                        return null;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Sucht im .ico die kleinste Fassung, die mindestens die gewuenschte
        // Groesse hat; gibt es keine, die groesste. Ist diese ein PNG-Rahmen,
        // liefert sie dessen Bild zurueck, sonst die Icon-Fassung.
        private static Image BesteFassung(byte[] daten, int groesse)
        {
            // The ICO header is 6 bytes; the frame count is the little-endian word at offset 4.
            int anzahl = BitConverter.ToUInt16(daten, 4);

            int beste = -1;            // das kleinste, das gross genug ist
            int besteKante = 0;
            int groessteKante = 0;     // Kantenlaenge des groessten ueberhaupt
            int groesste = -1;         // das groesste ueberhaupt

            for (int i = 0; i < anzahl; i++)
            {
                // Verzeichniseintrag: 16 Bytes ab Offset 6.
                int breite = daten[6 + 16 * i];
                // A width byte of 0 means 256 in the ICO format, since one byte only reaches 255.
                if (breite == 0)
                    breite = 256;

                // With frames 16, 32, 48, 256 and groesse 40, this keeps 48: the smallest frame
                // not smaller than the request.
                if (breite >= groesse && (beste < 0 || breite < besteKante))
                {
                    beste = i;
                    besteKante = breite;
                }

                if (breite > groessteKante)
                {
                    groesste = i;
                    groessteKante = breite;
                }
            }

            // If every frame is smaller than requested, the largest is taken and scaled up in
            // Bild.
            int nimm = beste >= 0 ? beste : groesste;
            if (nimm < 0)
                return null;

            // Laenge und Ort des gewaehlten Bildes.
            int laenge = BitConverter.ToInt32(daten, 6 + 16 * nimm + 8);
            // Bytes 8 to 11 of a directory entry hold the frame's byte length, bytes 12 to 15 its
            // offset from the start of the file.
            int ort    = BitConverter.ToInt32(daten, 6 + 16 * nimm + 12);

            // Liegt dort ein PNG-Rahmen, laesst er sich unveraendert
            // weitergeben.
            if (daten[ort] == 0x89 && daten[ort + 1] == 0x50 &&
                daten[ort + 2] == 0x4E && daten[ort + 3] == 0x47)
            {
                using (MemoryStream pngFluss =
                    new MemoryStream(daten, ort, laenge))
                using (Image rohesPng = Image.FromStream(pngFluss))
                {
                    // Aus dem Fluss gelesene GDI+-Bilder koennen nach dem
                    // Schliessen des Streams an ihn gebunden bleiben.
                    return new Bitmap(rohesPng);
                }
            }

            // Die genaue Pixelbreite der gewaehlten Fassung anfordern,
            // damit GDI+ nicht raten muss.
            int pixelGroesse = (besteKante > 0 && nimm == beste)
                ? besteKante
                : groessteKante;

            // The Icon constructor with a size picks the frame itself from the full file; passing
            // the exact width steers it to the frame chosen above.
            using (MemoryStream ms = new MemoryStream(daten))
            using (Icon quelle = new Icon(ms, pixelGroesse, pixelGroesse))
                return quelle.ToBitmap();
        }

        // Symbol aus der eingebetteten Ressource laden, sonst das der
        // Programmdatei nehmen.
        private static Icon Laden()
        {
            try
            {
                byte[] daten = eingebettet.Value;
                if (daten != null)
                {
                    using (MemoryStream ms = new MemoryStream(daten))
                        return new Icon(ms);
                }
            }
            catch (Exception)
            {
                // Faellt auf das Symbol der Programmdatei zurueck.
            }

            try
            {
                // Second source: the icon embedded in the executable; if that fails too, Symbol is
                // null and Setzen leaves the form unchanged.
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
