/*
 * Keeps four application-wide options in static properties and persists them to "Option.txt", a
 * path resolved against the working directory, as DataSet XML with an inline schema. Save writes
 * the current values and then calls Load, so the single-unit override in Load is applied after
 * every save.
 */
using System;
using System.IO;
using System.Data;

namespace ConvR08
{
    class OptionInfo
    {
        static readonly string FileName = "Option.txt";
        public static string SysTable { get; set; }
        public static bool DeleteData { get; set; }
        public static string Doi_tuong_gt { get; set; }
        public static string Ma_dvcs { get; set; }

        /// <summary>
        /// Defaults used until Load finds a saved file: deletion on and an empty system table.
        /// </summary>
        static OptionInfo()
        {
            SysTable = "";
            DeleteData = true;
        }

        /// <summary>
        /// A missing file, an empty table or any read error leaves the current values unchanged,
        /// since exceptions are swallowed.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(FileName)) return;

                DataSet ds = new DataSet();
                ds.ReadXml(FileName, XmlReadMode.ReadSchema);

                if ((ds.Tables.Count == 0) || (ds.Tables[0].Rows.Count == 0)) return;

                DeleteData = (bool)ds.Tables[0].Rows[0]["DelData"];
                SysTable = ds.Tables[0].Rows[0]["SysTable"].ToString();
                Doi_tuong_gt = ds.Tables[0].Rows[0]["Doi_tuong_gt"].ToString();
                Ma_dvcs = ds.Tables[0].Rows[0]["Ma_dvcs"].ToString();

                // When Ult.DvcsList has exactly one row, its Ma_dvcs replaces the saved value.
                if (Ult.DvcsList.Rows.Count == 1)
                    Ma_dvcs = Ult.DvcsList.Rows[0]["Ma_dvcs"].ToString();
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
                DataTable tbl = new DataTable("Option");
                tbl.Columns.Add("DelData", typeof(bool));
                tbl.Columns.Add("SysTable");
                tbl.Columns.Add("Doi_tuong_gt");
                tbl.Columns.Add("Ma_dvcs");

                tbl.Rows.Add(DeleteData, SysTable, Doi_tuong_gt, Ma_dvcs);
                ds.Tables.Add(tbl);

                ds.WriteXml(FileName, XmlWriteMode.WriteSchema);
                Load();
            }
            catch (Exception)
            {
            }
        }
    }
}
