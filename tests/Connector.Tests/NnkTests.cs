/*
 * Covers sending reports through SZR_dokumentumBekuldes, and sending, querying and withdrawing
 * results through the OSZIR commands. The constructor loads nnk.sql, logs in under samlId 90 and
 * deletes the Debug folder, so each test starts from the fixture without that folder. Reply checks
 * that exactly one reply came with the expected numeric code and returns its text. Row reads one
 * column of one row by az as a string. The cycle test switches NNKUpload on only until the queued
 * rows are handled.
 */
using System.IO;
using System.Threading;
using eeszt;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Connector.Tests
{
    public class NnkTests
    {
        /// <summary>
        /// Each test appends the az value; samlId 90 matches the login done in the constructor.
        /// </summary>
        const string Szr = "func=SZR_dokumentumBekuldes;samlId=90;UserId=O12345;UserName=Dr. Teszt;ClientUserId=O12345;organizationId=R0001;organizationName=T;organizationUnitId=R0001;organizationUnitName=T;az=";

        public NnkTests()
        {
            TestEnv.Init();
            TestEnv.Sql("nnk.sql");
            // The report's SOAP request is built with the user's ticket on both ways.
            TestEnv.Run("func=samlLogin;samlId=90;usr=O12345;pw=titok;otp=123456;");
            // The debug files go to a folder that a new install does not have yet.
            string debug = Path.Combine(TestEnv.DataHome, "Nordebex", "eesztErrorLog", "Debug");
            if (Directory.Exists(debug)) Directory.Delete(debug, true);
        }

        static string Row(string table, int az, string column)
        {
            // Only the first row and column are read, so an az with no row throws on the array
            // index.
            return TestEnv.Rows("SELECT " + column + " FROM " + table + " WHERE az=" + az)[0][0].ToString();
        }


        static string Reply(string msg, int code)
        {
            var reply = Assert.Single(TestEnv.Run(msg));
            Assert.Equal(code, reply.Key);
            return reply.Value;
        }

        [Fact]
        public void ReportGoesStraightToNnkWithThePracticesCertificate()
        {
            // Report sending answers with code 701; NNKNotify 1 marks the sent row.
            Assert.Equal("OK-", Reply(Szr + "901;", 701));
            Assert.Equal("1", Row("szreg", 901, "NNKNotify"));
            Assert.Contains("<jelentesAzonosito>", Row("szreg", 901, "resp"));
            Assert.Contains(Row("szreg", 901, "tranzakcioId"), TestEnv.Store("nnk_jelentesek"));
            Assert.Contains("\"bekuldo\": \"Teszt Rendelo NNK\"", TestEnv.Store("nnk_jelentesek"));
        }

        [Fact]
        public void ReportGoesThroughEesztSzrAndKeepsItsDocumentId()
        {
            Assert.Equal("OK-", Reply(Szr + "902;", 701));
            Assert.Contains("\"" + Row("szreg", 902, "dokumentumId") + "\"", TestEnv.Store("szr"));
            Assert.Contains(Row("szreg", 902, "tranzakcioId"), TestEnv.Store("nnk_jelentesek"));
            Assert.Contains("\"betegsegBno\": \"B0190\"", TestEnv.Store("nnk_jelentesek"));
        }

        [Fact]
        public void RefusedReportIsMarkedAndNoTicketAnswersAnError()
        {
            // A refused report returns the error XML as the reply value and sets NNKNotify to 3.
            Assert.Contains("<hibaKod>101</hibaKod>", Reply(Szr + "903;", 701));
            Assert.Equal("3", Row("szreg", 903, "NNKNotify"));
            Assert.Contains("<hibaKod>101</hibaKod>", Row("szreg", 903, "resp"));

            // samlId 91 has no ticket, so report 902 fails and its dokumentumId stays empty.
            Assert.StartsWith("ER-", Reply(Szr.Replace("samlId=90", "samlId=91") + "902;", 701));
            Assert.Equal("", Row("szreg", 902, "dokumentumId"));
        }

        [Fact]
        public void SendingAResultStoresItsIdAndMarksTheRow()
        {
            // Result sending answers with code 6002 and the vizsgalat_azon that is then stored on
            // the row.
            string reply = Reply("func=OSZIRLeletKuldes;az=911;", 6002);
            string azon = Row("oszir_mikro_lelet", 911, "vizsgalat_azon");
            Assert.Equal("OK-vizsgalatAzon:" + azon, reply);
            Assert.Equal("1", Row("oszir_mikro_lelet", 911, "NNKNotify"));
            Assert.Contains("<sikeresMuvelet>true</sikeresMuvelet>", Row("oszir_mikro_lelet", 911, "status_resp"));
            // The sent result is looked up in the nnk_leletek store under that id.
            JToken sent = JObject.Parse(TestEnv.Store("nnk_leletek"))[azon];
            Assert.Equal("Tóth-D'Arcy Anna", sent["beteg_nev"]);
            Assert.Equal("1 L02 Küldő Labor KM911", sent["kuldo_labor_azon_tipus"] + " " + sent["kuldo_labor_azon"] + " " + sent["kuldo_labor_nev"] + " " + sent["kuldo_labor_minta_sorszam"]);
        }

        [Fact]
        public void TheStartedProgramsCycleSendsQueuedResults()
        {
            // The ini text is saved first and restored in finally, so the NNKUpload switch does
            // not outlast this test.
            string saved = File.ReadAllText(TestEnv.IniPath);
            try
            {
                new IniFile(TestEnv.IniPath).Write("NNKUpload", "true", "NNK");
                lorrotro.Program.startup();
                // The settings stay until the rows are sent: the cycle reads them when it connects.
                for (int i = 0; i < 60 && (Row("oszir_mikro_lelet", 912, "NNKNotify") == "4" || Row("oszir_mikro_lelet", 913, "NNKNotify") == "4"); i++)
                    Thread.Sleep(500);
            }
            finally
            {
                File.WriteAllText(TestEnv.IniPath, saved);
                vars.setvars();
            }

            Assert.Equal("1", Row("oszir_mikro_lelet", 912, "NNKNotify"));
            Assert.Contains(Row("oszir_mikro_lelet", 912, "vizsgalat_azon"), Row("oszir_mikro_lelet", 912, "status_resp"));
            // Row 913 is refused: NNKNotify becomes 3 and the response holds error code 201.
            Assert.Equal("3", Row("oszir_mikro_lelet", 913, "NNKNotify"));
            Assert.Contains("<hibaKod>201</hibaKod>", Row("oszir_mikro_lelet", 913, "status_resp"));
        }

        [Fact]
        public void QueryAnswersTheStateOfASentResult()
        {
            // Before anything is sent, the query answers an ER- text with code 6003.
            Assert.Equal("ER-Ismeretlen hiba", Reply("func=OSZIRLeletQuery;az=914;", 6003));
            TestEnv.Run("func=OSZIRLeletKuldes;az=914;");
            Assert.Equal("OK-Sikeres lekérdezés:igen\r\nstátusz: AKTÍV", Reply("func=OSZIRLeletQuery;az=914;", 6003));
            Assert.Contains("<allapot>AKTIV</allapot>", Row("oszir_mikro_lelet", 914, "status_resp"));
        }

        [Fact]
        public void DeleteWithdrawsTheResultAndASecondDeleteIsRefused()
        {
            TestEnv.Run("func=OSZIRLeletKuldes;az=915;");
            Assert.Equal("OK-sikeresVisszavonas:true", Reply("func=OSZIRLeletDelete;az=915;", 6004));
            Assert.EndsWith("VISSZAVONT!!!", Reply("func=OSZIRLeletQuery;az=915;", 6003));
            // A second withdrawal of the same result is answered with an ER- text.
            Assert.StartsWith("ER-A lelet már visszavonásra került", Reply("func=OSZIRLeletDelete;az=915;", 6004));
        }
    }
}
