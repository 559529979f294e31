-- The primary base of a join: @Join = the view's name.
-- The primary table is the Primary attribute of the view's CYRIVO_AccessPath property.
-- Result: one row col0 = the primary table's object id; no row when none is recorded.
SET NOCOUNT ON;
DECLARE @view int = OBJECT_ID(QUOTENAME(@Join));
DECLARE @primary sysname =
    (SELECT TOP (1) CAST(CAST(ep.value AS nvarchar(max)) AS xml).value(N'(/AccessPath/@Primary)[1]', N'sysname')
     FROM sys.extended_properties ep
     WHERE ep.class = 1 AND ep.major_id = @view AND ep.minor_id = 0 AND ep.name = N'CYRIVO_AccessPath');
IF @primary IS NULL OR @primary = N''
    RETURN;
SELECT CAST(OBJECT_ID(QUOTENAME(OBJECT_SCHEMA_NAME(@view)) + N'.' + QUOTENAME(@primary)) AS bigint) AS col0;
