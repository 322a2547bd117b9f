/*
 * Keeps dated copies of watched files in a backup folder and keeps a SQL Server Compact database
 * of files, folders, backups and log entries in step with what is on disk. Main reads its settings
 * first and stores the working directory and the error-logging flag in static fields that the
 * other methods share. It then runs each stage inside its own try block: database cleanup, the
 * change check of tracked files, the size quota, the log purge, the age-based backup purge, the
 * search for new subfolders and files, and a periodic copy of the database file. A changed or new
 * file is copied into ofmFbkup under a name made from its file ID and a backup ID, and a backup
 * row records its MD5 hash and last-write time. Most steps write a log row through logit, which
 * picks random unused IDs in the same way as the other ID helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Security.Cryptography;
using OFMmonitor;

namespace OFMmonitor
{
    class Program
    {
        /// <summary>
        /// Root folder taken from the bkupDirectory setting, stored without a trailing separator.
        /// checkChanges, findNewFiles, cleanDB and backupDB append "\\" and then ofmFbkup to it.
        /// </summary>
        private static string _workingDir = String.Empty;
        /// <summary>
        /// When this is false, most caught failures and a few routine status entries are not
        /// written to the log. Status rows that are not gated by this flag are still written.
        /// </summary>
        private static bool _logErrors = true;

        static void Main(string[] args)
        {
            System.Diagnostics.Stopwatch _stpWatch = new System.Diagnostics.Stopwatch();
            _stpWatch.Start();

            OFMdbDataSetTableAdapters.tblAppSettingsTableAdapter _settings = new OFMdbDataSetTableAdapters.tblAppSettingsTableAdapter();
            OFMdbDataSet.tblMonitoredFilesDataTable _monFiles = new OFMdbDataSet.tblMonitoredFilesDataTable();

            // This read is outside any try block, so a missing bkupDirectory row throws here and
            // Main ends before any stage runs.
            _workingDir = _settings.GetDataByControl("bkupDirectory")[0]["Setting"].ToString();
            try
            {
                // The setting is stored as integer text, so "0" gives false and any other number
                // gives true. A missing or non-numeric value leaves the default of true.
                _logErrors = Convert.ToBoolean(Convert.ToInt32(_settings.GetDataByControl("LogErrors")[0]["Setting"].ToString()));
            }
            catch { }

            
            try
            {
                logit(0, 0, "none", "db clean started", "", "");
                // Cleanup runs first, so backup rows whose files are gone are dropped before the
                // change check compares files against the backups table.
                cleanDB();
            }
            catch (Exception Ex)
            {
                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "clean db failed", "", "");
                }

            }
                        
            logit(0, 0, "none", "file check started", "v.0.9.7", Directory.GetCurrentDirectory());
                      
            System.Threading.Thread.Sleep(1000);

            try
            {
                // getTrackedFiles returns null when the fill fails. checkChanges then throws when
                // it reads Rows, and the catch below logs that as a failed file check.
                _monFiles = getTrackedFiles();
                checkChanges(_monFiles);
            }
            catch (Exception Ex)
            {
                System.Threading.Thread.Sleep(500);
                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "file check failed", "", "tracked files or check changes");
                }
 
            }

            // check destination directory size- dont exceed if set
            try
            {
                // This reads the same setting that was stored in _workingDir.
                String bkupDir = _settings.GetDataByControl("bkupDirectory").Rows[0]["Setting"].ToString();
                // The limit is in gigabytes, and a value of 0 or less turns the check off. A
                // non-numeric value throws into the catch below, which skips the whole size check.
                int bkupSizeLimit = Convert.ToInt32(_settings.GetDataByControl("bkupSizeLimit").Rows[0]["Setting"].ToString());
                if (bkupSizeLimit > 0)
                {
                    long dirSize = 0;
                    // GetFiles lists only the top level of ofmFbkup. The database copies made by
                    // backupDB sit there too and count toward the size.
                    foreach (string file in Directory.GetFiles(bkupDir + "\\ofmFbkup"))
                    {
                        FileInfo fileinfo = new FileInfo(file);
                        dirSize += fileinfo.Length;
                    }
                    // Decimal gigabytes: 9,500,000,000 bytes gives 9.5.
                    double dirGB = dirSize / 1000000000.0;
                    // The warning starts at 90 percent of the limit. With a limit of 10, the
                    // threshold is 9.0, so 9.5 GB shows the warning.
                    double threshold = bkupSizeLimit * .90;
                    if (dirGB >=  threshold)
                    {
                        // The message box blocks the run until the user clicks OK.
                        System.Windows.Forms.MessageBox.Show("Backup directory near or over warning size!" +
                            System.Environment.NewLine + "Currently " + dirGB.ToString() + " GB" + System.Environment.NewLine + 
                            "Clicking OK will remove old backups until directory is less than " + bkupSizeLimit.ToString() + " GB", 
                            "Oops! File Manager", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                        logit(0, 0, "backup directory near or over warning size!",
                            "currently " + dirGB.ToString() + " GB", "", bkupDir + "\\ofmFbkup");
                        // Backups are removed only when the folder is over the limit itself. At
                        // 9.5 GB against a limit of 10 the difference is -0.5, so the user only
                        // sees a warning. At 10.4 GB the difference is 0.4, so the removal loop
                        // starts.
                        double sizeDiff = dirGB - bkupSizeLimit;
                        if (sizeDiff > 0)
                        {
                            // Backups are removed one at a time, oldest first, and the folder is
                            // re-measured after each removal until it is at or under the limit.
                            // A backup that can't be removed is skipped on the next pass.
                            int skipped = 0;
                            do
                            {
                                // After a successful removal its row is gone, so the same index
                                // then reaches the next oldest row.
                                if (!deleteOldestFirst(bkupDir + "\\", skipped))
                                {
                                    skipped++;
                                }

                                dirSize = 0;
                                foreach (string file in Directory.GetFiles(bkupDir + "\\ofmFbkup"))
                                {
                                    FileInfo fileinfo = new FileInfo(file);
                                    dirSize += fileinfo.Length;
                                }
                                dirGB = dirSize / 1000000000.0;
                                sizeDiff = dirGB - bkupSizeLimit;

                            } while (sizeDiff > 0);
                            
                        }
                    }
                                      
                        
                }

            }
            catch (Exception Ex)
            {
                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "directory size check failed", "", "size warning");
                }
            }


            // clean logs - logs older than logLimit days (default 30) are purged
            int olderThanDays = 30;
            try
            {
                // A missing or non-numeric logLimit keeps the default of 30 days.
                olderThanDays = Convert.ToInt32(_settings.GetDataByControl("logLimit").Rows[0]["Setting"].ToString());
            }
            catch { }
            try
            {                
                cleanLogs(olderThanDays);
            }

            catch (Exception Ex)
            {
                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "cleanLogs() failed", "", "");
                }
            }


            // check if old backups need to be removed
            olderThanDays = 0;
            try
            {
                // A missing or non-numeric bkupLife leaves 0, which keeps every backup.
                olderThanDays = Convert.ToInt32(_settings.GetDataByControl("bkupLife").Rows[0]["Setting"].ToString());
            }
            catch { }
            
            if (olderThanDays == 0)
            {
                // keep all versions
            }
            else
            {
                try
                {
                    cleanBackups(olderThanDays);
                }
                catch (Exception Ex)
                {
                    if (_logErrors)
                    {
                        logit(0, 0, Ex.Message, "cleanBackups() failed", "", "");
                    }
                }
            }
            
            // find any *new* folders in monitored parent folders
            try
            {
                // New subfolders are registered before findNewFiles reads the folder table, so
                // files inside them are picked up in the same run.
                findNewFolders();
            }
            catch (Exception Ex)
            {
                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "findNewFolders() failed", "", "");
                }
            }

            // find any *new* files in monitored folders
            try
            {
                findNewFiles();
            }
            catch (Exception Ex)
            {
                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "findNewFiles() failed", "", "");
                }
            }

            // periodic single db backup
            try
            {
                backupDB();
            }
            catch (Exception Ex)
            {
                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "backupDB() failed", "", "");
                }
            }

                        
            System.Threading.Thread.Sleep(500);
            _stpWatch.Stop();           
            // The elapsed time is cut to whole seconds and includes the sleeps and any time the
            // warning box waited for OK.
            logit(0, 0, "none", "file check completed", "elapse time of " + ((int)_stpWatch.Elapsed.TotalSeconds).ToString() + " seconds", "");
            

        }

        /// <summary>
        /// Loads every row that the adapter's Fill query returns into a new data set. When the fill
        /// fails it logs the error and returns null.
        /// </summary>
        private static OFMdbDataSet.tblMonitoredFilesDataTable getTrackedFiles()
        {
            OFMdbDataSet _dataSet = new OFMdbDataSet();
            OFMdbDataSetTableAdapters.tblMonitoredFilesTableAdapter _tblmonFiles = new
                OFMdbDataSetTableAdapters.tblMonitoredFilesTableAdapter();

            try
            {
                _tblmonFiles.Fill(_dataSet.tblMonitoredFiles);
            }
            catch (Exception Ex)
            {

                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "", "", "console app tblmonFiles.Fill(dataSet.tblMonitoredFiles)");
                }
                
                return null;
            }
            
                    
            return _dataSet.tblMonitoredFiles;


        }

        /// <summary>
        /// Looks at each tracked file in two steps. If a backup row for the file already has the
        /// file's current last-write time, the file counts as unchanged and is not hashed.
        /// Otherwise the MD5 hash is compared with this file's backup rows. One match means no
        /// change and more than one is logged as a duplicate. No match means a new version, which
        /// is copied into ofmFbkup and recorded.
        /// </summary>
        private static void checkChanges(OFMdbDataSet.tblMonitoredFilesDataTable trackedFiles)
        {

            string filePath = String.Empty;
            string fHash = String.Empty;

            OFMdbDataSetTableAdapters.tblFileBackupTableAdapter _tblFileBkup = new OFMdbDataSetTableAdapters.tblFileBackupTableAdapter();

            String newVerFolder = @"ofmFbkup\";

            int currFileID = 0;
            // Each branch that reads this variable sets it again first, so the starting value of 1
            // is never used in a comparison.
            int duplicateFiles = 1;
            bool logEachFile = true;

            // With more than 100 tracked files, the per-file entries for unchanged or missing
            // files are left out. The total at the end is still logged.
            if (trackedFiles.Rows.Count > 100)
                logEachFile = false;

            foreach (OFMdbDataSet.tblMonitoredFilesRow _monFiles in trackedFiles)
            {
                filePath = _monFiles["FilePath"].ToString();
                currFileID = Convert.ToInt32(_monFiles["FileID"].ToString());

                //check last modified date - if matches stop and move on
                if (File.Exists(filePath))
                {
                    FileInfo lastMod = new FileInfo(filePath);
                    DateTime lastModDate = lastMod.LastWriteTime;
                    // The query needs an exact time match. A file that is saved again with the
                    // same content gets a new time and is hashed. Its hash then matches, so no new
                    // backup row is written, and the file is hashed again on later runs.
                    int existLastModDate = _tblFileBkup.GetDataByLastModnFileId(lastModDate, currFileID).Count;

                    if (existLastModDate == 0)
                    {
                        // last modified date does not match so check the hash
                        try
                        {
                            using (MD5 md5Hash = MD5.Create())
                            {
                                using (FileStream fs = File.OpenRead(filePath))
                                {

                                    // Gives 32 lowercase hex characters. For example, bytes AB 01
                                    // become "AB-01" and then "ab01".
                                    fHash = BitConverter.ToString(md5Hash.ComputeHash(fs)).Replace("-", "").ToLower();
                                }

                            }
                        }
                        catch (Exception Ex)
                        {
                            if (_logErrors)
                            {
                                logit(0, 0, Ex.Message, "", filePath, "console app - on file open (for hash)");
                            }
                            // A file that can't be opened, for example because it is locked, is
                            // skipped for this run and tried again on the next one.
                            continue;
                        }


                        // compare backups table for match
                        try
                        {
                            // Only this file's backup rows with this hash count.
                            duplicateFiles = _tblFileBkup.GetDataByCRC(fHash).Select("FileID = " + currFileID).Length;
                        }
                        catch (Exception Ex)
                        {
                            if (_logErrors)
                            {
                                logit(0, 0, Ex.Message, "", "", "console app - on tblFileBkup.GetDataByCRC(fHash).Count");
                            }
                            continue;
                        }

                        if (duplicateFiles == 1)
                        {
                            // well ya find the file and it hadnt changed
                            if (_logErrors)
                            {
                                logit(0, 0, "none", "no change found via md5", "", filePath);
                            }
                        }

                        else if (duplicateFiles > 1)
                        {
                            // prob shouldn't be here unless created files weren't cleaned up due to error
                            if (_logErrors)
                            {
                                logit(0, 0, "console app - possible dup found", "", fHash, filePath);
                            }
                        }

                        else
                        {


                            // new version was found so backup old version
                            try
                            {
                                // A file with ID 42 and a new backup ID of 1234 gets the name
                                // "42_1234.ofmbk".
                                int newBkupID = getNextBkupID(currFileID);
                                String bkupName = _monFiles["FileID"].ToString() + "_" + newBkupID + ".ofmbk";

                                FileInfo lastModFile = new FileInfo(filePath);
                                // The time saved with the row is the one the next run compares
                                // against, so an unchanged file skips hashing on that run.
                                DateTime lastModFiledt = lastModFile.LastWriteTime;
                                // copy edited file to backup location
                                try
                                {
                                    // File.Copy without overwrite throws if the target name
                                    // already exists. A failed copy is only logged, and the insert
                                    // below still runs. If that leaves a row with no file, cleanDB
                                    // removes the row on the next run.
                                    System.IO.File.Copy(filePath, _workingDir + "\\" + newVerFolder + bkupName);
                                }
                                catch (Exception Ex)
                                {
                                    if (_logErrors)
                                    {
                                        logit(0, 0, Ex.Message, "", "", "console app - could not copy new version");
                                    }
                                }
                                // create tblFilebackup record for new backup file
                                try
                                {
                                    // The WorkingDir column stores the root with its trailing
                                    // separator, and cleanDB uses it to rebuild the file's path.
                                    _tblFileBkup.Insert(Convert.ToInt32(_monFiles["FileID"].ToString()),
                                        newBkupID, bkupName, fHash, lastModFiledt, _workingDir + "\\");
                                }
                                catch (Exception Ex)
                                {
                                    if (_logErrors)
                                    {
                                        logit(0, 0, Ex.Message, "", "", "tblFileBkup.Insert failed");
                                    }
                                }

                                // This entry is written even when the copy or the insert above has
                                // failed.
                                logit(newBkupID, currFileID, "none", "new version of file found", "", filePath);

                            }
                            catch (Exception Ex)
                            {
                                if (_logErrors)
                                {
                                    logit(0, 0, Ex.Message, "", "", "console app - new file backup failed");
                                }
 
                            }
                        }
                    }

                    else
                    {
                        if(logEachFile)
                            logit(0,0,"none", "no change found - md5 skipped", "", filePath);
                    }

                }
                else
                {
                    if (logEachFile)
                        logit(0, 0, "console app - file does not exist","", "", filePath);
                }




            }
            // The count covers every tracked row, including files that no longer exist.
            logit(0,0,"none", trackedFiles.Count.ToString() + " files checked", "", "" );
        
        }     
        
        /// <summary>
        /// Passes DeleteQueryByDate the midnight of the day that lies the given number of days
        /// before now. With 30, the time of day is dropped from "now minus 30 days". With 0, it
        /// passes today's midnight.
        /// </summary>
        private static void cleanLogs(int olderThanDays)
        {

            DateTime cutOff = System.DateTime.Now.Subtract(TimeSpan.FromDays(olderThanDays));

            try
            {
                OFMdbDataSetTableAdapters.tblLogTableAdapter _tblLog = new OFMdbDataSetTableAdapters.tblLogTableAdapter();
                _tblLog.DeleteQueryByDate(cutOff.Date);
                // This entry is written after the purge, so it is not removed by it.
                logit(0, 0, "none", "log cleaned", "", "");
            }
            catch (Exception Ex)
            {
                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "", "", "console app - log clean failed");
                }
            }

            
        }

        /// <summary>
        /// First deletes the backup files whose rows GetDataByLastMod returns for the cutoff, then
        /// deletes rows with the same cutoff. The files go first because their names come from
        /// those rows. If a file can't be deleted, its row is still removed, and cleanDB later
        /// deletes the leftover file because no row names it.
        /// </summary>
        private static void cleanBackups(int olderThanDays)
        {
            OFMdbDataSetTableAdapters.tblFileBackupTableAdapter _tblFileBkup = new OFMdbDataSetTableAdapters.tblFileBackupTableAdapter();
            OFMdbDataSetTableAdapters.tblAppSettingsTableAdapter _settings = new OFMdbDataSetTableAdapters.tblAppSettingsTableAdapter();


            // The path comes from settings here, not from each row's WorkingDir column.
            String bkupDir = _settings.GetDataByControl("bkupDirectory").Rows[0]["Setting"].ToString() + "\\";

            String ofmBkupDir = @"ofmFbkup\";

            // The rows are matched on LastMod, which holds the source file's last-write time when
            // it was backed up, not the time the copy was made.
            DateTime cutOff = System.DateTime.Now.Subtract(TimeSpan.FromDays(olderThanDays));


            // remove from database - first delete files

            foreach(DataRow _dataRow in _tblFileBkup.GetDataByLastMod(cutOff.Date)) {
                if(File.Exists(bkupDir + ofmBkupDir + _dataRow["BkupName"].ToString())){

                    try
                    {
                        File.Delete(bkupDir + ofmBkupDir + _dataRow["BkupName"].ToString());
                    }
                    catch (Exception Ex)
                    {
                        if (_logErrors)
                        {
                            logit(Convert.ToInt32(_dataRow["BackupID"].ToString()),
                                0, Ex.Message, "",
                                "", "console app - cleanBackups");
                        }

                    }
                }
            }


            try
            {
                _tblFileBkup.DeleteQuerybyLastMod(cutOff.Date);
                
                logit(0, 0, "none", "backups cleaned", "", "");
            }
            catch (Exception Ex)
            {
                if (_logErrors)
                {
                    logit(0, 0, Ex.Message, "", "", "console app - clean backups failed");
                }
            }

         
        }

        /// <summary>
        /// For each monitored folder, registers every top-level file whose full path is not in the
        /// monitored-files table yet. The file gets a random file ID, a first backup copy and a
        /// backup row. If the file can't be hashed, it is still copied and recorded with a
        /// placeholder hash.
        /// </summary>
        private static void findNewFiles()
        {
            OFMdbDataSetTableAdapters.tblFolderMonitorTableAdapter _tblFolderMon = new OFMdbDataSetTableAdapters.tblFolderMonitorTableAdapter();

            OFMdbDataSetTableAdapters.tblMonitoredFilesTableAdapter _tblMonFiles = new OFMdbDataSetTableAdapters.tblMonitoredFilesTableAdapter();

            OFMdbDataSetTableAdapters.tblFileBackupTableAdapter _tblFileBkup = new OFMdbDataSetTableAdapters.tblFileBackupTableAdapter();

            String bkupDir = _workingDir + "\\";
            int dupCheck = 0;
            String newVerFolder = @"ofmFbkup\";
            String fileHash = String.Empty;

            foreach (DataRow _monFolders in _tblFolderMon.GetData())
            {
                if (Directory.Exists(_monFolders["FolderPath"].ToString()))
                {
                    foreach (string thisFile in Directory.GetFiles(_monFolders["FolderPath"].ToString()))
                    {
                        // For folder "C:\Docs" (7 characters) and file "C:\Docs\a.txt", this gives
                        // "a.txt". GetFiles lists only the top level, so the result is the plain
                        // file name.
                        string path2File = thisFile.Substring(_monFolders["FolderPath"].ToString().Length + 1);


                        // Files are matched by full path, so the same name in another folder
                        // counts as a new file.
                        dupCheck = _tblMonFiles.GetDataByFilePath(thisFile).Rows.Count;
                        if (dupCheck > 0)
                        {
                        }

                        else
                        {
                            int newFileID = getNextFileID();
                            FileInfo fInfo = new FileInfo(thisFile);


                            String extension = fInfo.Extension;
                            // "a.txt" minus ".txt" gives "a". A name with no extension is kept
                            // whole.
                            String shortName = path2File.Substring(0, path2File.Length - extension.Length);

                            try
                            {
                                // The file is registered before its backup is made. If a later
                                // step fails, the path is still found by the check above on the
                                // next run, so the file is not treated as new again. checkChanges
                                // then finds no matching time or hash and backs it up as a new
                                // version.
                                _tblMonFiles.Insert(newFileID, path2File,
                                    thisFile, shortName);
                            }
                            catch (Exception Ex)
                            {
                                if (_logErrors)
                                {
                                    logit(0, 0, Ex.Message, "", thisFile, "console app - insert into monitored files");
                                }
                                continue;
                            }

                            try
                            {
                            //form hash, marginalize with exceptions
                            try
                            {
                                using (MD5 md5Hash = MD5.Create())
                                {
                                    using (FileStream fs = File.OpenRead(thisFile))
                                    {

                                        fileHash = BitConverter.ToString(md5Hash.ComputeHash(fs)).Replace("-", "").ToLower();
                                    }

                                }
                            }
                            catch (Exception Ex)
                            {
                                if (_logErrors)
                                {
                                    logit(0, 0, Ex.Message, "", thisFile, "console app - on file open (for hash)");
                                }
                                // "x" never equals a 32-character hex hash, so checkChanges finds
                                // no match on the next run and makes a new backup.
                                fileHash = "x";

                            }

                                int nextBkupID = getNextBkupID(newFileID);


                                String bkupName = newFileID.ToString() + "_" + nextBkupID + ".ofmbk";


                                DateTime lastModifiedDt = fInfo.LastWriteTime;

                                // new file so copy to ofmFbkup
                                try
                                {
                                    System.IO.File.Copy(thisFile, bkupDir + newVerFolder + bkupName);
                                }
                                catch (Exception Ex)
                                {
                                    if (_logErrors)
                                    {
                                        logit(0, 0, Ex.Message, "", thisFile, "console app - on file copy");
                                    }
                                }

                                // This insert has no try block of its own, so a failure here goes
                                // to the outer catch and skips the "new file found" entry.
                                _tblFileBkup.Insert(newFileID, nextBkupID, bkupName, fileHash,
                                    lastModifiedDt, bkupDir);

                                //note the find in the log
                                logit(nextBkupID, newFileID, "none", "new file found", "", thisFile);
                            }
                            catch (Exception Ex)
                            {
                                if (_logErrors)
                                {
                                    logit(0, 0, Ex.Message, "", thisFile, "console app - found new file major error");
                                }
                            }
                   

                        }

                        
                    }
                    
                }
            }
}

        /// <summary>
        /// Adds each direct child directory of a monitored folder as a monitored folder itself. The
        /// list of folders is read once before the loop, so folders added now are searched for
        /// children only on the next run. Deeper folders therefore join one level per run.
        /// </summary>
        private static void findNewFolders()
        {
            OFMdbDataSetTableAdapters.tblFolderMonitorTableAdapter _tblFolderMon = new
                OFMdbDataSetTableAdapters.tblFolderMonitorTableAdapter();

            String parentFolderPath = String.Empty;


            // An empty folder table skips the loop. The table is read again below for the loop
            // itself.
            if (_tblFolderMon.GetData().Count < 1)
            {
                // no tracked folders exist, skip
            }
            else
            {
                foreach (OFMdbDataSet.tblFolderMonitorRow _monFolders in _tblFolderMon.GetData())
                {
                    try
                    {
                        parentFolderPath = _monFolders["FolderPath"].ToString();
                    }
                    catch (Exception Ex)
                    {
                        if (_logErrors)
                        {
                            logit(0, 0, Ex.Message, "", "", "no folder path exist in DB for a given folder id");
                        }
                        continue;
                    }

                    DirectoryInfo _dirInfoParent;


                    try
                    {
                        // For a path that doesn't exist, GetDirectories throws, and the catch
                        // below logs it and moves on to the next folder.
                        _dirInfoParent = new DirectoryInfo(parentFolderPath);
                        var children = _dirInfoParent.GetDirectories();

                        if (children.Length == 0)
                        {
                            continue;
                        }


                        foreach (DirectoryInfo _subDir in children)
                        {
                            // A child is new when its exact full name is not in the table.
                            if (_tblFolderMon.GetDataByPath(_subDir.FullName).Count < 1)
                            {

                                int newFolderID = getNextFolderID();

                                _tblFolderMon.Insert(newFolderID, _subDir.FullName);

                                // Only the names of the subfolder and of its parent are logged,
                                // not their full paths.
                                logit(0, newFolderID, "", "new sub-folder found", "", _subDir.Name + " in " + _subDir.Parent.Name);

                            }
                        }
                    }
                    catch(Exception Ex)
                    {
                        if (_logErrors)
                        {
                            logit(0, 0, Ex.Message, "", "", "folder does not exist");
                        }
                    }
                        
                        
                    
                }
            }

        }

        /// <summary>
        /// Removes the single oldest backup not skipped. The caller passes the root with a trailing separator.
        /// </summary>
        private static bool deleteOldestFirst(String workingDir, int skip)
        {

            OFMdbDataSetTableAdapters.tblFileBackupTableAdapter _tblFileBkup = new OFMdbDataSetTableAdapters.tblFileBackupTableAdapter();





            // Takes the oldest row after the skipped ones, and returns whether it was removed.
            // Running out of rows throws, which ends the caller's size loop through its catch.
            DataRow _dataRow = _tblFileBkup.GetDataByOldestFirst().Rows[skip];

            String bkupName = _dataRow["BkupName"].ToString();

            int fileID = Convert.ToInt32(_dataRow["FileID"].ToString());

            int bkupID = Convert.ToInt32(_dataRow["BackupID"].ToString());

            String bkupDir = @"ofmFbkup\";

            // If the file is already gone, the method returns false and leaves the row in place.
            // The caller then moves its index past that row, and cleanDB drops the row on a later
            // run.
            if (File.Exists(workingDir + bkupDir + bkupName))
            {

                try
                {
                    // The file is deleted before its row. If the row delete then throws, the
                    // method returns false even though the file is gone, so the folder still
                    // shrinks.
                    File.Delete(workingDir + bkupDir + bkupName);

                    _tblFileBkup.Delete(fileID, bkupID);

                    logit(bkupID, fileID, "", "backup deleted due to space quota", "", bkupName);
                    return true;
                }
                catch (Exception Ex)
                {
                    if (_logErrors)
                    {
                        logit(bkupID, fileID, Ex.Message, "", "", "console app - deleteOldestFirst");
                    }

                }
            }
        
            return false;
        }

        /// <summary>
        /// Brings the backups table and the ofmFbkup folder into line in two passes. First it
        /// deletes each backup row whose file is missing, using the row's own WorkingDir. Then it
        /// deletes each file under ofmFbkup, subfolders included, whose name matches no backup row,
        /// except names containing "OFMdb", which are the database copies from backupDB.
        /// </summary>
        private static void cleanDB()
        {
            OFMdbDataSetTableAdapters.tblFileBackupTableAdapter _tblFileBkup = new OFMdbDataSetTableAdapters.tblFileBackupTableAdapter();
                        
            DataTable _allRecords = _tblFileBkup.GetData();

            int cnt = 0;

            // Rows are deleted through the adapter, not from this table that is already loaded, so
            // the loop keeps going over the full list.
            foreach (DataRow _dataRow in _allRecords.Rows)
            {
                String bkupName = _dataRow["BkupName"].ToString();

                int fileID = Convert.ToInt32(_dataRow["FileID"].ToString());

                int bkupID = Convert.ToInt32(_dataRow["BackupID"].ToString());

                // WorkingDir already ends in a separator, so ofmFbkup is appended straight to it.
                String bkupDir = _dataRow["WorkingDir"].ToString() + @"ofmFbkup\";

                if (!File.Exists(bkupDir + bkupName))
                {
                    _tblFileBkup.Delete(fileID, bkupID);
                    cnt++;
                }
                                
            }
            if (cnt > 0)
            {
                logit(0, 0, cnt.ToString() + " records cleaned", "", "", "");
            }

            System.Threading.Thread.Sleep(500);
            logit(0, 0, "none", "db clean complete", "", "");

            // If ofmFbkup is missing, this throws after the row pass has finished, and Main logs
            // the failure.
            String[] _allFiles = Directory.GetFiles(_workingDir + "\\ofmFbkup\\", "*.*", SearchOption.AllDirectories);

            for(int i = 0; i < _allFiles.Length; i++){
               
                String thisFile = _allFiles[i];
                FileInfo thisInfo = new FileInfo(thisFile);
                String thisFileName = thisInfo.Name;
                
               // Files are matched by name alone, not by folder.
               if (_tblFileBkup.GetDataByBackupName(thisFileName).Count == 0)
                {
                    // This keeps the database copies that backupDB leaves in the same folder.
                    if (!thisFileName.Contains("OFMdb"))
                    {
                        logit(0, 0, thisFileName + " does not exist in DB, deleting physical file", "",
                            "", _workingDir);
                        try
                        {
                            thisInfo.Delete();
                        }
                        catch (Exception Ex)
                        {
                            if (_logErrors)
                            {
                                logit(0, 0, Ex.Message, "could not delete file " + thisInfo.Name, "", _workingDir);
                            }

                        }
                    }
                }


                
            }

        }

        /// <summary>
        /// Keeps a copy of OFMdb.sdf from the root folder inside ofmFbkup. The copy's name is
        /// "OFMdb_" followed by the month, day and year joined without padding or separators. When
        /// there is no copy yet, one is made. When the first copy found was created at least five
        /// days before today, a new copy is made and that one is deleted.
        /// </summary>
        private static void backupDB()
        {
            String workingDir = _workingDir + "\\";
            String ofmWorkDir = @"ofmFbkup\";

       
            FileInfo[] files = { };

            DirectoryInfo dirInfo = new DirectoryInfo(workingDir + ofmWorkDir);

            try
            {
                // Throwing when no copy exists sends control to the catch below, which makes the
                // first copy and returns.
                if (dirInfo.GetFiles("OFMdb*").Length == 0)
                {
                    throw new Exception("No OFM DB located");
                }

                files = dirInfo.GetFiles("OFMdb*");

            }
            catch (Exception Ex)
            {
                FileInfo oldDb = new FileInfo(workingDir + "OFMdb.sdf");

                try
                {
                    oldDb.CopyTo(workingDir + ofmWorkDir + "OFMdb_" + 
                        DateTime.Now.Month + DateTime.Now.Day + DateTime.Now.Year + ".sdf");

                    logit(0, 0, "none", "OMF Database was backuped", "", "");
                }
                catch (Exception Ex2)
                {

                    if (_logErrors)
                    {
                        logit(0, 0, Ex2.Message, "Could not backup OMF DB", "", "");
                    }
                }

                
                return; // no db exists so return
            }

            // check to see if most recent backup needs to be created
            foreach (FileInfo dbCopy in files)
            {
                // Only calendar dates are compared. A copy created on day D gets replaced on any
                // run from day D+5 onward. If a copy with today's name already exists, CopyTo
                // throws before the old copy is deleted.
                if (dbCopy.CreationTime.Date <= (DateTime.Now - TimeSpan.FromDays(5.00)).Date)
                {
                    
                    FileInfo oldDb = new FileInfo(workingDir + "OFMdb.sdf");

                    try
                    {
                        oldDb.CopyTo(workingDir + ofmWorkDir + "OFMdb_" +
                        DateTime.Now.Month + DateTime.Now.Day + DateTime.Now.Year + ".sdf");

                        dbCopy.Delete();

                        logit(0, 0, "none", "OMF Database was backuped", "", "");

                    }
                    catch (Exception Ex2)
                    {

                        if (_logErrors)
                        {
                            logit(0, 0, Ex2.Message, "Could not backup OMF DB", "", "");
                        }
                    }
                
                    return; // no need to check rest of files
                }

                break; // only the first db backup found is checked
            }
        }
        

        private static int getNextFileID()
        {
            int nextMon = 0;
            // Only the low 16 bits of the tick count are kept, so there are at most 65536 seeds.
            // Ticks ending in hex 1234ABCD give the seed 0xABCD.
            var rnd = new Random((int)DateTime.Now.Ticks & 0x0000FFFF);

            OFMdbDataSetTableAdapters.tblMonitoredFilesTableAdapter _tbl = new OFMdbDataSetTableAdapters.tblMonitoredFilesTableAdapter();

            do
            {
                // Next(999999) returns a value from 0 to 999998. Draws are repeated until an
                // unused ID comes up, and each draw costs one query.
                nextMon = rnd.Next(999999);
            } while (_tbl.GetDataByFileID(nextMon).Count != 0);

            return nextMon;
        }

        /// <summary>
        /// The candidate is checked against every backup ID in the table, not only this file's
        /// backups, so backup IDs are unique across the whole table.
        /// </summary>
        private static int getNextBkupID(int fileId)
        {

            int next = 0;
            var rnd = new Random((int)DateTime.Now.Ticks & 0x0000FFFF);
            OFMdbDataSetTableAdapters.tblFileBackupTableAdapter _tbl = new OFMdbDataSetTableAdapters.tblFileBackupTableAdapter();

            do
            {
                next = rnd.Next(999999);
            } while (_tbl.GetDataByBackupID(next).Count != 0);

            return next;
        }

        /// <summary>
        /// logit calls this for each entry, so every log write costs at least one extra lookup.
        /// </summary>
        private static int getNextLogID()
        {
            int next = 0;
            var rnd = new Random((int)DateTime.Now.Ticks & 0x0000FFFF);
            OFMdbDataSetTableAdapters.tblLogTableAdapter _tbl = new OFMdbDataSetTableAdapters.tblLogTableAdapter();

            do
            {
                next = rnd.Next(999999);
            } while (_tbl.GetDataByLogID(next).Count != 0);

            return next;
        }

        /// <summary>
        /// Same scheme as getNextFileID, checked against the folder-monitor table.
        /// </summary>
        private static int getNextFolderID()
        {
            int next = 0;
            var rnd = new Random((int)DateTime.Now.Ticks & 0x0000FFFF);
            OFMdbDataSetTableAdapters.tblFolderMonitorTableAdapter _tbl = new OFMdbDataSetTableAdapters.tblFolderMonitorTableAdapter();

            do
            {
                next = rnd.Next(999999);
            } while (_tbl.GetDataByFolderID(next).Count != 0); 

            return next;
        }

        /// <summary>
        /// Writes one log row with a new random ID and the current time, stored as text in the
        /// current culture's format. An empty error becomes "none".
        /// </summary>
        private static void logit(int backupID, int fileID, String error, String note, String code, String location)
        {
            OFMdbDataSetTableAdapters.tblLogTableAdapter _tbl = new OFMdbDataSetTableAdapters.tblLogTableAdapter();
            DateTime currDateTime = System.DateTime.Now;

            if (error == "")
                error = "none";
            
            // Any failure here, including the ID lookup, is swallowed, so logging never throws to
            // its callers.
            try
            {
                _tbl.Insert(getNextLogID(), currDateTime.ToString(),
                    backupID, fileID, error, note, code, location);
            }
            catch { } // no need to abort due to logging error
        }

    }
}
