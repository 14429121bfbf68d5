-- Full backup of the database {0} into the files {1}; the files are overwritten.
DECLARE @DatabaseName sysname = N'{0}'

BACKUP DATABASE @DatabaseName TO {1} WITH FORMAT, INIT, STATS = 50{2}
GO
