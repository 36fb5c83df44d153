ALTER TABLE dbo.soDatabaseInformation ADD UpdateDate datetime NULL
GO
UPDATE dbo.soDatabaseInformation SET DatabaseVersion = 1020, UpdateDate = GETDATE()
