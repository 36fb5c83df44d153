-- Tables of the "Common" module, in both databases. soDatabaseInformation holds the one row with
-- the database version, which the update scripts raise.
CREATE TABLE dbo.soDatabaseInformation (
    DatabaseVersion int NOT NULL,
    InstallDate datetime NOT NULL
)

CREATE TABLE dbo.soPrincipal (
    PrincipalId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(256) NOT NULL
)
