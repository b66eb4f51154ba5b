/*
 * Handles three prescription commands that arrive as parameter strings: deleting a prescription,
 * listing a patient's prescriptions and fetching one prescription's details. Each reads its inputs
 * with getStringParam and builds an eesztRequest by setting node and tag_prefix before each batch
 * of req_param_add calls. It then sends the request with request() and reports to the calling
 * window through cdHandler.sendCdMessage, using a reply code specific to each command. The delete
 * command first finds the prescription in the local karton, eset and elozo tables and records
 * either the outcome or the error on that elozo row. The search command replaces the contents of
 * eerec with the rows from the response.
 */
using System;
using System.Data;
using System.Xml;
using eeszt;

namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// Deletes the prescription named by the id parameter. Its stored row supplies the ind
        /// counter, the version and, when the message has none, the delete reason. Ids starting
        /// with "27" are handed to GYSE_prescriptionDelete. useSp "1" sends the SP BCP variant of
        /// the request, and bcpMode "1" decides whether a failure is recorded or only logged.
        /// </summary>
        public static void REC_deletePrescription(String msg)
        {
            string comm = "REC_deletePrescription";
            string eeID = getStringParam(msg, "id");
            string wTitle = getStringParam(msg, "wTitle");
            string samlId = getStringParam(msg, "samlId");
            string users_az = getStringParam(msg, "users_az");
            string rendelo_az = getStringParam(msg, "rendelo_az");
            string csoportId = getStringParam(msg, "csoportId");
            string eeUser = getStringParam(msg, "eeUser");
            string pecset = getStringParam(msg, "pecset");
            string orvosNeve = getStringParam(msg, "orvosNeve");
            string euszolgaz = getStringParam(msg, "euszolgaz");
            string r_azon = getStringParam(msg, "r_azon");
            string lekerdezoId = getStringParam(msg, "lekerdezoId");
            string intezmenyId = getStringParam(msg, "intezmenyId");
            string indok = getStringParam(msg, "indoklas");
            string subSystem = getStringParam(msg, "subSystem");
            string useSp = getStringParam(msg, "useSp");
            string bcpMode = getStringParam(msg, "bcpMode");
            string version = "";
            // Declared outside the try so the catch block can close the connection if it is still
            // open.
            myConn conn = null;
            try
            {
                conn = new myConn("mc1");
                // An inactive connection only writes the error log and returns, so the calling
                // window gets no reply.
                if (!conn.active)
                {
                    errorLog.writeError(comm, conn.errorString);
                    return;
                }
                // Follows karton.az = eset.kapcs and eset.az = elozo.kapcs to find the patient and
                // case that own this prescription id. Only the first matching row is used.
                getMyData md = new getMyData("SELECT *, elozo.eeid as _eeid FROM karton, eset, elozo WHERE karton.az=eset.kapcs AND eset.az=elozo.kapcs AND elozo.eeid='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(eeID) + "'", conn.mc);

                //megkeressük hogy hova tartozik a recept
                DataRow dr = null;
                // When no row matches, dr stays null. The indok fallback below then does nothing,
                // and for ids not starting with "27" the dr["ind"] read throws, which lands in the
                // catch block.
                if (md.dt.Rows.Count > 0) dr = md.dt.Rows[0];
                //ha nem volt megadva törlés indoka akkor lekérjük az adatbázisból
                if (indok == "" && dr != null) indok = dr["eedeletereason"].ToString();

                // An eeID shorter than two characters makes Substring throw, and the catch block
                // handles it. The connection is closed before handing off because this method
                // returns right after. The appended id and eedeletereason carry the resolved
                // reason along with the original message.
                if (eeID.Substring(0, 2) == "27") {
                    conn.Close();
                    GYSE_prescriptionDelete(msg + "id=" + eeID + ";eedeletereason=" + indok + ";");
                    return;
                }

                //a szolgáltató szerver kéri a csomagban az igényléshez kreált 'egyedi azonosító'-nak nevezett tartalmat
                String integrationId = euszolgaz + "_" + subSystem + "_REC_009" + int.Parse(dr["ind"].ToString()).ToString("D10");
                // The integrationId built just above joins euszolgaz, subSystem, "_REC_009" and
                // the row's ind padded to ten digits, so ind 42 gives "..._REC_0090000000042". ind
                // must parse as an int.
                version = dr["eeversion"].ToString();

                // Only "1" selects the SP variant. That choice changes the function name, the URL
                // key, the namespace prefixes, the header's clientUserId, whether csoportId and
                // version are sent and whether response parameters are declared.
                bool bSpMode = (useSp == "1");
                string reqFunctionName = bSpMode ? "REC_deletePrescriptionSpBcp" : "REC_deletePrescription";
                string reqUrl = bSpMode ? Helper.geturi("SP_REC_BCP") : Helper.geturi("REC_deletePrescription");

                // The SAML entry is looked up twice by int.Parse(samlId). A non-numeric samlId
                // throws a FormatException, which the catch block handles.
                eesztRequest er = new eesztRequest(
                    reqFunctionName,
                    reqUrl, vars.findSaml(int.Parse(samlId)).saml,
                    10000,
                    vars.findSaml(int.Parse(samlId)).privateCert);

                er.kapcs = eeID; er.tablename = "elozo.eeid";
                if (bSpMode)
                {
                    string sp_organizationId = euszolgaz;
                    // node is a comma-separated element path and tag_prefix is the prefix for the
                    // parameters added next. Both must be set before each batch of req_param_add
                    // calls, because they apply to every parameter added until they change.
                    er.node = "v3:businessMessageHeader, v31:initiator";
                    er.tag_prefix = "v31";
                    er.req_param_add("userId", eeUser);
                    er.req_param_add("userName", eeUser);
                    // In SP mode clientUserId carries lekerdezoId, while the normal path sends
                    // eeUser.
                    er.req_param_add("clientUserId", lekerdezoId);
                    er.req_param_add("applicationId", vars.applicationId);
                    er.req_param_add("applicationName", vars.applicationName);
                    // The SP request uses the fixed function name "REC_DELETE_SP" instead of comm,
                    // and it sends no organizationName.
                    er.req_param_add("applicationFunction", "REC_DELETE_SP");
                    er.req_param_add("organizationId", sp_organizationId);
                    er.req_param_add("organizationUnitId", r_azon);
                    er.req_param_add("organizationUnitName", r_azon);

                    er.node = "v3:businessMessageHeader, v31:representedUser";
                    er.tag_prefix = "v31";
                    er.req_param_add("userId", eeUser);
                    er.req_param_add("userName", eeUser);
                    er.req_param_add("clientUserId", lekerdezoId);

                    // The SP request sends only the id under EESZTID: no version and no csoportId.
                    er.node = "v11:businessMessageContent, v11:receptId, v32:EESZTID";
                    er.tag_prefix = "v32";
                    er.req_param_add("id", eeID);

                    er.node = "v11:businessMessageContent, v11:receptId";
                    er.tag_prefix = "v32";
                    // The suffix makes the id unique per send: "NORDEBEX" plus the UTC time as
                    // yyMMddHHmmss, for example "...0000000042NORDEBEX" followed by twelve digits.
                    er.req_param_add("integrationId", integrationId + "NORDEBEX" + DateTime.Now.ToUniversalTime().ToString("yyMMddHHmmss"));

                    er.node = "v11:businessMessageContent";
                    er.tag_prefix = "v11";
                    er.req_param_add("lekerdezoId", lekerdezoId);
                    // In SP mode intezmenyId is euszolgaz, and the intezmenyId parameter from the
                    // message is not used.
                    er.req_param_add("intezmenyId", sp_organizationId);
                    er.req_param_add("torlesIndoklas", indok);
                }
                else
                {
                    // Here logging_add is given the "v12" prefix, while the search and detail
                    // requests pass an empty string.
                    er.logging_add("v12");
                    er.node = "v11:businessMessageHeader, v12:initiator";
                    er.tag_prefix = "v12";
                    er.req_param_add("userId", eeUser);
                    er.req_param_add("userName", eeUser);
                    er.req_param_add("clientUserId", eeUser);
                    er.req_param_add("applicationId", vars.applicationId);
                    er.req_param_add("applicationName", vars.applicationName);
                    er.req_param_add("applicationFunction", comm);
                    // organizationId = organizationName is semmit nem bontottunk ezért a szolgálat azonosítóját küldöm organizationName-nek is.
                    er.req_param_add("organizationId", euszolgaz);
                    er.req_param_add("organizationName", euszolgaz);
                    er.req_param_add("organizationUnitId", r_azon);
                    er.req_param_add("organizationUnitName", r_azon);

                    er.node = "v11:businessMessageHeader, v12:representedUser";
                    er.tag_prefix = "v12";
                    er.req_param_add("userId", eeUser);
                    er.req_param_add("userName", eeUser);
                    er.req_param_add("clientUserId", eeUser);

                    er.node = "v1:businessMessageContent";
                    er.tag_prefix = "v1";
                    er.req_param_add("csoportId", csoportId);

                    er.node = "v1:businessMessageContent, v1:receptId, v13:EESZTID";
                    er.tag_prefix = "v13";
                    er.req_param_add("id", eeID);
                    er.req_param_add("version", version);

                    er.node = "v1:businessMessageContent, v1:receptId";
                    er.tag_prefix = "v13";
                    // Uses the same send-unique suffix as the SP branch.
                    er.req_param_add("integrationId", integrationId + "NORDEBEX" + DateTime.Now.ToUniversalTime().ToString("yyMMddHHmmss"));

                    er.node = "v1:businessMessageContent";
                    er.tag_prefix = "v1";
                    er.req_param_add("lekerdezoId", lekerdezoId);
                    er.req_param_add("intezmenyId", intezmenyId);
                    er.req_param_add("torlesIndoklas", indok);

                    // The response parameters are declared in the order id, version,
                    // EESZTtransactionId, processedAt. The processedAt read below takes index 3,
                    // so this order must be kept.
                    er.node = "EESZTID";
                    er.tag_prefix = "";
                    er.res_param_add("id");
                    er.node = "EESZTID";
                    er.tag_prefix = "";
                    er.res_param_add("version");
                    er.node = "";
                    er.tag_prefix = "";
                    er.res_param_add("EESZTtransactionId");
                    er.node = "";
                    er.tag_prefix = "";
                    er.res_param_add("processedAt");
                }

                // The failure is logged here and again in the catch block, which also decides
                // whether it is recorded on the row.
                if (!er.request())
                {
                    errorLog.writeError("REC_deletePrescription", er.errorMessage);
                    throw new Exception(er.errorMessage);
                }

                // BCP SOAP Fault detection
                if (bSpMode && er.resp != null)
                {
                    // SP responses can carry a fault even when request() succeeded. They are
                    // checked by element name and by the text ":Fault", and the first 1000
                    // characters of the response go into the exception message.
                    bool isFault = er.resp.GetElementsByTagName("Fault").Count > 0
                                || er.resp.GetElementsByTagName("faultstring").Count > 0
                                || er.resp.OuterXml.IndexOf(":Fault", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isFault)
                    {
                        string faultDetail = er.resp.OuterXml;
                        if (faultDetail.Length > 1000) faultDetail = faultDetail.Substring(0, 1000);
                        throw new Exception("SP BCP SOAP Fault: " + faultDetail);
                    }
                }

                // processedAt kinyerése
                string processed_date;
                if (bSpMode)
                {
                    // SP válasz-ból közvetlenül olvassuk a processedAt-ot
                    processed_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Any error while reading the response time is swallowed, so the fallback time
                    // stays.
                    try
                    {
                        string sp_proc_raw = "";
                        if (er.resp != null)
                        {
                            System.Xml.XmlNodeList proc_nodes = er.resp.GetElementsByTagName("processedAt");
                            if (proc_nodes.Count > 0 && !string.IsNullOrEmpty(proc_nodes[0].InnerText))
                            {
                                sp_proc_raw = proc_nodes[0].InnerText;
                                // A value of at least 19 characters shaped like
                                // yyyy-MM-ddTHH:mm:ss.fffZ becomes "yyyy-MM-dd HH:mm:ss". The T,
                                // fraction and zone are dropped, and no time zone conversion is
                                // done.
                                if (sp_proc_raw.Length >= 19) processed_date = sp_proc_raw.Substring(0, 10) + " " + sp_proc_raw.Substring(11, 8);
                            }
                        }
                    }
                    catch { }
                }
                else
                {
                    // Index 3 is processedAt, as declared above. Here a value shorter than 19
                    // characters makes Substring throw, and the catch block handles it.
                    processed_date = er.res_param[3].Value;
                    processed_date = processed_date.Substring(0, 10) + " " + processed_date.Substring(11, 8);
                }
                string warningString = "";
                // When er.warning is set, errorMessage holds warning text rather than an error,
                // and it is stored with the deletion.
                if (er.warning) warningString = er.errorMessage;
                er = null;

                MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand();
                cmd.Connection = conn.mc;
                // Marks the row deleted and stores the processed time and any warning. The row is
                // found by eeid, as in the lookup.
                cmd.CommandText = "UPDATE elozo SET eedeleteMessage='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(warningString) + "', eedeleted=1, eedeleteDate='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(processed_date) + "'  WHERE eeid='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(eeID) + "'";
                cmd.ExecuteNonQuery();
                // The connection is closed before the reply is sent.
                conn.Close();
                conn = null;
                // Code 202 tells the calling window that the delete succeeded. A failure sends it
                // no reply: sendError only writes the error log.
                cdHandler.sendCdMessage(wTitle, 202, "");
            }
            catch (Exception e)
            {

                errorLog.writeError(comm, e.Message, e);
                if (conn != null && conn.mc != null) conn.Close();
                // Outside BCP mode every failure counts as permanent. In BCP mode only messages
                // matched by isNonRetryablePrescriptionDeleteError do. Any other BCP failure
                // returns after logging and leaves the elozo row unmarked.
                var bPermanent =
                         bcpMode != "1"
                         || isNonRetryablePrescriptionDeleteError(e.Message);

                if (!bPermanent) return;
                // sendError gets euszolgaz for both of its middle arguments, plus the pecset
                // parameter.
                sendError(comm, e.Message, euszolgaz, euszolgaz, pecset);

                // ha valami hiba volt azt is bejegyezzük a törlésbe, de csak 200 karakterig, hogy ne legyen túl hosszú
                conn = new myConn("mc1");
                if (!conn.active)
                {
                    errorLog.writeError(comm, conn.errorString);
                    return;
                }
                MySql.Data.MySqlClient.MySqlCommand mcErr = new MySql.Data.MySqlClient.MySqlCommand();
                mcErr.Connection = conn.mc;
                int messageLength = e.Message.Length; if (e.Message.Length > 200) messageLength = 200;
                // Sets deleteError and stores the shortened message on the same eeid row that a
                // success would have marked deleted.
                mcErr.CommandText = "UPDATE elozo SET deleteErrorMessage='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(e.Message.Substring(0, messageLength)) + "', deleteError =1 WHERE eeid='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(eeID) + "'";
                mcErr.ExecuteNonQuery();
                conn.Close();
                conn = null;

            }
        }

        /// <summary>
        /// Checks, case-insensitively, whether a delete failure message says the prescription is
        /// awaiting dispensing, was not found, is already dispensed or is already deleted or
        /// revoked. Each phrase is tried with and without Hungarian accents. The not-found case
        /// also needs "recept", "vény" or "veny": "Recept nem található" returns true, but "nem
        /// található" alone returns false. Null or empty returns false.
        /// </summary>
        private static bool isNonRetryablePrescriptionDeleteError(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return false;
            if (containsIgnoreCase(msg, "kiváltásra váró") || containsIgnoreCase(msg, "kivaltasra varo")) return true;
            if ((containsIgnoreCase(msg, "nem található") || containsIgnoreCase(msg, "nem talalhato")) &&
                (containsIgnoreCase(msg, "recept") || containsIgnoreCase(msg, "vény") || containsIgnoreCase(msg, "veny"))) return true;
            if (containsIgnoreCase(msg, "már kivált") || containsIgnoreCase(msg, "mar kivalt")) return true;
            if (containsIgnoreCase(msg, "már töröl") || containsIgnoreCase(msg, "mar torol") ||
                containsIgnoreCase(msg, "már visszavon") || containsIgnoreCase(msg, "mar visszavon")) return true;
            return false;
        }

        /// <summary>
        /// Uses an ordinal, culture-independent comparison, so the accented phrases match only with
        /// the same accents.
        /// </summary>
        private static bool containsIgnoreCase(string haystack, string needle)
        {
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Convert.ToString turns null and DBNull into an empty string, so missing table cells are
        /// written as ''.
        /// </summary>
        private static string sqlEscape(object value)
        {
            return MySql.Data.MySqlClient.MySqlHelper.EscapeString(Convert.ToString(value));
        }

        /// <summary>
        /// Asks for one patient's prescriptions over a period and replaces the whole eerec table
        /// with the returned list. The header fields come from the message unless users_az and r_az
        /// are both given, in which case the users, rendelo and intezet tables supply them. The
        /// window gets code 203 with "OK-" or "ER-" text.
        /// </summary>
        public static void REC_searchPrescriptionByPatient(String msg)
        {
            string comm = "REC_searchPrescriptionByPatient";
            // mc1 serves the lookups and mc4 the eerec writes. The finally block closes whichever
            // one is still open.
            myConn mc1 = null, mc4 = null;
            try
            {
                string samlId = getStringParam(msg, "samlId");
                string userId = getStringParam(msg, "UserId");
                string userName = getStringParam(msg, "UserName");
                string clientUserId = getStringParam(msg, "ClientUserId");

                string organizationId = getStringParam(msg, "organizationId");
                string organizationName = getStringParam(msg, "organizationName");
                string organizationUnitId = getStringParam(msg, "organizationUnitId");
                string organizationUnitName = getStringParam(msg, "organizationUnitName");

                string lekerdezoId = getStringParam(msg, "lekerdezoId");
                string intezmenyId = getStringParam(msg, "intezmenyId");

                string AZ_TIP = getStringParam(msg, "AZ_TIP");
                string TAJ = getStringParam(msg, "TAJ");
                string idoszakKezdete = getStringParam(msg, "idoszakKezdete");
                string idoszakHossza = getStringParam(msg, "idoszakHossza");
                string surgos = getStringParam(msg, "surgos");
                string surgosOk = getStringParam(msg, "surgosOk");
                string kapcs = getStringParam(msg, "kapcs");
                string wTitle = getStringParam(msg, "wTitle");


                string aktivReceptek = getStringParam(msg, "aktivReceptek");
                string users_az = getStringParam(msg, "users_az");
                string r_az = getStringParam(msg, "r_az");

                mc1 = new myConn("mc1");
                if (!mc1.active)
                {
                    errorLog.writeError(comm, mc1.errorString);
                    return;
                }
                // This one command object is reused for the DELETE and the INSERT once its
                // connection is set to mc4.
                MySql.Data.MySqlClient.MySqlCommand mc = new MySql.Data.MySqlClient.MySqlCommand();

                // Every lookup below takes Rows[0], so a missing user, rendelo or intezet row
                // throws and the window gets "ER-".
                if (users_az != "" && r_az != "")
                {
                    getMyData g = new getMyData("SELECT * FROM users WHERE az='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(users_az) + "'", mc1.mc);
                    DataRow user = g.dt.Rows[0];

                    g = new getMyData("SELECT * FROM rendelo WHERE az='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(r_az) + "'", mc1.mc);
                    DataRow rendelo = g.dt.Rows[0];

                    g = new getMyData("SELECT * FROM intezet", mc1.mc);
                    DataRow intezet = g.dt.Rows[0];

                    // With no AZ_TIP in the message, the patient id comes from the karton row:
                    // type "1" uses the TAJ column and any other type uses EU.
                    if (AZ_TIP == "")
                    {
                        g = new getMyData("SELECT * FROM karton WHERE az='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(kapcs) + "'", mc1.mc);
                        DataRow karton = g.dt.Rows[0];

                        AZ_TIP = karton["AZ_TIP"].ToString();
                        if (AZ_TIP == "1") TAJ = karton["TAJ"].ToString(); else TAJ = karton["EU"].ToString();
                    }
                    userId = user["eeUser"].ToString();
                    userName = user["eeUser"].ToString();
                    clientUserId = user["eeUser"].ToString();
                    organizationId = rendelo["euszolgaz"].ToString();
                    string organizationName_local = rendelo["szolg_nev"].ToString();
                    // An empty szolg_nev falls back to the first intezet row's Int_nev.
                    if (organizationName_local == "") organizationName_local = intezet["Int_nev"].ToString();
                    organizationName = organizationName_local;
                    organizationUnitId = rendelo["R_azon"].ToString();
                    organizationUnitName = rendelo["R_neve"].ToString();
                    // Drops the first character: a userId of "X12345" gives "12345". An empty
                    // eeUser makes Substring throw. intezmenyId is cut the same way from
                    // euszolgaz.
                    lekerdezoId = userId.Substring(1, userId.Length - 1);
                    intezmenyId = rendelo["euszolgaz"].ToString().Substring(1, rendelo["euszolgaz"].ToString().Length - 1);
                }

                // This request uses a timeout of 60000, while the delete and detail requests use
                // 10000.
                eesztRequest er = new eesztRequest("REC_searchPrescriptionByPatient",
                                                        Helper.geturi("REC_searchPrescriptionByPatient"),
                          vars.findSaml(int.Parse(samlId)).saml, 60000, vars.findSaml(int.Parse(samlId)).privateCert
                          );
                er.kapcs = kapcs;
                er.tablename = "karton";
                er.logging_add("");

                er.node = "v11:businessMessageHeader, v12:initiator";
                er.tag_prefix = "v12";
                er.req_param_add("userId", userId);
                er.req_param_add("userName", userName);
                er.req_param_add("clientUserId", clientUserId);
                er.req_param_add("applicationId", vars.applicationId);
                er.req_param_add("applicationName", vars.applicationName);
                er.req_param_add("applicationFunction", comm);
                er.req_param_add("organizationId", organizationId);
                er.req_param_add("organizationName", organizationName);
                er.req_param_add("organizationUnitId", organizationUnitId);
                er.req_param_add("organizationUnitName", organizationUnitName);
                er.node = "v11:businessMessageHeader, v12:representedUser";
                er.tag_prefix = "v12";
                er.req_param_add("userId", userId);
                er.req_param_add("userName", userName);
                er.req_param_add("clientUserId", clientUserId);

                er.node = "v1:businessMessageContent, v1:paciensId";
                er.tag_prefix = "v13";
                er.req_param_add("idType", AZ_TIP);
                er.req_param_add("idValue", TAJ);

                er.node = "v1:businessMessageContent";
                er.tag_prefix = "v1";
                er.req_param_add("lekerdezoId", lekerdezoId);
                er.req_param_add("intezmenyId", intezmenyId);
                er.req_param_add("idoszakKezdete", idoszakKezdete);
                er.req_param_add("idoszakHossza", idoszakHossza);

                er.req_param_add("aktivReceptek", aktivReceptek);
                er.req_param_add("surgos", surgos, 0);
                er.req_param_add("surgosOk", surgosOk, 0);

                if (!er.request())
                {
                    errorLog.writeError(comm, er.errorMessage);
                    throw new ArgumentException(er.errorMessage);
                }

                // mc4 is opened only after the service answered. If it is inactive, the method
                // returns with no reply to the window.
                mc4 = new myConn("mc4");
                if (!mc4.active)
                {
                    errorLog.writeError(comm, mc4.errorString);
                    return;
                }
                mc.Connection = mc4.mc;
                // Empties the whole table, not only this patient's rows, so eerec holds only the
                // latest search. This runs before the empty-result check, so a search with no
                // results leaves the table empty.
                mc.CommandText = "DELETE FROM eerec";
                mc.ExecuteNonQuery();

                string warningString = "";
                if (er.warning) warningString = er.errorMessage;

                // A response without the list element counts as success: the window gets "OK-"
                // with a no-prescription notice and any warning.
                if (er.resp.GetElementsByTagName("prescriptionGivingOutCompositeList").Count == 0)
                {
                    cdHandler.sendCdMessage(wTitle, 203, "OK" + "-" + "A megadott időszakban nem található felírt vény. " + warningString + "");
                    return;
                }
                string resp_str = er.resp.OuterXml; //a helper fv-hez stringként
                // Each s01:listElement under the list becomes one DataTable row.
                DataTable dt = xmlToTable.ToTable(ref resp_str, "prescriptionGivingOutCompositeList", "s01:listElement",false);
                string[] newCols = { "id", "csoportId", "receptId", "ismetlodoVeny", "receptStatusz", "venyirasiKategoria", "szolgaltatoId", "venykiallitasDatuma",
                                    "ervenyessegKezdete", "ervenyessegVege", "felirasJogcime", "termekTipus", "termekNev", "diagnozis",
                                    "kiszereles", "felirtMennyiseg", "mennyisegiEgyseg", "ellatva", "venyTipusa",
                                    "adagolasTipus", "adagolasiMennyisegR", "adagolasiMennyisegD", "adagolasiMennyisegE", "adagolasiMennyisegLE", "adagolasiEgyseg",
                                    "adagolasSzovegesen", "utasitas", "adagolasMennyisegGyakorisagSzerint", "adagolasEgysegGyakorisagSzerint", "adagolasGyakorisagiEgyseg",
                                    "adagolasGyakorisag", "adagolasIsmetlodese", "firstName", "lastName", "stampNo",
                                    "hatoanyagNev", "kozgyogyIgazolvanySzama", "kozgyogyIgazolvanyErvenyessege",
                                    "szakorvosiJavaslatotKiallitoOrvosId", "szakorvosiJavaslatKiallitasiDatuma"
                };
                // newCols names every column the INSERT reads by name. The table is passed to
                // Helper.addColumn before any row is read.
                Helper.addColumn(ref dt, newCols);

                // One multi-row INSERT is built, and the value order in each tuple must match this
                // column list. feliroOrvos is filled from firstName and lastName, and users_az is
                // added last.
                mc.CommandText = "INSERT INTO eerec (kapcs , id , csoportId , receptId, ismetlodoVeny, receptStatusz, venyirasiKategoria, szolgaltatoId, venykiallitasDatuma,  " +
                                 " ervenyessegKezdete, ervenyessegVege, felirasJogcime, termekTipus, termekNev, diagnozis, " +
                                 " kiszereles, felirtMennyiseg, mennyisegiEgyseg, ellatva, venyTipusa, adagolasTipus, adagolasiMennyisegR, adagolasiMennyisegD, adagolasiMennyisegE, adagolasiMennyisegLE, adagolasiEgyseg, " +
                                 " adagolasSzovegesen, utasitas, adagolasMennyisegGyakorisagSzerint, adagolasEgysegGyakorisagSzerint, adagolasGyakorisagiEgyseg, " +
                                 " adagolasGyakorisag, adagolasIsmetlodese, feliroOrvos, stampNo, hatoanyagNev, kozgyogyIgazolvanySzama, kozgyogyIgazolvanyErvenyessege, szakorvosiJavaslatotKiallitoOrvosId, szakorvosiJavaslatKiallitasiDatuma, users_az " +
                                 ") VALUES ";

                // index only decides whether a comma goes before the next value tuple.
                int index = 0;
                foreach (DataRow r in dt.Rows)
                {
                    string ismetlodoVeny;
                    // Only the exact text "false" gives 0. Anything else, including an empty
                    // value, gives 1.
                    if (r["ismetlodoVeny"].ToString() == "false") ismetlodoVeny = "0"; else ismetlodoVeny = "1";
                    string adagolasTipus;
                    // Empty adagolasTipus, ellatva and venyirasiKategoria values are stored as
                    // "0".
                    if (r["adagolasTipus"].ToString() == "") adagolasTipus = "0"; else adagolasTipus = r["adagolasTipus"].ToString();
                    string ellatva;
                    if (r["ellatva"].ToString() == "") ellatva = "0"; else ellatva = r["ellatva"].ToString();
                    string venyirasiKategoria;
                    if (r["venyirasiKategoria"].ToString() == "") venyirasiKategoria = "0"; else venyirasiKategoria = r["venyirasiKategoria"].ToString();
                    if (index != 0) mc.CommandText += ", ";
                    mc.CommandText += string.Format("( '{0}' , '{1}', '{2}', '{3}', '{4}', '{5}',", sqlEscape(kapcs), sqlEscape(r["id"]), sqlEscape(r["csoportId"]), sqlEscape(r["receptId"]), ismetlodoVeny, sqlEscape(r["receptStatusz"]));
                    mc.CommandText += string.Format("'{0}', '{1}', '{2}', ", sqlEscape(venyirasiKategoria), sqlEscape(r["szolgaltatoId"]), sqlEscape(r["venykiallitasDatuma"]));
                    mc.CommandText += string.Format("'{0}', '{1}', '{2}', '{3}', '{4}', '{5}',", sqlEscape(r["ervenyessegKezdete"]), sqlEscape(r["ervenyessegVege"]), sqlEscape(r["felirasJogcime"]),
                                                      sqlEscape(r["termekTipus"]), sqlEscape(r["termekNev"]), sqlEscape(r["diagnozis"]));
                    mc.CommandText += string.Format("'{0}', '{1}', '{2}', '{3}', '{4}',", sqlEscape(r["kiszereles"]), sqlEscape(r["felirtMennyiseg"]), sqlEscape(r["mennyisegiEgyseg"]),
                                                      sqlEscape(ellatva), sqlEscape(r["venyTipusa"]));
                    mc.CommandText += string.Format("'{0}', '{1}', '{2}', '{3}', '{4}', '{5}',", sqlEscape(adagolasTipus), sqlEscape(r["adagolasiMennyisegR"]), sqlEscape(r["adagolasiMennyisegD"]),
                                                      sqlEscape(r["adagolasiMennyisegE"]), sqlEscape(r["adagolasiMennyisegLE"]), sqlEscape(r["adagolasiEgyseg"]));
                    // The prescriber name is firstName, a space and lastName, so "A" and "B" give
                    // "A B", and two empty parts give a single space.
                    mc.CommandText += string.Format("'{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', ", sqlEscape(r["adagolasSzovegesen"]),
                        DataRowHelper.strNormalize(r["utasitas"].ToString()), sqlEscape(r["adagolasMennyisegGyakorisagSzerint"]),
                        sqlEscape(r["adagolasEgysegGyakorisagSzerint"]), sqlEscape(r["adagolasGyakorisagiEgyseg"]), sqlEscape(r["adagolasGyakorisag"]),
                        sqlEscape(r["adagolasIsmetlodese"]), sqlEscape(r["firstName"] + " " + r["lastName"]), sqlEscape(r["stampNo"]));

                    mc.CommandText += string.Format("'{0}', '{1}', '{2}', '{3}', '{4}', ", sqlEscape(r["hatoanyagNev"]), sqlEscape(r["kozgyogyIgazolvanySzama"]),
                        sqlEscape(r["kozgyogyIgazolvanyErvenyessege"]), sqlEscape(r["szakorvosiJavaslatotKiallitoOrvosId"]), sqlEscape(r["szakorvosiJavaslatKiallitasiDatuma"])
                        );

                    mc.CommandText = mc.CommandText + "'" + sqlEscape(users_az) + "')";
                    index++;
                }
                // With zero parsed rows the statement ends at "VALUES " and MySQL rejects it, so
                // the catch block replies "ER-".
                mc.ExecuteNonQuery();
                // mc1 is set to null after closing so the finally block does not close it again.
                // mc4 stays open until the finally block.
                mc1.Close();
                mc1 = null;
                mc = null;

                string warningResp = "";
                if (er.warning) warningResp = er.errorMessage;
                // A successful reply carries only "OK-" and any warning. The rows themselves are
                // left in eerec.
                cdHandler.sendCdMessage(wTitle, 203, "OK" + "-" + warningResp);
            }
            catch (Exception e)
            {
                errorLog.writeError(comm, e.Message, e);
                // wTitle is read again because the variable declared inside the try is out of
                // scope here.
                string wTitle = getStringParam(msg, "wTitle");
                cdHandler.sendCdMessage(wTitle, 203, "ER" + "-" + e.Message);
            }
            finally
            {
                if (mc1 != null && mc1.mc != null) mc1.Close();
                if (mc4 != null && mc4.mc != null) mc4.Close();
            }
        }

        /// <summary>
        /// Asks the service for one prescription by EESZTID and tells the window only whether the
        /// call succeeded. The response content is not read here.
        /// </summary>
        public static void REC_getPrescriptionDetail(String msg)
        {
            // This string is also sent as applicationFunction, exactly as written.
            string comm = "REC_getPresciptionDetail";
            try
            {
                string samlId = getStringParam(msg, "samlId");
                string userId = getStringParam(msg, "UserId");
                string userName = getStringParam(msg, "UserName");
                string clientUserId = getStringParam(msg, "ClientUserId");
                string organizationId = getStringParam(msg, "organizationId");
                string organizationName = getStringParam(msg, "organizationName");
                string organizationUnitId = getStringParam(msg, "organizationUnitId");
                string organizationUnitName = getStringParam(msg, "organizationUnitName");
                string EESZTID = getStringParam(msg, "EESZTID");
                string version = getStringParam(msg, "version");
                string wTitle = getStringParam(msg, "wTitle");
                string surgos = getStringParam(msg, "surgos");
                string surgosOk = getStringParam(msg, "surgosOk");

                eesztRequest er = new eesztRequest("REC_getPrescriptionDetail",
                                                        Helper.geturi("REC_getPrescriptionDetail"),
                          vars.findSaml(int.Parse(samlId)).saml, 10000, vars.findSaml(int.Parse(samlId)).privateCert
                          );
                // The request is tied to the prescription id under the label "EESZTID", while the
                // search uses kapcs and "karton".
                er.kapcs = EESZTID;
                er.tablename = "EESZTID";
                er.logging_add("");

                er.node = "v11:businessMessageHeader, v12:initiator";
                er.tag_prefix = "v12";
                er.req_param_add("userId", userId);
                er.req_param_add("userName", userName);
                er.req_param_add("clientUserId", clientUserId);
                er.req_param_add("applicationId", vars.applicationId);
                er.req_param_add("applicationName", vars.applicationName);
                er.req_param_add("applicationFunction", comm);
                er.req_param_add("organizationId", organizationId);
                er.req_param_add("organizationName", organizationName);
                er.req_param_add("organizationUnitId", organizationUnitId);
                er.req_param_add("organizationUnitName", organizationUnitName);
                er.node = "v11:businessMessageHeader, v12:representedUser";
                er.tag_prefix = "v12";
                er.req_param_add("userId", userId);
                er.req_param_add("userName", userName);
                er.req_param_add("clientUserId", clientUserId);

                er.node = "v1:businessMessageContent, v1:receptId, v13:EESZTID";
                er.tag_prefix = "v13";
                er.req_param_add("id", EESZTID);
                // version is always sent empty, whatever the message carries.
                er.req_param_add("version", "");               

                er.node = "v1:businessMessageContent";
                er.tag_prefix = "v1";
                // lekerdezoId and intezmenyId are the userId and organizationId exactly as given,
                // without the first-character strip the search applies.
                er.req_param_add("lekerdezoId", userId);
                er.req_param_add("intezmenyId", organizationId);

                er.req_param_add("surgos", surgos);
                er.req_param_add("surgosOk", surgosOk);
                if (!er.request())
                {
                    errorLog.writeError(comm, er.errorMessage);
                    throw new ArgumentException(er.errorMessage);
                }

                // Success and failure both use code 204: success sends empty text and failure
                // sends "ER-" plus the message.
                cdHandler.sendCdMessage(wTitle, 204, "");
            }
            catch (Exception e)
            {
                errorLog.writeError(comm, e.Message, e);
                string wTitle = getStringParam(msg, "wTitle");
                cdHandler.sendCdMessage(wTitle, 204, "ER" + "-" + e.Message);
            }
        }
    }
}
