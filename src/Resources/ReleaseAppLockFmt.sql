-- Releases an application lock of the session in the object's database.
-- Parameter: @LockName the lock name.
-- Result: one row col0 = the result of sp_releaseapplock (below 0 when the lock is not held).
SET NOCOUNT ON;
DECLARE @__result int;
BEGIN TRY
    EXEC @__result = sp_releaseapplock @Resource = @LockName, @LockOwner = N'Session', @DbPrincipal = N'public';
END TRY
BEGIN CATCH
    SET @__result = -999;
END CATCH
SELECT @__result AS col0;
