/*
 * Turns a text plus a user password into a self-contained byte array, and back. Verschluesseln
 * draws a random salt, derives an AES-256 key from the password with PBKDF2-SHA256, encrypts with
 * a fresh IV and concatenates salt, IV and ciphertext. Entschluesseln splits the array at the same
 * fixed offsets and repeats the identical derivation. VersucheEntschluesseln wraps it and reports
 * failure as false. The constants are therefore part of the stored format and must be the same on
 * both sides.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PribeNex
{
    /// <summary>
    /// Verschlüsselt und entschlüsselt Zeichenketten mit einem vom Anwender
    /// gewählten Kennwort (AES + PBKDF2-abgeleitetem Schlüssel).
    ///
    /// Im Gegensatz zu <see cref="AesVerschluesselung"/> wird hier **kein**
    /// gespeicherter Schlüssel benötigt: alles, was man zum späteren
    /// Entschlüsseln braucht, steht beim Verschlüsseln im Ausgabe-Array
    /// mit drin (Salt + IV + Ciphertext). Man braucht also nur noch das
    /// Kennwort, das sich der Anwender gemerkt/aufgeschrieben hat.
    ///
    /// Format des erzeugten Byte-Arrays:
    ///     [ Salt (16 Byte) ][ IV (16 Byte) ][ Ciphertext (n Byte) ]
    /// </summary>
    public static class AesKennwortVerschluesselung
    {
        /// <summary>Länge des zufälligen Salts in Bytes (empfohlen: 16 = 128 Bit).</summary>
        public const int SaltLaenge = 16;

        /// <summary>Länge des Initialisierungsvektors (IV) in Bytes – bei AES immer 16.</summary>
        public const int IvLaenge = 16;

        /// <summary>Länge des abgeleiteten AES-Schlüssels in Bytes (32 = AES-256).</summary>
        public const int SchluesselLaenge = 32;

        /// <summary>
        /// PBKDF2-Iterationen. Hoehere Zahl = langsamer zu knacken, aber auch
        /// beim Anmelden spuerbar laenger.
        /// </summary>
        public const int Durchlaeufe = 100000;

        /// <summary>
        /// Verschlüsselt einen Text mit dem angegebenen Kennwort.
        /// </summary>
        /// <param name="klartext">Der zu verschlüsselnde Text.</param>
        /// <param name="kennwort">Das Kennwort, aus dem der AES-Schlüssel abgeleitet wird.</param>
        /// <returns>Salt + IV + Ciphertext als Byte-Array (zum direkten Schreiben in eine Datei).</returns>
        public static byte[] Verschluesseln(string klartext, string kennwort)
        {
            if (klartext == null) throw new ArgumentNullException(nameof(klartext));
            if (kennwort == null) throw new ArgumentNullException(nameof(kennwort));

            // Zufälliges Salt erzeugen (mit Crypto-RNG, nicht System.Random!).
            byte[] salt = new byte[SaltLaenge];
            // A fresh salt on every call means the same text and password produce a different key,
            // and so different output, each time.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            // Aus dem Kennwort + Salt den eigentlichen AES-Schlüssel ableiten.
            byte[] schluessel;
            // Durchlaeufe, SHA-256 and SchluesselLaenge must equal the values Entschluesseln uses;
            // changing any of them makes previously written data undecryptable.
            using (var ableitung = new Rfc2898DeriveBytes(
                       kennwort, salt, Durchlaeufe, HashAlgorithmName.SHA256))
            {
                schluessel = ableitung.GetBytes(SchluesselLaenge);
            }

            using (var aes = Aes.Create())
            {
                aes.Key = schluessel;
                // A new IV per call; it goes into the output because decryption needs exactly this
                // value.
                aes.GenerateIV();
                byte[] iv = aes.IV;

                using (ICryptoTransform verschluesseler = aes.CreateEncryptor())
                {
                    byte[] klartextBytes = Encoding.UTF8.GetBytes(klartext);
                    // Aes.Create defaults to CBC with PKCS7 padding, so the ciphertext is padded
                    // up to the next multiple of 16: 5 UTF-8 bytes give 16, exactly 16 bytes give
                    // 32, and an empty text still gives 16, so the output is never shorter than 48
                    // bytes.
                    byte[] ciphertext = verschluesseler.TransformFinalBlock(
                        klartextBytes, 0, klartextBytes.Length);

                    // Salt + IV + Ciphertext in ein Array zusammenfügen.
                    byte[] ausgabe = new byte[SaltLaenge + IvLaenge + ciphertext.Length];
                    // Offsets: salt at 0..15, IV at 16..31, ciphertext from 32; Entschluesseln
                    // reads at the same positions.
                    Buffer.BlockCopy(salt, 0, ausgabe, 0, SaltLaenge);
                    Buffer.BlockCopy(iv, 0, ausgabe, SaltLaenge, IvLaenge);
                    Buffer.BlockCopy(ciphertext, 0, ausgabe, SaltLaenge + IvLaenge, ciphertext.Length);

                    return ausgabe;
                }
            }
        }

        /// <summary>
        /// Entschlüsselt Daten, die <see cref="Verschluesseln"/> mit demselben
        /// Kennwort erzeugt hat.
        /// </summary>
        /// <exception cref="CryptographicException">
        /// Wenn das Kennwort nicht passt (z.B. falsche Anmelde-Daten) oder die
        /// Daten beschädigt sind.
        /// </exception>
        public static string Entschluesseln(byte[] daten, string kennwort)
        {
            if (daten == null) throw new ArgumentNullException(nameof(daten));
            if (kennwort == null) throw new ArgumentNullException(nameof(kennwort));
            // Anything shorter than 32 bytes cannot hold salt and IV; the check also keeps the
            // length computed below from going negative.
            if (daten.Length < SaltLaenge + IvLaenge)
            {
                throw new CryptographicException(
                    "Die verschlüsselten Daten sind zu kurz oder beschädigt.");
            }

            byte[] salt = new byte[SaltLaenge];
            byte[] iv = new byte[IvLaenge];
            Buffer.BlockCopy(daten, 0, salt, 0, SaltLaenge);
            Buffer.BlockCopy(daten, SaltLaenge, iv, 0, IvLaenge);

            // Example: a 48-byte array leaves 16 bytes of ciphertext.
            int ciphertextLaenge = daten.Length - SaltLaenge - IvLaenge;
            byte[] ciphertext = new byte[ciphertextLaenge];
            Buffer.BlockCopy(daten, SaltLaenge + IvLaenge, ciphertext, 0, ciphertextLaenge);

            byte[] schluessel;
            // Same derivation as in Verschluesseln; a different password gives a different key,
            // which usually surfaces as a padding CryptographicException in TransformFinalBlock.
            using (var ableitung = new Rfc2898DeriveBytes(
                       kennwort, salt, Durchlaeufe, HashAlgorithmName.SHA256))
            {
                schluessel = ableitung.GetBytes(SchluesselLaenge);
            }

            using (var aes = Aes.Create())
            {
                aes.Key = schluessel;
                aes.IV = iv;

                using (ICryptoTransform entschluesseler = aes.CreateDecryptor())
                {
                    byte[] klartextBytes = entschluesseler.TransformFinalBlock(
                        ciphertext, 0, ciphertext.Length);
                    return Encoding.UTF8.GetString(klartextBytes);
                }
            }
        }

        /// <summary>
        /// Komfort-Variante: wie <see cref="Entschluesseln"/>, liefert aber
        /// <see langword="true"/>/<see langword="false"/> statt eine Exception.
        /// Praktisch z.B. beim Anmelden ("passt das Kennwort?").
        /// </summary>
        public static bool VersucheEntschluesseln(byte[] daten, string kennwort, out string klartext)
        {
            klartext = null;
            // Argument problems become false here instead of exceptions; klartext stays null
            // whenever false is returned.
            if (daten == null || kennwort == null) return false;
            if (daten.Length < SaltLaenge + IvLaenge) return false;

            try
            {
                klartext = Entschluesseln(daten, kennwort);
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
