-- Opens a server cursor on a prepared statement (sp_cursorprepexec).
-- arg 0 scroll options, arg 1 concurrency options, arg 2 the SELECT text with its quotes doubled,
-- arg 3 parameter definitions or empty, arg 4 ", @p..." parameter list or empty; the parameter
-- values come with the command.
-- Result: the cursor's own (empty) result set, then one row: prepared handle, cursor handle.
-- On failure: one row __CYRIVO__Fetch__ErrCode, __CYRIVO__Fetch__ErrMsg.
SET NOCOUNT ON;
DECLARE @__prep int, @__cursor int, @__scrollopt int, @__ccopt int, @__rowcount int, @__params nvarchar(max);
SELECT @__scrollopt = {0}, @__ccopt = {1}, @__rowcount = 0, @__params = NULLIF(N'{3}', N'');
BEGIN TRY
    EXEC sp_cursorprepexec @__prep OUTPUT, @__cursor OUTPUT, @__params, N'{2}',
        @__scrollopt OUTPUT, @__ccopt OUTPUT, @__rowcount OUTPUT {4};
END TRY
BEGIN CATCH
    SELECT ERROR_NUMBER() AS __CYRIVO__Fetch__ErrCode, ERROR_MESSAGE() AS __CYRIVO__Fetch__ErrMsg;
    RETURN;
END CATCH
SELECT @__prep AS col0, @__cursor AS col1;
