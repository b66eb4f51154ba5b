/*
 * Three handlers each read named parameters from a message string, look up the requesting user,
 * the rendelo row and the first intezet row in MySQL, and send a signed SOAP request built from
 * those values. The by-patient search replaces the cached eeGYSE rows for one kapcs and users_az
 * with the returned prescriptions. It also writes each prescription's products to eeGYSETTT,
 * linked through the new row's auto-increment id, and marks the rows queried='0'. The by-id search
 * fetches one prescription's full content, fills in that eeGYSE row and its eeGYSETTT rows, and
 * sets queried='1'. The delete handler asks the service to delete a prescription and marks the
 * matching elozo rows as deleted or failed.
 */
using System;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;
using eeszt;

namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// Reads the search parameters from msg and refreshes the cached prescription list for
        /// kapcs and users_az. It replies to the wTitle window with code 222, except when the
        /// database connection can't be opened; in that case only the error log is written.
        /// </summary>
        public static void GYSE_prescriptionSearchByPatient(string msg)
        { 
            string functionName = "GYSE_prescriptionSearchByPatient";
            string targetWnd = getStringParam(msg, "wTitle");
            string samlId = getStringParam(msg, "samlId");
            string users_az = getStringParam(msg, "users_az");
            string rendelo_az = getStringParam(msg, "rendelo_az");            
            string AZ_TIP = getStringParam(msg, "AZ_TIP");            
            string TAJ = getStringParam(msg, "TAJ");            
            string startDate = getStringParam(msg, "startDate");            
            string endDate = getStringParam(msg, "endDate");
            string kapcs = getStringParam(msg, "kapcs");
            string active = getStringParam(msg, "active");
            // Declared outside the try so the finally can close it; it stays null if the
            // constructor throws.
            myConn Sqlcn = null;

            try
            {
                Sqlcn = new myConn("mc1", true, "");
                // When the connection isn't active, the method returns before any sendCdMessage,
                // so the caller's window gets no reply; the finally still runs.
                if (!Sqlcn.active)
                {
                    eeszt.errorLog.writeError(functionName, Sqlcn.errorString);
                    return;
                }

                // Each lookup takes row 0 of its result. A rendelo_az or users_az that matches no
                // row makes that indexing throw, and the catch turns this into an ER- reply.
                getMyData adatok = new getMyData("SELECT * FROM rendelo WHERE az='" + MySqlHelper.EscapeString(rendelo_az) + "'", Sqlcn.mc);
                System.Data.DataRow rendelo = adatok.dt.Rows[0];

                string euszolgaz = rendelo["euszolgaz"].ToString();                

                adatok = new getMyData("SELECT * FROM users WHERE az='" + MySqlHelper.EscapeString(users_az) + "'", Sqlcn.mc);
                System.Data.DataRow user = adatok.dt.Rows[0];

                // intezet is read without a filter, and only its first row is used, as the
                // fallback organization name.
                adatok = new getMyData("SELECT * FROM intezet", Sqlcn.mc);
                System.Data.DataRow intezet = adatok.dt.Rows[0];
                
                string organizationName = rendelo["szolg_nev"].ToString();                
                // Example: an empty szolg_nev gives organizationName = Int_nev from that first
                // intezet row; a non-empty szolg_nev is used as it is.
                if (organizationName == "") organizationName = intezet["Int_nev"].ToString();

                // messages
                eeszt.eesztRequest eRequest = new eeszt.eesztRequest(functionName, eeszt.Helper.geturi(functionName), vars.findSaml(int.Parse(samlId)).saml, 20000, vars.findSaml(int.Parse(samlId)).privateCert, -1);
                // samlId goes through int.Parse, so a non-numeric value throws FormatException
                // before this point and ends in the catch.
                eRequest.kapcs = kapcs;
                eRequest.tablename = "karton";
                eRequest.logging_add("v31");

                //namespaces
                string soapUri = "http://schemas.xmlsoap.org/soap/envelope/";
                // Body elements are split between coreUri (active, startDate, endDate) and
                // commonUri (submitTimestamp, patientId, patientIdType); header fields use
                // messageHeaderUri.
                string coreUri = "http://eeszt.gov.hu/ns/egyse/ws/EGYSECoreService/v1";
                string messageTypesUri = "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3";
                string messageHeaderUri = "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v3";
                string cdmUri = "http://eeszt.gov.hu/ns/common/cdm/v3";
                string commonUri = "http://eeszt.gov.hu/ns/egyse/ws/Common/v1";
                
                // header
                eeszt.XMLHelper.setInnerNs(eRequest.req, "userId", user["eeUser"].ToString(), messageHeaderUri, 0);
                // userId and clientUserId both take the user's eeUser value and userName takes
                // Orvos_neve; the organization fields come from the rendelo row and the name
                // chosen above.
                eeszt.XMLHelper.setInnerNs(eRequest.req, "userName", user["Orvos_neve"].ToString(), messageHeaderUri, 0);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "clientUserId", user["eeUser"].ToString(), messageHeaderUri, 0);                
                eeszt.XMLHelper.setInnerNs(eRequest.req, "applicationId", vars.applicationId, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "applicationName", vars.applicationName, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "applicationFunction", functionName, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationId", rendelo["euszolgaz"].ToString(), messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationName", organizationName, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationUnitId", rendelo["R_azon"].ToString(), messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationUnitName", rendelo["R_neve"].ToString(), messageHeaderUri, 1);

                // body request
                eeszt.XMLHelper.setInnerNs(eRequest.req, "active", active, coreUri, 1);
                // startDate, endDate and active are passed through as received, with no parsing or
                // checking here.
                eeszt.XMLHelper.setInnerNs(eRequest.req, "startDate", startDate, coreUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "endDate", endDate, coreUri, 1);
                // Current UTC time with seven fractional-second digits; T and Z are literal
                // characters in this .NET format string, giving the pattern
                // yyyy-MM-ddTHH:mm:ss.fffffffZ.
                eeszt.XMLHelper.setInnerNs(eRequest.req, "submitTimestamp", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
                    commonUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "patientId", TAJ, commonUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "patientIdType", AZ_TIP, commonUri, 1);
                // A failed request is logged and rethrown as ArgumentException, so the catch
                // reports ER- with the same message. No rows are deleted in that case, because the
                // delete steps come later.
                if (!eRequest.request())
                {
                    eeszt.errorLog.writeError(functionName, eRequest.errorMessage);
                    throw new ArgumentException(eRequest.errorMessage);
                }

                //torlunk és beirunk a mysqlbe
                MySqlCommand cmd = new MySqlCommand();
                // One command object is reused for every statement below by replacing its
                // CommandText.
                cmd.Connection = Sqlcn.mc;

                //MySql törlés
                string deleteLine = " false ";
                // Collects the az of every cached eeGYSE row for this kapcs whose users_az matches
                // or is NULL; these values are the kapcs of their product rows in eeGYSETTT.
                adatok = new getMyData("SELECT az FROM eeGYSE WHERE (users_az = '" + MySqlHelper.EscapeString(users_az) + "' OR ISNULL(users_az)) AND kapcs='" + MySqlHelper.EscapeString(kapcs) + "'", Sqlcn.mc);
                // Example: rows with az 5 and 9 give WHERE false OR kapcs = '5' OR kapcs = '9'.
                // With no rows the clause stays false, and the DELETE is still valid SQL that
                // removes nothing.
                foreach (System.Data.DataRow dr in adatok.dt.Rows)
                    deleteLine += " OR kapcs = '" + MySqlHelper.EscapeString(dr["az"].ToString()) + "' ";
                // Product rows are deleted before their parent eeGYSE rows, because the parents'
                // az values are needed to find them.
                cmd.CommandText = "DELETE FROM eeGYSETTT WHERE " + deleteLine;
                cmd.ExecuteNonQuery();
                // The cache is cleared before the response is checked for prescriptions, so an
                // empty result leaves no rows for this kapcs and user.
                cmd.CommandText = "DELETE FROM eeGYSE WHERE (users_az = '" + MySqlHelper.EscapeString(users_az) + "' OR ISNULL(users_az)) AND kapcs='" + MySqlHelper.EscapeString(kapcs) + "'";
                cmd.ExecuteNonQuery();

                // Compose CD message
                string cdWarning = "";
                // The warning text is added only to the no-prescription reply; the final OK- reply
                // leaves it out.
                if (eRequest.warning == true)
                    cdWarning = eRequest.errorMessage;

                XmlNodeList ndList;

                ndList = eRequest.resp.GetElementsByTagName("prescription", "http://eeszt.gov.hu/ns/egyse/ws/EGYSECoreService/v1");
                XmlElement el = (XmlElement)ndList.Item(0);               

                // With no prescription elements, the method replies with a fixed OK- text and
                // returns; the finally still closes the connection.
                if (eRequest.resp.GetElementsByTagName("prescription", "http://eeszt.gov.hu/ns/egyse/ws/EGYSECoreService/v1").Count == 0)
                {
                    cdHandler.sendCdMessage(targetWnd, 222, "OK-A megadott időszakban nem található felírt vény. " + cdWarning);
                    return;
                }

                // Tag lists
                ndList = eRequest.resp.GetElementsByTagName("prescription", "http://eeszt.gov.hu/ns/egyse/ws/EGYSECoreService/v1");
                // Each prescription is handled on its own: it is inserted into eeGYSE, then its
                // products go into eeGYSETTT.
                foreach (XmlElement prElement in ndList)
                {
                    // Parse recipes to table
                    XmlDocument tmpxml = new XmlDocument();
                    // Wrapping the element gives it a known parent, parentNode, which is the first
                    // name passed to ToTable below.
                    tmpxml.LoadXml("<parentNode>" + prElement.OuterXml + "</parentNode>");
                    // Strips namespace prefixes from tag names. The lookbehind needs < or </ right
                    // before the word and colon, so <ns2:status> becomes <status> and
                    // </ns2:status> becomes </status>, while attributes such as xmlns:ns2 are left
                    // alone.
                    string prescriptionXml = System.Text.RegularExpressions.Regex.Replace(tmpxml.OuterXml, @"(?<=\</|\<)\w*:", "");

                    // The same prefix-free string feeds both ToTable calls: the prescription level
                    // here and its products below.
                    System.Data.DataTable dreceptTable = eeszt.xmlToTable.ToTable(ref prescriptionXml, "parentNode", "prescription", false);
                    // Each of these names is read from receptRow in the INSERT below, and a
                    // DataRow lookup of a column the table lacks throws.
                    string[] addColumns = new string[] { "productName", "ttt", "iso", "prescriptionId", "status", "validFrom", "validTo", "prescriptionTimestamp"
                    , "userId" , "userName" ,"organizationId" ,"organizationName" ,"organizationUnitId" ,"organizationUnitName" };
                    eeszt.Helper.addColumn(ref dreceptTable, addColumns);

                    System.Data.DataTable dProductTable = eeszt.xmlToTable.ToTable(ref prescriptionXml, "prescription", "products", false);
                    // productName, ttt and iso are the three values copied into each eeGYSETTT
                    // row.
                    string[] addProductColumns = new string[] { "productName", "ttt", "iso" };
                    eeszt.Helper.addColumn(ref dProductTable, addProductColumns);                                       

                    // Insert receipts
                    System.Data.DataRow receptRow = dreceptTable.Rows[0];

                    string validFrom = receptRow["validFrom"].ToString();
                    // Turns an ISO timestamp into DATETIME text by keeping characters 0-9 and
                    // 11-18 and replacing the T at index 10 with a space, so
                    // yyyy-MM-ddTHH:mm:ss.fffZ becomes yyyy-MM-dd HH:mm:ss. A value shorter than
                    // 19 characters throws and aborts the loop, but prescriptions already inserted
                    // stay.
                    validFrom = validFrom.Substring(0, 10) + " " + validFrom.Substring(11, 8);
                    string validTo = receptRow["validTo"].ToString();
                    validTo = validTo.Substring(0, 10) + " " + validTo.Substring(11, 8);                    
                    string prescriptionTimestamp = receptRow["prescriptionTimestamp"].ToString();
                    prescriptionTimestamp = prescriptionTimestamp.Substring(0, 10) + " " + prescriptionTimestamp.Substring(11, 8);
                   
                    // queried is written as '0' here; the by-id search sets it to '1' when it
                    // fills in the detail columns of that row.
                    cmd.CommandText = "INSERT INTO eeGYSE (kapcs , users_az, queried, productName, ttt, iso, prescriptionId , status , validFrom, validTo, prescriptionTimestamp"
                    + ", userId, userName, organizationId, organizationName, organizationUnitId, organizationUnitName) VALUES ";
                    cmd.CommandText += "('" + MySqlHelper.EscapeString(kapcs) + "' , '" + MySqlHelper.EscapeString(users_az) + "', '0', '" + MySqlHelper.EscapeString(receptRow["productName"].ToString()) + "', '" + MySqlHelper.EscapeString(receptRow["ttt"].ToString()) + "', '" + MySqlHelper.EscapeString(receptRow["iso"].ToString()) + "', '" + MySqlHelper.EscapeString(receptRow["prescriptionId"].ToString()) + "', '" + MySqlHelper.EscapeString(receptRow["status"].ToString()) + "', '" + MySqlHelper.EscapeString(validFrom) + "', '" + MySqlHelper.EscapeString(validTo)
                        + "', '" + MySqlHelper.EscapeString(prescriptionTimestamp) + "', '" + MySqlHelper.EscapeString(receptRow["userId"].ToString()) + "', '" + MySqlHelper.EscapeString(receptRow["userName"].ToString()) + "', '" + MySqlHelper.EscapeString(receptRow["organizationId"].ToString()) + "', '" 
                        + MySqlHelper.EscapeString(receptRow["organizationName"].ToString()) + "', '" + MySqlHelper.EscapeString(receptRow["organizationUnitId"].ToString()) + "', '" + MySqlHelper.EscapeString(receptRow["organizationUnitName"].ToString()) + "')";
                    // ExecuteScalar returns the first column of the first result set. The INSERT
                    // yields none, so the value is the auto-increment id from last_insert_id on
                    // the same connection.
                    cmd.CommandText += ";SELECT last_insert_id();";
                    int newRecipeId = Convert.ToInt32(cmd.ExecuteScalar());

                    // Each product row gets the new eeGYSE id as its kapcs, which is how the
                    // delete step above finds these rows again on the next search.
                    foreach(System.Data.DataRow productRow in dProductTable.Rows)
                    {
                        cmd.CommandText = "INSERT INTO eeGYSETTT (kapcs , productName, ttt, iso) VALUES ";
                        // newRecipeId is an int and is formatted directly; the text values go
                        // through EscapeString.
                        cmd.CommandText += string.Format("('{0}' , '{1}', '{2}', '{3}')",
                            newRecipeId, MySqlHelper.EscapeString(productRow["productName"].ToString()), MySqlHelper.EscapeString(productRow["ttt"].ToString()), MySqlHelper.EscapeString(productRow["iso"].ToString()));
                        cmd.ExecuteNonQuery();
                    }
                }

                // Reached only after every prescription and product has been written; no count or
                // warning text is sent.
                cdHandler.sendCdMessage(targetWnd, 222, "OK-");
            }
            catch (Exception err)
            {
                // Any exception, including failed lookups, timestamp slicing and SQL errors, is
                // logged with the exception object and reported as ER- followed by its message.
                eeszt.errorLog.writeError(functionName, err.Message, err);
                cdHandler.sendCdMessage(targetWnd, 222, "ER-" + err.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns, and closes only when Sqlcn and
                // its mc exist.
                if (Sqlcn != null && Sqlcn.mc != null) Sqlcn.Close();
            }
            return;
        }
        /// <summary>
        /// Fetches the full content of one prescription by its service id and writes the details
        /// into the eeGYSE row eegyse_az and its eeGYSETTT product rows; replies go to the wTitle
        /// window with code 223.
        /// </summary>
        public static void GYSE_prescriptionSearchById(string msg)
        {
            string functionName = "GYSE_prescriptionSearchById";
            string targetWnd = getStringParam(msg, "wTitle");
            string samlId = getStringParam(msg, "samlId");
            string users_az = getStringParam(msg, "users_az");
            string rendelo_az = getStringParam(msg, "rendelo_az");
            string id = getStringParam(msg, "id");
            // eegyse_az names the local eeGYSE row to update, while id is the prescription id sent
            // to the service; the two are not checked against each other here.
            string eegyse_az = getStringParam(msg, "eegyse_az");
            myConn Sqlcn = null;

            try
            {
                Sqlcn = new myConn("mc1", true, "");
                if (!Sqlcn.active)
                {
                    eeszt.errorLog.writeError(functionName, Sqlcn.errorString);
                    return;
                }
               
                // As in the by-patient search, each lookup uses row 0, and a missing row throws
                // into the catch.
                getMyData adatok = new getMyData("SELECT * FROM rendelo WHERE az='" + MySqlHelper.EscapeString(rendelo_az) + "'", Sqlcn.mc);
                System.Data.DataRow rendelo = adatok.dt.Rows[0];
                
                string euszolgaz = rendelo["euszolgaz"].ToString();

                adatok = new getMyData("SELECT * FROM users WHERE az='" + MySqlHelper.EscapeString(users_az) + "'", Sqlcn.mc);
                System.Data.DataRow user = adatok.dt.Rows[0];
                

                adatok = new getMyData("SELECT * FROM intezet", Sqlcn.mc);
                System.Data.DataRow intezet = adatok.dt.Rows[0];
                
                
                string organizationName = rendelo["szolg_nev"].ToString();
                if (organizationName == "") organizationName = intezet["Int_nev"].ToString();

                // messages
                eeszt.eesztRequest eRequest = new eeszt.eesztRequest(functionName, eeszt.Helper.geturi(functionName), vars.findSaml(int.Parse(samlId)).saml, 20000, vars.findSaml(int.Parse(samlId)).privateCert, -1);
                // The request is tagged with eegyse_az and the eegyse table name, rather than
                // kapcs and karton as in the patient search.
                eRequest.kapcs = eegyse_az;
                eRequest.tablename = "eegyse";
                eRequest.logging_add("v31");

                //namespaces
                string soapUri = "http://schemas.xmlsoap.org/soap/envelope/";
                string coreUri = "http://eeszt.gov.hu/ns/egyse/ws/EGYSECoreService/v1";
                string messageTypesUri = "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3";
                string messageHeaderUri = "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v3";
                string cdmUri = "http://eeszt.gov.hu/ns/common/cdm/v3";
                string commonUri = "http://eeszt.gov.hu/ns/egyse/ws/Common/v1";

                // header
                eeszt.XMLHelper.setInnerNs(eRequest.req, "userId", user["eeUser"].ToString(), messageHeaderUri, 0);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "userName", user["Orvos_neve"].ToString(), messageHeaderUri, 0);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "clientUserId", user["eeUser"].ToString(), messageHeaderUri, 0);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "applicationId", vars.applicationId, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "applicationName", vars.applicationName, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "applicationFunction", functionName, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationId", rendelo["euszolgaz"].ToString(), messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationName", organizationName, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationUnitId", rendelo["R_azon"].ToString(), messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationUnitName", rendelo["R_neve"].ToString(), messageHeaderUri, 1);

                // body request
                eeszt.XMLHelper.setInnerNs(eRequest.req, "submitTimestamp", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"), commonUri, 1);
                // The body carries only the submit timestamp and the prescription id.
                eeszt.XMLHelper.setInnerNs(eRequest.req, "prescriptionId", id, commonUri, 1);
                // A failed request is rethrown, so the catch answers with ER- and no row is
                // changed.
                if (!eRequest.request())
                {
                    eeszt.errorLog.writeError(functionName, eRequest.errorMessage);
                    throw new ArgumentException(eRequest.errorMessage);
                }

                //  Update records

                string tmp = eRequest.resp.OuterXml;

                XmlNodeList ndList;

                // The prescription arrives as Base64 text inside the xml element in the Common
                // namespace. Without that element Item(0) is null, and reading InnerText throws
                // into the catch.
                ndList = eRequest.resp.GetElementsByTagName("xml", "http://eeszt.gov.hu/ns/egyse/ws/Common/v1");
                XmlElement xmlPrescription =  (XmlElement)ndList.Item(0);
                string xmlString = xmlPrescription.InnerText;
                // FromBase64String throws FormatException on malformed text; the bytes are decoded
                // as UTF-8 into XML text.
                byte[] data = System.Convert.FromBase64String(xmlString);
                string decodedString = System.Text.Encoding.UTF8.GetString(data);
                XmlDocument tmpxml = new XmlDocument();

                // Same prefix stripping as in the patient search, done before LoadXml so the tag
                // names below match without namespaces.
                decodedString = System.Text.RegularExpressions.Regex.Replace(decodedString, @"(?<=\</|\<)\w*:", "");
                tmpxml.LoadXml(decodedString);
               
                // GetElementsByTagName(name) compares qualified names, which is why the prefixes
                // were removed first; el is the first prescription and the source of every
                // getElementValue call below.
                XmlElement el = (XmlElement)tmpxml.GetElementsByTagName("prescription").Item(0);

                // Products are read from the stripped string rather than from tmpxml, with
                // products as the parent and product as the row element.
                System.Data.DataTable dProductTable = eeszt.xmlToTable.ToTable(ref decodedString, "products", "product", false);
                // amount, unit, lifespan and justification are read by name in the product UPDATE
                // loop.
                string[] addProductColumns = new string[] { "productName", "ttt", "iso", "amount", "unit", "lifespan", "justification" };
                eeszt.Helper.addColumn(ref dProductTable, addProductColumns);

                // Boolean fields are kept as the bare SQL words true or false. Only a
                // case-insensitive "true" gives true, so a missing or other value stores false.
                string countersignMandatory = "false";
                if (eeszt.XMLHelper.getElementValue(el, "countersignMandatory", 1, "").ToLower() == "true")
                    countersignMandatory = "true";
                
                // An empty result becomes the unquoted SQL NULL; otherwise only the first ten
                // characters, the date part, are escaped and quoted.
                string preliminaryCountersign_validFrom = eeszt.XMLHelper.getElementValue(el, "preliminaryCountersign, validFrom", 1, "");
                if (preliminaryCountersign_validFrom == "") preliminaryCountersign_validFrom = "NULL"; else try { preliminaryCountersign_validFrom = "'" + MySqlHelper.EscapeString(preliminaryCountersign_validFrom.Substring(0, 10)) + "'"; } catch (Exception x) { };

                string preliminaryCountersign_validTo = eeszt.XMLHelper.getElementValue(el, "preliminaryCountersign, validTo", 1, "");
                if (preliminaryCountersign_validTo == "") preliminaryCountersign_validTo = "NULL"; else try { preliminaryCountersign_validTo = "'" + MySqlHelper.EscapeString(preliminaryCountersign_validTo.Substring(0, 10)) + "'"; } catch (Exception x) { };

                string custommade = "false";
                if (eeszt.XMLHelper.getElementValue(el, "customMade", 1, "").ToLower() == "true")
                    custommade = "true";

                string substitutable = "false";
                if (eeszt.XMLHelper.getElementValue(el, "substitutable", 1, "").ToLower() == "true")
                    substitutable = "true";

                // recommendationDate follows the same rule: empty stores NULL, anything else
                // stores the quoted first ten characters.
                string recommendationDate = eeszt.XMLHelper.getElementValue(el, "recommendationDate", 1, "");
                if (recommendationDate == "") recommendationDate = "NULL"; else try { recommendationDate = "'" + MySqlHelper.EscapeString(recommendationDate.Substring(0, 10)) + "'"; } catch (Exception x) { };

                // The usage code chooses the text stored in usageDescription; codes other than 2
                // and 3 leave it empty.
                string usageType = eeszt.XMLHelper.getElementValue(el, "usage, type, code", 1, "");
                string usageDescription = "";
                if (usageType == "2")
                {
                    // Example: unit U, frequency 3 and amount 1 give U: 3X1. The result is escaped
                    // here, so the UPDATE places it between quotes without escaping it again.
                    usageDescription = MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "usage, unit", 1, "") + ": " + eeszt.XMLHelper.getElementValue(el, "usage, frequency", 1, "") + "X" + eeszt.XMLHelper.getElementValue(el, "usage, amount", 1, ""));
                }
                if (usageType == "3")
                {
                    // Code 3 copies the free-text usageDescription element, also escaped once
                    // here.
                    usageDescription = MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "usageDescription", 1, ""));
                }


                MySqlCommand Sqlcomm = new MySqlCommand();
                Sqlcomm.Connection = Sqlcn.mc;

                // Overwrites the detail columns of the row whose az is eegyse_az and sets
                // queried='1'. The date and boolean variables go in without quotes because they
                // already hold NULL, a quoted date, or true/false.
                Sqlcomm.CommandText = "UPDATE eeGYSE SET prescriptionType='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "prescriptionType, name", 1, "")) + 
                    "', prescriptionTitle_name='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "prescriptionTitle, name", 1, "")) +
                        "', countersignMandatory= " + countersignMandatory + 
                        ", preliminaryCountersign_neakApprovalNumber='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "preliminaryCountersign, neakApprovalNumber", 1, ""))
                        + "', preliminaryCountersign_validFrom=" + preliminaryCountersign_validFrom +
                        ", preliminaryCountersign_validTo=" + preliminaryCountersign_validTo + ", sizeChangeDescription='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "sizeChangeDescription", 1, "")) + "', stateChangeDescription='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "stateChangeDescription", 1, "")) + "', submitter_id='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "submitter,id", 1, "")) + "', submitter_name='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "submitter,name", 1, "")) + "', bno_code='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "bno,code", 1, "")) + "', bno_name='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "bno,name", 1, "")) + "', productType_name='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "productType,name", 1, "")) + "', usageDescription='" + usageDescription + "', substitutable=" + substitutable + ", reasonOfNonSubstitutability='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "reasonOfNonSubstitutability", 1, "")) + "', side='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "side", 1, "")) + "', bodyArea='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "bodyArea", 1, "")) + "', doctororder_dispenser='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "doctorOrder,dispenser", 1, "")) + "', doctororder_patient='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "doctorOrder,patient", 1, "")) + "', custommade=" + custommade + ", serialNumber='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "serialNumber", 1, "")) + "', faultDescription='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "faultDescription", 1, "")) + "', rentalDuration='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "rentalDuration", 1, "")) + "', recommendationDate=" + recommendationDate +
                        ", logNumber='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "logNumber", 1, "")) + "', stamp='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "specialistRecommendation, stamp, id", 1, "")) + "', specialistName='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "specialistName", 1, "")) + "', kgyid='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "publicHealthIdentifier, id", 1, "")) +
                        "', kgyvalid='" + MySqlHelper.EscapeString(eeszt.XMLHelper.getElementValue(el, "publicHealthIdentifier, validTo", 1, "")) + "', queried='1'" + " WHERE az='" + MySqlHelper.EscapeString(eegyse_az) + "'";
                // If eegyse_az matches no row, the UPDATE changes nothing and raises no error.
                Sqlcomm.ExecuteNonQuery();


                // Products are matched to existing eeGYSETTT rows by kapcs and by product name
                // from the 1_name column. A product with no matching row changes nothing, and rows
                // sharing a name all end with the values of the last product of that name.
                foreach (System.Data.DataRow dr in dProductTable.Rows)
                {
                    Sqlcomm.CommandText = "UPDATE eeGYSETTT SET amount='" + MySqlHelper.EscapeString(dr["amount"].ToString()) + "', unit='" + MySqlHelper.EscapeString(dr["unit"].ToString()) + "', justification='" + MySqlHelper.EscapeString(dr["justification"].ToString()) + "', lifespan='" + MySqlHelper.EscapeString(dr["lifespan"].ToString()) + "' WHERE kapcs='" + MySqlHelper.EscapeString(eegyse_az) + "' AND productName = '" + MySqlHelper.EscapeString(dr["1_name"].ToString()) + "'";
                    Sqlcomm.ExecuteNonQuery();
                }

                // The success reply uses the same code 223 as the error reply.
                cdHandler.sendCdMessage(targetWnd, 223, "OK-");


            }
            catch (Exception err)
            {
                // Failures such as a missing element, bad Base64 or XML, or SQL errors are logged
                // and sent as ER- with the message; the finally then closes the connection.
                eeszt.errorLog.writeError(functionName, err.Message, err);
                cdHandler.sendCdMessage(targetWnd, 223, "ER-" + err.Message);
            }
            finally
            {
                if (Sqlcn != null && Sqlcn.mc != null) Sqlcn.Close();
            }
            return;
        }
        /// <summary>
        /// Asks the service to delete one prescription and records the outcome on the elozo rows
        /// whose eeid is id. There is no finally, so the success and error paths close their
        /// connections explicitly.
        /// </summary>
        public static void GYSE_prescriptionDelete(string msg)
        {
            string functionName = "GYSE_prescriptionDelete";
            string targetWnd = getStringParam(msg, "wTitle");
            string samlId = getStringParam(msg, "samlId");
            string users_az = getStringParam(msg, "users_az");
            string rendelo_az = getStringParam(msg, "rendelo_az");
            string id = getStringParam(msg, "id");
            string eegyse_az = getStringParam(msg, "eegyse_az");
            // deleteReason is sent as deleteDesc in the request body.
            string deleteReason = getStringParam(msg, "eedeletereason");
            string elozo_az = getStringParam(msg, "elozo_az");
            // Fixed to "1", so useSP below is true and the SP type name, URI key, application
            // function and namespace are used; the other branch of each choice applies only to a
            // different value.
            string deleteEndpoint = "1";
            myConn Sqlcn = null;

            try
            {
                Sqlcn = new myConn("mc1", true, "");
                // An inactive connection returns after logging, without updating elozo or replying
                // to the window.
                if (!Sqlcn.active)
                {
                    eeszt.errorLog.writeError(functionName, Sqlcn.errorString);
                    return;
                }

                // As in the searches, each lookup uses row 0, and a missing row throws into the
                // catch.
                getMyData adatok = new getMyData("SELECT * FROM rendelo WHERE az='" + MySqlHelper.EscapeString(rendelo_az) + "'", Sqlcn.mc);
                System.Data.DataRow rendelo = adatok.dt.Rows[0];

                string euszolgaz = rendelo["euszolgaz"].ToString();

                adatok = new getMyData("SELECT * FROM users WHERE az='" + MySqlHelper.EscapeString(users_az) + "'", Sqlcn.mc);
                System.Data.DataRow user = adatok.dt.Rows[0];

                adatok = new getMyData("SELECT * FROM intezet", Sqlcn.mc);
                System.Data.DataRow intezet = adatok.dt.Rows[0];

                string organizationName = rendelo["szolg_nev"].ToString();
                if (organizationName == "") organizationName = intezet["Int_nev"].ToString();

                // messages
                bool useSP = (deleteEndpoint == "1");
                string eesztTypeNameForLog = useSP ? "GYSE_prescriptionDeleteSP" : "GYSE_prescriptionDelete";
                // geturi is given the key SP_GYSE for the SP endpoint, rather than the function
                // name used by the other handlers.
                string eesztUri = useSP ? eeszt.Helper.geturi("SP_GYSE") : eeszt.Helper.geturi("GYSE_prescriptionDelete");
                string applicationFunctionValue = useSP ? "GYSE_DELETE_SP" : functionName;
                eeszt.eesztRequest eRequest = new eeszt.eesztRequest(eesztTypeNameForLog, eesztUri, vars.findSaml(int.Parse(samlId)).saml, 20000, vars.findSaml(int.Parse(samlId)).privateCert, -1);
                // The request is tagged with the service prescription id and elozo.eeid, the
                // column the final UPDATE matches on.
                eRequest.kapcs = id;
                eRequest.tablename = "elozo.eeid";
                eRequest.logging_add("v31");

                //namespaces
                string soapUri = "http://schemas.xmlsoap.org/soap/envelope/";
                // coreUri switches with the endpoint, and deleteDesc is placed in it, so the
                // delete reason follows the chosen service's namespace.
                string coreUri = useSP ? "http://eeszt.gov.hu/ns/egyse/ws/EGYSESPService/v1" : "http://eeszt.gov.hu/ns/egyse/ws/EGYSECoreService/v1";
                string messageTypesUri = "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3";
                string messageHeaderUri = "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v3";
                string cdmUri = "http://eeszt.gov.hu/ns/common/cdm/v3";
                string commonUri = "http://eeszt.gov.hu/ns/egyse/ws/Common/v1";

                // header
                eeszt.XMLHelper.setInnerNs(eRequest.req, "userId", user["eeUser"].ToString(), messageHeaderUri, 0);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "userName", user["Orvos_neve"].ToString(), messageHeaderUri, 0);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "clientUserId", user["eeUser"].ToString(), messageHeaderUri, 0);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "applicationId", vars.applicationId, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "applicationName", vars.applicationName, messageHeaderUri, 1);
                // applicationFunction carries GYSE_DELETE_SP on the SP endpoint, instead of the
                // method name.
                eeszt.XMLHelper.setInnerNs(eRequest.req, "applicationFunction", applicationFunctionValue, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationId", rendelo["euszolgaz"].ToString(), messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationName", organizationName, messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationUnitId", rendelo["R_azon"].ToString(), messageHeaderUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "organizationUnitName", rendelo["R_neve"].ToString(), messageHeaderUri, 1);

                // body request
                eeszt.XMLHelper.setInnerNs(eRequest.req, "submitTimestamp", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"), commonUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "prescriptionId", id, commonUri, 1);
                eeszt.XMLHelper.setInnerNs(eRequest.req, "deleteDesc", deleteReason, coreUri, 1);

                // A failed request throws, so the catch marks the elozo rows with deleteError.
                if (!eRequest.request())
                {
                    eeszt.errorLog.writeError(functionName, eRequest.errorMessage);
                    throw new ArgumentException(eRequest.errorMessage);
                }

                // A returned response can still carry a SOAP fault, which is checked here before
                // the status is read.
                if (useSP && eRequest.resp != null)
                {
                    // GetElementsByTagName(name) compares qualified names, so it finds only a bare
                    // Fault or faultstring element. A prefixed one such as soap:Fault is caught by
                    // the case-insensitive text search for :Fault.
                    bool hasFault = eRequest.resp.GetElementsByTagName("Fault").Count > 0 ||
                        eRequest.resp.GetElementsByTagName("faultstring").Count > 0 ||
                        eRequest.resp.OuterXml.IndexOf(":Fault", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (hasFault)
                    {
                        string fault = eRequest.resp.OuterXml;
                        // Keeps at most the first 1000 characters of the response in the message;
                        // the catch later stores only the first 200.
                        if (fault.Length > 1000) fault = fault.Substring(0, 1000);
                        throw new Exception("SP eGYSE SOAP Fault: " + fault);
                    }
                }

                // The first status element in the messageTypes namespace decides the outcome. If
                // there is none, Item(0) is null and the read throws into the catch.
                string statusValue = eRequest.resp.GetElementsByTagName("status", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3").Item(0).InnerText;
                // processedAt comes from the response header when present and non-empty; otherwise
                // the local current time is used.
                XmlNodeList processedAtList = eRequest.resp.GetElementsByTagName("processedAt", "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v3");
                string processedAt;
                if (processedAtList.Count > 0 && !string.IsNullOrEmpty(processedAtList.Item(0).InnerText))
                {
                    processedAt = processedAtList.Item(0).InnerText;
                    // Same slicing as the search timestamps: characters 0-9, a space, then
                    // characters 11-18, giving yyyy-MM-dd HH:mm:ss. A value under 19 characters
                    // throws into the catch.
                    processedAt = processedAt.Substring(0, 10) + " " + processedAt.Substring(11, 8);
                }
                else
                {
                    // The fallback uses local time, whereas submitTimestamp was sent in UTC.
                    processedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }

                // Only an exact, case-sensitive OK marks the prescription as deleted.
                if (statusValue == "OK")
                {
                    MySqlCommand Sqlcomm = new MySqlCommand();
                    Sqlcomm.Connection = Sqlcn.mc;
                    // Marks every elozo row with this eeid as deleted on the processedAt date.
                    Sqlcomm.CommandText = "UPDATE elozo SET eedeleted=1, eedeleteDate='" + MySqlHelper.EscapeString(processedAt) + "'" + 
                        " WHERE eeid='" + MySqlHelper.EscapeString(id) + "'";
                    Sqlcomm.ExecuteNonQuery();

                    // The connection is closed here because there is no finally. Setting Sqlcn to
                    // null stops the catch from closing it again if the reply below throws.
                    Sqlcn.Close();
                    Sqlcn = null;

                    // The success reply uses code 202 with empty text. Failures send no window
                    // message and are recorded only in elozo.
                    cdHandler.sendCdMessage(targetWnd, 202, "");
                }
                else if (useSP)
                {
                    // The error text starts as the status value, is replaced by the first message
                    // element, then gets the first code element as a prefix: code C and message M
                    // give C: M.
                    string errMsg = statusValue;
                    try
                    {
                        XmlNodeList msgList = eRequest.resp.GetElementsByTagName("message");
                        if (msgList.Count > 0) errMsg = msgList.Item(0).InnerText;
                        XmlNodeList codeList = eRequest.resp.GetElementsByTagName("code");
                        if (codeList.Count > 0) errMsg = codeList.Item(0).InnerText + ": " + errMsg;
                    }
                    catch { }
                    // Throwing hands the composed text to the catch, which stores it on the elozo
                    // rows.
                    throw new Exception("SP eGYSE törlés sikertelen: " + errMsg);
                }
            }
            catch (Exception err)
            {
                // Every failure that reaches here is logged and then written to elozo, not sent to
                // the window.
                eeszt.errorLog.writeError(functionName, err.Message, err);

                // A new connection is opened to record the failure; the try block's one, when
                // still open, is closed first.
                if (Sqlcn != null && Sqlcn.mc != null) Sqlcn.Close();
                Sqlcn = new myConn("mc1", true, "");
                // If the new connection can't be opened, the failure is only logged and elozo is
                // left unchanged.
                if (!Sqlcn.active)
                {
                    eeszt.errorLog.writeError(functionName, Sqlcn.errorString);
                    return;
                }

                MySqlCommand Sqlcomm = new MySqlCommand();
                Sqlcomm.Connection = Sqlcn.mc;

                // Caps the stored message at 200 characters: a 350-character message keeps
                // characters 0-199, and a 50-character one is kept whole.
                int errLen = err.Message.Length;
                if (err.Message.Length > 200) errLen = 200;

                // Sets deleteError to 1 and stores the truncated message on the rows whose eeid is
                // id; eedeleted is left as it was.
                Sqlcomm.CommandText = "UPDATE elozo SET deleteErrorMessage='" + MySqlHelper.EscapeString(err.Message.Substring(0,errLen)) +
                    "', deleteError =1 WHERE eeid='" + MySqlHelper.EscapeString(id) + "'";
                Sqlcomm.ExecuteNonQuery();

                // The recovery connection is closed here, since there is no finally.
                Sqlcn.Close();
                Sqlcn = null;
            }
            return;
        }
    }
}
