using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Decoded payload of a licence code, filled by Entschluessele. Code holds the cleaned code
    /// text the data came from.
    /// </summary>
    public sealed class PortabelLizenzDaten
    {
        public string Produkt;
        public string Name;
        public string Email;
        public string Kennung;
        public string Lizenzschluessel;
        public byte[] Datenschluessel;
        public DateTime Ausgestellt;
        public DateTime? GueltigBis;
        public string Code;
    }

    /// <summary>
    /// Server reply to FreischaltenAsync. Status is "fehler" when the reply was not usable JSON or
    /// had no status.
    /// </summary>
    public sealed class PortabelAntwort
    {
        public string Status;
        public string Lizenz;
        public string An;
        public string Grund;
    }

    public static class PortabelLizenz
    {
        // Server-Adressen
        public const string ServerAdresse = "https://api.lizenzdienst.example/portabel_freischalten.php";
        public const string MeldeAdresse = "https://api.lizenzdienst.example/portabel_melden.php";

        private const string ProgrammSchluessel = "YOUR_API_KEY";

        // Öffentlicher Prüfschlüssel - öffentlich einbaubar
        private const string SchluesselX = "Jn6pzy1rPUwPC3cEsb6qtiQFwS9hJxRKAN5aIYvRFZM=";
        private const string SchluesselY = "W/7fNisBakRha2Eld3agksux91TbM1RPZC+jbEB41+w=";

        /// <summary>
        /// 32-symbol alphabet that Anfragecode indexes with 5-bit values (0 to 31).
        /// </summary>
        private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Lowercased so the comparison with the payload's "k" field, which Entschluessele also
        /// lowercases, does not depend on how Windows reports case.
        /// </summary>
        public static string Kennung
        {
            get { return (Environment.UserDomainName + @"\" + Environment.UserName).ToLowerInvariant(); }
        }

        /// <summary>
        /// The application base directory, so the licence file travels with the program folder.
        /// </summary>
        public static string Programmordner
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string Dateipfad(string produkt)
        {
            return Path.Combine(Programmordner, produkt + ".lizenz");
        }

        /// <summary>
        /// A missing file gives Fehlt and an unreadable file gives Beschaedigt. Otherwise the
        /// status comes from PruefeCode.
        /// </summary>
        public static PortabelStatus Pruefe(string produkt, out PortabelLizenzDaten daten)
        {
            daten = null;

            string pfad = Dateipfad(produkt);
            if (!File.Exists(pfad)) { return PortabelStatus.Fehlt; }

            string code;
            try
            {
                code = File.ReadAllText(pfad, Encoding.ASCII);
            }
            catch
            {
                return PortabelStatus.Beschaedigt;
            }

            return PruefeCode(code, produkt, out daten);
        }

        /// <summary>
        /// Checks run in order and the first failure wins. daten stays non-null for every status
        /// except Beschaedigt, so callers can still show, for example, the product of a code made
        /// for another program.
        /// </summary>
        public static PortabelStatus PruefeCode(string code, string produkt, out PortabelLizenzDaten daten)
        {
            daten = Entschluessele(code);
            if (daten == null) { return PortabelStatus.Beschaedigt; }

            if (!string.Equals(daten.Produkt, produkt, StringComparison.OrdinalIgnoreCase))
            {
                return PortabelStatus.AnderesProgramm;
            }
            if (!string.Equals(daten.Kennung, Kennung, StringComparison.OrdinalIgnoreCase))
            {
                return PortabelStatus.AndereAnmeldung;
            }
            if (daten.GueltigBis != null)
            {
                // Only the date part is compared, so a licence stays Gueltig through its last day
                // and turns Abgelaufen from the following day. A code without "g" never expires.
                if (DateTime.Today > daten.GueltigBis.Value.Date)
                {
                    return PortabelStatus.Abgelaufen;
                }
            }
            return PortabelStatus.Gueltig;
        }

        /// <summary>
        /// The code is stored without validation. The ".alt" backup is overwritten each time, so
        /// only the most recent previous file is kept.
        /// </summary>
        public static void Speichere(string produkt, string code)
        {
            string pfad = Dateipfad(produkt);

            // Alte Lizenzdatei sichern, nicht löschen
            if (File.Exists(pfad))
            {
                File.Copy(pfad, pfad + ".alt", true);
            }

            // The cleaned code contains only letters, digits, '-', '_' and '.', which fits the
            // ASCII encoding used by Pruefe.
            File.WriteAllText(pfad, Bereinige(code), Encoding.ASCII);
        }

        /// <summary>Lizenzcode lesen und ECDSA-Signatur prüfen.</summary>
        public static PortabelLizenzDaten Entschluessele(string code)
        {
            try
            {
                // Cleaning first removes spaces and line breaks from a pasted code before
                // splitting it at the first '.' into payload and signature.
                code = Bereinige(code);

                int trenner = code.IndexOf('.');
                // A missing dot gives -1 and a leading dot gives 0, and both mean there is no
                // payload.
                if (trenner <= 0) return null;

                byte[] nutzdaten = Base64Url(code.Substring(0, trenner));
                byte[] signatur = Base64Url(code.Substring(trenner + 1));

                // A P-256 signature in the form VerifyData checks is 64 bytes, r and s with 32
                // bytes each. The signature is checked before the JSON is parsed, so unsigned data
                // is never interpreted.
                if (signatur.Length != 64 || !SignaturStimmt(nutzdaten, signatur)) return null;

                Newtonsoft.Json.Linq.JObject v =
                    Newtonsoft.Json.Linq.JObject.Parse(Encoding.UTF8.GetString(nutzdaten));

                // A missing or other version gives null or a different number, and the code is
                // rejected.
                if ((int?)v["v"] != 1) return null;

                // Each field uses a one-letter JSON key, and missing strings become empty. Kennung
                // is lowercased to match the Kennung property.
                var daten = new PortabelLizenzDaten
                {
                    Produkt = (string)v["p"] ?? string.Empty,
                    Name = (string)v["n"] ?? string.Empty,
                    Email = (string)v["e"] ?? string.Empty,
                    Kennung = (((string)v["k"]) ?? string.Empty).ToLowerInvariant(),
                    Lizenzschluessel = (string)v["l"] ?? string.Empty,
                    Datenschluessel = Convert.FromBase64String((string)v["d"] ?? string.Empty),
                    Ausgestellt = Datum((string)v["a"]) ?? DateTime.MinValue,
                    GueltigBis = Datum((string)v["g"]),
                    Code = code
                };

                // The data key must decode to exactly 32 bytes. A missing "d" decodes to an empty
                // array and the code is rejected.
                return daten.Datenschluessel.Length == 32 ? daten : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the public key from the two coordinate constants on P-256 and verifies the
        /// payload's SHA-256 signature.
        /// </summary>
        private static bool SignaturStimmt(byte[] nutzdaten, byte[] signatur)
        {
            System.Security.Cryptography.ECParameters parameter =
                new System.Security.Cryptography.ECParameters();
            parameter.Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256;
            parameter.Q = new System.Security.Cryptography.ECPoint
            {
                X = Convert.FromBase64String(SchluesselX),
                Y = Convert.FromBase64String(SchluesselY)
            };

            using (System.Security.Cryptography.ECDsa dsa =
                System.Security.Cryptography.ECDsa.Create(parameter))
            {
                return dsa.VerifyData(nutzdaten, signatur,
                    System.Security.Cryptography.HashAlgorithmName.SHA256);
            }
        }

        #region Anmeldung und Onlinefreischaltung

        /// <summary>Anfragecode der Anmeldung.</summary>
        public static string Anfragecode()
        {
            // Encodes the UTF-8 account name plus one check byte taken from the first byte of its
            // SHA-256 hash. For example, a 3-byte name gives 4 bytes or 32 bits, padded to 35,
            // which is 7 symbols printed as "XXXX-XXX".
            byte[] ansicht = Encoding.UTF8.GetBytes(Kennung);
            byte[] pruefsumme;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                pruefsumme = sha.ComputeHash(ansicht);
            }

            byte[] daten = new byte[ansicht.Length + 1];
            Buffer.BlockCopy(ansicht, 0, daten, 0, ansicht.Length);
            daten[ansicht.Length] = pruefsumme[0];

            StringBuilder bits = new StringBuilder();
            foreach (byte b in daten)
            {
                bits.Append(Convert.ToString(b, 2).PadLeft(8, '0'));
            }
            while (bits.Length % 5 != 0) bits.Append('0');

            StringBuilder text = new StringBuilder();
            for (int i = 0; i < bits.Length; i += 5)
            {
                // Puts a dash before symbols 4, 8, 12 and so on, so the code reads in groups of
                // four.
                if (i > 0 && (i / 5) % 4 == 0) text.Append('-');
                text.Append(Crockford[Convert.ToInt32(bits.ToString(i, 5), 2)]);
            }
            return text.ToString();
        }

        /// <summary>Lizenz-Service anfragen. Ergebnis: Lizenzcode oder abgelehnt mit Grund.</summary>
        public static async System.Threading.Tasks.Task<PortabelAntwort> FreischaltenAsync(
            string produkt, string name, string email)
        {
            // The |= adds TLS 1.2 to the process-wide protocol setting while keeping the protocols
            // already enabled.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12;

            Newtonsoft.Json.Linq.JObject
                v = new Newtonsoft.Json.Linq.JObject
                {
                    ["key"] = ProgrammSchluessel,
                    ["produktname"] = produkt,
                    ["kunde_name"] = name,
                    ["kunde_email"] = email,
                    ["kennung"] = Kennung,
                    ["genutzte_version"] = Anwendung.Programmversion,
                    ["weg"] = "programm"
                };

            // Uses the system proxy with the logged-on user's credentials. Disposing the
            // HttpClient also disposes this handler.
            System.Net.Http.HttpClientHandler handler = new System.Net.Http.HttpClientHandler
            {
                UseProxy = true,
                DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials
            };

            using (System.Net.Http.HttpClient client =
                new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) })
            using (System.Net.Http.StringContent inhalt =
                new System.Net.Http.StringContent(v.ToString(),
                    System.Text.Encoding.UTF8, "application/json"))
            using (System.Net.Http.HttpResponseMessage antwort =
                await client.PostAsync(ServerAdresse, inhalt).ConfigureAwait(false))
            {
                // The body is read whatever the HTTP status is, because the server's JSON carries
                // its own status and reason. Network errors and the 20-second timeout are not
                // caught here and reach the caller.
                string text = await antwort.Content.ReadAsStringAsync().ConfigureAwait(false);

                Newtonsoft.Json.Linq.JObject j;
                try
                {
                    j = Newtonsoft.Json.Linq.JObject.Parse(text);
                }
                catch
                {
                    return new PortabelAntwort
                    {
                        Status = "fehler",
                        Grund = "Der Lizenzserver hat unerwartet geantwortet (HTTP " +
                            ((int)antwort.StatusCode) + ")."
                    };
                }

                // A JSON reply without "status" counts as "fehler". The other fields stay null
                // when absent.
                return new PortabelAntwort
                {
                    Status = (string)j["status"] ?? "fehler",
                    Lizenz = (string)j["lizenz"],
                    An = (string)j["an"],
                    Grund = (string)j["grund"]
                };
            }
        }

        /// <summary>Nutzung melden.</summary>
        public static async System.Threading.Tasks.Task MeldeAsync(string produkt)
        {
            // Fire-and-report: the reply is disposed unread, so the server's answer does not
            // change anything. Errors and the 10-second timeout reach the caller.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12;

            Newtonsoft.Json.Linq.JObject v =
                new Newtonsoft.Json.Linq.JObject
                {
                    ["key"] = ProgrammSchluessel,
                    ["produktname"] = produkt,
                    ["kennung"] = Kennung,
                    ["genutzte_version"] = Anwendung.Programmversion
                };

            System.Net.Http.HttpClientHandler handler = new System.Net.Http.HttpClientHandler
            {
                UseProxy = true,
                DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials
            };

            using (System.Net.Http.HttpClient client =
                new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) })
            using (System.Net.Http.StringContent inhalt =
                new System.Net.Http.StringContent(v.ToString(),
                    System.Text.Encoding.UTF8, "application/json"))
            using (await client.PostAsync(MeldeAdresse, inhalt).ConfigureAwait(false)) { }
        }

        #endregion

        #region Hilfsfunktionen

        /// <summary>
        /// Drops every character except letters, digits, '-', '_' and '.'. Null becomes an empty
        /// string, which Entschluessele then rejects.
        /// </summary>
        private static string Bereinige(string code)
        {
            StringBuilder rein = new StringBuilder();
            string quelle = code ?? string.Empty;
            for (int i = 0; i < quelle.Length; i++)
            {
                char z = quelle[i];
                if (char.IsLetterOrDigit(z) || z == '-' || z == '_' || z == '.') rein.Append(z);
            }
            return rein.ToString();
        }

        /// <summary>
        /// Converts Base64url back to standard Base64 and restores the padding, for example "YQ"
        /// becomes "YQ==". A length that leaves a remainder of 1 is invalid and throws, and
        /// Entschluessele catches that.
        /// </summary>
        private static byte[] Base64Url(string text)
        {
            string b64 = text.Replace('-', '+').Replace('_', '/');
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
            }
            return Convert.FromBase64String(b64);
        }

        /// <summary>
        /// Accepts only the exact invariant form "yyyy-MM-dd". Null or any other form gives null,
        /// which for Ausgestellt becomes DateTime.MinValue.
        /// </summary>
        private static DateTime? Datum(string text)
        {
            DateTime wert;
            if (!DateTime.TryParseExact(text ?? string.Empty, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out wert)) return null;
            return wert;
        }

        #endregion
    }
}
