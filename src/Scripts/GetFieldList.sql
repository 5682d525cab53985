-- DbConverter.GetFieldsList: the columns of a table that both databases hold,
-- leaving out computed and timestamp columns of the new table, and its identity column unless @InsertIdentity = 1
-- 0: the old database, 1: the new database, 2: the table
SET @FieldsOut = ISNULL(STUFF((
    SELECT ',' + QUOTENAME(b.name)
    FROM [{1}].sys.columns b
    JOIN [{0}].sys.columns a ON a.name = b.name COLLATE DATABASE_DEFAULT
    WHERE b.object_id = OBJECT_ID('[{1}].dbo.[{2}]')
        AND a.object_id = OBJECT_ID('[{0}].dbo.[{2}]')
        AND b.is_computed = 0
        AND TYPE_NAME(b.system_type_id) <> 'timestamp'
        AND (b.is_identity = 0 OR @InsertIdentity = 1)
    ORDER BY b.column_id
    FOR XML PATH(''), TYPE).value('.', 'varchar(8000)'), 1, 1, ''), '')
