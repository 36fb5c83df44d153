/*
<Dependencies>
    <Dependency name="soRepInvViewUsers" />
</Dependencies>
*/
IF OBJECT_ID(N'dbo.soRepInvViewComputers', N'V') IS NOT NULL DROP VIEW dbo.soRepInvViewComputers
GO
CREATE VIEW dbo.soRepInvViewComputers
AS
SELECT c.ComputerId, c.Name AS ComputerName, cc.Name AS CategoryName, u.UserName AS LastUserName, c.LastSeen
FROM dbo.soInvComputer c
LEFT JOIN dbo.soInvComputerCategory cc ON cc.CategoryId = c.CategoryId
LEFT JOIN dbo.soRepInvViewUsers u ON u.UserId = c.LastUserId
