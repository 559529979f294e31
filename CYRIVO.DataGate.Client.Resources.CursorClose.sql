-- Closes a cursor and releases its prepared statement.
-- arg 0 cursor handle, arg 1 prepared handle.
-- Result: nothing on success; on failure one row __CYRIVO__Fetch__ErrCode, __CYRIVO__Fetch__ErrMsg.
SET NOCOUNT ON;
BEGIN TRY
    EXEC sp_cursorclose {0};
    EXEC sp_cursorunprepare {1};
END TRY
BEGIN CATCH
    SELECT ERROR_NUMBER() AS __CYRIVO__Fetch__ErrCode, ERROR_MESSAGE() AS __CYRIVO__Fetch__ErrMsg;
END CATCH
