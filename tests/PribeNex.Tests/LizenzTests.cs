/*
 * Tests licence start-up and update checking: refusal to start without a licence config, the
 * portable licence unlock dialog for a missing or damaged file, rejection of malformed keys, and
 * the version comparison against a short-lived local HTTP server. The portable test drives its
 * modal form through Dialog.Bediene, which is registered before the code that opens the form runs.
 * The version test needs Versionsserver to have chosen its port before
 * Versionsabgleich.PruefeAsync connects. Files written by a test are deleted in a finally block,
 * so later runs again start with the file missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PribeNex.Tests
{
    public class LizenzTests
    {
        [Fact]
        public void Lizenzstart_verweigert_ohne_lizenzconfig()
        {
            // Precondition: the refusal branch is only reached if no licence config exists at the
            // full path.
            Assert.False(File.Exists(OnlineLicenseManager.LizenzKonfigPfadVoll));
            var meldungen = new List<Tuple<string, string, MessageBoxIcon>>();
            var protokoll = new List<string>();
            // Only the missing-config text is given, so the title Lizenz and the error icon in the
            // expected message must come from Lizenzstart itself.
            var optionen = new Lizenzstartoptionen
            {
                Texte = new Lizenztexte { KonfigurationFehlt = "Ohne Konfiguration kein Start." },
                Melden = (text, titel, symbol) => meldungen.Add(Tuple.Create(text, titel, symbol)),
                Protokoll = protokoll.Add
            };
            Assert.False(Lizenzstart.Pruefe(optionen, out bool test));
            Assert.False(test);
            Assert.Equal(Tuple.Create("Ohne Konfiguration kein Start.", "Lizenz", MessageBoxIcon.Error), Assert.Single(meldungen));
            // Exactly one log line is expected, and it must name the missing file.
            Assert.Contains("lizenzconfig.bin fehlt", Assert.Single(protokoll));
        }

        [Theory]
        [InlineData(null, "Fehlt", "")]
        [InlineData("eyJ2IjoxfQ.AAAA", "Beschaedigt", "beschädigt")]
        public void Portable_Lizenz_fehlt_oder_ist_beschaedigt(string inhalt, string status, string anlass)
        {
            const string produkt = "PribeNexTestprodukt";
            string pfad = PortabelLizenz.Dateipfad(produkt);
            // A null row leaves the file absent, which is the Fehlt case; the other row writes
            // content that must be reported as Beschaedigt.
            if (inhalt != null) File.WriteAllText(pfad, inhalt);
            var protokoll = new List<string>();
            string gezeigt = null;
            List<string> zuSchmal = null;
            // The handler finds the unlock form by its title and records all label texts and every
            // button narrower than Knopfstil.NoetigeBreite. It then cancels, so that Pruefe
            // returns.
            Dialog.Bediene(f => f.Text == produkt + " freischalten", f =>
            {
                gezeigt = string.Join("\n", Dialog.Alle(f).OfType<Label>().Select(l => l.Text));
                zuSchmal = Dialog.Alle(f).OfType<Button>().Where(k => k.Width < Knopfstil.NoetigeBreite(k)).Select(k => k.Text).ToList();
                f.CancelButton.PerformClick();
            });
            try
            {
                // A cancelled unlock must yield null.
                Assert.Null(PortabelLizenzstart.Pruefe(new Portabeloptionen { Produkt = produkt, Protokoll = protokoll.Add }));
            }
            finally { File.Delete(pfad); }
            // The log must contain exactly the detected status followed by the cancellation, in
            // that order.
            Assert.Equal(new[] { "Portable Lizenz: " + status, "Portable Lizenz: Freischaltung abgebrochen." }, protokoll);
            // In the missing-file row anlass is empty, so only the damaged row requires its word
            // in the dialog.
            Assert.Contains(anlass, gezeigt);
            Assert.Contains(PortabelLizenz.Kennung, gezeigt);
            Assert.Empty(zuSchmal);
        }

        [Fact]
        public void LicenseManager_weist_fehlende_fehlerhafte_und_erfundene_Schluessel_ab()
        {
            // Each key fails in a different way: null, only two parts, a date that does not parse,
            // and a well-formed key whose first part does not match.
            Assert.False(LicenseManager.ValidateLicenseKey(null, "a@b.de"));
            Assert.False(LicenseManager.ValidateLicenseKey("abc|2099-01-01", "a@b.de"));
            Assert.False(LicenseManager.ValidateLicenseKey("abc|kein Datum|" + Environment.MachineName, "a@b.de"));
            Assert.False(LicenseManager.ValidateLicenseKey("AAAAAAAAAAAAAAAAAAAAAAAAAAA=|2099-01-01|" + Environment.MachineName, "a@b.de"));
        }

        /// <summary>Ein kleiner HTTP-Server auf 127.0.0.1, der jede Anfrage mit demselben Text beantwortet.</summary>
        private sealed class Versionsserver : IDisposable
        {
            /// <summary>
            /// Serves a fixed answer on a free loopback port.
            /// </summary>
            private readonly HttpListener horcher = new HttpListener();
            public readonly string Adresse;

            public Versionsserver(string antwort)
            {
                // Port 0 makes the system pick a free port. The listener is stopped right away so
                // that HttpListener can bind the same number.
                var frei = new TcpListener(IPAddress.Loopback, 0);
                frei.Start();
                int port = ((IPEndPoint)frei.LocalEndpoint).Port;
                frei.Stop();
                Adresse = "http://127.0.0.1:" + port + "/versionen.json";
                // With a null answer nothing listens, so the address points at a closed port.
                if (antwort == null) return;
                horcher.Prefixes.Add("http://127.0.0.1:" + port + "/");
                horcher.Start();
                // A background loop answers every request with the same UTF-8 body until Dispose
                // closes the listener.
                Task.Run(async () =>
                {
                    while (horcher.IsListening)
                    {
                        var k = await horcher.GetContextAsync();
                        var inhalt = Encoding.UTF8.GetBytes(antwort);
                        k.Response.OutputStream.Write(inhalt, 0, inhalt.Length);
                        k.Response.Close();
                    }
                });
            }

            /// <summary>
            /// The guard skips Close when the listener was never started, as in the null-answer
            /// case.
            /// </summary>
            public void Dispose() { if (horcher.IsListening) horcher.Close(); }
        }

        [Theory]
        [InlineData("{'Prog':{'version':'2.0.1','produktseite':'https://seite'}}", "1.5", "2.0.1")]
        [InlineData("{'Prog':{'version':'2.0.1'}}", "2.0.1.0", null)]
        [InlineData("{'Anderes':{'version':'9.0'}}", "1.0", null)]
        [InlineData("{'Prog':{'version':'neu'}}", "1.0", null)]
        [InlineData("kein json", "1.0", null)]
        [InlineData(null, "1.0", null)]
        public async Task Versionsabgleich_meldet_nur_Neueres(string json, string eigene, string erwartet)
        {
            using (var server = new Versionsserver(json))
            {
                var neu = await Versionsabgleich.PruefeAsync("Prog", Version.Parse(eigene), server.Adresse);
                Assert.Equal(erwartet, neu?.Version.ToString());
                // Only the first row reaches this check, so the page is compared with its fixed
                // value.
                if (neu != null) Assert.Equal("https://seite", neu.Produktseite);
            }
        }
    }
}
