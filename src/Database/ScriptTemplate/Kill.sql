-- Ends all other user sessions connected to the database {0}.
DECLARE @DatabaseName sysname = N'{0}'
DECLARE @SessionId int
DECLARE @SQL nvarchar(100)

DECLARE SessionCursor CURSOR LOCAL FAST_FORWARD FOR
    SELECT [session_id] FROM sys.dm_exec_sessions
    WHERE [database_id] = DB_ID(@DatabaseName) AND [session_id] <> @@SPID AND [is_user_process] = 1

OPEN SessionCursor
FETCH NEXT FROM SessionCursor INTO @SessionId
WHILE @@FETCH_STATUS = 0
BEGIN
    PRINT N'Killing session ' + CONVERT(nvarchar(10), @SessionId) + N' of database ' + QUOTENAME(@DatabaseName) + N'.'
    SET @SQL = N'KILL ' + CONVERT(nvarchar(10), @SessionId)
    EXEC sp_executesql @SQL
    FETCH NEXT FROM SessionCursor INTO @SessionId
END
CLOSE SessionCursor
DEALLOCATE SessionCursor
GO
