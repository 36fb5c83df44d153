ALTER TABLE dbo.soPrincipal ADD Sid nvarchar(184) NULL

UPDATE dbo.soDatabaseInformation SET DatabaseVersion = 1010
