// Stand-in for Enterprise Library's Data Access Application Block Database class (the package is
// not served here). It runs the given SQL on the project's SQLite file through Mono.Data.Sqlite.
using System.Configuration;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        /// <summary>Name of the connection string that App.config holds for the database.</summary>
        public const string ConnectionStringName = "KSDatabase";

        public Database(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        /// <summary>The database of the configured connection string.</summary>
        public static Database FromConfiguration()
        {
            return new Database(ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString);
        }

        public DbConnection CreateConnection()
        {
            var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return new SqliteCommand(query);
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Value = value ?? System.DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public IDataReader ExecuteReader(DbCommand command)
        {
            command.Connection = CreateConnection();
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            using (command.Connection = CreateConnection())
                return command.ExecuteNonQuery();
        }

        public object ExecuteScalar(DbCommand command)
        {
            using (command.Connection = CreateConnection())
                return command.ExecuteScalar();
        }
    }
}
