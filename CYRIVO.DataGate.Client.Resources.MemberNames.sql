-- The member tables of a multi-member file, named <file>#<member>: @UFN = the file's object name.
-- Result: rows col0 = the member table's name, by name.
SELECT t.name AS col0
FROM sys.tables t
JOIN sys.extended_properties ep ON ep.class = 1 AND ep.major_id = t.object_id AND ep.minor_id = 0
                                AND ep.name = N'CYRIVO_FileOrMember'
WHERE CAST(ep.value AS nvarchar(256)) = @UFN
ORDER BY t.name;
