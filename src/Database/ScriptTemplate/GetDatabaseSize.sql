-- Size of all files of the database {0} in MB (pages of 8 KB), as float.
DECLARE @DatabaseName sysname = N'{0}'

SELECT CONVERT(float, ISNULL(SUM(CONVERT(bigint, [size])), 0) * 8 / 1024.0)
FROM sys.master_files
WHERE [database_id] = DB_ID(@DatabaseName)
