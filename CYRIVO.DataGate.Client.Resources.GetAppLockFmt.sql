-- Takes an application lock for the session in the object's database.
-- Format arguments: 0 database, 1 lock name, 2 lock mode, 3 timeout in milliseconds.
-- Result: one row col0 = the result of sp_getapplock (0 or 1 granted, below 0 not granted).
SET NOCOUNT ON;
DECLARE @__result int;
BEGIN TRY
    EXEC @__result = sp_getapplock @Resource = N'{1}', @LockMode = N'{2}', @LockOwner = N'Session',
        @LockTimeout = {3}, @DbPrincipal = N'public';
END TRY
BEGIN CATCH
    SET @__result = -999;
END CATCH
SELECT @__result AS col0;
