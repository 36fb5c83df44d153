IF OBJECT_ID(N'dbo.soRepDeleteCmdExecutions', N'P') IS NOT NULL DROP PROCEDURE dbo.soRepDeleteCmdExecutions
GO
CREATE PROCEDURE dbo.soRepDeleteCmdExecutions @Before datetime
AS
DELETE FROM dbo.soCmdExecution WHERE ExecutedAt < @Before
