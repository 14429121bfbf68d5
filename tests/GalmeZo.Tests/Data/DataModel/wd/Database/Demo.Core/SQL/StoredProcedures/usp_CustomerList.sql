CREATE PROCEDURE [dbo].[usp_CustomerList] @CountryId int AS
BEGIN
  SELECT c.Id, c.Name FROM dbo.tCustomer c WHERE c.CountryId = @CountryId
END
GO
