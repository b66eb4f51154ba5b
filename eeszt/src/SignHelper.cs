/*
 * Signs a SOAP message in WS-Security style and verifies such signatures. SignMessage builds an
 * XML signature with exclusive canonicalization and SHA-1 digests over three same-document
 * references: the body, the timestamp and the X.509 token. Its KeyInfo points at the token through
 * a wsse:SecurityTokenReference, and the finished signature goes into the wsse:Security header
 * right after the token element. CheckSignature reloads the Signature element from a document and
 * checks it against a certificate.
 */
using System;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace eeszt {
	public class SignHelper {
		/// <summary>
		/// mySoap is changed in place and also returned. The private key comes from
		/// vars.SigningKey, not from cert; cert is only used for the check after signing. idX509
		/// must start with '#', since the '#' is stripped to find the token element.
		/// </summary>
		public static XmlDocument SignMessage( XmlDocument mySoap, X509Certificate2 cert, string IdBody, string IdTs, string idX509) {
			var signedXml = new PrefixedSignedXML(mySoap);
			signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";
			signedXml.SigningKey= vars.SigningKey;
			// Each generated Id is a prefix plus a GUID with its hyphens removed, e.g. "SIG-"
			// followed by 32 hex digits, so Ids stay unique within the message.
			signedXml.Signature.Id = "SIG-" + Guid.NewGuid().ToString().Replace("-", "");
			KeyInfo keyInfo = new KeyInfo();
			keyInfo.Id = "KI-" + Guid.NewGuid().ToString().Replace("-", "");
			XmlElement securityTokenReference = mySoap.CreateElement("wsse", "SecurityTokenReference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
			securityTokenReference.SetAttribute("Id", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd", "STR-" + Guid.NewGuid().ToString().Replace("-", ""));
			XmlElement referenceElement = mySoap.CreateElement("wsse", "Reference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
			referenceElement.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
			referenceElement.SetAttribute("URI", idX509);
			securityTokenReference.AppendChild(referenceElement);
			KeyInfoNode keyInfoNode = new KeyInfoNode();
			keyInfoNode.Value = securityTokenReference;
			keyInfo.AddClause(keyInfoNode);
			signedXml.Signature.KeyInfo = keyInfo;
			// The cast holds only because the canonicalization method was set to exclusive C14N
			// above. The prefix list makes the 'ns' and 'soap' declarations be treated inclusively
			// when SignedInfo is canonicalized.
			XmlDsigExcC14NTransform xmlDsigExcC14NTransform = (XmlDsigExcC14NTransform)signedXml.SignedInfo.CanonicalizationMethodObject;
			xmlDsigExcC14NTransform.InclusiveNamespacesPrefixList = "ns soap";
			Reference reference = new Reference();
			reference.Uri = IdBody;
			reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
			// Each reference gets its own inclusive prefix list: "ns" for the body, "wsse ns soap"
			// for the timestamp, and none for the token.
			XmlDsigExcC14NTransform t = new XmlDsigExcC14NTransform("ns");
			reference.AddTransform(t);
			signedXml.AddReference(reference);
			reference = new Reference();
			reference.Uri = IdTs;
			reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
			t = new XmlDsigExcC14NTransform("wsse ns soap");
			reference.AddTransform(t);
			signedXml.AddReference(reference);
			reference = new Reference();
			reference.Uri = idX509;
			reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
			t = new XmlDsigExcC14NTransform("");
			reference.AddTransform(t);
			signedXml.AddReference(reference);
			// The references are resolved and digested here, so all three Ids must already exist
			// in mySoap.
			signedXml.ComputeSignature();
			signedXml.CheckSignature(cert, true);
			XmlElement xml = signedXml.GetXml();
			XmlElement securityElement = Helper.GetElement("Security", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd", mySoap.DocumentElement);
			securityElement.InsertAfter(mySoap.ImportNode(xml, true), Helper.GetElementId(mySoap, idX509.Replace("#", "")));
			// The declaration lies outside every signed element, so removing it leaves the digests
			// valid.
			if (mySoap.FirstChild is XmlDeclaration) {
				mySoap.RemoveChild(mySoap.FirstChild);
			}
			return mySoap;
		}

		public static bool CheckSignature(XmlDocument mySoap, X509Certificate2 cert) {
			var signedXml = new PrefixedSignedXML(mySoap);
			XmlElement signatureElement = Helper.GetElement("Signature", "http://www.w3.org/2000/09/xmldsig#", mySoap.DocumentElement);
			signedXml.LoadXml(signatureElement);
			// With true, only the signature value is checked with the certificate's key; the
			// certificate is not validated for trust or expiry.
			return signedXml.CheckSignature(cert, true);
		}
	}
}
