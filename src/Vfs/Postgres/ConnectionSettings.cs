using Npgsql;

namespace Vfs.Postgres
{
    /// <summary>
    /// The login a manager connects with. Host is "name" or "name:port"; the database is the
    /// user's default one, which bears the user's name.
    /// </summary>
    public class ConnectionSettings
    {
        public string ConnectionString { get; private set; }

        public ConnectionSettings(string username, string password, string host)
        {
            ConnectionString = new NpgsqlConnectionStringBuilder
            {
                Username = username,
                Password = password,
                Host = host
            }.ConnectionString;
        }
    }
}
