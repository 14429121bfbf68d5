-- Statements that cannot run inside the deployment transaction (e.g. CREATE FULLTEXT INDEX)
-- are queued in [dbo].[adnStatements] during the transaction and executed afterwards by the
-- end script.
IF OBJECT_ID(N'[dbo].[adnStatements]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[adnStatements](
        [Id] [int] IDENTITY(1,1) NOT NULL,
        [Statement] [nvarchar](max) NOT NULL,
        [CrtDat] [datetime2](7) NOT NULL CONSTRAINT [DF_adnStatements_CrtDat] DEFAULT (SYSDATETIME()),
     CONSTRAINT [PK_adnStatements] PRIMARY KEY CLUSTERED
    (
        [Id] ASC
    ))
END
GO
