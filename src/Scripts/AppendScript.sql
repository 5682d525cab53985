-- DbConverter.Auto: copies the rows of the old table into the new one
-- 0: the old table, 1: the new table, 2: their common columns,
-- 3: 1 when the data of the new table is deleted first (the caller puts TRUNCATE before this script)
INSERT INTO {1} ({2})
SELECT {2} FROM {0}
