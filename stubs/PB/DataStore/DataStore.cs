// Stand-in for the HR system's DataStore helpers (AlriDor.PB.DataStore.DataStore).
using System.Data;

namespace AlriDor.PB.DataStore
{
    public static class DataStore
    {
        /// <summary>Počet řádků tabulky; null má 0 řádků.</summary>
        public static int RowCount(this DataTable dt)
        {
            return dt?.Rows.Count ?? 0;
        }
    }
}
