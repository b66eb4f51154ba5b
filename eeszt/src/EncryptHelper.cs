/*
 * Encrypts the RequestSecurityToken in a SOAP 1.2 body, and decrypts an encrypted body, using XML
 * Encryption inside a WS-Security header. EncryptMessage makes a fresh AES-128 session key,
 * encrypts the element with it, and wraps the key with RSA-OAEP using the certificate's public
 * key. It puts the resulting EncryptedKey into the Security header right after the certificate
 * token, then replaces the body's content with EncryptedData that points back to that key.
 * DecryptMessageAll does the reverse with a certificate's RSA private key. Both methods go through
 * the static TransportKey, and EncryptMessage also uses the static session key fields, so each
 * call overwrites state that the helpers read.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.Xml;

namespace eeszt
{
    class EncryptHelper
    {
        /// <summary>
        /// Created anew for each message that EncryptMessage encrypts and reused within that
        /// message only.
        /// </summary>
        static SymmetricAlgorithm _sessionKey;
		static string _sessionKeyAlgorithm = EncryptedXml.XmlEncAES128Url;

		/// <summary>
		/// RSA key used by both directions: EncryptMessage sets it to a public key for wrapping,
		/// and DecryptMessageAll sets it to a private key for unwrapping. ToSymmetricKey reads it,
		/// so it must be set before that runs.
		/// </summary>
		public static RSA TransportKey { get; set; }

		/// <summary>
		/// Creates the algorithm from _sessionKeyAlgorithm and generates a random key on first
		/// access only. Because of this, EncryptData and EncryptKey in EncryptMessage see the same
		/// key bytes.
		/// </summary>
		private static SymmetricAlgorithm SessionKey
		{
			get
			{
				if (_sessionKey == null)
				{
					_sessionKey = GetKeyInstance(_sessionKeyAlgorithm);
					_sessionKey.GenerateKey();            
				}
				return _sessionKey;
			}
		}

		public static string SessionKeyAlgorithm
		{
			get { return _sessionKeyAlgorithm; }
			set
			{
				// only http://www.w3.org/2001/04/xmlenc# URIs are allowed
				// in the SessionKeyAlgorithm property
				if (!value.StartsWith("http://www.w3.org/2001/04/xmlenc#"))
				{
					throw new ArgumentException("The session key algorithm must be specified using the identifying URIs listed in the specification.");
				}
				_sessionKeyAlgorithm = value;
			}
		}

		public static XmlDocument EncryptMessage(XmlDocument mySoap, X509Certificate2 oamcert, string IdBody, string IdTs, string idOamCert)
        {
            // GUID ids with hyphens removed, such as "EK-" plus 32 hex digits. The DataReference
            // links the EncryptedKey to ED_ID, and the second SecurityTokenReference links the
            // EncryptedData back to EK_ID.
            string EK_ID = "EK-" + Guid.NewGuid().ToString().Replace("-", "");
            string ED_ID = "ED-" + Guid.NewGuid().ToString().Replace("-", "");
            SessionKeyAlgorithm = EncryptedXml.XmlEncAES128Url;
            // Clearing the cached key makes the SessionKey getter generate a new key for this
            // message.
            _sessionKey = null;
            TransportKey = (RSA)oamcert.PublicKey.Key;
            // Type is element content because EncryptedData later replaces Body's children. The
            // ciphertext itself holds the whole RequestSecurityToken element, because EncryptData
            // is called with false.
            EncryptedData encryptedData = new EncryptedData
            {
                Type = EncryptedXml.XmlEncElementContentUrl,
                EncryptionMethod = new EncryptionMethod(_sessionKeyAlgorithm),
                Id = ED_ID
            };

            XmlElement Body = Helper.GetElement("Body", "http://www.w3.org/2003/05/soap-envelope", mySoap.DocumentElement);
            XmlElement toEncrypt = Helper.GetElement("RequestSecurityToken", "http://docs.oasis-open.org/ws-sx/ws-trust/200512", Body);

            EncryptedXml encryptedXml = new EncryptedXml();
            byte[] encrypted = encryptedXml.EncryptData(toEncrypt, SessionKey, false);

            encryptedData.CipherData.CipherValue = encrypted;
            encryptedData.KeyInfo = new KeyInfo();

            // The true argument to EncryptKey selects OAEP padding, which matches the
            // rsa-oaep-mgf1p method URI.
            EncryptedKey encryptedKey = new EncryptedKey
            {
                EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSAOAEPUrl),
                CipherData = new CipherData(EncryptedXml.EncryptKey(SessionKey.Key, TransportKey, true)),
                Id = EK_ID,
            };

            KeyInfo keyInfo = new KeyInfo();

            keyInfo.Id = "KI-" + Guid.NewGuid().ToString().Replace("-", "");

            // This first reference tells the receiver which X509v3 token, the certificate given by
            // idOamCert, wrapped the session key.
            XmlElement SecurityTokenReference = mySoap.CreateElement("wsse", "SecurityTokenReference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

            SecurityTokenReference.SetAttribute("Id", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd", "STR-" + Guid.NewGuid().ToString().Replace("-", ""));

            XmlElement referenceElement = mySoap.CreateElement("wsse", "Reference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

            referenceElement.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
            // idOamCert is used here as the URI as given, and below with "#" removed to find the
            // element, so it is expected in "#id" form.
            referenceElement.SetAttribute("URI", idOamCert);

            SecurityTokenReference.AppendChild(referenceElement);

            KeyInfoNode keyInfoNode = new KeyInfoNode();

            keyInfoNode.Value = SecurityTokenReference;

            keyInfo.AddClause(keyInfoNode);

            encryptedKey.KeyInfo = keyInfo;

            DataReference dataReference = new DataReference();

            dataReference.Uri = "#" + ED_ID;

            encryptedKey.AddReference(dataReference);

            XmlElement SecurityElement = Helper.GetElement("Security", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd", mySoap.DocumentElement);

            XmlElement xs = encryptedKey.GetXml();

            // GetXml builds the element in a separate document, so it must be imported before it
            // can be inserted into mySoap.
            XmlElement encryptedKeyElement = SecurityElement.OwnerDocument.ImportNode(encryptedKey.GetXml(), true) as XmlElement;

            SetEncPrefix(encryptedKeyElement);

            XmlElement OamCert = Helper.GetElementId(mySoap, idOamCert.Replace("#", ""));            

            // Places EncryptedKey directly after the certificate token. InsertAfter throws if
            // OamCert is not a child of SecurityElement, and inserts at the start if OamCert is
            // null.
            SecurityElement.InsertAfter(encryptedKeyElement, OamCert);

            // A second KeyInfo, for the EncryptedData, names the EncryptedKey by EK_ID through a
            // WSS 1.1 EncryptedKey token type.
            keyInfo = new KeyInfo();

            SecurityTokenReference = mySoap.CreateElement("wsse", "SecurityTokenReference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

            SecurityTokenReference.SetAttribute("xmlns:wsse11", "http://docs.oasis-open.org/wss/oasis-wss-wssecurity-secext-1.1.xsd");

            SecurityTokenReference.SetAttribute("TokenType", "http://docs.oasis-open.org/wss/oasis-wss-wssecurity-secext-1.1.xsd", "http://docs.oasis-open.org/wss/oasis-wss-soap-message-security-1.1#EncryptedKey");

            referenceElement = mySoap.CreateElement("wsse", "Reference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

            referenceElement.SetAttribute("URI", "#" + EK_ID);

            SecurityTokenReference.AppendChild(referenceElement);

            keyInfoNode = new KeyInfoNode();

            keyInfoNode.Value = SecurityTokenReference;

            keyInfo.AddClause(keyInfoNode);            
            
            encryptedData.KeyInfo = keyInfo;

            // With content true, all children of Body are replaced by the EncryptedData element,
            // while Body itself stays.
            EncryptedXml.ReplaceElement(Body, encryptedData, true);
            
            // Gives the new EncryptedData subtree xenc and ds prefixes.
            SetEncPrefix(Body);

            return mySoap;
        }

		public static XmlDocument DecryptMessageAll(XmlDocument mySoap, X509Certificate2 userCert)
		{
            // GetRSAPrivateKey returns null when the certificate has no RSA private key, and the
            // later DecryptKey then fails.
            TransportKey = userCert.GetRSAPrivateKey();

            XmlElement SoapBody = Helper.GetElement("Body", "http://www.w3.org/2003/05/soap-envelope", mySoap.DocumentElement);

            XmlElement el = Helper.GetElement("EncryptedData", EncryptedXml.XmlEncNamespaceUrl, SoapBody);

            XmlElement Security = Helper.GetElement("Security", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd", mySoap.DocumentElement);

            EncryptedData encryptedData = new EncryptedData();
			encryptedData.LoadXml(el);
			SymmetricAlgorithm key;
			// Without an EncryptionMethod, the empty algorithm falls to GetKeyInstance's default
			// case, a 256-bit Rijndael key.
			if (encryptedData.EncryptionMethod != null)
			{
				key = ExtractSessionKey(Security, el, encryptedData.EncryptionMethod.KeyAlgorithm);
			}
			else
			{
				key = ExtractSessionKey(Security, el, string.Empty);
			}
			EncryptedXml exml = new EncryptedXml(mySoap);
			// DecryptData uses the supplied key. ReplaceData swaps the EncryptedData element for
			// the parsed plaintext in mySoap.
			exml.ReplaceData(el, exml.DecryptData(encryptedData, key));
			return mySoap;
		}

		/// <summary>
		/// Looks first among the direct children of the Security header, where the first
		/// EncryptedKey wins. It then looks for one nested in the EncryptedData, and throws if
		/// neither exists.
		/// </summary>
		private static SymmetricAlgorithm ExtractSessionKey(XmlElement securityElement, XmlElement encryptedData, string keyAlgorithm)
		{
			// check to see if one of the keyinfo clauses points to an encrypted key
			foreach (XmlNode node in securityElement.ChildNodes)
			{
				if (node.LocalName == "EncryptedKey" && node.NamespaceURI == EncryptedXml.XmlEncNamespaceUrl)
				{
					return ToSymmetricKey((XmlElement)node, keyAlgorithm);
				}
			}
			// if we got this far, then maybe the session key is included with
			// the encrypted data
			if (encryptedData != null)
			{
				XmlElement ek_element = Helper.GetElement("EncryptedKey", EncryptedXml.XmlEncNamespaceUrl, encryptedData);
				if (ek_element != null)
				{
					return ToSymmetricKey(ek_element,keyAlgorithm);
				}
			}
			throw new Exception("Nem található <EncryptedKey>.");
		}

		/// <summary>
		/// When no EncryptionMethod is present, OAEP is assumed. Otherwise OAEP is used only for
		/// the rsa-oaep-mgf1p URI, and any other URI means PKCS#1 v1.5 padding in DecryptKey.
		/// </summary>
		static SymmetricAlgorithm ToSymmetricKey(XmlElement encryptedKeyElement, string keyAlgorithm)
		{
			EncryptedKey encryptedKey = new EncryptedKey();
			encryptedKey.LoadXml(encryptedKeyElement);
			bool useOAEP = true;
			if (encryptedKey.EncryptionMethod != null)
			{
				useOAEP = encryptedKey.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl;
			}
			if (encryptedKey.CipherData.CipherValue != null)
			{
				SymmetricAlgorithm key = GetKeyInstance(keyAlgorithm);
				// Assigning Key replaces the key size chosen in GetKeyInstance with the length of
				// the unwrapped bytes.
				key.Key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, TransportKey, useOAEP);
				return key;
			}
			// Only inline CipherValue is handled; a CipherReference ends here.
			throw new NotImplementedException("Unable to decode CipherData of type \"CipherReference\".");
		}

		/// <summary>
		/// Maps an XML Encryption URI to an algorithm. For example, "aes192-cbc" gives Rijndael
		/// with KeySize 192. Any unmatched string, including aes256-cbc, gets 256 bits.
		/// </summary>
		static SymmetricAlgorithm GetKeyInstance(string algorithm)
		{
			SymmetricAlgorithm result;
			switch (algorithm)
			{
				case "http://www.w3.org/2001/04/xmlenc#tripledes-cbc":
					{
						result = TripleDES.Create();
						break;
					}
				case "http://www.w3.org/2001/04/xmlenc#aes128-cbc":
					{
						RijndaelManaged rm = new RijndaelManaged();
						rm.KeySize = 128;
						result = rm;
						break;
					}
				case "http://www.w3.org/2001/04/xmlenc#aes192-cbc":
					{
						RijndaelManaged rm = new RijndaelManaged();
						rm.KeySize = 192;
						result = rm;
						break;
					}
				default:
					{
						RijndaelManaged rm = new RijndaelManaged();
						rm.KeySize = 256;
						result = rm;
						break;
					}
			}
			return result;
		}
        /// <summary>
        /// The XPath selects every element, including the start element, in the XML-DSig or XML
        /// Encryption namespace. Changing Prefix keeps each element's namespace and only changes
        /// how it is written.
        /// </summary>
        private static void SetEncPrefix(XmlElement encKeyElement)
        {
            // set the ds prefixes again
            XmlNodeList dsNodes = encKeyElement.SelectNodes("descendant-or-self::*[namespace-uri()='" + SignedXml.XmlDsigNamespaceUrl + "']");
            foreach (XmlNode node in dsNodes)
            {
                node.Prefix = "ds";
            }

            // set the EncryptedKey xenc prefixes again if required
            XmlNodeList xencNodes = encKeyElement.SelectNodes("descendant-or-self::*[namespace-uri()='" + EncryptedXml.XmlEncNamespaceUrl + "']");
            foreach (XmlNode node in xencNodes)
            {
                node.Prefix = "xenc";
            }
        }
    }

}
