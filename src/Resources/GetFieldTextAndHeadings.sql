-- Text (MS_Description) and column headings (MS_Caption) of the columns of an object.
-- @Object, @OwnerOrDbo, @UserOrSchema ('USER' or 'SCHEMA'), @TableOrView ('TABLE' or 'VIEW').
-- Result: rows ColumnName, PropertyName, PropertyValue.
SELECT CAST(p.objname AS sysname) AS ColumnName,
       CAST(p.name AS sysname) AS PropertyName,
       CAST(p.value AS nvarchar(4000)) AS PropertyValue
FROM fn_listextendedproperty(NULL, @UserOrSchema, @OwnerOrDbo, @TableOrView, @Object, N'COLUMN', NULL) p
WHERE p.name IN (N'MS_Description', N'MS_Caption');
