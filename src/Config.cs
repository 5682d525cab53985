/*
 * Holds per-table upload settings read from plain-text "*.config" files, each line a "key: value"
 * pair. Config.Load reads every config file in a settings folder, then the files in a subfolder
 * named after the OldVersions value. Files with the same table name are merged into the first
 * TableConfig, so only the later file's column mappings and removal lists are added. Each
 * TableConfig reads its raw properties once and derives the table name, field list, column
 * mappings, identity flag and upload type on first access, caching each result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows;

namespace ConvR08
{
    public class Config
    {
        /// <summary>
        /// Pairs a column's source type with its destination type, with a converter for the
        /// destination type.
        /// </summary>
        public class TypeMap
        {
            public string Name;
            public string MapName;
            public Type FromType;
            public Type ToType;
            public System.ComponentModel.TypeConverter DataTypeConverter = null;

            public TypeMap(string name, Type t1, Type t2)
            {
                Name = name;
                MapName = string.Format("mapping_{0}", name);
                FromType = t1;
                ToType = t2;
                DataTypeConverter = System.ComponentModel.TypeDescriptor.GetConverter(ToType);
            }
        }

        
        public class TableConfig
        {
            private string _fileName;
            private string _name;
            public string FileName
            {
                get { return _fileName; }
                set { _fileName = value; }
            }
            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            public string _TableName = string.Empty;
            /// <summary>
            /// Picks the target name in priority order: a TableMapping match, then an explicit
            /// table name, then the file-based Name.
            /// </summary>
            public string TableName
            {
                get
                {
                    if (!string.IsNullOrEmpty(TableMapping)) return TableMapping;
                    else if (!string.IsNullOrEmpty(_TableName)) return _TableName;
                    else return Name;
                }
                set
                {
                    _TableName = value;
                }
            }

            private Dictionary<string, string> Properties = new Dictionary<string, string>();

            List<System.Data.SqlClient.SqlBulkCopyColumnMapping> _mapping = null;
            public bool IsCreatedTable = false;

            public TableConfig() { }

            public TableConfig(string name)
            {
                TableName = Name = name;
            }

            /// <summary>
            /// Keys are stored lowercased by Load, so lookups here are case-insensitive; a missing
            /// key yields an empty string rather than throwing.
            /// </summary>
            public string this[string name]
            {
                get
                {
                    name = name.ToLower();
                    if (!Properties.Any(x => x.Key == name)) return "";
                    return Properties[name];
                }
            }

            private string _TableMapping = string.Empty;
            public List<string> _FoxRemoveColumnMapping = null;

            /// <summary>
            /// Reads a "TableMapping" value of the form "source=TARGET" and applies it only when
            /// "source" equals Name, ignoring case, e.g. "dmkh=Customers" on dmkh.config gives
            /// "CUSTOMERS". A value for another table leaves the mapping empty.
            /// </summary>
            public string TableMapping
            {
                get
                {
                    if (!string.IsNullOrEmpty(_TableMapping)) return _TableMapping;

                    string[] arrMapping = this["TableMapping"].Split('=');
                    if (arrMapping.Length > 1)
                    {
                        if (arrMapping[0].ToUpper().Equals(Name.ToUpper()))
                            _TableMapping = arrMapping[1].ToUpper();
                    }
                    else _TableMapping = string.Empty;
                    return _TableMapping;
                }
                set
                {
                    _TableMapping = value;
                }
            }

            /// <summary>
            /// -1 marks "not read yet"; a missing or non-numeric value ends up as 0, since TryParse
            /// writes 0 on failure.
            /// </summary>
            private int _insertIdentity = -1;
            public int InsertIdentity
            {
                get
                {
                    if (_insertIdentity != -1) return _insertIdentity;

                    _insertIdentity = 0;
                    string val = this["InsertIdentity"];
                    if (!string.IsNullOrEmpty(val))
                        int.TryParse(val, out _insertIdentity);

                    return _insertIdentity;
                }
            }

            public List<string> FoxRemoveColumnMapping
            {
                get
                {
                    if (_FoxRemoveColumnMapping != null)
                        return _FoxRemoveColumnMapping;

                    string s = this["FoxRemoveColumnMapping"];

                    _FoxRemoveColumnMapping = s.Split(',').Where(x => !string.IsNullOrEmpty(x)).ToList();
                    return _FoxRemoveColumnMapping;
                }
                set { _FoxRemoveColumnMapping = value; }
            }

            public string[] _fields = null;
            /// <summary>
            /// Asks Fox.ReadStruct for the table's columns, passing whether InsertIdentity is 1,
            /// and drops any name listed in NotFields by exact, case-sensitive comparison.
            /// </summary>
            public string[] Fields
            {
                get
                {
                    if (_fields != null) return _fields;

                    bool insertIdentity = InsertIdentity == 1;
                    _fields = Fox.ReadStruct(TableName, insertIdentity)
                        .Where(a => !NotFields.Any(b => (a) == b)).ToArray();

                    return _fields;
                }
            }

            List<TypeMap> _mappingtypes = null;
            /// <summary>
            /// Computed once, from the first table passed in; later calls return that cached list
            /// whatever table they receive.
            /// </summary>
            public List<TypeMap> GetMappingTypes(DataTable tbl)
            {
                if (_mappingtypes != null) return _mappingtypes;

                _mappingtypes = new List<TypeMap>();

                // "WHERE 1 = 0" returns no rows, only the destination table's column schema;
                // doubling "]" keeps the name valid inside brackets.
                var ds = Fox.ReadData(string.Format("SELECT * FROM [{0}] WHERE 1 = 0", TableName.Replace("]", "]]")), new SqlConnection(SettingInfo.ConnectStringDbNew));
                var tblCheck = ds.Tables[0];

                Type tDestinateType;
                foreach (DataColumn col in tbl.Columns)
                {
                    // Source columns absent from the destination and columns whose types already
                    // match get no TypeMap.
                    if (!tblCheck.Columns.Contains(col.ColumnName))
                        continue;

                    tDestinateType = tblCheck.Columns[col.ColumnName].DataType;

                    if (tDestinateType.Equals(col.DataType))
                    {
                        continue;
                    }

                    _mappingtypes.Add(new TypeMap(col.ColumnName, col.DataType, tDestinateType));
                }

                return _mappingtypes;
            }

            private string[] _notfields = null;
            /// <summary>
            /// An empty "NotUpload" value gives a one-element array holding an empty string.
            /// Entries are not trimmed, so "a, b" excludes "b" only when written with its leading
            /// space.
            /// </summary>
            public string[] NotFields
            {
                get
                {
                    if (_notfields != null) return _notfields;

                    string s = this["NotUpload"].Trim();
                    _notfields = s.Split(',');
                    return _notfields;
                }
            }

            string _uploadType = "";
            public string UploadType
            {
                get
                {
                    if (_uploadType != "") return _uploadType;

                    _uploadType = this["UploadType"].Trim();
                    if (_uploadType == "") _uploadType = "NOSET";
                    return _uploadType;
                }
            }

            /// <summary>
            /// Adds the other config's column mappings that are not already present as the same
            /// source and destination pair, then unions the removal lists.
            /// </summary>
            public void Merge(TableConfig tableconfig)
            {
                foreach (SqlBulkCopyColumnMapping s in tableconfig.Mapping)
                    if (!Mapping.Any(x => x.DestinationColumn.Equals(s.DestinationColumn)
                        && x.SourceColumn.Equals(s.SourceColumn)))
                        Mapping.Add(s);

                // ToList materializes the union before Clear empties the same list the Union reads
                // from; otherwise the union would enumerate an emptied list.
                List<string> t = FoxRemoveColumnMapping.Union(tableconfig.
                    FoxRemoveColumnMapping)
                    .Where(x => !string.IsNullOrEmpty(x)).ToList();
                FoxRemoveColumnMapping.Clear();
                FoxRemoveColumnMapping.AddRange(t);
            }

            public List<SqlBulkCopyColumnMapping> Mapping
            {
                get
                {
                    if (_mapping != null) return _mapping;

                    _mapping = LoadColumnMapping();
                    return _mapping;
                }
                set { _mapping = value; }
            }

            /// <summary>
            /// Parses "ColumnMapping" as comma-separated "source=destination" pairs. Entries
            /// without "=" are skipped, and "a=b=c" maps a to b.
            /// </summary>
            public List<SqlBulkCopyColumnMapping> LoadColumnMapping()
            {
                var list = new List<SqlBulkCopyColumnMapping>();

                string[] arrList = this["ColumnMapping"].Split(',');
                foreach (string s in arrList)
                {
                    string[] arrKey = s.Split('=');
                    if (arrKey.Length < 2) continue;

                    list.Add(new SqlBulkCopyColumnMapping(arrKey[0], arrKey[1]));
                }

                return list;
            }

            /// <summary>
            /// Name is the lowercased file name without extension. TableName gets a "cosxlsx-" or
            /// "cosxlt-" prefix when the path contains that text, e.g. ".../COSXLSX/dmkh.config"
            /// gives Name "dmkh" and TableName "cosxlsx-dmkh".
            /// </summary>
            public static TableConfig Load(string filename)
            {
                string tablename = Path.GetFileNameWithoutExtension(filename).ToLower();

                var result = new TableConfig(tablename);
                result.FileName = filename;

                if (filename.ToUpper().Contains("COSXLSX"))
                    tablename = "cosxlsx-" + tablename;
                else if (filename.ToUpper().Contains("COSXLT"))
                    tablename = "cosxlt-" + tablename;

                result.TableName = tablename.ToLower();
                try
                {
                    string[] tokens = File.ReadAllLines(filename);
                    foreach (string token in tokens)
                    {
                        // Only the text between the first and second colon becomes the value;
                        // anything after a second colon is dropped.
                        string[] arr = token.Split(':');
                        if (arr.Length < 2) continue;

                        string key = arr[0].ToLower().Trim();
                        string value = arr[1].Trim();

                        // A "tablename" line overrides the derived name each time it appears,
                        // while other keys keep their first value.
                        if (key == "tablename") result.TableName = value;
                        if (!result.Properties.Any(x => x.Key == key))
                            result.Properties.Add(key, value);
                    }
                }
                catch (Exception)
                {
                }

                return result;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        List<TableConfig> tables = new List<TableConfig>();

        public Config() { }

        /// <summary>
        /// An unknown name returns a fresh TableConfig that is not added to the list, so changes to
        /// it are not kept.
        /// </summary>
        public TableConfig this[string name]
        {
            get
            {
                name = name.ToLower();
                var tableconfig = tables.FirstOrDefault(x => x.Name == name);
                if (tableconfig == null)
                    tableconfig = new TableConfig(name);
                return tableconfig;
            }
        }

        void AddOrMerge(TableConfig tableconfig)
        {
            TableConfig t = tables.FirstOrDefault(x => x.Name == tableconfig.Name);
            if (t == null) tables.Add(tableconfig);
            else t.Merge(tableconfig);
        }

        /// <summary>
        /// A missing settings folder yields an empty Config; a missing version subfolder leaves
        /// only the top-level files loaded.
        /// </summary>
        public static Config Load(string settingdir, OldVersions oldver)
        {
            string path = System.IO.Path.Combine(App.Path, settingdir);
            string pathsub = System.IO.Path.Combine(path, string.Format("{0}", oldver));

            Config config = new Config();

            if (!Directory.Exists(path)) return config;

            DirectoryInfo dir = new DirectoryInfo(path);
            FileInfo[] files = dir.GetFiles("*.config", System.IO.SearchOption.TopDirectoryOnly);
            foreach (FileInfo f in files)
                config.AddOrMerge(TableConfig.Load(f.FullName));

            if (!Directory.Exists(pathsub)) return config;

            dir = new DirectoryInfo(pathsub);
            files = dir.GetFiles("*.config", System.IO.SearchOption.TopDirectoryOnly);
            foreach (FileInfo f in files)
                config.AddOrMerge(TableConfig.Load(f.FullName));

            return config;
        }
    }
}
