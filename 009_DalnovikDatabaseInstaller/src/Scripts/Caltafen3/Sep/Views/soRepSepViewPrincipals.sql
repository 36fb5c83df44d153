/*
<Dependencies>
    <Dependency name="soRepInvViewUsers" />
</Dependencies>
*/
IF OBJECT_ID(N'dbo.soRepSepViewPrincipals', N'V') IS NOT NULL DROP VIEW dbo.soRepSepViewPrincipals
GO
CREATE VIEW dbo.soRepSepViewPrincipals
AS
SELECT u.UserName, s.ProtectionState, s.LastReported
FROM dbo.soSepPrincipal s JOIN dbo.soRepInvViewUsers u ON u.UserId = s.PrincipalId
