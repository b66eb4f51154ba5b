/*
 * Fetches records from a remote health service and stores what comes back in a MySQL database.
 * Each method reads its inputs from msg with getStringParam and builds an eesztRequest from the
 * SAML entry that findSaml returns for samlId. It fills the header's initiator and representedUser
 * groups and the content, sends the request, and writes to the database only after the request
 * succeeds. The two KAT methods update one eekat row, and can add an onvizsgalat row, for an event
 * entry. EHR_getDocumentListV2 replaces the stored eeEhr document list for a karton row. Results
 * go back through cdHandler.sendCdMessage to the window named by wTitle: "OK-" for success, "ER-"
 * plus the error text on failure.
 */
using System;
using System.Xml;
using System.Data;
using System.Text;
using MySql.Data.MySqlClient;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using Ionic.Zip;
using System.IO.Compression;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Security.Cryptography.Xml;
using System.Web.UI;
using System.IdentityModel.Tokens;
using System.ServiceModel.Security;
using System.ServiceModel;
using System.Net.Http;
using eeszt;


namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// Fetches one event entry by id and writes the reply's fields onto the eekat row whose az
        /// equals eekataz. When the reply carries a data payload, it also stores a self-assessment
        /// row and a report classification parsed from it. Apart from the inactive-connection
        /// return, the method ends by sending an empty code 105 message to wTitle, so a handled
        /// failure produces two messages: "ER-..." first, then the empty one.
        /// </summary>
        public static void KAT_getEventEntry(string msg)
        {

            // functionname is passed to eeszt.Helper.geturi to pick the endpoint, is sent as
            // applicationFunction in the header, and tags every error log entry.
            string functionname = "KAT_getEventEntry";
            // samlId is parsed with int.Parse inside the try, so a non-numeric value throws
            // FormatException there and is logged and reported as an ER message like a request
            // failure.
            string samlid = getStringParam(msg, "samlId");
            string UserId = getStringParam(msg, "UserId");
            string UserName = getStringParam(msg, "UserName");
            string ClientUserId = getStringParam(msg, "ClientUserId");
            string organizationId = getStringParam(msg, "organizationId");
            string organizationName = getStringParam(msg, "organizationName");
            string organizationUnitId = getStringParam(msg, "organizationUnitId");
            string organizationUnitName = getStringParam(msg, "organizationUnitName");
            string wTitle = getStringParam(msg, "wTitle");
            // The two break-glass values are forwarded as they are, under the names surgos and
            // surgosOk in the message content.
            string breakGlass = getStringParam(msg, "breakGlass");
            string breakGlassOk = getStringParam(msg, "breakGlassOk");
            // eekataz keys everything this method writes: the request's kapcs, the az match of
            // both eekat UPDATEs and the kapcs column of the onvizsgalat insert.
            string eekataz = getStringParam(msg, "eekataz");
            // verzio is optional; an empty value leaves the version element out of the request.
            string eekatverzio = getStringParam(msg, "verzio");
            string evententry = getStringParam(msg, "id");
            // c is declared outside the try so the finally block can close a connection that an
            // exception left open.
            myConn c = null;


            try
            {
                // The SAML assertion and the private certificate both come from the same findSaml
                // entry, so they always belong to the one samlId.
                eesztRequest req = new eesztRequest( functionname,
                                eeszt.Helper.geturi(functionname),
                                vars.findSaml(int.Parse(samlid)).saml,
                                10000,
                                vars.findSaml(int.Parse(samlid)).privateCert);

                // esetkapcs is set to "0" here; neither other method sets it, and this method
                // passes an empty string to logging_add where the others pass a prefix.
                req.kapcs = eekataz;
                req.esetkapcs = "0";
                req.tablename = "eekat";
                req.logging_add("");

                // Each req.node and req.tag_prefix assignment is followed by the req_param_add
                // calls meant for it, so moving a call across a node assignment moves it to
                // another group.
                req.node = "v11:businessMessageHeader, v12:initiator";
                req.tag_prefix = "v12";
                req.req_param_add("userId", UserId, 1);
                req.req_param_add("userName", UserName, 1);
                req.req_param_add("clientUserId", UserId, 1);
                req.req_param_add("applicationId", vars.applicationId, 1);
                req.req_param_add("applicationName", vars.applicationName, 1);
                req.req_param_add("applicationFunction", functionname, 1);
                req.req_param_add("organizationId", organizationId, 1);
                req.req_param_add("organizationName", organizationName, 1);
                req.req_param_add("organizationUnitId", organizationUnitId, 1);
                req.req_param_add("organizationUnitName", organizationUnitName, 1);

                // representedUser repeats UserId and UserName but carries ClientUserId from the
                // message as clientUserId.
                req.node = "v11:businessMessageHeader, v12:representedUser";
                req.tag_prefix = "v12";
                req.req_param_add("userId", UserId, 1);
                req.req_param_add("userName", UserName, 1);
                req.req_param_add("clientUserId", ClientUserId, 1);

                // The event id sits three levels down in the content, under the v13 prefix; the
                // optional version joins it in the same group.
                req.node = "v1:businessMessageContent, v1:esemenyID, v13:EESZTID";
                req.tag_prefix = "v13";
                req.req_param_add("id", evententry, 1);
                if (eekatverzio != "")
                    req.req_param_add("version", eekatverzio, 1);

                // The node is reset to the content element itself so the two surgos flags sit
                // directly under it.
                req.node = "v1:businessMessageContent";
                req.tag_prefix = "v1";
                req.req_param_add("surgos", breakGlass, 1);
                req.req_param_add("surgosOk", breakGlassOk, 1);

                // On failure the error is logged here and thrown; the outer catch logs it a second
                // time and sends the ER message. No database write has happened yet, so the eekat
                // row is untouched.
                if (!req.request())
                {
                    errorLog.writeError(functionname, req.errorMessage);
                    throw new System.ArgumentException(req.errorMessage);
                }
                // Only the first businessContent element is read; when there is none, Item(0)
                // returns null and businessContent is null.
                XmlNodeList nodeList = req.resp.GetElementsByTagName("businessContent");
                XmlElement businessContent = (XmlElement)nodeList.Item(0);
                // vege holds either a single space or a complete "ellatasVege='...', " assignment,
                // so the SET list stays valid both ways: "SET  beutaloOsztaly = ..." or "SET
                // ellatasVege='...', beutaloOsztaly = ...".
                string vege = " ";
                if (XMLHelper.getElementValue(businessContent, "ellatasVege", 1, "") != "")
                {
                    try
                    {
                        // ToLocalTime shifts the value to the machine's time zone: an instant of
                        // 09:30 UTC is written as 10:30 on a machine one hour ahead. If
                        // Convert.ToDateTime throws, the empty catch keeps vege as a space, so
                        // ellatasVege keeps its old value while the rest of the update still runs.
                        vege = "ellatasVege='" +
                            Convert.ToDateTime(XMLHelper.getElementValue(businessContent, "ellatasVege", 1, "")).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "', ";
                    }
                    catch (Exception ex)
                    {

                    }
                }
                string beutaloOsztaly = XMLHelper.getElementValue(businessContent, "beutaloOsztaly", 1, "");
                string beutaloOrvos = XMLHelper.getElementValue(businessContent, "beutaloOrvos", 1, "");
                string eBeutaloId = XMLHelper.getElementValue(businessContent, "eBeutaloId", 1, "");
                string iranydiagnozis = XMLHelper.getElementValue(businessContent, "iranydiagnozis", 1, "");
                string paciensIranyitoszama = XMLHelper.getElementValue(businessContent, "paciensIranyitoszama", 1, "");
                string paciensEletkora = XMLHelper.getElementValue(businessContent, "paciensEletkora", 1, "");
                string paciensTovabbiSorsa = XMLHelper.getElementValue(businessContent, "paciensTovabbiSorsa", 1, "");
                string mentesFelvetelHelye = XMLHelper.getElementValue(businessContent, "mentesFelvetelHelye", 1, "");
                string torzsszam = XMLHelper.getElementValue(businessContent, "torzsszam", 1, "");
                string apolastIndokloFodiagnozis = XMLHelper.getElementValue(businessContent, "apolastIndokloFodiagnozis", 1, "");
                string ambulansNaploszam = XMLHelper.getElementValue(businessContent, "ambulansNaploszam", 1, "");
                // data is Base64 that decodes to UTF-8 text. An empty string decodes to no bytes,
                // which leaves xmldata empty and skips the XML processing below. Text that is not
                // valid Base64 throws FormatException before any database write.
                string xmldata = Encoding.UTF8.GetString(Convert.FromBase64String(XMLHelper.getElementValue(businessContent, "data", 1, "")));
                string mimeType = XMLHelper.getElementValue(businessContent, "mimeType", 1, "");

                // The connection is opened only after the request and the reading of its fields
                // have succeeded, so a failed call never opens one.
                c = new myConn("mc4");
                // On an inactive connection the method logs and returns without any message to
                // wTitle. The return leaves the method, so the closing sendCdMessage is skipped;
                // only the finally block runs.
                if (!c.active)
                {
                    errorLog.writeError(functionname, c.errorString);
                    return;
                }
                MySqlCommand comma = new MySqlCommand();
                comma.Connection = c.mc;
                // Only vege is concatenated into the statement; every other value is bound as a
                // parameter. All thirteen listed columns are overwritten on each call, plus
                // ellatasVege when a date was parsed.
                comma.CommandText = "UPDATE eekat SET " + vege + "beutaloOsztaly = @beutaloOsztaly" +
                    ", beutaloOrvos = @beutaloOrvos, eBeutaloId = @eBeutaloId, iranydiagnozis = @iranydiagnozis" +
                    ", paciensIranyitoszama = @paciensIranyitoszama,paciensEletkora = @paciensEletkora" +
                    ", paciensTovabbiSorsa = @paciensTovabbiSorsa, mentesFelvetelHelye = @mentesFelvetelHelye" +
                    ", torzsszam = @torzsszam, apolastIndokloFodiagnozis = @apolastIndokloFodiagnozis" +
                    ", ambulansNaploszam = @ambulansNaploszam, data = @data, mimeType = @mimeType  WHERE az=@eekataz";
                comma.Parameters.AddWithValue("@beutaloOsztaly", beutaloOsztaly);
                comma.Parameters.AddWithValue("@beutaloOrvos", beutaloOrvos);
                comma.Parameters.AddWithValue("@eBeutaloId", eBeutaloId);
                comma.Parameters.AddWithValue("@iranydiagnozis", iranydiagnozis);
                comma.Parameters.AddWithValue("@paciensIranyitoszama", paciensIranyitoszama);
                comma.Parameters.AddWithValue("@paciensEletkora", paciensEletkora);
                comma.Parameters.AddWithValue("@paciensTovabbiSorsa", paciensTovabbiSorsa);
                comma.Parameters.AddWithValue("@mentesFelvetelHelye", mentesFelvetelHelye);
                comma.Parameters.AddWithValue("@torzsszam", torzsszam);
                comma.Parameters.AddWithValue("@apolastIndokloFodiagnozis", apolastIndokloFodiagnozis);
                comma.Parameters.AddWithValue("@ambulansNaploszam", ambulansNaploszam);
                // The data column receives the decoded text, not the Base64 form.
                comma.Parameters.AddWithValue("@data", xmldata);
                comma.Parameters.AddWithValue("@mimeType", mimeType);
                comma.Parameters.AddWithValue("@eekataz", eekataz);
                // If no eekat row has az equal to eekataz, the update changes nothing and raises
                // no error, and processing continues.
                comma.ExecuteNonQuery();

                // The update above runs outside any transaction, so it stays in place whatever
                // happens to the XML processing that follows.
                if (xmldata != "")
                {

                    // LoadXml sits outside the inner try. If the decoded data is not well-formed
                    // XML, the XmlException goes straight to the outer catch, and the finally
                    // block closes the still-open connection.
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(xmldata);
                    // A failure while storing the self-assessment or the report classification
                    // is logged and reported like any other. The eekat row updated above keeps its
                    // new values either way.
                    try
                    {
                        nodeList = xml.GetElementsByTagName("covid19Onfelmero1");
                        // GetElementsByTagName returns an empty list rather than null when the tag
                        // is absent, so only a found self-assessment is stored.
                        if (nodeList.Count != 0)
                        {
                            XmlElement onf1node = (XmlElement)nodeList.Item(0);
                            // Each self-assessment field is read twice, once by a kod path and
                            // once by a jelentes path. The two values fill the matching Kod and
                            // Jelentes column pair of onvizsgalat.
                            string altAllapotValtozaKod = XMLHelper.getElementValue(onf1node, "altalanosAllapotValtozasa, kod", 1, "");
                            string altAllapotValtozaJel = XMLHelper.getElementValue(onf1node, "altalanosAllapotValtozasa, jelentes", 1, "");
                            string altAllapotKod = XMLHelper.getElementValue(onf1node, "altalanosAllapot, kod", 1, "");
                            string altAllapotJel = XMLHelper.getElementValue(onf1node, "altalanosAllapot, jelentes", 1, "");
                            // The lelzesiKos variables hold the legzesMegiteles values and feed
                            // the legzesMegitelesKod and legzesMegitelesJelentes columns.
                            string lelzesiKosKod = XMLHelper.getElementValue(onf1node, "legzesMegiteles, kod", 1, "");
                            string lelzesiKosJel = XMLHelper.getElementValue(onf1node, "legzesMegiteles, jelentes", 1, "");
                            string kohogesKod = XMLHelper.getElementValue(onf1node, "kohoges, kod", 1, "");
                            string kohogesJel = XMLHelper.getElementValue(onf1node, "kohoges, jelentes", 1, "");
                            string torokfajKod = XMLHelper.getElementValue(onf1node, "torokfajas, kod", 1, "");
                            string torokfajJel = XMLHelper.getElementValue(onf1node, "torokfajas, jelentes", 1, "");
                            string izuletiFajdKod = XMLHelper.getElementValue(onf1node, "izuletiFajdalom, kod", 1, "");
                            string izuletiFajdJel = XMLHelper.getElementValue(onf1node, "izuletiFajdalom, jelentes", 1, "");
                            string fejfajaskod = XMLHelper.getElementValue(onf1node, "fejfajas, kod", 1, "");
                            string fejfajaJel = XMLHelper.getElementValue(onf1node, "fejfajas, jelentes", 1, "");
                            string hanyasKod = XMLHelper.getElementValue(onf1node, "hanyas, kod", 1, "");
                            string hanyasJel = XMLHelper.getElementValue(onf1node, "hanyas, jelentes", 1, "");
                            string hasmenesKod = XMLHelper.getElementValue(onf1node, "hasmenes, kod", 1, "");
                            string hasmenesJel = XMLHelper.getElementValue(onf1node, "hasmenes, jelentes", 1, "");
                            string vizeletMennyisegKod = XMLHelper.getElementValue(onf1node, "vizeletMennyisege, kod", 1, "");
                            string vizeletMennyisegJel = XMLHelper.getElementValue(onf1node, "vizeletMennyisege, jelentes", 1, "");
                            string kronikusAllapotKod = XMLHelper.getElementValue(onf1node, "kronikusAllapot, kod", 1, "");
                            string kronikusAllapotJel = XMLHelper.getElementValue(onf1node, "kronikusAllapot, jelentes", 1, "");
                            string idopontKodKod = XMLHelper.getElementValue(onf1node, "idopontKod, kod", 1, "");
                            string idopontKodJel = XMLHelper.getElementValue(onf1node, "idopontKod, jelentes", 1, "");
                            // idopont is stored as the text returned. Unlike ellatasVege, it is
                            // not converted to local time.
                            string idopont = XMLHelper.getElementValue(onf1node, "idopont", 1, "");

                            // The same command object is reused, so the UPDATE's parameters are
                            // cleared before the insert binds its own.
                            comma.Parameters.Clear();
                            // The column list and the VALUES list have 26 entries each, in the
                            // same order. A new field needs a column, a placeholder and a
                            // parameter added at matching positions.
                            comma.CommandText = "INSERT INTO onvizsgalat (kapcs,altalanosAllapotValtozasaKod,altalanosAllapotValtozasaJelentes,altalanosAllapotKod,altalanosAllapotJelentes, " +
                                "legzesMegitelesKod,legzesMegitelesJelentes,kohogesKod,kohogesJelentes,torokfajasKod,torokfajasJelentes,izuletiFajdalomKod,izuletiFajdalomJelentes,fejfajasKod,fejfajasJelentes, " +
                                "hanyasKod,hanyasJelentes,hasmenesKod,hasmenesJelentes,vizeletMennyisegeKod,vizeletMennyisegeJelentes,kronikusAllapotKod,kronikusAllapotJelentes,idopontKodKod,idopontKodJelentes,idopont ) VALUES(" +
                                "@kapcs, @altAllapotValtozaKod, @altAllapotValtozaJel, @altAllapotKod, @altAllapotJel, " +
                                "@lelzesiKosKod, @lelzesiKosJel, @kohogesKod, @kohogesJel, @torokfajKod, @torokfajJel, @izuletiFajdKod, @izuletiFajdJel, @fejfajaskod, @fejfajaJel, " +
                                "@hanyasKod, @hanyasJel, @hasmenesKod, @hasmenesJel, @vizeletMennyisegKod, @vizeletMennyisegJel, @kronikusAllapotKod, @kronikusAllapotJel, @idopontKodKod, @idopontKodJel, @idopont) ";
                            // Nothing removes an earlier onvizsgalat row for the same eekataz, so
                            // fetching the same entry twice leaves two rows.
                            comma.Parameters.AddWithValue("@kapcs", eekataz);
                            comma.Parameters.AddWithValue("@altAllapotValtozaKod", altAllapotValtozaKod);
                            comma.Parameters.AddWithValue("@altAllapotValtozaJel", altAllapotValtozaJel);
                            comma.Parameters.AddWithValue("@altAllapotKod", altAllapotKod);
                            comma.Parameters.AddWithValue("@altAllapotJel", altAllapotJel);
                            comma.Parameters.AddWithValue("@lelzesiKosKod", lelzesiKosKod);
                            comma.Parameters.AddWithValue("@lelzesiKosJel", lelzesiKosJel);
                            comma.Parameters.AddWithValue("@kohogesKod", kohogesKod);
                            comma.Parameters.AddWithValue("@kohogesJel", kohogesJel);
                            comma.Parameters.AddWithValue("@torokfajKod", torokfajKod);
                            comma.Parameters.AddWithValue("@torokfajJel", torokfajJel);
                            comma.Parameters.AddWithValue("@izuletiFajdKod", izuletiFajdKod);
                            comma.Parameters.AddWithValue("@izuletiFajdJel", izuletiFajdJel);
                            comma.Parameters.AddWithValue("@fejfajaskod", fejfajaskod);
                            comma.Parameters.AddWithValue("@fejfajaJel", fejfajaJel);
                            comma.Parameters.AddWithValue("@hanyasKod", hanyasKod);
                            comma.Parameters.AddWithValue("@hanyasJel", hanyasJel);
                            comma.Parameters.AddWithValue("@hasmenesKod", hasmenesKod);
                            comma.Parameters.AddWithValue("@hasmenesJel", hasmenesJel);
                            comma.Parameters.AddWithValue("@vizeletMennyisegKod", vizeletMennyisegKod);
                            comma.Parameters.AddWithValue("@vizeletMennyisegJel", vizeletMennyisegJel);
                            comma.Parameters.AddWithValue("@kronikusAllapotKod", kronikusAllapotKod);
                            comma.Parameters.AddWithValue("@kronikusAllapotJel", kronikusAllapotJel);
                            comma.Parameters.AddWithValue("@idopontKodKod", idopontKodKod);
                            comma.Parameters.AddWithValue("@idopontKodJel", idopontKodJel);
                            comma.Parameters.AddWithValue("@idopont", idopont);
                            comma.ExecuteNonQuery();
                        }
                        // Only the first leletAdatok element is used; its two values go onto the
                        // same eekat row in a second, separate UPDATE.
                        nodeList = xml.GetElementsByTagName("leletAdatok");
                        if (nodeList.Count != 0)
                        {
                            XmlElement lelnode = (XmlElement)nodeList.Item(0);
                            string minosites_nev= XMLHelper.getElementValue(lelnode, "minosites_nev", 1, "");
                            string minosites_azon= XMLHelper.getElementValue(lelnode, "minosites_azon", 1, "");
                            // The insert's parameters are cleared so that @eekataz is bound only
                            // once, for this update.
                            comma.Parameters.Clear();
                            comma.CommandText = "UPDATE eekat SET mlelet_minosites_azon = @minosites_azon, mlelet_minosites_nev = @minosites_nev WHERE az=@eekataz";
                            comma.Parameters.AddWithValue("@minosites_azon", minosites_azon);
                            comma.Parameters.AddWithValue("@minosites_nev", minosites_nev);
                            comma.Parameters.AddWithValue("@eekataz", eekataz);
                            comma.ExecuteNonQuery();
                        }
                        // The connection is closed and c is nulled so the finally block does not
                        // close it again. When xmldata is empty this code is skipped, and the
                        // finally block does the closing instead.
                        c.Close();
                        c = null;
                        comma = null;
                    }
                    catch (Exception exc)
                    {
                        // The bare throw keeps the original stack trace and hands the exception to
                        // the outer catch, which logs and reports it.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception object is logged along with its message. The ER message is sent
                // only when wTitle is non-empty.
                errorLog.writeError(functionname, ex.Message, ex);
                if (wTitle != "")
                    cdHandler.sendCdMessage(wTitle, 105, "ER-" + ex.Message);
            }
            finally
            {
                // The close is attempted only while a connection object with an mc remains. That
                // holds after an exception, after the inactive-connection return and on the path
                // without data.
                if (c != null && c.mc != null) c.Close();
            }
            // This empty code 105 message follows both success and a handled failure, and it is
            // sent even when wTitle is empty.
            cdHandler.sendCdMessage(wTitle, 105, "");

        }


        /// <summary>
        /// Same flow as KAT_getEventEntry against a v3/v31/v32 message layout. It sends no version
        /// or esetkapcs, puts the break-glass flags in their own element and never reads
        /// leletAdatok, so the mlelet columns are not touched. Failures are also reported through
        /// sendError.
        /// </summary>
        public static void KAT_getEventEntryV2(string msg) {

            string functionname = "KAT_getEventEntryV2";
            string samlid = getStringParam(msg, "samlId");
            string UserId = getStringParam(msg, "UserId");
            string UserName = getStringParam(msg, "UserName");
            string ClientUserId = getStringParam(msg, "ClientUserId");
            string organizationId = getStringParam(msg, "organizationId");
            string organizationName = getStringParam(msg, "organizationName");
            string organizationUnitId = getStringParam(msg, "organizationUnitId");
            string organizationUnitName = getStringParam(msg, "organizationUnitName");
            string wTitle = getStringParam(msg, "wTitle");
            string breakGlass = getStringParam(msg, "breakGlass");
            string breakGlassOk = getStringParam(msg, "breakGlassOk");
            // eekataz keys the request's kapcs, the eekat UPDATE and the kapcs column of the
            // onvizsgalat insert, as in the first method.
            string eekataz = getStringParam(msg, "eekataz");
            string evententry = getStringParam(msg, "id");
            myConn c = null;

            try {
                eesztRequest req = new eesztRequest(functionname,
                                eeszt.Helper.geturi(functionname),
                                vars.findSaml(int.Parse(samlid)).saml,
                                10000,
                                vars.findSaml(int.Parse(samlid)).privateCert);

                // Unlike KAT_getEventEntry, this method sets no esetkapcs and passes "v31" to
                // logging_add.
                req.kapcs = eekataz;
                req.tablename = "eekat";
                req.logging_add("v31");

                // As in the first method, each node and prefix pair is followed by the parameters
                // placed under it; here the header uses the v3 and v31 prefixes.
                req.node = "v3:businessMessageHeader, v31:initiator";
                req.tag_prefix = "v31";
                req.req_param_add("userId", UserId, 1);
                req.req_param_add("userName", UserName, 1);
                req.req_param_add("clientUserId", UserId, 1);
                req.req_param_add("applicationId", vars.applicationId, 1);
                req.req_param_add("applicationName", vars.applicationName, 1);
                req.req_param_add("applicationFunction", functionname, 1);
                req.req_param_add("organizationId", organizationId, 1);
                req.req_param_add("organizationName", organizationName, 1);
                req.req_param_add("organizationUnitId", organizationUnitId, 1);
                req.req_param_add("organizationUnitName", organizationUnitName, 1);

                req.node = "v3:businessMessageHeader, v31:representedUser";
                req.tag_prefix = "v31";
                req.req_param_add("userId", UserId, 1);
                req.req_param_add("userName", UserName, 1);
                req.req_param_add("clientUserId", ClientUserId, 1);

                // The id goes under esemenyId with the v32 prefix, and no version is sent.
                req.node = "v2:businessMessageContent, v2:esemenyId, v32:EESZTID";
                req.tag_prefix = "v32";
                req.req_param_add("id", evententry, 1);

                // The break-glass values sit in their own breakGlass element, keeping their
                // message names instead of being renamed to surgos.
                req.node = "v2:businessMessageContent, v3:breakGlass";
                req.tag_prefix = "v3";
                req.req_param_add("breakGlass", breakGlass, 1);
                req.req_param_add("breakGlassOk", breakGlassOk, 1);

                // A failed request is logged and thrown before any database work, and the outer
                // catch reports it through sendError, the log and wTitle.
                if (!req.request()) {
                    errorLog.writeError(functionname, req.errorMessage);
                    throw new System.ArgumentException(req.errorMessage);
                }

                XmlNodeList nodeList = req.resp.GetElementsByTagName("businessContent");
                XmlElement businessContent = (XmlElement)nodeList.Item(0);
                // ellatasVege is handled exactly as in KAT_getEventEntry: either a full assignment
                // with a trailing comma or a single space that leaves the column unchanged.
                string vege = " ";
                if (XMLHelper.getElementValue(businessContent, "ellatasVege", 1, "") != "") {
                    try {
                        vege = "ellatasVege='" +
                            Convert.ToDateTime(XMLHelper.getElementValue(businessContent, "ellatasVege", 1, "")).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "', ";
                    }
                    catch (Exception ex) {

                    }
                }
                string beutaloOsztaly = XMLHelper.getElementValue(businessContent, "beutaloOsztaly", 1, "");
                string beutaloOrvos = XMLHelper.getElementValue(businessContent, "beutaloOrvos", 1, "");
                string eBeutaloId = XMLHelper.getElementValue(businessContent, "eBeutaloId", 1, "");
                string iranydiagnozis = XMLHelper.getElementValue(businessContent, "iranydiagnozis", 1, "");
                string paciensIranyitoszama = XMLHelper.getElementValue(businessContent, "paciensIranyitoszama", 1, "");
                string paciensEletkora = XMLHelper.getElementValue(businessContent, "paciensEletkora", 1, "");
                string paciensTovabbiSorsa = XMLHelper.getElementValue(businessContent, "paciensTovabbiSorsa", 1, "");
                string mentesFelvetelHelye = XMLHelper.getElementValue(businessContent, "mentesFelvetelHelye", 1, "");
                string torzsszam = XMLHelper.getElementValue(businessContent, "torzsszam", 1, "");
                string apolastIndokloFodiagnozis = XMLHelper.getElementValue(businessContent, "apolastIndokloFodiagnozis", 1, "");
                string ambulansNaploszam = XMLHelper.getElementValue(businessContent, "ambulansNaploszam", 1, "");
                // As before, an empty data value yields an empty xmldata, and invalid Base64
                // throws before the database is touched.
                string xmldata = Encoding.UTF8.GetString(Convert.FromBase64String(XMLHelper.getElementValue(businessContent, "data", 1, "")));
                string mimeType = XMLHelper.getElementValue(businessContent, "mimeType", 1, "");

                // An inactive connection returns without messaging wTitle and without calling
                // sendError.
                c = new myConn("mc4");
                if (!c.active) {
                    errorLog.writeError(functionname, c.errorString);
                    return;
                }
                MySqlCommand comma = new MySqlCommand();
                comma.Connection = c.mc;
                // The same thirteen-column update as in KAT_getEventEntry, keyed by eekataz.
                comma.CommandText = "UPDATE eekat SET " + vege + "beutaloOsztaly = @beutaloOsztaly" +
                    ", beutaloOrvos = @beutaloOrvos, eBeutaloId = @eBeutaloId, iranydiagnozis = @iranydiagnozis" +
                    ", paciensIranyitoszama = @paciensIranyitoszama,paciensEletkora = @paciensEletkora" +
                    ", paciensTovabbiSorsa = @paciensTovabbiSorsa, mentesFelvetelHelye = @mentesFelvetelHelye" +
                    ", torzsszam = @torzsszam, apolastIndokloFodiagnozis = @apolastIndokloFodiagnozis" +
                    ", ambulansNaploszam = @ambulansNaploszam, data = @data, mimeType = @mimeType  WHERE az=@eekataz";
                comma.Parameters.AddWithValue("@beutaloOsztaly", beutaloOsztaly);
                comma.Parameters.AddWithValue("@beutaloOrvos", beutaloOrvos);
                comma.Parameters.AddWithValue("@eBeutaloId", eBeutaloId);
                comma.Parameters.AddWithValue("@iranydiagnozis", iranydiagnozis);
                comma.Parameters.AddWithValue("@paciensIranyitoszama", paciensIranyitoszama);
                comma.Parameters.AddWithValue("@paciensEletkora", paciensEletkora);
                comma.Parameters.AddWithValue("@paciensTovabbiSorsa", paciensTovabbiSorsa);
                comma.Parameters.AddWithValue("@mentesFelvetelHelye", mentesFelvetelHelye);
                comma.Parameters.AddWithValue("@torzsszam", torzsszam);
                comma.Parameters.AddWithValue("@apolastIndokloFodiagnozis", apolastIndokloFodiagnozis);
                comma.Parameters.AddWithValue("@ambulansNaploszam", ambulansNaploszam);
                comma.Parameters.AddWithValue("@data", xmldata);
                comma.Parameters.AddWithValue("@mimeType", mimeType);
                comma.Parameters.AddWithValue("@eekataz", eekataz);
                comma.ExecuteNonQuery();

                // The update above is already executed, so an XML or insert failure below leaves
                // it in place.
                if (xmldata != "") {

                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(xmldata);
                    try
                    {
                        // Unlike the first method, all values are read and bound before the
                        // presence of the element is checked; the check guards only the execution.
                        nodeList = xml.GetElementsByTagName("covid19Onfelmero1");
                        // When the data has no covid19Onfelmero1 element, onf1node is null and no
                        // row is inserted; a failure is reported like any other.
                        XmlElement onf1node = (XmlElement)nodeList.Item(0);
                        string altAllapotValtozaKod = XMLHelper.getElementValue(onf1node, "altalanosAllapotValtozasa, kod", 1, "");
                        string altAllapotValtozaJel = XMLHelper.getElementValue(onf1node, "altalanosAllapotValtozasa, jelentes", 1, "");
                        string altAllapotKod = XMLHelper.getElementValue(onf1node, "altalanosAllapot, kod", 1, "");
                        string altAllapotJel = XMLHelper.getElementValue(onf1node, "altalanosAllapot, jelentes", 1, "");
                        string lelzesiKosKod = XMLHelper.getElementValue(onf1node, "legzesMegiteles, kod", 1, "");
                        string lelzesiKosJel = XMLHelper.getElementValue(onf1node, "legzesMegiteles, jelentes", 1, "");
                        string kohogesKod = XMLHelper.getElementValue(onf1node, "kohoges, kod", 1, "");
                        string kohogesJel = XMLHelper.getElementValue(onf1node, "kohoges, jelentes", 1, "");
                        string torokfajKod = XMLHelper.getElementValue(onf1node, "torokfajas, kod", 1, "");
                        string torokfajJel = XMLHelper.getElementValue(onf1node, "torokfajas, jelentes", 1, "");
                        string izuletiFajdKod = XMLHelper.getElementValue(onf1node, "izuletiFajdalom, kod", 1, "");
                        string izuletiFajdJel = XMLHelper.getElementValue(onf1node, "izuletiFajdalom, jelentes", 1, "");
                        string fejfajaskod = XMLHelper.getElementValue(onf1node, "fejfajas, kod", 1, "");
                        string fejfajaJel = XMLHelper.getElementValue(onf1node, "fejfajas, jelentes", 1, "");
                        string hanyasKod = XMLHelper.getElementValue(onf1node, "hanyas, kod", 1, "");
                        string hanyasJel = XMLHelper.getElementValue(onf1node, "hanyas, jelentes", 1, "");
                        string hasmenesKod = XMLHelper.getElementValue(onf1node, "hasmenes, kod", 1, "");
                        string hasmenesJel = XMLHelper.getElementValue(onf1node, "hasmenes, jelentes", 1, "");
                        string vizeletMennyisegKod = XMLHelper.getElementValue(onf1node, "vizeletMennyisege, kod", 1, "");
                        string vizeletMennyisegJel = XMLHelper.getElementValue(onf1node, "vizeletMennyisege, jelentes", 1, "");
                        string kronikusAllapotKod = XMLHelper.getElementValue(onf1node, "kronikusAllapot, kod", 1, "");
                        string kronikusAllapotJel = XMLHelper.getElementValue(onf1node, "kronikusAllapot, jelentes", 1, "");
                        string idopontKodKod = XMLHelper.getElementValue(onf1node, "idopontKod, kod", 1, "");
                        string idopontKodJel = XMLHelper.getElementValue(onf1node, "idopontKod, jelentes", 1, "");
                        string idopont = XMLHelper.getElementValue(onf1node, "idopont", 1, "");

                        // Clearing removes the UPDATE's parameters from the reused command before
                        // the insert's 26 are bound.
                        comma.Parameters.Clear();
                        comma.CommandText = "INSERT INTO onvizsgalat (kapcs,altalanosAllapotValtozasaKod,altalanosAllapotValtozasaJelentes,altalanosAllapotKod,altalanosAllapotJelentes, " +
                            "legzesMegitelesKod,legzesMegitelesJelentes,kohogesKod,kohogesJelentes,torokfajasKod,torokfajasJelentes,izuletiFajdalomKod,izuletiFajdalomJelentes,fejfajasKod,fejfajasJelentes, " +
                            "hanyasKod,hanyasJelentes,hasmenesKod,hasmenesJelentes,vizeletMennyisegeKod,vizeletMennyisegeJelentes,kronikusAllapotKod,kronikusAllapotJelentes,idopontKodKod,idopontKodJelentes,idopont ) VALUES(" +
                            "@kapcs, @altAllapotValtozaKod, @altAllapotValtozaJel, @altAllapotKod, @altAllapotJel, " +
                            "@lelzesiKosKod, @lelzesiKosJel, @kohogesKod, @kohogesJel, @torokfajKod, @torokfajJel, @izuletiFajdKod, @izuletiFajdJel, @fejfajaskod, @fejfajaJel, " +
                            "@hanyasKod, @hanyasJel, @hasmenesKod, @hasmenesJel, @vizeletMennyisegKod, @vizeletMennyisegJel, @kronikusAllapotKod, @kronikusAllapotJel, @idopontKodKod, @idopontKodJel, @idopont) ";
                        // As in the first method, each successful call with a self-assessment adds
                        // a new onvizsgalat row for eekataz; earlier rows stay.
                        comma.Parameters.AddWithValue("@kapcs", eekataz);
                        comma.Parameters.AddWithValue("@altAllapotValtozaKod", altAllapotValtozaKod);
                        comma.Parameters.AddWithValue("@altAllapotValtozaJel", altAllapotValtozaJel);
                        comma.Parameters.AddWithValue("@altAllapotKod", altAllapotKod);
                        comma.Parameters.AddWithValue("@altAllapotJel", altAllapotJel);
                        comma.Parameters.AddWithValue("@lelzesiKosKod", lelzesiKosKod);
                        comma.Parameters.AddWithValue("@lelzesiKosJel", lelzesiKosJel);
                        comma.Parameters.AddWithValue("@kohogesKod", kohogesKod);
                        comma.Parameters.AddWithValue("@kohogesJel", kohogesJel);
                        comma.Parameters.AddWithValue("@torokfajKod", torokfajKod);
                        comma.Parameters.AddWithValue("@torokfajJel", torokfajJel);
                        comma.Parameters.AddWithValue("@izuletiFajdKod", izuletiFajdKod);
                        comma.Parameters.AddWithValue("@izuletiFajdJel", izuletiFajdJel);
                        comma.Parameters.AddWithValue("@fejfajaskod", fejfajaskod);
                        comma.Parameters.AddWithValue("@fejfajaJel", fejfajaJel);
                        comma.Parameters.AddWithValue("@hanyasKod", hanyasKod);
                        comma.Parameters.AddWithValue("@hanyasJel", hanyasJel);
                        comma.Parameters.AddWithValue("@hasmenesKod", hasmenesKod);
                        comma.Parameters.AddWithValue("@hasmenesJel", hasmenesJel);
                        comma.Parameters.AddWithValue("@vizeletMennyisegKod", vizeletMennyisegKod);
                        comma.Parameters.AddWithValue("@vizeletMennyisegJel", vizeletMennyisegJel);
                        comma.Parameters.AddWithValue("@kronikusAllapotKod", kronikusAllapotKod);
                        comma.Parameters.AddWithValue("@kronikusAllapotJel", kronikusAllapotJel);
                        comma.Parameters.AddWithValue("@idopontKodKod", idopontKodKod);
                        comma.Parameters.AddWithValue("@idopontKodJel", idopontKodJel);
                        comma.Parameters.AddWithValue("@idopont", idopont);
                        // The insert runs only when a covid19Onfelmero1 element was found.
                        if (onf1node != null) comma.ExecuteNonQuery();
                        // Nulling c after closing keeps the finally block from closing it again;
                        // on the path without data, the finally block closes it.
                        c.Close();
                        c = null;
                        comma = null;
                    }
                    catch (Exception exc) {
                        // The bare throw passes the exception unchanged to the outer catch.
                        throw;
                    }
                }

                
            }
            catch (Exception ex) {
                // sendError receives the organization and user values as read from msg, before the
                // error is logged.
                sendError(functionname, ex.Message, organizationUnitId, organizationId, UserId);
                errorLog.writeError(functionname, ex.Message, ex);
                if (wTitle != "")
                    cdHandler.sendCdMessage(wTitle, 105, "ER-" + ex.Message);
            }
            finally {
                if (c != null && c.mc != null) c.Close();
            }
            // As in the first method, this empty message follows both success and handled failure,
            // but not the inactive-connection return.
            cdHandler.sendCdMessage(wTitle, 105, "");
        }

        /// <summary>
        /// Fetches the document list for a patient and date range, then replaces the eeEhr rows
        /// stored for kapcs and users_az with the returned list. The result goes to wTitle as a
        /// code 301 message. When users_az and r_az are both given, the header identities and the
        /// TAJ come from the users, rendelo, intezet and karton tables instead of msg.
        /// </summary>
        public static void EHR_getDocumentListV2(string msg)
        {
            string functionname = "EHR_getDocumentListV2";
            // conn is declared outside the try so the finally block can close it after an
            // exception.
            myConn conn = null;
            try
            {
                string samlId = getStringParam(msg, "samlId");
                string UserId = getStringParam(msg, "UserId");
                string UserName = getStringParam(msg, "UserName");
                string ClientUserId = getStringParam(msg, "ClientUserId");
                string organizationId = getStringParam(msg, "organizationId");
                string organizationName = getStringParam(msg, "organizationName");
                string organizationUnitId = getStringParam(msg, "organizationUnitId");
                string organizationUnitName = getStringParam(msg, "organizationUnitName");
                // The TAJ from msg is used only when users_az or r_az is empty; otherwise the
                // karton row supplies it.
                string paciensTAJ = getStringParam(msg, "TAJ");
                string breakGlass = getStringParam(msg, "breakGlass");
                string breakGlassOk = getStringParam(msg, "breakGlassOk");
                string kapcs = getStringParam(msg, "kapcs");
                string wTitle = getStringParam(msg, "wTitle");
                string fromDate = getStringParam(msg, "fromDate");
                string toDate = getStringParam(msg, "toDate");
                // users_az both selects the user row for the header and scopes the delete and
                // insert in eeEhr.
                string users_az = getStringParam(msg, "users_az");
                string r_az = getStringParam(msg, "r_az");

                // Unlike the KAT methods, the connection opens before the request. If it is
                // inactive, the method logs and returns without sending anything to wTitle.
                conn = new myConn("mc1");
                if (!conn.active) {
                    errorLog.writeError(functionname, conn.errorString);
                    return;
                }
                // comm gets its connection and transaction only after the request succeeds.
                MySqlCommand comm = new MySqlCommand();


                // Both ids must be non-empty; one alone leaves every header value as read from
                // msg.
                if (users_az != "" && r_az != "")
                {
                    // Each lookup takes Rows[0]. A missing user, rendelo or karton row makes that
                    // index throw, which is reported as an ER message before any request is sent.
                    getMyData gd = new getMyData("SELECT * FROM users WHERE az='" + MySqlHelper.EscapeString(users_az) + "'", conn.mc);
                    DataRow userrow = gd.dt.Rows[0];

                    gd = new getMyData("SELECT * FROM rendelo WHERE az='" + MySqlHelper.EscapeString(r_az) + "'", conn.mc);
                    DataRow rendelorow = gd.dt.Rows[0];

                    // intezet is read without a filter, and only its first row is used.
                    gd = new getMyData("SELECT * FROM intezet", conn.mc);
                    DataRow intezetrow = gd.dt.Rows[0];

                    gd = new getMyData("SELECT * FROM karton WHERE az='" + MySqlHelper.EscapeString(kapcs) + "'", conn.mc);
                    DataRow kartonrow = gd.dt.Rows[0];


                    // userId, userName and clientUserId all take the same eeUser value.
                    UserId = userrow["eeUser"].ToString();
                    UserName = userrow["eeUser"].ToString();
                    ClientUserId = userrow["eeUser"].ToString();
                    organizationId = rendelorow["euszolgaz"].ToString();
                    string intezetnev = rendelorow["szolg_nev"].ToString();
                    // The rendelo's own name is preferred; an empty szolg_nev falls back to the
                    // first intezet row's Int_nev.
                    if (intezetnev == "") intezetnev = intezetrow["Int_nev"].ToString();
                    organizationName = intezetnev;
                    organizationUnitId = rendelorow["R_azon"].ToString();
                    organizationUnitName = rendelorow["R_neve"].ToString();
                    paciensTAJ = kartonrow["TAJ"].ToString();
                }

                eesztRequest req = new eesztRequest(functionname,
                                eeszt.Helper.geturi(functionname), vars.findSaml(int.Parse(samlId)).saml,
                                20000, vars.findSaml(int.Parse(samlId)).privateCert);
                // The request is tied to the karton row identified by kapcs; its third constructor
                // argument is 20000 where the KAT methods pass 10000.
                req.kapcs = kapcs;
                req.tablename = "karton";
                req.logging_add("ns3");

                req.node = "ns2:businessMessageHeader, ns3:initiator";
                req.tag_prefix = "ns3";
                req.req_param_add("userId", UserId, 1);
                req.req_param_add("userName", UserName, 1);
                req.req_param_add("clientUserId", ClientUserId, 1);
                req.req_param_add("applicationId", vars.applicationId, 1);
                req.req_param_add("applicationName", vars.applicationName, 1);
                req.req_param_add("applicationFunction", functionname, 1);
                req.req_param_add("organizationId", organizationId, 1);
                req.req_param_add("organizationName", organizationName, 1);
                req.req_param_add("organizationUnitId", organizationUnitId, 1);
                req.req_param_add("organizationUnitName", organizationUnitName, 1);

                req.node = "ns2:businessMessageHeader, ns3:representedUser";
                req.tag_prefix = "ns3";
                req.req_param_add("userId", UserId, 1);
                req.req_param_add("userName", UserName, 1);
                req.req_param_add("clientUserId", ClientUserId, 1);

                // breakGlass sits directly under ns2. Its two parameters pass 0 as the last
                // argument, where every other parameter passes 1.
                req.node = "ns2:breakGlass";
                req.tag_prefix = "ns2";
                req.req_param_add("breakGlass", breakGlass, 0);
                req.req_param_add("breakGlassOk", breakGlassOk, 0);

                req.node = "s1:businessMessageContent";
                req.tag_prefix = "s1";
                req.req_param_add("taj", paciensTAJ, 1);
                // The dates are parsed with Convert.ToDateTime using the current culture and sent
                // as yyyy-MM-dd, dropping any time part. An unparsable date throws before the
                // request is sent.
                req.req_param_add("fromDate", Convert.ToDateTime(fromDate).ToString("yyyy-MM-dd"), 1);
                req.req_param_add("toDate", Convert.ToDateTime(toDate).ToString("yyyy-MM-dd"), 1);

                // A failed request throws before the transaction begins, so the stored list is
                // unchanged.
                if (!req.request()) {
                    errorLog.writeError(functionname, req.errorMessage);
                    throw new System.ArgumentException(req.errorMessage);
                }


                comm.Connection = conn.mc;
                // The delete and the insert are one transaction, so a document that cannot be
                // stored leaves the old list in place.
                comm.Transaction = conn.mc.BeginTransaction();

                // The delete removes this kapcs's rows for the given users_az and also those with
                // NULL users_az; rows of other users stay. With an empty users_az, it matches rows
                // holding an empty string plus the NULL ones.
                comm.CommandText = "DELETE FROM eeEhr WHERE (users_az = @users_az OR ISNULL(users_az)) AND kapcs=@kapcs";
                comm.Parameters.AddWithValue("@users_az", users_az);
                comm.Parameters.AddWithValue("@kapcs", kapcs);
                comm.ExecuteNonQuery();

                // The whole response document is serialized to a string and handed to ToTable,
                // which produces one row per listed document.
                string xmlstr = req.resp.OuterXml;
                DataTable dt = xmlToTable.ToTable(ref xmlstr, "businessMessageContent", "s01:documentList",false);
                // cols names the 19 columns the loop reads by name; timeStamp, which the loop also
                // reads, is not among them.
                string[] cols = new string[] { "id", "version", "documentId", "documentType",
                    "firstName", "lastName", "stampNo", "EKATID","mimeType", "caseType","hospitalCode",
                    "hospitalDescr", "caseId", "admTs","dischTs", "deptCode", "deptDescr", "diagnose", "WHO" };
                eeszt.Helper.addColumn(ref dt, cols);

                // One multi-row INSERT is built. Its Parameters are not cleared, so @users_az and
                // @kapcs still carry the values bound for the DELETE. With two documents the text
                // ends in "VALUES (@users_az, @kapcs, ...), (@users_az, @kapcs, ...)".
                comm.CommandText = "INSERT INTO eeEhr (users_az, kapcs , id , version , documentId , documentType , firstName , lastName  , stampNo , tS , EKATID , mimeType , caseType , hospitalCode , hospitalDescr , caseId , admTs , dischTs , deptCode , deptDescr , diagnose , WHO) VALUES ";
                int n = 0;
                foreach (DataRow row in dt.Rows) {
                    // admTs and dischTs are converted to local time. They are stored with dots,
                    // for example 2021.03.05 10:30:00, while tS uses dashes, for example
                    // 2021-03-05 10:30:00. An empty or unparsable value throws and aborts the
                    // whole list, and the delete is rolled back.
                    DateTime date = DateTime.Parse(row["admTs"].ToString());
                    date = date.ToLocalTime();
                    string admTs = date.ToString("yyyy.MM.dd HH:mm:ss");
                    date = DateTime.Parse(row["dischTs"].ToString());
                    date = date.ToLocalTime();
                    string dischTs = date.ToString("yyyy.MM.dd HH:mm:ss");
                    // timeStamp becomes tS, the only one of the three times written with dashes.
                    date = Convert.ToDateTime(row["timeStamp"]);
                    date = date.ToLocalTime();
                    string tS = date.ToString("yyyy-MM-dd HH:mm:ss");

                    // n counts the tuples appended so far, so a comma goes before every tuple
                    // except the first.
                    if (n != 0) comm.CommandText += ", ";
                    // The four Format calls together build one tuple of 22 values in column order.
                    // Text values are escaped with MySqlHelper.EscapeString and wrapped in single
                    // quotes.
                    comm.CommandText += string.Format("(@users_az,  @kapcs , '{0}', '{1}', '{2}', '{3}', '{4}'" +
                        ",",
                        MySqlHelper.EscapeString(row["id"].ToString()), MySqlHelper.EscapeString(row["version"].ToString()),
                        MySqlHelper.EscapeString(row["documentId"].ToString()), MySqlHelper.EscapeString(row["documentType"].ToString()),
                        MySqlHelper.EscapeString(row["firstName"].ToString()));
                    comm.CommandText += string.Format("'{0}', '{1}', '{2}', '{3}', ",
                        MySqlHelper.EscapeString(row["lastName"].ToString()), MySqlHelper.EscapeString(row["stampNo"].ToString()), tS,
                        MySqlHelper.EscapeString(row["EKATID"].ToString()));
                    comm.CommandText += string.Format("'{0}', '{1}', '{2}', '{3}', '{4}',",
                        MySqlHelper.EscapeString(row["mimeType"].ToString()), MySqlHelper.EscapeString(row["caseType"].ToString()),
                        MySqlHelper.EscapeString(row["hospitalCode"].ToString()), MySqlHelper.EscapeString(row["hospitalDescr"].ToString()),
                        MySqlHelper.EscapeString(row["caseId"].ToString()));
                    // admTs and dischTs are inserted without escaping, as they come only from the
                    // fixed formats above.
                    comm.CommandText += string.Format("'{0}', '{1}', '{2}', '{3}', '{4}', '{5}')",
                        admTs, dischTs, MySqlHelper.EscapeString(row["deptCode"].ToString()), MySqlHelper.EscapeString(row["deptDescr"].ToString()),
                        MySqlHelper.EscapeString(row["diagnose"].ToString()), MySqlHelper.EscapeString(row["WHO"].ToString()));
                    n++;
                }
                // With no documents the insert is skipped, but the delete is still committed. The
                // stored list for this kapcs and user is then empty, and the no-document notice is
                // sent.
                if (n != 0)
                    comm.ExecuteNonQuery();
                // The commit happens before any message is sent, so an OK message always follows a
                // stored list.
                comm.Transaction.Commit();
                conn.Close();
                conn = null;
                comm = null;
                string warnmsg = "";
                // When the request succeeded with a warning, req.errorMessage holds the warning
                // text, and it is appended to the OK message.
                if (req.warning)
                    warnmsg = req.errorMessage;
                // Zero documents give a fixed notice that the query returned no document, followed
                // by any warning. Otherwise the reply is "OK-" with just the warning.
                if (n == 0)
                    cdHandler.sendCdMessage(wTitle, 301, "OK-A lekérdezés nem adott vissza egyetlen dokumentumot sem! " + warnmsg);
                else
                    cdHandler.sendCdMessage(wTitle, 301, "OK-" + warnmsg);

            }
            catch (Exception ex)
            {
                errorLog.writeError(functionname, ex.Message, ex);
                // wTitle was declared inside the try, so it is read from msg again here.
                string wTitle = getStringParam(msg, "wTitle");
                cdHandler.sendCdMessage(wTitle, 301, "ER-" + ex.Message);
            }
            finally
            {
                // The finally block closes the connection only when an exception or an early
                // return left it open; on success conn was already closed and nulled.
                if (conn != null && conn.mc != null) conn.Close();
            }
        }

    }
}
