CREATE TABLE dbo.soCmdExecution (
    ExecutionId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ComputerName nvarchar(256) NOT NULL,
    CommandName nvarchar(256) NOT NULL,
    ResultCode int NULL,
    ExecutedAt datetime NOT NULL DEFAULT GETDATE()
)
