CREATE TABLE dbo.soSepPrincipal (
    PrincipalId int NOT NULL PRIMARY KEY REFERENCES dbo.soPrincipal (PrincipalId),
    ProtectionState int NOT NULL,
    LastReported datetime NULL
)
