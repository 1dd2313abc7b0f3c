using PribeNex;

namespace DalraVio.Helpers;

/// <summary>
/// Kennwortbasierte Ver- und Entschlüsselung über PribeNex.
/// </summary>
public static class CryptoHelper
{
    /// <summary>
    /// Password-based AES from PribeNex; Decrypt throws on a wrong password or damaged data, and
    /// VaultStore relies on that to move the file aside.
    /// </summary>
    public static byte[] Encrypt(string plainText, string password)
        => AesKennwortVerschluesselung.Verschluesseln(plainText, password);

    public static string Decrypt(byte[] data, string password)
        => AesKennwortVerschluesselung.Entschluesseln(data, password);
}
