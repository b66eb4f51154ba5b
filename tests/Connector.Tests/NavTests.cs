/*
 * Drives the online invoice commands: token request, manual upload, manual and cyclic status
 * queries, and the invoice check. Upload reloads nav.sql before each upload. Invoice joins szamla
 * with its invup row through kapcs. TestEnv.Store("nav") is searched for the login and the
 * transaction ids. The static constructor must give the domain an entry assembly before any
 * request is built.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using eeszt;
using Xunit;

namespace Connector.Tests
{
    public class NavTests
    {
        /// <summary>
        /// Account parts sent with every token request; the signing and exchange keys are kept
        /// apart so each can be swapped for a wrong one.
        /// </summary>
        const string Keys = "user=tfxq7bwnkhdlzpe;pw=Teszt-Jelszo1;sz_adosz=12345678;";
        const string SignKey = "signKey=5d-b7c1-4f2e9a0c3b8d4e6f7a1b2c3d4e5f;", ExchangeKey = "exchangeKey=4c5f9d2a8b1e7f30;";
        const string Status = "func=queryTransactionStatusManual;szamla=";

        /// <summary>The NAV requests send the entry assembly's version, and the test runner's AppDomain
        /// has no entry assembly: running an empty program of the connector's version in it gives one.</summary>
        static NavTests()
        {
            // Does nothing when an entry assembly already exists, so the emitted program is run
            // only where one is missing.
            if (Assembly.GetEntryAssembly() != null) return;
            string dir = Path.Combine(TestEnv.DataHome, "entry");
            Directory.CreateDirectory(dir);
            // The emitted assembly copies the connector's version number.
            AssemblyName name = new AssemblyName("entry") { Version = typeof(lorrotro.Program).Assembly.GetName().Version };
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
            TypeBuilder tb = ab.DefineDynamicModule("entry.exe", "entry.exe").DefineType("Entry");
            MethodBuilder main = tb.DefineMethod("Main", MethodAttributes.Static | MethodAttributes.Public, typeof(void), Type.EmptyTypes);
            main.GetILGenerator().Emit(OpCodes.Ret);
            tb.CreateType();
            // Executing the saved exe in the current AppDomain makes it the entry assembly that
            // Assembly.GetEntryAssembly reports from then on.
            ab.SetEntryPoint(main);
            ab.Save("entry.exe");
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(dir, "entry.exe"));
        }

        static string Reply(string msg)
        {
            return Assert.Single(TestEnv.Run(msg)).Value;
        }

        static DataRow Invoice(int az)
        {
            // LEFT JOIN keeps the invoice row even when no invup row exists yet; only the first
            // row is used.
            return TestEnv.Rows("SELECT * FROM szamla LEFT JOIN invup ON invup.kapcs = szamla.az WHERE szamla.az = " + az)[0];
        }


        static string Upload(int az)
        {
            TestEnv.Sql("nav.sql");
            return Reply("func=invoiceManualUpload;szamla=" + az + ";storno20=0;");
        }

        [Fact]
        public void TokenIsFetchedAndDecrypted()
        {
            Assert.Equal("OK-", Reply("func=NAV_getToken;" + Keys + SignKey + ExchangeKey));
            Assert.Contains("\"login\": \"tfxq7bwnkhdlzpe\"", TestEnv.Store("nav"));
        }

        [Fact]
        public void AWrongSigningKeyGetsNavsErrorAndAWrongExchangeKeyCannotDecrypt()
        {
            Assert.Equal("ER---Helytelen kérés aláírás!", Reply("func=NAV_getToken;" + Keys + "signKey=rossz;" + ExchangeKey));
            // A bad signing key gets the service's own error, prefixed ER---, while a bad exchange
            // key answers a plain ER- text.
            Assert.Equal("ER-A NAV onlineszámla cserekulcs nem megfelelő!", Reply("func=NAV_getToken;" + Keys + SignKey + "exchangeKey=rossz;"));
        }

        [Fact]
        public void UploadGivesTheInvoiceATransaction()
        {
            Assert.Equal("OK-", Upload(1000));
            Assert.Equal(0, TestEnv.Leaked);
            DataRow row = Invoice(1000);
            // Right after upload, upload_status is 1 and nav_ver is 3.
            Assert.Equal("1 3", row["upload_status"] + " " + row["nav_ver"]);
            Assert.Contains("\"" + row["transactionId"] + "\"", TestEnv.Store("nav"));
            Assert.True((DateTime)row["tokenTo"] > (DateTime)row["tokenFrom"]);
            Assert.Contains("<vatExemption><case>AAM</case><reason>Alanyi adómentes</reason></vatExemption>", row["szamlaXML"].ToString());
        }

        [Fact]
        public void ManualStatusQueryFollowsTheTransactionToDoneOrAborted()
        {
            Upload(1001);
            // Repeated queries on the same invoice give the statuses 3, 4 and then 2, and
            // ellenStatus ends as DONE.
            Assert.Equal("OK-3", Reply(Status + "1001;"));
            Assert.Equal("OK-4", Reply(Status + "1001;"));
            Assert.Equal("OK-2", Reply(Status + "1001;"));
            Assert.Equal("2 DONE", Invoice(1001)["upload_status"] + " " + Invoice(1001)["ellenStatus"]);

            // Invoice 1003 is uploaded without the storno20 part; its third query reports status 6
            // with an amount text.
            TestEnv.Run("func=invoiceManualUpload;szamla=1003;");
            Reply(Status + "1003;");
            Reply(Status + "1003;");
            Assert.StartsWith("OK-6A számla bruttó összege (12000.00)", Reply(Status + "1003;"));
            Assert.Equal("6", Invoice(1003)["upload_status"].ToString());
            // Invoice 1005 was never uploaded, and its query answers a bare OK-.
            Assert.Equal("OK-", Reply(Status + "1005;"));
        }

        [Fact]
        public void StatusCycleTakesTheUploadedInvoiceToDone()
        {
            Upload(1002);
            // invoiceAutoStatusCheck is found by reflection on lorrotro.NAVThread and runs on a
            // background thread. The thread is aborted after at most 60 half-second polls.
            Thread cycle = new Thread(() => typeof(lorrotro.Program).Assembly.GetType("lorrotro.NAVThread").GetMethod("invoiceAutoStatusCheck").Invoke(null, null));
            cycle.IsBackground = true;
            cycle.Start();
            for (int i = 0; i < 60 && Invoice(1002)["upload_status"].ToString() != "2"; i++) Thread.Sleep(500);
            cycle.Abort();
            Assert.Equal("2 DONE", Invoice(1002)["upload_status"] + " " + Invoice(1002)["ellenStatus"]);
        }

        [Fact]
        public void InvoiceCheckAnswersForAKnownAndAnUnknownNumber()
        {
            Upload(1004);
            Reply(Status + "1004;");
            Reply(Status + "1004;");
            // After two status queries, 1004 is reported as known and 1005 as unknown.
            Assert.Equal("OK-true", Reply("func=queryInvoiceCheck;szamla=1004;"));
            Assert.Equal("OK-false", Reply("func=queryInvoiceCheck;szamla=1005;"));
        }
    }
}
