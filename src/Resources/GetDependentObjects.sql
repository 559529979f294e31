-- The objects built on an object: @Object = the object's name.
-- Result: rows xtype (char(2), 'V ' view) and name.
SELECT DISTINCT CAST(o.type AS char(2)) AS xtype, o.name AS name
FROM sys.sql_expression_dependencies d
JOIN sys.objects o ON o.object_id = d.referencing_id
WHERE d.referenced_id = OBJECT_ID(QUOTENAME(@Object))
  AND o.type IN ('V', 'U')
  AND o.object_id <> d.referenced_id;
