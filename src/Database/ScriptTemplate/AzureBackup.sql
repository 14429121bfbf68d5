-- Copy-only backup of the database {0} to the blob storage urls {1} (block blobs, striped when
-- several urls are given); existing blobs are overwritten.
DECLARE @DatabaseName sysname = N'{0}'

BACKUP DATABASE @DatabaseName TO {1} WITH COPY_ONLY, FORMAT, MAXTRANSFERSIZE = 4194304, BLOCKSIZE = 65536, STATS = 50{2}
GO
