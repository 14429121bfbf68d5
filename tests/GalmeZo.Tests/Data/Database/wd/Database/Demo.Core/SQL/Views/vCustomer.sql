CREATE VIEW [dbo].[vCustomer] AS SELECT [Id], [Name] FROM [dbo].[tCustomer]
GO
