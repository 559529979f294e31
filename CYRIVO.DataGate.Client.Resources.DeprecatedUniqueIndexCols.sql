-- Whether the old-style key of a file is unique: @Index = "schema"."table" the key is built on,
-- @Table = the object's name (the old-style key index carries it).
-- Result: the key columns when that index is unique; no row otherwise.
SELECT c.name
FROM sys.indexes i
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE i.object_id = OBJECT_ID(@Index) AND i.name = @Table AND i.is_unique = 1
ORDER BY ic.key_ordinal;
