using System;
using System.Collections.Generic;
using System.Data.Common;
using Stubs.SqlServer;

namespace SoldeVex.PriveBex.Data.Core
{
    /// <summary>
    /// One database connection setting and its open transaction. While a transaction is open,
    /// every statement runs in it; otherwise each statement runs on a connection of its own.
    /// </summary>
    public class DbInstance
    {
        private readonly string server;
        private readonly string database;
        private readonly string user;
        private readonly string password;
        private DbConnection connection;
        private DbTransaction transaction;

        public DbInstance(string databaseType, string server, string database, string user, string password)
        {
            // SQL Server is the only type this build knows; the stand-in under stubs/SqlServer serves it.
            if (databaseType != "SQLServer")
                throw new NotSupportedException("DatabaseType " + databaseType + " is not supported.");
            this.server = server;
            this.database = database;
            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// Set by DatabaseBase.EnableTransaction; BeginTransaction opens nothing without it.
        /// </summary>
        public bool TransactionEnabled { get; set; }

        public void BeginTransaction()
        {
            if (!TransactionEnabled)
                return;
            connection = SqlServerConnection.Open(server, database, user, password);
            transaction = connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            transaction?.Commit();
            End();
        }

        public void RollBackTransaction()
        {
            transaction?.Rollback();
            End();
        }

        /// <summary>
        /// Rolls back whatever is still open and lets the connection go.
        /// </summary>
        public void CloseTransaction()
        {
            RollBackTransaction();
        }

        private void End()
        {
            transaction = null;
            connection?.Dispose();
            connection = null;
        }

        public List<Dictionary<string, object>> Query(string sql, params object[] values)
        {
            return Run(sql, values, command =>
            {
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.GetValue(i);
                        rows.Add(row);
                    }
                }
                return rows;
            });
        }

        public int Execute(string sql, params object[] values)
        {
            return Run(sql, values, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// The columns of a query's result, with the primary key ones marked.
        /// </summary>
        public List<TableStructure> Columns(string sql)
        {
            return Run(sql, new object[0], command =>
            {
                List<TableStructure> columns = new List<TableStructure>();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    foreach (DbColumn column in reader.GetColumnSchema())
                        columns.Add(new TableStructure { ColumnName = column.ColumnName, IsKey = column.IsKey == true });
                }
                return columns;
            });
        }

        /// <summary>
        /// Values bind in order to @p0, @p1, ...; null is sent as SQL NULL.
        /// </summary>
        private T Run<T>(string sql, object[] values, Func<DbCommand, T> work)
        {
            DbConnection own = transaction == null ? SqlServerConnection.Open(server, database, user, password) : null;
            try
            {
                using (DbCommand command = (own ?? connection).CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = SqlServerConnection.ToMariaDb(sql);
                    for (int i = 0; i < values.Length; i++)
                    {
                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = "@p" + i;
                        parameter.Value = values[i] ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    return work(command);
                }
            }
            finally
            {
                own?.Dispose();
            }
        }
    }
}
