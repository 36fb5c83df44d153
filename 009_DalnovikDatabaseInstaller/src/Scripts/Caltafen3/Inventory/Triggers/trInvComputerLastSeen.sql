IF OBJECT_ID(N'dbo.trInvComputerLastSeen', N'TR') IS NOT NULL DROP TRIGGER dbo.trInvComputerLastSeen
GO
CREATE TRIGGER dbo.trInvComputerLastSeen ON dbo.soInvComputer AFTER INSERT, UPDATE
AS
SET NOCOUNT ON
UPDATE c SET LastSeen = GETDATE() FROM dbo.soInvComputer c JOIN inserted i ON i.ComputerId = c.ComputerId
