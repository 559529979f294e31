-- Creation and change dates of an object: @ObjectID = the object id as text.
-- Result: one row create_date, modify_date; no row when the object does not exist.
SELECT o.create_date, o.modify_date
FROM sys.objects o
WHERE o.object_id = CAST(@ObjectID AS int);
