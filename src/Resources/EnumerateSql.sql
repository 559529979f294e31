-- The library objects of the current database: tables and views that are files (physical,
-- logical, join, print) or data areas, with what GetAttr tells about each. Member tables of
-- multi-member files (CYRIVO_FileOrMember holding a file's name) belong to their file and are
-- left out.
-- Result: rows name, schemaName, objectID, fileType (AdgSubTypes code as in GetAttr), sqlType
-- ('T' or 'V'), description (CYRIVO_Description), create_date, modify_date, by name.
SELECT o.name AS name,
       SCHEMA_NAME(o.schema_id) AS schemaName,
       o.object_id AS objectID,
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
       CAST(CASE o.type WHEN 'U' THEN N'T' ELSE N'V' END AS nchar(1)) AS sqlType,
       ISNULL(CAST(dp.value AS nvarchar(4000)), N'') AS description,
       o.create_date,
       o.modify_date
FROM sys.objects o
LEFT JOIN sys.extended_properties dp ON dp.class = 1 AND dp.major_id = o.object_id AND dp.minor_id = 0
                                     AND dp.name = N'CYRIVO_Description'
LEFT JOIN sys.extended_properties fm ON fm.class = 1 AND fm.major_id = o.object_id AND fm.minor_id = 0
                                     AND fm.name = N'CYRIVO_FileOrMember'
WHERE o.type IN ('U', 'V')
  AND o.is_ms_shipped = 0
  AND (fm.value IS NULL OR CAST(fm.value AS nvarchar(256)) IN (N'', N'*FILE', N'*BOTH'))
ORDER BY o.name;
