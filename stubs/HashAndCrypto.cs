// Stand-in for the HR system's hashing helpers (AlriDor.HashAndCrypto, AlriDor.HashAndCryptoClass),
// built on the standard algorithms their names give.
using System;
using System.Security.Cryptography;
using System.Text;

namespace AlriDor
{
    public static class HashAndCrypto
    {
        public enum HashType
        {
            Sha384
        }

        /// <summary>Base64 hashe SHA-384 textu (UTF-8), zkrácený na len znaků (len &lt;= 0: celý).</summary>
        public static string GetHash(string s, HashType type, int len)
        {
            byte[] hash;
            using (HashAlgorithm algoritmus = SHA384.Create())
                hash = algoritmus.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty));
            return Zkrat(Convert.ToBase64String(hash), len);
        }

        /// <summary>Jednosměrný kód textu: Base64 hashe SHA-256 (UTF-8), zkrácený na len znaků.</summary>
        public static string CodePassword(string s, int len)
        {
            byte[] hash;
            using (HashAlgorithm algoritmus = SHA256.Create())
                hash = algoritmus.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty));
            return Zkrat(Convert.ToBase64String(hash), len);
        }

        internal static string Zkrat(string text, int len)
        {
            return len > 0 && text.Length > len ? text.Substring(0, len) : text;
        }
    }

    public static class HashAndCryptoClass
    {
        /// <summary>Base64(SHA-256(UTF-8(heslo + sůl))).</summary>
        public static string GenerateSaltedHashBase64(string password, string salt)
        {
            using (HashAlgorithm algoritmus = SHA256.Create())
                return Convert.ToBase64String(algoritmus.ComputeHash(Encoding.UTF8.GetBytes((password ?? string.Empty) + (salt ?? string.Empty))));
        }
    }
}
