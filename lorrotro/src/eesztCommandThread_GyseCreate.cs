/*
 * Builds one prescription for the EESZT service from an elozo record, sends it, and writes the
 * outcome back onto that record. It reads the record and its linked karton and eset data, plus the
 * rendelo, users and intezet rows, over the mc1 connection, and looks up country and puphax data
 * over mc3. Header fields go into the request envelope. A prescription document is filled from the
 * GYSE_recept resource, with product fragments spliced in either from elozoTTT rows or from the
 * elozo row itself, and is then Base64-encoded into the envelope. On success the returned ids and
 * processing time are stored with eeup=1; on any exception the message is stored in eeUpMessage
 * over a fresh connection. The finally block closes whichever connections are still open.
 */
using System;
using System.Windows.Forms;
using System.Data;
using MySql.Data.MySqlClient;
using eeszt;
using System.Xml;
using System.Xml.Serialization;
using DocumentFormat.OpenXml;

namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// All input comes through msg, read by name with getStringParam. elozo_az picks the record
        /// to send and the row to update, samlId picks the session entry whose saml and privateCert
        /// are used, and users_az and rendelo_az pick the doctor and site rows. Nothing is
        /// returned, so callers see the outcome only through the elozo columns and the error log.
        /// </summary>
        public static void GYSE_prescriptionCreate(string msg)
        {
            string funcName = "GYSE_prescriptionCreate";
            string elozo_az = getStringParam(msg, "elozo_az");
            string wTitle = getStringParam(msg, "wTitle");
            string samlId = getStringParam(msg, "samlId");
            string users_az = getStringParam(msg, "users_az");
            string rendelo_az = getStringParam(msg, "rendelo_az");
            // These are declared outside the try so the catch can pass them to sendError. If the
            // failure happens before they are read, they are still empty strings there.
            string euszolgaz = "";
            string recStamp = "";
            // Both connections start as null so the finally block can tell whether each was
            // created before it closes it.
            myConn MyC = null, WSC = null;
            getMyData q;
            DataRow mr, ur, ir, er, ker;
            string integrationId = "";
            bool doSign = false;

            try
            {
                // mc1 holds the local tables (rendelo, users, intezet, karton, eset, elozo,
                // elozoTTT) and is also the connection the final UPDATE runs on. Returning here
                // skips the catch, so elozo is not marked with any message; the finally block
                // still runs.
                MyC = new myConn("mc1", true);
                if (!MyC.active)
                {
                    errorLog.writeError(funcName, MyC.errorString);
                    return;
                }
                // mc3 is used only for lookups: T_ORSZAG for nationality and country, and the
                // puphax tables for products.
                WSC = new myConn("mc3", true);
                if (!WSC.active)
                {
                    errorLog.writeError(funcName, WSC.errorString);
                    return;
                }

                // Rows[0] throws when no row matches. That exception lands in the catch, which
                // stores its message on the elozo record. The same applies to each single-row
                // query below.
                q = new getMyData("SELECT * FROM rendelo WHERE az='" + MySqlHelper.EscapeString(rendelo_az) + "'", MyC.mc);
                mr = q.dt.Rows[0];
                DataRowHelper.trimDataRowStrings(mr);
                euszolgaz = mr["euszolgaz"].ToString();

                q = new getMyData("SELECT * FROM users WHERE az='" + MySqlHelper.EscapeString(users_az) + "'", MyC.mc);
                ur = q.dt.Rows[0];
                DataRowHelper.trimDataRowStrings(ur);
                // recStamp is read early so that any later failure can report it through
                // sendError.
                recStamp = ur["Pecset"].ToString();

                // The query has no filter, so the first intezet row supplies the fallback
                // institution name.
                q = new getMyData("SELECT * FROM intezet", MyC.mc);
                ir = q.dt.Rows[0];
                DataRowHelper.trimDataRowStrings(ir);
                // The site's own szolg_nev is preferred; the intezet name is used only when
                // szolg_nev is blank after trimming.
                string intezetNev = mr["szolg_nev"].ToString().Trim();
                if (intezetNev == "") intezetNev = ir["Int_nev"].ToString().Trim();

                // The three tables share column names such as nev and az, so the aliases
                // (betegnev, gynev, kartaz, esetaz, elozoaz and the rest) are what later code
                // reads to get the intended table's value. The row is keyed by elozo.IND, which is
                // the same key the final UPDATE uses.
                q = new getMyData("SELECT *, karton.nev as betegnev, karton.allamp as allamp, karton.country as countryCode, karton.Kgy as kgy, karton.Érv as kgyerv, karton.az as kartaz, eset.az as esetaz, elozo.IND as elozoaz, elozo.nev as gynev FROM karton, eset, elozo WHERE karton.az=eset.kapcs AND eset.az=elozo.kapcs AND elozo.IND='" + MySqlHelper.EscapeString(elozo_az) + "'", MyC.mc);
                er = q.dt.Rows[0];
                DataRowHelper.trimDataRowStrings(er);

                int ttDb = 1;
                if (er["kiszer"].ToString() == "gyse" || er["cipo"].ToString() == "True")
                {
                    q = new getMyData("SELECT az FROM elozoTTT WHERE kapcs='" + MySqlHelper.EscapeString(elozo_az) + "'", MyC.mc);
                    ttDb = q.dt.Rows.Count;
                }

                // The stored integration id is built from euszolgaz, subSystem and ind, with ind
                // zero-padded to 13 digits. For example, euszolgaz "E123456", subSystem "S1" and
                // ind "42" give "E123456_S1_GYS_0000000000042". int.Parse throws if ind is not an
                // integer.
                integrationId = mr["euszolgaz"].ToString() + "_" + mr["subSystem"].ToString() + "_GYS_" + int.Parse(er["ind"].ToString()).ToString("D13");

                // findSaml is called twice with the same parsed samlId, so the saml and
                // privateCert come from one entry. int.Parse throws on a non-numeric samlId, which
                // sends control to the catch.
                var eesztrequest = new eesztRequest("GYSE_prescriptionCreate",
                                                            Helper.geturi("GYSE_prescriptionCreate"),
                                                            vars.findSaml(int.Parse(samlId)).saml,
                                                            15000,
                                                            vars.findSaml(int.Parse(samlId)).privateCert);
                eesztrequest.kapcs = elozo_az;
                eesztrequest.tablename = "elozo";

                string soapenvns = "http://schemas.xmlsoap.org/soap/envelope/";
                string egysens = "http://eeszt.gov.hu/ns/egyse/ws/EGYSECoreService/v1";
                string messagens = "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3";
                // messageheaderns is the namespace for the user, application and organization
                // header fields and for three of the response fields.
                string messageheaderns = "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v3";
                string cdmns = "http://eeszt.gov.hu/ns/common/cdm/v3";
                // payloadns is the namespace for submitTimestamp, integrationId, xmlVersion, the
                // Base64 xml payload and the prescriptionId response field.
                string payloadns = "http://eeszt.gov.hu/ns/egyse/ws/Common/v1";


                //req envelope data

                XMLHelper.setInnerNs(eesztrequest.req, "userId", ur["eeUser"].ToString(), messageheaderns, 0);
                XMLHelper.setInnerNs(eesztrequest.req, "userName", ur["Orvos_neve"].ToString(), messageheaderns, 0);
                // userId and clientUserId both carry the user's eeUser value, while userName
                // carries the doctor's name.
                XMLHelper.setInnerNs(eesztrequest.req, "clientUserId", ur["eeUser"].ToString(), messageheaderns, 0);
                XMLHelper.setInnerNs(eesztrequest.req, "applicationId", vars.applicationId, messageheaderns, 1);
                XMLHelper.setInnerNs(eesztrequest.req, "applicationName", vars.applicationName, messageheaderns, 1);
                XMLHelper.setInnerNs(eesztrequest.req, "applicationFunction", funcName, messageheaderns, 1);
                XMLHelper.setInnerNs(eesztrequest.req, "organizationId", mr["euszolgaz"].ToString(), messageheaderns, 1);
                XMLHelper.setInnerNs(eesztrequest.req, "organizationName", intezetNev, messageheaderns, 1);
                XMLHelper.setInnerNs(eesztrequest.req, "organizationUnitId", mr["R_azon"].ToString(), messageheaderns, 1);
                XMLHelper.setInnerNs(eesztrequest.req, "organizationUnitName", mr["R_neve"].ToString(), messageheaderns, 1);
                // In this custom format, T and Z are not specifiers and are copied as written. The
                // result is a UTC time with seven fractional digits, for example
                // "yyyy-MM-ddTHH:mm:ss.fffffffZ" filled in.
                XMLHelper.setInnerNs(eesztrequest.req, "submitTimestamp", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"), payloadns, 1);
                // The sent id adds a fixed marker and a yyMMddHHmmss UTC stamp to integrationId,
                // so each send carries a different value. The column stored at the end gets
                // integrationId without this suffix.
                XMLHelper.setInnerNs(eesztrequest.req, "integrationId", integrationId + "DOKIPLUS" + DateTime.Now.ToUniversalTime().ToString("yyMMddHHmmss"), payloadns, 1);
                XMLHelper.setInnerNs(eesztrequest.req, "xmlVersion", "1", payloadns, 1);

                //prescription xml
                XmlDocument doc = new XmlDocument();

                // The template supplies every element the setInner calls below address by
                // comma-separated paths. It also holds the <!--product--> marker that product
                // fragments are inserted before.
                doc.LoadXml(Properties.Resources.GYSE_recept);
                string prScNamesp = "http://egyse.eeszt.okfo.hu/payload/prescription/V1";
                string prScSchLoc = "http://egyse.eeszt.okfo.hu/payload/prescription/V1 prescription_v1.xsd";
                string schemainstensp = "http://www.w3.org/2001/XMLSchema-instance";
                string cmnamesp = "http://egyse.eeszt.okfo.hu/payload/common/V1";

                string titleCode = "", titleName = "";
                // When mire has no case here, titleCode and titleName stay empty. The product title is then
                // sent empty, and the KGY block below is skipped.
                switch (er["mire"].ToString())
                {
                    // Only titleCode 5, 6 and 7 include KGY. Those three values are what switch on
                    // the publicHealthIdentifier block further down.
                    case "ALT": titleCode = "1"; titleName = "Normatív"; break;
                    case "002": titleCode = "4"; titleName = "Eü kiemelt"; break;
                    case "003": titleCode = "3"; titleName = "Eü emelt"; break;
                    case "001": titleCode = "5"; titleName = "közgyógy (KGY)"; break;
                    case "011": titleCode = "6"; titleName = "KGY+Eü emelt"; break;
                    case "012": titleCode = "7"; titleName = "KGY+Eü kiemelt"; break;
                    case "005": titleCode = "9"; titleName = "Üzemi baleset"; break;
                    case "006": titleCode = "2"; titleName = "Teljes ár"; break;
                    case "991": titleCode = "10"; titleName = "Egyedi tám."; break;
                }

                // At most one of these ifs can match, so an unknown AZ_TIP leaves az_tipnev empty
                // while the code itself is still sent.
                string az_tip = er["AZ_TIP"].ToString();
                string az_tipnev = "";
                if (az_tip == "1") az_tipnev = "TAJ szám";
                if (az_tip == "20") az_tipnev = "PID azonosító";
                if (az_tip == "21") az_tipnev = "Személyazonosító igazolvány";
                if (az_tip == "22") az_tipnev = "Tartózkodási engedély szám";
                if (az_tip == "23") az_tipnev = "Személyi azonosító szám";
                if (az_tip == "3") az_tipnev = "Útlevél szám(külföldi állampolgár)";
                if (az_tip == "5") az_tipnev = "menedékes, kérelmező, befogadó ig. száma";
                if (az_tip == "8") az_tipnev = "Európai egészségbiztosítási kártya";
                if (az_tip == "9") az_tipnev = "menekült, menedékes és oltalmazott státusz kérelmezése elött";

                eesztrequest.setInner(doc, "patient, cm:identifier, cm:type, cm:code", az_tip, 1, "", 1);
                eesztrequest.setInner(doc, "patient, cm:identifier, cm:type, cm:name", az_tipnev, 1, "", 1);
                // Type "1" sends the TAJ column; every other type sends the trimmed EU column as
                // the identifier.
                if (az_tip == "1") eesztrequest.setInner(doc, "patient, cm:identifier, cm:id", er["TAJ"].ToString(), 1, "", 1);
                else eesztrequest.setInner(doc, "patient, cm:identifier, cm:id", er["EU"].ToString().Trim(), 1, "", 1);

                // The nationality is filled only when allamp is longer than two characters. It is
                // then matched against T_ORSZAG.ALPHA3 over WSC, and the KOD and ALLAMPOLGARSAG
                // columns form the code and name child elements. Otherwise the template's
                // nationality element is left untouched.
                if (er["allamp"].ToString().Length > 2)
                {
                    string allampKod = DataRowHelper.getValue("ALPHA3", er["allamp"].ToString(), "KOD", "mc3", "T_ORSZAG", WSC);
                    string allampolgarsag = DataRowHelper.getValue("ALPHA3", er["allamp"].ToString(), "ALLAMPOLGARSAG", "mc3", "T_ORSZAG", WSC);
                    XMLHelper.setInner(doc, "patient, cm:nationality", "<cm:code>" + allampKod + "</cm:code><cm:name>" + allampolgarsag + "</cm:name>");
                }
                // The direct cast throws when szül is DBNull, which aborts the send through the
                // catch. The same holds for every (DateTime) cast below.
                XMLHelper.setInner(doc, "patient, cm:birthDate", ((DateTime)er["szül"]).ToString("yyyy-MM-dd"));
                // The boolean column arrives as the string "True" or "False". Anything other than
                // "True" is sent as code N.
                if (er["neme"].ToString() == "True")
                {
                    XMLHelper.setInner(doc, "patient, cm:gender, cm:code", "F");
                    XMLHelper.setInner(doc, "patient, cm:gender, cm:name", "Férfi");
                }
                else
                {
                    XMLHelper.setInner(doc, "patient, cm:gender, cm:code", "N");
                    XMLHelper.setInner(doc, "patient, cm:gender, cm:name", "Nő");
                }
                XMLHelper.setInner(doc, "patient, cm:fullName", er["betegnev"].ToString().Trim());
                // countryCode is the alias of karton.country, so the length check and the
                // Substring read the same value. Length > 2 guarantees that Substring(0, 3) cannot
                // throw.
                if (er["countryCode"].ToString().Length > 2)
                {
                    string orszagKod = DataRowHelper.getValue("ALPHA3", er["country"].ToString().Substring(0, 3), "KOD", "mc3", "T_ORSZAG", WSC);
                    string orszagNev = DataRowHelper.getValue("ALPHA3", er["country"].ToString().Substring(0, 3), "ORSZAG", "mc3", "T_ORSZAG", WSC);
                    XMLHelper.setInner(doc, "patient, cm:address, cm:countryCode", "<cm:code>" + orszagKod + "</cm:code><cm:name>" + orszagNev + "</cm:name>");
                }
                XMLHelper.setInner(doc, "patient, cm:address, cm:postalCode", er["irsz"].ToString());
                XMLHelper.setInner(doc, "patient, cm:address, cm:city", er["hely"].ToString());
                string fulCim = er["utca"].ToString();
                string hsz = er["hsz"].ToString();
                // The house number is appended only when it is present. For example, utca "Main
                // street" and hsz "12" give "Main street 12", while an empty hsz leaves utca as it
                // is.
                if (hsz != "") fulCim = (fulCim + " " + hsz).Trim();
                XMLHelper.setInner(doc, "patient, cm:address, cm:streetAddress", fulCim);
                // The KGY number and its validity date are sent only for the KGY title codes. For
                // every other code, including an empty one, the element is emptied.
                if (titleCode == "5" || titleCode == "6" || titleCode == "7")
                {
                    string kgyXml = "<cm:id>" + er["kgy"].ToString() + "</cm:id><cm:validTo>" + ((DateTime)er["kgyerv"]).ToString("yyyy-MM-dd") + "</cm:validTo>";
                    XMLHelper.setInner(doc, "patient, cm:publicHealthIdentifier", kgyXml);
                }
                else XMLHelper.setInner(doc, "patient, cm:publicHealthIdentifier", "");

                XMLHelper.setInner(doc, "doctor, stamp, id", er["orvos"].ToString());
                XMLHelper.setInner(doc, "doctor, fullName", ur["Orvos_neve"].ToString());
                // Substring(1, 6) drops the first character and keeps the next six. For example,
                // "E123456" gives "123456". It throws if euszolgaz is shorter than seven
                // characters.
                XMLHelper.setInner(doc, "doctor, organizationNnkId", mr["euszolgaz"].ToString().Substring(1, 6));
                XMLHelper.setInner(doc, "doctor, organizationName", intezetNev);
                XMLHelper.setInner(doc, "doctor, organizationUnitNnkId", mr["R_azon"].ToString());
                XMLHelper.setInner(doc, "doctor, organizationUnitName", mr["R_neve"].ToString());
                XMLHelper.setInner(doc, "doctor, phone", mr["r_tel"].ToString());
                XMLHelper.setInner(doc, "doctor, fullAddress", mr["R_irsz"].ToString() + " " + mr["R_varos"].ToString() + ", " + mr["R_utca_hsz"].ToString());
                // naplo must parse as an integer and is zero-padded to eight digits; for example,
                // 123 becomes "00000123".
                XMLHelper.setInner(doc, "outpatientLogNumber", int.Parse(er["naplo"].ToString()).ToString("D8"));
                XMLHelper.setInner(doc, "prescriptionTimestamp", ((DateTime)er["MIKOR"]).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"));

                XMLHelper.setInner(doc, "prescriptionType, cm:code", "1");
                XMLHelper.setInner(doc, "prescriptionType, cm:name", "Normál");
                // Lowercasing turns the stored "True" or "False" into the XML boolean form "true"
                // or "false".
                XMLHelper.setInner(doc, "countersign, countersignMandatory", er["countersignMandatory"].ToString().ToLower());
                if (er["preliminaryCountersign"].ToString() == "True")
                {
                    XMLHelper.setInner(doc, "preliminaryCountersign, neakApprovalNumber", er["preliminaryCountersignNeakApprovalNumber"].ToString().Trim());
                    XMLHelper.setInner(doc, "preliminaryCountersign, validFrom", ((DateTime)er["preliminaryCountersignValidFrom"]).ToLocalTime().ToString("yyyy-MM-dd"));
                    XMLHelper.setInner(doc, "preliminaryCountersign, validTo", ((DateTime)er["preliminaryCountersignValidTo"]).ToLocalTime().ToString("yyyy-MM-dd"));
                    // This runs after the countersignMandatory line above, so when a preliminary
                    // countersign exists, the mandatory flag is overridden to false.
                    XMLHelper.setInner(doc, "countersign, countersignMandatory", "false");
                }
                else XMLHelper.setInner(doc, "countersign, preliminaryCountersign", "");
                XMLHelper.setInner(doc, "submitter, id", er["orvos"].ToString());
                XMLHelper.setInner(doc, "submitter, name", ur["Orvos_neve"].ToString());
                XMLHelper.setInner(doc, "submitter, organizationId", mr["euszolgaz"].ToString().Substring(1, 6));
                XMLHelper.setInner(doc, "submitter, organizationName", intezetNev);
                XMLHelper.setInner(doc, "submitter, organizationUnitId", mr["R_azon"].ToString());
                XMLHelper.setInner(doc, "bno, code", er["bno"].ToString());
                XMLHelper.setInner(doc, "bno, name", er["diagnozisMegnevezese"].ToString());

                // Only codes 6 to 10 get a name. Any other code is still sent, with an empty name.
                // Code 8 later switches the product to ISO coding, and code 10 fills
                // rentalDuration.
                string productTypeCode = er["productType"].ToString();
                string productTypeName = "";
                switch (productTypeCode)
                {
                    case "6":
                        productTypeName = "GYSE/egy termék";
                        break;
                    case "7":
                        productTypeName = "GYSE/több termék";
                        break;
                    case "10":
                        productTypeName = "GYSE/kölcsönzés";
                        break;
                    case "8":
                        productTypeName = "GYSE/ISO";
                        break;
                    case "9":
                        productTypeName = "GYSE/javítás";
                        break;
                }
                XMLHelper.setInner(doc, "productType, cm:code", productTypeCode);
                XMLHelper.setInner(doc, "productType, cm:name", productTypeName);

                // The specialist recommendation is sent only when javpecset is non-empty;
                // otherwise the whole element is emptied. stampNumber is always sent empty.
                if (er["javpecset"].ToString() != "")
                {
                    XMLHelper.setInner(doc, "specialistRecommendation, recommendationDate", ((DateTime)er["javdatum"]).ToLocalTime().ToString("yyyy-MM-dd"));
                    XMLHelper.setInner(doc, "specialistRecommendation, logNumber", er["javNaplo"].ToString().Trim());
                    XMLHelper.setInner(doc, "specialistRecommendation, stamp, id", er["javpecset"].ToString());
                    XMLHelper.setInner(doc, "specialistRecommendation, stamp, stampNumber", "");
                    XMLHelper.setInner(doc, "specialistRecommendation, specialistName", er["javNev"].ToString().Trim());
                }
                else XMLHelper.setInner(doc, "specialistRecommendation", "");

                XMLHelper.setInner(doc, "stateChangeDescription", er["stateChangeDescription"].ToString().Trim());
                XMLHelper.setInner(doc, "sizeChangeDescription", er["sizeChangeDescription"].ToString().Trim());
                // The boolean text is lowercased, as it is for countersignMandatory.
                XMLHelper.setInner(doc, "patientStatementAvailable", er["patientStatementAvailable"].ToString().ToLower());
                // This works the same way as the preliminary countersign: either all three fields
                // are filled from the PreliminaryApproval columns, or the whole element is
                // emptied.
                if (er["preliminaryApproval"].ToString() == "True")
                {
                    XMLHelper.setInner(doc, "preliminaryApproval, neakApprovalNumber", er["PreliminaryApprovalNeakApprovalNumber"].ToString().Trim());
                    XMLHelper.setInner(doc, "preliminaryApproval, validFrom", ((DateTime)er["PreliminaryApprovalValidFrom"]).ToLocalTime().ToString("yyyy-MM-dd"));
                    XMLHelper.setInner(doc, "preliminaryApproval, validTo", ((DateTime)er["PreliminaryApprovalValidTo"]).ToLocalTime().ToString("yyyy-MM-dd"));
                }
                else XMLHelper.setInner(doc, "preliminaryApproval", "");

                // This is the same test used at the start of the method. When it matches, each
                // elozoTTT row becomes its own product; otherwise a single product is built from
                // the elozo row.
                if (er["kiszer"].ToString() == "gyse" || er["cipo"].ToString() == "True")
                {
                    // foreach takes q.dt.Rows once, at the start. Reassigning q inside the loop
                    // for the puphax lookup therefore does not change which rows are walked.
                    q = new getMyData("SELECT * FROM elozoTTT WHERE kapcs='" + MySqlHelper.EscapeString(elozo_az) + "'", MyC.mc);
                    // This is a 1-based counter that is placed into the product path, so each pass
                    // addresses the fragment it has just inserted.
                    int product = 1;
                    foreach (DataRow tttRow in q.dt.Rows)
                    {
                        DataRowHelper.trimDataRowStrings(tttRow);
                        DataRow puphaxRow = null;
                        // The product is matched on both the product id and the support category.
                        // When nothing matches, puphaxRow stays null; the unit falls back to
                        // OEP_KSZ as it is, and customMade is sent as false.
                        q = new getMyData("SELECT * FROM puphax_termek, puphax_tamalap, puphax_kategtam WHERE ID_TERMEK='" + MySqlHelper.EscapeString(tttRow["id"].ToString()) + "' AND ID_KATEGTAM = '" + MySqlHelper.EscapeString(tttRow["id_kategtam"].ToString()) + "' AND puphax_termek.id_termek=puphax_tamalap.termek_id AND puphax_tamalap.id_tamalap=puphax_kategtam.tamalap_id", WSC.mc);
                        if (q.dt.Rows.Count > 0)
                        {
                            puphaxRow = q.dt.Rows[0];
                            DataRowHelper.trimDataRowStrings(puphaxRow);
                        }

                        // The fragment is inserted as text just before the marker, and the whole
                        // document is reparsed. The marker stays after the new fragment, so the
                        // next product lands after this one. If the marker were missing, IndexOf
                        // would return -1 and Insert would throw.
                        doc.LoadXml(doc.OuterXml.Insert(doc.OuterXml.IndexOf("<!--product-->"), Properties.Resources.gyseProduct));

                        // For example, on the second row this gives "products, product!2, ", which
                        // prefixes every path in this pass.
                        string productPath = "products, product!" + product + ", ";

                        // Every product repeats the same prescription title. If mire matched no
                        // case, both the code and the name are empty.
                        XMLHelper.setInner(doc, productPath + "prescriptionTitle", "<cm:code>" + titleCode + "</cm:code><cm:name>" + titleName + "</cm:name>");
                        if (productTypeCode == "8")
                        {
                            string kod = er["isokod"].ToString();
                            // The ISO code is cut to at most 10 characters. The name comes from
                            // the elozoTTT row, and the ttt element is emptied because only one of
                            // ttt and iso is filled.
                            if (kod.Length > 10) kod = kod.Substring(0, 10);
                            XMLHelper.setInner(doc, productPath + "iso", "<tns:code>" + kod + "</tns:code><tns:name>" + tttRow["OEP_NEV"].ToString() + "</tns:name>");
                            XMLHelper.setInner(doc, productPath + "ttt", "");
                        }
                        else
                        {
                            XMLHelper.setInner(doc, productPath + "ttt", "<cm:code>" + tttRow["OEP_TTT"].ToString() + "</cm:code><cm:name>" + tttRow["OEP_NEV"].ToString() + "</cm:name>");
                            XMLHelper.setInner(doc, productPath + "iso", "");
                        }
                        string kiszerelo = tttRow["OEP_KSZ"].ToString();
                        // The puphax unit name is used only when OEP_KSZ is empty or "0" and a
                        // puphax row was found.
                        if ((kiszerelo == "" || kiszerelo == "0") && puphaxRow != null)
                            kiszerelo = puphaxRow["KISZNEV"].ToString();
                        XMLHelper.setInner(doc, productPath + "amount", "<cm:amount>" + tttRow["MENNY"].ToString() + "</cm:amount><cm:unit>" + kiszerelo + "</cm:unit>");
                        string lifespan = tttRow["lifespan"].ToString();
                        // A stored 0 means no lifespan, so it is sent as an empty element.
                        if (lifespan == "0") lifespan = "";
                        XMLHelper.setInner(doc, productPath + "lifespan", lifespan);
                        // Both "Napszak szerint" and "Szöveges" are sent as free-text usage code 3
                        // and clear the frequency fields. Any other adagolasTipusa value leaves
                        // the usage elements as the template has them.
                        if (er["adagolasTipusa"].ToString() == "Napszak szerint" || er["adagolasTipusa"].ToString() == "Szöveges")
                        {
                            XMLHelper.setInner(doc, productPath + "usage, type", "<cm:code>3</cm:code><cm:name>szöveges</cm:name>");
                            XMLHelper.setInner(doc, productPath + "usage, usageDescription", er["ADAG"].ToString().Trim());
                            XMLHelper.setInner(doc, productPath + "usage, frequency", "");
                            XMLHelper.setInner(doc, productPath + "usage, amount", "");
                            XMLHelper.setInner(doc, productPath + "usage, unit", "");
                        }
                        // Frequency-based usage sends the frequency and amount separately and
                        // forms the unit from ismetlodes and gyakorisagiEgyseg joined by a space.
                        if (er["adagolasTipusa"].ToString() == "Gyakoriság szerint")
                        {
                            XMLHelper.setInner(doc, productPath + "usage, type", "<cm:code>2</cm:code><cm:name>gyakoriság szerint</cm:name>");
                            XMLHelper.setInner(doc, productPath + "usage, usageDescription", "");
                            XMLHelper.setInner(doc, productPath + "usage, frequency", er["gyakorisag"].ToString());
                            XMLHelper.setInner(doc, productPath + "usage, amount", er["adagolasiMennyiseg"].ToString());
                            XMLHelper.setInner(doc, productPath + "usage, unit", er["ismetlodes"].ToString() + " " + er["gyakorisagiEgyseg"].ToString());
                        }
                        // The usage, substitution, application area, doctor order, serial number
                        // and fault values come from the elozo row, so every product in this loop
                        // gets the same values.
                        if (er["NH"].ToString() == "1")
                        {
                            XMLHelper.setInner(doc, productPath + "substitution, substitutable", "false");
                            XMLHelper.setInner(doc, productPath + "substitution, reasonOfNonSubstitutability", er["NHOk"].ToString());
                        }
                        else
                        {
                            XMLHelper.setInner(doc, productPath + "substitution, substitutable", "true");
                            XMLHelper.setInner(doc, productPath + "substitution, reasonOfNonSubstitutability", "");
                        }
                        if (er["side"].ToString() != "") XMLHelper.setInner(doc, productPath + "applicationArea, side", er["side"].ToString());
                        else XMLHelper.setInner(doc, productPath + "applicationArea, side", "");
                        if (er["bodyArea"].ToString() != "") XMLHelper.setInner(doc, productPath + "applicationArea, bodyArea", er["bodyArea"].ToString());
                        else XMLHelper.setInner(doc, productPath + "applicationArea, bodyArea", "");
                        // This runs after both children are set, so when side and bodyArea are
                        // both empty, the whole applicationArea element is emptied.
                        if (er["side"].ToString() == "" && er["bodyArea"].ToString() == "")
                            XMLHelper.setInner(doc, productPath + "applicationArea", "");
                        XMLHelper.setInner(doc, productPath + "doctorOrder, dispenser", er["doctorOrderDispenser"].ToString());
                        XMLHelper.setInner(doc, productPath + "doctorOrder, patient", er["doctorOrderPatient"].ToString());
                        // customMade is true only when a puphax row exists and its egyedi column
                        // is "1".
                        if (puphaxRow != null)
                            if (puphaxRow["egyedi"].ToString() == "1") XMLHelper.setInner(doc, productPath + "customMade", "true");
                            else XMLHelper.setInner(doc, productPath + "customMade", "false");
                        else XMLHelper.setInner(doc, productPath + "customMade", "false");
                        XMLHelper.setInner(doc, productPath + "serialNumber", er["serialNumber"].ToString());
                        XMLHelper.setInner(doc, productPath + "faultDescription", er["faultDescription"].ToString());
                        // The rental duration is the elozo row's MENNY and is filled only for
                        // product type 10.
                        if (productTypeCode == "10")
                            XMLHelper.setInner(doc, productPath + "rentalDuration", er["MENNY"].ToString());
                        else XMLHelper.setInner(doc, productPath + "rentalDuration", "");
                        product++;
                    }
                }
                else
                {
                    // In the single-product case, the puphax lookup uses the id and id_kategtam of
                    // the elozo row itself.
                    DataRow puphaxRow = null;
                    q = new getMyData("SELECT * FROM puphax_termek, puphax_tamalap, puphax_kategtam WHERE ID_TERMEK='" + MySqlHelper.EscapeString(er["id"].ToString()) + "' AND ID_KATEGTAM = '" + MySqlHelper.EscapeString(er["id_kategtam"].ToString()) + "' AND puphax_termek.id_termek=puphax_tamalap.termek_id AND puphax_tamalap.id_tamalap=puphax_kategtam.tamalap_id", WSC.mc);
                    if (q.dt.Rows.Count > 0)
                    {
                        puphaxRow = q.dt.Rows[0];
                        DataRowHelper.trimDataRowStrings(puphaxRow);
                    }

                    // A single fragment is inserted in the same way as in the loop. The paths
                    // below then address it without a product index.
                    doc.LoadXml(doc.OuterXml.Insert(doc.OuterXml.IndexOf("<!--product-->"), Properties.Resources.gyseProduct));

                    XMLHelper.setInner(doc, "product, prescriptionTitle", "<cm:code>" + titleCode + "</cm:code><cm:name>" + titleName + "</cm:name>");
                    if (productTypeCode == "8")
                    {
                        string kod = er["isokod"].ToString();
                        if (kod.Length > 10) kod = kod.Substring(0, 10);
                        // The ISO name and the ttt name use gynev, the alias of elozo.nev.
                        XMLHelper.setInner(doc, "product, iso", "<tns:code>" + kod + "</tns:code><tns:name>" + er["gynev"].ToString() + "</tns:name>");
                        XMLHelper.setInner(doc, "product, ttt", "");
                    }
                    else
                    {
                        XMLHelper.setInner(doc, "product, ttt", "<cm:code>" + er["ttt"].ToString() + "</cm:code><cm:name>" + er["gynev"].ToString() + "</cm:name>");
                        XMLHelper.setInner(doc, "product, iso", "");
                    }
                    string amount = "<cm:amount>" + er["MENNY"].ToString() + "</cm:amount><cm:unit>" + er["KISZER"].ToString() + "</cm:unit>";
                    // The justification child element is added to the amount only in this branch,
                    // and only when the column is non-empty.
                    if (er["justification"].ToString() != "") amount = amount + "<cm:justification>" + er["justification"].ToString() + "</cm:justification>";
                    XMLHelper.setInner(doc, "product, amount", amount);
                    string lifespan = er["lifespan"].ToString();
                    if (lifespan == "0") lifespan = "";
                    XMLHelper.setInner(doc, "product, lifespan", lifespan);
                    // In this branch the usage and applicationArea paths have no product prefix,
                    // unlike the loop.
                    if (er["adagolasTipusa"].ToString() == "Napszak szerint" || er["adagolasTipusa"].ToString() == "Szöveges")
                    {
                        XMLHelper.setInner(doc, "usage, type", "<cm:code>3</cm:code><cm:name>szöveges</cm:name>");
                        XMLHelper.setInner(doc, "usage, usageDescription", er["ADAG"].ToString());
                        XMLHelper.setInner(doc, "usage, frequency", "");
                        XMLHelper.setInner(doc, "usage, amount", "");
                        XMLHelper.setInner(doc, "usage, unit", "");
                    }
                    if (er["adagolasTipusa"].ToString() == "Gyakoriság szerint")
                    {
                        XMLHelper.setInner(doc, "usage, type", "<cm:code>2</cm:code><cm:name>gyakoriság szerint</cm:name>");
                        XMLHelper.setInner(doc, "usage, usageDescription", "");
                        XMLHelper.setInner(doc, "usage, frequency", er["gyakorisag"].ToString());
                        XMLHelper.setInner(doc, "usage, amount", er["adagolasiMennyiseg"].ToString());
                        XMLHelper.setInner(doc, "usage, unit", er["ismetlodes"].ToString() + " " + er["gyakorisagiEgyseg"].ToString());
                    }
                    if (er["NH"].ToString() == "1")
                    {
                        XMLHelper.setInner(doc, "product, substitution, substitutable", "false");
                        XMLHelper.setInner(doc, "product, substitution, reasonOfNonSubstitutability", er["NHOk"].ToString().Trim());
                    }
                    else
                    {
                        XMLHelper.setInner(doc, "product, substitution, substitutable", "true");
                        XMLHelper.setInner(doc, "product, substitution, reasonOfNonSubstitutability", "");
                    }

                    if (er["side"].ToString() != "") XMLHelper.setInner(doc, "applicationArea, side", er["side"].ToString());
                    else XMLHelper.setInner(doc, "applicationArea, side", "");
                    if (er["bodyArea"].ToString() != "") XMLHelper.setInner(doc, "applicationArea, bodyArea", er["bodyArea"].ToString());
                    else XMLHelper.setInner(doc, "applicationArea, bodyArea", "");
                    if (er["side"].ToString() == "" && er["bodyArea"].ToString() == "")
                        XMLHelper.setInner(doc, "applicationArea", "");

                    XMLHelper.setInner(doc, "product, doctorOrder, patient", er["doctorOrderPatient"].ToString());
                    XMLHelper.setInner(doc, "product, doctorOrder, dispenser", er["doctorOrderDispenser"].ToString());
                    if (puphaxRow != null)
                        if (puphaxRow["egyedi"].ToString() == "1") XMLHelper.setInner(doc, "product, customMade", "true");
                        else XMLHelper.setInner(doc, "product, customMade", "false");
                    else XMLHelper.setInner(doc, "product, customMade", "false");
                    XMLHelper.setInner(doc, "product, serialNumber", er["serialNumber"].ToString());
                    XMLHelper.setInner(doc, "product, faultDescription", er["faultDescription"].ToString());
                    if (productTypeCode == "10")
                        XMLHelper.setInner(doc, "product, rentalDuration", er["MENNY"].ToString());
                    else XMLHelper.setInner(doc, "product, rentalDuration", "");
                }

                // The finished prescription is serialized, encoded as UTF-8 bytes and placed in
                // the envelope as Base64 text.
                XMLHelper.setInnerNs(eesztrequest.req, "xml", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(doc.OuterXml)), payloadns, 1);

                //make request

                eesztrequest.node = "";
                // The four res_param_add calls define the order of res_param: 0 prescriptionId, 1
                // receivedAt, 2 EESZTtransactionId, 3 processedAt. The indexes read below depend
                // on this order. node and tag_prefix are reset to empty before each call.
                eesztrequest.tag_prefix = "";
                eesztrequest.res_param_add("prescriptionId", 1, payloadns);
                eesztrequest.node = "";
                eesztrequest.tag_prefix = "";
                eesztrequest.res_param_add("receivedAt", 1, messageheaderns);
                eesztrequest.node = "";
                eesztrequest.tag_prefix = "";
                eesztrequest.res_param_add("EESZTtransactionId", 1, messageheaderns);
                eesztrequest.node = "";
                eesztrequest.tag_prefix = "";
                eesztrequest.res_param_add("processedAt", 1, messageheaderns);

                // When the first attempt fails with a non-empty response, the error is logged and
                // thrown at once. An empty response leads to exactly one retry, and a second
                // failure throws too. Either throw ends up in the catch.
                if (!eesztrequest.request())
                {
                    if (eesztrequest.resp.InnerText != "")
                    {
                        errorLog.writeError(funcName, eesztrequest.errorMessage);
                        throw new Exception(eesztrequest.errorMessage);
                    }

                    if (!eesztrequest.request())
                    {
                        errorLog.writeError(funcName, eesztrequest.errorMessage);
                        throw new Exception(eesztrequest.errorMessage);
                    }
                }

                // processedAt is read by its position in res_param. The date part (characters 0 to
                // 9) and the time part (characters 11 to 18) are joined with a space, dropping the
                // T and any fraction. For example, "yyyy-MM-ddTHH:mm:ss.fffZ" becomes "yyyy-MM-dd
                // HH:mm:ss". A value shorter than 19 characters throws.
                string processedAt = eesztrequest.res_param[3].Value;
                processedAt = processedAt.Substring(0, 10) + " " + processedAt.Substring(11, 8);

                string warnText = "";

                // A warning is stored as the upload message; a null errorMessage becomes an empty
                // string.
                if (eesztrequest.warning) warnText = eesztrequest.errorMessage ?? "";

                // The text is capped at 200 characters. For example, a 350-character warning keeps
                // its first 200, and shorter text is unchanged.
                int messageLength = warnText.Length;
                if (warnText.Length > 200) messageLength = 200;
                warnText = warnText.Substring(0, messageLength);

                MySqlCommand comm = new MySqlCommand();
                comm.Connection = MyC.mc;
                // The update marks the row as uploaded with eeup=1 and stores the returned
                // prescription and transaction ids. It uses parameters rather than string
                // concatenation, and it stores integrationId without the timestamp suffix that was
                // sent.
                comm.CommandText = "UPDATE elozo SET eeup=1, eeid=@eeid, eetrid=@eetrid, eeversion ='1', eeProcessed = @eeProcessed, eeUpMessage=@eeUpMessage, integrationId=@integrationId WHERE IND=@ind";
                comm.Parameters.AddWithValue("@eeid", eesztrequest.res_param[0].Value);
                comm.Parameters.AddWithValue("@eetrid", eesztrequest.res_param[2].Value);
                comm.Parameters.AddWithValue("@eeProcessed", processedAt);
                comm.Parameters.AddWithValue("@eeUpMessage", warnText);
                comm.Parameters.AddWithValue("@integrationId", integrationId);
                comm.Parameters.AddWithValue("@ind", elozo_az);
                comm.ExecuteNonQuery();
                // Setting MyC to null after closing it makes the finally block skip this
                // connection.
                MyC.Close();
                MyC = null;
            }
            catch (Exception ex)
            {
                // euszolgaz and recStamp hold whatever was read before the failure, possibly empty
                // strings.
                sendError(funcName, ex.Message, euszolgaz, euszolgaz, recStamp);
                errorLog.writeError(funcName, ex.Message, ex);
                // A fresh connection is opened here because the original one may be the cause of
                // the failure, or may never have been opened; one still open is closed first.
                if (MyC != null && MyC.mc != null) MyC.Close();
                // If this reconnect fails, the method returns without storing the message; the
                // finally block still runs.
                MyC = new myConn("mc1", true);
                if (!MyC.active)
                {
                    errorLog.writeError(funcName, MyC.errorString);
                    return;
                }


                MySqlCommand comm = new MySqlCommand();
                comm.Connection = MyC.mc;
                // The exception message is capped at 200 characters, in the same way as the
                // warning text on the success path.
                int messageLength = ex.Message.Length;
                if (ex.Message.Length > 200) messageLength = 200;
                comm.CommandText = "UPDATE elozo SET eeUpMessage=@eeUpMessage WHERE IND=@ind";
                comm.Parameters.AddWithValue("@eeUpMessage", ex.Message.Substring(0, messageLength));
                comm.Parameters.AddWithValue("@ind", elozo_az);
                comm.ExecuteNonQuery();
                // As on the success path, setting MyC to null keeps the finally block from closing
                // it a second time. If this update throws, the exception leaves the method after
                // the finally block runs.
                MyC.Close();
                MyC = null;
            }
            finally
            {
                // This runs on every exit: early returns, success, the catch, or an exception
                // thrown from the catch. The .mc checks skip connections that never got an
                // underlying connection.
                if (MyC != null && MyC.mc != null) MyC.Close();
                if (WSC != null && WSC.mc != null) WSC.Close();
            }
        }
    }
}
