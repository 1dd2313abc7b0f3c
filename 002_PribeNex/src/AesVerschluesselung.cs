/*
 * Encrypts and decrypts strings with one AES key and IV fixed when the instance is built, and can
 * persist that pair to a file and load it again. Both directions stream text through a
 * CryptoStream, so an instance's output can only be read back with the same key and IV.
 * GenerateKey and GenerateIV produce arrays of the sizes the constructor demands.
 */
using System;
using System.IO;
using System.Security.Cryptography;
namespace PribeNex
{

    public class AesVerschluesselung
    {
        private readonly byte[] schluessel;
        private readonly byte[] iv;

        /// <summary>
        /// Only a 32-byte key and a 16-byte IV are accepted; the arrays are stored as passed in,
        /// without being copied here.
        /// </summary>
        public AesVerschluesselung(byte[] schluessel, byte[] iv)
        {
            if (schluessel == null || schluessel.Length != 32)
            {
                throw new ArgumentException("Der Schlüssel muss ein Byte-Array mit einer Länge von 32 Bytes sein.");
            }

            if (iv == null || iv.Length != 16)
            {
                throw new ArgumentException("Der Initialisierungsvektor (IV) muss ein Byte-Array mit einer Länge von 16 Bytes sein.");
            }

            this.schluessel = schluessel;
            this.iv = iv;
        }

        public byte[] Verschluesseln(string klartext)
        {
            // An empty text is rejected too, with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(klartext)) throw new ArgumentNullException(nameof(klartext));

            using (Aes aes = Aes.Create())
            {
                aes.Key = schluessel;
                aes.IV = iv;

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var memoryStream = new MemoryStream())
                {
                    // ✅ Umschalten auf CryptoStream im Schreibmodus
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        // ✅ Verwenden einer StreamWriter zum Schreiben in den verschlüsselten Stream
                        using (var writer = new StreamWriter(cryptoStream))
                        {
                            // Disposing the writer also closes the CryptoStream, which writes the
                            // final padded block; only then is memoryStream complete, so ToArray
                            // must follow this inner block.
                            writer.Write(klartext);
                        }

                        // ✅ Ergebnis aus dem MemoryStream holen
                        return memoryStream.ToArray();
                    }
                }
            }
        }

        public string Entschluesseln(byte[] verschluesselt)
        {
            // Empty input is rejected like null.
            if (verschluesselt == null || verschluesselt.Length == 0)
                throw new ArgumentNullException(nameof(verschluesselt));

            using (Aes aes = Aes.Create())
            {
                aes.Key = schluessel;
                aes.IV = iv;

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (var memoryStream = new MemoryStream(verschluesselt))
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (var reader = new StreamReader(cryptoStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
        }

        // ✅ Schlüssel und IV in eine Datei schreiben
        public void SchlüsselInDateiSchreiben(string dateipfad)
        {
            // File layout: a 4-byte little-endian length, the key bytes, then a length and the IV
            // bytes; FileMode.Create overwrites an existing file.
            using (var stream = new FileStream(dateipfad, FileMode.Create))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(schluessel.Length);
                writer.Write(schluessel);
                writer.Write(iv.Length);
                writer.Write(iv);
            }
        }

        // ✅ Schlüssel und IV aus der Datei lesen
        public static AesVerschluesselung AesVerschluesselungAusDateiLesen(string dateipfad)
        {
            byte[] schluessel, iv;
            using (var stream = new FileStream(dateipfad, FileMode.Open))
            using (var reader = new BinaryReader(stream))
            {
                // Lengths come from the file; a truncated file makes ReadInt32 throw or ReadBytes
                // return fewer bytes, and the constructor then rejects anything other than 32 and
                // 16 bytes.
                int schlüsselLänge = reader.ReadInt32();
                schluessel = reader.ReadBytes(schlüsselLänge);
                int ivLänge = reader.ReadInt32();
                iv = reader.ReadBytes(ivLänge);
            }

            return new AesVerschluesselung(schluessel, iv);
        }

        // ✅ Neuer Schlüssel und IV generieren (mit Aes)
        public static byte[] GenerateKey()
        {
            using (var aes = Aes.Create())
            {
                // Aes.Create uses a 256-bit key size by default, so this yields the 32 bytes the
                // constructor requires.
                aes.GenerateKey();
                return aes.Key;
            }
        }

        public static byte[] GenerateIV()
        {
            using (var aes = Aes.Create())
            {
                // Always 16 bytes, the AES block size.
                aes.GenerateIV();
                return aes.IV;
            }
        }
    }
}
