/*
 * Provides shared helpers for building and routing SOAP web-service calls: fixed XML element
 * names, namespace URIs and token-type values, XML lookups by tag name or by wsu:Id, X.509 Base64
 * conversion, and string utilities. geturi turns a function name into a service code and looks it
 * up in one of five per-environment URI tables, chosen by vars.environment. The soapActions table
 * is keyed by the same function names and holds the SOAPAction text; where a quoted header is
 * wanted, the quotes are part of the stored string. Two of the hex conversions send a query to the
 * database, while UnhexUtf8 decodes locally. Every member is static, and the tables are public
 * static dictionaries shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Data;
using MySql.Data.MySqlClient;



namespace eeszt
{
    /// <summary>
    /// Has no instance state; callers use its constants, tables and methods directly through the
    /// class name.
    /// </summary>
    public class Helper
    {
        // relevant element names
        public const string EncryptedDataElementName = "EncryptedData";
        /// <summary>
        /// These are bare local names with no prefix, so each must be paired with the matching
        /// namespace constant, as GetElement does.
        /// </summary>
        public const string EncryptedKeyElementName = "EncryptedKey";
        public const string SecurityElementName = "Security";
        public const string RequestSecurityTokenElementName = "RequestSecurityToken";
        public const string HeaderElementName = "Header";
        public const string BodyElementName = "Body";
        public const string SignatureElementName = "Signature";

        // relevant namespaces
        public const string xencNs = "http://www.w3.org/2001/04/xmlenc#";
        /// <summary>
        /// This is the SOAP 1.2 envelope namespace, so Header and Body lookups match only SOAP 1.2
        /// messages.
        /// </summary>
        public const string soapNs = "http://www.w3.org/2003/05/soap-envelope";
        public const string wsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public const string wsse11Ns = "http://docs.oasis-open.org/wss/oasis-wss-wssecurity-secext-1.1.xsd";
        public const string wsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public const string nsNs = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        public const string dsNs = "http://www.w3.org/2000/09/xmldsig#";
        public const string otpNs = "http://eeszt.gov.hu/ns/sts/otp";
        public const string samlNs = "urn:oasis:names:tc:SAML:2.0:assertion";
        /// <summary>
        /// Holds the same string as nsNs, so either constant gives the same WS-Trust namespace.
        /// </summary>
        public const string wstNs = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        public const string addressingNs = "http://www.w3.org/2005/08/addressing";

        // keys of the namespaces of the security token (and its nested elements) types
        // these are used in XmlQualifiedName constructor
        public const string x509v3Value = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
        public const string encryptedKeyValue = "http://docs.oasis-open.org/wss/oasis-wss-soap-message-security-1.1#EncryptedKey";
        public const string base64BinaryValue = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";
        public const string issueValue = "http://docs.oasis-open.org/ws-sx/ws-trust/200512/Issue";
        public const string samlv2Value = "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV2.0";
        /// <summary>
        /// Under the WS-Security username token profile, this marks a password sent as plain text
        /// rather than as a digest.
        /// </summary>
        public const string passwordTextValue = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";

        // relevant soap actions
        public const string soapActionValue = "\"http://docs.oasis-open.org/ws-sx/ws-trust/200512/RST/Issue\"";
        /// <summary>
        /// Unlike soapActionValue, this value has no quote characters around it.
        /// </summary>
        public const string finalActionValue = "http://docs.oasis-open.org/ws-sx/ws-trust/200512/RSTRC/IssueFinal";

        // relevant service adresses DO NOT USE
        public const string userNameTokenUriValue = "https://dev-if.eeszt.gov.hu/STS";       //with username
        /// <summary>
        /// These three fixed endpoints name only the development host, and geturi does not read
        /// them; it takes its addresses from the per-environment tables.
        /// </summary>
        public const string otpTokenUriValue = "https://dev-if.eeszt.gov.hu/STS_OTP";        //with otp
        public const string x509TokenUriValue = "https://dev-if.eeszt.gov.hu/STS_x509";      //with x509

        //beléptetés paraméterek
        public const string spSsoEszigRequestNs = "http://eeszt.gov.hu/ns/sso/api/ws/core/eszig/Request/v1";
        public const string spSsoOtpRequestNs = "http://eeszt.gov.hu/ns/sso/api/ws/core/otp/Request/v1";
        public const string spEszigSessionNs = "http://eeszt.gov.hu/ns/eszig/ws/EszigEidService/v1";

        public const string spRecBcpModuleName = "eReceptBCP";




        /// <summary>
        /// Searches only the descendants of doc, never doc itself, and matches both local name and
        /// namespace URI. It returns the first match in document order. A null result means there
        /// was no match, so callers must check for it before use.
        /// </summary>
        public static XmlElement GetElement(string element, string elementNS, XmlElement doc)
        {
            XmlNodeList list = doc.GetElementsByTagName(element, elementNS);
            if (list.Count == 0)
                return null;
            else
                return (XmlElement)list[0];
        }


        /// <summary>
        /// Searches the whole owning document for the first element whose wsu:Id attribute equals
        /// id. A plain Id attribute or an xml:id attribute is not matched.
        /// </summary>
        public static XmlElement GetElementId(XmlDocument doc, string id)
        {
            // result is null on entry, so the guarded block below always runs.
            XmlElement result = null;

            // find by wsu:Id
            if (result == null)
            {
                // The manager is built on the document's own name table, so the XPath prefix wsu
                // maps to wsuNs whatever prefix the document itself uses for that namespace.
                XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
                manager.AddNamespace("wsu", wsuNs);
                // The "as" cast turns a missing node into null instead of throwing.
                result = doc.SelectSingleNode("//*[@wsu:Id=\"" + id + "\"]", manager) as XmlElement;
            }

            return result;
          
        }


        /**
         * X509 helper methods
         */
        public static string CertToBase64String(X509Certificate2 cert)
        {
            // Encodes only the certificate's DER bytes, so no private key is carried in the
            // resulting string.
            return Convert.ToBase64String(cert.RawData);
        }

        public static X509Certificate2 CertFromBase64String(string base64Encoded)
        {
            // A malformed string throws FormatException, and bytes that do not form a certificate
            // throw CryptographicException; neither exception is caught here. The output of
            // CertToBase64String round-trips through this method.
            byte[] base64EncodedBytes = Convert.FromBase64String(base64Encoded);
            return new X509Certificate2(base64EncodedBytes);
        }

        /// <summary>
        /// Works in two steps: it derives a service code from func, then looks that code up in the
        /// table for vars.environment. Example: "REC_addPrescription" gives code "REC", and with
        /// environment "tst" the method returns tst_uris["REC"]. Names such as "saml", "getRID" or
        /// "SP_SSO" match no listed prefix, so each is used as its own key.
        /// </summary>
        public static string geturi(string func)
        {
            string code;
            // A func shorter than three characters makes Substring throw
            // ArgumentOutOfRangeException, and a null func throws before any lookup happens.
            if (
                func.Substring(0, 3) == "BEU" ||
                func.Substring(0, 3) == "EHR" ||
                func.Substring(0, 3) == "KAT" ||
                func.Substring(0, 3) == "REC" ||
                func.Substring(0, 3) == "TOR" ||
                func.Substring(0, 3) == "PRO" ||
                func.Substring(0, 3) == "SZR" ||
                func.Substring(0, 3) == "DOC"
                )
            {
                code = func.Substring(0, 3);
            }
            else
            {
                // Any name taking this branch must exist word for word as a key in the chosen uri
                // table; otherwise the final lookup throws KeyNotFoundException.
                code = func;            //kivételek
            }

            //ehr és kat esetén más service van verzió szerint
            if (func == "EHR_getDocumentListV2" || func == "EHR_getDocumentV2" || func == "EHR_deleteDocumentV2" || func == "EHR_addOrUpdateDocumentV2") code = "EHRV2";
            if (func == "KAT_addEventEntryV2" || func == "KAT_updateEventEntryV2" || func == "KAT_deleteEventEntryV2" || func == "KAT_getEventEntryV2") code = "KATV2";

            //mivel a Gy-SE service-ből a prescriptionDeleteSP kérőbundle-ben jön, de a service-je más, mint a többi
            if (func == "GYSE_prescriptionCreate" || func == "GYSE_prescriptionSearchByPatient" || func == "GYSE_prescriptionSearchById" || func == "GYSE_prescriptionDelete") code = "GYSE";
            // The prefix step leaves this name whole, and it does not match the line above, so
            // only this line sends it to the SP_GYSE key.
            if (func == "GYSE_prescriptionDeleteSP") code = "SP_GYSE";

            // Any environment value other than the five listed, including null, falls through to
            // prod_uris. A code missing from the selected table throws KeyNotFoundException.
            switch (vars.environment)
            {
                case "dev":
                    return dev_uris[code];
                case "uat":
                    return uat_uris[code];
                case "tst":
                    return tst_uris[code];
                case "tst2":
                    return tst2_uris[code];
                case "prod":
                    return prod_uris[code];
                default:
                    return prod_uris[code];
            }
        }

        /// <summary>
        /// Renders a time as ISO 8601 local time with milliseconds and an explicit UTC offset for
        /// the Central European zone. Example: a UTC value of 10:00:00.000 on a winter day gives
        /// "T11:00:00.000+01:00" after the date; on a summer day it gives "T12:00:00.000+02:00".
        /// </summary>
        public static string formatEesztLocalTimestamp(System.DateTime localTime)
        {
            TimeZoneInfo eesztZone;
            try
            {
                // This is a Windows time zone ID; on a host that does not know it, the lookup
                // throws, and the catch below takes over.
                eesztZone = TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time");
            }
            catch
            {
                // fallback – may shift timestamp if the server TZ is not Europe/Budapest
                eesztZone = TimeZoneInfo.Local;
            }

            // UTC input is converted directly. Local and Unspecified values go through
            // ConvertTime, which treats both as server local time, so an Unspecified value already
            // in the target zone gets shifted if the server runs in another zone.
            DateTime localized = (localTime.Kind == DateTimeKind.Utc)
                ? TimeZoneInfo.ConvertTimeFromUtc(localTime, eesztZone)
                : TimeZoneInfo.ConvertTime(localTime, eesztZone);

            // The offset is read at the converted instant, so daylight saving time is reflected in
            // the suffix.
            TimeSpan offset = eesztZone.GetUtcOffset(localized);
            // TimeSpan's hh\:mm format prints no sign, so the sign is added separately; a zero
            // offset prints as "+00:00".
            string sign = offset < TimeSpan.Zero ? "-" : "+";

            return localized.ToString("yyyy-MM-ddTHH:mm:ss.fff") + sign + offset.ToString("hh\\:mm");
        }

        /// <summary>
        /// Returns exactly length characters. A shorter str is padded with character, on the left
        /// when before is true and otherwise on the right; a longer str is cut to its first length
        /// characters. Examples: ("42", "0", 5, true) gives "00042"; ("42", "ab", 5, true) grows to
        /// "abab42" and is trimmed to "bab42"; ("123456", "0", 4, false) gives "1234". character
        /// must be non-empty, because an empty filler never lengthens str.
        /// </summary>
        public static string stringCopy(string str, string character, int length, bool before)
        {
            if (str.Length < length)
            {
                // Each pass adds one copy of character. A multi-character filler can overshoot;
                // the excess is trimmed from the filler's side.
                while (str.Length < length)
                {
                    if(before)
                    str = character + str;
                    else
                    str = str + character;
                }
                // Keeping the rightmost length characters drops the overshoot from the filler
                // side. In the right-padding case, the Substring below trims the overshoot
                // instead.
                if (before) str = str.Substring(str.Length - length);
            }

            // This also handles input that was already too long: it keeps the left end, whatever
            // before says.
            return str.Substring(0, length);
        }

        // It will add column(s) to a dattable if isn't exist
        public static void addColumn(ref DataTable table, params String[] columns)
        {
            foreach (String c in columns)
            { 
                if (  table.Columns.Contains(c))
                {
                    continue;
                }

                DataColumn column = new DataColumn();
                column.DataType = typeof(string);
                column.ColumnName = c;
                column.ReadOnly = false;
                column.Unique = false;
                table.Columns.Add(column);
            }
        }

        //MD5 string visszaadása
        public static string md5(string input)
        {
            // Hashes the ASCII encoding of input, so every non-ASCII character becomes '?' before
            // hashing; for example, "é" and "ü" give the same hash. A null input throws.
            using (MD5 md5hash = MD5.Create())
            {
                byte[] data = md5hash.ComputeHash(Encoding.ASCII.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    // "X2" writes two uppercase hex digits per byte, so MD5's 16 bytes always give
                    // 32 uppercase characters.
                    sb.Append(data[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        //Beützött mező megmarad csak a tisztelet szó nélküli név
        public static string divideName(ref string input)
        {
            // Splits a trimmed name at the first space after an optional leading title (DR, ID or
            // IFJ, with or without a dot, in any letter case). It returns the text before that
            // space and writes the remainder back into input. Example: for "Dr. Aaa Bbb", the
            // title "Dr." has length 3 so num = 4; the next space at or after index 4 is at index
            // 7; the method returns "Dr. Aaa" and sets input to "Bbb".
            string ret = input.Trim();
            string tisztelt = "";
            string teny = "";

            // A single word comes back trimmed, and input is left unchanged.
            if (ret.IndexOf(" ") == -1) return ret;

            tisztelt = ret.Substring(0, ret.IndexOf(" "));
            teny = ret.Substring(ret.IndexOf(" ") + 1, ret.Length - ret.IndexOf(" ") - 1);
            int num = 0;

            // num is the title's length plus one, so the search starts past the space that follows
            // the title. For an untitled name, num stays 0 and the first space is used: "Aaa Bbb
            // Ccc" returns "Aaa" and sets input to "Bbb Ccc".
            if (tisztelt.Length == 2)
            {
                if (tisztelt.ToUpper().Substring(0, 2) == "DR") num = 3;
                if (tisztelt.ToUpper().Substring(0, 2) == "ID") num = 3;
            }
            if (tisztelt.Length == 3)
            {
                if (tisztelt.ToUpper().Substring(0, 3) == "ID.") num = 4;
                if (tisztelt.ToUpper().Substring(0, 3) == "IFJ") num = 4;
                if (tisztelt.ToUpper().Substring(0, 3) == "DR.") num = 4;
            }
            if (tisztelt.Length == 4)
            {
                if (tisztelt.ToUpper().Substring(0, 4) == "IFJ.") num = 5;
            }

            // When a title is followed by only one word, as in "Dr. Aaa", the original untrimmed
            // input is returned and input is not changed.
            if (ret.IndexOf(" ", num) == -1) return input;
            // The remainder keeps any inner spaces, so everything after the split point becomes
            // the new value of input.
            input = ret.Substring(ret.IndexOf(" ", num) + 1, ret.Length - ret.IndexOf(" ", num) - 1);
            return ret.Substring(0, ret.IndexOf(" ", num));
        }

        //ASCII > Hex string
        public static string HEX(string text)
        {
            // Sends text to the database's HEX function, so the result depends on the server's
            // connection character set rather than a local encoding. A connection that fails to
            // become active throws an Exception with a Hungarian message.
            myConn mc = new myConn("mc4", true);
            if (!mc.active)
            {
                throw new Exception("Adatbázis kapcsolódási hiba");
            }
            // The text is escaped and placed inside a quoted SQL literal, and null is sent as an
            // empty string. The result is read from the single row that a SELECT without a FROM
            // clause returns.
            getMyData md = new getMyData("SELECT CONVERT(HEX('" + MySqlHelper.EscapeString(text ?? "") + "'), CHAR) as res", mc.mc);
            mc = null;
            return md.dt.Rows[0]["res"].ToString();
        }

        //Hex > ASCII string
        public static string UNHEX(string text)
        {
            myConn mc = new myConn("mc4", true);
            if (!mc.active)
            {
                throw new Exception("Adatbázis kapcsolódási hiba");
            }
            // MySQL's UNHEX returns NULL for text that is not valid hex. The DBNull value's
            // ToString then gives an empty string, so bad input comes back as "" rather than an
            // error.
            getMyData md = new getMyData("SELECT CONVERT(UNHEX('" + MySqlHelper.EscapeString(text ?? "") + "'), CHAR) as res", mc.mc);
            mc = null;
            return md.dt.Rows[0]["res"].ToString();
        }
        /// <summary>
        /// Decodes without a database: each pair of hex digits becomes one byte, and the bytes are
        /// read as UTF-8. Example: "4142" gives the bytes 0x41 and 0x42, which decode to "AB".
        /// Blank, odd-length or non-hex input returns "", so an empty result covers both invalid
        /// input and empty content.
        /// </summary>
        public static string UnhexUtf8(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return "";

            // Trimming happens before the length check, so " 4142 " still decodes, while a string
            // with an odd number of digits is rejected before any parsing.
            hex = hex.Trim();
            if (hex.Length % 2 != 0) return ""; // páratlan hossz  rossz hex

            try
            {
                byte[] bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

                // Bytes that are not valid UTF-8 decode to U+FFFD replacement characters instead
                // of throwing, because Encoding.UTF8 uses a replacement fallback.
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return ""; // hibás hex karakter esetén
            }
        }



        //action-ök listája
        // default - no action
        public static IDictionary<string, string> soapActions = new Dictionary<string, string>() {
                    {"saml", "\"http://docs.oasis-open.org/ws-sx/ws-trust/200512/RST/Issue\""},
                    {"saml_ESZIG", "\"http://docs.oasis-open.org/ws-sx/ws-trust/200512/RST/Issue\""},
                    {"getRID", ""},

                    { "saml_X509", "\"http://docs.oasis-open.org/ws-sx/ws-trust/200512/RST/Issue\"" },
                    {"SP_SSO_ESZIG", "createEESZTEszigToken"},
                    {"SP_SSO_MOBIL", "createEESZTMobilToken"},
{"REC_deletePrescriptionSpBcp","\"\""},
                    {"GYSE_prescriptionDeleteSP","\"\""},
//torzs
                    {	"TOR_getTorzsV2",""	},	///TorzsService/getTorzsVerziok/
                    {	"TOR_getTorzsVerziok",""	},	///TorzsService/getTorzsVerziok/
                    {	"TOR_getNyilvantartasv2",""	},	///TorzsService/getTorzsVerziok/

// EHR
{"EHR_addOrUpdateDocument","\"http://eeszt.gov.hu/ns/ehr/ws/EHRService/v1/addOrUpdateDocument\""},	///EHR_v2/EHRService/
{"EHR_getDocument","\"http://eeszt.gov.hu/ns/ehr/ws/EHRService/v1/getDocument\""},	///EHR/ws/v1/EHRService/
{"EHR_getDocumentList","\"http://eeszt.gov.hu/ns/ehr/ws/EHRService/v1/getDocumentList\""},	///EHR/ws/v1/EHRService/
{"EHR_deleteDocument","\"http://eeszt.gov.hu/ns/ehr/ws/EHRService/v1/deleteDocument\""},	///EHR/ws/v1/EHRService/

{"EHR_addOrUpdateDocumentV2","\"http://eeszt.gov.hu/ns/ehr/ws/EHRService/v2/addOrUpdateDocument\""},	///EHR_v2/EHRService/
{"EHR_getDocumentV2","\"http://eeszt.gov.hu/ns/ehr/ws/EHRService/v2/getDocument\""},	///EHR_v2/EHRService/
{"EHR_getDocumentListV2","\"http://eeszt.gov.hu/ns/ehr/ws/EHRService/v2/getDocumentList\""},	///EHR_v2/EHRService/
{"EHR_deleteDocumentV2","\"http://eeszt.gov.hu/ns/ehr/ws/EHRService/v2/deleteDocument\""},	///EHR_v2/EHRService/

// BEU
{"BEU_deleteeBeutalo","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/deleteeBeutalo"},	///BEU-EPU/Service/
{"BEU_deleteIdopont","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/deleteIdopont"},	///BEU-EPU/Service/
{"BEU_deleteIdopontFoglalas","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/deleteIdopontFoglalas"},	///BEU-EPU/Service/
{"BEU_exportEroforrasRendelkezesreAllas","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/exportEroforrasRendelkezesreAllas"},	///BEU-EPU/Service/
{"BEU_foglalasVeglegesites","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/foglalasVeglegesites"},	///BEU-EPU/Service/
{"BEU_getIdoosztasSablon","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/getIdoosztasSablon"},	///BEU-EPU/Service/
{"BEU_getIdopontFoglalas","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/getIdopontFoglalas"},	///BEU-EPU/Service/
{"BEU_getRendeles","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/getRendeles"},	///BEU-EPU/Service/
{"BEU_getSzabadIdopont","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/getSzabadIdopont"},	///BEU-EPU/Service/
{"BEU_idoszeletDuplikalas","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/idoszeletDuplikalas"},	///BEU-EPU/Service/
{"BEU_idoszeletFoglalas","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/idoszeletFoglalas"},	///BEU-EPU/Service/
{"BEU_importEroforrasRendelkezesreAllas","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/importEroforrasRendelkezesreAllas"},	///BEU-EPU/Service/
{"BEU_postponeErvenyesitesiHatarido","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/postponeErvenyesitesiHatarido"},	///BEU-EPU/Service/
{"BEU_publishRendelesIdoszelet","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/publishRendelesIdoszelet"},	///BEU-EPU/Service/
{"BEU_reportIdopontFoglalasFelhasznalas","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/reportIdopontFoglalasFelhasznalas"},	///BEU-EPU/Service/
{"BEU_restorePublikalasiAllapot","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/restorePublikalasiAllapot"},	///BEU-EPU/Service/
{"BEU_savePublikalasiAllapot","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/savePublikalasiAllapot"},	///BEU-EPU/Service/
{"BEU_searchAllapotTortenet","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/searchAllapotTortenet"},	///BEU-EPU/Service/
{"BEU_searcheBeutalo","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/searcheBeutalo"},	///BEU-EPU/Service/
{"BEU_searchIdoosztasSablon","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/searchIdoosztasSablon"},	///BEU-EPU/Service/
{"BEU_searchIdopontFoglalas","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/searchIdopontFoglalas"},	///BEU-EPU/Service/
{"BEU_searchIdoszelet","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/searchIdoszelet"},	///BEU-EPU/Service/
{"BEU_searchIdoszeletDatum","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/searchIdoszeletDatum"},	///BEU-EPU/Service/
{"BEU_searchIdoszeletIntezmenySzolgaltatasTipus","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/searchIdoszeletIntezmenySzolgaltatasTipus"},	///BEU-EPU/Service/
{"BEU_searchRendeles","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/searchRendeles"},	///BEU-EPU/Service/
{"BEU_setBeuAllapot","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/setBeuAllapot"},	///BEU-EPU/Service/
{"BEU_updateeBeutalo","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/updateeBeutalo"},	///BEU-EPU/Service/
{"BEU_updateIdoosztasSablon","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/updateIdoosztasSablon"},	///BEU-EPU/Service/
{"BEU_updateIdopontFoglalas","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/updateIdopontFoglalas"},	///BEU-EPU/Service/
{"BEU_updateRendeles","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/updateRendeles"},	///BEU-EPU/Service/
{"BEU_updateRendelesIdoszelet","http://eeszt.gov.hu/ns/epu/ws/EPUService/v1/updateRendelesIdoszelet"},	///BEU-EPU/Service/

//KAT
{"KAT_addEventEntry","\"http://eeszt.gov.hu/ns/kat/ws/KATService/v1/addEventEntryV2\""},	///KAT/Service/
{"KAT_deleteEventEntry","\"http://eeszt.gov.hu/ns/kat/ws/KATService/v1/deleteEventEntry\""},	///KAT/Service/
{"KAT_getEventEntry","\"http://eeszt.gov.hu/ns/kat/ws/KATService/v1/getEventEntryV2\""},	///KAT/Service/
{"KAT_getEventEntryV2","\"http://eeszt.gov.hu/ns/kat/ws/KATPublicService/v2/getEventEntry\""},/////KAT_v2/PublicService/
{"KAT_addEventEntryV2","\"http://eeszt.gov.hu/ns/kat/ws/KATPublicService/v2/addEventEntry\""},///KAT_v2/PublicService/
{"KAT_getEventsByPatient","\"http://eeszt.gov.hu/ns/kat/ws/KATService/v1/getEventsByPatientV2\""},	///KAT/Service/
{"KAT_getEventsByPatientV2","\"http://eeszt.gov.hu/ns/kat/ws/KATService/v1/getEventsByPatientV2\""},	///KAT/Service/
{"KAT_updateEventEntry","\"http://eeszt.gov.hu/ns/kat/ws/KATService/v1/updateEventEntryV2\""}, ///KAT/Service/
{"KAT_updateEventEntryV2","\"http://eeszt.gov.hu/ns/kat/ws/KATPublicService/v2/updateEventEntry\""},///KAT_v2/PublicService/

// REC
{"REC_addPrescription","http://eeszt.gov.hu/ns/rec/ws/RECService/v1/addPrescription"},	///REC/Service/
{"REC_deletePrescription","http://eeszt.gov.hu/ns/rec/ws/RECService/v1/deletePrescription"},	///REC/Service/
{"REC_getPrescriptionDetail","http://eeszt.gov.hu/ns/rec/ws/RECService/v1/getPrescriptionDetail"},	///REC/Service/
{"REC_getPrescriptionDetailExt","http://eeszt.gov.hu/ns/rec/ws/RECService/v1/getPrescriptionDetailExt"},	///REC/Service/
{"REC_getPrescriptionDetailExtRev","http://eeszt.gov.hu/ns/rec/ws/RECService/v1/getPrescriptionDetailExtRev"},	///REC/Service/
{"REC_givingOut","REC_givingOut"},	///REC/Service/
{"REC_givingOutCancel","REC_givingOutCancel"},	///REC/Service/
{"REC_lockPrescription","REC_lockPrescription"},	///REC/Service/
{"REC_multiAddPrescription","http://eeszt.gov.hu/ns/rec/ws/RECService/v1/multAddPrescription"},	///REC/Service/
{"REC_searchPrescriptionByGroup","REC_searchPrescriptionByGroup"},	///REC/Service/
{"REC_searchPrescriptionByPatient","http://eeszt.gov.hu/ns/rec/ws/RECService/v1/searchPrescriptionByPatient"},	///REC/Service/
{"REC_unlockPrescription","REC_unlockPrescription"},	///REC/Service/

// GYSE
{"GYSE_prescriptionCreate",""},	///EGYSE/Service/
{"GYSE_prescriptionSearchByPatient",""},	///EGYSE/Service/
{"GYSE_prescriptionSearchById",""},	///EGYSE/Service/
{"GYSE_prescriptionDelete",""},	///EGYSE/Service/

// PRO
{"PRO_searchAdat","http://eeszt.gov.hu/ns/pro/ws/PROService/v1/searchAdat"},	///PRO/Service/
{"PRO_updateAdat","http://eeszt.gov.hu/ns/pro/ws/PROService/v1/updateAdatSablon"},	///PRO/Service/
{"PRO_deleteAdat","http://eeszt.gov.hu/ns/pro/ws/PROService/v1/deleteAdat"},	///PRO/Service/

// SZR
{"SZR_dokumentumBekuldes",""}, ///SZR/DokumentumService/
{"DOC_getDocumentList",""},   ///sp_edoc/EDocService/
{"DOC_addDocument",""},   ///sp_edoc/EDocService/
{"DOC_getDocument",""},   ///sp_edoc/EDocService/
{"DOC_revokeDocument",""}   ///sp_edoc/EDocService/
            };


        //fejlesztési környezet
        // URI-k nevei-
        public static IDictionary<string, string> dev_uris = new Dictionary<string, string>() {
            { "msaml", "https://dev-if.eeszt.gov.hu/STS_MOTP"},
            { "saml", "https://dev-if.eeszt.gov.hu/STS_OTP"}, //with otp
            { "saml_ESZIG", "https://dev-if.eeszt.gov.hu/STS_ESZIG"},
            { "getRID", "https://dev-if.eeszt.gov.hu/ESZIGEID/ESZIGEID_NO_SAML"},
            { "saml_X509", "https://dev-if.eeszt.gov.hu/STS_x509"}, //with x509

            { "TOR", "https://dev-if.eeszt.gov.hu/TOR" },
            { "EHR", "https://dev-if.eeszt.gov.hu:443/EHR_v2" },
            { "EHRV2", "https://dev-if.eeszt.gov.hu:443/EHR_v2" },
            { "BEU", "https://dev-if.eeszt.gov.hu/BEU-EPU/Service" },
            { "KAT", "https://dev-if.eeszt.gov.hu:443/KAT/Public" },
            { "KATV2", "https://dev-if.eeszt.gov.hu:443/KAT/Public_v2" },
            { "REC", "https://dev-if.eeszt.gov.hu:443/REC/Service"},
            { "PRO", "https://dev-if.eeszt.gov.hu:443/PRO/Service" },
            { "SZR", "https://dev-if.eeszt.gov.hu/SZR/DokumentumService" },
            { "GYSE","https://dev-if.eeszt.gov.hu:443/EGYSE/Service" },
            { "DOC","https://dev-sp-if.eeszt.gov.hu/sp_edoc/EDocService" },


            { "SP_SSO","https://dev-sp-if.eeszt.gov.hu/sp_sso_backend/SamlEESZTService" }, //Sso
            { "SP_REC_BCP","https://dev-sp-if.eeszt.gov.hu/sp_recbcp/EReceptBcpService" }, //Bcp Recept
            { "SP_GYSE","https://dev-sp-if.eeszt.gov.hu/EGYSE/SPService" },
            { "REC_BCP","https://dev-if.eeszt.gov.hu/REC/BCP_Service" } //Bcp Recept

        };

        //tesztkörnyezet elsődleges
        public static IDictionary<string, string> tst_uris = new Dictionary<string, string>() {
            { "msaml", "https://teszt-if.eeszt.gov.hu/STS_MOTP"},
            { "saml", "https://teszt-if.eeszt.gov.hu/STS_OTP"}, //with otp
            { "saml_ESZIG", "https://teszt-if.eeszt.gov.hu/STS_ESZIG"},
            { "getRID", "https://teszt-if.eeszt.gov.hu/ESZIGEID/ESZIGEID_NO_SAML"},
            { "saml_X509", "https://teszt-if.eeszt.gov.hu/STS_x509"}, //with x509

            { "TOR", "https://teszt-if.eeszt.gov.hu/TOR" },
            { "EHR", "https://teszt-if.eeszt.gov.hu:443/EHR_v2" },
            { "EHRV2", "https://teszt-if.eeszt.gov.hu:443/EHR_v2" },
            { "BEU", "https://teszt-if.eeszt.gov.hu/BEU-EPU/Service" },
            { "KAT", "https://teszt-if.eeszt.gov.hu:443/KAT/Public" },
            { "KATV2", "https://teszt-if.eeszt.gov.hu:443/KAT/Public_v2" },
            { "REC", "https://teszt-if.eeszt.gov.hu:443/REC/Service"},
            { "PRO", "https://teszt-if.eeszt.gov.hu:443/PRO/Service" },
            { "SZR", "https://teszt-if.eeszt.gov.hu/SZR/DokumentumService" },
            { "GYSE","https://teszt-if.eeszt.gov.hu:443/EGYSE/Service" },

            { "DOC","https://teszt-sp-if.eeszt.gov.hu/sp_edoc/EDocService" },

            { "SP_SSO","https://teszt-sp-if.eeszt.gov.hu/sp_sso_backend/SamlEESZTService" }, //Sso
            { "SP_REC_BCP","https://teszt-sp-if.eeszt.gov.hu/sp_recbcp/EReceptBcpService" }, //Bcp Recept
            { "SP_GYSE","https://teszt-sp-if.eeszt.gov.hu/EGYSE/SPService" },
            { "REC_BCP","https://teszt-if.eeszt.gov.hu/REC/BCP_Service" } //Bcp Recept
        };

        //tesztkörnyezet másodlagos
        public static IDictionary<string, string> tst2_uris = new Dictionary<string, string>() {
            { "msaml", "https://teszt2-if.eeszt.gov.hu/STS_MOTP"},
            { "saml", "https://teszt2-if.eeszt.gov.hu/STS_OTP"}, //with otp
            { "saml_ESZIG", "https://teszt2-if.eeszt.gov.hu/STS_ESZIG"},
            { "getRID", "https://teszt2-if.eeszt.gov.hu/ESZIGEID/ESZIGEID_NO_SAML"},
            { "saml_X509", "https://teszt2-if.eeszt.gov.hu/STS_x509"}, //with x509

            { "TOR", "https://teszt2-if.eeszt.gov.hu/TOR" },
            { "EHR", "https://teszt2-if.eeszt.gov.hu:443/EHR_v2" },
            { "EHRV2", "https://teszt2-if.eeszt.gov.hu:443/EHR_v2" },
            { "BEU", "https://teszt2-if.eeszt.gov.hu/BEU-EPU/Service" },
            { "KAT", "https://teszt2-if.eeszt.gov.hu:443/KAT/Public" },
            { "KATV2", "https://teszt2-if.eeszt.gov.hu:443/KAT/Public_v2" },
            { "REC", "https://teszt2-if.eeszt.gov.hu:443/REC/Service"},
            { "PRO", "https://teszt2-if.eeszt.gov.hu:443/PRO/Service" },
            { "SZR", "https://teszt2-if.eeszt.gov.hu/SZR/DokumentumService" },
            { "GYSE","https://teszt2-if.eeszt.gov.hu:443/EGYSE/Service" },

            { "DOC","https://teszt-sp-if.eeszt.gov.hu/sp_edoc/EDocService" },

            { "SP_SSO","https://teszt-sp-if.eeszt.gov.hu/sp_sso_backend/SamlEESZTService" }, //Sso
            { "SP_REC_BCP","https://teszt-sp-if.eeszt.gov.hu/sp_recbcp/EReceptBcpService" }, //Bcp Recept
            { "SP_GYSE","https://teszt-sp-if.eeszt.gov.hu/EGYSE/SPService" },
            { "REC_BCP","https://teszt2-if.eeszt.gov.hu/REC/BCP_Service" } //Bcp Recept
        };

        //uat környezet
        public static IDictionary<string, string> uat_uris = new Dictionary<string, string>() {
            { "msaml", "https://uat-portal.eeszt.gov.hu/STS_MOTP"},
            { "saml", "https://uat-portal.eeszt.gov.hu/STS_OTP"}, //with otp
            { "saml_ESZIG", "https://uat-portal.eeszt.gov.hu/STS_ESZIG"},
            { "getRID", "https://uat-portal.eeszt.gov.hu/ESZIGEID/ESZIGEID_NO_SAML"},
            { "saml_X509", "https://uat-portal.eeszt.gov.hu/STS_x509"}, //with x509

            { "TOR", "https://uat-portal.eeszt.gov.hu/TOR" },
            { "EHR", "https://uat-portal.eeszt.gov.hu:443/EHR" },
            { "EHRV2", "https://uat-portal.eeszt.gov.hu:443/EHR_v2" },
            { "BEU", "https://uat-portal.eeszt.gov.hu/BEU-EPU/Service" },
            { "KAT", "https://uat-portal.eeszt.gov.hu:443/KAT/Public" },
            { "KATV2", "https://uat-portal.eeszt.gov.hu:443/KAT/Public_v2" },
            { "REC", "https://uat-portal.eeszt.gov.hu:443/REC/Service"},
            { "PRO", "https://uat-portal.eeszt.gov.hu:443/PRO/Service" },
            { "SZR", "https://uat-if.eeszt.gov.hu/SZR/DokumentumService" },
            { "GYSE","https://uat-if.eeszt.gov.hu/EGYSE/Service" },

            { "DOC","https://uat-sp-if.eeszt.gov.hu/sp_edoc/EDocService" },

            { "SP_SSO","https://uat-sp-if.eeszt.gov.hu/sp_sso_backend/SamlEESZTService" }, //Sso
            { "SP_REC_BCP","https://uat-sp-if.eeszt.gov.hu/sp_recbcp/EReceptBcpService" }, //Bcp Recept
            { "SP_GYSE","https://uat-sp-if.eeszt.gov.hu/EGYSE/SPService" },
            { "REC_BCP","https://uat-if.eeszt.gov.hu/REC/BCP_Service" } //Bcp Recept
        };

        //éles környezet
        public static IDictionary<string, string> prod_uris = new Dictionary<string, string>() {
            { "msaml", "https://if.eeszt.gov.hu/STS_MOTP"},
            { "saml", "https://if.eeszt.gov.hu/STS_OTP"}, //with otp
            { "saml_ESZIG", "https://if.eeszt.gov.hu/STS_ESZIG"},
            { "getRID", "https://if.eeszt.gov.hu/ESZIGEID/ESZIGEID_NO_SAML"},
            { "saml_X509", "https://if.eeszt.gov.hu/STS_x509"}, //with x509

            { "TOR", "https://if.eeszt.gov.hu/TOR" },
            { "EHR", "https://if.eeszt.gov.hu:443/EHR" },
            { "EHRV2", "https://if.eeszt.gov.hu:443/EHR_v2" },
            { "BEU", "https://if.eeszt.gov.hu/BEU-EPU/Service" },
            { "KAT", "https://if.eeszt.gov.hu:443/KAT/Public" },
            { "KATV2", "https://if.eeszt.gov.hu:443/KAT/Public_v2" },
            { "REC", "https://if.eeszt.gov.hu:443/REC/Service"},
            { "PRO", "https://if.eeszt.gov.hu:443/PRO/Service" },
            { "SZR", "https://if.eeszt.gov.hu/SZR/DokumentumService" },
            { "GYSE","https://if.eeszt.gov.hu/EGYSE/Service" },

            { "DOC","https://sp-if.eeszt.gov.hu/sp_edoc/EDocService" },

            { "SP_SSO","https://sp-if.eeszt.gov.hu/sp_sso_backend/SamlEESZTService" }, //Sso
            { "SP_REC_BCP","https://sp-if.eeszt.gov.hu/sp_recbcp/EReceptBcpService" }, //Bcp Recept
            { "SP_GYSE","https://sp-if.eeszt.gov.hu/EGYSE/SPService" },
            { "REC_BCP","https://if.eeszt.gov.hu/REC/BCP_Service" } //Bcp Recept
        };

    }
}
