-- Key fields of a file that has no CYRIVO_AccessPath property: @FileName = "owner"."object".
-- The key is the index named after the object, else CYRIVO_KEY_<object>, else the primary key,
-- else the first unique index.
-- Result set 1: one row FileType (the object's type). Result set 2: rows col0 key column name,
-- col1 1 when descending, in key order.
SET NOCOUNT ON;
DECLARE @id int = OBJECT_ID(@FileName);
DECLARE @name sysname = OBJECT_NAME(@id);
SELECT CAST(o.type AS char(2)) AS FileType FROM sys.objects o WHERE o.object_id = @id;
DECLARE @index int =
    (SELECT TOP (1) i.index_id
     FROM sys.indexes i
     WHERE i.object_id = @id AND i.index_id > 0
     ORDER BY CASE
                  WHEN i.name = @name THEN 0
                  WHEN i.name = N'CYRIVO_KEY_' + @name THEN 1
                  WHEN i.is_primary_key = 1 THEN 2
                  WHEN i.is_unique = 1 THEN 3
                  ELSE 4
              END, i.index_id);
SELECT c.name AS col0, CAST(ic.is_descending_key AS int) AS col1
FROM sys.index_columns ic
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
JOIN sys.indexes i ON i.object_id = ic.object_id AND i.index_id = ic.index_id
WHERE ic.object_id = @id AND ic.index_id = @index AND ic.is_included_column = 0
  AND (i.name IN (@name, N'CYRIVO_KEY_' + @name) OR i.is_primary_key = 1 OR i.is_unique = 1)
ORDER BY ic.key_ordinal;
