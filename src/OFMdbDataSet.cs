/*
 * Gives the program typed tables over its SQL Server Compact database, plus adapter classes that
 * query or change them. Every adapter method goes through OFMdbCommand. It opens a new connection
 * from the OFMdbConnectionString setting, binds the given values as @p0, @p1 and so on, and then
 * either fills a table or runs a statement and returns the affected-row count. Only
 * tblMonitoredFiles belongs to the data set; every other query returns a fresh table that no set
 * owns. No connection or other state lives between calls, so adapter methods may be called in any
 * order.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlServerCe;

namespace OFMmonitor
{
    /// <summary>
    /// Typed DataSet over OFMdb.sdf, holding only the members that Program calls.
    /// </summary>
    public class OFMdbDataSet : DataSet
    {
        /// <summary>
        /// Created once with the set. The constructor adds it to Tables and the property returns
        /// this same instance, so rows that tblMonitoredFilesTableAdapter.Fill loads into it are
        /// visible through the set.
        /// </summary>
        private readonly tblMonitoredFilesDataTable _tblMonitoredFiles = new tblMonitoredFilesDataTable();

        public OFMdbDataSet()
        {
            DataSetName = "OFMdbDataSet";
            // A DataTable can belong to only one DataSet, so this instance cannot also be added to
            // another set.
            Tables.Add(_tblMonitoredFiles);
        }

        public tblMonitoredFilesDataTable tblMonitoredFiles
        {
            get { return _tblMonitoredFiles; }
        }

        /// <summary>
        /// A table whose rows are counted, indexed and enumerated as TRow.
        /// </summary>
        public abstract class OFMdbDataTable<TRow> : DataTable, IEnumerable where TRow : DataRow
        {
            /// <summary>
            /// tableName becomes TableName. OFMdbCommand.Fill writes into whatever table object it
            /// is given, so the name does not decide which table receives rows.
            /// </summary>
            protected OFMdbDataTable(string tableName) : base(tableName)
            {
            }

            /// <summary>
            /// Counts every row now held, including rows appended by earlier fills of the same
            /// table.
            /// </summary>
            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// The cast holds because the typed tables build every row through NewRowFromBuilder.
            /// An index past the end, including 0 on an empty table, throws
            /// IndexOutOfRangeException from Rows.
            /// </summary>
            public TRow this[int index]
            {
                get { return (TRow)Rows[index]; }
            }

            public IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            /// <summary>
            /// Reports TRow as the row type, matching the rows that the NewRowFromBuilder overrides
            /// create. For the DataRow tables, the base builder already makes plain DataRow rows.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }
        }

        /// <summary>
        /// Rows are plain DataRow, so columns are read by name or index; the same holds for the
        /// backup and log tables below.
        /// </summary>
        public class tblAppSettingsDataTable : OFMdbDataTable<DataRow>
        {
            public tblAppSettingsDataTable() : base("tblAppSettings")
            {
            }
        }

        public class tblMonitoredFilesDataTable : OFMdbDataTable<tblMonitoredFilesRow>
        {
            public tblMonitoredFilesDataTable() : base("tblMonitoredFiles")
            {
            }

            /// <summary>
            /// Every row this table makes, including the ones Fill adds, comes from here, which
            /// keeps the indexer's cast valid.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new tblMonitoredFilesRow(builder);
            }
        }

        public class tblFileBackupDataTable : OFMdbDataTable<DataRow>
        {
            public tblFileBackupDataTable() : base("tblFileBackup")
            {
            }
        }

        public class tblLogDataTable : OFMdbDataTable<DataRow>
        {
            public tblLogDataTable() : base("tblLog")
            {
            }
        }

        public class tblFolderMonitorDataTable : OFMdbDataTable<tblFolderMonitorRow>
        {
            public tblFolderMonitorDataTable() : base("tblFolderMonitor")
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new tblFolderMonitorRow(builder);
            }
        }

        /// <summary>
        /// Has no column properties, so values are read through the DataRow indexers. The internal
        /// constructor leaves creation to the table's row builder.
        /// </summary>
        public class tblMonitoredFilesRow : DataRow
        {
            internal tblMonitoredFilesRow(DataRowBuilder builder) : base(builder)
            {
            }
        }

        public class tblFolderMonitorRow : DataRow
        {
            internal tblFolderMonitorRow(DataRowBuilder builder) : base(builder)
            {
            }
        }
    }
}

namespace OFMmonitor.OFMdbDataSetTableAdapters
{
    /// <summary>
    /// Runs the adapters' SQL on the database that OFMdbConnectionString names. Values are bound
    /// in order as @p0, @p1, ...
    /// </summary>
    internal static class OFMdbCommand
    {
        private static SqlCeCommand Create(SqlCeConnection connection, string commandText, object[] values)
        {
            SqlCeCommand command = new SqlCeCommand(commandText, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }

        /// <summary>
        /// There is no explicit Open because the data adapter opens the closed connection for the
        /// fill and closes it again. Rows are appended to whatever the table already holds, and the
        /// same table is returned so callers can pass a new table and use the result directly.
        /// </summary>
        internal static T Fill<T>(T table, string commandText, params object[] values) where T : DataTable
        {
            using (SqlCeConnection connection = new SqlCeConnection(Properties.Settings.Default.OFMdbConnectionString))
            using (SqlCeCommand command = Create(connection, commandText, values))
            using (SqlCeDataAdapter adapter = new SqlCeDataAdapter(command))
            {
                adapter.Fill(table);
            }
            return table;
        }

        internal static int Execute(string commandText, params object[] values)
        {
            using (SqlCeConnection connection = new SqlCeConnection(Properties.Settings.Default.OFMdbConnectionString))
            using (SqlCeCommand command = Create(connection, commandText, values))
            {
                // ExecuteNonQuery needs an open connection, unlike the adapter fill. The return is
                // the number of rows affected, and disposal closes the connection even when the
                // statement throws.
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }
    }

    public class tblAppSettingsTableAdapter
    {
        /// <summary>
        /// Returns every row whose Control equals the argument. When none matches, the table is
        /// empty and its indexer throws on index 0.
        /// </summary>
        public OFMdbDataSet.tblAppSettingsDataTable GetDataByControl(string Control)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblAppSettingsDataTable(),
                "SELECT * FROM tblAppSettings WHERE Control = @p0", Control);
        }
    }

    public class tblMonitoredFilesTableAdapter
    {
        /// <summary>
        /// Returns the row count after the load, which also includes rows the table held before.
        /// </summary>
        public int Fill(OFMdbDataSet.tblMonitoredFilesDataTable dataTable)
        {
            OFMdbCommand.Fill(dataTable, "SELECT * FROM tblMonitoredFiles");
            return dataTable.Count;
        }

        public OFMdbDataSet.tblMonitoredFilesDataTable GetDataByFileID(int FileID)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblMonitoredFilesDataTable(),
                "SELECT * FROM tblMonitoredFiles WHERE FileID = @p0", FileID);
        }

        public OFMdbDataSet.tblMonitoredFilesDataTable GetDataByFilePath(string FilePath)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblMonitoredFilesDataTable(),
                "SELECT * FROM tblMonitoredFiles WHERE FilePath = @p0", FilePath);
        }

        /// <summary>
        /// FileID is written as given rather than generated. The return is the affected-row count,
        /// 1 when the row is added.
        /// </summary>
        public int Insert(int FileID, string FileName, string FilePath, string ShortName)
        {
            return OFMdbCommand.Execute("INSERT INTO tblMonitoredFiles (FileID, FileName, FilePath, ShortName) " +
                "VALUES (@p0, @p1, @p2, @p3)", FileID, FileName, FilePath, ShortName);
        }
    }

    public class tblFileBackupTableAdapter
    {
        public OFMdbDataSet.tblFileBackupDataTable GetData()
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFileBackupDataTable(), "SELECT * FROM tblFileBackup");
        }

        /// <summary>
        /// Both values must match exactly, so the DateTime passed needs the same value the row was
        /// stored with.
        /// </summary>
        public OFMdbDataSet.tblFileBackupDataTable GetDataByLastModnFileId(DateTime LastMod, int FileID)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFileBackupDataTable(),
                "SELECT * FROM tblFileBackup WHERE LastMod = @p0 AND FileID = @p1", LastMod, FileID);
        }

        public OFMdbDataSet.tblFileBackupDataTable GetDataByCRC(string CRC)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFileBackupDataTable(),
                "SELECT * FROM tblFileBackup WHERE CRC = @p0", CRC);
        }

        public OFMdbDataSet.tblFileBackupDataTable GetDataByBackupName(string BkupName)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFileBackupDataTable(),
                "SELECT * FROM tblFileBackup WHERE BkupName = @p0", BkupName);
        }

        public OFMdbDataSet.tblFileBackupDataTable GetDataByBackupID(int BackupID)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFileBackupDataTable(),
                "SELECT * FROM tblFileBackup WHERE BackupID = @p0", BackupID);
        }

        /// <summary>
        /// Ascending LastMod, so the first row is the oldest backup.
        /// </summary>
        public OFMdbDataSet.tblFileBackupDataTable GetDataByOldestFirst()
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFileBackupDataTable(),
                "SELECT * FROM tblFileBackup ORDER BY LastMod");
        }

        /// <summary>
        /// Strict less-than: with a cut-off ten days back, a backup twenty days old is returned,
        /// and one stamped exactly at the cut-off is not.
        /// </summary>
        public OFMdbDataSet.tblFileBackupDataTable GetDataByLastMod(DateTime LastMod)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFileBackupDataTable(),
                "SELECT * FROM tblFileBackup WHERE LastMod < @p0", LastMod);
        }

        /// <summary>
        /// Uses the same comparison as GetDataByLastMod, so it deletes exactly the rows that query
        /// returns for the same cut-off.
        /// </summary>
        public int DeleteQuerybyLastMod(DateTime LastMod)
        {
            return OFMdbCommand.Execute("DELETE FROM tblFileBackup WHERE LastMod < @p0", LastMod);
        }

        public int Delete(int FileID, int BackupID)
        {
            return OFMdbCommand.Execute("DELETE FROM tblFileBackup WHERE FileID = @p0 AND BackupID = @p1",
                FileID, BackupID);
        }

        public int Insert(int FileID, int BackupID, string BkupName, string CRC, DateTime LastMod, string WorkingDir)
        {
            return OFMdbCommand.Execute("INSERT INTO tblFileBackup (FileID, BackupID, BkupName, CRC, LastMod, WorkingDir) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", FileID, BackupID, BkupName, CRC, LastMod, WorkingDir);
        }
    }

    public class tblLogTableAdapter
    {
        public OFMdbDataSet.tblLogDataTable GetDataByLogID(int LogID)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblLogDataTable(),
                "SELECT * FROM tblLog WHERE LogID = @p0", LogID);
        }

        public int DeleteQueryByDate(DateTime LogDate)
        {
            // Strict less-than on the stored datetime, so a row logged exactly at the cut-off
            // stays.
            return OFMdbCommand.Execute("DELETE FROM tblLog WHERE LogDate < @p0", LogDate);
        }

        /// <summary>
        /// LogDate comes as DateTime.ToString() text and is stored as the datetime it names, so
        /// that DeleteQueryByDate compares times rather than text.
        /// </summary>
        public int Insert(int LogID, string LogDate, int BackupID, int FileID, string Error, string Note,
            string Code, string Location)
        {
            // Convert.ToDateTime parses LogDate with the current culture before any connection
            // opens. Unparsable text therefore throws FormatException and nothing is written, and
            // a null string becomes DateTime.MinValue.
            return OFMdbCommand.Execute("INSERT INTO tblLog (LogID, LogDate, BackupID, FileID, Error, Note, Code, Location) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                LogID, Convert.ToDateTime(LogDate), BackupID, FileID, Error, Note, Code, Location);
        }
    }

    public class tblFolderMonitorTableAdapter
    {
        public OFMdbDataSet.tblFolderMonitorDataTable GetData()
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFolderMonitorDataTable(), "SELECT * FROM tblFolderMonitor");
        }

        public OFMdbDataSet.tblFolderMonitorDataTable GetDataByPath(string FolderPath)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFolderMonitorDataTable(),
                "SELECT * FROM tblFolderMonitor WHERE FolderPath = @p0", FolderPath);
        }

        public OFMdbDataSet.tblFolderMonitorDataTable GetDataByFolderID(int FolderID)
        {
            return OFMdbCommand.Fill(new OFMdbDataSet.tblFolderMonitorDataTable(),
                "SELECT * FROM tblFolderMonitor WHERE FolderID = @p0", FolderID);
        }

        public int Insert(int FolderID, string FolderPath)
        {
            return OFMdbCommand.Execute("INSERT INTO tblFolderMonitor (FolderID, FolderPath) VALUES (@p0, @p1)",
                FolderID, FolderPath);
        }
    }
}
