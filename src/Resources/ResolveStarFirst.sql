-- Member *FIRST of a multi-member file: the member table created first.
-- @UFN = the file's object name.
-- Result: one row col0 = the member table's name; no row when the file has no members.
SELECT TOP (1) t.name AS col0
FROM sys.tables t
JOIN sys.extended_properties ep ON ep.class = 1 AND ep.major_id = t.object_id AND ep.minor_id = 0
                                AND ep.name = N'CYRIVO_FileOrMember'
WHERE CAST(ep.value AS nvarchar(256)) = @UFN
ORDER BY t.create_date, t.object_id;
