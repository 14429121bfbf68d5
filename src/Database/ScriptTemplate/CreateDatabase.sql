-- Creates the database {0} with its data file in {1} and its log file in {2}.
-- With {3} = 1 a subdirectory named after the database is created in both directories.
-- Without directories the server's default paths are used.
DECLARE @DatabaseName sysname = N'{0}'
DECLARE @DataDirectory nvarchar(4000) = N'{1}'
DECLARE @LogDirectory nvarchar(4000) = N'{2}'
DECLARE @CreateSubDirectory bit = {3}
DECLARE @SQL nvarchar(max)

IF LEN(@DataDirectory) = 0 OR LEN(@LogDirectory) = 0
BEGIN
    SET @SQL = N'CREATE DATABASE ' + QUOTENAME(@DatabaseName)
END
ELSE
BEGIN
    -- Windows paths use \, Linux paths /.
    IF RIGHT(@DataDirectory, 1) NOT IN (N'\', N'/')
        SET @DataDirectory = @DataDirectory + CASE WHEN CHARINDEX(N'/', @DataDirectory) > 0 THEN N'/' ELSE N'\' END
    IF RIGHT(@LogDirectory, 1) NOT IN (N'\', N'/')
        SET @LogDirectory = @LogDirectory + CASE WHEN CHARINDEX(N'/', @LogDirectory) > 0 THEN N'/' ELSE N'\' END

    IF @CreateSubDirectory = 1
    BEGIN
        SET @DataDirectory = @DataDirectory + @DatabaseName + RIGHT(@DataDirectory, 1)
        SET @LogDirectory = @LogDirectory + @DatabaseName + RIGHT(@LogDirectory, 1)
        EXEC master.dbo.xp_create_subdir @DataDirectory
        EXEC master.dbo.xp_create_subdir @LogDirectory
    END

    SET @SQL = N'CREATE DATABASE ' + QUOTENAME(@DatabaseName)
        + N' ON PRIMARY (NAME = ' + QUOTENAME(@DatabaseName) + N', FILENAME = N''' + REPLACE(@DataDirectory + @DatabaseName + N'.mdf', N'''', N'''''') + N''')'
        + N' LOG ON (NAME = ' + QUOTENAME(@DatabaseName + N'_log') + N', FILENAME = N''' + REPLACE(@LogDirectory + @DatabaseName + N'_log.ldf', N'''', N'''''') + N''')'
END

PRINT N'Creating database ' + QUOTENAME(@DatabaseName) + N'...'
EXEC sp_executesql @SQL
GO
