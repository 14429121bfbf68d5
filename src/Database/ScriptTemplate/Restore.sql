-- Restores the database {0} from the backup files ({1}), replacing an existing database.
-- The first data file is moved to the data path ({3}), further data files to the next path
-- ({5}) and the log files to the log path ({4}); empty paths fall back to the server's default
-- paths. With {2} = 1 a subdirectory named after the database is created in each path.
DECLARE @DatabaseName sysname = N'{0}'
DECLARE @BackupFiles nvarchar(max) = N'{1}'
DECLARE @CreateSubDirectory bit = {2}
DECLARE @DataPath nvarchar(4000) = N'{3}'
DECLARE @LogPath nvarchar(4000) = N'{4}'
DECLARE @NextPath nvarchar(4000) = N'{5}'
DECLARE @SQL nvarchar(max)

IF LEN(@DataPath) = 0 SET @DataPath = ISNULL(CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultDataPath')), N'')
IF LEN(@LogPath) = 0 SET @LogPath = ISNULL(CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultLogPath')), N'')
IF LEN(@NextPath) = 0 SET @NextPath = @DataPath

-- Windows paths use \, Linux paths /.
IF LEN(@DataPath) > 0 AND RIGHT(@DataPath, 1) NOT IN (N'\', N'/')
    SET @DataPath = @DataPath + CASE WHEN CHARINDEX(N'/', @DataPath) > 0 THEN N'/' ELSE N'\' END
IF LEN(@LogPath) > 0 AND RIGHT(@LogPath, 1) NOT IN (N'\', N'/')
    SET @LogPath = @LogPath + CASE WHEN CHARINDEX(N'/', @LogPath) > 0 THEN N'/' ELSE N'\' END
IF LEN(@NextPath) > 0 AND RIGHT(@NextPath, 1) NOT IN (N'\', N'/')
    SET @NextPath = @NextPath + CASE WHEN CHARINDEX(N'/', @NextPath) > 0 THEN N'/' ELSE N'\' END

IF @CreateSubDirectory = 1
BEGIN
    SET @DataPath = @DataPath + @DatabaseName + RIGHT(@DataPath, 1)
    SET @LogPath = @LogPath + @DatabaseName + RIGHT(@LogPath, 1)
    SET @NextPath = @NextPath + @DatabaseName + RIGHT(@NextPath, 1)
    EXEC master.dbo.xp_create_subdir @DataPath
    EXEC master.dbo.xp_create_subdir @LogPath
    EXEC master.dbo.xp_create_subdir @NextPath
END

-- Files of the backup; SQL Server 2016 and later return the column SnapshotUrl as well.
CREATE TABLE #FileList (
    [LogicalName] nvarchar(128) NOT NULL,
    [PhysicalName] nvarchar(260) NULL,
    [Type] char(1) NOT NULL,
    [FileGroupName] nvarchar(128) NULL,
    [Size] numeric(20, 0) NULL,
    [MaxSize] numeric(20, 0) NULL,
    [FileId] bigint NOT NULL,
    [CreateLSN] numeric(25, 0) NULL,
    [DropLSN] numeric(25, 0) NULL,
    [UniqueId] uniqueidentifier NULL,
    [ReadOnlyLSN] numeric(25, 0) NULL,
    [ReadWriteLSN] numeric(25, 0) NULL,
    [BackupSizeInBytes] bigint NULL,
    [SourceBlockSize] int NULL,
    [FileGroupId] int NULL,
    [LogGroupGUID] uniqueidentifier NULL,
    [DifferentialBaseLSN] numeric(25, 0) NULL,
    [DifferentialBaseGUID] uniqueidentifier NULL,
    [IsReadOnly] bit NULL,
    [IsPresent] bit NULL,
    [TDEThumbprint] varbinary(32) NULL)

IF CONVERT(int, PARSENAME(CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')), 4)) >= 13
    ALTER TABLE #FileList ADD [SnapshotUrl] nvarchar(360) NULL

SET @SQL = N'RESTORE FILELISTONLY FROM ' + @BackupFiles
INSERT INTO #FileList EXEC sp_executesql @SQL

-- One MOVE per file in the order of the file ids: data file 1 -> <data>\<db>.mdf,
-- data file n -> <next>\<db>_n.ndf, log file n -> <log>\<db>_log[_n].ldf,
-- filestream and full-text files -> <data>\<db>_<logical name>.
DECLARE @Move nvarchar(max) = N''
DECLARE @LogicalName nvarchar(128)
DECLARE @Type char(1)
DECLARE @Number bigint
DECLARE @PhysicalName nvarchar(4000)

DECLARE FileCursor CURSOR LOCAL FAST_FORWARD FOR
    SELECT [LogicalName], [Type], ROW_NUMBER() OVER (PARTITION BY CASE WHEN [Type] = 'L' THEN 'L' ELSE 'D' END ORDER BY [FileId])
    FROM #FileList
    ORDER BY [FileId]

OPEN FileCursor
FETCH NEXT FROM FileCursor INTO @LogicalName, @Type, @Number
WHILE @@FETCH_STATUS = 0
BEGIN
    SET @PhysicalName = CASE
        WHEN @Type = 'L' THEN @LogPath + @DatabaseName + N'_log' + CASE WHEN @Number > 1 THEN N'_' + CONVERT(nvarchar(20), @Number) ELSE N'' END + N'.ldf'
        WHEN @Type = 'D' AND @Number = 1 THEN @DataPath + @DatabaseName + N'.mdf'
        WHEN @Type = 'D' THEN @NextPath + @DatabaseName + N'_' + CONVERT(nvarchar(20), @Number) + N'.ndf'
        ELSE @DataPath + @DatabaseName + N'_' + @LogicalName
    END
    SET @Move = @Move + N', MOVE N''' + REPLACE(@LogicalName, N'''', N'''''') + N''' TO N''' + REPLACE(@PhysicalName, N'''', N'''''') + N''''
    FETCH NEXT FROM FileCursor INTO @LogicalName, @Type, @Number
END
CLOSE FileCursor
DEALLOCATE FileCursor

DROP TABLE #FileList

-- Other sessions would block the restore.
IF DB_ID(@DatabaseName) IS NOT NULL
BEGIN
    SET @SQL = N'ALTER DATABASE ' + QUOTENAME(@DatabaseName) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE'
    EXEC sp_executesql @SQL
END

SET @SQL = N'RESTORE DATABASE ' + QUOTENAME(@DatabaseName) + N' FROM ' + @BackupFiles + N' WITH REPLACE' + @Move
EXEC sp_executesql @SQL

SET @SQL = N'ALTER DATABASE ' + QUOTENAME(@DatabaseName) + N' SET MULTI_USER'
EXEC sp_executesql @SQL
GO
