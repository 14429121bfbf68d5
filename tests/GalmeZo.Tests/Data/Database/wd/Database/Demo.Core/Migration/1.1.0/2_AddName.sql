ALTER TABLE [dbo].[tCustomer] ADD [Name] varchar(50) NOT NULL CONSTRAINT [DF_tCustomer_Name] DEFAULT ('')
