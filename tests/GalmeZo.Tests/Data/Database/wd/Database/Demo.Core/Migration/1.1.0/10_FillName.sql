UPDATE [dbo].[tCustomer] SET [Name] = 'unknown' WHERE [Name] = ''
