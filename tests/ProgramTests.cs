using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace OFMmonitor.Tests
{
    /// <summary>
    /// Each test gets its own backup root holding OFMdb.sdf, made from OFMdb.sql, and ofmFbkup\,
    /// then runs Program.Main on it as the scheduler would.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ofm_" + Guid.NewGuid().ToString("N"));
        private readonly string _bkup;

        public ProgramTests()
        {
            _bkup = Path.Combine(_root, "ofmFbkup");
            Directory.CreateDirectory(_bkup);
            AppDomain.CurrentDomain.SetData("DataDirectory", _root);
            Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OFMdb.sql")));
            Setting("bkupDirectory", _root);
            Setting("LogErrors", "1");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private T Query<T>(Func<SqliteCommand, T> read, string commandText, object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(_root, "OFMdb.sdf")))
            using (SqliteCommand command = new SqliteCommand(commandText, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.Add(new SqliteParameter("@p" + i, values[i]));
                }
                connection.Open();
                return read(command);
            }
        }

        private int Sql(string commandText, params object[] values)
        {
            return Query(command => command.ExecuteNonQuery(), commandText, values);
        }

        private List<string> Column(string commandText, params object[] values)
        {
            return Query(command =>
            {
                List<string> column = new List<string>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        column.Add(Convert.ToString(reader.GetValue(0)));
                    }
                }
                return column;
            }, commandText, values);
        }

        private void Setting(string control, string setting)
        {
            Sql("DELETE FROM tblAppSettings WHERE Control = @p0", control);
            Sql("INSERT INTO tblAppSettings (Control, Setting) VALUES (@p0, @p1)", control, setting);
        }

        private List<string> Notes()
        {
            return Column("SELECT Note FROM tblLog");
        }

        private List<string> BackupFiles()
        {
            return Directory.GetFiles(_bkup).Select(Path.GetFileName).OrderBy(name => name).ToList();
        }

        /// <summary>
        /// A backup row and, when size is not negative, its file of that many bytes (sparse).
        /// </summary>
        private void Backup(int backupID, DateTime lastMod, long size)
        {
            string name = "9_" + backupID + ".ofmbk";
            Sql("INSERT INTO tblFileBackup (FileID, BackupID, BkupName, CRC, LastMod, WorkingDir) VALUES (9, @p0, @p1, @p2, @p3, @p4)",
                backupID, name, "hash" + backupID, lastMod, _root + "\\");
            if (size >= 0)
            {
                using (FileStream stream = File.Create(Path.Combine(_bkup, name)))
                {
                    stream.SetLength(size);
                }
            }
        }

        private string Watch(params string[] files)
        {
            string folder = Path.Combine(_root, "watch");
            Directory.CreateDirectory(folder);
            foreach (string file in files)
            {
                File.WriteAllText(Path.Combine(folder, file), "first " + file);
            }
            Sql("INSERT INTO tblFolderMonitor (FolderID, FolderPath) VALUES (1, @p0)", folder);
            return folder;
        }

        /// <summary>
        /// Runs Main; the quota warning box, when it opens, is dismissed with Return as a user would.
        /// </summary>
        private void Run()
        {
            bool running = true;
            Thread dismisser = new Thread(() =>
            {
                while (running)
                {
                    if (Xdotool("search --name \"Oops! File Manager\"") == 0)
                    {
                        Xdotool("key Return");
                    }
                    Thread.Sleep(300);
                }
            });
            dismisser.Start();
            try
            {
                typeof(OFMdbDataSet).Assembly.GetType("OFMmonitor.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                running = false;
                dismisser.Join();
            }
        }

        private static int Xdotool(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void Start_LogsCheckStartedAndCompleted()
        {
            Run();

            Assert.Contains("db clean started", Notes());
            Assert.Equal(new[] { "v.0.9.7" }, Column("SELECT Code FROM tblLog WHERE Note = @p0", "file check started"));
            Assert.Contains("file check completed", Notes());
        }

        [Fact]
        public void Start_WithoutBackupRoot_EndsRunBeforeAnyStep()
        {
            Sql("DELETE FROM tblAppSettings WHERE Control = @p0", "bkupDirectory");
            Watch("a.txt");

            Exception thrown = Assert.Throws<TargetInvocationException>(() => Run());

            Assert.IsType<IndexOutOfRangeException>(thrown.InnerException);
            Assert.Empty(Notes());
            Assert.Empty(Column("SELECT FileID FROM tblMonitoredFiles"));
        }
    }
}
