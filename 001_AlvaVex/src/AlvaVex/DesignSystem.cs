using System.Drawing;
using System.Windows.Forms;

namespace AlvaVex
{
    /// <summary>
    /// Zentrale Designdefinitionen für AlvaVex.
    /// Definiert Farben, Schriftarten und Spacing-Werte für konsistentes UI.
    /// </summary>
    public static class DesignSystem
    {
        // ==================== SCHRIFTGRÖSSEN ====================
        public const float FONT_SIZE_TITLE = 14f;
        /// <summary>
        /// Sizes are in points, the default unit of the Font constructor used below.
        /// </summary>
        public const float FONT_SIZE_SUBTITLE = 11f;
        public const float FONT_SIZE_BODY = 9f;
        public const float FONT_SIZE_SMALL = 8f;

        // ==================== SCHRIFTFAMILIEN ====================
        public const string FONT_FAMILY = "Segoe UI";           // Standard-Schrift
        /// <summary>
        /// A monospaced family is used so that code columns line up.
        /// </summary>
        public const string FONT_FAMILY_CODE = "Consolas";     // Für Code-Anzeige

        // ==================== SPACING ====================
        public const int SPACING_LARGE = 20;
        /// <summary>
        /// Spacing values are in pixels and are meant for margins and padding between controls.
        /// </summary>
        public const int SPACING_NORMAL = 12;
        public const int SPACING_SMALL = 8;

        // ==================== HELPER METHODS ====================

        /// <summary>
        /// Erstellt eine Font mit den Standard-Einstellungen für Titel.
        /// </summary>
        public static Font GetTitleFont()
        {
            // Every call creates a new Font. Font is IDisposable, so the caller or the control it
            // is assigned to owns it.
            return new Font(FONT_FAMILY, FONT_SIZE_TITLE, FontStyle.Bold);
        }

        /// <summary>
        /// Erstellt eine Font mit den Standard-Einstellungen für Untertitel.
        /// </summary>
        public static Font GetSubtitleFont()
        {
            return new Font(FONT_FAMILY, FONT_SIZE_SUBTITLE, FontStyle.Bold);
        }

        /// <summary>
        /// Erstellt eine Font mit den Standard-Einstellungen für Body-Text.
        /// </summary>
        public static Font GetBodyFont()
        {
            return new Font(FONT_FAMILY, FONT_SIZE_BODY, FontStyle.Regular);
        }

        /// <summary>
        /// Erstellt eine Font mit den Standard-Einstellungen für kleinen Text.
        /// </summary>
        public static Font GetSmallFont()
        {
            return new Font(FONT_FAMILY, FONT_SIZE_SMALL, FontStyle.Regular);
        }

        /// <summary>
        /// Erstellt eine Font für Code-Anzeige.
        /// </summary>
        public static Font GetCodeFont()
        {
            return new Font(FONT_FAMILY_CODE, FONT_SIZE_BODY, FontStyle.Regular);
        }

        /// <summary>
        /// Styled einen Button als primären Button.
        /// </summary>
        public static void StyleButtonPrimary(Button button, string symbol = null)
        {
            button.Font = GetBodyFont();
            // Knopffarben is a static readonly field declared below. Static field initializers run
            // in textual order before any static method can run, so it is already set here.
            PribeNex.Knopfstil.Anwenden(button, symbol, PribeNex.Knopfart.Haupt, Knopffarben);
        }

        /// <summary>
        /// Styled einen Button als sekundären Button.
        /// </summary>
        public static void StyleButtonSecondary(Button button, string symbol = null)
        {
            button.Font = GetBodyFont();
            PribeNex.Knopfstil.Anwenden(button, symbol, PribeNex.Knopfart.Neben, Knopffarben);
        }

        /// <summary>
        /// Styled einen Button als Gefahr-Button (Löschen, etc).
        /// </summary>
        public static void StyleButtonDanger(Button button, string symbol = null)
        {
            button.Font = GetBodyFont();
            PribeNex.Knopfstil.Anwenden(button, symbol, PribeNex.Knopfart.Gefahr, Knopffarben);
        }

        /// <summary>
        /// Styled einen Button als dezenten, neutralen Button (geringe Relevanz).
        /// </summary>
        public static void StyleButtonNeutral(Button button, string symbol = null)
        {
            button.Font = GetBodyFont();
            // Shares the outlined style with the secondary button. Only the method name tells the
            // two apart.
            PribeNex.Knopfstil.Anwenden(button, symbol, PribeNex.Knopfart.Neben, Knopffarben);
        }

        /// <summary>
        /// Styled einen Label als Titel.
        /// </summary>
        public static void StyleLabelAsTitle(Label label)
        {
            label.Font = GetTitleFont();
            // TEXT_PRIMARY is the same dark grey as BG_DARK, so titles on a BG_DARK background
            // would not be readable.
            label.ForeColor = TEXT_PRIMARY;
        }

        /// <summary>
        /// Styled einen Label als Untertitel.
        /// </summary>
        public static void StyleLabelAsSubtitle(Label label)
        {
            label.Font = GetSubtitleFont();
            label.ForeColor = TEXT_PRIMARY;
        }

        /// <summary>
        /// Styled einen Label als Body-Text.
        /// </summary>
        public static void StyleLabelAsBody(Label label)
        {
            label.Font = GetBodyFont();
            label.ForeColor = TEXT_SECONDARY;
        }

        // ==================== FARBEN ====================
        public static readonly Color PRIMARY_COLOR = Color.FromArgb(33, 150, 243);        // Blau
        /// <summary>
        /// The light and dark variants are lighter and darker shades of PRIMARY_COLOR for hover and
        /// pressed states.
        /// </summary>
        public static readonly Color PRIMARY_LIGHT = Color.FromArgb(66, 165, 245);
        public static readonly Color PRIMARY_DARK = Color.FromArgb(25, 118, 210);

        public static readonly Color SUCCESS_COLOR = Color.FromArgb(76, 175, 80);         // Grün
        public static readonly Color ERROR_COLOR = Color.FromArgb(244, 67, 54);           // Rot
        public static readonly Color WARNING_COLOR = Color.FromArgb(255, 193, 7);         // Amber
        public static readonly Color NEUTRAL_COLOR = Color.FromArgb(158, 158, 158);       // Grau

        public static readonly Color BG_LIGHT = Color.FromArgb(245, 245, 245);            // Hintergrund
        public static readonly Color BG_WHITE = Color.White;
        public static readonly Color BG_DARK = Color.FromArgb(33, 33, 33);

        /// <summary>
        /// Text colours get lighter with falling importance: primary, then secondary, then hint.
        /// </summary>
        public static readonly Color TEXT_PRIMARY = Color.FromArgb(33, 33, 33);
        public static readonly Color TEXT_SECONDARY = Color.FromArgb(117, 117, 117);
        public static readonly Color TEXT_HINT = Color.FromArgb(189, 189, 189);

        // Palette für Schaltflächen; gefährliche Aktionen erscheinen in Rot.
        private static readonly PribeNex.Knopffarben Knopffarben = PribeNex.Farbschema.Mitwechseln(new PribeNex.Knopffarben
        {
            Akzent = PRIMARY_DARK,
            AkzentDunkel = Color.FromArgb(21, 101, 192),
            Gefahr = Color.FromArgb(211, 47, 47),
            GefahrDunkel = Color.FromArgb(183, 28, 28)
        });
    }
}
