/*
 * Two exceptions with fixed German messages; both derive from CryptographicException, so handlers
 * for that type, such as VersucheEntschluesseln's, also catch them.
 */
using System.Security.Cryptography;

namespace PribeNex
{
    public sealed class FremderSchluesselException : CryptographicException
    {
        public FremderSchluesselException()
            : base("Diese Daten gehören zu einer anderen Lizenz.")
        {
        }
    }



    public sealed class FalschesKennwortException : CryptographicException
    {
        public FalschesKennwortException()
            : base("Das Kennwort passt nicht zu diesen Daten.")
        {
        }
    }
}
