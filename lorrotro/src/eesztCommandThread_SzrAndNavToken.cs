/*
 * Three command handlers, each reading named parameters from a message string with getStringParam,
 * doing one external exchange and reporting to a window through cdHandler.sendCdMessage with an
 * "OK-" or "ER-" text under a per-command code. SZR_dokumentumBekuldes loads one szreg row, fills
 * an embedded XML report template from it, and sends the report either straight to the NNK
 * endpoint with the practice's client certificate or inside an eeszt SOAP request. It then writes
 * the outcome back to szreg. invoiceManualUpload hands its parameters to invoiceUpload, and
 * NAV_getToken builds a signed token request and decodes the returned token with the exchange key.
 * Each handler catches its own exceptions, logs them and reports them rather than rethrowing.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using DocumentFormat.OpenXml;
using Ionic.Zip;
using eeszt;
using lorrotro;

namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// One connection is opened and shared by every query and update here; the success path
        /// closes it and sets it to null, and finally closes it otherwise. Any exception, including
        /// the ones thrown on purpose after a failed NNK or SOAP reply, lands in the catch and is
        /// reported with code 701.
        /// </summary>
        public static void SZR_dokumentumBekuldes(string msg)
        {
            string functionName = "SZR_dokumentumBekuldes";
            string samlId = getStringParam(msg, "samlId");
            string UserId = getStringParam(msg, "UserId");
            string UserName = getStringParam(msg, "UserName");
            string ClientUserId = getStringParam(msg, "ClientUserId");
            string organizationId = getStringParam(msg, "organizationId");
            string organizationName = getStringParam(msg, "organizationName");
            string organizationUnitId = getStringParam(msg, "organizationUnitId");
            string organizationUnitName = getStringParam(msg, "organizationUnitName");
            string az = getStringParam(msg, "az");
            string wTitle = getStringParam(msg, "wTitle");
            myConn conn = null;

            try
            {
                conn = new myConn("mc1", true, "");
                // az picks the report row; Rows[0] needs a match, so an unknown az makes the
                // indexer throw and the catch reports it.
                getMyData gmd = new getMyData("SELECT * FROM szreg WHERE az='" + MySqlHelper.EscapeString(az) + "'", conn.mc);
                DataRow dr = gmd.dt.Rows[0];

                eeszt.eesztRequest soap = null;

                // Only the first intezet row is read; its techUser flag and techUsername decide
                // which identity signs and fills the request.
                gmd = new getMyData("SELECT techUser, techUserName from intezet ", conn.mc);


                // The flag counts as set only when the column converts to the exact text True.
                bool useTech = (gmd.dt.Rows[0]["techUser"].ToString() == "True");
                // Both the global vars.techUser and the institute flag must hold. Then the SAML
                // from getSamlWithX509, read back from vars.xs, is used with 20000 in the
                // constructor, and all three user fields become techUsername. Otherwise the SAML
                // found by samlId is used with 10000, and int.Parse throws on a non-numeric
                // samlId.
                if (vars.techUser && useTech)
                {
                    getSamlWithX509();
                    samls s = vars.xs;
                    soap = new eeszt.eesztRequest("SZR_dokumentumBekuldes", Helper.geturi("SZR_dokumentumBekuldes"), s.saml, 20000, s.privateCert, -1);
                    UserId = gmd.dt.Rows[0]["techUsername"].ToString();
                    UserName = gmd.dt.Rows[0]["techUsername"].ToString();
                    ClientUserId = gmd.dt.Rows[0]["techUsername"].ToString();
                }
                else
                {
                    soap = new eeszt.eesztRequest("SZR_dokumentumBekuldes", Helper.geturi("SZR_dokumentumBekuldes"),
                        vars.findSaml(int.Parse(samlId)).saml, 10000, vars.findSaml(int.Parse(samlId)).privateCert, -1);

                }
                     


                soap.logging_add("v31");

                // node and tag_prefix are set before each group of req_param_add calls, which
                // places that group under the named node path with that prefix. Each group
                // therefore has to follow its own node setting.
                soap.node = "v3:businessMessageHeader, v31:initiator";
                soap.tag_prefix = "v31";
                soap.req_param_add("userId", UserId, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("userName", UserName, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);

                soap.req_param_add("clientUserId", UserId, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("applicationId", vars.applicationId, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("applicationName", vars.applicationName, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("applicationFunction", functionName, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("organizationId", organizationId, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("organizationName", organizationName, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("organizationUnitId", organizationUnitId, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("organizationUnitName", organizationUnitName, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);


                // The representedUser block takes ClientUserId from the message, or techUsername
                // on the technical-user path.
                soap.node = "v3:businessMessageHeader, v31:representedUser";
                soap.tag_prefix = "v31";
                soap.req_param_add("userId", UserId, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("userName", UserName, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("clientUserId", ClientUserId, (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);

                soap.node = "v11:businessMessageContent, v11:dokumentum, v32:businessObjectIdentification";
                soap.tag_prefix = "v32";
                // The id is eeintegrationId, then the text DOKIPLUS, then twelve digits of the
                // current UTC time down to the second. Two sends of the same row within one second
                // get the same id.
                soap.req_param_add("integrationId", dr["eeintegrationId"].ToString() + "DOKIPLUS" + DateTime.Now.ToUniversalTime().ToString("yyMMddHHmmss"), (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);

                XmlDocument xml = new XmlDocument();

                // The first character of jelentesTipusAzon picks the template: "1" loads
                // fertozoJelentes and anything else loads fertozoKijelentes. An empty value makes
                // Substring throw.
                if (dr["jelentesTipusAzon"].ToString().Substring(0, 1) == "1")
                    xml.LoadXml(Properties.Resources.fertozoJelentes);
                else
                    xml.LoadXml(Properties.Resources.fertozoKijelentes);
                
                // The same GUID goes into the document here and into szreg.tranzakcioId after a
                // successful send.
                string tId = Guid.NewGuid().ToString();
                XMLHelper.setInner(xml, "tranzakcioID", tId);
                XMLHelper.setInner(xml, "jelentesTipusAzon", dr["jelentesTipusAzon"].ToString().Substring(0, 1));
                XMLHelper.setInner(xml, "betegTajAzon", dr["betegTajAzon"].ToString());
                XMLHelper.setInner(xml, "betegTaj", dr["betegTaj"].ToString());
                XMLHelper.setInner(xml, "betegNev", dr["betegNev"].ToString());
                // Date columns are cast straight to DateTime, so a database null throws. Values
                // are shifted to local time and written as four-digit year, month and day
                // separated by dots.
                XMLHelper.setInner(xml, "betegSzuletesiDatum", ((DateTime)dr["betegSzuletesiDatum"]).ToLocalTime().ToString("yyyy.MM.dd"));
                XMLHelper.setInner(xml, "betegNem", dr["betegNem"].ToString());
                XMLHelper.setInner(xml, "megbetegedesHelyIrsz", dr["megbetegedesHelyIrsz"].ToString());
                XMLHelper.setInner(xml, "megbetegedesHelyTelep", dr["megbetegedesHelyTelep"].ToString());
                XMLHelper.setInner(xml, "megbetegedesHelyUtcatol", dr["megbetegedesHelyUtcatol"].ToString());
                string tStr = dr["betegsegBno"].ToString();
                
                // The column holds a code, a colon and text; Split keeps only the part before the
                // first colon, or the whole value if there is no colon.
                XMLHelper.setInner(xml, "betegsegBno", tStr.Split(':')[0]);
                // Only the report template takes the illness start date and place of care; the
                // other template takes the outcome fields instead.
                if (dr["jelentesTipusAzon"].ToString().Substring(0, 1) == "1")
                {
                    XMLHelper.setInner(xml, "megbetegedesKezdete", ((DateTime)dr["megbetegedesKezdete"]).ToLocalTime().ToString("yyyy.MM.dd"));
                    tStr = dr["apolasHelye"].ToString();
                    // The value must contain a colon. Without one, IndexOf returns -1, Substring
                    // throws and the run goes to the catch.
                    XMLHelper.setInner(xml, "apolasHelye", tStr.Substring(0, tStr.IndexOf(":")));
                }
                else
                {
                    // The outcome code is cut at the first colon, just like the place of care
                    // above.
                    tStr = dr["megbetegedesKimenetele"].ToString();
                    XMLHelper.setInner(xml, "megbetegedesKimenetele", tStr.Substring(0, tStr.IndexOf(":")));
                    XMLHelper.setInner(xml, "megbetegedesKimenetelDatum", ((DateTime)dr["megbetegedesKimenetelDatum"]).ToLocalTime().ToString("yyyy.MM.dd"));
                    tStr = dr["betegsegBno"].ToString();
                    // The outcome diagnosis reuses the BNO code: an empty column gives an empty
                    // element, otherwise the code before the colon is used.
                    if (tStr != "")
                        XMLHelper.setInner(xml, "megbetegedesKimenetelDiagnozis", tStr.Split(':')[0]);
                    else
                        XMLHelper.setInner(xml, "megbetegedesKimenetelDiagnozis", "");
                }
                XMLHelper.setInner(xml, "bejelentoOrvosAzon", dr["bejelentoOrvosAzon"].ToString());
                XMLHelper.setInner(xml, "bejelentoKorhazAzon", dr["bejelentoKorhazAzon"].ToString());


                // There are three cases. An empty column blanks all three antigen fields, a first
                // character of "1" fills the result code and date, and any other first character
                // blanks the result and date.
                if (dr["antigenGyorsteszt"].ToString() != "")
                {
                    XMLHelper.setInner(xml, "antigenGyorsteszt", dr["antigenGyorsteszt"].ToString().Substring(0, 1));
                    if (dr["antigenGyorsteszt"].ToString().Substring(0, 1) == "1")
                    {
                        XMLHelper.setInner(xml, "antigenGyorstesztEredmeny", dr["antigenGyorstesztEredmeny"].ToString().Substring(0, 1));
                        XMLHelper.setInner(xml, "antigenGyorstesztDatum", ((DateTime)dr["antigenGyorstesztDatum"]).ToLocalTime().ToString("yyyy.MM.dd"));
                    }
                    else
                    {
                        XMLHelper.setInner(xml, "antigenGyorstesztEredmeny", "");
                        XMLHelper.setInner(xml, "antigenGyorstesztDatum", "");
                    }
                }
                else
                {
                    XMLHelper.setInner(xml, "antigenGyorsteszt", "");
                    XMLHelper.setInner(xml, "antigenGyorstesztEredmeny", "");
                    XMLHelper.setInner(xml, "antigenGyorstesztDatum", "");
                }

                // Vaccination follows the same three cases. The second dose date is filled only
                // when masodikOltas converts to True.
                if (dr["oltottsag"].ToString() != "")
                {
                    XMLHelper.setInner(xml, "oltottsag", dr["oltottsag"].ToString().Substring(0, 1));
                    if (dr["oltottsag"].ToString().Substring(0, 1) == "1")
                    {
                        XMLHelper.setInner(xml, "oltoanyag", dr["oltoanyag"].ToString().Substring(0, 1));
                        XMLHelper.setInner(xml, "elsoOltasDatuma", ((DateTime)dr["elsoOltasDatuma"]).ToLocalTime().ToString("yyyy.MM.dd"));
                        if (dr["masodikOltas"].ToString() == "True")
                            XMLHelper.setInner(xml, "masodikOltasDatuma", ((DateTime)dr["masodikOltasDatuma"]).ToLocalTime().ToString("yyyy.MM.dd"));
                        else
                            XMLHelper.setInner(xml, "masodikOltasDatuma", "");
                    }
                    else
                    {
                        XMLHelper.setInner(xml, "oltoanyag", "");
                        XMLHelper.setInner(xml, "elsoOltasDatuma", "");
                        XMLHelper.setInner(xml, "masodikOltasDatuma", "");
                    }
                }
                else{
                    XMLHelper.setInner(xml, "oltottsag", "");
                    XMLHelper.setInner(xml, "oltoanyag", "");
                    XMLHelper.setInner(xml, "elsoOltasDatuma", "");
                    XMLHelper.setInner(xml, "masodikOltasDatuma", "");
                }
                // The ampersand is replaced first so that the entities made by the later
                // replacements are not escaped a second time.
                XMLHelper.setInner(xml, "egyebMegjegyzes", dr["egyebMegjegyzes"].ToString().Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;")
                    .Replace("'", "&apos;"));
                XMLHelper.setInner(xml, "betegEmail", dr["betegEmail"].ToString());
                XMLHelper.setInner(xml, "betegTelefonszam", dr["betegTelefonszam"].ToString());

                // The filled template's InnerXml is UTF-8 encoded and then Base64 encoded to form
                // the document content of the SOAP body.
                soap.node = "v11:businessMessageContent, v11:dokumentum";
                soap.tag_prefix = "v11";
                soap.req_param_add("dokumentumTartalom", Convert.ToBase64String(Encoding.UTF8.GetBytes(xml.InnerXml)), (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.req_param_add("kulsoAzonosito", dr["kulsoAzonosito"].ToString(), (int)eeszt.eesztRequest.reqFieldProp.fieldRequired);
                soap.node = "ns5:dokumkentumAzonosito";
                soap.tag_prefix = "";

                // Response fields are registered in order, and the final update reads res_param[0]
                // as dokumentumId, so this call must stay before the verzio one.
                soap.res_param_add("ns5:dokumentumId", 1, "");
               
                
                soap.node = "ns5:dokumkentumAzonosito";
                soap.tag_prefix = "";

                soap.res_param_add("ns5:verzio", 1, "");
               
                // The outgoing report is written to Debug\SZR.xml under vars.inifiledir, and each
                // send overwrites the file. CreateDirectory does nothing if the folder already
                // exists.
                var bytes = Encoding.UTF8.GetBytes(xml.OuterXml);
                Directory.CreateDirectory(vars.inifiledir + "\\Nordebex\\eesztErrorLog\\Debug");
                using (FileStream sourceStream = File.Create(vars.inifiledir + "\\Nordebex\\eesztErrorLog\\Debug\\SZR.xml"))
                {
                    sourceStream.Write(bytes, 0, bytes.Length);
                    sourceStream.Close();
                }

                // The practice row is found through the report's r_az. Its useNNKCert value
                // decides which of the two send paths below runs.
                gmd = new getMyData("SELECT useNNKCert, NNKCert, NNKCertPw FROM rendelo WHERE az=\"" + MySqlHelper.EscapeString(dr["r_az"].ToString()) + "\"", conn.mc);
                DataRow rendeloNnk = gmd.dt.Rows[0];
                
                // The certificate is read only when the practice sends straight to NNK.
                X509Certificate2 nnkClientCert = rendeloNnk["useNNKCert"].ToString() == "True" ? new X509Certificate2((byte[])rendeloNnk["NNKCert"], rendeloNnk["NNKCertPw"].ToString()) : null;
                gmd = null;
                // Direct path. The protocol setting on ServicePointManager applies to the whole
                // process. The bare report XML, not the eeszt SOAP envelope, is posted with the
                // Operation header addJelentesek, the practice certificate and a 100000 ms
                // timeout.
                if (rendeloNnk["useNNKCert"].ToString() == "True" && nnkClientCert != null)
                {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(vars.NNKEndpoint);
                    webRequest.Headers.Clear();
                    webRequest.Headers.Add("Operation", "addJelentesek");
                    webRequest.ContentType = "application/soap+xml;charset=\"utf-8\"";
                    webRequest.Accept = "application/soap+xml";
                    webRequest.Method = "POST";
                    webRequest.ClientCertificates.Add(nnkClientCert);
                    webRequest.Timeout = 100000;

                    byte[] encdata = Encoding.UTF8.GetBytes(xml.OuterXml);

                    // The bytes go straight to the request stream; disposing the StreamWriter also
                    // closes that stream.
                    using (Stream stream = webRequest.GetRequestStream())
                    {
                        using (var writer = new StreamWriter(stream))
                        {
                            stream.Write(encdata, 0, encdata.Length);
                        }
                    }
                    encdata = null;
                    string resp = string.Empty;
                    // GetResponse throws a WebException on an error HTTP status, and the catch
                    // handles it.
                    WebResponse response = webRequest.GetResponse();
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        resp = sr.ReadToEnd();
                    }

                    // The raw reply is saved next to the request as SZR_resp.xml.
                    bytes = Encoding.UTF8.GetBytes(resp);
                    using (FileStream sourceStream = File.Create(vars.inifiledir + "\\Nordebex\\eesztErrorLog\\Debug\\SZR_resp.xml"))
                    {
                        sourceStream.Write(bytes, 0, bytes.Length);
                        sourceStream.Close();
                    }

                    // notify becomes "1" only when the first sikeresMuvelet element reads exactly
                    // true and no hiba element exists. Otherwise it becomes "3", including when
                    // sikeresMuvelet is missing; for example, true together with a hiba element
                    // still gives "3".
                    string respResult = "";
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(resp);
                    System.Xml.XmlElement root = xDoc.DocumentElement;
                    XmlNodeList l = root.GetElementsByTagName("sikeresMuvelet");
                    if (l.Count > 0) respResult = l.Item(0).InnerXml;
                    string notify = "0";
                    if (respResult == "true") notify = "1";
                    else notify = "3";
                    l = root.GetElementsByTagName("hiba");
                    if (l.Count > 0) notify = "3";

                    // If the connection is no longer active, the error is logged and the method
                    // returns without sending any window message.
                    if (!conn.active)
                    {
                        errorLog.writeError(functionName, conn.errorString);
                        return;
                    }

                    MySqlCommand ua = new MySqlCommand();
                    ua.Connection = conn.mc;
                    // The status and the full reply are stored before the check below, so a failed
                    // send still leaves its reply in szreg.
                    ua.CommandText = "UPDATE szreg SET NNKNotify='" + notify + "', resp='" + MySqlHelper.EscapeString(resp) + "'  WHERE az=@az";
                    ua.Parameters.AddWithValue("@az", az);
                    ua.ExecuteNonQuery();
                    ua = null;

                    // Throwing with the reply text sends the failure through the common catch,
                    // which reports it to the window.
                    if (notify == "3")
                        throw new Exception(resp);
                }
            
                // Only the exact text False takes the eeszt SOAP path; on failure the error
                // message is logged and thrown on to the catch.
                if (rendeloNnk["useNNKCert"].ToString() == "False")
                    if (!soap.request())
                    {
                        errorLog.writeError(functionName, soap.errorMessage);
                        throw new ArgumentException(soap.errorMessage);
                    }

                if (!conn.active)
                {
                    errorLog.writeError(functionName, conn.errorString);
                    return;
                }

                MySqlCommand uc = new MySqlCommand();
                uc.Connection = conn.mc;
                // Runs after either path. It stores the row's verzio as eeup, the transaction GUID
                // and the first response parameter. Concatenating with an empty string turns a
                // null Value into an empty string.
                uc.CommandText = "UPDATE szreg SET eeup=@eeup, tranzakcioId = @tranzakcioId, dokumentumId=@dokumentumId WHERE az=@az";
                uc.Parameters.AddWithValue("@eeup", dr["verzio"]);
                uc.Parameters.AddWithValue("@tranzakcioId", tId);
                uc.Parameters.AddWithValue("@dokumentumId", "" + soap.res_param[0].Value);
                uc.Parameters.AddWithValue("@az", az);
                uc.ExecuteNonQuery();
                

                // Setting conn to null keeps finally from closing the connection a second time.
                conn.Close();
                conn = null;
                uc = null;
                cdHandler.sendCdMessage(wTitle, 701, "OK-");
            }
            catch (Exception ex)
            {
                // The error goes to sendError and the log. The window message is sent only when
                // the message carried a wTitle.
                sendError(functionName, ex.Message, browser: organizationUnitId, organisaton: organizationId, userId: UserId);
                errorLog.writeError(functionName, ex.Message, ex);
                if (wTitle != "")
                    cdHandler.sendCdMessage(wTitle, 701, "ER-" + ex.Message);

            }
            finally
            {
                if (conn != null && conn.mc != null) conn.Close();
            }
        }

        /// <summary>
        /// Passes the invoice and storno20 values to invoiceUpload and reports with code 3001. On
        /// failure the window gets a fixed failure line, a line break and the exception message.
        /// </summary>
        public static void invoiceManualUpload(string msg)
        {
            string functionName = "invoiceManualUpload";
            string wTitle = getStringParam(msg, "wTitle");
            string szamla = getStringParam(msg, "szamla");
            string storno20 = getStringParam(msg, "storno20");
            try
            {
                invoiceUpload(szamla, storno20);
                cdHandler.sendCdMessage(wTitle, 3001, "OK-");
            }catch (Exception e)
            {
                errorLog.writeError(functionName, e.Message, e);
                cdHandler.sendCdMessage(wTitle, 3001, "ER-Sikertelen számlafeltöltés\r\n" + e.Message);
            }
        }

        /// <summary>
        /// The token and validity values start at fixed placeholders and are filled from the NAV
        /// reply.
        /// </summary>
        public static void NAV_getToken(string msg)
        {
            string functionName = "NAV_getToken";
            string token = "";
            DateTime tokenValidityFrom = DateTime.Parse("2000-01-01T00:00:00");
            DateTime tokenValidityTo = DateTime.Parse("2000-01-01T00:00:00");

            string wTitle = getStringParam(msg, "wTitle");
            string user = getStringParam(msg, "user");
            string pw = getStringParam(msg, "pw");
            string signKey = getStringParam(msg, "signKey");
            string exchangeKey = getStringParam(msg, "exchangeKey");
            string sz_adosz = getStringParam(msg, "sz_adosz");

            try
            {
                // One UTC instant feeds the request id, the timestamp and the signature, so all
                // three agree. The request id is "T" followed by twelve digits.
                DateTime ut = DateTime.Now.ToUniversalTime();
                NAVRequest soap = new NAVRequest("getNAVToken", 60000);
                soap.node = "common:header";
                soap.tag_prefix = "";
                string requestId = "T" + ut.ToString("yyMMddHHmmss");
                soap.req_param_add("common:requestId", requestId, 0);
                // This gives milliseconds and a literal Z, with T as a literal separator between
                // date and time.
                string ts = ut.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                soap.req_param_add("common:timestamp", ts, 0);
                soap.node = "common:user";
                soap.tag_prefix = "";
                soap.req_param_add("common:login", user, 0);
                // The password is sent only as a SHA-512 hash. The tax number is the first eight
                // characters of sz_adosz, and a shorter value makes Substring throw.
                string pwHash = sha512hash(pw);
                soap.req_param_add("common:passwordHash", pwHash, 0);
                soap.req_param_add("common:taxNumber", sz_adosz.Substring(0, 8), 0);
                // The signed text is the request id, then the same instant as fourteen digits,
                // then signKey; it is hashed with sha3512hash.
                string sig = requestId + ut.ToString("yyyyMMddHHmmss") + signKey;
                soap.req_param_add("common:requestSignature", sha3512hash(sig), 0);
                soap.node = "software";
                soap.tag_prefix = "";
                // The software block uses fixed identity values plus the entry assembly's version.
                soap.req_param_add("softwareId", "HU00000000DP000001", 0);
                soap.req_param_add("softwareName", "Dokiplus", 0);
                soap.req_param_add("softwareOperation", "LOCAL_SOFTWARE",0);
                soap.req_param_add("softwareMainVersion", Assembly.GetEntryAssembly().GetName().Version.ToString(), 0);
                soap.req_param_add("softwareDevName", "Example Developer ev.", 0);
                soap.req_param_add("softwareDevContact", "developer@mail.example", 0);
                soap.req_param_add("softwareDevCountryCode", "HU", 0);
                soap.req_param_add("softwareDevTaxNumber", "00000000", 0);
                // Clearing node and prefix after the last group leaves no path set when the
                // request is built.
                soap.node = "";
                soap.tag_prefix = "";

                // The request goes to vars.UrlTokenExchange, and the parsed reply is read from
                // soap.resp.
                soap.request(vars.UrlTokenExchange);

                XmlElement root = soap.resp.DocumentElement;
                // Elements are matched by local name within the OSA 3.0 API namespace. If one is
                // missing, Item(0) returns null and the access below throws into the catch.
                XmlNodeList tokenNodes = root.GetElementsByTagName("encodedExchangeToken", "http://schemas.nav.gov.hu/OSA/3.0/api");
                XmlNodeList validFromNodes = root.GetElementsByTagName("tokenValidityFrom", "http://schemas.nav.gov.hu/OSA/3.0/api");
                XmlNodeList validToNodes = root.GetElementsByTagName("tokenValidityTo", "http://schemas.nav.gov.hu/OSA/3.0/api");

                // The Base64 token is decoded and passed with exchangeKey to EncryptAES with
                // false. A null result is turned into an error saying the exchange key is wrong.
                byte[] encryptedBytes = System.Convert.FromBase64String(tokenNodes.Item(0).InnerXml);
                token = EncryptAES(encryptedBytes, exchangeKey, false);
                if (token == null) throw new Exception("A NAV onlineszámla cserekulcs nem megfelelő!");
                // The validity bounds are read with DateTime.Parse and replace the placeholder
                // values.
                tokenValidityFrom = DateTime.Parse(validFromNodes.Item(0).InnerXml);
                tokenValidityTo = DateTime.Parse(validToNodes.Item(0).InnerXml);
                // Success and failure are both reported under code 3004.
                cdHandler.sendCdMessage(wTitle, 3004, "OK-");
            }
            catch (Exception e)
            {
                errorLog.writeError(functionName, e.Message, e);
                cdHandler.sendCdMessage(wTitle, 3004, "ER-" + e.Message);
            }
        }
    }

}
