/*
 * Builds and checks license keys bound to an email address, an expiration date and the machine
 * name, and keeps the license data in the current user's registry. GenerateLicenseKey signs
 * "email|date|machine" with HMAC-SHA256 keyed by secretKey. It hashes that signature again with
 * SHA-1 and appends the date and machine name in plain text. ValidateLicenseKey reads the date
 * back out of a key and recomputes the key for comparison. SaveLicenseInfo writes email, date and
 * key under RegKey plus a marker under SecKey. LoadLicenseInfo, GetSecKey and
 * GetLicenseExpirationDate read these values back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PribeNex
{
    public static class LicenseManager
    {
        // Geheimschlüssel für die Berechnung der Signatur
        private const string secretKey = "your-secret-key";

        // Registry-Pfad für die Lizenzinformationen
        private const string RegKey = @"SOFTWARE\AlvaVex";
        private const string SecKey = @"SOFTWARE\Microsoft\Notepad"; // Dein gewünschter Registry-Pfad

        // Statische Methode zur Generierung eines Lizenzschlüssels
        public static string GenerateLicenseKey(string email, DateTime expirationDate)
        {
            string computerName = Environment.MachineName;
            // The date uses a fixed pattern and the invariant culture, so the same input gives the
            // same key under any locale; ValidateLicenseKey parses exactly this pattern. The email
            // is signed but never appears in the key, so validation needs it passed in again.
            string licenseData = $"{email}|{expirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}|{computerName}";
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                byte[] signature = hmac.ComputeHash(Encoding.UTF8.GetBytes(licenseData));
                // Konvertierung des Byte-Arrays in einen Base64-String (Output muss < 64 Zeichen sein)
                using (var sha1 = new SHA1Managed())
                {
                    byte[] hash = sha1.ComputeHash(signature);
                    // SHA-1 gives 20 bytes, so the Base64 part is always 28 characters and never
                    // contains '|'; the key therefore has the form hash|yyyy-MM-dd|machine.
                    return Convert.ToBase64String(hash) + "|" + expirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + computerName;
                }
            }
        }

        // Statische Methode zur Validierung des Lizenzschlüssels
        public static bool ValidateLicenseKey(string licenseKey, string email)
        {
            // Null, empty or separator-free input is rejected before any splitting or hashing.
            if (string.IsNullOrEmpty(licenseKey) || !licenseKey.Contains("|"))
                return false;

            var parts = licenseKey.Split('|');
            // Exactly three parts are required: hash, date and machine name.
            if (parts.Length != 3)
                return false;

            DateTime expirationDate;
            if (!DateTime.TryParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expirationDate))
                return false;
            // The parsed date is midnight of the expiration day, so the key already counts as
            // expired from the start of that day in local time.
            if (DateTime.Now > expirationDate)
                return false;

            // The key is rebuilt with the current machine name and the given email, so a key from
            // another computer or for another address never matches; the machine name inside the
            // key only matters through this comparison.
            string calculatedKey = GenerateLicenseKey(email, expirationDate);
            return string.Equals(licenseKey, calculatedKey, StringComparison.Ordinal);
        }

        // Speichert die Lizenzinformationen in der Registry
        public static void SaveLicenseInfo(string email, DateTime expirationDate, string licenseKey)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                key.SetValue("Email", email);
                key.SetValue("ExpirationDate", expirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                key.SetValue("LicenseKey", licenseKey);
            }

            // The marker value "1" is stored as a string, which GetSecKey reads back.
            using (var key = Registry.CurrentUser.CreateSubKey(SecKey))
            {
                key.SetValue("MInstallation", "1");
            }
        }



        // Lädt die Lizenzinformationen aus der Registry
        public static Tuple<string, DateTime, string> LoadLicenseInfo()
        {
            string email = null;
            // MinValue remains when the subkey is missing; TryParseExact also leaves MinValue for
            // a missing or malformed date.
            DateTime expirationDate = DateTime.MinValue;
            string licenseKey = null;

            using (var key = Registry.CurrentUser.OpenSubKey(RegKey))
            {
                if (key != null)
                {
                    email = key.GetValue("Email") as string;
                    string expStr = key.GetValue("ExpirationDate") as string;
                    DateTime.TryParseExact(expStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expirationDate);
                    licenseKey = key.GetValue("LicenseKey") as string;
                }
            }
            // With no subkey, the result holds nulls and MinValue.
            return Tuple.Create(email, expirationDate, licenseKey);
        }

        public static string GetSecKey()
        {
            string result = null;
            using (var key = Registry.CurrentUser.OpenSubKey(SecKey))
            {
                if (key != null)
                {
                    result = key.GetValue("MInstallation") as string;
                }
            }
            return result;
        }

        /// <summary>Gibt das Ablaufdatum der gespeicherten Lizenz zurück, sonst kein Wert.</summary>
        public static DateTime? GetLicenseExpirationDate()
        {
            var info = LoadLicenseInfo();
            // Both a stored email and a parsable date are required; the stored license key is not
            // checked here.
            if (info.Item1 != null && info.Item2 != DateTime.MinValue)
            {
                return info.Item2;
            }
            return null;
        }


    }
}
