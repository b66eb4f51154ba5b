/*
 * Tests the dispatcher and the settings. A named handler runs and its reply comes back. A func
 * that is unknown or absent makes dispatch return null, so no handler thread starts. Values
 * written to the settings file at IniPath are what vars.setvars reads.
 */
using System.IO;
using eeszt;
using Xunit;

namespace Connector.Tests
{
    /// <summary>
    /// The "connector" collection makes xUnit run this class's tests one at a time with the other
    /// members of that collection.
    /// </summary>
    [Collection("connector")]
    public class StartTests
    {
        [Fact]
        public void DispatcherRunsTheNamedHandlerAndItsReplyComesBack()
        {
            var replies = TestEnv.Run("func=KAT_getEventEntry;samlId=999;");
            // Contains rather than Single, so other replies may also arrive.
            Assert.Contains(replies, r => r.Key == 105 && r.Value.StartsWith("ER-"));
        }

        [Fact]
        public void UnknownFuncRunsNothing()
        {
            // Needed because dispatch is called here without going through Run.
            TestEnv.Init();
            Assert.Null(lorrotro.commandDispatcher.dispatch("func=noSuchHandler;wTitle=" + TestEnv.Window + ";"));
            // The message has no func field at all.
            Assert.Null(lorrotro.commandDispatcher.dispatch("samlId=1;wTitle=" + TestEnv.Window + ";"));
        }

        [Fact]
        public void SettingsAreReadFromTheFileMyConnReads()
        {
            TestEnv.Init();
            // The file is restored in finally even when an assert fails; setvars then reloads it
            // so later tests see the original values.
            string saved = File.ReadAllText(TestEnv.IniPath);
            try
            {
                new IniFile(TestEnv.IniPath).Write("environment", "tst2", "eeszt");
                new IniFile(TestEnv.IniPath).Write("form2X", "123", "eeszt");
                vars.setvars();
                Assert.Equal("tst2", vars.environment);
                // The text "123" written to the file comes back as the integer 123.
                Assert.Equal(123, vars.form2X);
            }
            finally
            {
                File.WriteAllText(TestEnv.IniPath, saved);
                vars.setvars();
            }
        }
    }
}
