-- Fetches rows from a cursor (sp_cursorfetch).
-- arg 0 cursor handle, arg 1 fetch type, arg 2 row number, arg 3 number of rows.
-- Result: the fetched rows (no row at either end of the cursor); on failure one row
-- __CYRIVO__Fetch__ErrCode, __CYRIVO__Fetch__ErrMsg.
SET NOCOUNT ON;
BEGIN TRY
    EXEC sp_cursorfetch {0}, {1}, {2}, {3};
END TRY
BEGIN CATCH
    SELECT ERROR_NUMBER() AS __CYRIVO__Fetch__ErrCode, ERROR_MESSAGE() AS __CYRIVO__Fetch__ErrMsg;
END CATCH
