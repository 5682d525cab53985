-- Ult.DvcsList: the units
-- 0: the database of the units (the old one, or the new one in DBF mode), 1: the new database
SELECT ma_dvcs
FROM [{0}].dbo.dmdvcs
ORDER BY ma_dvcs
