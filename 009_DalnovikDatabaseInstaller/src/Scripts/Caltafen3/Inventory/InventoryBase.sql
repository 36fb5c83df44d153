CREATE TABLE dbo.soInvComputerCategory (
    CategoryId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(256) NOT NULL
)

CREATE TABLE dbo.soInvComputer (
    ComputerId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(256) NOT NULL,
    CategoryId int NULL REFERENCES dbo.soInvComputerCategory (CategoryId),
    LastUserId int NULL REFERENCES dbo.soPrincipal (PrincipalId),
    LastSeen datetime NULL
)
