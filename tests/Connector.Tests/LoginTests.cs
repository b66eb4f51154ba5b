/*
 * Checks the login commands that store a ticket per samlId in vars, the logout that removes it,
 * and the X509 ticket and request signing. The one-time-code and mobile-token logins go through
 * TestEnv.Run and are read back with vars.findSaml. The X509 tests call the command thread and
 * SignHelper directly after TestEnv.Init.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using eeszt;
using Xunit;

namespace Connector.Tests
{
    public class LoginTests
    {
        /// <summary>
        /// Public so other tests can reuse a password plus one-time-code login under samlId 1.
        /// </summary>
        public const string OtpLogin = "func=samlLogin;samlId=1;usr=O12345;pw=titok;otp=123456;";

        [Fact]
        public void OtpLoginStoresATicketUnderTheSamlId()
        {
            var replies = TestEnv.Run(OtpLogin);
            Assert.Equal("OK-", Assert.Single(replies).Value);
            Assert.Contains("<saml:NameID>O12345</saml:NameID>", vars.findSaml(1).saml);
            Assert.NotNull(vars.findSaml(1).privateCert);
        }

        [Theory]
        [InlineData("False", 3)]
        [InlineData("True", 4)]
        public void MobileTokenLoginStoresATicket(string spSite, int samlId)
        {
            // Each case uses its own samlId, so the two runs never read each other's ticket.
            var replies = TestEnv.Run("func=samlLogin;samlId=" + samlId + ";usr=O12345;motp=998877;spSite=" + spSite + ";");
            Assert.Equal("OK-", Assert.Single(replies).Value);
            Assert.Contains("O12345", vars.findSaml(samlId).saml);
        }

        [Fact]
        public void AnEmptyOneTimeCodeIsRefusedWithTheStsFault()
        {
            var replies = TestEnv.Run("func=samlLogin;samlId=2;usr=O12345;pw=titok;otp=;");
            Assert.StartsWith("ER-Hiányzó egyszer használatos jelszó", Assert.Single(replies).Value);
            // A refused login leaves no ticket under its samlId.
            Assert.Null(vars.findSaml(2));
        }

        [Fact]
        public void LogoutRemovesTheTicket()
        {
            TestEnv.Run("func=samlLogin;samlId=5;usr=O12345;motp=1;");
            Assert.NotNull(vars.findSaml(5));
            Assert.Equal("OK-", Assert.Single(TestEnv.Run("func=samlLogout;samlId=5;")).Value);
            Assert.Null(vars.findSaml(5));
            // A second logout for the same samlId answers ER- because the ticket is already gone.
            Assert.StartsWith("ER-", Assert.Single(TestEnv.Run("func=samlLogout;samlId=5;")).Value);
        }

        [Fact]
        public void X509TicketIsIssuedForTheInstitutionCertificate()
        {
            TestEnv.Init();
            // A fresh samls object means the assertions see only what getSamlWithX509 writes.
            vars.xs = new samls();
            lorrotro.eesztCommandThread.getSamlWithX509();
            Assert.Contains("<saml:NameID>Teszt Rendelo Intezet</saml:NameID>", vars.xs.saml);
            Assert.Equal(vars.techuserCert, vars.xs.privateCert);
        }

        [Fact]
        public void TheX509RequestSignatureVerifiesAndBreaksWhenTheBodyChanges()
        {
            TestEnv.Init();
            lorrotro.eesztCommandThread.getSamlWithX509();
            X509Certificate2 cert = vars.techuserCert;
            XmlDocument doc = new XmlDocument();
            // PreserveWhitespace keeps the text exactly as it is signed; reformatting would change
            // the canonical form that the digests cover.
            doc.PreserveWhitespace = true;
            doc.LoadXml("<soap:Envelope xmlns:soap=\"" + Helper.soapNs + "\" xmlns:wsu=\"" + Helper.wsuNs + "\"><soap:Header><wsse:Security xmlns:wsse=\"" + Helper.wsseNs + "\">"
                + "<wsu:Timestamp wsu:Id=\"TS-1\"><wsu:Created>2026-01-01T00:00:00.000Z</wsu:Created></wsu:Timestamp>"
                + "<wsse:BinarySecurityToken wsu:Id=\"X509-1\">" + Helper.CertToBase64String(cert) + "</wsse:BinarySecurityToken>"
                + "</wsse:Security></soap:Header><soap:Body wsu:Id=\"id-1\"><x>kérés</x></soap:Body></soap:Envelope>");
            // The three references are the wsu:Id values that the envelope gives the body, the
            // timestamp and the token.
            doc = SignHelper.SignMessage(doc, cert, "#id-1", "#TS-1", "#X509-1");
            Assert.NotNull(doc.GetElementsByTagName("ds:SignatureValue").Item(0));

            XmlDocument signed = new XmlDocument();
            signed.PreserveWhitespace = true;
            // Verification runs on a fresh parse of the signed text, as a receiver would see it.
            signed.LoadXml(doc.OuterXml);
            Assert.True(SignHelper.CheckSignature(signed, cert));

            // Changing the body text after signing must make the check fail.
            signed.GetElementsByTagName("x").Item(0).InnerText = "más";
            Assert.False(SignHelper.CheckSignature(signed, cert));
        }
    }
}
