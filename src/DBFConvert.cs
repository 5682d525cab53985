/*
 * Converts an old database into a new SQL Server database by uploading DBF files and running SQL
 * script files, reporting progress and results through MainWin. Init runs on its own thread: it
 * loads the Px2Bpht lookup table, scans the Folders under SettingInfo.PathOld for DBF files into
 * filelist, checks for duplicate names and collects script file lists according to the App flags.
 * Start, on another thread, runs the procedure and table scripts, uploads each DBF row with
 * Fox.Upload, then runs the custom, update and finally scripts, advancing one shared progress
 * counter. Start relies on the lists that Init fills. ExecuteScript calls share one static
 * connection and command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Linq.Expressions;

namespace ConvR08
{
    public class DBFConvert
    {
        /// <summary>
        /// Subfolder names under SettingInfo.PathOld that Init scans when App.IsRunAutoScript is
        /// set; LoadFile also recurses into their subfolders.
        /// </summary>
        public static string[] Folders = new string[5] { "DBF-MAU" , "DBF" , "COD" , "Cosxlsx", "COSXLT"};
        /// <summary>
        /// One row per DBF found: File_name such as "DMHD.DBF", Path relative to PathOld such as
        /// "COD" or "DBF\\sub", and Full_name as the absolute path.
        /// </summary>
        DataTable filelist = new DataTable();
        /// <summary>
        /// Holds only the thread created by Start, which Stop aborts; Init uses its own local
        /// thread instead.
        /// </summary>
        Thread t = null;
        /// <summary>
        /// Each loop in Start checks this before every item and returns when it is not "NONE".
        /// </summary>
        string State = "NONE";
        /// <summary>
        /// The script lists start as empty arrays, so their Length stays valid when Init skips
        /// filling them.
        /// </summary>
        string[] ProctList = new string[0];
        string[] TableStructList = new string[0];
        string[] CustomList = new string[0];
        string[] UpdateList = new string[0];
        string[] FinallyList = new string[0];
        /// <summary>
        /// Removed from the COD folder rows only when CheckDuplicateFile finds some duplicate name.
        /// </summary>
        string[] CodRemoveFiles = new string[] {
            "DMTK89.DBF", "DMHD.DBF","DMHDCT.DBF","DMHDM.DBF","DMHDMCT.DBF"
        };
        public DBFConvert()
        {
            // The column order matches Rows.Add in LoadFile, and the names are used for indexing
            // in Start and CheckDuplicateFile.
            filelist.Columns.Add("File_name");
            filelist.Columns.Add("Path");
            filelist.Columns.Add("Full_name");
        }

        #region SysTable
        /// <summary>
        /// Null until the first read that finds an option value; after that it is never recomputed.
        /// </summary>
        public static string[] _sysTable = null;
        public static string[] SysTable
        {
            get
            {
                if (_sysTable != null) return _sysTable;
                // Returns null without caching, so each later read checks OptionInfo again.
                if (string.IsNullOrEmpty(OptionInfo.SysTable)) return null;
                string[] arr = OptionInfo.SysTable.Split(',');
                // Drops empty entries and those starting with "[" but does not trim: "A,,[B], C"
                // gives {"A", " C"}.
                _sysTable = arr.Where(a => a != "" && !a.StartsWith("[")).ToArray();
                return _sysTable;
            }
        }
        #endregion

        public void Init()
        {
            // This local thread is not stored in the field t, so Stop cannot abort Init.
            Thread t = new Thread(x => {
                MainWin.SetMessage("Counting ...");

                // Loaded before anything else so GetPx2BphtScript has data; it is null if loading
                // failed.
                TblPx2Bpht = GetTablePx2Bpht();

                if (App.IsRunAutoScript)
                    foreach (var path in Folders)
                        LoadFile(path);

                // Called even when no DBF was loaded; the method then returns at its first check.
                CheckDuplicateFile();

                if (App.IsRunProcScript)
                {
                    ProctList = GetFileList("Procedure");
                    // Combines the versioned TableStruct lists with the AllVer\\TableStruct files
                    // from Ult.GetFileList.
                    TableStructList = GetFileList("TableStruct").Concat(Ult.GetFileList("AllVer\\TableStruct")).ToArray();
                }

                if (App.IsRunCustomScript)
                    CustomList = GetFileList("Custom");

                if (App.IsRunUpdateScript){
                    UpdateList = GetFileList("Update");
                    UpdateList = UpdateList.Concat(Ult.GetFileList("AllVer\\Update")).ToArray();
                }

                if (App.IsRunFinallyScript)
                    FinallyList = Ult.GetFileList("AllVer\\Finally");

                int dbfCount = filelist.Rows.Count;
                int cusCount = CustomList.Length;
                // Procedure and table script counts are summed because Start runs both in one
                // section.
                int proCount = ProctList.Length + TableStructList.Length;
                int updCount = UpdateList.Length;
                int finCount = FinallyList.Length;

                MainWin.AddAction(new string[4] {
                    "Server:\nFrom db:\nTo db:\nProcedure:\nTable:\nCustom:\nUpdate:\nFinally:",
                    "",
                    SettingInfo.Server
                    + "\n" + SettingInfo.ConvertType + " (" + SettingInfo.PathOld + ")"
                    + "\n" + SettingInfo.DbNew
                    + "\n" + proCount + " script files"
                    + "\n" + dbfCount + " DBF files"
                    + "\n" + cusCount + " script files"
                    + "\n" + updCount + " script files"
                    + "\n" + finCount + " script files",
                    "            << Click Start button to convert  >>           "
                });

                // This total equals the number of SetValue calls in Start, since each script and
                // each DBF row advances the counter exactly once.
                MainWin.SetTableCount(proCount + dbfCount + cusCount + updCount + finCount);
                MainWin.SetReady();
            });
            t.Start();
        }

        /// <summary>
        /// Gathers files from "Fox\\&lt;path&gt;" and
        /// "Fox\\ByVer\\&lt;ConvertType&gt;\\&lt;path&gt;"; for path "Update" and ConvertType "X"
        /// these are Fox\\Update and Fox\\ByVer\\X\\Update. The result is sorted by file name, so
        /// entries from both folders interleave, and a name present in both is kept twice.
        /// </summary>
        public static string[] GetFileList(string path)
        {
            try
            {
                FileInfo[] procFile = Ult.GetFileFromPath("Fox\\" + path);

                // path is reassigned here, so a failure after this line reports the versioned path
                // in the error message.
                path = string.Format("{0}\\{1}\\{2}", "Fox\\ByVer", SettingInfo.ConvertType, path);
                procFile = procFile.Concat(Ult.GetFileFromPath(path)).ToArray();

                string[] val1 = procFile.OrderBy(a => a.Name).Select(x => x.FullName).ToArray();
                return val1;
            }
            catch (Exception ex)
            {
                MainWin.ErrorCount++;
                MainWin.AddAction(new string[] { "Load " + path, "Fail", "", ex.Message });
            }
            return new string[] { };
        }

        /// <summary>
        /// Adds the top-level *.DBF files of one folder, then recurses, passing the relative path
        /// with the subfolder name appended so the Path column keeps the relative subpath. A
        /// missing folder is skipped without a message. A file is excluded when its name without
        /// extension matches a SysTable entry, ignoring case.
        /// </summary>
        void LoadFile(string path)
        {
            string fullPath = Path.Combine(SettingInfo.PathOld, path);
            if (!Directory.Exists(fullPath)) return;

            DirectoryInfo source = new DirectoryInfo(fullPath);
            DirectoryInfo[] dirs = source.GetDirectories("*.*", SearchOption.TopDirectoryOnly);
            FileInfo[] fileInfos = source.GetFiles("*.DBF", SearchOption.TopDirectoryOnly);
            foreach (FileInfo f in fileInfos)
                if (SysTable == null || !SysTable.Any(x => Path.GetFileNameWithoutExtension(f.Name).Equals(x, StringComparison.OrdinalIgnoreCase)))
                    filelist.Rows.Add(f.Name, path, f.FullName);

            foreach (DirectoryInfo dir in dirs)
                LoadFile(Path.Combine(path, dir.Name));
        }

        public void Start()
        {
            if (filelist == null) return;
            // Reset so Completed reports only errors from this run.
            MainWin.ErrorCount = 0;
            t = new Thread((x) =>
            {
                try
                {
                    // Starting at 1 makes the first item set progress to 1 and the last item set
                    // it to the total given to SetTableCount.
                    int count = 1;

                    if (ProctList.Length + TableStructList.Length > 0)
                    {
                        MainWin.AddAction(new string[4] { "", "", "", "          ================= Start update procedure =================" });
                        foreach (var file in ProctList)
                        {
                            // Returning here also skips MainWin.Completed for the rest of the run.
                            if (State != "NONE") return;
                            MainWin.SetMessage(string.Format("{0} is updating ...", file.Replace(App.Path, ".")));
                            UpdateToolScript(file);
                            MainWin.SetValue(count++);
                        }
                        foreach (var file in TableStructList)
                        {
                            if (State != "NONE") return;
                            MainWin.SetMessage(string.Format("{0} is updating ...", file.Replace(App.Path, ".")));
                            UpdateToolScript(file);
                            MainWin.SetValue(count++);
                        }
                    }

                    foreach (DataRow scr in filelist.Rows)
                    {
                        if (State != "NONE") return;
                        string name = scr["File_name"].ToString();
                        string file = scr["Full_name"].ToString();
                        string path = scr["Path"].ToString();
                        MainWin.SetMessage(string.Format("{0} is uploading ...", Path.Combine(path, name)));
                      
                        // A failed upload is logged and the loop moves on to the next file; unlike
                        // script failures, this does not raise ErrorCount.
                        try
                        {
                            Fox.Upload(scr);
                        }
                        catch (Exception ex)
                        {
                            MainWin.AddAction(new string[4] { string.Format("{0} is uploading ...", Path.Combine(path, name)), "Fail", "", ex.Message });
                        }
                        MainWin.SetValue(count++);
                    }

                    // Custom, update and finally scripts always run in this order after the
                    // uploads.
                    if (CustomList.Length > 0)
                    {
                        MainWin.AddAction(new string[4] { "", "", "", "          ================= Start convert custom script =================" });
                        foreach (var file in CustomList)
                        {
                            if (State != "NONE") return;
                            MainWin.SetMessage(string.Format("{0} is executing ...", file.Replace(App.Path, ".")));
                            ExecuteScript(file);
                            MainWin.SetValue(count++);
                        }
                    }

                    if (UpdateList.Length > 0)
                    {
                        MainWin.AddAction(new string[4] { "", "", "", "          ================= Start convert update script =================" });
                        foreach (var file in UpdateList)
                        {
                            if (State != "NONE") return;
                            MainWin.SetMessage(string.Format("{0} is executing ...", file.Replace(App.Path, ".")));
                            ExecuteScript(file);
                            MainWin.SetValue(count++);
                        }
                    }

                    if (FinallyList.Length > 0)
                    {
                        MainWin.AddAction(new string[4] { "", "", "", "          ================= Start convert finally script =================" });
                        foreach (var file in FinallyList)
                        {
                            if (State != "NONE") return;
                            MainWin.SetMessage(string.Format("{0} is executing ...", file.Replace(App.Path, ".")));
                            ExecuteScript(file);
                            MainWin.SetValue(count++);
                        }
                    }

                    MainWin.Completed(MainWin.ErrorCount);
                }
                catch (Exception e)
                {
                    // An exception that escapes the loops logs a single Fail line and skips
                    // Completed.
                    MainWin.AddAction(new string[4] { "", "Fail", "", e.Message });
                }
            });
            t.Start();
        }

        /// <summary>
        /// Any exception from Abort is ignored. The field is then cleared, so a second Stop returns
        /// at the first check.
        /// </summary>
        public void Stop()
        {
            if (t == null) return;
            try { t.Abort(); }
            catch (Exception) { }
            State = "NONE";
            t = null;
            MainWin.AddAction(new string[4] { "", "", "", "          ================= User canceled =================" });
        }

        /// <summary>
        /// Finds File_name values that occur more than once, leaving out rows whose trimmed,
        /// upper-cased Path starts with "COSX", which covers Cosxlsx and COSXLT. Names are compared
        /// case-sensitively. For example, DMHD.DBF present in both DBF and COD causes the COD row
        /// to be removed, and a second check then finds no duplicate, so no dialog appears.
        /// </summary>
        void CheckDuplicateFile()
        {
            var list = filelist.Rows.Cast<DataRow>().Where(a => !a["Path"].ToString().Trim().ToUpper().StartsWith("COSX"))
                .Select(b => b["File_name"].ToString()).GroupBy(d => d).Select(f => new { File_name = f.Key, Count = f.Count() }).Where(e => e.Count > 1).Select(f => f.File_name).ToArray();

            if (!list.Any()) return;

            // Matches the exact name and a Path of exactly "COD", so files in subfolders of COD
            // are kept; this runs whenever any duplicate exists, even if no listed name is among
            // the duplicates.
            DataRow[] removeRows = filelist.Rows.Cast<DataRow>().Where(a => CodRemoveFiles.Any(b => b == a["File_name"].ToString() && a["Path"].ToString().Trim().ToUpper() == "COD")).ToArray();
            foreach (DataRow row in removeRows)
                filelist.Rows.Remove(row);

            list = filelist.Rows.Cast<DataRow>().Where(a => !a["Path"].ToString().Trim().ToUpper().StartsWith("COSX"))
                .Select(b=>b["File_name"].ToString()).GroupBy(d=>d).Select(f => new { File_name = f.Key, Count = f.Count() }).Where(e => e.Count > 1).Select(f => f.File_name).ToArray();
            
            if (!list.Any()) return;

            // Includes every row with a duplicated name, COSX folders as well, in the form
            // "folder\\file".
            string[] list1 = filelist.Rows.Cast<DataRow>().Where(a => list.Any(b => b == a["File_name"].ToString())).Select(c => Path.Combine(c["Path"].ToString(), c["File_name"].ToString())).ToArray();

            // Runs on the UI thread through the Dispatcher because this method runs on Init's
            // worker thread; BeginInvoke does not wait, so Init carries on.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The InputBox Text setter turns each comma into a line break; the dialog is
                // read-only and has no cancel button, so it only shows the list.
                var win = new InputBox() { Text = string.Join(",", list1), Width = 400, Height = 600, txtValue = { IsReadOnly = true }, btnCancel = { Visibility = Visibility.Collapsed }, Title = "Danh sách các DBF trùng ở các thư mục" };
                win.ShowDialog();
            }));
        }

        /// <summary>
        /// FindRows depends on the Sort set to "name" in GetTablePx2Bpht. The method joins the
        /// script column of every matching row with line breaks, or returns "" when the table is
        /// missing or nothing matches.
        /// </summary>
        public static string GetPx2BphtScript(string name)
        {
            if (TblPx2Bpht == null) return "";
            DataRowView[] views = TblPx2Bpht.DefaultView.FindRows(name);
            if (views.Length == 0) return "";
            string val = string.Join("\n", views.Select(x => x["script"].ToString()).ToArray());
            return val;
        }

        /// <summary>
        /// Ult.Px2BphtScript is formatted with {0} as DbOld and {1} as DbNew. query is declared
        /// outside the try so a failure message can include the formatted text. Returns null on
        /// failure.
        /// </summary>
        public static DataTable GetTablePx2Bpht()
        {
            string query = "";
            try
            {
                query = string.Format(Ult.Px2BphtScript, SettingInfo.DbOld, SettingInfo.DbNew);
                var dt = Fox.ReadData(query, new SqlConnection(SettingInfo.ConnectStringDbNew));
                dt.Tables[0].DefaultView.Sort = "name";
                return dt.Tables[0];
            }
            catch (Exception e)
            {
                MainWin.ErrorCount++;
                MainWin.AddAction(new string[] { "Load GetTablePx2Bpht", "Fail", "", e.Message + "\n" + query });
            }
            return null;
        }

        /// <summary>
        /// The file text is used as a format string with {0} as DbOld and {1} as DbNew, so literal
        /// braces must be doubled or string.Format throws. Batches run in order on a fresh
        /// connection with no timeout. A failure stops at that batch, leaves the earlier batches
        /// applied and logs the failed command text.
        /// </summary>
        public static void UpdateToolScript(string filename)
        {
            string fn = "";
            string cmdtext = "";
            SqlCommand cmd = null;
            try
            {
                fn = Path.GetFileName(filename);
                cmdtext = File.ReadAllText(filename);
                cmdtext = string.Format(cmdtext, SettingInfo.DbOld, SettingInfo.DbNew);

                SqlConnection conn = new SqlConnection(SettingInfo.ConnectStringDbNew);
                conn.Open();
             
                // Splits only on "GO" or "go" that follows a line break; other casings such as
                // "Go" are not separators. Empty pieces are dropped.
                foreach (string script in cmdtext.Split(new string[] { "\r\nGO", "\nGO\r\n", "\nGO\n", "\r\ngo", "\ngo\r\n", "\ngo\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    cmd = new SqlCommand(script, conn);
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
            catch (Exception ex)
            {
                MainWin.ErrorCount++;
                MainWin.AddAction(new string[4] { fn, "Fail", "", ex.Message + "\n\n" + (cmd != null ? cmd.CommandText : "") });
                return;
            }

            MainWin.AddAction(new string[4] { fn, "OK", "Update successful", "" });
        }

        /// <summary>
        /// Lazily creates a single static connection and reopens it whenever it is read while not
        /// open.
        /// </summary>
        private static SqlConnection Connection
        {
            get
            {
                if (_conn == null)
                    _conn = new SqlConnection(SettingInfo.ConnectStringDbNew);

                if (_conn.State != ConnectionState.Open)
                    _conn.Open();

                return _conn;
            }
        }
        private static SqlConnection _conn = null;

        public static SqlCommand ScriptCommand
        {
            get
            {
                if (_scriptCommand != null) return _scriptCommand;
                _scriptCommand = new SqlCommand("", Connection);
                _scriptCommand.CommandTimeout = 0;
                _scriptCommand.Parameters.Add("@Ma_dvcs", SqlDbType.NVarChar).Value = App.Ma_dvcs;
                _scriptCommand.Parameters.Add("@Dt_gt", SqlDbType.NVarChar).Value = OptionInfo.Doi_tuong_gt;
                return _scriptCommand;
            }
        }
        private static SqlCommand _scriptCommand = null;

        /// <summary>
        /// Set by Init and read by GetPx2BphtScript; null before loading or after a failed load.
        /// </summary>
        private static DataTable TblPx2Bpht = null;

        /// <summary>
        /// Unlike UpdateToolScript, the text is run as-is without {0}/{1} substitution, through the
        /// shared ScriptCommand so every batch can use its parameters. The connection from
        /// Fox.GetConnection is opened and closed before the script runs.
        /// </summary>
        public static void ExecuteScript(string filename)
        {
            string fn = "";
            string cmdtext = "";
            SqlConnection conn = Fox.GetConnection();
            if (conn.State != ConnectionState.Open) 
                conn.Open();
            conn.Close();
            try
            {
                fn = Path.GetFileName(filename);
                cmdtext = File.ReadAllText(filename);

                foreach (string script in cmdtext.Split(new string[] { "\r\nGO", "\nGO\r\n", "\nGO\n", "\r\ngo", "\ngo\r\n", "\ngo\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    ScriptCommand.CommandText = script;
                    ScriptCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                MainWin.ErrorCount++;
                // CommandText holds the batch that failed, because each batch is assigned just
                // before it runs.
                MainWin.WriteLog(filename, ScriptCommand.CommandText);
                MainWin.AddAction(new string[4] { filename.Replace(App.Path, "."), "Fail", "", ex.Message + "\n\n" });
                return;
            }

            MainWin.AddAction(new string[4] { filename.Replace(App.Path, "."), "OK", "Convert successful", "" });
        }
    }
}
