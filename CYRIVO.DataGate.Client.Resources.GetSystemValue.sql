-- Reads a system value of the SQL Server provider: @Key = the SysValId name (SysLibl, UsrLibl,
-- QTempLib, Multimember, ColCollation, DssLibl, HashtagPrefixSub).
-- Result: one row SQL_VALUE; no row when the value or the store master.dbo.CYRIVO_SysVal does
-- not exist.
SET NOCOUNT ON;
IF OBJECT_ID(N'master.dbo.CYRIVO_SysVal', N'U') IS NULL
    RETURN;
SELECT v.SQL_VALUE
FROM master.dbo.CYRIVO_SysVal v
WHERE v.SQL_KEY = @Key;
