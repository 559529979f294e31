-- The definition of a data area (a table with the one column CyrivoDataArea).
-- @Table = the table's name, @OwnerOrDbo = its schema.
-- Result: one row: 0 type name (nchar, decimal or tinyint), 1 length in characters, 2 precision,
-- 3 scale, 4 the default's text (the initial value) or NULL.
SELECT TYPE_NAME(c.system_type_id) AS TypeName,
       CAST(CASE WHEN TYPE_NAME(c.system_type_id) IN (N'nchar', N'nvarchar') THEN c.max_length / 2
                 ELSE c.max_length END AS int) AS Length,
       CAST(c.precision AS int) AS Precision,
       CAST(c.scale AS int) AS Scale,
       dc.definition AS DefaultValue
FROM sys.columns c
LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id
WHERE c.object_id = OBJECT_ID(QUOTENAME(@OwnerOrDbo) + N'.' + QUOTENAME(@Table))
  AND c.name = N'CyrivoDataArea';
