/*
 * Tests two Fox helpers. VerifyData is expected to convert name text to Vietnamese, clear
 * out-of-range dates to DBNull and replace the shifted DBF password with an MD5 hex string.
 * GetMergeFields is expected to return the bracketed columns that the source table and the target
 * list share, and to remove the other columns from the table.
 */
using System;
using System.Data;
using Xunit;

namespace ConvR08.Tests
{
    public class FoxTests
    {
        [Fact]
        public void VerifyDataConvertsTextDatesAndPasswords()
        {
            var tbl = new DataTable("userinfo");
            tbl.Columns.Add("name", typeof(string));
            tbl.Columns.Add("ngay_ct", typeof(DateTime));
            tbl.Columns.Add("ngay_hl", typeof(DateTime));
            tbl.Columns.Add("password", typeof(string));
            // the DBF keeps each password char shifted by 30
            string shifted = new string(new[] { (char)('A' + 30), (char)('B' + 30), (char)('C' + 30) });
            var user = tbl.Rows.Add("B\u00B6o Th\u00BEng", new DateTime(1899, 12, 30), new DateTime(2070, 12, 31), shifted);
            // With the first row, the asserts bound the dates kept: 1899-12-30 and 2071-01-01
            // become DBNull, while 1900-01-01 and 2070-12-31 stay. The expected hash for this
            // password is the one the test gives for the empty password.
            var admin = tbl.Rows.Add("admin", new DateTime(2071, 1, 1), new DateTime(1900, 1, 1), "x#$%&'()*+,-./0123456789:;<=>?@");

            Fox.VerifyData(user);
            Fox.VerifyData(admin);

            Assert.Equal("Bảo Thắng", user["name"]);
            Assert.Equal(DBNull.Value, user["ngay_ct"]);
            Assert.Equal(new DateTime(2070, 12, 31), user["ngay_hl"]);
            Assert.Equal(DBNull.Value, admin["ngay_ct"]);
            Assert.Equal(new DateTime(1900, 1, 1), admin["ngay_hl"]);
            // MD5 of "abc" in UTF-16, and of the empty password
            Assert.Equal("CE-14-73-CF-80-C6-B3-FD-A8-E3-DF-C0-06-AD-C3-15", user["password"]);
            Assert.Equal("D4-1D-8C-D9-8F-00-B2-04-E9-80-09-98-EC-F8-42-7E", admin["password"]);
        }

        [Fact]
        public void GetMergeFieldsDropsTheColumnsThatTheTargetLacks()
        {
            var tbl = new DataTable("dmvt");
            tbl.Columns.Add("ma_vt");
            tbl.Columns.Add("ma_cu");
            tbl.Columns.Add("ten_vt");

            // dvt is dropped because the table lacks it. ma_cu is missing from the list, so it is
            // removed from the table rather than just left out.
            string fields = Fox.GetMergeFields(tbl, new[] { "ma_vt", "ten_vt", "dvt" });

            Assert.Equal("[ma_vt],[ten_vt]", fields);
            // Confirms that GetMergeFields changes the table it is passed, not only its return
            // value.
            Assert.False(tbl.Columns.Contains("ma_cu"));
        }
    }
}
