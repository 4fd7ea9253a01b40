// Stand-in for SQL Server, which cannot run here: MariaDB does its work, reached with MySqlConnector.
// It opens the connection and turns the three T-SQL forms that the code sends into MariaDB's.
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Stubs.SqlServer
{
    public static class SqlServerConnection
    {
        /// <summary>
        /// Opens a connection; server is written the SQL Server way, "host" or "host,port".
        /// </summary>
        public static DbConnection Open(string server, string database, string user, string password)
        {
            string[] hostPort = server.Split(',');
            var builder = new MySqlConnectionStringBuilder
            {
                Server = hostPort[0],
                Database = database,
                UserID = user,
                Password = password,
            };
            if (hostPort.Length > 1)
                builder.Port = uint.Parse(hostPort[1]);
            var connection = new MySqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Drops the WITH (NOLOCK) table hint and the dbo. owner prefix, and turns
        /// EXEC/EXECUTE name 'a', 'b' into CALL name('a', 'b').
        /// </summary>
        public static string ToMariaDb(string sql)
        {
            sql = Regex.Replace(sql, @"\s+WITH\s*\(\s*NOLOCK\s*\)", " ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"^\s*EXEC(?:UTE)?\s+(\w+)\s*(.*?)\s*;?\s*$", "CALL $1($2)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
