/*
 * Tests the GYSE prescription handlers end to end. The constructor logs in and loads gyse.sql, and
 * Create uploads a prescription from an elozo row and reads back its eeid. Each test checks the
 * reply codes (222 for search by patient, 223 for search by id, 202 for delete), the eeGYSE,
 * eeGYSETTT and elozo rows, and the JSON that TestEnv.Store("gyse") returns.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using eeszt;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Connector.Tests
{
    public class GyseTests
    {
        const string Who = "samlId=1;users_az=1;rendelo_az=1;";
        const string Search = "func=GYSE_prescriptionSearchByPatient;" + Who + "AZ_TIP=1;TAJ=600000008;kapcs=600;active=true;";
        const string March = "startDate=2026-03-01;endDate=2026-03-31;";

        public GyseTests()
        {
            TestEnv.Run(LoginTests.OtpLogin);
            TestEnv.Sql("gyse.sql");
        }


        static DataRow Elozo(int ind) { return TestEnv.Rows("SELECT * FROM elozo WHERE IND=" + ind)[0]; }

        /// <summary>
        /// A successful create sends no reply; the prescription id is then read from the row's
        /// eeid.
        /// </summary>
        static string Create(int ind)
        {
            Assert.Empty(TestEnv.Run("func=GYSE_prescriptionCreate;elozo_az=" + ind + ";" + Who));
            return Elozo(ind)["eeid"].ToString();
        }

        /// <summary>
        /// Returns null when the store holds no prescription under the id, which the delete test
        /// relies on.
        /// </summary>
        static JToken Stored(string id)
        {
            return JObject.Parse(TestEnv.Store("gyse"))["prescriptions"][id];
        }

        static KeyValuePair<long, string> Reply(long code, string text) { return new KeyValuePair<long, string>(code, text); }

        [Fact]
        public void CreateStoresTheIdsOfAOneAndAThreeProductPrescription()
        {
            // Row 600 holds a one-product prescription and row 601 a three-product one.
            string one = Create(600), three = Create(601);
            Assert.Equal(0, TestEnv.Leaked);
            DataRow r = Elozo(601);
            Assert.Equal("1", r["eeup"].ToString());
            Assert.StartsWith("27", three);
            // The integrationId begins X123456_HIS_GYS_ and ends with the row number padded to 13
            // digits: 601 gives 0000000000601.
            Assert.Equal("X123456_HIS_GYS_0000000000601", r["integrationId"]);
            Assert.Single(Stored(one)["products"]);
            Assert.Equal(3, Stored(three)["products"].Count());
            Assert.Equal("F", Stored(one)["gender"].ToString());
            Assert.Contains("<preliminaryApproval><neakApprovalNumber>NEAK-600</neakApprovalNumber><validFrom>2026-03-10</validFrom><validTo>2026-06-10</validTo>", Stored(one)["xml"].ToString());
        }

        [Fact]
        public void SearchByPatientFillsTheRowsAndAnEmptyPeriodClearsThem()
        {
            string one = Create(600), three = Create(601);
            Assert.Equal(Reply(222, "OK-"), Assert.Single(TestEnv.Run(Search + March)));
            Assert.Equal(0, TestEnv.Leaked);
            DataRow r = TestEnv.Rows("SELECT * FROM eeGYSE WHERE kapcs=600 AND prescriptionId='" + three + "'")[0];
            Assert.Equal("Sztómazsák", r["productName"]);
            Assert.Equal("O12345", r["userId"]);
            // The three products are child rows whose kapcs is the eeGYSE row's az.
            Assert.Equal(3, TestEnv.Rows("SELECT * FROM eeGYSETTT WHERE kapcs=" + r["az"]).Length);
            Assert.Equal("Járókeret", TestEnv.Rows("SELECT * FROM eeGYSE WHERE prescriptionId='" + one + "'")[0]["productName"]);
            // A search over a period with no prescriptions still replies OK- and deletes the
            // patient's earlier rows.
            Assert.Equal(Reply(222, "OK-A megadott időszakban nem található felírt vény. "), Assert.Single(TestEnv.Run(Search + "startDate=2020-01-01;endDate=2020-01-31;")));
            Assert.Empty(TestEnv.Rows("SELECT az FROM eeGYSE WHERE kapcs=600"));
        }

        [Fact]
        public void SearchByIdFillsTheDetailsAndTheProducts()
        {
            string three = Create(601);
            TestEnv.Run(Search + March);
            // The az comes from the rows the search by patient just wrote.
            object az = TestEnv.Rows("SELECT az FROM eeGYSE WHERE prescriptionId='" + three + "'")[0]["az"];
            Assert.Equal(Reply(223, "OK-"), Assert.Single(TestEnv.Run("func=GYSE_prescriptionSearchById;" + Who + "id=" + three + ";eegyse_az=" + az + ";")));
            Assert.Equal(0, TestEnv.Leaked);
            DataRow r = TestEnv.Rows("SELECT * FROM eeGYSE WHERE az=" + az)[0];
            Assert.Equal("1", r["queried"].ToString());
            Assert.Equal("GYSE/több termék", r["productType_name"]);
            Assert.Equal("1 nap: 2X1", r["usageDescription"]);
            Assert.Equal(true, r["custommade"]);
            var amounts = TestEnv.Rows("SELECT amount FROM eeGYSETTT WHERE kapcs=" + az + " ORDER BY productName").Select(p => p["amount"]);
            // Amounts are compared as text, ordered by product name.
            Assert.Equal(new object[] { "10", "2", "30" }, amounts);
        }

        [Fact]
        public void DeleteAnswers202AndTheServiceNoLongerHoldsIt()
        {
            string id = Create(600);
            // Delete replies 202 with no text, marks the row deleted and removes the id from the
            // store.
            Assert.Equal(Reply(202, ""), Assert.Single(TestEnv.Run("func=GYSE_prescriptionDelete;" + Who + "id=" + id + ";eedeletereason=Téves felírás;")));
            Assert.Equal("1", Elozo(600)["eedeleted"].ToString());
            Assert.Null(Stored(id));
        }

        [Fact]
        public void AMissingPracticeRowAnswersEr()
        {
            // rendelo_az 699 has no practice row.
            Assert.StartsWith("ER-", Assert.Single(TestEnv.Run("func=GYSE_prescriptionSearchById;samlId=1;users_az=1;rendelo_az=699;id=1;eegyse_az=0;")).Value);
        }

        [Fact]
        public void ARefusedDeleteIsRecordedOnTheRow()
        {
            // A refused delete sends no reply; the error is recorded on row 603 instead.
            Assert.Empty(TestEnv.Run("func=GYSE_prescriptionDelete;" + Who + "id=279999999999;eedeletereason=Téves felírás;"));
            DataRow r = Elozo(603);
            Assert.Equal("1", r["deleteError"].ToString());
            Assert.Equal("SP eGYSE törlés sikertelen: EGYSE-404: A megadott vény nem található: 279999999999", r["deleteErrorMessage"]);
        }

        [Fact]
        public void ASeveralProductPrescriptionWithoutProductsIsRefused()
        {
            // Without products no id is stored, and the reason lands in eeUpMessage.
            Assert.Equal("", Create(602));
            Assert.Contains("A vényen nincs termék", Elozo(602)["eeUpMessage"].ToString());
        }
    }
}
