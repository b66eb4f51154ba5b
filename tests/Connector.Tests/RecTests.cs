/*
 * Tests for the prescription handlers, each sent as a command string through TestEnv.Run. Each
 * test logs in and reloads rec.sql first. The Add helper sends REC_addPrescription for one elozo
 * row by IND and reads the eeid that the handler stored on that row. The tests then check several
 * things: the single reply's code and text, the columns written to elozo and dptemp.eerec, the ids
 * kept in the "rec" store file, and that TestEnv.Leaked is zero after a command.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using eeszt;
using Xunit;

namespace Connector.Tests
{
    public class RecTests
    {
        /// <summary>
        /// Spliced in right after a func=...; for the detail commands, so the samlId and
        /// user/organisation fields come before EESZTID.
        /// </summary>
        const string Header = "samlId=1;UserId=O12345;UserName=O12345;ClientUserId=O12345;organizationId=X123456;organizationName=X123456;organizationUnitId=R0001;organizationUnitName=R0001;";
        /// <summary>
        /// Ends with "id=", so callers append an eeid and the closing ";" themselves, plus any
        /// extra flags after it.
        /// </summary>
        const string Delete = "func=REC_deletePrescription;samlId=1;eeUser=O12345;pecset=12345;euszolgaz=X123456;r_azon=R0001;lekerdezoId=12345;intezmenyId=123456;subSystem=HIS;id=";
        /// <summary>
        /// Has no samlId or idoszakKezdete; each search test appends both, and the two search tests
        /// differ only in idoszakKezdete.
        /// </summary>
        const string Search = "func=REC_searchPrescriptionByPatient;kapcs=500;idoszakHossza=30;users_az=1;r_az=1;";

        /// <summary>
        /// xUnit builds a new instance for every Fact, so this runs before each test. Run comes
        /// first because it calls Init, which sets the settings and loads base.sql before rec.sql
        /// is run on the same connection setup.
        /// </summary>
        public RecTests()
        {
            TestEnv.Run(LoginTests.OtpLogin);
            TestEnv.Sql("rec.sql");
        }

        /// <summary>
        /// Returns null when there are no rows; callers index the result at once, so a missing row
        /// fails as a NullReferenceException.
        /// </summary>
        static DataRow Row(string sql)
        {
            DataRow[] rows = TestEnv.Rows(sql);
            return rows.Length > 0 ? rows[0] : null;
        }

        /// <summary>
        /// Asserts the add sends no reply. It then returns eeid as text, which is "" when the
        /// column is DBNull, as in the failed-upload test.
        /// </summary>
        static string Add(int ind, string samlId = "1")
        {
            Assert.Empty(TestEnv.Run("func=REC_addPrescription;elozo_az=" + ind + ";samlId=" + samlId + ";eeUser=O12345;pecset=12345;orvosNeve=Dr. Teszt Orvos;euszolgaz=X123456;r_azon=R0001;r_neve=Teszt Rendelő;r_cim=Budapest;r_tel=+3611234567;subSystem=HIS;"));
            // Safe to read right away because Run joins the handler thread before returning.
            return Row("SELECT eeid FROM elozo WHERE IND=" + ind)["eeid"].ToString();
        }

        /// <summary>
        /// Re-reads the file on each access, so it reflects the latest write.
        /// </summary>
        static string Store { get { return TestEnv.Store("rec"); } }

        /// <summary>
        /// Builds the same pair type that Run returns, so one Assert.Equal checks the code and the
        /// text together.
        /// </summary>
        static KeyValuePair<long, string> Reply(long code, string text) { return new KeyValuePair<long, string>(code, text); }

        [Fact]
        public void AddStoresTheIdsOfAPrescriptionAndOfARepeatingOne()
        {
            string id = Add(500);
            DataRow single = Row("SELECT * FROM elozo WHERE IND=500");
            Assert.Equal("1", single["eeup"].ToString());
            // Compared without ToString, so this passes only if eeversion reads back as a string.
            Assert.Equal("1", single["eeversion"]);
            Assert.NotEqual(System.DBNull.Value, single["eeProcessed"]);
            Add(501);
            DataRow multi = Row("SELECT * FROM elozo WHERE IND=501");
            // The repeating prescription 501 must share the eeCsoportId of 500.
            Assert.Equal(single["eeCsoportId"], multi["eeCsoportId"]);
            var ids = new HashSet<string> { id, multi["eeid"].ToString(), multi["eeid2"].ToString(), multi["eeid3"].ToString() };
            // A count of 4 proves that eeid of 500 and the three ids of 501 are all distinct.
            Assert.Equal(4, ids.Count);
            // Quoted so that an id which is a prefix of another id cannot match by accident.
            foreach (string i in ids) Assert.Contains("\"" + i + "\"", Store);
        }

        [Fact]
        public void DeleteAnswers202AndTheServiceNoLongerHoldsIt()
        {
            string id = Add(500);
            Assert.Equal(Reply(202, ""), Assert.Single(TestEnv.Run(Delete + id + ";")));
            Assert.Equal("1", Row("SELECT eedeleted FROM elozo WHERE IND=500")["eedeleted"].ToString());
            Assert.DoesNotContain(id, Store);
        }

        [Fact]
        public void BcpDeleteGoesToTheSpEndpointAndASecondOneIsRecordedAsFinal()
        {
            string id = Add(500);
            // The flags follow the id's closing ";", so they parse as separate fields.
            Assert.Equal(Reply(202, ""), Assert.Single(TestEnv.Run(Delete + id + ";useSp=1;bcpMode=1;")));
            Assert.DoesNotContain(id, Store);
            // The second delete of the same id sends no reply. Instead the row gets deleteError 1
            // and a message starting with "SP BCP SOAP Fault".
            Assert.Empty(TestEnv.Run(Delete + id + ";useSp=1;bcpMode=1;"));
            DataRow r = Row("SELECT * FROM elozo WHERE IND=500");
            Assert.Equal("1", r["deleteError"].ToString());
            Assert.StartsWith("SP BCP SOAP Fault", r["deleteErrorMessage"].ToString());
        }

        [Fact]
        public void SearchFillsEerecWithThePatientsPrescriptions()
        {
            string id = Add(500);
            // Only the period start differs from the empty-period test below; here the reply text
            // is just "OK-".
            Assert.Equal(Reply(203, "OK-"), Assert.Single(TestEnv.Run(Search + "samlId=1;idoszakKezdete=2026-03-01;")));
            Assert.Equal(0, TestEnv.Leaked);
            DataRow r = Row("SELECT * FROM dptemp.eerec WHERE id='" + id + "'");
            Assert.Equal("Metformin 500 mg", r["termekNev"]);
            Assert.Equal("Dr. Teszt Orvos", r["feliroOrvos"]);
            // kapcs=500 from the Search constant is copied into the eerec row.
            Assert.Equal("500", r["kapcs"].ToString());
        }

        [Fact]
        public void ASearchOfAnEmptyPeriodSaysThereIsNone()
        {
            Add(500);
            // The expected text keeps its trailing space, and no eerec rows may be written.
            Assert.Equal(Reply(203, "OK-A megadott időszakban nem található felírt vény. "), Assert.Single(TestEnv.Run(Search + "samlId=1;idoszakKezdete=2025-03-01;")));
            Assert.Equal(0, TestEnv.Leaked);
            Assert.Equal("0", Row("SELECT COUNT(*) n FROM dptemp.eerec")["n"].ToString());
        }

        [Fact]
        public void DetailAnswers204()
        {
            Assert.Equal(Reply(204, ""), Assert.Single(TestEnv.Run("func=REC_getPrescriptionDetail;" + Header + "EESZTID=" + Add(500) + ";")));
        }

        [Fact]
        public void DetailExtFillsTheEerecRow()
        {
            // eerec_az=500 picks the existing eerec row with az=500 to be filled; the reply code
            // is 205.
            Assert.Equal(Reply(205, ""), Assert.Single(TestEnv.Run("func=REC_getPrescriptionDetailExt;" + Header + "eerec_az=500;users_az=1;r_az=1;EESZTID=" + Add(500) + ";")));
            Assert.Equal(0, TestEnv.Leaked);
            DataRow r = Row("SELECT * FROM dptemp.eerec WHERE az=500");
            Assert.Equal("Metformin 500 mg 60x", r["gyogyszerTermekLeiras"]);
            Assert.Equal("Cukorbetegség", r["diagnozisMegnevezes"]);
            Assert.Equal("K500500", r["kozgyogyIgazolvanySzama"]);
            Assert.Equal("54321", r["szakorvosiJavaslatotKiallitoOrvosId"]);
        }

        [Fact]
        public void DetailExtRevFillsDrugAndDiagnosisWithoutAReply()
        {
            // Uses the repeating prescription 501 and expects no reply at all.
            Assert.Empty(TestEnv.Run("func=REC_getPrescriptionDetailExtRev;" + Header + "eerec_az=500;EESZTID=" + Add(501) + ";"));
            DataRow r = Row("SELECT * FROM dptemp.eerec WHERE az=500");
            Assert.Equal("Enalapril 10 mg 30x", r["gyogyszerTermekLeiras"]);
            Assert.Equal("Magas vérnyomás", r["diagnozisMegnevezes"]);
        }

        [Fact]
        public void WithoutATicketAddStoresTheErrorOnTheRow()
        {
            // With samlId 99 the add stores no eeid, and it leaves a non-empty eeUpMessage on the
            // row.
            Assert.Equal("", Add(500, "99"));
            Assert.NotEqual("", Row("SELECT eeUpMessage FROM elozo WHERE IND=500")["eeUpMessage"].ToString());
        }

        [Fact]
        public void AFailedRequestAnswersTheServicesError()
        {
            // EESZTID 1999 was never added, so the handler replies 206 with the service's error
            // text.
            var reply = Assert.Single(TestEnv.Run("func=REC_getPrescriptionDetailExtRev;" + Header + "eerec_az=500;EESZTID=1999;"));
            Assert.Equal(206, reply.Key);
            Assert.StartsWith("ER---A lekérdezés hibaleírást adott vissza: A megadott recept nem található", reply.Value);
        }
    }
}
