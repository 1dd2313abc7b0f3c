/*
 * Tests of the PribeNex library: the data vault with key and optional password, password-only AES,
 * AES with a key file, settings files that are replaced as a whole and set aside when damaged,
 * copying folders, files and registry keys without overwriting, SQL literals, CSV parsing, a
 * sortable binding list and file logging. Tests that depend on culture set de-DE and restore the
 * previous culture in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PribeNex.Tests
{
    public class DatenTests
    {
        /// <summary>
        /// A fixed 32-byte key, so every test encrypts with the same key.
        /// </summary>
        private static readonly byte[] Schluessel = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        [Fact]
        public void Datentresor_verschluesselt_und_prueft_Schluessel_und_Kennwort()
        {
            var klar = Encoding.UTF8.GetBytes("Tresorinhalt äöü");
            // With a null password the block needs no password, and a password passed when
            // decrypting is ignored.
            var ohne = Datentresor.Verschluesseln(klar, Schluessel, null);
            Assert.True(Datentresor.IstTresor(ohne));
            Assert.False(Datentresor.BrauchtKennwort(ohne));
            Assert.True(Datentresor.GehoertZu(ohne, Schluessel));
            Assert.Equal(klar, Datentresor.Entschluesseln(ohne, Schluessel, "wird übergangen"));
            // A different key is reported with its own exception type, separate from a wrong
            // password.
            Assert.Throws<FremderSchluesselException>(() => Datentresor.Entschluesseln(ohne, new byte[32], null));

            var mit = Datentresor.Verschluesseln(klar, Schluessel, "geheim");
            Assert.True(Datentresor.BrauchtKennwort(mit));
            Assert.Equal(klar, Datentresor.Entschluesseln(mit, Schluessel, "geheim"));
            // A missing password and a wrong one both raise FalschesKennwortException.
            Assert.Throws<FalschesKennwortException>(() => Datentresor.Entschluesseln(mit, Schluessel, null));
            Assert.Throws<FalschesKennwortException>(() => Datentresor.Entschluesseln(mit, Schluessel, "falsch"));
        }

        [Fact]
        public void Datentresor_weist_Veraendertes_und_Fremdes_ab()
        {
            var block = Datentresor.Verschluesseln(new byte[40], Schluessel, null);
            // Flipping one bit inside the block must fail with a CryptographicException whose
            // message says the data is damaged.
            block[50] ^= 1;
            var e = Assert.Throws<CryptographicException>(() => Datentresor.Entschluesseln(block, Schluessel, null));
            Assert.Contains("beschädigt", e.Message);
            // Ten bytes are not recognised as a vault, and 100 zero bytes are rejected when
            // decrypting.
            Assert.False(Datentresor.IstTresor(new byte[10]));
            Assert.Throws<CryptographicException>(() => Datentresor.Entschluesseln(new byte[100], Schluessel, null));
        }

        [Fact]
        public void AesKennwortVerschluesselung_braucht_nur_das_Kennwort()
        {
            var daten = AesKennwortVerschluesselung.Verschluesseln("Grüße", "kennwort");
            Assert.Equal("Grüße", AesKennwortVerschluesselung.Entschluesseln(daten, "kennwort"));
            // Ein falsches Kennwort liefert nie den Klartext (Auffüllung passt selten doch, dann Unsinn).
            Assert.False(AesKennwortVerschluesselung.VersucheEntschluesseln(daten, "anders", out var text) && text == "Grüße");
            // For invalid data the Try form returns false, while Entschluesseln throws.
            Assert.False(AesKennwortVerschluesselung.VersucheEntschluesseln(new byte[20], "kennwort", out _));
            Assert.Throws<CryptographicException>(() => AesKennwortVerschluesselung.Entschluesseln(new byte[20], "kennwort"));
        }

        [Fact]
        public void AesVerschluesselung_mit_Schluesseldatei()
        {
            using (var o = new Ordner())
            {
                // A generated key and IV are written to a file and read back into a new instance,
                // which must round-trip non-ASCII text.
                new AesVerschluesselung(AesVerschluesselung.GenerateKey(), AesVerschluesselung.GenerateIV())
                    .SchlüsselInDateiSchreiben(o["schluessel.bin"]);
                var aes = AesVerschluesselung.AesVerschluesselungAusDateiLesen(o["schluessel.bin"]);
                Assert.Equal("Lizenz ✓", aes.Entschluesseln(aes.Verschluesseln("Lizenz ✓")));
                // Empty input counts as missing and throws ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => aes.Verschluesseln(""));
                // A 16-byte key is refused, and so is an 8-byte IV.
                Assert.Throws<ArgumentException>(() => new AesVerschluesselung(new byte[16], new byte[16]));
                Assert.Throws<ArgumentException>(() => new AesVerschluesselung(new byte[32], new byte[8]));
            }
        }

        [Fact]
        public void Einstellungsdatei_ersetzt_ganz_und_legt_Defektes_beiseite()
        {
            using (var o = new Ordner())
            {
                var pfad = Path.Combine(o.Pfad, "unter", "einstellungen.json");
                // A missing file reads as null; writing creates the missing subfolder.
                Assert.Null(Einstellungsdatei.Lies(pfad));
                Einstellungsdatei.Schreibe(pfad, "{\"a\":1}", Einstellungsdatei.Utf8OhneMarke);
                // Without a mark the file starts with '{'; with a mark it starts with 0xEF, the
                // first byte of the UTF-8 byte order mark.
                Assert.Equal((byte)'{', File.ReadAllBytes(pfad)[0]);
                Einstellungsdatei.Schreibe(pfad, "{\"a\":2}", Einstellungsdatei.Utf8MitMarke);
                Assert.Equal(0xEF, File.ReadAllBytes(pfad)[0]);
                Assert.Equal("{\"a\":2}", Einstellungsdatei.Lies(pfad));
                // After writing, no file with the ".neu" suffix is left behind.
                Assert.False(File.Exists(pfad + ".neu"));

                // Setting aside moves the file and returns its new path; for a missing file it
                // returns null.
                var beiseite = Einstellungsdatei.Beiseitelegen(pfad);
                Assert.False(File.Exists(pfad));
                Assert.Equal("{\"a\":2}", Einstellungsdatei.Lies(beiseite));
                Assert.Null(Einstellungsdatei.Beiseitelegen(pfad));
            }
        }

        [Theory]
        [InlineData(" {\"a\":1}\r\n", false)]
        [InlineData("{\"a\":", true)]
        [InlineData(null, true)]
        public void Einstellungsdatei_erkennt_Unvollstaendiges(string inhalt, bool unvollstaendig)
        {
            // Whitespace around complete JSON still counts as complete; cut-off text and null
            // count as unfinished.
            Assert.Equal(unvollstaendig, Einstellungsdatei.IstUnvollstaendig(inhalt));
        }

        [Fact]
        public void Namensumzug_kopiert_ohne_zu_ueberschreiben()
        {
            using (var o = new Ordner())
            {
                var protokoll = new List<string>();
                Directory.CreateDirectory(o["alt/unter"]);
                File.WriteAllText(o["alt/unter/a.txt"], "alt");
                // The folder tree is copied, the source stays, and the callback gets a log line;
                // the call returns false when the target exists or the source is missing.
                Assert.True(Namensumzug.Ordner(o["alt"], o["neu"], protokoll.Add));
                Assert.Equal("alt", File.ReadAllText(o["neu/unter/a.txt"]));
                Assert.True(Directory.Exists(o["alt"]));
                Assert.False(Namensumzug.Ordner(o["alt"], o["neu"]));
                Assert.False(Namensumzug.Ordner(o["fehlt"], o["neu2"]));

                File.WriteAllText(o["b.txt"], "neu");
                // An existing target file is never overwritten, and a missing target folder fails
                // as well.
                Assert.False(Namensumzug.Datei(o["b.txt"], o["neu/unter/a.txt"]));
                Assert.Equal("alt", File.ReadAllText(o["neu/unter/a.txt"]));
                Assert.False(Namensumzug.Datei(o["b.txt"], o["gibtsnicht/b.txt"], protokoll.Add));
                // The first line comes from the folder copy, the second from the failed file copy;
                // the call without a callback logs nothing.
                Assert.Contains("kopiert", protokoll[0]);
                Assert.Contains("nicht kopiert", protokoll[1]);
            }
        }

        [Fact]
        public void Namensumzug_kopiert_Registry_mit_Unterschluesseln()
        {
            // A unique key under the current user keeps runs apart; the finally block deletes the
            // whole tree.
            string wurzel = @"Software\PribeNexTest" + Guid.NewGuid().ToString("N");
            try
            {
                using (var alt = Registry.CurrentUser.CreateSubKey(wurzel + @"\Alt\Fenster"))
                    alt.SetValue("Breite", 640, RegistryValueKind.DWord);
                // Subkeys are copied along with their values, here a DWORD inside a nested key.
                Assert.True(Namensumzug.Registry(wurzel + @"\Alt", wurzel + @"\Neu"));
                using (var neu = Registry.CurrentUser.OpenSubKey(wurzel + @"\Neu\Fenster"))
                    Assert.Equal(640, neu.GetValue("Breite"));
                // As with folders, an existing target or a missing source gives false.
                Assert.False(Namensumzug.Registry(wurzel + @"\Alt", wurzel + @"\Neu"));
                Assert.False(Namensumzug.Registry(wurzel + @"\Fehlt", wurzel + @"\Neu2"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(wurzel, false); }
        }

        [Fact]
        public void ToSQLFormat_schreibt_Literale_in_jeder_Kultur()
        {
            var vorher = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as decimal separator, so the period in the expected output shows
            // that the formatting does not depend on culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var zeit = new DateTime(2020, 1, 2, 3, 4, 5);
                // A single quote is doubled, null becomes NULL, and a date uses the escape form
                // with the given type letter and format; the unknown letter "x" throws.
                Assert.Equal("'O''Neil'", "O'Neil".ToSqlStringFormat());
                Assert.Equal("NULL", ((string)null).ToSqlStringFormat());
                Assert.Equal("{ts '2020-01-02 03:04:05'}", zeit.ToSqlStringFormat());
                Assert.Equal("{d '2020-01-02'}", zeit.ToSqlStringFormat("d", "yyyy-MM-dd"));
                Assert.Throws<ArgumentOutOfRangeException>(() => zeit.ToSqlStringFormat("x", "yyyy"));
                Assert.Equal("NULL", ((bool?)null).ToSqlStringFormat());
                Assert.Equal("1.5", 1.5.ToSqlStringFormat());
                Assert.Equal("2.25", 2.25m.ToSqlStringFormat());
                Assert.Equal("0.5", ((float?)0.5f).ToSqlStringFormat());
            }
            finally { Thread.CurrentThread.CurrentCulture = vorher; }
        }

        /// <summary>
        /// Rows: a plain split; quoted fields keep the separator, a doubled quote turns into one,
        /// and a trailing separator adds an empty field; the last row trims spaces.
        /// </summary>
        [Theory]
        [InlineData("a;b;c", ';', false, new[] { "a", "b", "c" })]
        [InlineData("\"x;y\";\"sag \"\"hi\"\"\";", ';', false, new[] { "x;y", "sag \"hi\"", "" })]
        [InlineData(" a , b ", ',', true, new[] { "a", "b" })]
        public void Csv_zerlegt_Zeilen(string zeile, char trenner, bool kuerzen, string[] felder)
        {
            Assert.Equal(felder, Csv.ZerlegeZeile(zeile, trenner, kuerzen));
        }

        [Fact]
        public void Csv_zerlegt_Text_mit_Umbruch_im_Feld()
        {
            // A quoted field spans a line break, an empty line is skipped, and "3;" ends with an
            // empty field; null input gives no rows.
            var zeilen = Csv.ZerlegeText("k1;k2\r\n\"mehr\nzeilig\";2\n\n3;\n");
            Assert.Equal(new[] { new[] { "k1", "k2" }, new[] { "mehr\nzeilig", "2" }, new[] { "3", "" } },
                zeilen.Select(z => z.ToArray()).ToArray());
            Assert.Empty(Csv.ZerlegeText(null));
            Assert.Empty(Csv.ZerlegeZeile(null));
        }

        /// <summary>
        /// An item with a single string property, sorted through its property descriptor.
        /// </summary>
        public class Zeile
        {
            public string Wert { get; set; }
        }

        private static string[] Werte(IEnumerable<Zeile> liste) => liste.Select(z => z.Wert).ToArray();

        [Fact]
        public void SortierbareListe_sortiert_Zahlen_Daten_Text_und_kehrt_zurueck()
        {
            var vorher = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // A mix of an empty value, whole numbers, a German-formatted amount and words in
                // different case.
                var start = new[] { "Birne", "10", "", "9", "1.234,50 €", "apfel" };
                var liste = new SortierbareListe<Zeile>(start.Select(w => new Zeile { Wert = w }));
                IBindingList bindung = liste;
                int resets = 0;
                liste.ListChanged += (s, e) => { if (e.ListChangedType == ListChangedType.Reset) resets++; };
                var wert = TypeDescriptor.GetProperties(typeof(Zeile))["Wert"];

                // Ascending: empty first, then numbers by value (9, 10, 1234.50), then text, with
                // apfel before Birne as in culture order rather than ordinal order.
                bindung.ApplySort(wert, ListSortDirection.Ascending);
                Assert.Equal(new[] { "", "9", "10", "1.234,50 €", "apfel", "Birne" }, Werte(liste));
                Assert.True(bindung.IsSorted);
                bindung.ApplySort(wert, ListSortDirection.Descending);
                Assert.Equal(new[] { "Birne", "apfel", "1.234,50 €", "10", "9", "" }, Werte(liste));
                liste[1] = new Zeile { Wert = "Kirsche" };
                liste.Add(new Zeile { Wert = "neu" });
                liste.RemoveAt(0);
                // Removing the sort returns the original order with the edits applied: Kirsche
                // takes the slot of apfel, Birne is gone and neu is at the end.
                bindung.RemoveSort();
                Assert.Equal(new[] { "10", "", "9", "1.234,50 €", "Kirsche", "neu" }, Werte(liste));
                // Three resets match the two ApplySort calls and RemoveSort; the edits in between
                // add no Reset.
                Assert.Equal(3, resets);

                // Values in day.month.year form are sorted by calendar order, not as text, where
                // the day digits would decide first.
                var daten = new SortierbareListe<Zeile>(new[] { "03.02.2015", "01.01.2013", "15.12.2014" }.Select(w => new Zeile { Wert = w }));
                ((IBindingList)daten).ApplySort(wert, ListSortDirection.Ascending);
                Assert.Equal(new[] { "01.01.2013", "15.12.2014", "03.02.2015" }, Werte(daten));
            }
            finally { Thread.CurrentThread.CurrentCulture = vorher; }
        }

        [Fact]
        public void Self_und_Anwendung_schreiben_ins_FileLog()
        {
            using (var o = new Ordner())
            {
                // The logs subfolder does not exist yet, yet the lines are still written.
                var pfad = Path.Combine(o.Pfad, "logs", "programm.log");
                var log = new FileLog(pfad);
                try { throw new InvalidOperationException("außen", new Exception("innen")); }
                catch (Exception ex) { Self.LogErrorInformation(log, ex); }
                // With argument logging off, no line about command-line arguments appears.
                Self.LogSelectedSelfInformation(log, logCommandLineArguments: false);
                var zeilen = File.ReadAllLines(pfad);
                Assert.Contains(zeilen, z => z.Contains("Error") && z.EndsWith("Fehler aufgetreten: außen"));
                Assert.Contains(zeilen, z => z.Contains("Debug") && z.EndsWith("Innere Ausnahme: innen"));
                Assert.Contains(zeilen, z => z.EndsWith("Klasse und Methode: " + typeof(DatenTests).FullName + "." + nameof(Self_und_Anwendung_schreiben_ins_FileLog)));
                Assert.DoesNotContain(zeilen, z => z.Contains("Befehlszeilenargumente"));
            }
            // Anwendung reports the test assembly's name and the calling class and method.
            Assert.Equal("PribeNex.Tests", Anwendung.GetAssemblyName());
            Assert.Equal(nameof(DatenTests) + "." + nameof(Self_und_Anwendung_schreiben_ins_FileLog), Anwendung.GetClassAndMethodName());
        }
    }
}
