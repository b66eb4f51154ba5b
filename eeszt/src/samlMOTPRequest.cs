/*
 * Requests a SAML ticket with a username and a mobile one-time password. The constructor loads the
 * client certificate from a data row and, unless the SP flag is set, fills a request template from
 * resources. getSamlTicket either builds the request through samlSpHelper in SP mode or sends the
 * prefilled template. It then writes request and response debug files and parses the response into
 * samlTicket. Failures are reported through errorMessage and a false result.
 */
using eeszt.Properties;
using System;
using System.Data;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace eeszt {
	public class samlMOTPRequest {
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

		/// <summary>
		/// Defaults to template mode (SP flag false).
		/// </summary>
		public samlMOTPRequest(string _uri, string _usr, string _otp, ref DataRow privateCert) : this(_uri, _usr, _otp, ref privateCert, false) { }

		public samlMOTPRequest(string _uri, string _usr, string _otp, ref DataRow privateCert, bool _spSite) {
			uri = _uri;
			usr = _usr;
			otp = _otp;
			spSite = _spSite;
			resp = new XmlDocument();
			req = new XmlDocument();
			if(!spSite) {
				req.LoadXml(Resources.samlMOTPXML);
				setInner("MOTP", otp);
				setInner("Username", usr);
			}
			// The row must hold the certificate bytes in "privateCert" and their password in
			// "privateCertPw".
			cert = new X509Certificate2((byte[])privateCert["privateCert"], privateCert["privateCertPw"].ToString());
		}
		public bool getSamlTicket() {
			string rawResponse = "";
			try {
				if (spSite) {
					req = samlSpHelper.BuildCoreOtpSamlRequest(usr, otp);
					if (vars.detailedLog) {
						try {
							errorLog.commdebug("0", "0", "", "getSAML_SP_OTP_REQ", req.InnerXml);
						} catch (Exception) { }
					}
					errorLog.writeDebugFile("getSAML_MOTP_REQ.xml", req.OuterXml);
					// SP mode sends with the label "SP_SSO_MOBIL" and a 10000 timeout value, while
					// template mode uses "saml" and 4000.
					resp = doRequest.getResponse(null, uri, cert, req, "SP_SSO_MOBIL", 10000, out rawResponse);
					// The logged response is the raw text if there is any, otherwise the parsed
					// document, otherwise an empty string.
					errorLog.writeDebugFile("getSAML_MOTP_RESP.xml",
						(string.IsNullOrEmpty(rawResponse) ? (resp != null ? resp.OuterXml : "") : rawResponse));
					if (vars.detailedLog) {
						try {
							errorLog.commdebug("0", "0", "", "getSAML_SP_OTP_RESP", resp.InnerXml);
						} catch (Exception) { }
					}
					return samlSpHelper.ParseSamlResponse(resp, out samlTicket);
				} else {
					errorLog.writeDebugFile("getSAML_MOTP_REQ.xml", req.OuterXml);
					resp = doRequest.getResponse(null, uri, cert, req, "saml", 4000, out rawResponse);
					errorLog.writeDebugFile("getSAML_MOTP_RESP.xml",
						(string.IsNullOrEmpty(rawResponse) ? (resp != null ? resp.OuterXml : "") : rawResponse));
					return samlSpHelper.ParseSamlResponse(resp, out samlTicket);
				}
			} catch (Exception e) {
				// The same order applies on failure, so a response that could not be parsed is
				// still saved for inspection.
				if (!string.IsNullOrEmpty(rawResponse)) {
					errorLog.writeDebugFile("getSAML_MOTP_RESP.xml", rawResponse);
				} else if (resp != null) {
					try {
						errorLog.writeDebugFile("getSAML_MOTP_RESP.xml", resp.OuterXml);
					} catch { }
				}
				errorMessage = e.Message + " (samlMOTPRequest.makeReq)";
				return false;
			}
		}

		/// <summary>
		/// Only the first matching element is set. If none exists, the cast yields null and setting
		/// InnerText throws, and that exception surfaces from the constructor.
		/// </summary>
		private void setInner(string tagname, string inner) {
			XmlNodeList nl = req.GetElementsByTagName(tagname);
			XmlElement e = (XmlElement)nl.Item(0);
			e.InnerText = inner;
		}
	}
}
