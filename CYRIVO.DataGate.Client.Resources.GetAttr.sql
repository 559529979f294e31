-- Attributes of a library object: @Filename = "owner"."object".
-- Result: one row objectID (int), fileType (int, AdgSubTypes code), sqlType ('T' table, 'V' view).
-- An object that does not exist gives one row of NULLs; an object of another kind gives no row.
-- Data area: a table whose only column is CyrivoDataArea (nchar 67, decimal 68, tinyint 66).
-- Print file: a table with the columns CyrivoPrintFile, Attributes and FileDef (78).
-- Other table: physical file (80). View: SQL logical file (81), or join (74) over several tables.
SET NOCOUNT ON;
DECLARE @id int = OBJECT_ID(@Filename);
IF @id IS NULL
BEGIN
    SELECT CAST(NULL AS int) AS objectID, CAST(NULL AS int) AS fileType, CAST(NULL AS nchar(1)) AS sqlType;
    RETURN;
END;
SELECT o.object_id AS objectID,
       CASE
           WHEN o.type = 'U' AND (SELECT COUNT(*) FROM sys.columns c WHERE c.object_id = o.object_id) = 1
                AND EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = o.object_id AND c.name = N'CyrivoDataArea')
               THEN (SELECT CASE TYPE_NAME(c.system_type_id)
                                WHEN N'nchar' THEN 67
                                WHEN N'decimal' THEN 68
                                WHEN N'tinyint' THEN 66
                                ELSE 0
                            END
                     FROM sys.columns c WHERE c.object_id = o.object_id AND c.name = N'CyrivoDataArea')
           WHEN o.type = 'U' AND (SELECT COUNT(*) FROM sys.columns c WHERE c.object_id = o.object_id
                                  AND c.name IN (N'CyrivoPrintFile', N'Attributes', N'FileDef')) = 3
               THEN 78
           WHEN o.type = 'U' THEN 80
           WHEN (SELECT COUNT(DISTINCT d.referenced_id) FROM sys.sql_expression_dependencies d
                 JOIN sys.objects b ON b.object_id = d.referenced_id
                 WHERE d.referencing_id = o.object_id AND b.type = 'U') > 1
               THEN 74
           ELSE 81
       END AS fileType,
       CAST(CASE o.type WHEN 'U' THEN N'T' ELSE N'V' END AS nchar(1)) AS sqlType
FROM sys.objects o
WHERE o.object_id = @id AND o.type IN ('U', 'V');
