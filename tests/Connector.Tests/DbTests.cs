/*
 * Checks that the test settings open the mc1 to mc4 connections, and that a wrong password leaves
 * a connection inactive with the server's message in errorString.
 */
using System.IO;
using eeszt;
using Xunit;

namespace Connector.Tests
{
    public class DbTests
    {
        [Fact]
        public void TheShippedSettingsOpenAllFourConnections()
        {
            TestEnv.Init();
            foreach (string conn in new[] { "mc1", "mc2", "mc3", "mc4" })
            {
                myConn mc = new myConn(conn, true, "");
                Assert.True(mc.active, conn + ": " + mc.errorString);
                mc.Close();
            }
        }

        [Fact]
        public void AWrongPasswordLeavesTheConnectionInactiveWithTheCodesText()
        {
            TestEnv.Init();
            // The ini text is saved and written back in finally, so the wrong password does not
            // reach later tests.
            string saved = File.ReadAllText(TestEnv.IniPath);
            try
            {
                new IniFile(TestEnv.IniPath).Write("dprend_pw", "wrong", "database");
                myConn mc = new myConn("mc2");
                Assert.False(mc.active);
                Assert.Equal("Invalid username/password, please try again", mc.errorString);
            }
            finally
            {
                File.WriteAllText(TestEnv.IniPath, saved);
            }
        }
    }
}
