ALTER TABLE [dbo].[tSetting] ALTER COLUMN [Value] nvarchar(200) NULL
