-- Token store of TokenCaptcha: the table and the two procedures that SqlConnector runs.
CREATE TABLE dbo.CaptchaToken
(
    token varchar(50) NOT NULL PRIMARY KEY,
    maxExpiration datetime NOT NULL,
    sessionExpiration datetime NOT NULL,
    sessionSeconds int NOT NULL
);
GO

CREATE PROCEDURE dbo.InsertCaptchaToken
    @token varchar(50),
    @maxExpiration datetime,
    @sessionExpiration datetime,
    @SP_MSG_TXT varchar(80) OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @SP_MSG_TXT = NULL;
    IF EXISTS (SELECT 1 FROM dbo.CaptchaToken WHERE token = @token)
        SET @SP_MSG_TXT = 'Token already registered.';
    ELSE
        INSERT INTO dbo.CaptchaToken (token, maxExpiration, sessionExpiration, sessionSeconds)
        VALUES (@token, @maxExpiration, @sessionExpiration, DATEDIFF(second, GETUTCDATE(), @sessionExpiration));
END
GO

CREATE PROCEDURE dbo.ValidateCaptchaToken
    @token varchar(50),
    @isValid bit OUTPUT,
    @SP_MSG_TXT varchar(80) OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @SP_MSG_TXT = NULL;
    DECLARE @now datetime = GETUTCDATE();
    UPDATE dbo.CaptchaToken
    SET sessionExpiration = CASE WHEN DATEADD(second, sessionSeconds, @now) < maxExpiration
                                 THEN DATEADD(second, sessionSeconds, @now) ELSE maxExpiration END
    WHERE token = @token AND maxExpiration > @now AND sessionExpiration > @now;
    SET @isValid = CASE WHEN @@ROWCOUNT = 1 THEN 1 ELSE 0 END;
END
GO
