/*
 * Static helpers for embedded SQL scripts, the cached unit list and script files on disk. DvcsList
 * runs the embedded GetDvcs script once and caches its first result table for DefaultDvcs and
 * IsDvcs. Px2BphtScript caches another embedded script the same way. GetFileList returns the .sql
 * files under a folder relative to App.Path, sorted by name.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using System.Data;

namespace ConvR08
{
    class Ult
    {
        static DataTable _dvcsList = null;

        /// <summary>
        /// Reads a manifest resource as text, so the name must be the full resource name. A name
        /// that is not found yields a null stream, which makes the StreamReader constructor throw.
        /// </summary>
        public static string GetStreamText(string resourceName)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();

            var text = "";
            using (Stream stream = _assembly.GetManifestResourceStream(resourceName))
            {

                using (StreamReader reader = new StreamReader(stream))
                {
                    text = reader.ReadToEnd();
                }
            }
            return text;
        }

        public static string DefaultDvcs
        {
            get
            {
                var defaultdvcs = "";
                // Returns an empty string when the list has no rows, otherwise the first row's
                // ma_dvcs in script order.
                if (DvcsList.Rows.Count > 0)
                    defaultdvcs = DvcsList.Rows[0]["ma_dvcs"].ToString();
                return defaultdvcs;
            }
        }

        public static DataTable DvcsList
        {
            get
            {
                // Once loaded, the table is kept for the rest of the process, so later changes to
                // the connection settings do not refresh it.
                if (_dvcsList != null)
                    return _dvcsList;

                SqlConnection cnn = null;
                string script;


                script = GetStreamText("ConvR08.Scripts.GetDvcs.sql");

                // The script takes two database names. In Fox mode both are the new database and
                // the script runs there. Otherwise it gets the old and new names and runs on the
                // old database.
                if (SettingInfo.IsFox)
                {
                    script = string.Format(script, SettingInfo.DbNew, SettingInfo.DbNew);
                    cnn = new SqlConnection(SettingInfo.ConnectStringDbNew);
                }
                else
                {

                    script = string.Format(script, SettingInfo.DbOld, SettingInfo.DbNew);
                    cnn = new SqlConnection(SettingInfo.ConnectStringDbOld);
                }


                if (cnn.State != ConnectionState.Open)
                    cnn.Open();

                var cmd = new SqlCommand(script, cnn);

                // Zero disables the command timeout.
                cmd.CommandTimeout = 0;

                var da = new SqlDataAdapter(cmd);

                var ds = new DataSet();

                da.Fill(ds);

                _dvcsList = ds.Tables[0];


                return _dvcsList;
            }

        }

        public static bool IsDvcs(string ma_dvcs)
        {
            // An empty code counts as valid. Otherwise it must match a listed ma_dvcs after
            // trimming, ignoring case.
            if (string.IsNullOrEmpty(ma_dvcs))
                return true;

            if (DvcsList.Rows.Count == 0)
                return false;

            return DvcsList.Rows.Cast<DataRow>().Any(x => x["ma_dvcs"].ToString().Trim().Equals(ma_dvcs, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Searches subfolders too, and returns an empty array when the folder is missing or holds
        /// no .sql files.
        /// </summary>
        public static FileInfo[] GetFileFromPath(string path)
        {
            string sTempLink = Path.Combine(App.Path, path);

            if (!Directory.Exists(sTempLink))
                return new FileInfo[] { };


            DirectoryInfo oDirInfo = new DirectoryInfo(sTempLink);
            FileInfo[] atiFilesInfo = oDirInfo.GetFiles("*.sql", SearchOption.AllDirectories);
            if (atiFilesInfo.Length == 0)
                return new FileInfo[] { };

            return atiFilesInfo;

        }

        static string _px2bphtscript = "";

        public static string Px2BphtScript
        {
            get
            {
                // An empty field marks the script as not yet read.
                if (_px2bphtscript != "")
                    return _px2bphtscript;
                _px2bphtscript = GetStreamText("ConvR08.Scripts.Px2Bpht.sql");
                return _px2bphtscript;
            }
        }

        public static string[] GetFileList(string path)
        {

            FileInfo[] files = GetFileFromPath(path);
            // Sorted by file name only, so files from different subfolders interleave; full paths
            // are returned.
            string[] items = files.OrderBy(a => a.Name).Select(x => x.FullName).ToArray();
            return items;


        }

    }
}
