IF OBJECT_ID(N'dbo.soRepInvViewUsers', N'V') IS NOT NULL DROP VIEW dbo.soRepInvViewUsers
GO
CREATE VIEW dbo.soRepInvViewUsers
AS
SELECT PrincipalId AS UserId, Name AS UserName FROM dbo.soPrincipal
