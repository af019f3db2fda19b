// Stand-in for the HR system's licensee identification (AlriDor.Zakaznik). There is no licence:
// no customer code and no module is the current one.
using System;

namespace AlriDor
{
    public static class Zakaznik
    {
        public static bool IsCurrent(string code)
        {
            return false;
        }

        public static bool HasModul(string modul)
        {
            return false;
        }

        /// <summary>Legislativa z parametru "Legislativa" (např. CZ, SK), výchozí CZ.</summary>
        public static string Legislativa()
        {
            string legislativa = Parametry.ParametrCti("Legislativa").Trim().ToUpperInvariant();
            return legislativa.Length == 0 ? "CZ" : legislativa;
        }

        public static bool IsSR()
        {
            return Legislativa() == "SK";
        }
    }
}
