-- The SELECT statement of a view: @View = the view's name, @OwnerOrDbo = its schema.
-- Result: one row col0 = the text after the AS of its CREATE VIEW.
SET NOCOUNT ON;
DECLARE @def nvarchar(max) = OBJECT_DEFINITION(OBJECT_ID(QUOTENAME(@OwnerOrDbo) + N'.' + QUOTENAME(@View)));
IF @def IS NULL
    RETURN;
DECLARE @ws nvarchar(4) = NCHAR(32) + NCHAR(9) + NCHAR(13) + NCHAR(10);
DECLARE @pos int = PATINDEX(N'%[' + @ws + N')"]AS[' + @ws + N'(]%', @def);
SELECT LTRIM(CASE WHEN @pos = 0 THEN @def ELSE SUBSTRING(@def, @pos + 3, LEN(@def)) END) AS col0;
