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
            return Zkrat(Base64Hash(SHA384.Create(), s), len);
        }

        /// <summary>Jednosměrný kód textu: Base64 hashe SHA-256 (UTF-8), zkrácený na len znaků.</summary>
        public static string CodePassword(string s, int len)
        {
            return Zkrat(Base64Hash(SHA256.Create(), s), len);
        }

        internal static string Zkrat(string text, int len)
        {
            return len > 0 && text.Length > len ? text.Substring(0, len) : text;
        }

        /// <summary>Base64 hashe textu (UTF-8, null jako prázdný text); algoritmus se po použití uvolní.</summary>
        internal static string Base64Hash(HashAlgorithm algoritmus, string s)
        {
            using (algoritmus)
                return Convert.ToBase64String(algoritmus.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty)));
        }
    }

    public static class HashAndCryptoClass
    {
        /// <summary>Base64(SHA-256(UTF-8(heslo + sůl))).</summary>
        public static string GenerateSaltedHashBase64(string password, string salt)
        {
            return HashAndCrypto.Base64Hash(SHA256.Create(), (password ?? string.Empty) + (salt ?? string.Empty));
        }
    }
}
