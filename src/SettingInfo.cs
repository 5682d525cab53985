/*
 * Keeps the connection and conversion settings in static properties that the whole program shares,
 * and builds SQL Server connection strings from them. Save writes the settings to Setting.txt as a
 * one-row DataSet in XML with its schema inline, and Load reads them back from that first row. The
 * password is stored as Base64 of a DPAPI blob for the current Windows user. Both methods swallow
 * every exception, so a missing or unreadable file leaves earlier values in place. A Load that
 * fails partway keeps the fields it had already assigned.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace ConvR08
{
    class SettingInfo
    {
        /// <summary>
        /// A relative path, so the file is read and written in the process's current working
        /// directory.
        /// </summary>
        static readonly string FileName = "Setting.txt";
        public static string Server { get; set; }
        public static string User { get; set; }
        public static string Password { get; set; }
        public static string PathOld { get; set; }
        public static string DbOld { get; set; }
        public static string DbNew { get; set; }
        public static OldVersions ConvertType { get; set; }
        public static ConvertOptions ConvertOption { get; set; }

        static SettingInfo()
        {
            // Start every string as empty rather than null, so ConnectString's Trim calls and
            // Save's password encoding work before Load runs or when no file exists.
            Server = User = Password = PathOld = DbOld = DbNew = "";
            // Save does not write ConvertOption and Load does not read it, so it stays All unless
            // code changes it at run time.
            ConvertOption = ConvertOptions.All;
        }

        // versions after AlveBex are read from a folder of DBF files
        public static bool IsFox
        {
            // The comparison uses the enum's underlying numbers, so reordering OldVersions members
            // changes which versions count as DBF sources.
            get { return ConvertType > OldVersions.AlveBex; }
        }

        public static string[] Versions
        {
            // Enum.GetNames orders the names by their underlying values, which is why a list index
            // can map back to an OldVersions value.
            get { return Enum.GetNames(typeof(OldVersions)); }
        }

        static string _connectStringDbOld = "";
        public static string ConnectStringDbOld
        {
            // An empty backing field means no explicit string was set, so each read rebuilds from
            // the current Server, User, Password and DbOld. Assigning "" brings back that
            // rebuilding.
            get { return _connectStringDbOld != "" ? _connectStringDbOld : ConnectString(DbOld); }
            set { _connectStringDbOld = value; }
        }

        static string _connectStringDbNew = "";
        public static string ConnectStringDbNew
        {
            get { return _connectStringDbNew != "" ? _connectStringDbNew : ConnectString(DbNew); }
            set { _connectStringDbNew = value; }
        }

        static string ConnectString(string database)
        {
            var builder = new SqlConnectionStringBuilder();
            // Trim drops whitespace typed around each value. A null value here would throw.
            builder.DataSource = Server.Trim();
            builder.UserID = User.Trim();
            builder.Password = Password.Trim();
            builder.InitialCatalog = database.Trim();
            return builder.ConnectionString;
        }

        public static void Load()
        {
            try
            {
                if (!File.Exists(FileName)) return;

                DataSet ds = new DataSet();
                // ReadSchema uses the inline schema that Save writes with WriteSchema, so the
                // columns come back as declared there.
                ds.ReadXml(FileName, XmlReadMode.ReadSchema);

                if ((ds.Tables.Count == 0) || (ds.Tables[0].Rows.Count == 0)) return;

                DataRow row = ds.Tables[0].Rows[0];
                Server = row["Server"].ToString();
                User = row["User"].ToString();
                // Only the same Windows user can unprotect the blob. If that user differs or the
                // Base64 is damaged, this throws into the empty catch, and Password, PathOld,
                // DbOld, DbNew and ConvertType keep their old values.
                Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(row["Password"].ToString()), null, DataProtectionScope.CurrentUser));
                PathOld = row["PathOld"].ToString();
                DbOld = row["DbOld"].ToString();
                DbNew = row["DbNew"].ToString();
                // Parses the enum name that Save wrote with ConvertType.ToString(). An unknown
                // name throws and is swallowed.
                ConvertType = (OldVersions)Enum.Parse(typeof(OldVersions), row["ConvertType"].ToString());
            }
            catch (Exception)
            {
            }
        }

        public static void Save()
        {
            try
            {
                DataSet ds = new DataSet("ds");
                DataTable tbl = new DataTable("Setting");
                tbl.Columns.Add("Server");
                tbl.Columns.Add("User");
                tbl.Columns.Add("Password");
                tbl.Columns.Add("PathOld");
                tbl.Columns.Add("DbOld");
                tbl.Columns.Add("DbNew");
                tbl.Columns.Add("ConvertType");

                // the password is kept encrypted for the Windows user (DPAPI)
                string password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser));
                // The values must follow the order of the Columns.Add calls above, because
                // Rows.Add assigns them by position.
                tbl.Rows.Add(Server, User, password, PathOld, DbOld, DbNew, ConvertType.ToString());
                ds.Tables.Add(tbl);

                // Overwrites any existing file. The schema is written so Load can read it with
                // ReadSchema.
                ds.WriteXml(FileName, XmlWriteMode.WriteSchema);
            }
            catch (Exception)
            {
            }
        }
    }
}
