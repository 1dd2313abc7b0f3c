namespace PribeNex
{
    /// <summary>
    /// Die Beschriftungen der Knöpfe in <see cref="Meldung"/>; deutsche Vorgaben, jede einzeln
    /// ersetzbar (z. B. für eine andere Sprache).
    /// </summary>
    public sealed class Meldungstexte
    {
        public string Ok = "OK";
        public string Ja = "Ja";
        public string Nein = "Nein";
        public string Abbrechen = "Abbrechen";
        public string Wiederholen = "Wiederholen";
        /// <summary>Der Knopf für <see cref="System.Windows.Forms.DialogResult.Abort"/>.</summary>
        public string Beenden = "Beenden";
        public string Ignorieren = "Ignorieren";
        /// <summary>Der einzige Knopf einer Erklärung.</summary>
        public string Schliessen = "Schließen";
    }
}
