/*
 * Tests SettingInfo's save-and-load round trip, the rebuilding of connection strings on each read
 * and the IsFox boundary. SettingInfo and OptionInfo are static and both write files to the
 * working directory, so the assembly attribute turns off parallel test runs.
 */
using System.Data.SqlClient;
using System.IO;
using Xunit;

// SettingInfo and OptionInfo are static: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConvR08.Tests
{
    public class SettingInfoTests
    {
        [Fact]
        public void SaveThenLoadGivesBackWhatLoginFilled()
        {
            SettingInfo.Server = @"svr\sql";
            SettingInfo.User = "sa";
            SettingInfo.Password = "Sa#2008pw";
            SettingInfo.PathOld = @"C:\FA10";
            SettingInfo.DbOld = "FA11";
            SettingInfo.DbNew = "R08";
            SettingInfo.ConvertType = OldVersions.FA10;
            SettingInfo.Save();
            // Checks that the plain password never reaches the Setting.txt that Save wrote to the
            // working directory.
            Assert.DoesNotContain("Sa#2008pw", File.ReadAllText("Setting.txt"));

            // Blanking every field and switching ConvertType means each assert below passes only
            // if Load restored that value.
            SettingInfo.Server = SettingInfo.User = SettingInfo.Password = "";
            SettingInfo.PathOld = SettingInfo.DbOld = SettingInfo.DbNew = "";
            SettingInfo.ConvertType = OldVersions.FA11_R07;
            SettingInfo.Load();

            Assert.Equal(@"svr\sql", SettingInfo.Server);
            Assert.Equal("sa", SettingInfo.User);
            Assert.Equal("Sa#2008pw", SettingInfo.Password);
            Assert.Equal(@"C:\FA10", SettingInfo.PathOld);
            Assert.Equal("FA11", SettingInfo.DbOld);
            Assert.Equal("R08", SettingInfo.DbNew);
            Assert.Equal(OldVersions.FA10, SettingInfo.ConvertType);
        }

        [Fact]
        public void ConnectStringsAreRebuiltFromTheSettings()
        {
            SettingInfo.Server = "svr";
            SettingInfo.User = "sa";
            SettingInfo.Password = "pw";
            SettingInfo.DbOld = "FA11";
            SettingInfo.DbNew = "R08";
            // Assigning "" clears any explicit string, so both getters rebuild. Changing Server
            // afterwards shows the rebuild happens on each read: both strings carry svr2, not svr.
            SettingInfo.ConnectStringDbOld = SettingInfo.ConnectStringDbNew = "";
            SettingInfo.Server = "svr2";

            var old = new SqlConnectionStringBuilder(SettingInfo.ConnectStringDbOld);
            var nw = new SqlConnectionStringBuilder(SettingInfo.ConnectStringDbNew);

            Assert.Equal("svr2", old.DataSource);
            Assert.Equal("sa", old.UserID);
            Assert.Equal("FA11", old.InitialCatalog);
            Assert.Equal("svr2", nw.DataSource);
            Assert.Equal("R08", nw.InitialCatalog);
        }

        [Fact]
        public void IsFoxOnlyForTheVersionsPastAlveBex()
        {
            // AlveBex itself is not a DBF source, because IsFox uses a strict greater-than.
            SettingInfo.ConvertType = OldVersions.AlveBex;
            Assert.False(SettingInfo.IsFox);
            SettingInfo.ConvertType = OldVersions.FA10;
            Assert.True(SettingInfo.IsFox);

            // Login maps the version box's index to OldVersions
            Assert.Equal("AlveBex", SettingInfo.Versions[(int)OldVersions.AlveBex]);
        }
    }
}
