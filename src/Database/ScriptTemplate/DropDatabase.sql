-- Drops the database {0}. Other sessions are disconnected first (not possible on Azure SQL Database).
DECLARE @DatabaseName sysname = N'{0}'
DECLARE @SQL nvarchar(max)

IF DB_ID(@DatabaseName) IS NOT NULL
BEGIN
    IF CONVERT(int, SERVERPROPERTY('EngineEdition')) <> 5
    BEGIN
        SET @SQL = N'ALTER DATABASE ' + QUOTENAME(@DatabaseName) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE'
        EXEC sp_executesql @SQL
    END

    SET @SQL = N'DROP DATABASE ' + QUOTENAME(@DatabaseName)
    EXEC sp_executesql @SQL
END
GO
