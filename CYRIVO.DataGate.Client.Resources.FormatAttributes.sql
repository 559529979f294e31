-- The columns of a file: @ObjId = the object id as text.
-- Result: one row per column in column order: 0 name, 1 declared type name, 2 base type name,
-- 3 max length in bytes (smallint), 4 precision (tinyint), 5 scale (tinyint), 6 nullable (bit),
-- 7 identity (bit), 8 not writable: computed or rowversion (bit).
SELECT c.name,
       TYPE_NAME(c.user_type_id),
       TYPE_NAME(c.system_type_id),
       c.max_length,
       c.precision,
       c.scale,
       c.is_nullable,
       c.is_identity,
       CAST(CASE WHEN c.is_computed = 1 OR TYPE_NAME(c.system_type_id) = N'timestamp' THEN 1 ELSE 0 END AS bit)
FROM sys.columns c
WHERE c.object_id = CAST(@ObjId AS int)
ORDER BY c.column_id;
