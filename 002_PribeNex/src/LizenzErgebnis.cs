using System;
using System.Net.Http;
using System.Windows.Forms;
using PribeNex;
using Newtonsoft.Json;

namespace PribeNex
{
    /// <summary>
    /// Liefert der Online-Lizenzprüfung ein zusammenfassendes Ergebnis, das jedes Programm
    /// selbst auswertet und darstellt.
    /// </summary>
    public class LizenzErgebnis
    {
        /// <summary>True, wenn die Lizenz gültig ist.</summary>
        public bool IstGueltig { get; set; }

        /// <summary>True, wenn der Server eine Testlizenz meldet.</summary>
        public bool IstTestversion { get; set; }

        /// <summary>Lizenzstatus laut Server.</summary>
        public string LizenzStatus { get; set; }

        /// <summary>Ablaufdatum, leer bedeutet unbegrenzt.</summary>
        public DateTime? GueltigBis { get; set; }

        /// <summary>Produktname zur Anzeige.</summary>
        public string ProduktName { get; set; }

        /// <summary>E-Mail des Eintrags.</summary>
        public string Email { get; set; }

        /// <summary>Begründung bei ungültigem Ergebnis.</summary>
        public string Grund { get; set; }

        /// <summary>Welche Meldung das Ergebnis begleitet.</summary>
        public LizenzDialogModus DialogModus { get; set; }
    }
}
