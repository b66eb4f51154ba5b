/*
 * Uploads a stored invoice to the Hungarian tax authority's (NAV) online invoice service and later
 * polls the processing status of that upload. invoiceUpload first loads the invoice header, lines
 * and issuer credentials in one joined query and makes sure a tracking row exists in invup. It
 * then gets an exchange token, builds the invoice XML with a second NAVRequest, embeds it as
 * base64 in a ManageInvoice request, and stores the returned transactionId and status.
 * queryTransactionStatus only works after an upload has stored that transactionId in invup. It
 * writes the service's answer back to invup and szamla.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Windows;
using System.Runtime.InteropServices;
using MySql.Data.MySqlClient;
using System.Data;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text;
using System.Xml;
using eeszt;
using System.Globalization;


namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// az is the szamla key of the invoice to send. storno20 equal to "2" makes every zero-rate
        /// VAT entry report UNKNOWN as both exemption case and reason. A failed token exchange
        /// returns quietly after clearing szamla.uploading. Any later failure is recorded in invup,
        /// logged and rethrown.
        /// </summary>
        public static void invoiceUpload(string az, string storno20)
        {
            myConn _mc = null;
            MySqlCommand _myCom;

            string meth = "invoiceUpload";

            string ExchangeToken = "";
            DateTime ExchangeToken_ValidFrom = DateTime.Parse("2000-01-01T00:00:00");
            DateTime ExchangeToken_ValidTo = DateTime.Parse("2000-01-01T00:00:00");

            NAVRequest req;

            // Stays empty until the invup tracking row is known, so the outer catch can tell
            // whether there is a row to mark with ERROR.
            string invup_az = "";

            string taxpayerId = "";
            string ossz_netto_osszeg = "";
            string ossz_afa_osszeg = "";

            try
            {
                // If the connection cannot be opened, the error is logged and the method returns
                // without throwing or touching szamla.
                _mc = new myConn("mc1", true, "");
                if (!_mc.active)
                {
                    errorLog.writeError(meth, _mc.errorString);
                    _mc = null;
                    return;
                }

                string selectColumns = " szamla.*, szamlatetel.megnev, szamlatetel.mee, szamlatetel.me, szamlatetel.netto as t_netto, szamlatetel.afa as t_afa, szamlatetel.afaKey as t_afaKey, szamlatetel.afaertek as t_afaertek, szamlatetel.brutto as t_brutto, szamlatetel.ossznetto as t_ossznetto, szamlatetel.osszbrutto as t_osszbrutto, szamlatetel.afa1 as t_afa1, szamlatetel.arfolyam as t_arfolyam, szamlatetel.netto1 as t_netto1, szamlatetel.afaertek1 as t_afaertek1, szamlatetel.brutto1 as t_brutto1, szamlatetel.ossznetto1 as t_ossznetto1, szamlatetel.osszbrutto1 as t_osszbrutto1, szamlatetel.VTSZ_SZJ, szamlatetel.productCodeCategory, rendelo.nav, rendelo.navUserName, rendelo.navPassword, rendelo.navSignKey, rendelo.navExchangeKey, rendelo.kisadozo, NOW() as ts ";
                // Returns one row per invoice line, with the header and issuer columns repeated on
                // each row. Ordering by szamlatetel.az fixes the line numbering used later. An
                // invoice with no lines makes Rows[0] throw before any invup row is created.
                getMyData gmd = new getMyData("SELECT " + selectColumns + " from szamla, szamlatetel, rendelo WHERE szamla.az = '" + MySqlHelper.EscapeString(az) + "' AND rendelo.az = szamla.kiadta_az AND szamla.az = szamlatetel.kapcs ORDER BY szamlatetel.az", _mc.mc);

                DataRow row0 = gmd.dt.Rows[0];

                // Looks up the invup row whose kapcs is this invoice. The "_" result is treated as
                // no row, so repeated uploads of one invoice reuse and overwrite a single tracking
                // row.
                invup_az = DataRowHelper.getValue("kapcs", az, "az", "mc1", "invup", _mc);
                if(invup_az == "_")
                {
                    _myCom = new MySqlCommand();
                    _myCom.Connection = _mc.mc;
                    // The INSERT and LAST_INSERT_ID run in one command on the same connection, so
                    // the id returned is the row just inserted.
                    _myCom.CommandText = "INSERT INTO invup (kapcs) VALUES('" + row0["az"].ToString() + "'); SELECT LAST_INSERT_ID() as invup_az";
                    invup_az = Convert.ToInt32(_myCom.ExecuteScalar()).ToString();
                    _myCom = null;

                }


                //tokenExchange

                DateTime ts = DateTime.Parse(row0["ts"].ToString()).ToUniversalTime();

                // First of two requests: the token exchange. Its header and user blocks are
                // rebuilt identically for the upload request further down.
                req = new NAVRequest("getNAVToken", 60000);
                //token header
                req.node = "common:header";
                // The element names below already carry the common: prefix, so no extra prefix is
                // set here.
                req.tag_prefix = "";

                // Built as a leading digit for the request kind, the invoice key padded to six
                // digits, the DB time, and local milliseconds. For key 42 it reads "1000042"
                // followed by twelve time digits and three millisecond digits. Keys above 999999
                // make the id longer.
                string requestId = "1" + int.Parse(row0["az"].ToString()).ToString("D6") + DateTime.Parse(row0["ts"].ToString()).ToString("yyMMddHHmmss") + DateTime.Now.ToString("fff");
                req.req_param_add("common:requestId", requestId, 0);
                // ts is the DB NOW() value parsed with no zone and then converted as if it were
                // local time. The literal T and Z in the format make it an ISO-style UTC stamp.
                req.req_param_add("common:timestamp", ts.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), 0);
                //token user
                req.node = "common:user";
                req.tag_prefix = "";
                req.req_param_add("common:login", row0["navUserName"].ToString(), 0);
                // Only a hash of the stored password is sent, produced by the shared sha512hash
                // helper.
                string passwordHash = sha512hash(row0["navPassword"].ToString());
                req.req_param_add("common:passwordHash", passwordHash, 0);
                // Substring(0, 8) throws for a stored tax number shorter than eight characters.
                // That exception is handled by the outer catch.
                req.req_param_add("common:taxNumber", row0["sz_adosz"].ToString().Substring(0, 8), 0);
                // The token request is signed with sha3512hash over requestId, the timestamp to
                // whole seconds and the issuer's sign key. Unlike the upload signature, this hash
                // is not upper-cased.
                string signature = requestId + ts.ToString("yyyyMMddHHmmss") + row0["navSignKey"].ToString();
                req.req_param_add("common:requestSignature", sha3512hash(signature), 0);
                //token software
                req.node = "software";
                req.tag_prefix = "";
                // This software identification block is sent unchanged in all three request kinds
                // in this file.
                req.req_param_add("softwareId", "SOFTWARE_ID_PLACEHOLDER", 0);
                req.req_param_add("softwareName", "Dokiplus", 0);
                req.req_param_add("softwareOperation", "LOCAL_SOFTWARE", 0);
                req.req_param_add("softwareMainVersion", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), 0);
                req.req_param_add("softwareDevName", "Sample Developer ev.", 0);
                req.req_param_add("softwareDevContact", "developer@example.com", 0);
                req.req_param_add("softwareDevCountryCode", "HU", 0);
                req.req_param_add("softwareDevTaxNumber", "DEV_TAX_NUMBER_PLACEHOLDER", 0);

                taxpayerId = row0["sz_adosz"].ToString().Substring(0, 8);
                ossz_netto_osszeg = "";
                ossz_afa_osszeg = "";
                string uploadid = row0["az"].ToString();

                //tokenExchange request
                req.node = "";
                req.tag_prefix = "";

                try
                {
                    // Any failure of the token call is handled right below and never reaches the
                    // outer catch.
                    req.request(vars.UrlTokenExchange);
                }
                catch (Exception tex_ex)
                {
                    // Waits three seconds, then clears szamla.uploading so the invoice can be
                    // picked up again. It closes the connection and returns without logging or
                    // rethrowing; the invup row is left as it was.
                    System.Threading.Thread.Sleep(3000);
                    _myCom = new MySqlCommand();
                    _myCom.Connection = _mc.mc;
                    _myCom.CommandText = "UPDATE szamla SET uploading=0 WHERE az='" + MySqlHelper.EscapeString(az) + "'";
                    _myCom.ExecuteNonQuery();
                    _myCom = null;
                    _mc.Close();
                    _mc = null;
                    return;
                }

                XmlElement resp_root = req.resp.DocumentElement;
                // All three values are looked up by namespace. If an element is missing, Item(0)
                // is null and the next lines throw into the outer catch.
                XmlNodeList tokenNodes = resp_root.GetElementsByTagName("encodedExchangeToken", "http://schemas.nav.gov.hu/OSA/3.0/api");
                XmlNodeList validFromNodes = resp_root.GetElementsByTagName("tokenValidityFrom", "http://schemas.nav.gov.hu/OSA/3.0/api");
                XmlNodeList validToNodes = resp_root.GetElementsByTagName("tokenValidityTo", "http://schemas.nav.gov.hu/OSA/3.0/api");

                // The token arrives base64-encoded. Its bytes go through EncryptAES with the
                // issuer's exchange key and false. A null result aborts the upload with the
                // message that the outer catch stores in invup.
                byte[] cryp = Convert.FromBase64String(tokenNodes.Item(0).InnerXml);
                ExchangeToken = EncryptAES(cryp, row0["navExchangeKey"].ToString(), false);
                if (ExchangeToken == null)
                    throw new Exception("A NAV onlineszámla cserekulcs nem megfelelő!");

                ExchangeToken_ValidFrom = DateTime.Parse(validFromNodes.Item(0).InnerXml);
                ExchangeToken_ValidTo = DateTime.Parse(validToNodes.Item(0).InnerXml);





                _myCom = new MySqlCommand();
                _myCom.Connection = _mc.mc;
                // Saves the token, its validity window and the raw response in the tracking row
                // before the upload is attempted.
                _myCom.CommandText = "UPDATE invup SET kapcs='" + row0["az"].ToString() + "', ido='" + ts.ToString("yyyy-MM-dd HH:mm:ss") + "', token='" + ExchangeToken + "', tokenFrom ='" + ExchangeToken_ValidFrom.ToString("yyyy-MM-dd HH:mm:ss") + "', tokenTo='" + ExchangeToken_ValidTo.ToString("yyyy-MM-dd HH:mm:ss") + "', tokenResponseText='" + MySqlHelper.EscapeString(req.ResponseText) + "' WHERE az='" + invup_az + "'";
                _myCom.ExecuteNonQuery();
                _myCom = null;



                //==================================================
                //upload request
                //==================================================

                req = new NAVRequest("ManageInvoiceRequest", 60000);
                //token header
                req.node = "common:header";
                req.tag_prefix = "";
                // Like the token requestId, this one ends in the local milliseconds, so two uploads
                // of the same invoice within one DB second get different ids.
                requestId = "2" + int.Parse(row0["az"].ToString()).ToString("D6") + DateTime.Parse(row0["ts"].ToString()).ToString("yyMMddHHmmss") + DateTime.Now.ToString("fff");
                req.req_param_add("common:requestId", requestId, 0);
                req.req_param_add("common:timestamp", ts.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), 0);
                //token user
                req.node = "common:user";
                req.tag_prefix = "";
                req.req_param_add("common:login", row0["navUserName"].ToString(), 0);
                passwordHash = sha512hash(row0["navPassword"].ToString());
                req.req_param_add("common:passwordHash", passwordHash, 0);
                req.req_param_add("common:taxNumber", row0["sz_adosz"].ToString().Substring(0, 8), 0);
                //token software
                req.node = "software";
                req.tag_prefix = "";
                req.req_param_add("softwareId", "SOFTWARE_ID_PLACEHOLDER", 0);
                req.req_param_add("softwareName", "Dokiplus", 0);
                req.req_param_add("softwareOperation", "LOCAL_SOFTWARE", 0);
                req.req_param_add("softwareMainVersion", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), 0);
                req.req_param_add("softwareDevName", "Sample Developer ev.", 0);
                req.req_param_add("softwareDevContact", "developer@example.com", 0);
                req.req_param_add("softwareDevCountryCode", "HU", 0);
                req.req_param_add("softwareDevTaxNumber", "DEV_TAX_NUMBER_PLACEHOLDER", 0);

                //tokenExchange request
                req.node = "";
                req.tag_prefix = "";
                // The token from the exchange step authorises this upload; it is placed at the
                // root node.
                req.req_param_add("exchangeToken", ExchangeToken, 0);


                // szamla.storno holds the key of the invoice being cancelled, or "-1" when there
                // is none. Any other value turns this into a STORNO upload.
                string invoiceOperation = row0["storno"].ToString() != "-1" ? "STORNO" : "CREATE";


                req.node = "invoiceOperation";
                req.req_param_add("invoiceOperation", invoiceOperation, 0);

                // Fetches the invoice number of the cancelled invoice. It is only used inside
                // invoiceReference, which a CREATE upload sends empty.
                string orig_szam_sorszam = DataRowHelper.getValue("az", row0["storno"].ToString(), "szamlaszam", "mc1", "szamla", _mc);

                int szamlatetel_count = 0;

                if (row0["storno"].ToString() != "-1")
                {
                    // The number of lines on the cancelled invoice, used to number the storno
                    // lines after them.
                    getMyData origLineCountQuery = new getMyData("SELECT COUNT(az) as C FROM szamlatetel WHERE kapcs='" + row0["storno"].ToString() + "'", _mc.mc);
                    szamlatetel_count = int.Parse(origLineCountQuery.dt.Rows[0]["C"].ToString());
                }


                // One row per afaKey, with net, gross and VAT totals in both currencies, feeding
                // the summaryByVatRate blocks.
                getMyData vatGroups = new getMyData("SELECT afa, afaKey, SUM(ossznetto) as ossznetto, SUM(osszbrutto) as osszbrutto, SUM(afaertek) as afaertek, SUM(ossznetto1) as ossznetto1, SUM(osszbrutto1) as osszbrutto1, SUM(afaertek1) as afaertek1 FROM szamlatetel WHERE kapcs = '" + MySqlHelper.EscapeString(az) + "' GROUP BY afaKey", _mc.mc);

                // The request name carries the line count and the VAT group count as two digits
                // each. For example, 3 lines and 2 groups give "InvoiceData0302".
                NAVRequest r2 = new NAVRequest("InvoiceData" + gmd.dt.Rows.Count.ToString("D2") + vatGroups.dt.Rows.Count.ToString("D2"), 60000);
                //====================
                //		INVOICE
                //====================
                r2.node = "";
                r2.tag_prefix = "";

                //=======================================
                //		invoiceData/invoice/invoiceHead
                //=======================================

                r2.req_param_add("invoiceNumber", row0["szamlaszam"].ToString(), 0);
                r2.req_param_add("invoiceIssueDate", DateTime.Parse(row0["szamladatum"].ToString()).ToString("yyyy-MM-dd"), 0);


                // A CREATE upload sends an empty invoiceReference. A storno names the original
                // invoice, with modifyWithoutMaster false and modificationIndex always 1.
                if (row0["storno"].ToString() == "-1") r2.req_param_add("invoiceReference", "", 0);
                else
                {
                    r2.node = "invoiceReference";
                    r2.req_param_add("originalInvoiceNumber", orig_szam_sorszam, 0);
                    r2.req_param_add("modifyWithoutMaster", "false", 0);
                    r2.req_param_add("modificationIndex", "1", 0);
                }

                // Each req_param_add uses the node assigned last, so every group of fields is
                // preceded by setting its node path.
                r2.node = "supplierInfo, supplierTaxNumber";
                r2.req_param_add("base:taxpayerId", row0["sz_adosz"].ToString(), 0);
                r2.req_param_add("base:vatCode", row0["sz_vatCode"].ToString(), 0);
                r2.req_param_add("base:countyCode", row0["sz_countyCode"].ToString(), 0);
                r2.node = "supplierInfo";
                r2.req_param_add("supplierName", row0["sz_nev"].ToString(), 0);
                r2.node = "supplierAddress, base:simpleAddress";
                // Only the first two characters of the stored country code are sent. A shorter
                // value throws.
                r2.req_param_add("base:countryCode", row0["sz_countryCode"].ToString().Substring(0, 2), 0);
                r2.req_param_add("base:postalCode", row0["sz_irsz"].ToString(), 0);
                r2.req_param_add("base:city", row0["sz_hely"].ToString(), 0);
                // The ampersand is replaced first so the & inside the entities added afterwards is
                // not escaped a second time. The same chain is used for the customer fields and
                // the line descriptions.
                r2.req_param_add("base:additionalAddressDetail", row0["sz_cim"].ToString()
                    .Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;")
                    .Replace("'", "&apos;"), 0);

                r2.node = "";
                // Returns to the invoice root so the bank account number is not placed inside the
                // address.
                r2.req_param_add("supplierBankAccountNumber", row0["sz_bsz"].ToString(), 0);

                // An empty customer tax number marks a private person, sent with empty customer
                // data, name and address. Otherwise the customer is DOMESTIC, with the tax number
                // split into taxpayerId, vatCode and countyCode.
                if (row0["vevo_adoszam"].ToString() == "")
                {
                    r2.node = "customerInfo";
                    r2.req_param_add("customerVatStatus", "PRIVATE_PERSON", 0);
                    r2.req_param_add("customerVatData", "", 0);
                    r2.req_param_add("customerName", "", 0);
                    r2.req_param_add("customerAddress", "", 0);
                }
                else
                {
                    r2.node = "customerInfo";
                    r2.req_param_add("customerVatStatus", "DOMESTIC", 0);

                    r2.node = "customerInfo, customerVatData, customerTaxNumber";
                    r2.req_param_add("base:taxpayerId", row0["vevo_adoszam"].ToString(), 0);
                    r2.req_param_add("base:vatCode", row0["vevo_vatCode"].ToString(), 0);
                    r2.req_param_add("base:countyCode", row0["vevo_countyCode"].ToString(), 0);

                    r2.node = "customerInfo";
                    r2.req_param_add("customerName", row0["vevo_nev"].ToString()
                        .Replace("&", "&amp;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;")
                        .Replace("\"", "&quot;")
                        .Replace("'", "&apos;"), 0);


                    r2.node = "customerInfo, customerAddress, base:simpleAddress";
                    r2.req_param_add("base:countryCode", row0["vevo_countryCode"].ToString().Substring(0, 2), 0);
                    r2.req_param_add("base:postalCode", row0["vevo_irsz"].ToString(), 0);
                    r2.req_param_add("base:city", row0["vevo_hely"].ToString().Replace("&", "&amp;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;")
                        .Replace("\"", "&quot;")
                        .Replace("'", "&apos;"), 0);
                    r2.req_param_add("base:additionalAddressDetail", row0["vevo_cim"].ToString()
                        .Replace("&", "&amp;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;")
                        .Replace("\"", "&quot;")
                        .Replace("'", "&apos;"), 0);
                }

                //set local node 'invoiceDetail'
                r2.node = "invoiceDetail";
                // Every invoice is sent with the NORMAL category and a PAPER appearance. The
                // delivery date comes from szamla.telj.
                r2.req_param_add("invoiceCategory", "NORMAL", 0);
                r2.req_param_add("invoiceDeliveryDate", DateTime.Parse(row0["telj"].ToString()).ToString("yyyy-MM-dd"), 0);
                // smallBusinessIndicator is true only when kisadozo reads as the exact string
                // "True"; anything else sends false.
                if (row0["kisadozo"].ToString() == "True") r2.req_param_add("smallBusinessIndicator", "true", 0);
                else r2.req_param_add("smallBusinessIndicator", "false", 0);

                r2.req_param_add("currencyCode", row0["penz"].ToString(), 0);

                double arfolyam = Convert.ToDouble(row0["arfolyam"].ToString());
                // The stored rate is inverted before sending. For example, arfolyam 0.0025 gives
                // 400, sent as "400.00".
                double exchangeRate = 1 / arfolyam;
                // en-GB formatting keeps a dot as the decimal separator whatever the machine's
                // culture is.
                CultureInfo provider = CultureInfo.CreateSpecificCulture("en-GB");

                r2.req_param_add("exchangeRate", exchangeRate.ToString("0.00", provider), 0);
                string fizmod;
                // Only the three recognised payment names map to CASH, CARD or TRANSFER; every
                // other value is sent as OTHER.
                switch (row0["fizmod"].ToString()) {
                    case "Készpénz":
                        fizmod = "CASH";
                        break;
                    case "Bankkártya":
                        fizmod = "CARD";
                        break;
                        case "Átutalás":
                        fizmod = "TRANSFER";
                        break;
                    default:
                        fizmod = "OTHER";
                        break;
                }
                r2.req_param_add("paymentMethod", fizmod, 0);
                // The payment due date comes from szamla.hatido.
                r2.req_param_add("paymentDate", DateTime.Parse(row0["hatido"].ToString()).ToString("yyyy-MM-dd"), 0);
                r2.req_param_add("invoiceAppearance", "PAPER", 0);
                //set global node
                r2.node = "";

                //====================
                //		LINES
                //====================


                int i = 0;
                // Each line gets its own indexed line element. The trailing 1 on these adds marks
                // them as indexed, and nodenumber i picks which line they belong to, starting at
                // 1.
                foreach (DataRow row1 in gmd.dt.Rows)
                {
                    i++;
                    r2.nodenumber = i;
                    r2.nodename = "line";
                    r2.req_param_add("lineNumber", i.ToString(), 1); // 1=ha indexelt
                    if (row0["storno"].ToString() != "-1")
                    {
                        // Storno lines continue the original invoice's numbering. If the original
                        // had 3 lines, this invoice's first line references 4 and its second
                        // references 5.
                        r2.req_param_add("lineNumberReference", (szamlatetel_count + i).ToString(), 1);
                        r2.req_param_add("lineOperation", "CREATE", 1);
                    }
                    else
                    {
                        r2.req_param_add("lineModificationReference", "", 1);
                    }
                    // A line with a product code category sends that category and the code from
                    // VTSZ_SZJ. Without one, an empty productCodes element is sent instead.
                    if (row1["productCodeCategory"].ToString() != "")
                    {
                        r2.req_param_add("productCodeCategory", row1["productCodeCategory"].ToString(), 1);
                        r2.req_param_add("productCodeValue", row1["VTSZ_SZJ"].ToString(), 1);
                    } else
                        r2.req_param_add("productCodes", "", 1);
                    r2.req_param_add("lineExpressionIndicator", "true", 1);
                    // Besides XML escaping, carriage returns become spaces and line feeds are
                    // dropped, so "a\r\nb" is sent as "a b".
                    r2.req_param_add("lineDescription", row1["megnev"].ToString()
                         .Replace("&", "&amp;")
                         .Replace("<", "&lt;")
                         .Replace(">", "&gt;")
                         .Replace("\"", "&quot;")
                         .Replace("'", "&apos;")
                         .Replace("\r", " ")
                         .Replace("\n", ""), 1);
                    r2.req_param_add("quantity", row1["me"].ToString(), 1);

                    string unitOfMeasure="";
                    // "db" and "darab" in any letter case map to PIECE. Any other unit is sent as
                    // OWN, with the original unit text in unitOfMeasureOwn; for PIECE that field
                    // is empty.
                    switch (row1["mee"].ToString().ToLower())
                    {
                        case "db":
                            unitOfMeasure = "PIECE";
                            break;
                        case "darab":
                            unitOfMeasure = "PIECE";
                            break;
                        default:
                            unitOfMeasure = "OWN";
                            break;
                    }
                    r2.req_param_add("unitOfMeasure", unitOfMeasure, 1);
                    string unitOfMeasureOwn = "";
                    if (unitOfMeasure == "OWN")
                        unitOfMeasureOwn = row1["mee"].ToString();
                    r2.node = "";
                    r2.req_param_add("unitOfMeasureOwn", unitOfMeasureOwn, 1);

                    r2.node = "";
                    r2.req_param_add("unitPrice", FormatMoney(row1["t_netto"].ToString()), 1);
                    r2.req_param_add("lineNetAmount", FormatMoney(row1["t_ossznetto"].ToString()), 1);
                    r2.req_param_add("lineNetAmountHUF", FormatMoney(row1["t_ossznetto1"].ToString()), 1);
                    string xmlVatRate = "";
                    // t_afa is a percentage, so 27 becomes 0.27 for vatPercentage. A zero rate
                    // sends a vatExemption fragment instead, built as raw XML and passed as the
                    // value.
                    double afa_rt = double.Parse(row1["t_afa"].ToString()) / 100;
                    if (afa_rt == 0)
                    {
                        string reason = "";
                        // Only the AAM and TAM keys get a reason text. Other zero-rate keys are
                        // sent with their key as the case and an empty reason.
                        if (row1["t_afaKey"].ToString() == "AAM")
                            reason = "Alanyi adómentes";
                        if (row1["t_afaKey"].ToString() == "TAM")
                            reason = "Tárgyi adómentes ill. a tevékenység közérdekű vagy speciális jellegére tekintettel adómentes";

                        if (storno20 == "2")
                            xmlVatRate = "<vatExemption><case>UNKNOWN</case><reason>UNKNOWN</reason></vatExemption>";
                        else
                            xmlVatRate = "<vatExemption><case>" + row1["t_afaKey"].ToString() + "</case><reason>" + reason + "</reason></vatExemption>";
                        r2.req_param_add("lineVatRate", xmlVatRate, 1);
                    }
                    else
                    {
                        xmlVatRate = "<vatPercentage>" + FormatMoney(afa_rt.ToString()) + "</vatPercentage>";
                        r2.req_param_add("lineVatRate", xmlVatRate, 1);
                        
                    }
                    r2.req_param_add("lineVatAmount", FormatMoney(row1["t_afaertek"].ToString()), 1);
                    r2.req_param_add("lineVatAmountHUF", FormatMoney(row1["t_afaertek1"].ToString()), 1);
                    r2.req_param_add("lineGrossAmountNormal", FormatMoney(row1["t_osszbrutto"].ToString()), 1);
                    r2.req_param_add("lineGrossAmountNormalHUF", FormatMoney(row1["t_osszbrutto1"].ToString()), 1);

                }

                //====================
                //  vat summary
                //====================

                r2.nodename = null;

                i = 0;
                // Same rate rules as the lines, applied per afaKey group. The indexes restart at 1
                // under summaryByVatRate.
                foreach (DataRow row1 in vatGroups.dt.Rows)
                {
                    i++;
                    r2.nodenumber = i;
                    r2.nodename = "summaryByVatRate";
                    string xmlVatRate = "";
                    double afa_rt = double.Parse(row1["afa"].ToString()) / 100;
                    if (afa_rt == 0)
                    {
                        string reason = "";
                        if (row1["afaKey"].ToString() == "AAM")
                            reason = "Alanyi adómentes";
                        if (row1["afaKey"].ToString() == "TAM")
                            reason = "Tárgyi adómentes ill. a tevékenység közérdekű vagy speciális jellegére tekintettel adómentes";

                        if (storno20 == "2")
                            xmlVatRate = "<vatExemption><case>UNKNOWN</case><reason>UNKNOWN</reason></vatExemption>";
                        else
                            xmlVatRate = "<vatExemption><case>" + row1["afaKey"].ToString() + "</case><reason>" + reason + "</reason></vatExemption>";
                        r2.req_param_add("vatRate", xmlVatRate, 1);
                    }
                    else
                    {
                        xmlVatRate = "<vatPercentage>" + FormatMoney(afa_rt.ToString()) + "</vatPercentage>";
                        r2.req_param_add("vatRate", xmlVatRate, 1);
                    }
                    r2.req_param_add("vatRateNetAmount", FormatMoney(row1["ossznetto"].ToString()), 1);
                    r2.req_param_add("vatRateNetAmountHUF", FormatMoney(row1["ossznetto1"].ToString()), 1);
                    r2.req_param_add("vatRateVatAmount", FormatMoney(row1["afaertek"].ToString()), 1);
                    r2.req_param_add("vatRateVatAmountHUF", FormatMoney(row1["afaertek1"].ToString()), 1);
                    r2.req_param_add("vatRateGrossAmount", FormatMoney(row1["osszbrutto"].ToString()), 1);
                    r2.req_param_add("vatRateGrossAmountHUF", FormatMoney(row1["osszbrutto1"].ToString()), 1);


                }

                // Clearing nodename makes the invoice totals below go to the non-indexed node
                // instead of the last VAT group.
                r2.nodename = null;

                gmd = null;

                // Totals over all lines of the invoice, matching the sum of the VAT groups because
                // both queries use the same filter.
                gmd = new getMyData("SELECT SUM(ossznetto) as ossznetto, SUM(osszbrutto) as osszbrutto, SUM(afaertek) as afaertek, SUM(ossznetto1) as ossznetto1, SUM(osszbrutto1) as osszbrutto1, SUM(afaertek1) as afaertek1 FROM szamlatetel WHERE kapcs = '" + MySqlHelper.EscapeString(az) + "'", _mc.mc);
                DataRow row2 = gmd.dt.Rows[0];


                r2.node = "";

                r2.req_param_add("invoiceNetAmount", FormatMoney(row2["ossznetto"].ToString()), 0);
                r2.req_param_add("invoiceNetAmountHUF", FormatMoney(row2["ossznetto1"].ToString()), 0);
                r2.req_param_add("invoiceVatAmount", FormatMoney(row2["afaertek"].ToString()), 0);
                r2.req_param_add("invoiceVatAmountHUF", FormatMoney(row2["afaertek1"].ToString()), 0);
                r2.req_param_add("invoiceGrossAmount", FormatMoney(row2["osszbrutto"].ToString()), 0);
                r2.req_param_add("invoiceGrossAmountHUF", FormatMoney(row2["osszbrutto1"].ToString()), 0);



                // prepareXML runs before r2.req is read, so the encoded payload contains every
                // field added above.
                r2.prepareXML();



                // The finished invoice XML is sent as base64 of its UTF-8 bytes. The same encoded
                // string is signed below.
                string invoiceData = Convert.ToBase64String(Encoding.UTF8.GetBytes(r2.req.InnerXml));

                req.node = "invoiceOperation";
                req.req_param_add("invoiceOperation", invoiceOperation, 0);

                req.req_param_add("invoiceData", invoiceData, 0);
                // The upload signature adds the upper-cased hash of the operation plus the encoded
                // invoice to the token-style signature text. That whole string is then hashed and
                // upper-cased again.
                signature = requestId + ts.ToString("yyyyMMddHHmmss") + row0["navSignKey"].ToString();
                signature += sha3512hash(invoiceOperation + invoiceData).ToUpper();

                req.node = "";

                // Added last because it depends on invoiceData, which exists only after the
                // invoice XML is built.
                req.req_param_add("common:requestSignature", sha3512hash(signature).ToUpper(), 0);

                try
                {
                    // Saves the generated invoice XML before sending. A failure to save is ignored
                    // and the upload continues.
                    _myCom = new MySqlCommand();
                    _myCom.Connection = _mc.mc;
                    _myCom.CommandText = "UPDATE invup SET szamlaXML='" + MySqlHelper.EscapeString(r2.req.InnerXml) + "' WHERE az='" + invup_az + "'";
                    _myCom.ExecuteNonQuery();
                    _myCom = null;
                }
                catch (Exception s_ce)
                {

                }

                // A failed upload call goes to the outer catch, which marks the invup row with
                // ERROR.
                req.request(vars.UrlManageInvoice);



                string funcCode = "";
                string transactionId = "";


                resp_root = req.resp.DocumentElement;
                // funcCode is read from the common namespace and transactionId from the api
                // namespace. Either stays empty when its element is missing.
                XmlNodeList r4 = resp_root.GetElementsByTagName("funcCode", "http://schemas.nav.gov.hu/NTCA/1.0/common");
                if (r4.Count > 0) funcCode = r4.Item(0).InnerXml;

                r4 = resp_root.GetElementsByTagName("transactionId", "http://schemas.nav.gov.hu/OSA/3.0/api");
                if (r4.Count > 0) transactionId = r4.Item(0).InnerXml;

                string uploadStatus = "0";

                // Only a funcCode of "OK" counts as accepted ("1"); any other answer stores "0".
                if (funcCode == "OK") uploadStatus = "1";

                _myCom = new MySqlCommand();
                _myCom.Connection = _mc.mc;
                // The transactionId stored here is what queryTransactionStatus later needs in
                // order to poll.
                _myCom.CommandText = "UPDATE invup SET transactionId='" + MySqlHelper.EscapeString(transactionId) + "', szamlaStatus='" + uploadStatus + "', szamlaResponseText='" + MySqlHelper.EscapeString(req.ResponseText) + "' WHERE az='" + invup_az + "'";
                _myCom.ExecuteNonQuery();
                _myCom = null;


                _myCom = new MySqlCommand();
                _myCom.Connection = _mc.mc;
                // The invoice is marked as sent regardless of uploadStatus, and the uploading flag is
                // cleared.
                _myCom.CommandText = "UPDATE szamla SET lets_up_to_nav= 1, uploading=0, upload_status = '" + uploadStatus + "', nav_ver=3 WHERE az='" + MySqlHelper.EscapeString(az) + "'";
                _myCom.ExecuteNonQuery();
                _myCom = null;
                _mc.Close();
                _mc = null;



            }
            catch (Exception ex)
            {
                // Only records the error when a tracking row is already known. Failures before
                // that point are only logged.
                if (invup_az != "")
                {
                    _myCom = new MySqlCommand();
                    _myCom.Connection = _mc.mc;
                    _myCom.CommandText = "UPDATE invup SET szamlaStatus='ERROR', szamlaResponseText='" + MySqlHelper.EscapeString(ex.Message) + "' WHERE az='" + invup_az + "'";
                    _myCom.ExecuteNonQuery();
                    _myCom = null;
                }
                _mc.Close();
                _mc = null;
                errorLog.writeErrorNAV(meth, ex.Message);
                // Callers receive a new exception that carries only the message text.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Handles a status check started by a message. msg carries the window title to reply to
        /// and the invoice key, and the answer goes back as message 3002 prefixed "OK-" or "ER-".
        /// </summary>
        public static void queryTransactionStatusManual(string msg)
        {
            string meth = "queryTransactionStatusManual";
            string wTitle = getStringParam(msg, "wTitle");
            string num = getStringParam(msg, "szamla");
            try
            {
                string upload_status = "1";
                // Starts at "1", which survives only if the service returns a status outside the
                // five mapped ones. Early returns set it to empty.
                queryTransactionStatus(num, ref upload_status);
                cdHandler.sendCdMessage(wTitle, 3002, "OK-"+upload_status);

            }
            catch (Exception ex)
            {
                errorLog.writeError(meth, ex.Message, ex);
                cdHandler.sendCdMessage(wTitle, 3002, "ER-"+ex.Message);
            }
            


        }
        /// <summary>
        /// Polls the processing status of an earlier upload and returns the mapped code plus the
        /// first message text through upload_status. With onlyQuery it writes nothing to the
        /// database. An inactive connection returns without changing upload_status.
        /// </summary>
        public static void queryTransactionStatus(string az, ref string upload_status, bool onlyQuery = false)
        {
            myConn _mc = null;
            MySqlCommand _myCom;
            string meth = "queryTransactionStatus";

            NAVRequest req;
            string invup_az = "";

            try
            {
                _mc = new myConn("mc1", true, "");
                if (!_mc.active)
                {
                    errorLog.writeError(meth, _mc.errorString);
                    return;
                }

                string selectColumns = " szamla.az as az, invup.az as invupaz, szamla.sz_adosz as sz_adosz, invup.transactionId as transactionId, NOW() as ts, rendelo.nav, rendelo.navUserName, rendelo.navPassword, rendelo.navSignKey, rendelo.navExchangeKey  ";



                // The inner join with invup returns nothing for an invoice that has never been
                // uploaded.
                getMyData gmd = new getMyData("SELECT " + selectColumns + " from szamla, invup, rendelo WHERE szamla.az = '" + MySqlHelper.EscapeString(az) + "' AND szamla.az=invup.kapcs AND rendelo.az = szamla.kiadta_az", _mc.mc);

                DataRow row0 = gmd.dt.Rows.Count > 0 ? gmd.dt.Rows[0] : null;
                // Returns an empty status when there is no upload record or no transactionId yet,
                // so no request is sent.
                if (gmd.dt.Rows.Count == 0 || row0["transactionId"].ToString() == "")
                {
                    _mc.Close();
                    _mc = null;
                    upload_status = "";
                    return;
                }

                DateTime ts = DateTime.Parse(row0["ts"].ToString()).ToUniversalTime();
               



                //==================================================
                //transactionQuery(transactionStatusquery) request
                //==================================================

                // NAV
                invup_az = row0["invupaz"].ToString();

                req = new NAVRequest("queryTransactionStatus", 60000);
                //token header
                req.node = "common:header";
                // Here the common prefix is given through tag_prefix, so the element names below
                // are written without it.
                req.tag_prefix = "common";
                // Same layout as the upload ids, with a leading 3 for a status query.
                string requestId = "3" + int.Parse(row0["az"].ToString()).ToString("D6") + DateTime.Parse(row0["ts"].ToString()).ToString("yyMMddHHmmss") + DateTime.Now.ToString("fff");
                req.req_param_add("requestId", requestId, 0);
                req.req_param_add("timestamp", ts.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), 0);
                //token user
                req.node = "common:user";
                req.tag_prefix = "common";
                req.req_param_add("login", row0["navUserName"].ToString(), 0);
                string passwordHash = sha512hash(row0["navPassword"].ToString());
                req.req_param_add("passwordHash", passwordHash, 0);
                req.req_param_add("taxNumber", row0["sz_adosz"].ToString().Substring(0, 8), 0);
                string signature = requestId + ts.ToString("yyyyMMddHHmmss") + row0["navSignKey"].ToString();
                req.req_param_add("requestSignature", sha3512hash(signature), 0);

                //token software
                req.node = "software";
                req.tag_prefix = "";
                req.req_param_add("softwareId", "SOFTWARE_ID_PLACEHOLDER", 0);
                req.req_param_add("softwareName", "Dokiplus", 0);
                req.req_param_add("softwareOperation", "LOCAL_SOFTWARE", 0);
                req.req_param_add("softwareMainVersion", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), 0);
                req.req_param_add("softwareDevName", "Sample Developer ev.", 0);
                req.req_param_add("softwareDevContact", "developer@example.com", 0);
                req.req_param_add("softwareDevCountryCode", "HU", 0);
                req.req_param_add("softwareDevTaxNumber", "DEV_TAX_NUMBER_PLACEHOLDER", 0);


                req.node = "";
                req.tag_prefix = "";
                req.req_param_add("transactionId", row0["transactionId"].ToString(), 0);

                // This request needs no exchange token; it is identified by the stored
                // transactionId.
                req.request(vars.urlTransactionStatus);




                string funcCode = "";
                string invoiceStatus = "";

                XmlElement resp_root = req.resp.DocumentElement;
                XmlNodeList r4 = resp_root.GetElementsByTagName("funcCode", "http://schemas.nav.gov.hu/NTCA/1.0/common");
                if (r4.Count > 0) funcCode = r4.Item(0).InnerXml;
                r4 = resp_root.GetElementsByTagName("invoiceStatus", "http://schemas.nav.gov.hu/OSA/3.0/api");
                if (r4.Count > 0) invoiceStatus = r4.Item(0).InnerXml;

                string stext = "";
                // Takes the text of the first element named message anywhere in the response, if
                // there is one.
                XmlNodeList messageNodes = req.resp.GetElementsByTagName("message");
                if (messageNodes.Count > 0)
                {
                    stext = messageNodes.Item(0).InnerText;
                }

                // Maps DONE, RECEIVED, PROCESSING, SAVED and ABORTED to codes 2 to 6.
                if (invoiceStatus == "DONE")
                    upload_status = "2";
                if (invoiceStatus == "RECEIVED")
                    upload_status = "3";
                if (invoiceStatus == "PROCESSING")
                    upload_status = "4";
                if (invoiceStatus == "SAVED")
                    upload_status = "5";
                if (invoiceStatus == "ABORTED")
                    upload_status = "6";

                // A response without invoiceStatus returns an empty status and writes nothing,
                // even when onlyQuery is false.
                if (invoiceStatus == "")
                {
                    _mc.Close();
                    _mc = null;
                    upload_status = "";
                    return;
                }
                if (!onlyQuery)
                {
                    _myCom = new MySqlCommand();
                    _myCom.Connection = _mc.mc;
                    _myCom.CommandText = "UPDATE invup SET ellenStatus='" + MySqlHelper.EscapeString(invoiceStatus) + "', ellenStatusText='" + MySqlHelper.EscapeString(stext) + "', ellenResponseText='" + MySqlHelper.EscapeString(req.ResponseText) + "' WHERE az='" + invup_az + "'";
                    _myCom.ExecuteNonQuery();
                    _myCom = null;

                    _myCom = new MySqlCommand();
                    _myCom.Connection = _mc.mc;
                    // Stores the mapped code on the invoice and clears its checking flag.
                    _myCom.CommandText = "UPDATE szamla SET upload_status='" + upload_status + "', checking =0 WHERE az='" + MySqlHelper.EscapeString(az) + "'";
                    _myCom.ExecuteNonQuery();
                    _myCom = null;
                }
                // The returned value is the code followed directly by the message. For example,
                // DONE with message "x" returns "2x".
                upload_status = upload_status+stext;
                
                
                _mc.Close();
                _mc = null;
            }
            catch (Exception ex)
            {
                // Marks the tracking row with ERROR only once invup_az has been read from the
                // query. The message is then logged and rethrown without the original exception.
                if (invup_az != "")
                {
                    _myCom = new MySqlCommand();
                    _myCom.Connection = _mc.mc;
                    _myCom.CommandText = "UPDATE invup SET ellenStatus='ERROR', ellenStatusText='" + MySqlHelper.EscapeString(ex.Message) + "'  WHERE az='" + invup_az + "'";
                    _myCom.ExecuteNonQuery();
                    _myCom = null;
                }
                errorLog.writeErrorNAV(meth, ex.Message);
                if (_mc != null && _mc.mc != null) _mc.Close();

                throw new Exception(ex.Message);
            }

        }
    }
}
