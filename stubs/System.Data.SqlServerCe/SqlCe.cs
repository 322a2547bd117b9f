// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe), whose engine is Windows-native
// and not to be had here. It holds only the members that OFMmonitor's typed DataSet calls and
// hands the real work to SQLite through Mono.Data.Sqlite, so an .sdf file is a SQLite database.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public SqlCeConnection(string connectionString)
        {
            // A Data Source is written with Windows separators, such as "|DataDirectory|\OFMdb.sdf".
            Connection = new SqliteConnection(connectionString.Replace('\\', '/'));
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public sealed class SqlCeCommand : IDisposable
    {
        internal readonly SqliteCommand Command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            Command = new SqliteCommand(commandText, connection.Connection);
            Parameters = new SqlCeParameterCollection(Command.Parameters);
        }

        public SqlCeParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return Command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            Command.Dispose();
        }
    }

    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection _parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            _parameters = parameters;
        }

        public void AddWithValue(string parameterName, object value)
        {
            _parameters.Add(new SqliteParameter(parameterName, value));
        }
    }

    public sealed class SqlCeDataAdapter : IDisposable
    {
        private readonly SqliteDataAdapter _adapter;

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            _adapter = new SqliteDataAdapter(selectCommand.Command);
        }

        /// <summary>
        /// Opens and closes the command's connection itself when it is closed.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            return _adapter.Fill(dataTable);
        }

        public void Dispose()
        {
            _adapter.Dispose();
        }
    }
}
