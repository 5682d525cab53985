/*
 * Gathers the files matching an extension under five fixed subfolders of a root folder. A later
 * file is kept only if its name is not already collected, unless the name is on a fixed list of
 * table files. GetAllFiles walks the folders in order and asks CheckFileName about each clash. A
 * folder that cannot be read is logged through MainWin as a Fail and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using System.Data.OleDb;
using System.Data.SqlClient;



namespace ConvR08
{
    public class DbfHelper
    {
        List<string> GetAllFiles(string Path, string Extension)
        {

            // Folders are searched in this order, so for a repeated file name the copy from the
            // earliest folder wins.
            string[] sDir = new string[] { @"\COD", @"\DBF", @"\COSXLSX", @"\COSXLT", @"\DBF-MAU" };
            List<string> listFile = new List<string>();

            List<string> _listNEW = new List<string>();
            string sTmp = Path;

            foreach (string DirName in sDir)
            {
                try
                {
                    sTmp = Path + DirName;
                    _listNEW = Directory.GetFiles(sTmp, Extension, SearchOption.AllDirectories).ToList();

                    // While nothing has been collected yet, a folder's files are taken whole with
                    // no duplicate check. The same applies to the folder after one that was
                    // missing or empty.
                    if (listFile.Count <= 0)
                    {
                        foreach (string sFile in _listNEW)
                        {
                            string itemToAdd = sFile;
                            listFile.Add(itemToAdd);
                        }
                    }
                    else
                    {
                        foreach (string item in _listNEW)
                        {
                            string itemToAdd = item;
                            // Err stays true only when CheckFileName passes against every
                            // collected path, so a single name clash drops the file.
                            bool Err = true;

                            foreach (var x in listFile)
                                if (!CheckFileName(x, item))
                                    Err = false;

                            if (Err)
                                listFile.Add(itemToAdd);
                        }
                    }

                }
                catch (Exception ex)
                {
                    MainWin.AddAction("Không tìm thấy thư mục:" + sTmp, "Fail", "", ex.Message);
                }

            }
            return listFile;
        }

        /// <summary>
        /// Returns false only when both file names match ignoring case and s2's name is not in the
        /// list. For example, a collected DMVT.DBF and a new dmvt.dbf give false. A second DMHD.DBF
        /// gives true and is kept.
        /// </summary>
        bool CheckFileName(string s1, string s2)
        {
            var fi1 = new FileInfo(s1);
            string st1 = fi1.Name.ToUpper();
            var fi2 = new FileInfo(s2);
            string st2 = fi2.Name.ToUpper();
            string[] array = new string[] { "DMHD.DBF", "DMHDCT.DBF", "DMHDM.DBF", "DMHDMCT.DBF", "CDSPDD.DBF", "CDSPYTCP.DBF", "CDVTSX.DBF", "CDVTSXPH.DBF", "DMBPPX.DBF", "DMDMVT.DBF", "DMDMVTCT.DBF", "DMHSSP.DBF", "DMLOAIYT.DBF", "DMNHYTCP.DBF", "DMPBCT.DBF", "DMPBPH.DBF", "DMPBPHSTT.DBF", "DMPBYTCP.DBF", "DMYTCP.DBF" };

            if (array.Contains(st2))
                return true;

            if (st1.Equals(st2))
                return false;
            return true;


        }

        #region config Ham gan hoac update sou lieu Dbf
        void DataConverter(List<string> listFile)
        {
        }



        #endregion
    }
}
