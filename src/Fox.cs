/*
 * Copies one Visual FoxPro table into a SQL Server temp table in blocks, then runs a server-side
 * conversion on it. The DataRow overload reads the source through the VFP OLE DB provider and
 * buffers rows in a DataTable. Every ROW_BLOCK_COUNT rows, and once at the end, it passes a copy
 * to the block overload, which renames, filters and type-converts columns and bulk-copies them
 * into #TableName. That temp table is created on the first block and belongs to the SQL session,
 * so one open connection must serve every block and the later EXEC calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Security.Cryptography;
namespace ConvR08
{
    class Fox
    {

        /// <summary>
        /// Rows buffered before each bulk upload; the buffer is emptied after every block.
        /// </summary>
        public static readonly int ROW_BLOCK_COUNT = 1000;
        /// <summary>
        /// Bounds used by IsDateOutOfRange; dates outside them are stored as null.
        /// </summary>
        static DateTime MinDate = new DateTime(1900, 1, 1);
        static DateTime MaxDate = new DateTime(2070, 12, 31);
        /// <summary>
        /// Expects the row to carry File_name, Full_name and Path. The file name without extension
        /// is both the mapping key and the FoxPro table queried. Failures are reported through
        /// MainWin, not thrown. An exception aborts the file with a Fail action. Row-read errors
        /// are reported once, and the file still runs to the end but gets no OK entry.
        /// </summary>
        public static void Upload(DataRow r)
        {
            string filename = r["File_name"].ToString();
            string fullname = r["Full_name"].ToString();
            string path = r["Path"].ToString();

            int limit = 0;
            int row = 0;

            string s = Path.GetFileNameWithoutExtension(filename);

            var map = Config.Load(@"Fox\Mapping", SettingInfo.ConvertType);

            var tableconfig = map[s];
            DataTable mTable = new DataTable(tableconfig.TableName);

            // Files whose target table is absent from the new database are skipped silently, with
            // no action logged.
            if (!Fox.IsExits(tableconfig.TableName))
                return;
            bool isError = false;
            OleDbConnection foxConnection = null;
            SqlConnection connection = null;
            //copy toan bo data tu Fox sang SQL
            try
            {
                #region fox2sql
                foxConnection = new OleDbConnection("Provider=vfpoledb;Data Source=\"" + fullname + "\";Collating Sequence=machine;");
                foxConnection.Open();

                OleDbCommand MyCommand = new OleDbCommand("select * from " + s, foxConnection);

                var reader = MyCommand.ExecuteReader();

                // The buffer copies the FoxPro column names and CLR types, so the later mapping
                // and type conversion work from these names.
                for (int i = 0; i < reader.FieldCount; i++)
                    mTable.Columns.Add(new DataColumn(reader.GetName(i), reader.GetFieldType(i)));

                connection = Fox.GetConnection();

                // Holds one row per cell that could not be read: row index, column index, column
                // name and message. It is written to the log after the last block.
                var mTableErr = new DataTable(tableconfig.TableName);
                mTableErr.Columns.Add("row", typeof(int));
                mTableErr.Columns.Add("col", typeof(int));
                mTableErr.Columns.Add("column_name");
                mTableErr.Columns.Add("error_message");

                object[] records = new object[mTable.Columns.Count];
                // Starts at -1 so the first row read gets index 0 in the error table.
                int rc = -1;

                while (reader.Read())
                {

                    try
                    {
                        rc++;
                        Array.Clear(records, 0, records.Length);
                        reader.GetValues(records);

                    }
                    catch (Exception e)
                    {

                        // A decimal the provider cannot convert fails the whole GetValues call.
                        // Values are then re-read one column at a time; each failing cell is
                        // logged and left empty while the rest of the row is kept.
                        if (e.Message.Contains("Decimal value"))
                        {
                            Array.Clear(records, 0, records.Length);
                            for (int i = 0; i < records.Length; i++)
                            {
                                try
                                {
                                    records.SetValue(reader.GetValue(i), i);
                                }
                                catch (Exception e2)
                                {
                                    mTableErr.Rows.Add(rc, i, mTable.Columns[i].ColumnName, e2.Message);
                                }
                            }

                        }
                        else
                        {
                            // Other read errors are counted and logged only on their first
                            // occurrence per file. isError also suppresses the final OK entry.
                            if (!isError)
                            {
                                MainWin.ErrorCount++;
                                MainWin.AddAction(Path.Combine(path, filename), "Fail", "", e.Message);
                            }
                            isError = true;
                            
                        }
                    }

                    // The row is added even after a failed read, carrying whatever values were
                    // filled; cleared slots stay empty.
                    mTable.Rows.Add(records);

                    limit++;
                    row++;
                    if (limit >= ROW_BLOCK_COUNT)
                    {
                        // A copy is sent because the block overload removes and renames columns in
                        // place. The buffer keeps its FoxPro schema for the next rows.
                        Fox.Upload(mTable.Copy(), tableconfig, connection);


                        // Clear plus AcceptChanges empties the buffer, so each block holds at most
                        // ROW_BLOCK_COUNT rows.
                        mTable.Clear();
                        mTable.AcceptChanges();
                        limit = 0;

                        MainWin.SetMessage(string.Format("{0} is uploading ({1} rows uploaded) ...", Path.Combine(path, filename), row));
                    }

                }

                // This final call runs even with zero remaining rows. For a file with no rows it
                // still truncates the target and creates the temp table.
                Fox.Upload(mTable.Copy(), tableconfig, connection);
                MainWin.SetMessage(string.Format("{0} is uploading ({1} rows uploaded) ...", Path.Combine(path, filename), row));

                MainWin.WriteLog(string.Format("{0}_Err", tableconfig.TableName), mTableErr);
                #endregion

                #region Convert
                SqlCommand cmd = null;

                // For upload types other than NOSET, the procedure runs once over the whole temp
                // table. NOSET runs it after each block inside the block overload instead.
                if (tableconfig.UploadType != "NOSET")
                {

                    cmd = new SqlCommand("EXEC ConvertOldVerToR08 @OldVer, @TempName, @TableName", connection);
                    cmd.Parameters.Add("@OldVer", SqlDbType.VarChar).Value = SettingInfo.ConvertType.ToString();
                    cmd.Parameters.Add("@TempName", SqlDbType.VarChar).Value = string.Format("#{0}", tableconfig.TableName);
                    cmd.Parameters.Add("@TableName", SqlDbType.VarChar).Value = tableconfig.TableName;
                    cmd.CommandTimeout = 900000;
                    cmd.ExecuteNonQuery();
                }

                // An empty script means there is no extra step for this table.
                string script = DBFConvert.GetPx2BphtScript(tableconfig.TableName);
                if (script != "")
                {
                    cmd = new SqlCommand(script, connection);
                    cmd.CommandTimeout = 900000;
                    cmd.ExecuteNonQuery();
                }
                #endregion

            }
            catch (Exception e)
            {
                MainWin.ErrorCount++;
                MainWin.AddAction(Path.Combine(path, filename), "Fail", "", e.Message);
                return;
            }
            finally
            {
                // Both connections are closed on every path. Closing the SQL connection ends the
                // session that owns the temp table.
                if (connection != null) connection.Close();
                if (foxConnection != null) foxConnection.Close();
            }

            if (!isError)
            {
                // Only counts above one use the plural, so 0 and 1 both read as row.
                if (row > 1)
                    MainWin.AddAction(Path.Combine(path, filename), "OK", string.Format("{0} rows", row), "");
                else
                    MainWin.AddAction(Path.Combine(path, filename), "OK", string.Format("{0} row", row), "");
            }

        }

        /// <summary>
        /// Steps run in this order: drop excluded columns, rename mapped ones, keep only configured
        /// fields, create the temp table once, convert types, bulk copy. The table passed in is
        /// changed in place.
        /// </summary>
        public static void Upload(DataTable tbl, Config.TableConfig tableconfig, SqlConnection connection)
        {

            string tablename = tableconfig.TableName;

            foreach (var item in tableconfig.FoxRemoveColumnMapping)
            {

                if (tbl.Columns.Contains(item))
                    tbl.Columns.Remove(item);

            }


            foreach (var m in tableconfig.Mapping)
            {
                DataColumn c;
                if (!tbl.Columns.Contains(m.SourceColumn))
                    continue;

                // A rename is skipped when the destination name is already a column, so an
                // existing column is never overwritten.
                if (tbl.Columns.Contains(m.DestinationColumn))
                    continue;

                c = tbl.Columns[m.SourceColumn];
                c.ColumnName = m.DestinationColumn;

            }

            string script = "";
            string fields = GetMergeFields(tbl, tableconfig.Fields);
            // If no column is left after filtering, nothing is uploaded and the temp table is not
            // created.
            if (string.IsNullOrEmpty(fields))
                return;
            if (!tableconfig.IsCreatedTable)
            {
                // On the first block this empties the target table. It then creates #table with
                // the target's column types, using SELECT INTO with an always-false filter and
                // only the columns actually present.
                script = string.Format("TRUNCATE TABLE [{1}];Select {0} Into [#{1}] From [{1}] Where 1=0", fields, tablename);
                new SqlCommand(script, connection) { CommandTimeout = 900000 }.ExecuteNonQuery();
                tableconfig.IsCreatedTable = true;
            }

            if (tbl.Rows.Count == 0)
                return;

            // Each conversion gets a side column named MapName with the target type. Values are
            // written there, then swapped back under the original name.
            var listTypeMap = tableconfig.GetMappingTypes(tbl);
            foreach (var t in listTypeMap)
            {
                tbl.Columns.Add(t.MapName, t.ToType);
            }

            foreach (DataRow r in tbl.Rows)
            {
                VerifyData(r);

                foreach (var t in listTypeMap)
                {
                    var fromValue = r[t.Name];
                    // Nulls stay null unless a string type is on either side. In that case they
                    // reach the blank-string rule or become text.
                    if (fromValue == DBNull.Value && t.FromType != typeof(string) && t.ToType != typeof(string))
                        continue;

                    // Decimal to int truncates toward zero: 12.9 becomes 12 and -12.9 becomes -12.
                    if (t.FromType == typeof(decimal) && t.ToType == typeof(int))
                        r[t.MapName] = (int)(Decimal)r[t.Name];
                    else if (t.FromType == typeof(int) && t.ToType == typeof(decimal))
                        r[t.MapName] = (Decimal)(int)r[t.Name];
                    else if (t.FromType == typeof(bool))
                    {
                        // Booleans become 1 or 0 for numeric targets and their text form for any
                        // other target.
                        if (t.ToType == typeof(decimal) || t.ToType == typeof(int))
                            r[t.MapName] = ((bool)fromValue ? 1 : 0);
                        else
                            r[t.MapName] = fromValue.ToString();
                    }
                    else
                    {
                        // A blank source string becomes null for DateTime targets and the type's
                        // default otherwise (0 for int or decimal). Remaining cases go through the
                        // mapping's type converter.
                        if (t.FromType == typeof(string) && fromValue.ToString().Trim() == "")
                            r[t.MapName] = t.ToType == typeof(DateTime) ? DBNull.Value : Activator.CreateInstance(t.ToType);
                        else if (t.ToType == typeof(string))
                            r[t.MapName] = fromValue.ToString();
                        else
                            r[t.MapName] = t.DataTypeConverter.ConvertFrom(r[t.Name]);


                    }

                }

            }


            // Swapping in the converted column moves it to the end of the table. Bulk copy maps
            // columns by name, so the order does not matter.
            foreach (var t in listTypeMap)
            {
                tbl.Columns.Remove(t.Name);
                tbl.Columns[t.MapName].ColumnName = t.Name;
            }


            SqlBulkCopy copy = new SqlBulkCopy(connection);
            // Every remaining column maps to the same name in the temp table.
            foreach (DataColumn c in tbl.Columns)
                copy.ColumnMappings.Add(c.ColumnName, c.ColumnName);

            copy.BatchSize = 100;
            copy.BulkCopyTimeout = 9000000;
            // Rows go into the session's temp table, not the real table; the procedure call moves
            // them on.
            string desname = string.Format("[#{0}]", tablename);

            copy.DestinationTableName = desname;
            copy.WriteToServer(tbl);


            if (tableconfig.UploadType == "NOSET")
            {
                var cmd1 = new SqlCommand("EXEC ConvertOldVerToR08 @OldVer, @TempName, @TableName", connection);
                cmd1.Parameters.Add("@OldVer", SqlDbType.VarChar).Value = SettingInfo.ConvertType.ToString();
                cmd1.Parameters.Add("@TempName", SqlDbType.VarChar).Value = string.Format("#{0}", tableconfig.TableName);
                cmd1.Parameters.Add("@TableName", SqlDbType.VarChar).Value = tableconfig.TableName;
                cmd1.CommandTimeout = 900000;
                cmd1.ExecuteNonQuery();
            }
        }



        /// <summary>
        /// True when a user table with that name exists in the new database. The adapter opens and
        /// closes its own connection.
        /// </summary>
        public static bool IsExits(string tablename)
        {
            var cmd = new SqlCommand("SELECT name FROM sys.objects WHERE type = 'U' AND name = @name", new SqlConnection(SettingInfo.ConnectStringDbNew));
            cmd.Parameters.Add("@name", SqlDbType.NVarChar).Value = (object)tablename ?? DBNull.Value;
            var ds = new DataSet();
            new SqlDataAdapter(cmd).Fill(ds);
            return ds.Tables[0].Rows.Count > 0;
        }


        /// <summary>
        /// Removes in place every column whose name is not in fields (case-sensitive) and returns
        /// the rest bracketed and comma separated. For example, columns a, b, c with fields a, c
        /// leave the table with a and c and return [a],[c].
        /// </summary>
        public static string GetMergeFields(DataTable tbl, string[] fields)
        {
            var cs = tbl.Columns.Cast<DataColumn>().Where(x => !fields.Contains(x.ColumnName)).ToArray();
            foreach (DataColumn c in cs)
                tbl.Columns.Remove(c);

            string name2 = string.Join(",", tbl.Columns.Cast<DataColumn>().Select(x => string.Format("[{0}]", x.ColumnName)).ToArray());
            return name2;
        }

        /// <summary>
        /// Lists a table's column names from the new database. With isid false, identity columns
        /// are subtracted through EXCEPT, which also removes duplicate names.
        /// </summary>
        public static string[] ReadStruct(string name, bool isid)
        {
            string text = "SELECT column_name as name FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @name";
            if (!isid)
                text += "\nEXCEPT\nSELECT a.name FROM sys.identity_columns a JOIN sys.objects b ON a.object_id = b.object_id WHERE b.name = @name";
            var cmd = new SqlCommand(text, new SqlConnection(SettingInfo.ConnectStringDbNew));
            cmd.Parameters.Add("@name", SqlDbType.NVarChar).Value = (object)name ?? DBNull.Value;
            var ds = new DataSet();
            new SqlDataAdapter(cmd).Fill(ds);
            if (ds.Tables.Count == 0)
                return new string[] { };


            return ds.Tables[0].Rows.Cast<DataRow>().Select(x => x["name"].ToString().Trim()).ToArray();
        }

        /// <summary>
        /// Returns an already open connection; the caller must close it.
        /// </summary>
        public static SqlConnection GetConnection()
        {

            var connection = new SqlConnection(SettingInfo.ConnectStringDbNew);
            connection.Open();

            return connection;
        }

        public static DataSet ReadData(string text, SqlConnection conn)
        {
            SqlCommand cmd = new SqlCommand(text, conn);
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            sda.Fill(ds);

            return ds;
        }



        /// <summary>
        /// For each non-null cell, DateTimes outside the MinDate to MaxDate range are nulled, and
        /// strings pass through the TCVN3-to-Unicode converter. In the userinfo table, the password
        /// column is then replaced by a hash.
        /// </summary>
        public static void VerifyData(DataRow r)
        {
            var table = r.Table;
            var cols = table.Columns;
            object value = null;
            string dt;
            foreach (DataColumn c in cols)
            {
                // value is captured before the string conversion, so the password rule below works
                // on the original text.
                value = r[c.ColumnName];
                if (value == DBNull.Value)
                    continue;

                dt = c.DataType.Name;
                switch (dt)
                {
                    case "DateTime":
                        if (Fox.IsDateOutOfRange((DateTime)value))
                            r[c.ColumnName] = DBNull.Value;
                        break;
                    case "String":
                        r[c.ColumnName] = ConvertFont.ConvertTcvn3ToUnicode(value.ToString());
                        break;
                }

                switch (table.TableName)
                {
                    case "userinfo":
                        switch (c.ColumnName)
                        {
                            case "password":
                                string s = value.ToString().Trim();
                                // Passwords ending with this fixed character run get a fixed hash
                                // constant instead of being hashed.
                                if (s.EndsWith("#$%&'()*+,-./0123456789:;<=>?@"))
                                    r[c.ColumnName] = "D4-1D-8C-D9-8F-00-B2-04-E9-80-09-98-EC-F8-42-7E";
                                else
                                    r[c.ColumnName] = GetMD5(FEADString(s.Trim(), -30));
                                break;
                        }
                        break;
                }

            }

        }


        /// <summary>
        /// Adds shift to each character code and subtracts 254 from any result above 254. With the
        /// -30 used above, 'a' (97) becomes 'C' (67).
        /// </summary>
        private static string FEADString(string value, int shift)
        {
            char[] push = value.ToCharArray().Select(x =>
                {

                    int z = (int)x;
                    z += shift;
                    if (z > 254) z -= 254;
                    return (char)z;
                }).ToArray();



            var data = new string(push);

            return data;
        }

        /// <summary>
        /// Lower-cases the text and hashes its UTF-16 little-endian bytes with MD5. The 16 hash
        /// bytes are returned as uppercase hex pairs joined by hyphens, 47 characters in all.
        /// </summary>
        private static string GetMD5(string str)
        {
            string s = str;
            s = s.ToLower();
            var streamsource = new UnicodeEncoding().GetBytes(s);
            var md5 = CryptoConfig.CreateFromName("MD5") as HashAlgorithm;
            byte[] buffer = md5.ComputeHash(streamsource);
            string password = BitConverter.ToString(buffer);

            return password;
        }







        /// <summary>
        /// Both bounds are inclusive: MinDate and MaxDate themselves count as in range.
        /// </summary>
        public static bool IsDateOutOfRange(DateTime date)
        {

            return date < MinDate || date > MaxDate;
        }


    }
}
