// Stand-in for the HR system's parameter store (AlriDor.Parametry), read from the table parametry.
using System;

namespace AlriDor
{
    public static class Parametry
    {
        /// <summary>
        /// Hodnota parametru platná dnes pro všechny podniky (id_podniku prázdné nebo 0);
        /// nejnovější platnost_od vyhrává. Chybějící parametr dává prázdný text.
        /// </summary>
        public static string ParametrCti(string name)
        {
            return Funkce.Parametr_cti.Get(name, DateTime.Today, 0);
        }
    }
}
