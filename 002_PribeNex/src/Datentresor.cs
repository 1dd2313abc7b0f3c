using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PribeNex
{
    /// <summary>
    /// Verschlüsselt Daten mit AES-256 (CBC) mit einem HMAC-SHA256 zur Prüfung
    /// bei der Entschlüsselung. Ein optionales Kennwort schützt die Daten
    /// zusätzlich zum Datenschlüssel.
    /// Aufbau: "MTD1" | Kennwortkennung (1) | Schlüsselkennung (8, HMAC) |
    /// Schlüsselsalz (16) | IV (16) | Verschlüsselte Daten | MAC (32).
    /// Die Schlüsselkennung ist aus dem Datenschlüssel abgeleitet und lässt
    /// keine Rückschlüsse auf den Schlüssel zu.
    /// </summary>
    public static class Datentresor
    {
        /// <summary>Zahl der Ableitungsdurchläufe (PBKDF2).</summary>
        private const int Durchlaeufe = 200000;

        private static readonly byte[] Magie = Encoding.ASCII.GetBytes("MTD1");

        /// <summary>Länge von Kopf, Kennung, Salz und IV vor den Daten.</summary>
        private const int KopfLaenge = 4 + 1 + 8 + 16 + 16;

        /// <summary>Prüft, ob die Daten aus dem Datentresor stammen (unabhängig von einem Schlüssel).</summary>
        public static bool IstTresor(byte[] daten)
        {
            // A block needs at least the 45 header bytes plus the 32-byte MAC, so 77 bytes;
            // shorter input is rejected before any index below can run past the end.
            if (daten == null || daten.Length < KopfLaenge + 32)
            {
                return false;
            }
            for (int i = 0; i < Magie.Length; i++)
            {
                if (daten[i] != Magie[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Fragt ab, ob für diese Daten ein Kennwort des Datentresors angegeben werden muss.</summary>
        public static bool BrauchtKennwort(byte[] daten)
        {
            // Byte 4 is the password flag; only bit 0 is read, so other bits in that byte do not
            // change the answer.
            return IstTresor(daten) && (daten[4] & 1) != 0;
        }

        /// <summary>Prüft, ob verschlüsselte Daten aus dem Datentresor mit diesem Datenschlüssel stammen.</summary>
        public static bool GehoertZu(byte[] daten, byte[] datenschluessel)
        {
            if (!IstTresor(daten))
            {
                return false;
            }
            // The 8 stored bytes are the first 8 of the HMAC over "id", so two keys sharing those
            // bytes would both pass this check; the MAC check in decryption still separates them.
            byte[] kennung = Schluesselkennung(datenschluessel);
            for (int i = 0; i < 8; i++)
            {
                if (daten[5 + i] != kennung[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Verschlüsselt Klartext zu einem geschützten Block.</summary>
        public static byte[] Verschluesseln(byte[] klar, byte[] datenschluessel, string kennwort)
        {
            // Null and an empty password are treated alike, so an empty password gives a block
            // without password protection.
            bool mitKennwort = !string.IsNullOrEmpty(kennwort);
            byte[] salz = Zufall(16);
            byte[] iv = Zufall(16);
            byte[] grundSchluessel = Grundschluessel(datenschluessel, kennwort, salz);

            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(Magie, 0, Magie.Length);
                // The flag must be written before the key identifier so the offsets 4, 5, 13 and
                // 29 match the header layout read back in decryption.
                ms.WriteByte((byte)(mitKennwort ? 1 : 0));

                byte[] kennung = Schluesselkennung(datenschluessel);
                ms.Write(kennung, 0, 8);
                ms.Write(salz, 0, salz.Length);
                ms.Write(iv, 0, iv.Length);

                byte[] geschuetzt;
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Ableiten(grundSchluessel, "enc");
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform umwandler = aes.CreateEncryptor())
                    {
                        byte[] verschluesselt = umwandler.TransformFinalBlock(klar, 0, klar.Length);
                        ms.Write(verschluesselt, 0, verschluesselt.Length);
                    }
                }
                // The MAC covers header and ciphertext together, so a changed flag, identifier,
                // salt or IV also makes the check fail.
                geschuetzt = ms.ToArray();

                using (HMACSHA256 hmac = new HMACSHA256(Ableiten(grundSchluessel, "mac")))
                {
                    byte[] mac = hmac.ComputeHash(geschuetzt);
                    ms.Write(mac, 0, mac.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>Entschlüsselt einen verschlüsselten Block. Ein falscher Schlüssel führt zu einer Ausnahme.</summary>
        public static byte[] Entschluesseln(byte[] daten, byte[] datenschluessel, string kennwort)
        {
            if (!IstTresor(daten))
            {
                throw new System.Security.Cryptography.CryptographicException("Die Daten stammen nicht aus dem Datentresor.");
            }
            if (!GehoertZu(daten, datenschluessel))
            {
                throw new FremderSchluesselException();
            }

            // The flag is taken from the block itself, so a password passed for a block without
            // one is ignored rather than rejected.
            bool mitKennwort = (daten[4] & 1) != 0;
            if (mitKennwort && string.IsNullOrEmpty(kennwort))
            {
                throw new FalschesKennwortException();
            }

            byte[] salz = new byte[16];
            byte[] iv = new byte[16];
            Buffer.BlockCopy(daten, 4 + 1 + 8, salz, 0, 16);
            Buffer.BlockCopy(daten, 4 + 1 + 8 + 16, iv, 0, 16);

            byte[] grundSchluessel = Grundschluessel(datenschluessel, mitKennwort ? kennwort : null, salz);

            // The last 32 bytes are the MAC; everything before them is what was authenticated.
            int gesamt = daten.Length - 32;
            using (HMACSHA256 hmac = new HMACSHA256(Ableiten(grundSchluessel, "mac")))
            {
                byte[] mac = hmac.ComputeHash(daten, 0, gesamt);
                // Differences are collected over all 32 bytes before deciding, so the time taken
                // does not reveal where the first mismatch lies.
                int vergleich = 0;
                for (int i = 0; i < 32; i++)
                {
                    vergleich |= mac[i] ^ daten[gesamt + i];
                }
                if (vergleich != 0)
                {
                    // With a password a MAC mismatch is reported as a wrong password, since that
                    // cannot be told apart from damaged data.
                    if (mitKennwort) { throw new FalschesKennwortException(); }
                    throw new System.Security.Cryptography.CryptographicException("Die Daten sind beschädigt.");
                }
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = Ableiten(grundSchluessel, "enc");
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform umwandler = aes.CreateDecryptor())
                {
                    // Decryption runs only after the MAC matched, so padding errors are never
                    // reached with altered data.
                    return umwandler.TransformFinalBlock(daten, KopfLaenge, gesamt - KopfLaenge);
                }
            }
        }

        /// <summary>Leitet aus Datenschlüssel und Kennwort den Grundschlüssel ab.</summary>
        private static byte[] Grundschluessel(byte[] datenschluessel, string kennwort, byte[] salz)
        {
            if (string.IsNullOrEmpty(kennwort))
            {
                // Without a password the data key itself is the base key, and encryption and MAC
                // keys are derived from it by purpose.
                return datenschluessel;
            }
            using (Rfc2898DeriveBytes ableitung = new Rfc2898DeriveBytes(
                Encoding.UTF8.GetBytes(kennwort), salz, Durchlaeufe, HashAlgorithmName.SHA256))
            {
                using (HMACSHA256 hmac = new HMACSHA256(datenschluessel))
                {
                    // The password-derived 32 bytes are bound to the data key by HMAC, so the
                    // password alone never yields the base key.
                    return hmac.ComputeHash(ableitung.GetBytes(32));
                }
            }
        }

        /// <summary>Leitet aus dem Datenschlüssel eine nicht rückführbare Kennung ab.</summary>
        private static byte[] Schluesselkennung(byte[] datenschluessel)
        {
            return Ableiten(datenschluessel, "id");
        }

        /// <summary>Leitet aus einem Schlüssel und einem Zweck einen Folgeschlüssel ab.</summary>
        private static byte[] Ableiten(byte[] schluessel, string zweck)
        {
            using (HMACSHA256 hmac = new HMACSHA256(schluessel))
            {
                return hmac.ComputeHash(Encoding.ASCII.GetBytes(zweck));
            }
        }

        /// <summary>Erzeugt zuverlässige Zufallsbytes.</summary>
        private static byte[] Zufall(int laenge)
        {
            byte[] puffer = new byte[laenge];
            using (RandomNumberGenerator zufall = RandomNumberGenerator.Create())
            {
                zufall.GetBytes(puffer);
            }
            return puffer;
        }
    }
}
