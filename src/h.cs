namespace ConvR08
{
    /// <summary>
    /// A file name and how many times it is found (DBFConvert.CheckDuplicateFile)
    /// </summary>
    public class h<TFile_name, TCount>
    {
        public TFile_name File_name { get; set; }
        public TCount Count { get; set; }

        public h(TFile_name file_name, TCount count)
        {
            File_name = file_name;
            Count = count;
        }
    }
}
