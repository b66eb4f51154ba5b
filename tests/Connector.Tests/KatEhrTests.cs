/*
 * Exercises the KAT event-entry and EHR document-list commands end to end. Each test sends a
 * semicolon-separated key=value message through TestEnv.Run, checks the numeric key and text value
 * of the replies, then reads back with TestEnv.Rows the rows the command wrote. The constructor
 * resets the environment, loads katehr.sql and logs in under samlId 7 before every test, so
 * messages carrying samlId 7 find a ticket while samlId 99 has none. TestEnv.Leaked is expected to
 * be zero after the failing paths.
 */
using System;
using System.Data;
using System.Linq;
using eeszt;
using Xunit;

namespace Connector.Tests
{
    public class KatEhrTests
    {
        /// <summary>
        /// Identity parts added to every KAT request; each ends with a semicolon, so the message
        /// can be built by plain concatenation.
        /// </summary>
        const string Who = "samlId=7;UserId=O12345;UserName=Dr. Teszt Orvos;ClientUserId=O12345;organizationId=X123456;organizationUnitId=R0001;";
        const string Event = "KAT-20250304-000117";
        /// <summary>
        /// Date range shared by every EHR list query; the documents expected in the list tests must
        /// fall inside it.
        /// </summary>
        const string Period = "fromDate=2025-01-01;toDate=2025-12-31;";

        public KatEhrTests()
        {
            TestEnv.Init();
            TestEnv.Sql("katehr.sql");
            // The login runs after the fixture load because the tests rely on samlId 7 holding a
            // ticket.
            TestEnv.Run("func=samlLogin;samlId=7;usr=O12345;pw=titok;otp=123456;");
        }


        [Fact]
        public void EventEntryStoresTheVersionAskedForWithItsSelfAssessmentAndClassification()
        {
            // eekataz picks the dptemp.eekat row that receives the event (az 700), and verzio
            // names the version to fetch; success is key 105 with an empty value.
            var reply = Assert.Single(TestEnv.Run("func=KAT_getEventEntry;" + Who + "breakGlass=false;eekataz=700;id=" + Event + ";verzio=1;"));
            Assert.Equal("105 ", reply.Key + " " + reply.Value);
            DataRow kat = TestEnv.Rows("SELECT * FROM dptemp.eekat WHERE az=700")[0];
            // ellatasVege stays DBNull for this version, while the V2 test expects a timestamp in
            // the same column.
            Assert.Equal(DBNull.Value, kat["ellatasVege"]);
            Assert.Equal("BEU-20250303-004512 U0710", kat["eBeutaloId"] + " " + kat["apolastIndokloFodiagnozis"]);
            Assert.StartsWith("<esemenyAdatok><covid19Onfelmero1>", kat["data"].ToString());
            Assert.Equal("1 Folyamatban", kat["mlelet_minosites_azon"] + " " + kat["mlelet_minosites_nev"]);
            // The self-assessment goes to a separate table linked by kapcs to the eekat az, and
            // exactly one such row must exist.
            DataRow onf = Assert.Single(TestEnv.Rows("SELECT * FROM dptemp.onvizsgalat WHERE kapcs=700"));
            Assert.Equal("Romlott 2025-03-02T08:00:00", onf["altalanosAllapotValtozasaJelentes"] + " " + onf["idopont"]);
        }

        [Fact]
        public void EventEntryV2StoresTheLatestVersion()
        {
            // V2 carries no verzio part.
            var reply = Assert.Single(TestEnv.Run("func=KAT_getEventEntryV2;" + Who + "breakGlass=false;eekataz=701;id=" + Event + ";"));
            Assert.Equal("105 ", reply.Key + " " + reply.Value);
            DataRow kat = TestEnv.Rows("SELECT * FROM dptemp.eekat WHERE az=701")[0];
            Assert.Equal(DateTime.Parse("2025-03-05T12:00:00Z"), kat["ellatasVege"]);
            Assert.Equal("Otthonába távozott", kat["paciensTovabbiSorsa"]);
            Assert.Equal("Nem változott", Assert.Single(TestEnv.Rows("SELECT * FROM dptemp.onvizsgalat WHERE kapcs=701"))["altalanosAllapotValtozasaJelentes"]);
        }

        [Fact]
        public void AnEventWithoutSelfAssessmentOrDataStoresWhatItHasAndClosesItsConnection()
        {
            // Event and target row shared by the calls below; only the version part or the
            // function changes.
            const string Other = "breakGlass=false;eekataz=703;id=KAT-20250610-000342;";
            var reply = Assert.Single(TestEnv.Run("func=KAT_getEventEntry;" + Who + Other + "verzio=1;"));
            Assert.Equal("105 ", reply.Key + " " + reply.Value);
            DataRow kat = TestEnv.Rows("SELECT * FROM dptemp.eekat WHERE az=703")[0];
            Assert.Equal("2 Negatív", kat["mlelet_minosites_azon"] + " " + kat["mlelet_minosites_nev"]);
            Assert.Empty(TestEnv.Rows("SELECT * FROM dptemp.onvizsgalat WHERE kapcs=703"));
            // Version 2 and the V2 call both answer with an empty value for this event, and Leaked
            // is checked after each of them.
            Assert.Equal("", Assert.Single(TestEnv.Run("func=KAT_getEventEntry;" + Who + Other + "verzio=2;")).Value);
            Assert.Equal(0, TestEnv.Leaked);
            Assert.Equal("", Assert.Single(TestEnv.Run("func=KAT_getEventEntryV2;" + Who + Other)).Value);
            Assert.Equal(0, TestEnv.Leaked);
            // The diagnosis stored by the first call must survive the later failing calls.
            Assert.Equal("J0690", TestEnv.Rows("SELECT * FROM dptemp.eekat WHERE az=703")[0]["apolastIndokloFodiagnozis"]);
        }

