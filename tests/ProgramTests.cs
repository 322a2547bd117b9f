/*
 * Runs OFMmonitor.Program end to end against a scratch database and backup tree made for each
 * test. The constructor points DataDirectory at the new root so the program's connection string
 * finds OFMdb.sdf there, creates the tables and seeds two settings; Dispose deletes the whole
 * tree. Each test seeds rows and files, calls Run one or more times, then reads tables through
 * Column and the backup folder through BackupFiles. The helpers open the database file directly
 * through Mono.Data.Sqlite, one connection per call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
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
        /// <summary>
        /// xUnit builds a new instance for each test and each instance draws a new Guid, so tests
        /// share no files or rows.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ofm_" + Guid.NewGuid().ToString("N"));
        private readonly string _bkup;

        public ProgramTests()
        {
            _bkup = Path.Combine(_root, "ofmFbkup");
            Directory.CreateDirectory(_bkup);
            // The program's connection string names |DataDirectory|, so this must be set before
            // Run; the helpers use the file path directly.
            AppDomain.CurrentDomain.SetData("DataDirectory", _root);
            // Must run before Setting, which writes into tblAppSettings.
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
                        // Only the first column is kept, turned to text, so numbers compare as
                        // strings such as "2" and a NULL becomes an empty string.
                        column.Add(Convert.ToString(reader.GetValue(0)));
                    }
                }
                return column;
            }, commandText, values);
        }

        private void Setting(string control, string setting)
        {
            // Deleting before inserting keeps a single row per control, so a test can change a
            // setting between runs.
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
        /// A backup row and, when size is not negative, its file of that many bytes (sparse), under
        /// the given root or else the current one.
        /// </summary>
        private void Backup(int backupID, DateTime lastMod, long size, string root = null)
        {
            // Every seeded backup belongs to FileID 9 and follows the FileID-underscore naming
            // that FindNewFiles_AddsCopiesAndLogsEachFile checks for the program's own backups.
            string name = "9_" + backupID + ".ofmbk";
            root = root ?? _root;
            Sql("INSERT INTO tblFileBackup (FileID, BackupID, BkupName, CRC, LastMod, WorkingDir) VALUES (9, @p0, @p1, @p2, @p3, @p4)",
                backupID, name, "hash" + backupID, lastMod, root + "\\");
            if (size >= 0)
            {
                Directory.CreateDirectory(Path.Combine(root, "ofmFbkup"));
                using (FileStream stream = File.Create(Path.Combine(root, "ofmFbkup", name)))
                {
                    // Sets the length without writing bytes, so the 450000000-byte files in the
                    // quota tests are cheap to create.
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
                    // A zero exit code from the window search is taken to mean the warning box is
                    // open; the search repeats every 300 ms.
                    if (Xdotool("search --name \"Oops! File Manager\"") == 0)
                    {
                        Xdotool("key Return");
                    }
                    Thread.Sleep(300);
                }
            });
            dismisser.IsBackground = true;
            dismisser.Start();
            try
            {
                // Main is non-public and static, so it is found by reflection and invoked with no
                // arguments. Any exception it throws arrives wrapped in TargetInvocationException.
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
                // Output is drained before waiting so a full pipe cannot stall the child process.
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

            // Without bkupDirectory, the run throws IndexOutOfRangeException before it logs or
            // records anything, even though a folder is being watched.
            Exception thrown = Assert.Throws<TargetInvocationException>(() => Run());

            Assert.IsType<IndexOutOfRangeException>(thrown.InnerException);
            Assert.Empty(Notes());
            Assert.Empty(Column("SELECT FileID FROM tblMonitoredFiles"));
        }

        [Fact]
        public void CleanDB_DropsRowsWithoutFilesAndFilesWithoutRows()
        {
            // Row 1 has no file, 5_5.ofmbk has no row, and the .sdf copy is neither; the run
            // should drop the first two and keep the third.
            Backup(1, DateTime.Now, -1);
            Backup(2, DateTime.Now, 10);
            File.WriteAllText(Path.Combine(_bkup, "5_5.ofmbk"), "stray");
            File.WriteAllText(Path.Combine(_bkup, "OFMdb_1112026.sdf"), "copy");

            Run();

            Assert.Equal(new[] { "2" }, Column("SELECT BackupID FROM tblFileBackup"));
            Assert.Equal(new[] { "9_2.ofmbk", "OFMdb_1112026.sdf" }, BackupFiles());
            Assert.Contains("db clean complete", Notes());
        }

        [Fact]
        public void ChangeCheck_EditedFileGetsOneNewBackup()
        {
            string folder = Watch("a.txt", "b.txt");
            Run();

            // Appending changes a.txt's content, so the second run backs it up again while b.txt
            // stays at one backup.
            File.AppendAllText(Path.Combine(folder, "a.txt"), " edited");
            Run();

            string aID = Column("SELECT FileID FROM tblMonitoredFiles WHERE FileName = @p0", "a.txt").Single();
            string bID = Column("SELECT FileID FROM tblMonitoredFiles WHERE FileName = @p0", "b.txt").Single();
            List<string> aBackups = Column("SELECT BkupName FROM tblFileBackup WHERE FileID = @p0", aID);
            Assert.Equal(2, aBackups.Count);
            Assert.Single(Column("SELECT BkupName FROM tblFileBackup WHERE FileID = @p0", bID));
            Assert.Equal(3, BackupFiles().Count(name => name.EndsWith(".ofmbk")));
            Assert.Contains("first a.txt edited", aBackups.Select(name => File.ReadAllText(Path.Combine(_bkup, name))));
            Assert.Single(Notes(), "new version of file found");

            // a.txt now holds exactly what b.txt's backup holds. A third backup for a.txt shows
            // that matching another file's backup does not count as unchanged.
            File.WriteAllText(Path.Combine(folder, "a.txt"), "first b.txt");
            Run();

            Assert.Equal(3, Column("SELECT BkupName FROM tblFileBackup WHERE FileID = @p0", aID).Count);
        }

        [Fact]
        public void ChangeCheck_SameContentOrMissingFile_MakesNoBackup()
        {
            string folder = Watch("a.txt", "b.txt");
            Run();

            // Only the timestamp changes, so the md5 comparison finds the same content and logs it
            // under the file's path.
            File.SetLastWriteTime(Path.Combine(folder, "a.txt"), DateTime.Now.AddDays(-1));
            File.Delete(Path.Combine(folder, "b.txt"));
            Run();

            Assert.Equal(2, Column("SELECT BackupID FROM tblFileBackup").Count);
            Assert.Equal(new[] { Path.Combine(folder, "a.txt") },
                Column("SELECT Location FROM tblLog WHERE Note = @p0", "no change found via md5"));
            Assert.Equal(new[] { Path.Combine(folder, "b.txt") },
                Column("SELECT Location FROM tblLog WHERE Error = @p0", "console app - file does not exist"));
            Assert.Contains("2 files checked", Notes());
        }

        [Fact]
        public void SizeQuota_OverLimit_DeletesOldestUntilUnder()
        {
            // The current root holds 1,350,000,000 bytes in backups 1 to 3. Deleting the oldest,
            // backup 1, leaves 900,000,000, which is under a limit of 1 on the scale where
            // 950,000,000 bytes reads 0.95, so backups 2 and 3 stay. Backup 0 is older but lives
            // under another root, and it stays with its file.
            Setting("bkupSizeLimit", "1");
            string earlierRoot = Path.Combine(_root, "earlier");
            Backup(0, DateTime.Now.AddDays(-4), 10, earlierRoot);
            Backup(1, DateTime.Now.AddDays(-3), 450000000);
            Backup(2, DateTime.Now.AddDays(-2), 450000000);
            Backup(3, DateTime.Now.AddDays(-1), 450000000);

            // The two-minute timeout makes a deletion loop that never gets under the limit fail
            // the test instead of hanging it.
            Assert.True(Task.Run(() => Run()).Wait(TimeSpan.FromMinutes(2)), "the size check does not end");

            Assert.Equal(new[] { "0", "2", "3" }, Column("SELECT BackupID FROM tblFileBackup ORDER BY BackupID"));
            Assert.True(File.Exists(Path.Combine(earlierRoot, "ofmFbkup", "9_0.ofmbk")));
            Assert.Equal(new[] { "9_2.ofmbk", "9_3.ofmbk" }, BackupFiles().Where(name => name.EndsWith(".ofmbk")));
            Assert.Single(Notes(), "backup deleted due to space quota");
            Assert.Single(Column("SELECT Note FROM tblLog WHERE Error = @p0", "backup directory near or over warning size!"));
        }

        [Fact]
        public void SizeQuota_WarnsBelowLimitWithoutDeleting_AndZeroTurnsItOff()
        {
            // A limit of 0 turns the check off, so 950,000,000 bytes raise no warning.
            Setting("bkupSizeLimit", "0");
            Backup(1, DateTime.Now, 950000000);
            Run();

            Assert.Empty(Column("SELECT Note FROM tblLog WHERE Error = @p0", "backup directory near or over warning size!"));

            Setting("bkupSizeLimit", "1");
            Run();

            // With a limit of 1, the same backup reads 0.95 in the note; being under the limit, it
            // draws a warning and nothing is deleted.
            Assert.StartsWith("currently 0.95",
                Column("SELECT Note FROM tblLog WHERE Error = @p0", "backup directory near or over warning size!").Single());
            Assert.Equal(new[] { "1" }, Column("SELECT BackupID FROM tblFileBackup"));
            Assert.Contains("9_1.ofmbk", BackupFiles());
        }

        [Fact]
        public void CleanLogs_DropsRowsOlderThanLogLimit()
        {
            Setting("logLimit", "30");
            // Against a 30-day limit, only the 40-day-old row is dropped and the 20-day-old row
            // stays.
            Sql("INSERT INTO tblLog (LogID, LogDate, Note) VALUES (1, @p0, 'old'), (2, @p1, 'recent')",
                DateTime.Now.AddDays(-40), DateTime.Now.AddDays(-20));

            Run();

            Assert.Empty(Column("SELECT Note FROM tblLog WHERE LogID = 1"));
            Assert.Equal(new[] { "recent" }, Column("SELECT Note FROM tblLog WHERE LogID = 2"));
            Assert.Contains("log cleaned", Notes());
            Assert.Contains("file check started", Notes());
        }

        [Fact]
        public void CleanBackups_DropsBackupsOlderThanBkupLife()
        {
            // The 20-day-old backup is past a life of 10 and loses both its row and its file;
            // today's backup keeps both.
            Setting("bkupLife", "10");
            Backup(1, DateTime.Now.AddDays(-20), 10);
            Backup(2, DateTime.Now, 10);

            Run();

            Assert.Equal(new[] { "2" }, Column("SELECT BackupID FROM tblFileBackup"));
            Assert.DoesNotContain("9_1.ofmbk", BackupFiles());
            Assert.Contains("9_2.ofmbk", BackupFiles());
            Assert.Contains("backups cleaned", Notes());
        }

        [Fact]
        public void Settings_FallBackWhenMissingAndLogErrorsZeroLogsNoErrors()
        {
            // With no logLimit, bkupLife or bkupSizeLimit rows, the run falls back on other
            // values: a 400-day-old backup survives, and of the 40- and 20-day-old log rows only
            // the newer one stays. The watched folder does not exist, yet with LogErrors at 0 no
            // row carries an error other than none.
            Setting("LogErrors", "0");
            Sql("INSERT INTO tblFolderMonitor (FolderID, FolderPath) VALUES (1, @p0)", Path.Combine(_root, "gone"));
            Backup(1, DateTime.Now.AddDays(-400), 10);
            Sql("INSERT INTO tblLog (LogID, LogDate, Note) VALUES (1, @p0, 'old'), (2, @p1, 'recent')",
                DateTime.Now.AddDays(-40), DateTime.Now.AddDays(-20));

            Run();

            Assert.Equal(new[] { "1" }, Column("SELECT BackupID FROM tblFileBackup"));
            Assert.Contains("9_1.ofmbk", BackupFiles());
            Assert.Equal(new[] { "2" }, Column("SELECT LogID FROM tblLog WHERE LogID < 3"));
            Assert.Empty(Column("SELECT Error FROM tblLog WHERE Error <> @p0", "none"));
        }

        [Fact]
        public void FindNewFolders_AddsEachSubfolderOnce()
        {
            string folder = Watch();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));

            // The second run must find sub already registered and add nothing.
            Run();
            Run();

            Assert.Equal(new[] { Path.Combine(folder, "sub") },
                Column("SELECT FolderPath FROM tblFolderMonitor WHERE FolderID <> 1"));
            Assert.Single(Notes(), "new sub-folder found");
        }

        [Fact]
        public void FindNewFiles_AddsCopiesAndLogsEachFile()
        {
            string folder = Watch("a.txt", "b.log");

            Run();

            // ShortName is the file name without its extension.
            Assert.Equal(new[] { "a.txt|" + Path.Combine(folder, "a.txt") + "|a", "b.log|" + Path.Combine(folder, "b.log") + "|b" },
                Column("SELECT FileName || '|' || FilePath || '|' || ShortName FROM tblMonitoredFiles ORDER BY FileName"));
            foreach (string fileID in Column("SELECT FileID FROM tblMonitoredFiles"))
            {
                string name = Column("SELECT BkupName FROM tblFileBackup WHERE FileID = @p0", fileID).Single();
                Assert.StartsWith(fileID + "_", name);
                Assert.StartsWith("first ", File.ReadAllText(Path.Combine(_bkup, name)));
            }
            Assert.Equal(2, Notes().Count(note => note == "new file found"));
        }

        [Fact]
        public void BackupDB_CopiesOnceAndReplacesCopyFiveDaysOld()
        {
            DateTime now = DateTime.Now;
            // Today's database copy is named with month, day and year run together, without
            // padding or separators.
            string today = "OFMdb_" + now.Month + now.Day + now.Year + ".sdf";
            Run();

            Assert.Equal(new[] { today }, BackupFiles());

            string older = Path.Combine(_bkup, "OFMdb_older.sdf");
            // Renamed so that only the file's age can stop a new copy: at three days old no copy
            // is made, and at six days it is replaced by today's copy.
            File.Move(Path.Combine(_bkup, today), older);
            File.SetLastWriteTime(older, now.AddDays(-3));
            Run();

            Assert.Equal(new[] { "OFMdb_older.sdf" }, BackupFiles());

            File.SetLastWriteTime(older, now.AddDays(-6));
            Run();

            Assert.Equal(new[] { today }, BackupFiles());
        }
    }
}
