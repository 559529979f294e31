-- Number of members of a multi-member file: @UFN = the file's object name. The table of a member
-- carries the extended property CYRIVO_FileOrMember holding the file's name.
-- Result: one row col0 (int).
SELECT COUNT(*) AS col0
FROM sys.tables t
JOIN sys.extended_properties ep ON ep.class = 1 AND ep.major_id = t.object_id AND ep.minor_id = 0
                                AND ep.name = N'CYRIVO_FileOrMember'
WHERE CAST(ep.value AS nvarchar(256)) = @UFN;
