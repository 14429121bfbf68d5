CREATE TABLE [dbo].[tCustomer]([Id] int NOT NULL PRIMARY KEY)
