// Stand-in for SQL Server's context connection, which exists only inside SQL Server, the host.
// It opens the host's current database: one SQLite database in memory, shared by all its
// connections and kept while one of them is open. Any other connection string is handed to
// SQLite as it is. Only the members this project calls are here.
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        /// <summary>The SQLite database that the context connection opens.</summary>
        public const string ContextDatabase = "Data Source=context;Mode=Memory;Cache=Shared";

        readonly SqliteConnection connection;

        public SqlConnection(string connectionString)
        {
            connection = new SqliteConnection(connectionString == "context connection=true" ? ContextDatabase : connectionString);
        }

        public void Open()
        {
            connection.Open();
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(connection.CreateCommand());
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    public sealed class SqlCommand
    {
        readonly SqliteCommand command;

        internal SqlCommand(SqliteCommand command)
        {
            this.command = command;
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        /// <summary>The first column of the first row, or null where there is no row.</summary>
        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }
    }
}