        [Fact]
        public void DocumentListReplacesThePatientsStoredListWithTheDocumentsOfThePeriod()
        {
            // kapcs chooses the patient whose dpshared.eeEhr rows are replaced; success is key 301
            // with value OK-.
            var reply = Assert.Single(TestEnv.Run("func=EHR_getDocumentListV2;samlId=7;users_az=1;r_az=1;kapcs=700;" + Period));
            Assert.Equal("301 OK-", reply.Key + " " + reply.Value);
            // Ordering by tS makes the id sequence fixed for the comparison.
            DataRow[] docs = TestEnv.Rows("SELECT * FROM dpshared.eeEhr WHERE kapcs=700 ORDER BY tS");
            Assert.Equal(new[] { "EHR-3b7d9e10-0001", "EHR-3b7d9e10-0002" }, docs.Select(d => d["id"].ToString()));
            Assert.Equal(DateTime.Parse("2025-06-10T10:45:00Z"), docs[0]["tS"]);
            Assert.Equal(DateTime.Parse("2025-06-10T10:00:00Z"), docs[0]["admTs"]);
        }

        [Fact]
        public void APatientWithoutDocumentsGetsTheNoneTextAndAnEmptyList()
        {
            var reply = Assert.Single(TestEnv.Run("func=EHR_getDocumentListV2;samlId=7;users_az=1;r_az=1;kapcs=701;" + Period));
            // The fixture's earlier row for kapcs 701 (seen in the ticket test) is gone, so an
            // empty result still replaces the list.
            Assert.Equal("OK-A lekérdezés nem adott vissza egyetlen dokumentumot sem! ", reply.Value);
            Assert.Empty(TestEnv.Rows("SELECT * FROM dpshared.eeEhr WHERE kapcs=701"));
        }

        [Fact]
        public void ADocumentThatCannotBeStoredKeepsTheStoredList()
        {
            var reply = Assert.Single(TestEnv.Run("func=EHR_getDocumentListV2;samlId=7;users_az=1;r_az=1;kapcs=702;" + Period));
            // Key 301 with an ER- value marks the failure, and the single old row must still be
            // there.
            Assert.StartsWith("301 ER-", reply.Key + " " + reply.Value);
            Assert.Equal(0, TestEnv.Leaked);
            Assert.Equal("EHR-regi", Assert.Single(TestEnv.Rows("SELECT * FROM dpshared.eeEhr WHERE kapcs=702"))["id"]);
        }

        [Fact]
        public void AnUnknownEventOrVersionAnswersTheEesztErrorAndLeavesTheRow()
        {
            // verzio 9 is a version the fixture lacks; two replies come back: the error text
            // quoting the event id and version, then an empty one.
            var v1 = TestEnv.Run("func=KAT_getEventEntry;" + Who + "eekataz=702;id=" + Event + ";verzio=9;");
            Assert.Equal(new[] { "ER---A lekérdezés hibaleírást adott vissza: A keresett esemény nem található (EESZT azonosító: "
                + Event + ", verzió: 9) code:KAT-404", "" }, v1.Select(r => r.Value));
            Assert.StartsWith("ER---", TestEnv.Run("func=KAT_getEventEntryV2;" + Who + "eekataz=702;id=KAT-NINCS;")[0].Value);
            // beutaloOsztaly keeps its fixture value, so neither failing call touched row 702.
            Assert.Equal("régi", TestEnv.Rows("SELECT * FROM dptemp.eekat WHERE az=702")[0]["beutaloOsztaly"]);
        }

        [Fact]
        public void WithoutATicketNothingIsAskedAndTheStoredListStays()
        {
            // samlId 99 was never logged in, so both commands answer ER- and the 701 list keeps
            // its fixture row.
            Assert.StartsWith("ER-", TestEnv.Run("func=KAT_getEventEntry;samlId=99;eekataz=702;id=" + Event + ";")[0].Value);
            Assert.StartsWith("ER-", Assert.Single(TestEnv.Run("func=EHR_getDocumentListV2;samlId=99;kapcs=701;" + Period)).Value);
            Assert.Equal("EHR-regi", Assert.Single(TestEnv.Rows("SELECT * FROM dpshared.eeEhr WHERE kapcs=701"))["id"]);
        }
    }
}
