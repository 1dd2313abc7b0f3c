/*
 * Registers and checks online licences for the running product. It keeps a local record under
 * HKEY_CURRENT_USER\SOFTWARE\PribeNex820_Lizenz\<product> as Base64 of AES-encrypted
 * "email|product|hwid|status". RegistriereNeueLizenzAsync posts to the registration endpoint and
 * on success saves that record with status "aktiv". PruefeLizenzAsync reads the record, looks up
 * the product id from the server's product list, posts a check and maps the JSON reply to a
 * LizenzErgebnis with a DialogModus. The product name comes from the assembly file name, and the
 * AES instance is read from lizenzconfig.bin beside the assembly, so saving and loading must use
 * the same executable name and file.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using Microsoft.Win32;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Text;

namespace PribeNex
{
    public static class OnlineLicenseManager
    {
        private const string API_URL = "https://api.lizenzdienst.example/lizenz_check.php";
        private const string API_KEY = "YOUR_API_KEY";
        private const string RegistryPath = @"SOFTWARE\PribeNex820_Lizenz";
        private const string LizenzKonfigPfad = "lizenzconfig.bin";

        /// <summary>
        /// Combines the directory returned by Self.GetAssemblyDirectoryName with the file name, so
        /// the path follows the assembly's location rather than the working directory.
        /// </summary>
        public static string LizenzKonfigPfadVoll => Path.Combine(Self.GetAssemblyDirectoryName(), LizenzKonfigPfad);

        #region AES
        /// <summary>
        /// Reads a new instance from the file on every call. SpeichereLizenzInfo and LadeLizenzInfo
        /// both go through it, so a record can only be decrypted with the same configuration file
        /// that encrypted it.
        /// </summary>
        public static AesVerschluesselung LadeFixeAesInstanz()
        {
            return AesVerschluesselung.AesVerschluesselungAusDateiLesen(LizenzKonfigPfadVoll);
        }
        #endregion

        #region public bool RegistriereNeueLizenz()

        public static async Task<(bool Erfolg, string? Fehlertext)> RegistriereNeueLizenzAsync(string email)
        {
            // Built with the same expression as in SpeichereLizenzInfo, so the hwid sent here
            // matches the one later stored.
            string hwid = Self.GetMacAddress() + " - " + Self.GetMachineName();
            string produktName = Self.GetAssemblyFileNameWithoutExtension();

            await Self.GetPublicIpAsync();

            // Member names of the anonymous object become the JSON keys the endpoint reads.
            var registrierung = new
            {
                email = email,
                hwid = hwid,
                produkt_name = produktName,
                version = Anwendung.Programmversion,
                key = API_KEY
            };

            bool erfolg = false;
            string? lizenzschluessel = null;
            string? fehlertext = null;

            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(registrierung);

                using var client = new HttpClient();
                using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                string regUrl = "https://api.lizenzdienst.example/lizenz_benutzer_registrieren.php";
                var response = await client.PostAsync(regUrl, content);
                string resultJson = await response.Content.ReadAsStringAsync();

                var result = Newtonsoft.Json.Linq.JObject.Parse(resultJson);

                // The status is compared case-insensitively. A missing status yields null, which
                // is not "ok", so the error branch runs.
                if (result["status"]?.ToString()?.ToLowerInvariant() == "ok")
                {
                    erfolg = true;
                    lizenzschluessel = result["lizenz"]?.ToString();
                }
                else
                {
                    fehlertext = result["grund"]?.ToString() ?? "Unbekannter Fehler";
                }
            }
            catch (Exception ex)
            {
                fehlertext = "Fehler bei Registrierung: " + ex.Message;
            }

            // Only email and the status "aktiv" are stored, not the returned licence key. When the
            // server says ok without a licence, the method still reports success but saves
            // nothing.
            if (erfolg && !string.IsNullOrWhiteSpace(lizenzschluessel))
            {
                string neuerStatus = "aktiv";
                SpeichereLizenzInfo(email, neuerStatus);
            }
            return (erfolg, erfolg ? null : fehlertext);
        }

        #endregion

        #region public async Task<bool> PruefeLizenzAsync()


        /// <summary>
        /// Checks run in order, local record, then product id, then server, and the first failure
        /// returns early with its own DialogModus.
        /// </summary>
        public static async Task<LizenzErgebnis> PruefeLizenzAsync()
        {
            var info = LadeLizenzInfo();
            if (info == null)
            {
                return new LizenzErgebnis
                {
                    IstGueltig = false,
                    Grund = "Keine Lizenzinformationen gefunden",
                    DialogModus = LizenzDialogModus.LizenzNichtGefunden
                };
            }

            // This call sits before the try below, so an exception from it reaches the caller
            // instead of becoming Kommunikationsfehler.
            int? produktId = await HoleProduktIdAsync();
            if (produktId == null)
            {
                return new LizenzErgebnis
                {
                    IstGueltig = false,
                    Grund = "Produkt nicht bekannt",
                    DialogModus = LizenzDialogModus.ProduktUnbekannt
                };
            }

            // Sends the hwid stored at registration rather than recomputing it, so the server
            // compares against the registered value.
            var prüfung = new
            {
                email = info.Email,
                hwid = info.Hwid,
                produkt_id = produktId,
                version = Anwendung.Programmversion,
                key = API_KEY
            };

            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(prüfung);

                using var client = new HttpClient();
                using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await client.PostAsync(API_URL, content);
                string responseText = await response.Content.ReadAsStringAsync();

                // A non-success HTTP status is reported before any parsing, so an error page is
                // never treated as JSON.
                if (!response.IsSuccessStatusCode)
                {
                    return new LizenzErgebnis
                    {
                        IstGueltig = false,
                        Grund = $"Serverfehler ({response.StatusCode})",
                        DialogModus = LizenzDialogModus.Kommunikationsfehler
                    };
                }

                var result = Newtonsoft.Json.Linq.JObject.Parse(responseText);
                if (result["status"]?.ToString()?.ToLowerInvariant() != "ok")
                {
                    string grund = result["grund"]?.ToString() ?? "Unbekannter Fehler";
                    // The reason is lowercased first, so "Abgelaufen" maps to LizenzAbgelaufen.
                    // Any unlisted reason falls to Kommunikationsfehler, the same mode as the
                    // explicit "kommunikationsfehler" case.
                    var dialogModus = grund.ToLowerInvariant() switch
                    {
                        "abgelaufen" => LizenzDialogModus.LizenzAbgelaufen,
                        "nicht gefunden" => LizenzDialogModus.LizenzNichtGefunden,
                        "produkt nicht bekannt" => LizenzDialogModus.ProduktUnbekannt,
                        "kommunikationsfehler" => LizenzDialogModus.Kommunikationsfehler,
                        _ => LizenzDialogModus.Kommunikationsfehler
                    };

                    return new LizenzErgebnis
                    {
                        IstGueltig = false,
                        Grund = grund,
                        DialogModus = dialogModus
                    };
                }

                // Only "aktiv" and "test" are valid; any other status, including none, gives
                // LizenzUngueltig. Test licences give LizenzGueltigTestversion, active ones
                // LizenzGueltigVollversion; Lizenzstart accepts both with a log line and no reminder.
                string? status = result["lizenz_status"]?.ToString();
                bool istTest = status == "test";
                bool gueltig = status == "aktiv" || istTest;

                // GueltigBis uses DateTime.TryParse with the current culture and stays null when
                // the field is missing or does not parse.
                return new LizenzErgebnis
                {
                    IstGueltig = gueltig,
                    IstTestversion = istTest,
                    LizenzStatus = status,
                    Email = result["email"]?.ToString(),
                    ProduktName = result["produkt_id"]?.ToString(),
                    GueltigBis = DateTime.TryParse(result["gueltig_bis"]?.ToString(), out var datum) ? datum : (DateTime?)null,
                    DialogModus = gueltig ? (istTest ? LizenzDialogModus.LizenzGueltigTestversion : LizenzDialogModus.LizenzGueltigVollversion) : LizenzDialogModus.LizenzUngueltig
                };
            }
            catch (Exception ex)
            {
                // Failures in posting, reading or parsing all end here as Kommunikationsfehler
                // carrying the exception message.
                return new LizenzErgebnis
                {
                    IstGueltig = false,
                    Grund = "Kommunikationsfehler: " + ex.Message,
                    DialogModus = LizenzDialogModus.Kommunikationsfehler
                };
            }
        }

        #endregion

        #region public static async Task<LizenzErgebnis> PruefeLizenzAsync(string email)

        /// <summary>
        /// Not async: a mismatch returns a completed task at once, and a match hands back the
        /// parameterless check's task. The email comparison ignores case. The mismatch result
        /// leaves DialogModus at its default value.
        /// </summary>
        public static Task<LizenzErgebnis> PruefeLizenzAsync(string email)
        {
            var lokal = LadeLizenzInfo();
            if (lokal == null || !string.Equals(lokal.Email, email, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(new LizenzErgebnis
                {
                    IstGueltig = false,
                    Grund = "Lizenz nicht gefunden oder E-Mail stimmt nicht überein"
                });
            }

            return PruefeLizenzAsync();
        }

        #endregion
        /// <summary>
        /// Immutable holder for the four fields of a decrypted record, in the order they are
        /// stored.
        /// </summary>
        public class EmailKeyInfo
        {
            public string Email { get; }
            public string ProduktName { get; }
            public string Hwid { get; }
            public string? Lizenzstatus { get; }

            public EmailKeyInfo(string email, string produkt, string hwid, string? status)
            {
                Email = email;
                ProduktName = produkt;
                Hwid = hwid;
                Lizenzstatus = status;
            }
        }

        #region public static EmailKeyInfo? LadeLizenzInfo()

        /// <summary>
        /// Uses the current assembly's name, so it reads the same subkey that SpeichereLizenzInfo
        /// writes.
        /// </summary>
        public static EmailKeyInfo? LadeLizenzInfo() => LadeLizenzInfo(Self.GetAssemblyFileNameWithoutExtension());
        public static EmailKeyInfo? LadeLizenzInfo(string produktName)
        {
            try
            {
                string registryPfad = @"SOFTWARE\PribeNex820_Lizenz\" + produktName;

                using var key = Registry.CurrentUser.OpenSubKey(registryPfad);
                if (key == null)
                {
                    return null;
                }
                // A value of a non-string registry type gives null here and so reads as no
                // licence.
                var encryptedValue = key.GetValue("LizenzDaten") as string;
                key.Close();
                if (string.IsNullOrWhiteSpace(encryptedValue))
                {
                    return null;
                }

                // Invalid Base64 or a failed decryption throws and is turned into null by the
                // catch below.
                byte[] encrypted = Convert.FromBase64String(encryptedValue);
                string decrypted = LadeFixeAesInstanz().Entschluesseln(encrypted);

                // The record must split into exactly four parts. An email or hwid that contains
                // '|' yields more parts and the record is rejected.
                string[] parts = decrypted.Split('|');
                if (parts.Length != 4)
                {
                    return null;
                }

                return new EmailKeyInfo(parts[0], parts[1], parts[2], parts[3]);
            }
            catch
            {
                // Any error reads as having no local licence, so callers cannot tell a broken
                // record from a missing one.
                return null;
            }
        }

        #endregion

        #region public static void SpeichereLizenzInfo(string email, string status)

        /// <summary>
        /// CreateSubKey opens the key if it exists, so this overwrites any previous record for the
        /// product.
        /// </summary>
        public static void SpeichereLizenzInfo(string email, string status)
        {
            string hwid = Self.GetMacAddress() + " - " + Self.GetMachineName();
            string produktName = Self.GetAssemblyFileNameWithoutExtension();

            // The field order email, product, hwid, status matches the indices LadeLizenzInfo
            // reads back.
            string raw = $"{email}|{produktName}|{hwid}|{status}";
            byte[] encrypted = LadeFixeAesInstanz().Verschluesseln(raw);
            string encoded = Convert.ToBase64String(encrypted);

            string registryPfad = @"SOFTWARE\PribeNex820_Lizenz\" + produktName;
            using var key = Registry.CurrentUser.CreateSubKey(registryPfad);
            key.SetValue("LizenzDaten", encoded);
            key.Close();
        }

        #endregion

        #region public static async Task<int?> HoleProduktIdAsync()

        /// <summary>
        /// Downloads the whole product list and returns the id of the first entry whose name equals
        /// the assembly name, ignoring case. It returns null on an HTTP error or when nothing
        /// matches, while a malformed reply throws to the caller.
        /// </summary>
        public static async Task<int?> HoleProduktIdAsync()
        {
            string produktName = Self.GetAssemblyFileNameWithoutExtension();

            using var client = new HttpClient();
            string url = $"https://api.lizenzdienst.example/produkte_liste.php?key=YOUR_API_KEY";
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var json = Newtonsoft.Json.Linq.JArray.Parse(await response.Content.ReadAsStringAsync());
            foreach (var item in json)
            {
                if (item["name"]?.ToString().Equals(produktName, StringComparison.OrdinalIgnoreCase) == true)
                {
                    // A missing id gives 0, and a non-numeric id throws.
                    return (int)(item["id"] ?? 0);
                }
            }
            return null;
        }

        #endregion
    }
}
