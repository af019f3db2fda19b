// Stand-in for the HR system's parameter store (AlriDor.Parametry), read from the table parametry.
using System;
using AlriDor.Data;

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
            return GetNullOrData.GetString(DbPomocnik.Hodnota(
                "SELECT hodnota FROM parametry WHERE nazev = @p0 AND (id_podniku IS NULL OR id_podniku = 0) " +
                "AND (platnost_od IS NULL OR platnost_od <= @p1) ORDER BY platnost_od DESC LIMIT 1",
                name, DbPomocnik.Datum(DateTime.Today)));
        }
    }
}
