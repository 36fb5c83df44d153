/*
<Dependencies>
    <Dependency name="soRepCmdViewExecutions" />
</Dependencies>
*/
IF OBJECT_ID(N'dbo.soRepSelectCmdExecutions', N'P') IS NOT NULL DROP PROCEDURE dbo.soRepSelectCmdExecutions
GO
CREATE PROCEDURE dbo.soRepSelectCmdExecutions @ComputerName nvarchar(256)
AS
SELECT * FROM dbo.soRepCmdViewExecutions WHERE ComputerName = @ComputerName ORDER BY ExecutedAt DESC
