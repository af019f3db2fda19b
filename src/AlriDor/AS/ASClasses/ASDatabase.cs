using Microsoft.Practices.EnterpriseLibrary.Data;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// The database of the application server: the one of the configured connection string
    /// (Database.ConnectionStringName), which the callers put into Globals.Db.
    /// </summary>
    public static class ASDatabase
    {
        public static Database CreateDatabase()
        {
            return Database.FromConfiguration();
        }
    }
}
