-- Executes the statements queued in [dbo].[adnStatements] one after another outside of any
-- transaction, removes each one after it ran and finally drops the queue table. A failing
-- statement stops the script and stays queued.
IF OBJECT_ID(N'[dbo].[adnStatements]', N'U') IS NOT NULL
BEGIN
    DECLARE @Id int
    DECLARE @Statement nvarchar(max)

    SELECT TOP (1) @Id = [Id], @Statement = [Statement] FROM [dbo].[adnStatements] ORDER BY [Id]
    WHILE @Id IS NOT NULL
    BEGIN
        PRINT N'Executing statement: ' + @Statement
        -- THROW ends the batch, so a failing statement is neither deleted nor the table dropped.
        BEGIN TRY
            EXEC sp_executesql @Statement
        END TRY
        BEGIN CATCH
            THROW;
        END CATCH
        DELETE FROM [dbo].[adnStatements] WHERE [Id] = @Id

        SET @Id = NULL
        SELECT TOP (1) @Id = [Id], @Statement = [Statement] FROM [dbo].[adnStatements] ORDER BY [Id]
    END

    DROP TABLE [dbo].[adnStatements]
END
GO
