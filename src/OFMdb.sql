-- OFMdb: the tables that OFMmonitor reads through OFMdbDataSet.
CREATE TABLE tblAppSettings (
    Control nvarchar(100) NOT NULL PRIMARY KEY,
    Setting nvarchar(1000)
);

CREATE TABLE tblMonitoredFiles (
    FileID int NOT NULL PRIMARY KEY,
    FileName nvarchar(260),
    FilePath nvarchar(1000),
    ShortName nvarchar(260)
);

CREATE TABLE tblFileBackup (
    FileID int NOT NULL,
    BackupID int NOT NULL,
    BkupName nvarchar(260),
    CRC nvarchar(32),
    LastMod datetime,
    WorkingDir nvarchar(1000),
    PRIMARY KEY (FileID, BackupID)
);

CREATE TABLE tblLog (
    LogID int NOT NULL PRIMARY KEY,
    LogDate datetime,
    BackupID int,
    FileID int,
    Error nvarchar(4000),
    Note nvarchar(1000),
    Code nvarchar(1000),
    Location nvarchar(1000)
);

CREATE TABLE tblFolderMonitor (
    FolderID int NOT NULL PRIMARY KEY,
    FolderPath nvarchar(1000)
);
