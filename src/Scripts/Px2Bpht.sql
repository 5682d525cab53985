-- DbConverter and DBFConvert.GetTablePx2Bpht: for each table of the new database that has ma_px and ma_bpht,
-- the script that fills an empty ma_bpht from ma_px
-- 0: the old database (not used: it holds nothing in DBF mode), 1: the new database
SELECT t.name,
    'UPDATE [{1}].dbo.' + QUOTENAME(t.name) + ' SET ma_bpht = ma_px WHERE ISNULL(ma_bpht, '''') = ''''' AS script
FROM [{1}].sys.tables t
WHERE EXISTS (SELECT 1 FROM [{1}].sys.columns c WHERE c.object_id = t.object_id AND c.name = 'ma_px')
    AND EXISTS (SELECT 1 FROM [{1}].sys.columns c WHERE c.object_id = t.object_id AND c.name = 'ma_bpht')
ORDER BY t.name
