/*
 * Prepares and runs a database conversion into the new database in two background passes. Init
 * loads the px2bpht mapping table, the list of tables to copy and the script file lists for each
 * enabled App flag, then reports the counts and the progress total. Start loads the Config and
 * then, on a worker thread, runs procedure and table-structure scripts, copies each table, and
 * runs custom, update and finally scripts in that order, advancing one shared progress counter per
 * item. Stop aborts that worker. Errors are counted in MainWin.ErrorCount and reported per item,
 * and the run carries on with the next item.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading;

namespace ConvR08
{
    public class DbConverter
    {
        #region Fields ============================================
        /// <summary>
        /// Static and created lazily by the Connection property, so every DbConverter instance
        /// shares one open connection to the new database.
        /// </summary>
        static SqlConnection _conn = null;
        /// <summary>
        /// Static, created once by ScriptCommand and reused for every batch that ExecuteScript
        /// runs.
        /// </summary>
        static SqlCommand _scriptCommand = null;

        /// <summary>
        /// Worker thread created by Start; Stop aborts it and clears this field, so a second Stop
        /// does nothing.
        /// </summary>
        Thread t = null;
        /// <summary>
        /// Every loop in Start checks this before each item and leaves the worker early if it is
        /// anything other than "NONE".
        /// </summary>
        string State = "NONE";

        /// <summary>
        /// Each list starts empty and is filled only by Init for the enabled script kinds, so a
        /// disabled kind adds zero items to the progress total.
        /// </summary>
        string[] TableList = new string[0];
        string[] ProctList = new string[0];
        string[] TableStructList = new string[0];
        string[] CustomList = new string[0];
        string[] UpdateList = new string[0];
        string[] FinallyList = new string[0];   
     
        /// <summary>
        /// Per-table settings loaded in Start; stays null if Config.Load throws, and then every
        /// Auto call fails into its catch.
        /// </summary>
        Config config = null;
        /// <summary>
        /// Rows of extra per-table scripts, with the DefaultView sorted by "name" so
        /// GetPx2BphtScript can search it by table name.
        /// </summary>
        DataTable TblPx2Bpht = null; 
        #endregion Fields

        #region Init
        /// <summary>
        /// Check Path and databases in the settings
        /// </summary>
        public void Init()
        {
            // Runs on its own thread so the window stays responsive while the database is queried
            // and folders are scanned; Start depends on the lists this fills, so it must finish
            // first.
            var thread = new Thread(x => 
            {
                //Count Script Files before converting
                MainWin.SetMessage("Counting ...");
                // Returns null when auto conversion is off or the query fails, and
                // GetPx2BphtScript then yields an empty string for every table.
                TblPx2Bpht = GetTablePx2Bpht();

                if (App.IsRunAutoScript)
                    TableList = GetTableNameList();

                if (App.IsRunProcScript)
                {
                    ProctList = GetFileList("Procedure");
                    // Procedures and table-structure scripts form one section of Start, so their
                    // counts are added together below.
                    TableStructList = GetFileList("TableStruct").Concat(Ult.GetFileList("AllVer\\TableStruct")).ToArray(); 
                }
                if (App.IsRunCustomScript)
                {
                    CustomList = GetFileList("Custom");
                    CustomList = CustomList.Concat(Ult.GetFileList("AllVer\\Custom")).ToArray();
                }
                if (App.IsRunUpdateScript)
                {
                    UpdateList = GetFileList("Update");
                    UpdateList = UpdateList.Concat(Ult.GetFileList("AllVer\\Update")).ToArray();
                }
                if (App.IsRunFinallyScript)
                    FinallyList = Ult.GetFileList("AllVer\\Finally");

                int f_t = TableList.Length;
                int f_c = CustomList.Length;
                // Example: 3 procedure files and 2 structure files give f_p = 5.
                int f_p = ProctList.Length + TableStructList.Length;  
                int f_u = UpdateList.Length;
                int f_f = FinallyList.Length;

                // In the Fox variant the source is shown as ConvertType with PathOld in brackets;
                // otherwise the old database name is shown followed by ConvertType.
                if (SettingInfo.IsFox)
                    MainWin.AddAction(new string[] { "Server:\nFrom db:\nTo db:\nProcedure:\nTable:\nCustom:\nUpdate:\nFinally:", "",
                                                                                                    string.Format("{0}\n{1} ({2})\n{3}\n{4} srcipt files\n{5} script files\n{6} script files\n{7} script files\n{8} script files", SettingInfo.Server, SettingInfo.ConvertType, SettingInfo.PathOld, SettingInfo.DbNew, f_p, f_t, f_c,f_u, f_f),
                                                                                                    "            << Click Start button to convert  >>           " });
                else
                    MainWin.AddAction(new string[] { "Server:\nFrom db:\nTo db:\nProcedure:\nTable:\nCustom:\nUpdate:\nFinally:", "",
                                                                                                    string.Format("{0}\n{1} ({2})\n{3}\n{4} srcipt files\n{5} script files\n{6} script files\n{7} script files\n{8} script files", SettingInfo.Server, SettingInfo.DbOld, SettingInfo.ConvertType, SettingInfo.DbNew, f_p, f_t, f_c,f_u, f_f),
                                                                                                    "            << Click Start button to convert  >>           " });
              
                // The total equals the number of SetValue calls Start makes, because each item
                // advances the counter exactly once. Example: 5 procedure/structure files, 10
                // tables and 2 update scripts give 17, and the counter runs from 1 to 17.
                MainWin.SetTableCount(f_p + f_t + f_c + f_u + f_f);
                MainWin.SetReady();
            });
            thread.Start();
                      
        } 
        #endregion Init
       
        #region Start ==========================================
       /// <summary>
       /// Converting script files to sql
       /// </summary>
       public void Start()
       {
           if(TableList == null)
               return;
           // Reset so the error count passed to Completed covers only this run, not Init.
           MainWin.ErrorCount = 0;
           try
           { 
               // Failures are swallowed here; with config still null each table copy in Auto fails
               // and is counted as an error instead.
               config = Config.Load("FA11\\Setting", SettingInfo.ConvertType);
           }
           catch(Exception)
           {

           }
        
           //Start convert thread to canvert Script files
           t = new System.Threading.Thread(x => 
           {
               // One counter shared by all sections, so progress is cumulative across procedures,
               // tables and scripts.
               int i = 1; //count file
      
               #region Convert procedor
               #region  convert table structure
                if(ProctList.Length + TableStructList.Length > 0)
                {
                    MainWin.AddAction(new[] { "", "", "", "          ================= Start update procedure =================" });
                    foreach(var f in ProctList)
                    {
                        // Checked before each item, so cancelling takes effect between files;
                        // returning here skips Completed.
                        if(State != "NONE")
                            return;

                        MainWin.SetMessage(string.Format("{0} is updating ...", f.Replace(App.Path, ".")));
                        // Uses its own connection per file, unlike ExecuteScript.
                        UpdateToolScript(f);
                        MainWin.SetValue(i++);
                    }
                    foreach (var f in TableStructList)
                    {
                        if (State != "NONE")
                            return;

                        MainWin.SetMessage(string.Format("{0} is updating ...", f.Replace(App.Path, ".")));
                        UpdateToolScript(f);
                        MainWin.SetValue(i++);
                    }
                }
                #endregion convert tablestruct

                #region convert table
                if(TableList.Length > 0)
                {
                    MainWin.AddAction(new []{"", "", "", "          ================= Start convert table ================="});
                    foreach(string s in TableList)
                    {
                        if(State != "NONE")
                            return;

                        MainWin.SetMessage(string.Format("Table {0} is converting ...", s));
                        // Errors inside Auto are caught and reported there, so one failing table
                        // does not stop the loop.
                        Auto(s);
                        MainWin.SetValue(i++);
                    }
                }
                #endregion convert table
               #endregion

               #region Convert script files
               if(CustomList.Length > 0)
               {
                   MainWin.AddAction(new[] { "", "", "", "          ================= Start convert custom script =================" });
                   foreach(var f in CustomList)
                   {
                       if(State != "NONE")
                           return;

                       MainWin.SetMessage(string.Format("{0} is converting ...", f.Replace(App.Path, ".")));
                       // Each file's batches run through the shared ScriptCommand on the shared
                       // connection.
                       ExecuteScript(f);
                       MainWin.SetValue(i++);
                   }
               }

               if(UpdateList.Length > 0)
               {
                   MainWin.AddAction(new[] { "", "", "", "          ================= Start convert update script =================" });
                   foreach(var f in UpdateList)
                   {
                       if(State != "NONE")
                           return;

                       MainWin.SetMessage(string.Format("{0} is converting ...", f.Replace(App.Path, ".")));
                       ExecuteScript(f);
                       MainWin.SetValue(i++);
                   }
               }
               if(FinallyList.Length > 0)
               {
                   MainWin.AddAction(new[] { "", "", "", "          ================= Start convert finally script =================" });
                   foreach(var f in FinallyList)
                   {
                       if(State != "NONE")
                           return;

                       MainWin.SetMessage(string.Format("{0} is converting ...", f.Replace(App.Path, ".")));
                       ExecuteScript(f);
                       MainWin.SetValue(i++);
                   }
               }
               #endregion Convert script files

               // Reached only when no loop returned early.
               MainWin.Completed(MainWin.ErrorCount);
           });
           
           t.Start();
       }
        #endregion Start

        #region Stop
        /// <summary>
        /// Dừng thread đang chuyển đổi
        /// </summary>
        public void Stop()
        {
            if (t == null) return;

            // Abort exceptions are ignored so that cancellation always resets the state below and
            // reports the cancel.
            try { t.Abort(); }
            catch (Exception) { }

            State = "NONE";
            t = null;
            MainWin.AddAction(new[] {"", "", "", "          ================= User canceled ================="});
        }
        #endregion Stop

         #region Connection
        static SqlConnection Connection
        {
            get
            {
                // Created on first use from the new-database connection string and kept for the
                // life of the process.
                if (_conn == null)
                    _conn = new SqlConnection(SettingInfo.ConnectStringDbNew);
                
                // Reopened whenever the connection is not Open, so callers always receive an open
                // connection.
                if (_conn.State != ConnectionState.Open)
                    _conn.Open();

                return _conn;
            }
        }
         #endregion Connection

        #region Procedure GetTablePx2BphtFromScript
        /// <summary>
        /// Get table px to bpht in script Dm-Convert-Tables/update_script.px2bpht
        /// </summary>
        /// <returns></returns>
        public DataTable GetTablePx2Bpht()
        {
            // Returns null when auto conversion is off, so no mapping query runs in that case.
            if (!App.IsRunAutoScript) return null;

            string query = "";
            try
            {
                // In Px2BphtScript, {0} is replaced by the old database name and {1} by the new
                // one.
                query = string.Format(Ult.Px2BphtScript, SettingInfo.DbOld, SettingInfo.DbNew);
                var cmd = new SqlCommand(query, Connection);
                cmd.CommandTimeout = 0;
                var adapter = new SqlDataAdapter(cmd);
                var ds = new DataSet();
                adapter.Fill(ds);
                // FindRows in GetPx2BphtScript searches on the sort key, so this sort on "name" is
                // required for lookups by table name.
                ds.Tables[0].DefaultView.Sort = "name";
                return ds.Tables[0];
            }
            catch (Exception ex)
            {
                MainWin.ErrorCount++;
                MainWin.AddAction(new[] { "Load GetTablePx2Bpht", "Fail", "", ex.Message + "\n" + query });
            }
            return null;
        }
        #endregion GetTablePx2Bpht

        #region GetTableNameList
        /// <summary>
        /// Return list of name of tables in old FA11 Database
        /// </summary>
        /// <returns></returns>
        string[] GetTableNameList()
        {
            // Returns an empty list when auto conversion is off, so Start copies no tables.
            if (!App.IsRunAutoScript) return new string[0];

            try
            {
                var sql = string.Format(TableListScript, SettingInfo.DbOld, SettingInfo.DbNew);
                var cmd = new SqlCommand(sql, Connection);
                cmd.CommandTimeout = 0;
                var adapter = new SqlDataAdapter(cmd);
                var ds = new DataSet();
                adapter.Fill(ds);

                // SysTable is comma-separated; empty entries and entries starting with "[" are
                // dropped, and the rest are table names to skip.
                var notconvert = OptionInfo.SysTable.Split(',').Where(a => a != "" && !a.StartsWith("[")).ToArray();
                // Names are excluded ignoring case. Example: with SysTable "Sys,,[x],Log", tables
                // named "LOG" and "sys" are skipped, while "[x]" excludes nothing.
                var ls = ds.Tables[0].Rows.Cast<DataRow>().Select(x => x["name"].ToString()).Where(a => !notconvert.Any(b => a.Equals(b, StringComparison.OrdinalIgnoreCase))).ToArray();
                return ls;
            }
            catch (Exception ex)
            {
                MainWin.ErrorCount++;
                MainWin.AddAction(new[] { "Load GetTableNameList", "Fail", "", ex.Message });
            }
            return new string[0];
        }
        #endregion GetTableNameList

        #region Procedure GetPx2BphtScriptByTable
        /// <summary>
        /// Get script from table pxtobph in script Dm-Convert-Tables/update_script.px2bpht
        /// </summary>
        /// <param name="name">Name of table</param>
        /// <returns></returns>
        string GetPx2BphtScript(string name)
        {
            // Null when the mapping query was skipped or failed; every table then gets no extra
            // script.
            if (TblPx2Bpht == null) return "";

            var rows = TblPx2Bpht.DefaultView.FindRows(name);
            if (rows.Length == 0) return "";

            // Several mapping rows for one table are joined in view order, one script per line.
            var script = string.Join("\n", rows.Select(x => x["script"].ToString()).ToArray());
            return script;
        }
        #endregion GetPx2BphtScriptByTable

        #region Procedure Auto(string name)
        /// <summary>
        /// Auto insert data form old database to new database
        /// </summary>
        /// <param name="s">Table name</param>
        void Auto(string name)
        {
            try
            {
                // Per-table settings; InsertIdentity decides whether identity values are copied.
                var t = config[name];
                if (name.ToLower() == "userinfo") Debug.WriteLine(name);
                string dbo_tblold = string.Format("{0}.dbo.[{1}]", SettingInfo.DbOld, name);
                string dbo_tblnew = string.Format("{0}.dbo.[{1}]", SettingInfo.DbNew, name);

                // An empty field list means there is nothing to copy, so the method returns
                // without an OK or Fail entry.
                var s = GetFieldsList(name, t.InsertIdentity);
                if (string.IsNullOrEmpty(s)) return;
             
                int delete = 0;
                if (OptionInfo.DeleteData) delete = 1;

                // AppendScript placeholders: {0} old table, {1} new table, {2} field list, {3} 1
                // when existing data is deleted, otherwise 0.
                var script = string.Format(AppendScript, dbo_tblold, dbo_tblnew, s, delete);

                // The truncate goes before the copy, so the new table is emptied first.
                if (OptionInfo.DeleteData) 
                    script = string.Format("TRUNCATE TABLE {0}", dbo_tblnew) + "\n\n" + script;

                // Any mapping script for this table runs after the copy, in the same batch.
                script = script + "\n\n" + GetPx2BphtScript(name);

                // The IDENTITY_INSERT ON/OFF pair wraps the whole script, truncate and mapping
                // script included.
                if (t.InsertIdentity == 1)
                {
                    script = string.Format("\n\nSET IDENTITY_INSERT {0} ON;  \n\n", dbo_tblnew) + script +
                              string.Format("\n\nSET IDENTITY_INSERT {0} OFF;   ", dbo_tblnew);
                }
              
                // The generated script is saved as FA11\AllVer\Auto\<table>.sql under App.Path
                // before it runs, so the file exists even when execution fails.
                var dir = System.IO.Path.Combine(App.Path, @"FA11\\AllVer\Auto");
                var fn = System.IO.Path.Combine(dir, string.Format("{0}.sql", name));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(fn, script);

                // Runs as a single batch, so the assembled script must not rely on GO separators.
                Execute(script);
            }
            catch (Exception e)
            {
                MainWin.ErrorCount++;
                MainWin.AddAction(new[] { name, "Fail", "", e.Message});
                return;
            }
            MainWin.AddAction(new[] { name, "OK", "Convert successful", "" });
        }
        #endregion Procedure Auto(string name)

        #region GetScriptFiles
        /// <summary>
        /// Lấy danh sách file sql trong thư mục AllVer và thư mục theo phiên bản,
        /// sắp xếp theo tên file để chuyển đổi theo thứ tự
        /// </summary>
        public static string[] GetFileList(string path)
        {
            try
            {
                // Takes files from FA11\AllVer\<path> and from FA11\ByVer\<ConvertType>\<path>.
                var f1 = Ult.GetFileFromPath(System.IO.Path.Combine(@"FA11\AllVer", path));
                path = string.Format(@"{0}\{1}\{2}", @"FA11\ByVer", SettingInfo.ConvertType, path);
                var f2 = Ult.GetFileFromPath(path);

                var f = f1.Concat(f2).ToArray();
                
                // Sorted by file name only, so files from both folders interleave. Example:
                // AllVer\Update\02.sql and ByVer\R07\Update\01.sql run as 01 then 02; for equal
                // names the stable sort keeps the AllVer file first.
                var ret = f.OrderBy(a => a.Name).Select(a => a.FullName).ToArray();
                return ret;
            }
            catch (Exception ex)
            {
                MainWin.ErrorCount++;
                MainWin.AddAction(new[] { "Load " + path, "Fail", "", ex.Message });
            }
            return new string[0];
        }
        #endregion GetScriptFiles

        #region ExecuteScript
        public static SqlCommand ScriptCommand
        {
            get
            {
                if (_scriptCommand != null) return _scriptCommand;
                _scriptCommand = new SqlCommand("", Connection);
                _scriptCommand.CommandTimeout = 0;
                // Both parameters are bound once, when the command is created, so later changes to
                // App.Ma_dvcs or Doi_tuong_gt do not reach it; scripts can refer to @Ma_dvcs and
                // @Dt_gt.
                _scriptCommand.Parameters.Add("@Ma_dvcs", SqlDbType.NVarChar).Value = App.Ma_dvcs;
                _scriptCommand.Parameters.Add("@Dt_gt", SqlDbType.NVarChar).Value = OptionInfo.Doi_tuong_gt;

                return _scriptCommand;
            }
        }

        /// <summary>
        /// Thực hiện các thao tác converting script, gồm 2 bước
        /// - Thay {0}, {1} thành db cũ và db mới
        /// - Tách ra nhiều đoạn script và execute
        /// </summary>
        /// <param name="filename"></param>
        public static void ExecuteScript(string filename)
        {
            var file = "";
            var script = "";
            try
            {
                file = System.IO.Path.GetFileName(filename);
                script = File.ReadAllText(filename);

                // Replaces {0} with the old database name and {1} with the new one; literal braces
                // in a script must be doubled, otherwise Format throws and the file is reported as
                // failed.
                script = string.Format(script, SettingInfo.DbOld, SettingInfo.DbNew); /// 1. replace string

                // A GO counts as a separator only after a line break and only in upper or lower
                // case; empty pieces between separators are dropped.
                var a = script.Split(new[] { "\r\nGO", "\nGO\r\n", "\nGO\n", "\r\ngo", "\ngo\r\n", "\ngo\n" }, StringSplitOptions.RemoveEmptyEntries); /// 2. split script string
                // Batches run in file order; the first failing batch stops the remaining batches
                // of this file.
                foreach(string s in a)
                {
                    ScriptCommand.CommandText = s;
                    ScriptCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                MainWin.ErrorCount++;
                // CommandText still holds the batch that failed, so the log records it.
                MainWin.WriteLog(filename, _scriptCommand != null ? _scriptCommand.CommandText : "");
                MainWin.AddAction(new[] { filename.Replace(App.Path, "."), "Fail", "", ex.Message + "\n\n"});
                return;
            }
            MainWin.AddAction(new[]{filename.Replace(App.Path, "."), "OK", "Convert successful", ""});
        }
        #endregion ExecuteScript

        #region Procedure Execute
        void Execute(string cmdtext)
        {
            // Runs on the shared connection with no timeout.
            var cmd = new SqlCommand(cmdtext, Connection) { CommandTimeout = 0 };
            cmd.ExecuteNonQuery();
        }
        #endregion Procedure Execute

        #region UpdateToolScript
        public static void UpdateToolScript(string filename)
        {
            var file = "";
            var script = "";
            try
            {
                file = System.IO.Path.GetFileName(filename);
                script = File.ReadAllText(filename);

                script = string.Format(script, SettingInfo.DbOld, SettingInfo.DbNew); /// 1. replace string
                // A separate connection for each file, closed after all its batches succeed.
                var conn = new SqlConnection(SettingInfo.ConnectStringDbNew);
                conn.Open();
                var a = script.Split(new[] { "\r\nGO", "\nGO\r\n", "\nGO\n", "\r\ngo", "\ngo\r\n", "\ngo\n" }, StringSplitOptions.RemoveEmptyEntries); /// 2. split script string
                foreach(string s in a)
                {
                    // Each batch runs as its own command, so no @Ma_dvcs or @Dt_gt parameters are
                    // bound here.
                    var cmd = new SqlCommand(s, conn) { CommandTimeout = 0 };
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
            catch (Exception ex)
            {
                MainWin.ErrorCount++;
                MainWin.AddAction(new[] { file, "Fail", "", ex.Message + "\n\n" + (_scriptCommand != null ? _scriptCommand.CommandText : "")});
                return;
            }
            MainWin.AddAction(new[] { file, "OK", "Update successful", "" });
        }
        #endregion UpdateToolScript

        #region Auto
        string _appendscript = "";
        string AppendScript
        {
            get
            {
                // Loaded from the embedded resource on first use and cached afterwards.
                if (_appendscript != "") return _appendscript;
                _appendscript = Ult.GetStreamText("ConvR08.Scripts.AppendScript.sql");
                return _appendscript;
            }
        }

        string _tablescript = "";
        string TableListScript
        {
            get
            {
                if (_tablescript != "") return _tablescript;
                // Formatted in GetTableNameList with {0} the old database and {1} the new one; the
                // result must have a "name" column.
                _tablescript = Ult.GetStreamText("ConvR08.Scripts.TableListScript.sql");
                return _tablescript;
            }
        }

        string GetFieldsList(string table, int InsertIdentity)
        {
            // Reloaded on every call; {0} is the old database, {1} the new one and {2} the table
            // name.
            string script = Ult.GetStreamText("ConvR08.Scripts.GetFieldList.sql");
            script = string.Format(script, SettingInfo.DbOld, SettingInfo.DbNew, table);
            
            var cmd = new SqlCommand(script, Connection);
            cmd.CommandTimeout = 0;
            cmd.Parameters.Add("@InsertIdentity", SqlDbType.Int).Value = InsertIdentity;
            // Output parameter capped at 8000 characters, which holds the comma-joined field list
            // the script produces.
            cmd.Parameters.Add(new SqlParameter("@FieldsOut", SqlDbType.VarChar, 8000) { Direction = ParameterDirection.Output });
            cmd.ExecuteNonQuery();
            // A NULL output becomes an empty string, which makes Auto skip the table.
            var ret = cmd.Parameters["@FieldsOut"].Value.ToString();

            return ret;
        } 
        #endregion Auto
    }

    [Flags]
    public enum ConvertOptions { None = 0, Auto = 1, Custom = 2, Update = 4, Finally = 8, All = 15}

    #region enum OldVersions
    /// <summary>
    /// Values are implicit, counting from FA11_R07 = 0 in the order listed, so reordering changes
    /// the stored numbers.
    /// </summary>
    public enum OldVersions
    {
          FA11_R07                                         
        , FA11_R06                                         
        , FA11_R05                                         
        , FA11_R04
        , FA11_R03
        , FK11_R12                                         
        , FK11_R11                                         
        , FK11_R10                                         
        , AlveBex
        , FA10                                             
        , FK10                                             
        , FA08                                             
        , FK08                                             
        , FA06                                             
        , FA05
        , FA04
        , FA10Cons                                     
    }
    #endregion enum OldVersions
}
