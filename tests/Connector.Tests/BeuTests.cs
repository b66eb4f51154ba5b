/*
 * Runs the referral handlers end to end through TestEnv. Each test starts by loading beu.sql and
 * logging in under samlId 8, then sends command lines. It checks the single reply's code and text,
 * the rows in the dptemp and dpshared tables, and the text TestEnv.Store("beu") returns. A
 * successful search replies 401 with empty text, updates reply 402 and deletes 403 with "OK-", and
 * failures reply with "ER-" text.
 */
using System.Data;
using System.IO;
using System.Linq;
using eeszt;
using MySql.Data.MySqlClient;
using Xunit;

namespace Connector.Tests
{
    public class BeuTests
    {
        const string Search = "func=BEU_searcheBeutalo;UserId=O12345;UserName=Dr. Teszt Orvos;ClientUserId=O12345;organizationId=X123456;"
            + "organizationName=Teszt Rendelőintézet;organizationUnitId=R0001;organizationUnitName=Teszt Rendelő;breakGlass=false;breakGlassOk=false;";
        /// <summary>
        /// Ends at cytbeu_az= so each test appends its row, e.g. Local + "800;" names referral row
        /// 800.
        /// </summary>
        const string Local = "samlId=8;users_az=1;r_az=1;cytbeu_az=";

        public BeuTests()
        {
            TestEnv.Init();
            TestEnv.Sql("beu.sql");
            // The ticket stored here under samlId 8 is the one Search and Local name.
            TestEnv.Run("func=samlLogin;samlId=8;usr=O12345;pw=titok;otp=123456;");
        }


        /// <summary>
        /// Runs one statement on the mc1 connection for setup and cleanup.
        /// </summary>
        static void Exec(string sql)
        {
            myConn mc = new myConn("mc1");
            new MySqlCommand(sql, mc.mc).ExecuteNonQuery();
            mc.Close();
        }

        [Fact]
        public void SearchStoresThePatientsReferralsOfThePeriodInEeBeu()
        {
            var reply = Assert.Single(TestEnv.Run(Search + "samlId=8;kapcs=1;fromDate=2024-01-01;toDate=2024-12-31;"));
            // Success carries no text, so the joined string ends in a space.
            Assert.Equal("401 ", reply.Key + " " + reply.Value);
            DataRow[] beu = TestEnv.Rows("SELECT * FROM dptemp.eeBeu ORDER BY id");
            // Only the two 2024 referrals are stored, each under kapcs 1.
            Assert.Equal(new[] { "1 2024000000101", "1 2024000000102" }, beu.Select(r => r["kapcs"] + " " + r["id"]));
            Assert.Equal("Neve Péter 654321 123456", beu[0]["1_lastName"] + " " + beu[0]["2_lastName"] + " " + beu[0]["intezmenykod"] + " " + beu[0]["1_intezmenykod"]);
            Assert.Equal("2024-05-30 1", ((System.DateTime)beu[0]["ervenyessegDatuma"]).ToString("yyyy-MM-dd") + " " + beu[0]["teruletiEllatasiKotelezettsegFennal"]);
        }

        [Fact]
        public void SearchWithoutMatchRepliesNoneFound()
        {
            var reply = Assert.Single(TestEnv.Run(Search + "samlId=8;kapcs=1;fromDate=2001-01-01;toDate=2001-12-31;"));
            Assert.Equal("401 ER-Nem található beutaló.", reply.Key + " " + reply.Value);
            Assert.Equal(0, TestEnv.Leaked);
        }

        [Fact]
        public void SearchUsesTheTechnicalUsersTicketWhenBothSwitchesAreOn()
        {
            // The ini text is restored in finally and setvars reread, so later tests see the
            // original settings.
            string saved = File.ReadAllText(TestEnv.IniPath);
            try
            {
                new IniFile(TestEnv.IniPath).Write("techUser", "true", "eeszt");
                vars.setvars();
                Exec("UPDATE dpshared.intezet SET techUser=1");
                // samlId 999 has no login, yet the search succeeds with empty text because the
                // technical user's ticket is used, as the NameID in vars.xs shows.
                Assert.Equal("", Assert.Single(TestEnv.Run(Search + "samlId=999;kapcs=1;fromDate=2024-01-01;toDate=2024-12-31;")).Value);
                Assert.Contains("<saml:NameID>Teszt Rendelo Intezet</saml:NameID>", vars.xs.saml);
            }
            finally
            {
                Exec("UPDATE dpshared.intezet SET techUser=0");
                File.WriteAllText(TestEnv.IniPath, saved);
                vars.setvars();
            }
        }

