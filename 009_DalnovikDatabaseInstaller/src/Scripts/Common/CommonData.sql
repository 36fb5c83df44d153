-- The version of the base tables; the update scripts from 1000 on take it to the latest.
INSERT INTO dbo.soDatabaseInformation (DatabaseVersion, InstallDate) VALUES (1000, GETDATE())
