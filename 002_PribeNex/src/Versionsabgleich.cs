using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace PribeNex
{
    // Prueft beim Anzeigen eines Fensters, ob unter dieser Adresse eine neuere
    // Programmfassung liegt. Es wird nur verglichen, nichts heruntergeladen.
    public static class Versionsabgleich
    {
        // JSON mit der neuesten Versionsnummer unter den angegebenen Adressen.
        // Beispiel:
        //
        //   {
        //     "programmname": { "version": "1.x.y.z", "produktseite": "..." }
        //   }
        public const string Adresse =
            "https://updates.example/downloads/versionen.json";

        public sealed class NeueVersion
        {
            public Version Version { get; set; }
            public string  Produktseite { get; set; }
        }

        // Den Server befragen. Liefert die neuere Fassung zurueck, sonst
        // null — wo der Server fehlt, hakt oder eine Angabe unverstaendlich
        // ist, faellt der Abgleich stillschweigend aus.
        public static async Task<NeueVersion> PruefeAsync(string programm,
            Version eigene, string adresse = Adresse)
        {
            try
            {
                // TLS 1.2 zulassen, sofern nicht die Systemvorgabe gilt.
                if (ServicePointManager.SecurityProtocol !=
                    SecurityProtocolType.SystemDefault)
                    ServicePointManager.SecurityProtocol |=
                        SecurityProtocolType.Tls12;

                using (HttpClient client = new HttpClient())
                {
                    // Without this limit a hanging server would hold the check for the HttpClient
                    // default of 100 seconds.
                    client.Timeout = TimeSpan.FromSeconds(8);

                    // Die Zeitangabe haengt an der Adresse, damit kein
                    // Zwischenspeicher antwortet.
                    string abfrage = adresse + "?t=" + DateTime.UtcNow.Ticks;
                    string json = await client.GetStringAsync(abfrage)
                        .ConfigureAwait(false);

                    JObject wurzel = JObject.Parse(json);
                    JToken eigenes = wurzel[programm];
                    Version version;
                    // A missing program entry or an unreadable version string counts as "nothing
                    // newer", not as an error.
                    if (eigenes == null ||
                        !Version.TryParse((string)eigenes["version"], out version))
                        return null;

                    // Ungleich genuegt nicht: Eine AELTERE Zahl soll nicht
                    // als "neu" gezeigt werden. Verglichen wird vierstellig; fehlt
                    // eine Stelle (-1), zaehlt sie als null.
                    if (Vierstellig(version) <= Vierstellig(eigene))
                        return null;

                    return new NeueVersion
                    {
                        Version       = version,
                        Produktseite  = (string)eigenes["produktseite"]
                    };
                }
            }
            catch (Exception)
            {
                // Der Abgleich ist Zugabe: jeder Fehler — kein Netz, kein
                // Json, kein Server — laesst das Programm gleich starten.
                return null;
            }
        }

        // Beim Anzeigen des Fensters abgleichen und im Erfolgsfall
        // benachrichtigen, sofern das Fenster noch offen ist.
        public static void BeimAnzeigen(Form form, string programm,
            Version eigene, Action<NeueVersion> gefunden)
        {
            form.Shown += async (s, e) =>
            {
                // PruefeAsync catches everything, so this async void handler cannot throw out of
                // the Shown event.
                NeueVersion neu = await PruefeAsync(programm, eigene);
                // The form may have been closed while the request was running; then the callback
                // is skipped.
                if (neu != null && !form.IsDisposed)
                    gefunden(neu);
            };
        }

        private static Version Vierstellig(Version v)
        {
            return new Version(v.Major, v.Minor,
                Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }
    }
}
