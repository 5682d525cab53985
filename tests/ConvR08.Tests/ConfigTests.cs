/*
 * Checks that Config.TableConfig.Load parses a file of "Key: value" lines into mappings, lists and
 * options, and applies defaults to a file that has only some keys. It also checks that Merge
 * appends the second config's entries to the first config without repeating any of them.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ConvR08.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Each call gets its own GUID-named folder under the temp path, so the files never
        /// collide. The file is always named dmvt.config, which the asserts expect as Name, and as
        /// TableName when no TableMapping is given.
        /// </summary>
        static Config.TableConfig LoadConfig(string folder, params string[] lines)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ConvR08.Tests", folder);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "dmvt.config");
            File.WriteAllLines(file, lines);
            return Config.TableConfig.Load(file);
        }

        [Fact]
        public void LoadReadsTheMappingFileAndMergeJoinsTheVersionFile()
        {
            var all = LoadConfig(Guid.NewGuid().ToString(),
                "TableMapping: dmvt=dmvt_r08",
                "ColumnMapping: ma_vt=ma_hang,ten_vt=ten_hang",
                "FoxRemoveColumnMapping: ghi_chu,,tk_cu",
                "NotUpload: ma_cu,ten_cu",
                "UploadType: MERGE",
                "InsertIdentity: 1");

            Assert.Equal("dmvt", all.Name);
            // The mapping target is expected back in upper case.
            Assert.Equal("DMVT_R08", all.TableName);
            Assert.Equal(new[] { "ma_vt=ma_hang", "ten_vt=ten_hang" },
                all.Mapping.Select(x => x.SourceColumn + "=" + x.DestinationColumn));
            // The empty entry between the two commas is expected to be dropped.
            Assert.Equal(new[] { "ghi_chu", "tk_cu" }, all.FoxRemoveColumnMapping);
            Assert.Equal(new[] { "ma_cu", "ten_cu" }, all.NotFields);
            Assert.Equal("MERGE", all.UploadType);
            Assert.Equal(1, all.InsertIdentity);

            var byver = LoadConfig(Guid.NewGuid().ToString(),
                "ColumnMapping: ma_vt=ma_hang,dvt=ma_dvt",
                "FoxRemoveColumnMapping: tk_cu,so_cu");

            Assert.Equal("dmvt", byver.TableName);
            // When the file has no UploadType or InsertIdentity line, the defaults NOSET and 0 are
            // expected.
            Assert.Equal("NOSET", byver.UploadType);
            Assert.Equal(0, byver.InsertIdentity);

            all.Merge(byver);

            // Merge keeps the existing ma_vt mapping and appends only dvt. In the same way, tk_cu
            // is not added a second time, and only so_cu is appended.
            Assert.Equal(new[] { "ma_vt=ma_hang", "ten_vt=ten_hang", "dvt=ma_dvt" },
                all.Mapping.Select(x => x.SourceColumn + "=" + x.DestinationColumn));
            Assert.Equal(new[] { "ghi_chu", "tk_cu", "so_cu" }, all.FoxRemoveColumnMapping);
        }
    }
}
