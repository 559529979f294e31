-- Kind of a file and the table that carries its key index CYRIVO_KEY_<file>.
-- @FileName = the object's name, @Schema = its schema.
-- Result: one row col0 (1 table, 2 SQL view, 3 join view), col1 = the object id of the table
-- the key is built on: the table itself for a table, the indexed base table for a view (NULL
-- when the view has no key). No row when the object does not exist.
SET NOCOUNT ON;
DECLARE @id int = OBJECT_ID(QUOTENAME(@Schema) + N'.' + QUOTENAME(@FileName));
IF @id IS NULL
    RETURN;
SELECT CASE
           WHEN o.type = 'U' THEN 1
           WHEN (SELECT COUNT(DISTINCT d.referenced_id) FROM sys.sql_expression_dependencies d
                 JOIN sys.objects b ON b.object_id = d.referenced_id
                 WHERE d.referencing_id = o.object_id AND b.type = 'U') > 1 THEN 3
           ELSE 2
       END AS col0,
       CASE
           WHEN o.type = 'U' THEN o.object_id
           ELSE (SELECT TOP (1) i.object_id FROM sys.indexes i
                 WHERE i.name = N'CYRIVO_KEY_' + @FileName
                 ORDER BY i.object_id)
       END AS col1
FROM sys.objects o
WHERE o.object_id = @id;
