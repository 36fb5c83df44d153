/*
<Dependencies>
    <Dependency name="soRepInvViewComputers" />
</Dependencies>
*/
IF OBJECT_ID(N'dbo.soRepGetInvComputers', N'P') IS NOT NULL DROP PROCEDURE dbo.soRepGetInvComputers
GO
CREATE PROCEDURE dbo.soRepGetInvComputers @CategoryName nvarchar(256) = NULL
AS
SELECT * FROM dbo.soRepInvViewComputers WHERE @CategoryName IS NULL OR CategoryName = @CategoryName
