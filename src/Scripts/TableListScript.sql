-- DbConverter.GetTableNameList: the user tables that both databases hold
-- 0: the old database, 1: the new database
SELECT a.name
FROM [{0}].sys.tables a
JOIN [{1}].sys.tables b ON b.name = a.name COLLATE DATABASE_DEFAULT
WHERE a.is_ms_shipped = 0 AND a.schema_id = SCHEMA_ID('dbo')
    AND b.is_ms_shipped = 0 AND b.schema_id = SCHEMA_ID('dbo')
ORDER BY a.name
