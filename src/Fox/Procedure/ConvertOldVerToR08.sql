-- Called by Fox.Upload: inserts every row of the temp table @TempName into @TableName,
-- in the temp table's columns, then empties @TempName
IF OBJECT_ID('dbo.ConvertOldVerToR08', 'P') IS NOT NULL
    DROP PROCEDURE dbo.ConvertOldVerToR08
GO
CREATE PROCEDURE dbo.ConvertOldVerToR08
    @OldVer varchar(32),
    @TempName varchar(128),
    @TableName varchar(128)
AS
BEGIN
    SET NOCOUNT ON

    DECLARE @Columns nvarchar(max), @Sql nvarchar(max)

    SET @Columns = STUFF((
        SELECT ',' + QUOTENAME(name)
        FROM tempdb.sys.columns
        WHERE object_id = OBJECT_ID('tempdb..' + @TempName)
        ORDER BY column_id
        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '')

    SET @Sql = 'INSERT INTO ' + QUOTENAME(@TableName) + ' (' + @Columns + ') SELECT ' + @Columns
        + ' FROM ' + QUOTENAME(@TempName) + '; DELETE FROM ' + QUOTENAME(@TempName)
    IF EXISTS (SELECT 1 FROM tempdb.sys.columns WHERE object_id = OBJECT_ID('tempdb..' + @TempName) AND is_identity = 1)
        SET @Sql = 'SET IDENTITY_INSERT ' + QUOTENAME(@TableName) + ' ON; ' + @Sql
            + '; SET IDENTITY_INSERT ' + QUOTENAME(@TableName) + ' OFF'
    EXEC (@Sql)
END
GO
