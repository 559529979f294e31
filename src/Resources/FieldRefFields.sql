-- The fields of the field reference file *FIELDREF of a library: the user-defined types of the
-- database @Database (created as "create type [field] from [type] [not] null"), without the
-- *CYRIVO_DSS_ types that stand for DataGate date and time fields.
-- Result: the columns of GetFormatFields, one row per type.
SELECT t.name AS ColumnName,
       t.name AS TypeName,
       TYPE_NAME(t.system_type_id) AS BaseTypeName,
       t.max_length AS MaxLength,
       t.precision AS Precision,
       t.scale AS Scale,
       t.is_nullable AS IsNullable,
       CAST(0 AS bit) AS IsIdentity,
       CAST(0 AS bit) AS IsComputed,
       CAST(NULL AS nvarchar(max)) AS DefaultValue,
       CAST(ROW_NUMBER() OVER (ORDER BY t.user_type_id) AS int) AS ColumnId
FROM sys.types t
WHERE t.is_user_defined = 1
  AND t.is_table_type = 0
  AND t.name NOT LIKE N'*CYRIVO[_]DSS[_]%'
  AND DB_NAME() = ISNULL(PARSENAME(@Database, 1), DB_NAME())
ORDER BY t.user_type_id;
