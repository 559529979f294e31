-- The key fields of a file: @MainTableObjId = the table the key index is on,
-- @IndexName = CYRIVO_KEY_<file>.
-- Result: rows in key order: 0 column name, 1 descending (bit).
SELECT c.name, ic.is_descending_key
FROM sys.indexes i
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE i.object_id = @MainTableObjId AND i.name = @IndexName AND ic.is_included_column = 0
ORDER BY ic.key_ordinal;
