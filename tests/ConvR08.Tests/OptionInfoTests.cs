/*
 * Round-trips OptionInfo's static options through Save and Load.
 */
using Xunit;

namespace ConvR08.Tests
{
    public class OptionInfoTests
    {
        [Fact]
        public void SaveThenLoadGivesBackTheOptions()
        {
            OptionInfo.DeleteData = false;
            OptionInfo.SysTable = "sysdiagrams,userinfo";
            OptionInfo.Doi_tuong_gt = "2";
            OptionInfo.Ma_dvcs = "CTY";
            OptionInfo.Save();

            // Setting the opposite values makes a Load that silently does nothing fail the
            // asserts.
            OptionInfo.DeleteData = true;
            OptionInfo.SysTable = OptionInfo.Doi_tuong_gt = OptionInfo.Ma_dvcs = "";
            OptionInfo.Load();

            Assert.False(OptionInfo.DeleteData);
            Assert.Equal("sysdiagrams,userinfo", OptionInfo.SysTable);
            Assert.Equal("2", OptionInfo.Doi_tuong_gt);
            Assert.Equal("CTY", OptionInfo.Ma_dvcs);
        }
    }
}
