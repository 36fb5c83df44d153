IF OBJECT_ID(N'dbo.soRepCmdViewExecutions', N'V') IS NOT NULL DROP VIEW dbo.soRepCmdViewExecutions
GO
CREATE VIEW dbo.soRepCmdViewExecutions
AS
SELECT ExecutionId, ComputerName, CommandName, ResultCode, ExecutedAt FROM dbo.soCmdExecution
