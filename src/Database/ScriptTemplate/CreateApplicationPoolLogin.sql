-- Creates the Windows login of the IIS application pool {0} and a user for it in the current
-- database, which may read and write data and execute sql objects.
DECLARE @LoginName sysname = N'IIS APPPOOL\{0}'
DECLARE @SQL nvarchar(max)

IF NOT EXISTS (SELECT 0 FROM sys.server_principals WHERE [name] = @LoginName)
BEGIN
    SET @SQL = N'CREATE LOGIN ' + QUOTENAME(@LoginName) + N' FROM WINDOWS'
    EXEC sp_executesql @SQL
END

IF NOT EXISTS (SELECT 0 FROM sys.database_principals WHERE [name] = @LoginName)
BEGIN
    SET @SQL = N'CREATE USER ' + QUOTENAME(@LoginName) + N' FOR LOGIN ' + QUOTENAME(@LoginName)
    EXEC sp_executesql @SQL
END

SET @SQL = N'ALTER ROLE [db_datareader] ADD MEMBER ' + QUOTENAME(@LoginName) + N'; '
    + N'ALTER ROLE [db_datawriter] ADD MEMBER ' + QUOTENAME(@LoginName) + N'; '
    + N'GRANT EXECUTE TO ' + QUOTENAME(@LoginName)
EXEC sp_executesql @SQL
GO
