-- Finds the database that holds an object named through *LIBL.
-- @ObjectName "object", @OwnerName "owner", @QTempLibrary "qtemp database" (or "QTEMP" when none
-- is configured), @QTempObject the object's name in QTEMP (session-tagged when configured),
-- @LiblIn the current library list "LIB1,LIB2,..." searched in order after QTEMP.
-- Result: one row col0 = the database name; no row when no library holds the object.
SET NOCOUNT ON;
DECLARE @qtemp sysname = PARSENAME(@QTempLibrary, 1);
IF DB_ID(@qtemp) IS NOT NULL
   AND OBJECT_ID(QUOTENAME(@qtemp) + N'.' + @OwnerName + N'.' + @QTempObject) IS NOT NULL
BEGIN
    SELECT @qtemp AS col0;
    RETURN;
END;
DECLARE @rest nvarchar(max) = ISNULL(@LiblIn, N''), @lib nvarchar(max), @pos int;
WHILE LEN(@rest) > 0
BEGIN
    SET @pos = CHARINDEX(N',', @rest);
    IF @pos = 0
    BEGIN
        SET @lib = @rest;
        SET @rest = N'';
    END
    ELSE
    BEGIN
        SET @lib = LEFT(@rest, @pos - 1);
        SET @rest = SUBSTRING(@rest, @pos + 1, LEN(@rest));
    END;
    SET @lib = LTRIM(RTRIM(@lib));
    IF LEN(@lib) > 0 AND LEN(@lib) <= 128 AND DB_ID(@lib) IS NOT NULL
       AND OBJECT_ID(QUOTENAME(@lib) + N'.' + @OwnerName + N'.' + @ObjectName) IS NOT NULL
    BEGIN
        SELECT CAST(@lib AS sysname) AS col0;
        RETURN;
    END;
END;
