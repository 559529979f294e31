-- The columns of a table or view: @object = the object's name, @OwnerOrDbo = its schema.
-- Result: one row per column in column order: ColumnName, TypeName (declared type, e.g. a
-- *CYRIVO_DSS_ type), BaseTypeName, MaxLength (bytes), Precision, Scale, IsNullable, IsIdentity,
-- IsComputed (or otherwise not writable), DefaultValue (the default's text or NULL), ColumnId.
SELECT c.name AS ColumnName,
       TYPE_NAME(c.user_type_id) AS TypeName,
       TYPE_NAME(c.system_type_id) AS BaseTypeName,
       c.max_length AS MaxLength,
       c.precision AS Precision,
       c.scale AS Scale,
       c.is_nullable AS IsNullable,
       c.is_identity AS IsIdentity,
       CAST(CASE WHEN c.is_computed = 1 OR TYPE_NAME(c.system_type_id) = N'timestamp' THEN 1 ELSE 0 END AS bit) AS IsComputed,
       dc.definition AS DefaultValue,
       c.column_id AS ColumnId
FROM sys.columns c
LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id
WHERE c.object_id = OBJECT_ID(QUOTENAME(@OwnerOrDbo) + N'.' + QUOTENAME(@object))
ORDER BY c.column_id;
