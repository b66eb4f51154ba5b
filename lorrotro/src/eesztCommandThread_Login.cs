using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using eeszt;

namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// Writes a handler's failure to the error log with the identifiers of the organization
        /// and the user it ran for.
        /// </summary>
        public static void sendError(string function, string message, string browser, string organisaton, string userId)
        {
            errorLog.writeError(function, message + " (browser: " + browser + ", organisaton: " + organisaton + ", userId: " + userId + ")");
        }

        /// <summary>
        /// The program's own folder, where the installer puts the viewer.
        /// </summary>
        public static string getNordebexStartupDir(string wTitle)
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Starts the viewer with the arguments and brings its window to the front.
        /// </summary>
        public static void startSpvInForeground(string exe, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetDirectoryName(exe) });
            p.WaitForInputIdle(5000);
            cdHandler.SetForegroundWindow(p.MainWindowHandle);
        }

        /// <summary>
        /// Logs a user in and stores the SAML ticket under the message's samlId: with usr, pw and
        /// otp through the one-time code STS, with usr and motp through the mobile token STS (the
        /// SP SSO endpoint when spSite=True). The institution's certificate opens the TLS session.
        /// Replies 101 "OK-" or "ER-" and the reason.
        /// </summary>
        public static void samlLogin(string msg)
        {
            string wTitle = getStringParam(msg, "wTitle");
            try
            {
                int samlId = int.Parse(getStringParam(msg, "samlId"));
                string usr = getStringParam(msg, "usr").Trim();
                string motp = getStringParam(msg, "motp");
                DataRow cert = institutionCertificate();
                bool ok;
                string ticket, error;
                X509Certificate2 privateCert;
                if (motp != "")
                {
                    bool spSite = getStringParam(msg, "spSite") == "True";
                    samlMOTPRequest r = new samlMOTPRequest(Helper.geturi(spSite ? "SP_SSO" : "msaml"), usr, motp.Trim(), ref cert, spSite);
                    ok = r.getSamlTicket(); ticket = r.samlTicket; error = r.errorMessage; privateCert = r.cert;
                }
                else
                {
                    samlOTPRequest r = new samlOTPRequest(Helper.geturi("saml"), usr, getStringParam(msg, "pw").Trim(), getStringParam(msg, "otp").Trim(), ref cert);
                    ok = r.getSamlTicket(); ticket = r.samlTicket; error = r.errorMessage; privateCert = r.cert;
                }
                if (!ok)
                {
                    cdHandler.sendCdMessage(wTitle, 101, "ER-" + error);
                    return;
                }
                vars.deleteSaml(samlId);
                vars.samlTickets.Add(new samls { samlId = samlId, saml = ticket, privateCert = privateCert });
                cdHandler.sendCdMessage(wTitle, 101, "OK-");
            }
            catch (Exception e)
            {
                cdHandler.sendCdMessage(wTitle, 101, "ER-" + e.Message);
            }
        }

        /// <summary>
        /// Drops the ticket stored under the message's samlId. Replies 102 "OK-", or "ER-" when
        /// there was none.
        /// </summary>
        public static void samlLogout(string msg)
        {
            string wTitle = getStringParam(msg, "wTitle");
            int samlId;
            if (int.TryParse(getStringParam(msg, "samlId"), out samlId) && vars.deleteSaml(samlId))
                cdHandler.sendCdMessage(wTitle, 102, "OK-");
            else
                cdHandler.sendCdMessage(wTitle, 102, "ER-Nincs ilyen SAML tiket.");
        }

        /// <summary>
        /// Gets the technical user's ticket into vars.xs from the X.509 STS: the request carries
        /// the institution's certificate and is signed with its key.
        /// </summary>
        public static void getSamlWithX509()
        {
            DataRow row = institutionCertificate();
            vars.techuserCert = new X509Certificate2((byte[])row["privateCert"], row["privateCertPw"].ToString(), X509KeyStorageFlags.Exportable);
            vars.SigningKey = vars.techuserCert.PrivateKey;
            string idBody = "id-" + Guid.NewGuid().ToString("N"), idTs = "TS-" + Guid.NewGuid().ToString("N"), idX509 = "X509-" + Guid.NewGuid().ToString("N");
            DateTime now = DateTime.UtcNow;
            XmlDocument req = new XmlDocument();
            req.LoadXml("<soap:Envelope xmlns:soap=\"" + Helper.soapNs + "\" xmlns:ns=\"" + Helper.wstNs + "\" xmlns:wsu=\"" + Helper.wsuNs + "\">"
                + "<soap:Header><wsse:Security xmlns:wsse=\"" + Helper.wsseNs + "\">"
                + "<wsu:Timestamp wsu:Id=\"" + idTs + "\"><wsu:Created>" + now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "</wsu:Created><wsu:Expires>" + now.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "</wsu:Expires></wsu:Timestamp>"
                + "<wsse:BinarySecurityToken EncodingType=\"" + Helper.base64BinaryValue + "\" ValueType=\"" + Helper.x509v3Value + "\" wsu:Id=\"" + idX509 + "\">" + Helper.CertToBase64String(vars.techuserCert) + "</wsse:BinarySecurityToken>"
                + "</wsse:Security></soap:Header><soap:Body wsu:Id=\"" + idBody + "\"><ns:RequestSecurityToken><ns:TokenType>" + Helper.samlv2Value + "</ns:TokenType>"
                + "<ns:RequestType>" + Helper.issueValue + "</ns:RequestType></ns:RequestSecurityToken></soap:Body></soap:Envelope>");
            req = SignHelper.SignMessage(req, vars.techuserCert, "#" + idBody, "#" + idTs, "#" + idX509);
            XmlDocument resp = doRequest.getResponse(null, Helper.geturi("saml_X509"), vars.techuserCert, req, "saml_X509", 20000);
            XmlElement assertion = (XmlElement)resp.GetElementsByTagName("saml:Assertion").Item(0);
            if (assertion == null) throw new Exception("X.509 SAML tiket kérés sikertelen: " + resp.InnerText.Trim());
            vars.xs = new samls { samlId = 0, saml = assertion.OuterXml, privateCert = vars.techuserCert };
        }

        /// <summary>
        /// The institution's certificate row (privateCert PKCS#12 bytes, privateCertPw).
        /// </summary>
        static DataRow institutionCertificate()
        {
            myConn mc = new myConn("mc1");
            if (!mc.active) throw new Exception(mc.errorString);
            DataRow row = new getMyData("SELECT privateCert, privateCertPw FROM intezet", mc.mc).dt.Rows[0];
            mc.Close();
            return row;
        }
    }
}
