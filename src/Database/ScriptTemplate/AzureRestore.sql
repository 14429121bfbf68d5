-- Restores the database {0} on a managed instance from the blob storage urls {1}.
-- The files are placed by the service, so the paths are not used.
DECLARE @DatabaseName sysname = N'{0}'

RESTORE DATABASE @DatabaseName FROM {1}
GO
