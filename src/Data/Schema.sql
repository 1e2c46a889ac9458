-- The status database: two tables and the three stored procedures that
-- Repository/RepositoryService.cs runs.

CREATE TABLE dbo.StatusApiDetails
(
    Id INT IDENTITY(1, 1) PRIMARY KEY,
    Source NVARCHAR(50) NULL,
    Links NVARCHAR(MAX) NULL,
    TokenNumber NVARCHAR(100) NULL,
    Status NVARCHAR(50) NULL,
    ReferenceNumber NVARCHAR(100) NULL,
    CreatedOn DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedOn DATETIME2 NULL
);
GO

CREATE TABLE dbo.Manuscripts
(
    ManuscriptId NVARCHAR(100) NOT NULL PRIMARY KEY,
    JsonPayload NVARCHAR(MAX) NULL,
    Status NVARCHAR(50) NULL,
    UpdatedOn DATETIME2 NULL
);
GO

-- Inserts a row, or updates the row with the same Source and ReferenceNumber.
CREATE PROCEDURE dbo.spInsertStatusApiDetails
    @Source NVARCHAR(50),
    @Links NVARCHAR(MAX),
    @TokenNumber NVARCHAR(100),
    @Status NVARCHAR(50),
    @ReferenceNumber NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.StatusApiDetails
    SET Links = @Links, TokenNumber = @TokenNumber, Status = @Status, UpdatedOn = SYSUTCDATETIME()
    WHERE Source = @Source AND ReferenceNumber = @ReferenceNumber;

    IF @@ROWCOUNT = 0
        INSERT INTO dbo.StatusApiDetails (Source, Links, TokenNumber, Status, ReferenceNumber)
        VALUES (@Source, @Links, @TokenNumber, @Status, @ReferenceNumber);
END
GO

-- Stores the JSON of a manuscript's zip, inserting the manuscript when it is new.
CREATE PROCEDURE dbo.spUpdateJsonOnManuscriptId
    @ManuscriptId NVARCHAR(100),
    @Payload NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.Manuscripts
    SET JsonPayload = @Payload, Status = 'JsonReceivedInProcess', UpdatedOn = SYSUTCDATETIME()
    WHERE ManuscriptId = @ManuscriptId;

    IF @@ROWCOUNT = 0
        INSERT INTO dbo.Manuscripts (ManuscriptId, JsonPayload, Status, UpdatedOn)
        VALUES (@ManuscriptId, @Payload, 'JsonReceivedInProcess', SYSUTCDATETIME());
END
GO

-- Marks an existing manuscript's output as received.
CREATE PROCEDURE dbo.spUpdateStatusForAssignment
    @ManuscriptId NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.Manuscripts
    SET Status = 'OutputRecivedInProcess', UpdatedOn = SYSUTCDATETIME()
    WHERE ManuscriptId = @ManuscriptId;
END
GO
