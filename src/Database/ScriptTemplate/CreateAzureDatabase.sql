-- Creates the database {0} on Azure SQL. Data and log files are managed by the service, so no
-- directories are given.
DECLARE @DatabaseName sysname = N'{0}'
DECLARE @SQL nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@DatabaseName)

PRINT N'Creating database ' + QUOTENAME(@DatabaseName) + N'...'
EXEC sp_executesql @SQL
GO
