-- A managed instance cannot restore over an existing database: the database {0} is dropped first.
DECLARE @DatabaseName sysname = N'{0}'
DECLARE @SQL nvarchar(max)

IF DB_ID(@DatabaseName) IS NOT NULL
BEGIN
    PRINT N'Dropping existing database ' + QUOTENAME(@DatabaseName) + N' before the restore.'
    SET @SQL = N'DROP DATABASE ' + QUOTENAME(@DatabaseName)
    EXEC sp_executesql @SQL
END
GO
