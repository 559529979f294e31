-- Closes a cursor and opens a new one on the same prepared statement (sp_cursorexecute).
-- arg 0 scroll options, arg 1 concurrency options, arg 2 old cursor handle, arg 3 prepared handle,
-- arg 4 ", @p..." parameter list or empty; the parameter values come with the command.
-- Result: the cursor's own (empty) result set, then one row: the new cursor handle.
-- On failure: one row __CYRIVO__Fetch__ErrCode, __CYRIVO__Fetch__ErrMsg.
SET NOCOUNT ON;
DECLARE @__cursor int, @__scrollopt int, @__ccopt int, @__rowcount int;
SELECT @__scrollopt = {0}, @__ccopt = {1}, @__rowcount = 0;
BEGIN TRY
    EXEC sp_cursorclose {2};
    EXEC sp_cursorexecute {3}, @__cursor OUTPUT, @__scrollopt OUTPUT, @__ccopt OUTPUT, @__rowcount OUTPUT {4};
END TRY
BEGIN CATCH
    SELECT ERROR_NUMBER() AS __CYRIVO__Fetch__ErrCode, ERROR_MESSAGE() AS __CYRIVO__Fetch__ErrMsg;
    RETURN;
END CATCH
SELECT @__cursor AS col0;
