CREATE TABLE [dbo].[tSetting]([Id] int NOT NULL PRIMARY KEY, [Value] nvarchar(100) NULL)
