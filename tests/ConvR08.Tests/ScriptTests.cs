/*
 * Checks that each SQL script embedded under ConvR08.Scripts loads through Ult.GetStreamText and
 * formats with the same arguments its callers pass. It also checks that the stored-procedure
 * script is copied into the build output under Fox/Procedure.
 */
using System;
using System.IO;
using Xunit;

namespace ConvR08.Tests
{
    public class ScriptTests
    {
        [Theory]
        [InlineData("TableListScript", "FA11", "R08")]
        [InlineData("GetFieldList", "FA11", "R08", "dmvt")]
        [InlineData("AppendScript", "FA11.dbo.[dmvt]", "R08.dbo.[dmvt]", "[ma_vt],[ten_vt]", 1)]
        [InlineData("Px2Bpht", "FA11", "R08")]
        [InlineData("GetDvcs", "FA11", "R08")]
        public void ScriptLoadsAndFormatsWithItsCallersArguments(string name, params object[] args)
        {
            string script = Ult.GetStreamText(string.Format("ConvR08.Scripts.{0}.sql", name));

            // string.Format throws if the script uses a placeholder index beyond the supplied
            // arguments. The NotEqual assert then shows that some placeholder or escaped brace was
            // replaced.
            string text = string.Format(script, args);

            Assert.NotEqual(script, text);
        }

        [Fact]
        public void ProcedureScriptStandsInTheBuildOutput()
        {
            // The path is built from BaseDirectory, so the file is found in the output folder
            // whatever the working directory is.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fox", "Procedure", "ConvertOldVerToR08.sql");

            string text = string.Format(File.ReadAllText(file), "FA11", "R08");

            Assert.Contains("CREATE PROCEDURE dbo.ConvertOldVerToR08", text);
        }
    }
}
