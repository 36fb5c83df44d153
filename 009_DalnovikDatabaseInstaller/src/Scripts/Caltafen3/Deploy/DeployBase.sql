CREATE TABLE dbo.Computer (
    ComputerId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(256) NOT NULL,
    DeployedAt datetime NULL
)
