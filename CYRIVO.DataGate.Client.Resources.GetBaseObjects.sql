-- The objects a view is built on: @OwnerDotObject = "owner"."object" (the owner may be "").
-- Result: rows xtype (char(2), 'U ' user table), Owner, name, depid (the base's object id),
-- ordered by depid.
SET NOCOUNT ON;
DECLARE @name nvarchar(600) = @OwnerDotObject;
IF LEFT(@name, 3) = N'"".'
    SET @name = SUBSTRING(@name, 4, 600);
SELECT CAST(o.type AS char(2)) AS xtype, SCHEMA_NAME(o.schema_id) AS Owner, o.name AS name,
       CAST(o.object_id AS bigint) AS depid
FROM (SELECT DISTINCT d.referenced_id
      FROM sys.sql_expression_dependencies d
      WHERE d.referencing_id = OBJECT_ID(@name) AND d.referenced_id IS NOT NULL) r
JOIN sys.objects o ON o.object_id = r.referenced_id
ORDER BY depid;
