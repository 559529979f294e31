-- Takes an application lock for the session in the object's database.
-- Parameters: @LockName the lock name, @LockMode the lock mode, @LockTimeout the timeout in milliseconds.
-- Result: one row col0 = the result of sp_getapplock (0 or 1 granted, below 0 not granted).
SET NOCOUNT ON;
DECLARE @__result int;
BEGIN TRY
    EXEC @__result = sp_getapplock @Resource = @LockName, @LockMode = @LockMode, @LockOwner = N'Session',
        @LockTimeout = @LockTimeout, @DbPrincipal = N'public';
END TRY
BEGIN CATCH
    SET @__result = -999;
END CATCH
SELECT @__result AS col0;
