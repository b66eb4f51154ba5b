/*
 * Requests a SAML ticket with a username, a password and a one-time password. Unless the SP flag
 * is set, the constructor fills a request template from resources. It also loads the client
 * certificate from a data row. getSamlTicket logs a copy of the request with the password masked
 * and posts the real request. It then logs the response, parses the ticket into samlTicket and
 * turns any exception into errorMessage and a false result.
 */
using eeszt.Properties;
using System;
using System.Data;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace eeszt {
	public class samlOTPRequest {
		string usr;
		string pw;
		string otp;
		System.Xml.XmlDocument resp;
		System.Xml.XmlDocument req;
		public string samlTicket;
		private string uri;
		public string errorMessage;
		private bool spSite;
		public System.Security.Cryptography.X509Certificates.X509Certificate2 cert;

		public samlOTPRequest(string _uri, string _usr, string _pw, string _otp, ref DataRow privateCert) : this(_uri, _usr, _pw, _otp, ref privateCert, false) { }

		public samlOTPRequest( string _uri, string _usr, string _pw, string _otp, ref DataRow privateCert, bool _spSite) {
			uri = _uri;
			usr = _usr;
			pw = _pw;
			otp = _otp;
			spSite = _spSite;
			resp = new XmlDocument();
			req = new XmlDocument();
			if(!spSite) {
				req.LoadXml(Resources.samlOTPXML);
				// The 'otp:' prefix is part of each name because GetElementsByTagName matches the
				// qualified name exactly as written in the template.
				setInner("otp:Username", usr);
				setInner("otp:Password", pw);
				setInner("otp:OTP", otp);
			}
			cert = new X509Certificate2((byte[])privateCert["privateCert"], privateCert["privateCertPw"].ToString());
		}
		public bool getSamlTicket() {
			string rawResponse = "";
			try {
				// Clone makes a deep copy, so masking the password in logReq leaves the request
				// that is sent unchanged.
				XmlDocument logReq = (XmlDocument)req.Clone();
				XmlNodeList pwNodes = logReq.GetElementsByTagName("otp:Password");
				if (pwNodes.Count > 0) {
					pwNodes[0].InnerText = "***";
				}
				errorLog.writeDebugFile("getSAML_OTP_REQ.xml", logReq.OuterXml);
				// The label "saml" and the timeout value 4000 match the template branch of the
				// mobile-OTP request.
				resp = doRequest.getResponse(null, uri, cert, req, "saml", 4000, out rawResponse);
				errorLog.writeDebugFile("getSAML_OTP_RESP.xml", 
					(string.IsNullOrEmpty(rawResponse)? (resp!=null ? resp.OuterXml : "") : rawResponse));
				// Only the first assertion is kept. If there is none, the STS's fault text is
				// thrown, caught and reported as failure.
				return samlSpHelper.ParseSamlResponse(resp, out samlTicket);
			} catch (Exception e) {
				// Saves whatever response arrived, raw text first, so failed parses can still be
				// inspected.
				if (!string.IsNullOrEmpty(rawResponse)) {
					errorLog.writeDebugFile("getSAML_OTP_RESP.xml", rawResponse);
				} else if (resp != null) {
					try {
						errorLog.writeDebugFile("getSAML_OTP_RESP.xml", resp.OuterXml);
					} catch { }
				}
				errorMessage = e.Message + " (samlOTPRequest.makeReq)";
				return false;
			}

		}
		/// <summary>
		/// Sets only the first match; a missing tag makes the cast yield null and the assignment
		/// throw during construction.
		/// </summary>
		private void setInner(string tagname, string inner) {
			XmlNodeList nl = req.GetElementsByTagName(tagname);
			XmlElement e = (XmlElement)nl.Item(0);
			e.InnerText = inner;
		}
	}
}
