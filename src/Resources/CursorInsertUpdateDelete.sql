-- Inserts, updates or deletes through a cursor (sp_cursor) at the row last fetched.
-- arg 0 cursor handle, arg 1 operation (1 update, 2 delete, 4 insert), arg 2 lines ",@Column=@pN"
-- (empty for a delete); the @pN values come with the command.
-- Result: one row, col0 = the return code of sp_cursor (0 = success); on failure one row
-- __CYRIVO__Fetch__ErrCode, __CYRIVO__Fetch__ErrMsg.
SET NOCOUNT ON;
DECLARE @__ret int;
BEGIN TRY
    EXEC @__ret = sp_cursor {0}, {1}, 1, N''
{2};
    SELECT @__ret AS col0;
END TRY
BEGIN CATCH
    SELECT ERROR_NUMBER() AS __CYRIVO__Fetch__ErrCode, ERROR_MESSAGE() AS __CYRIVO__Fetch__ErrMsg;
END CATCH
