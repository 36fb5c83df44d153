IF OBJECT_ID(N'dbo.soRepInsertUpdateCmdExecution', N'P') IS NOT NULL DROP PROCEDURE dbo.soRepInsertUpdateCmdExecution
GO
CREATE PROCEDURE dbo.soRepInsertUpdateCmdExecution @ExecutionId int = NULL, @ComputerName nvarchar(256), @CommandName nvarchar(256), @ResultCode int = NULL
AS
SET NOCOUNT ON
IF @ExecutionId IS NULL
    INSERT INTO dbo.soCmdExecution (ComputerName, CommandName, ResultCode) VALUES (@ComputerName, @CommandName, @ResultCode)
ELSE
    UPDATE dbo.soCmdExecution SET ResultCode = @ResultCode WHERE ExecutionId = @ExecutionId
