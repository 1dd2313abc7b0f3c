/*
 * Declares shared enumerations for log levels, button kinds, message kinds, the state of a
 * portable setup and the modes of the license dialog; no member has an explicit value, so each
 * takes its position from zero.
 */
namespace PribeNex
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        /// <summary>
        /// None is declared last, so it has the highest value, 4.
        /// </summary>
        None
    }
    public enum Knopfart
    {
        Haupt,
        Neben,
        Gefahr,
        Erfolg
    }
    public enum Meldungsart
    {
        Hinweis,
        Frage,
        Warnung,
        Fehler,
        Erklaerung
    }
    public enum PortabelStatus
    {
        Gueltig,
        Fehlt,
        Beschaedigt,
        AnderesProgramm,
        AndereAnmeldung,
        Abgelaufen
    }
    public enum LizenzDialogModus
    {
        LizenzGueltigVollversion,
        LizenzGueltigTestversion,
        LizenzAbgelaufen,
        LizenzNichtGefunden,
        RegistrierungErfolgreich,
        RegistrierungFehlgeschlagen,
        ProduktUnbekannt,
        Kommunikationsfehler,
        LizenzUngueltig
    }
}
