-- The databases the login can use as libraries (the system databases left out).
-- Result: rows name, database_id, create_date, by name.
SELECT d.name, d.database_id, d.create_date
FROM sys.databases d
WHERE d.database_id > 4 AND HAS_DBACCESS(d.name) = 1
ORDER BY d.name;
