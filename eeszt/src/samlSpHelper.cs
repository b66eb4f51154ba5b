/*
 * Builds SOAP 1.2 login requests for an SSO service and pulls either a SAML assertion or a fault
 * message out of its replies. ParseSamlResponse first runs the shared fault lookup in
 * GetSoapFaultMessage and throws with any text found; otherwise it returns the first assertion as
 * XML. GetFaultMessage exposes the same lookup without throwing. Each builder returns a new
 * document with whitespace preserved, an empty header and a single request element in the body; no
 * state is kept between calls.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;

namespace eeszt
{
    static class samlSpHelper
    {
        /// <summary>
        /// Returns true only when an assertion is found and throws in every other case, so callers
        /// never receive false. samlTicket holds the outer XML of the first match, tags included.
        /// </summary>
        public static bool ParseSamlResponse(XmlDocument resp, out string samlTicket)
        {
            string soapFault = GetSoapFaultMessage(resp);
            if (soapFault != null)
                throw new Exception(soapFault);

            // GetElementsByTagName matches the qualified name literally, so an assertion written
            // with another prefix, such as saml2:Assertion, is not found and the method throws.
            XmlNodeList assertions = resp.GetElementsByTagName("saml:Assertion");
            if (assertions.Count == 0)
                throw new Exception("SP SSO válasz nem tartalmaz SAML Assertion-t");

            samlTicket = ((XmlElement)assertions.Item(0)).OuterXml;
            return true;
        }

        /// <summary>
        /// Returns null when no fault text is found, so a caller can inspect a response without the
        /// exception that ParseSamlResponse throws.
        /// </summary>
        public static string GetFaultMessage(XmlDocument resp)
        {
            return GetSoapFaultMessage(resp);
        }

        /// <summary>
        /// Tries several sources in a fixed order and returns the first non-blank text, trimmed.
        /// Returns null if none yields text.
        /// </summary>
        private static string GetSoapFaultMessage(XmlDocument resp)
        {
            // A SamlFault element anywhere in the document takes priority over any SOAP fault.
            XmlNodeList samlFaults = resp.GetElementsByTagName("SamlFault");
            if (samlFaults.Count > 0 && !string.IsNullOrWhiteSpace(samlFaults[0].InnerText))
                return samlFaults[0].InnerText.Trim();

            // Names are tried in this order. A matching fault whose text is all blank lets the
            // loop go on to the next name. The plain "Fault" matches only unprefixed elements.
            string[] faultNames = { "soap:Fault", "env:Fault", "Fault" };
            foreach (string name in faultNames)
            {
                XmlNodeList faults = resp.GetElementsByTagName(name);
                if (faults.Count == 0)
                    continue;

                XmlNode fault = faults[0];
                // local-name() ignores the prefix, so a Text element is found whatever prefix it
                // uses. Only the first Text element is read.
                XmlNodeList textNodes = fault.SelectNodes(".//*[local-name()='Text']");
                if (textNodes != null && textNodes.Count > 0 && !string.IsNullOrWhiteSpace(textNodes[0].InnerText))
                    return textNodes[0].InnerText.Trim();

                // These lookups cover the whole response, not only the fault element. A code "X"
                // with a reason "Y" yields "X: Y", and either one alone is returned by itself.
                XmlNodeList errorCodes = resp.GetElementsByTagName("con:errorCode");
                XmlNodeList reasons = resp.GetElementsByTagName("con:reason");
                if (errorCodes.Count > 0 || reasons.Count > 0)
                {
                    string code = errorCodes.Count > 0 ? errorCodes[0].InnerText.Trim() : "";
                    string reason = reasons.Count > 0 ? reasons[0].InnerText.Trim() : "";
                    if (code != "" && reason != "")
                        return code + ": " + reason;
                    if (code != "")
                        return code;
                    if (reason != "")
                        return reason;
                }

                // Last resort: the concatenated text of every descendant of the fault.
                if (!string.IsNullOrWhiteSpace(fault.InnerText))
                    return fault.InnerText.Trim();
            }

            return null;
        }

        /// <summary>
        /// The credentials are set through InnerText, so XML special characters are escaped rather
        /// than parsed as markup.
        /// </summary>
        public static XmlDocument BuildCoreOtpSamlRequest(string username, string otp)
        {
            XmlDocument req = new XmlDocument();
            req.PreserveWhitespace = true;

            XmlElement soapEnv = req.CreateElement("soap", "Envelope", "http://www.w3.org/2003/05/soap-envelope");
            // Declaring the prefix on the envelope lets the v1 elements created below reuse it
            // when serialized, instead of each one declaring the namespace again.
            soapEnv.SetAttribute("xmlns:v1", "http://eeszt.gov.hu/ns/sso/api/ws/core/otp/Request/v1");
            req.AppendChild(soapEnv);
            XmlElement soapHeader = req.CreateElement("soap", "Header", "http://www.w3.org/2003/05/soap-envelope");
            soapEnv.AppendChild(soapHeader);
            XmlElement soapBody = req.CreateElement("soap", "Body", "http://www.w3.org/2003/05/soap-envelope");
            soapEnv.AppendChild(soapBody);

            XmlElement otpRequest = req.CreateElement("v1", "CoreOtpSamlRequest", "http://eeszt.gov.hu/ns/sso/api/ws/core/otp/Request/v1");
            soapBody.AppendChild(otpRequest);

            XmlElement bodyItem = req.CreateElement("v1", "username", "http://eeszt.gov.hu/ns/sso/api/ws/core/otp/Request/v1");
            bodyItem.InnerText = username;
            otpRequest.AppendChild(bodyItem);

            bodyItem = req.CreateElement("v1", "otp", "http://eeszt.gov.hu/ns/sso/api/ws/core/otp/Request/v1");
            bodyItem.InnerText = otp;
            otpRequest.AppendChild(bodyItem);

            return req;
        }

        /// <summary>
        /// The body carries username and RIDToken, followed by an eszigSession block that repeats
        /// the username. sessionTs and sessionUid are copied into it unchanged, with no formatting.
        /// </summary>
        public static XmlDocument BuildCoreEszigSamlRequest(
            string username,
            string ridToken,
            string sessionTs,
            string sessionUid)
        {
            XmlDocument req = new XmlDocument();
            req.PreserveWhitespace = true;

            XmlElement soapEnv = req.CreateElement("soap", "Envelope", "http://www.w3.org/2003/05/soap-envelope");
            soapEnv.SetAttribute("xmlns:v1", "http://eeszt.gov.hu/ns/sso/api/ws/core/eszig/Request/v1");
            // The second namespace serves only the eszigSession element.
            soapEnv.SetAttribute("xmlns:v11", "http://eeszt.gov.hu/ns/eszig/ws/EszigEidService/v1");
            req.AppendChild(soapEnv);
            XmlElement soapHeader = req.CreateElement("soap", "Header", "http://www.w3.org/2003/05/soap-envelope");
            soapEnv.AppendChild(soapHeader);
            XmlElement soapBody = req.CreateElement("soap", "Body", "http://www.w3.org/2003/05/soap-envelope");
            soapEnv.AppendChild(soapBody);

            XmlElement eszigRequest = req.CreateElement("v1", "CoreEszigSamlRequest", "http://eeszt.gov.hu/ns/sso/api/ws/core/eszig/Request/v1");
            soapBody.AppendChild(eszigRequest);

            XmlElement bodyItem = req.CreateElement("v1", "username", "http://eeszt.gov.hu/ns/sso/api/ws/core/eszig/Request/v1");
            bodyItem.InnerText = username;
            eszigRequest.AppendChild(bodyItem);

            bodyItem = req.CreateElement("v1", "RIDToken", "http://eeszt.gov.hu/ns/sso/api/ws/core/eszig/Request/v1");
            bodyItem.InnerText = ridToken;
            eszigRequest.AppendChild(bodyItem);

            XmlElement session = req.CreateElement("v11", "eszigSession", "http://eeszt.gov.hu/ns/eszig/ws/EszigEidService/v1");
            eszigRequest.AppendChild(session);

            // These children are created with no namespace, so they serialize unprefixed and
            // unqualified under the v11 session element. The process value is fixed.
            bodyItem = req.CreateElement("process");
            bodyItem.InnerText = "BEJELENTKEZES_HIS_VASTAG";
            session.AppendChild(bodyItem);
            bodyItem = req.CreateElement("username");
            bodyItem.InnerText = username;
            session.AppendChild(bodyItem);
            bodyItem = req.CreateElement("date");
            bodyItem.InnerText = sessionTs;
            session.AppendChild(bodyItem);
            bodyItem = req.CreateElement("uid");
            bodyItem.InnerText = sessionUid;
            session.AppendChild(bodyItem);

            return req;
        }
    }
}