        [Fact]
        public void UpdateUploadsTheReferralAndAChangedOneChangesItAtEeszt()
        {
            Assert.Equal("402 OK-", TestEnv.Run("func=UpdateReferral;" + Local + "800;").Select(r => r.Key + " " + r.Value).Single());
            DataRow cyt = TestEnv.Rows("SELECT * FROM dpshared.cytbeu WHERE az=800")[0];
            Assert.Equal("True 1", cyt["eeuploaded"] + " " + TestEnv.Rows("SELECT platancyto FROM dpshared.eset WHERE az=800")[0][0]);
            Assert.Contains("Kardiológiai vizsgálatot kérek.", TestEnv.Store("beu"));

            // Changing the message and uploading again must keep the same eeid and replace the
            // stored text.
            Exec("UPDATE dpshared.cytbeu SET msg='Sürgős kardiológiai vizsgálatot kérek.' WHERE az=800");
            Assert.Equal("OK-", Assert.Single(TestEnv.Run("func=UpdateReferral;" + Local + "800;")).Value);
            Assert.Equal(cyt["eeid"], TestEnv.Rows("SELECT eeid FROM dpshared.cytbeu WHERE az=800")[0][0]);
            Assert.Contains("\"Sürgős kardiológiai vizsgálatot kérek.\"", TestEnv.Store("beu"));
            Assert.DoesNotContain("\"Kardiológiai vizsgálatot kérek.\"", TestEnv.Store("beu"));
        }

        [Fact]
        public void DeleteWithdrawsTheReferralAndRemovesTheLocalOne()
        {
            // Deletion removes the cytbeu row, sets platancyto back to 0 and takes the referral's
            // id out of the store.
            Assert.Equal("403 OK-", TestEnv.Run("func=BEU_deleteeBeutalo;" + Local + "801;").Select(r => r.Key + " " + r.Value).Single());
            Assert.Empty(TestEnv.Rows("SELECT * FROM dpshared.cytbeu WHERE az=801"));
            Assert.Equal("0", TestEnv.Rows("SELECT platancyto FROM dpshared.eset WHERE az=801")[0][0].ToString());
            Assert.DoesNotContain("\"2024000000104\"", TestEnv.Store("beu"));
        }

        [Fact]
        public void FailuresReplyErAndChangeNothing()
        {
            // samlId 99 has no stored ticket.
            Assert.StartsWith("ER-", Assert.Single(TestEnv.Run(Search + "samlId=99;kapcs=1;fromDate=2024-01-01;toDate=2024-12-31;")).Value);
            // kapcs 800 names a patient with no identifier filled in.
            Assert.Equal("ER-A betegnek egyetlen azonosítója sincs kitöltve!", Assert.Single(TestEnv.Run(Search + "samlId=8;kapcs=800;")).Value);
            var update = Assert.Single(TestEnv.Run("func=UpdateReferral;" + Local + "802;"));
            Assert.Equal("402 ER---A lekérdezés hibaleírást adott vissza: Az integrationId és a beutaló adatai kötelezőek code:BEU-003", update.Key + " " + update.Value);
            var delete = Assert.Single(TestEnv.Run("func=BEU_deleteeBeutalo;" + Local + "802;"));
            Assert.StartsWith("403 ER---A lekérdezés hibaleírást adott vissza: A beutaló azonosítója", delete.Key + " " + delete.Value);
            // The failed upload leaves row 802 marked as not uploaded.
            Assert.Equal("False", TestEnv.Rows("SELECT eeuploaded FROM dpshared.cytbeu WHERE az=802")[0][0].ToString());
        }
    }
}
